/*
 * FendaNia Scanner extension: content script on the Ozon and Yandex Market pickup-point pages.
 * Every 2 s it reports this tab's source, visibility and focus to the bridge (through
 * background.js) and keeps the reply's session. It reads only the shelf number shown in the
 * element named by the marketplace's selector below, and posts an event when that number changes.
 * On Ozon it also posts the outbound number the same way, and, while the bridge says new-task
 * alerts are enabled, the page's task figures every 2 s.
 */
const SOURCE = location.hostname.endsWith('ozon.ru') ? 'ozon' : 'yandex';

/** The one element read on each marketplace's page: the shelf number shown for the parcel. */
const SHELF_SELECTORS = {
  ozon: '[data-testid="shelf-number"]',
  yandex: '[data-testid="shelf-text"]'
};

/** Ozon only: the outbound number shown for the parcel. */
const OUTBOUND_SELECTOR = '[data-testid="outbound-number"]';

/** Ozon only: the pickup point's identity and the task figures read for new-task alerts. */
const TASK_SELECTORS = {
  point: '[data-testid="pickup-point-name"]',
  select: '[data-testid="tasks-select-badge"]',
  transfer: '[data-testid="tasks-transfer-badge"]',
  count: '[data-testid="tasks-count"]'
};

/** Made once per page load: the task counts this document reports belong to it. */
const DOCUMENT_ID = crypto.randomUUID();

let bridgeStatus = null;
const shown = { shelf: '', outbound: '' };
let taskBaseline = true;

function ask(message) {
  return new Promise(resolve => {
    try {
      chrome.runtime.sendMessage(message, reply => resolve(chrome.runtime.lastError ? null : reply));
    } catch (error) {
      resolve(null); // the extension was reloaded or removed; this page keeps the old script
    }
  });
}

async function reportStatus() {
  bridgeStatus = await ask({
    kind: 'status',
    source: SOURCE,
    visible: document.visibilityState === 'visible',
    focused: document.hasFocus()
  });
}

function sessionOf(status) {
  if (!status || !status.active) return '';
  return SOURCE === 'ozon' ? status.session || '' : (status.marketplaceSessions && status.marketplaceSessions.yandex) || '';
}

function textOf(selector) {
  const element = document.querySelector(selector);
  return element ? element.textContent.trim() : '';
}

/** Posts the number shown in the element as an event, with the fields fields(text, previous) gives, when it changes. */
async function watch(key, selector, fields) {
  const text = textOf(selector);
  if (text === shown[key]) return;
  const previous = shown[key];
  shown[key] = text;
  const session = sessionOf(bridgeStatus);
  if (!text || !session) return;
  const event = Object.assign({ source: SOURCE, session, sentAt: Date.now(), id: crypto.randomUUID() }, fields(text, previous));
  const code = await ask({ kind: 'event', body: event });
  if (code !== 200) console.warn('FendaNia Scanner: номер не принят', key, code);
}

function checkShelf() {
  return watch('shelf', SHELF_SELECTORS[SOURCE], (text, previous) =>
    SOURCE === 'ozon' ? { code: text } : { shelfText: text, previousShelfText: previous });
}

function checkOutbound() {
  return watch('outbound', OUTBOUND_SELECTOR, text => ({ code: text, shelfKind: 'ozon-outbound' }));
}

/** A figure shown as a whole number, or null when its element is absent or shows none. */
function figureOf(selector) {
  const text = textOf(selector);
  return /^\d+$/.test(text) ? Number(text) : null;
}

/** The lowercase hex SHA-256 of the pickup point's identity. */
async function pointOf(identity) {
  const digest = await crypto.subtle.digest('SHA-256', new TextEncoder().encode(identity));
  return Array.from(new Uint8Array(digest), byte => byte.toString(16).padStart(2, '0')).join('');
}

async function reportTasks() {
  const status = await ask({ kind: 'taskStatus' });
  const identity = textOf(TASK_SELECTORS.point);
  if (!status || !status.enabled || !identity) return;
  const point = await pointOf(identity);
  const select = figureOf(TASK_SELECTORS.select);
  const transfer = figureOf(TASK_SELECTORS.transfer);
  if (status.badges && select !== null && transfer !== null) {
    await ask({ kind: 'taskBadges', body: { session: status.session, sentAt: Date.now(), point, select, transfer } });
  }
  const count = figureOf(TASK_SELECTORS.count);
  if (count === null) return;
  const code = await ask({
    kind: 'taskCount',
    body: {
      session: status.session, sentAt: Date.now(), point, count, documentId: DOCUMENT_ID, baseline: taskBaseline,
      focused: document.hasFocus(), visible: document.visibilityState === 'visible'
    }
  });
  if (code === 200) taskBaseline = false;
}

reportStatus();
setInterval(reportStatus, 2000);
setInterval(checkShelf, 300);
if (SOURCE === 'ozon') {
  setInterval(checkOutbound, 300);
  setInterval(reportTasks, 2000);
}
document.addEventListener('visibilitychange', reportStatus);
window.addEventListener('focus', reportStatus);
window.addEventListener('blur', reportStatus);
