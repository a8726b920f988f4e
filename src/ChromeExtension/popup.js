/*
 * FendaNia Scanner extension: fills the popup from the bridge's GET /status (client=popup), which
 * tells whether the program receives numbers and which marketplace is active. The bridge listens
 * only while receiving is on, so no answer means the program is closed or receiving is off.
 */
const NAMES = { ozon: 'Ozon', yandex: 'Яндекс Маркет', wildberries: 'Wildberries' };

function show(id, text, off) {
  const element = document.getElementById(id);
  element.textContent = text;
  element.className = off ? 'off' : '';
}

async function refresh() {
  try {
    const response = await fetch('http://127.0.0.1:18765/status?client=popup', { cache: 'no-store' });
    if (!response.ok) throw new Error(String(response.status));
    const status = await response.json();
    show('state', status.active ? 'Приём номеров включён' : 'Приём номеров выключен', !status.active);
    const active = Object.keys(NAMES).filter(id => status.marketplaces && status.marketplaces[id]);
    show('marketplace', 'Маркетплейс: ' + (active.length ? active.map(id => NAMES[id]).join(', ') : 'не выбран'), !active.length);
    show('browser', status.activeBrowserName ? 'Браузер: ' + status.activeBrowserName : '');
  } catch (error) {
    show('state', 'FendaNia Scanner не отвечает: программа закрыта или приём номеров выключен', true);
    show('marketplace', '');
    show('browser', '');
  }
}

refresh();
setInterval(refresh, 2000);
