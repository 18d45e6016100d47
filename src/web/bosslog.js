// 대장실 기록(/boss/log 또는 {k:'log'} 의 답) 을 그린다 — 보낸 말·명령·보고·결정, 새 것부터.
const KIND = { send: '보냄', order: '명령', report: '보고' };

function mk(tag, cls, text) {
  const e = document.createElement(tag);
  if (cls) e.className = cls;
  if (text != null) e.textContent = text;
  return e;
}

function state(it) {
  if (it.kind === 'report') return it.decision ? (it.used ? '답함 · ' + (it.usedAct || '') : it.stale ? '지남' : '결정 필요') : it.seen ? '읽음' : '';
  if (!it.ok) return '못 보냄';
  if (it.done) return '답함';
  if (it.busy) return '일하는 중';
  if (it.seen) return '읽음';
  return it.stale ? '오래됨' : '보냄';
}

// el 에 items 를 그린다. onPick(it) — 줄을 누르면(보낸 곳의 세션 보기 등).
export function renderLog(el, items, onPick) {
  el.replaceChildren();
  if (!items || items.length === 0) { el.appendChild(mk('div', 'empty', '기록이 없어요')); return; }
  for (const it of items) {
    const row = mk('div', 'log ' + (it.kind || ''));
    const head = mk('div', 'head');
    head.append(mk('b', null, KIND[it.kind] || it.kind || ''),
      mk('span', 'who', it.kind === 'report' ? (it.from || '') : '→ ' + (it.to || '') + (it.pc ? ' (' + it.pc + ')' : '')),
      mk('small', 'when', (it.t || '').replace('T', ' ')),
      mk('span', 'st', state(it)));
    row.appendChild(head);
    row.appendChild(mk('div', 'text', it.text || ''));
    if (it.photos) row.appendChild(mk('small', 'ph', '사진 ' + it.photos + '장'));
    if (it.msg && it.kind !== 'report') row.appendChild(mk('div', 'msg', it.msg));
    if (it.reply) row.appendChild(mk('div', 'reply', it.reply));
    if (onPick) { row.style.cursor = 'pointer'; row.onclick = () => onPick(it); }
    el.appendChild(row);
  }
}
