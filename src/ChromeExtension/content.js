/*
 * FendaNia Scanner extension: content script on the Ozon and Yandex Market pickup-point pages.
 * Every 2 s it reports this tab's source, visibility and focus to the bridge (through
 * background.js) and keeps the reply's session. It reads only the shelf number shown in the
 * element named by the marketplace's selector below, and posts an event when that number changes.
 */
const SOURCE = location.hostname.endsWith('ozon.ru') ? 'ozon' : 'yandex';

/** The one element read on each marketplace's page: the shelf number shown for the parcel. */
const SHELF_SELECTORS = {
  ozon: '[data-testid="shelf-number"]',
  yandex: '[data-testid="shelf-text"]'
};

let bridgeStatus = null;
let shownShelf = '';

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

async function checkShelf() {
  const element = document.querySelector(SHELF_SELECTORS[SOURCE]);
  const text = element ? element.textContent.trim() : '';
  if (text === shownShelf) return;
  const previous = shownShelf;
  shownShelf = text;
  const session = sessionOf(bridgeStatus);
  if (!text || !session) return;
  const event = { source: SOURCE, session, sentAt: Date.now(), id: crypto.randomUUID() };
  if (SOURCE === 'ozon') event.code = text;
  else {
    event.shelfText = text;
    event.previousShelfText = previous;
  }
  const code = await ask({ kind: 'event', event });
  if (code !== 200) console.warn('FendaNia Scanner: номер полки не принят', code);
}

reportStatus();
setInterval(reportStatus, 2000);
setInterval(checkShelf, 300);
document.addEventListener('visibilitychange', reportStatus);
window.addEventListener('focus', reportStatus);
window.addEventListener('blur', reportStatus);
