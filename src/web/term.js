// 메모 터미널 — 탭 하나의 터미널 화면(xterm.js). 프로그램(MainForm)과는 chrome.webview 메시지로 주고받는다.
//  받는 것(k): o(출력, base64) · focusterm · snap(화면 글자) · fixsize/unfix(원격 PTY 크기 고정) · cover(가림막)
//              font(글자 크기) · skin(밝은/어두운 바탕) · qcolor(내 질문 색) · selectall · copy · find
//             (type): fwdopen · fwdaddlater · fwdbeat · fwdautopick · fwdgone — ⑬ 전달 고르기
//  보내는 것(k): ready · i(입력) · resize · focus · drop(파일, postMessageWithAdditionalObjects) · snap · copy · paste
//             (type): fwdstart · fwdgo · fwdremote · fwdcancel
(function () {
  'use strict';
  var wv = window.chrome && window.chrome.webview;
  function post(o) { try { if (wv) wv.postMessage(o); } catch (e) { } }

  var qs = new URLSearchParams(location.search);
  var fs = parseInt(qs.get('fs') || '13', 10) || 13;
  var skin = qs.get('skin') || 'light';
  var light = { background: '#fbfbfc', foreground: '#1f2328', cursor: '#3b3b3b', cursorAccent: '#fbfbfc',
                selectionBackground: '#c8d7f5',
                black: '#1f2328', red: '#c4314b', green: '#107c10', yellow: '#986f0b', blue: '#0f62c6', magenta: '#8764b8',
                cyan: '#00808a', white: '#8b929a', brightBlack: '#6e7781', brightRed: '#e74856', brightGreen: '#16a34a',
                brightYellow: '#b58900', brightBlue: '#2f81f7', brightMagenta: '#a371f7', brightCyan: '#0598bc', brightWhite: '#d0d7de' };
  var dark = { background: '#1e1f22', foreground: '#d4d7dc', cursor: '#d4d7dc', cursorAccent: '#1e1f22',
               selectionBackground: '#3a4a66',
               black: '#1e1f22', red: '#f0717c', green: '#7ec27e', yellow: '#e3c16f', blue: '#6cb1f5', magenta: '#c69af2',
               cyan: '#5fc8d0', white: '#c2c7ce', brightBlack: '#7d848d', brightRed: '#ff8b94', brightGreen: '#9bd99b',
               brightYellow: '#f0d48a', brightBlue: '#8cc4ff', brightMagenta: '#d8b4fe', brightCyan: '#7fdbe2', brightWhite: '#f1f3f5' };
  var term = new Terminal({
    fontFamily: "'Cascadia Mono', Consolas, D2Coding, 'Malgun Gothic', 'NanumGothicCoding', monospace",
    fontSize: fs, lineHeight: 1.15, cursorBlink: true, scrollback: 10000, theme: skin === 'dark' ? dark : light,
    allowProposedApi: true, macOptionIsMeta: true
  });
  window.term = term;
  var fit = new FitAddon.FitAddon();
  term.loadAddon(fit);
  var host = document.getElementById('term');
  term.open(host);
  document.body.style.background = term.options.theme.background;

  // ── 크기 ── 원격 세션은 그 PC 의 PTY 크기로 고정(fixsize)될 수 있다
  var fixed = null;
  function doFit() {
    try {
      if (fixed) { if (term.cols !== fixed.c || term.rows !== fixed.r) term.resize(fixed.c, fixed.r); return; }
      var d = fit.proposeDimensions();
      if (d && d.cols > 1 && d.rows > 1 && (d.cols !== term.cols || d.rows !== term.rows)) term.resize(d.cols, d.rows);
    } catch (e) { }
  }
  var fitTimer = 0;
  function fitSoon() { clearTimeout(fitTimer); fitTimer = setTimeout(doFit, 30); }
  if (window.ResizeObserver) new ResizeObserver(fitSoon).observe(host);
  window.addEventListener('resize', fitSoon);

  term.onResize(function (s) { post({ k: 'resize', c: s.cols, r: s.rows }); });
  term.onData(function (d) { post({ k: 'i', d: d }); });
  term.onBinary(function (d) { post({ k: 'i', d: d }); });

  // ── 키 ── Ctrl+C(선택 있을 때)·Ctrl+Shift+C 복사, Ctrl+V 는 프로그램이 붙인다(그림도)
  term.attachCustomKeyEventHandler(function (e) {
    if (e.type !== 'keydown') return true;
    var k = (e.key || '').toLowerCase();
    if (e.ctrlKey && !e.altKey && k === 'c' && (e.shiftKey || term.hasSelection())) {
      var s = term.getSelection();
      if (s) post({ k: 'copy', text: s });
      if (!e.shiftKey) term.clearSelection();
      e.preventDefault();
      return false;
    }
    if (e.ctrlKey && !e.altKey && k === 'v') { e.preventDefault(); post({ k: 'paste' }); return false; }
    return true;
  });
  // 브라우저 자체 붙여넣기는 막는다(프로그램이 Ctrl+V 를 맡음)
  document.addEventListener('paste', function (e) { e.preventDefault(); e.stopPropagation(); }, true);

  function focusTerm() { try { term.focus(); } catch (e) { } }
  if (term.textarea) term.textarea.addEventListener('focus', function () { post({ k: 'focus' }); });

  // ── 파일 끌어 놓기 ──
  document.addEventListener('dragover', function (e) { e.preventDefault(); if (e.dataTransfer) e.dataTransfer.dropEffect = 'copy'; });
  document.addEventListener('drop', function (e) {
    e.preventDefault();
    var files = e.dataTransfer && e.dataTransfer.files;
    if (files && files.length && wv && wv.postMessageWithAdditionalObjects) wv.postMessageWithAdditionalObjects({ k: 'drop' }, files);
    focusTerm();
  });

  // ── 출력 ──
  function b64(s) {
    var bin = atob(s), n = bin.length, u = new Uint8Array(n);
    for (var i = 0; i < n; i++) u[i] = bin.charCodeAt(i);
    return u;
  }

  // 지금 화면(보이는 줄)을 다시 그릴 수 있는 글자로 — 원격 뷰어에게 보낸다
  function snapshot() {
    var b = term.buffer.active, out = [];
    for (var i = b.baseY; i < b.baseY + term.rows; i++) { var l = b.getLine(i); out.push(l ? l.translateToString(true) : ''); }
    return '\x1b[H\x1b[2J' + out.join('\r\n') + '\x1b[' + (b.cursorY + 1) + ';' + (b.cursorX + 1) + 'H';
  }

  // ── 가림막 ── 데코이 메모가 있으면 그 글을, 없으면 빈 종이를
  var cover = document.getElementById('cover'), decoy = document.getElementById('decoy');
  function setCover(on, text) {
    decoy.textContent = text || '';
    cover.hidden = !on;
    if (on) { try { term.blur(); } catch (e) { } }
  }
  cover.addEventListener('mousedown', function () { post({ k: 'focus' }); });

  // ── 알림 줄(원격 세션 안내) ──
  var note = document.getElementById('note');
  window.rvNote = function (t) { note.textContent = t || ''; note.hidden = !t; };
  window.rvKind = window.rvKind || null;

  // ── 찾기 ── 아래에서 위로 다음 일치를 골라 보인다
  var findFrom = -1;
  function find(text, back) {
    if (!text) return false;
    var b = term.buffer.active, n = b.length, low = text.toLowerCase();
    var start = findFrom < 0 ? n - 1 : findFrom + (back ? -1 : 1);
    for (var k = 0; k < n; k++) {
      var y = back ? (start - k + n * 2) % n : (start + k) % n;
      var l = b.getLine(y); if (!l) continue;
      var x = l.translateToString(true).toLowerCase().indexOf(low);
      if (x >= 0) { findFrom = y; term.select(x, y, text.length); term.scrollToLine(Math.max(0, y - Math.floor(term.rows / 2))); return true; }
    }
    return false;
  }

  // ── ⑬ 전달 고르기 ──
  var fwdBtn = document.getElementById('fwdbtn'), fwd = document.getElementById('fwd');
  var fwdState = null;
  term.onSelectionChange(function () { fwdBtn.hidden = !term.hasSelection() || !fwd.hidden; });
  fwdBtn.addEventListener('mousedown', function (e) { e.preventDefault(); });
  fwdBtn.addEventListener('click', function () {
    var s = term.getSelection();
    fwdBtn.hidden = true;
    post({ type: 'fwdstart', sel: s, selFail: !s });
  });
  function el(tag, cls, text) { var e = document.createElement(tag); if (cls) e.className = cls; if (text != null) e.textContent = text; return e; }
  function fwdClose(cancel) {
    if (cancel && fwdState) post({ type: 'fwdcancel' });
    fwdState = null; fwd.hidden = true; fwd.replaceChildren(); focusTerm();
  }
  function fwdGroup(g) {
    var b = el('button', 'grp');
    b.appendChild(el('span', null, (g.remote ? '🖥 ' + g.name + ' · ' : '') + (g.full || g.name) + ' (' + (g.agent || '') + ')'));
    if (g.busy) b.appendChild(el('span', 'busy', '일하는 중 — 끝나면 넣어요'));
    b.addEventListener('click', function () {
      if (!fwdState) return;
      post(g.type === 'fwdremote'
        ? { type: 'fwdremote', remote: g.remote, sid: g.sid, agent: g.agent, full: g.full, note: fwdState.noteBox.value, pick: fwdState.pick }
        : { type: 'fwdgo', id: g.type, note: fwdState.noteBox.value, pick: fwdState.pick });
      fwdClose(false);
    });
    return b;
  }
  function fwdOpen(m) {
    fwd.replaceChildren();
    var st = { oid: m.oid, pick: 0, noteBox: null, list: null, bar: null, beats: 0 };
    fwdState = st;
    fwd.appendChild(el('h4', null, '⑬ 다른 세션에 보내기 — ' + (m.full || '')));
    if (m.warn) fwd.appendChild(el('div', 'warn', m.warn));
    (m.opts || []).forEach(function (o) {
      var lab = el('label', 'opt'), r = el('input');
      r.type = 'radio'; r.name = 'fwdopt'; r.checked = o.i === 0;
      r.addEventListener('change', function () { st.pick = o.i; });
      lab.appendChild(r); lab.appendChild(document.createTextNode(' ' + o.label + ' (' + o.full + '자)'));
      lab.appendChild(el('small', null, o.summary + (o.overflow ? ' …' : '')));
      fwd.appendChild(lab);
    });
    st.noteBox = el('textarea'); st.noteBox.placeholder = '함께 보낼 의견(없어도 돼요)';
    fwd.appendChild(st.noteBox);
    st.list = el('div');
    (m.groups || []).forEach(function (g) { st.list.appendChild(fwdGroup(g)); });
    fwd.appendChild(st.list);
    st.bar = el('div', 'bar'); fwd.appendChild(st.bar);
    fwd.appendChild(el('div', 'foot', '받을 세션을 누르세요 · Esc 닫기'));
    fwd.hidden = false; fwdBtn.hidden = true;
  }
  document.addEventListener('keydown', function (e) { if (e.key === 'Escape' && fwdState) { e.preventDefault(); fwdClose(true); } }, true);

  // ── 내 질문 색 ── 보낸 질문 줄('> '로 시작, 커서 줄 제외)에 고른 색(qc / qcolor, 없으면 기본색)
  var qcolor = qs.get('qc'), qdecos = [];
  function qpaint(all) {
    if (!qcolor) return;
    var b = term.buffer.active, end = b.baseY + b.cursorY;
    for (var y = all ? 0 : Math.max(0, end - term.rows); y < end; y++) {
      var l = b.getLine(y), tx = l ? l.translateToString(true) : '';
      if (tx.indexOf('> ') !== 0 || tx.length < 3 || qdecos.some(function (d) { return d.marker.line === y; })) continue;
      try { var d = term.registerDecoration({ marker: term.registerMarker(y - end), width: term.cols, foregroundColor: qcolor }); if (d) qdecos.push(d); } catch (e) { }
    }
  }
  term.onWriteParsed(function () { qpaint(false); });

  function onMsg(m) {
    if (m.type) {
      if (m.type === 'fwdopen') fwdOpen(m);
      else if (!fwdState) return;
      else if (m.type === 'fwdaddlater' && m.g) fwdState.list.appendChild(fwdGroup(m.g));
      else if (m.type === 'fwdbeat') { fwdState.beats++; fwdState.bar.style.setProperty('--p', Math.min(95, 30 + fwdState.beats * 15) + '%'); }
      else if (m.type === 'fwdautopick') {   // 모든 PC 가 답함: 막대를 채우고, 일하지 않는 첫 곳을 골라 둔다(Enter 로 보냄)
        fwdState.bar.style.setProperty('--p', '100%');
        var gs = fwdState.list.querySelectorAll('button.grp'), d = [].find.call(gs, function (b) { return !b.querySelector('.busy'); }) || gs[0];
        if (d) d.focus();
      }
      else if (m.type === 'fwdgone' && (!m.oid || m.oid === fwdState.oid)) fwdClose(false);
      return;
    }
    switch (m.k) {
      case 'qcolor': qdecos.forEach(function (d) { d.dispose(); }); qdecos = []; qcolor = m.color || null; qpaint(true); break;
      case 'o': term.write(b64(m.d)); break;
      case 'focusterm': if (cover.hidden) focusTerm(); break;
      case 'snap': post({ k: 'snap', id: m.id, s: snapshot() }); break;
      case 'fixsize': fixed = { c: m.c, r: m.r }; doFit(); break;
      case 'unfix': fixed = null; doFit(); break;
      case 'cover': setCover(!!m.on, m.decoy); break;
      case 'font': if (m.size > 4) { term.options.fontSize = m.size; doFit(); } break;
      case 'skin': { var th = m.dark || m.skin === 'dark' ? dark : light; term.options.theme = th; document.body.style.background = th.background; break; }
      case 'selectall': term.selectAll(); break;
      case 'copy': { var s = term.getSelection(); post({ k: 'copy', text: s }); break; }
      case 'find': find(m.text, !!m.back); break;
    }
  }
  if (wv) wv.addEventListener('message', function (ev) {
    var m = ev.data;
    if (typeof m === 'string') { try { m = JSON.parse(m); } catch (e) { return; } }
    if (m && typeof m === 'object') onMsg(m);
  });

  // 첫 맞춤 뒤에 준비됐다고 알린다 — 프로그램은 이 크기로 PTY 를 켠다
  // (가려진 페이지는 그리기 틀(requestAnimationFrame)을 받지 못하니 잠시 뒤에도 한 번)
  var hello = false;
  function ready() {
    if (hello) return;
    hello = true;
    doFit();
    post({ k: 'ready', c: term.cols, r: term.rows });
  }
  requestAnimationFrame(ready);
  setTimeout(ready, 300);
})();
