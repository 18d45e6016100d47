// 대장실 폰 알림 — 푸시를 알림으로 띄우고, 누르면 그 결정 화면(/boss?d=…&n=…)을 연다.
// 결정 확인값(n)은 푸시에만 실려 오므로 주소에 붙여 넘긴다.
self.addEventListener('install', () => self.skipWaiting());
self.addEventListener('activate', e => e.waitUntil(self.clients.claim()));

self.addEventListener('push', e => {
  let d;
  try { d = e.data.json(); } catch { d = { title: '메모 터미널', body: e.data ? e.data.text() : '' }; }
  let url = d.url || '/boss';
  if (d.n) url += (url.includes('?') ? '&' : '?') + 'n=' + encodeURIComponent(d.n);
  e.waitUntil(self.registration.showNotification(d.title || '메모 터미널', {
    body: d.body || '',
    tag: d.id ? 'd' + d.id : undefined,
    icon: '/boss-icon-180.png',
    data: { url },
  }));
});

self.addEventListener('notificationclick', e => {
  e.notification.close();
  const url = (e.notification.data && e.notification.data.url) || '/boss';
  e.waitUntil(self.clients.openWindow(url));
});
