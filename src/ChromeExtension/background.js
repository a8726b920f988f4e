/*
 * FendaNia Scanner extension: service worker. It makes the requests to the program's loopback
 * bridge (http://127.0.0.1:18765), so they carry this extension's chrome-extension:// Origin, and
 * relays for content.js through chrome.runtime messages. The tab id is taken from the sender.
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

/** POST /event with the content script's event; answers the HTTP status code. */
async function event(message, tabId) {
  const response = await fetch(BRIDGE + '/event?tab=' + tabId, {
    method: 'POST',
    headers: { 'Content-Type': 'application/json' },
    body: JSON.stringify(message.event)
  });
  return response.status;
}

chrome.runtime.onMessage.addListener((message, sender, reply) => {
  const tabId = sender.tab && sender.tab.id;
  if (typeof tabId !== 'number' || tabId < 0) return false;
  const work = message.kind === 'status' ? status(message, tabId)
    : message.kind === 'event' ? event(message, tabId) : null;
  if (!work) return false;
  work.then(reply, () => reply(null));
  return true; // the reply is sent asynchronously
});
