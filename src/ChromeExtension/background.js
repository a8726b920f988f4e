/*
 * FendaNia Scanner extension: service worker. It makes the requests to the program's loopback
 * bridge (http://127.0.0.1:18765), so they carry this extension's chrome-extension:// Origin, and
 * relays for content.js through chrome.runtime messages: the tab's status, the shelf and outbound
 * numbers (/event) and, on Ozon, the new-task figures (/ozon-task-*). The tab id is taken from the
 * sender.
 */
const BRIDGE = 'http://127.0.0.1:18765';

/** GET /status with the tab's report; answers the parsed reply or null when the bridge is off. */
async function status(message, tabId) {
  const query = new URLSearchParams({
    source: message.source,
    tab: String(tabId),
    visible: message.visible ? '1' : '0',
    focused: message.focused ? '1' : '0',
    client: 'content'
  });
  const response = await fetch(BRIDGE + '/status?' + query, { cache: 'no-store' });
  return response.ok ? response.json() : null;
}

/** GET /ozon-task-status for the tab; answers {enabled, session, badges} or null when the bridge is off. */
async function taskStatus(tabId) {
  const response = await fetch(BRIDGE + '/ozon-task-status?tab=' + tabId, { cache: 'no-store' });
  return response.ok ? response.json() : null;
}

/** The POST endpoint for each kind of content script message that carries a body. */
const POSTS = { event: '/event', taskBadges: '/ozon-task-badges', taskCount: '/ozon-task-count' };

/** POSTs the content script's body to the endpoint of its kind; answers the HTTP status code. */
async function post(message, tabId) {
  const response = await fetch(BRIDGE + POSTS[message.kind] + '?tab=' + tabId, {
    method: 'POST',
    headers: { 'Content-Type': 'application/json' },
    body: JSON.stringify(message.body)
  });
  return response.status;
}

chrome.runtime.onMessage.addListener((message, sender, reply) => {
  const tabId = sender.tab && sender.tab.id;
  if (typeof tabId !== 'number' || tabId < 0) return false;
  const work = message.kind === 'status' ? status(message, tabId)
    : message.kind === 'taskStatus' ? taskStatus(tabId)
    : Object.hasOwn(POSTS, message.kind) ? post(message, tabId) : null;
  if (!work) return false;
  work.then(reply, () => reply(null));
  return true; // the reply is sent asynchronously
});
