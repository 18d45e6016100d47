#!/usr/bin/env python3
# Stand-in for the program's web services, on 127.0.0.1 only:
#  - licence service (/alrebex-license/mc_check.php, mc_devices.php, mc_release.php): always refuses,
#    200 with {"active":false,"reason":"invalid"}; the device list is empty;
#  - stats (/alrebex-license/stat.php?name=..&n=..): counts the events; GET without name (or /stats) shows them;
#  - updates: GET /memo_terminal/version.json and the installer it names, from a folder;
#  - any other POST (web push endpoints, the ntfy URL) is recorded and listed at GET /_posts.
# Usage: server.py [port [update-folder]]  (or MEMO_STUB_PORT, MEMO_STUB_UPDATES; default 8791, ./updates)
# Point the app here with MEMO_TERMINAL_SERVER=http://127.0.0.1:8791 (licence, stats, updates),
# MEMO_TERMINAL_PUSH_TEST_HOST=127.0.0.1 (push endpoints http://127.0.0.1:8791/push/...) and
# notifyUrl http://127.0.0.1:8791/ntfy/<topic> in remote-input.json.
import base64, hashlib, json, os, re, sys, threading, time, uuid
from email.header import decode_header, make_header
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

PORT = int(sys.argv[1] if len(sys.argv) > 1 else os.environ.get('MEMO_STUB_PORT', '8791'))
UPD = sys.argv[2] if len(sys.argv) > 2 else os.environ.get('MEMO_STUB_UPDATES') or os.path.join(os.path.dirname(os.path.abspath(__file__)), 'updates')
lock, events, posts = threading.Lock(), {}, []
REFUSE = {'active': False, 'reason': 'invalid', 'plan': 'free'}


def sha256(p):
    h = hashlib.sha256()
    with open(p, 'rb') as f:
        for b in iter(lambda: f.read(1 << 20), b''): h.update(b)
    return h.hexdigest()


def version_info(base):
    """version.json from the folder: its own version.json if there is one (url made absolute and sha256
    filled in), else the newest installer file, its version read from the file name (app-1.2.3-setup.exe)."""
    info = {}
    try:
        with open(os.path.join(UPD, 'version.json'), encoding='utf-8') as f: info = json.load(f)
    except (OSError, ValueError): pass
    if not info.get('url'):
        files = [f for f in os.listdir(UPD) if f not in ('version.json', 'notes.txt') and os.path.isfile(os.path.join(UPD, f))] if os.path.isdir(UPD) else []
        if not files: return None
        name = max(files, key=lambda f: os.path.getmtime(os.path.join(UPD, f)))
        m = re.search(r'\d+(?:\.\d+){1,3}', name)
        notes = os.path.join(UPD, 'notes.txt')
        info = {'version': m.group(0) if m else '0.0.1', 'url': name,
                'notes': open(notes, encoding='utf-8').read().strip() if os.path.exists(notes) else name}
    if '://' not in info['url']: info['url'] = base + '/memo_terminal/' + os.path.basename(info['url'])
    local = os.path.join(UPD, os.path.basename(urlsplit(info['url']).path))
    if not info.get('sha256') and info['url'].startswith(base) and os.path.isfile(local): info['sha256'] = sha256(local)
    return info


class H(BaseHTTPRequestHandler):
    def reply(self, code, body, ctype='application/json; charset=utf-8'):
        if not isinstance(body, bytes):
            body = (body if isinstance(body, str) else json.dumps(body, ensure_ascii=False)).encode()
        self.send_response(code)
        self.send_header('Content-Type', ctype)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        u = urlsplit(self.path); q = {k: v[0] for k, v in parse_qs(u.query).items()}; p = u.path
        if p.endswith('/mc_check.php'): return self.reply(200, dict(REFUSE, email=q.get('email', '')))
        if p.endswith('/mc_devices.php'): return self.reply(200, dict(REFUSE, devices=[]))
        if p.endswith('/mc_release.php'): return self.reply(200, dict(REFUSE, ok=False))
        if p.endswith('/stat.php') or p == '/stats':
            if 'name' in q:
                with lock:
                    e = events.setdefault(q['name'], {'n': 0, 'calls': 0, 'devices': []})
                    e['n'] += int(q['n']) if q.get('n', '').isdigit() else 1
                    e['calls'] += 1
                    if q.get('device') not in e['devices']: e['devices'].append(q.get('device'))
                return self.reply(200, 'ok', 'text/plain')
            with lock: return self.reply(200, {'events': events, 'total': sum(e['n'] for e in events.values())})
        if p == '/memo_terminal/version.json':
            info = version_info('http://' + (self.headers.get('Host') or f'127.0.0.1:{PORT}'))
            return self.reply(200, info) if info else self.reply(404, {'error': 'no installer in ' + UPD})
        if p.startswith('/memo_terminal/'):
            f = os.path.join(UPD, os.path.basename(p))
            if not os.path.isfile(f): return self.reply(404, {'error': 'not found'})
            self.send_response(200)
            self.send_header('Content-Type', 'application/octet-stream')
            self.send_header('Content-Length', str(os.path.getsize(f)))
            self.end_headers()
            with open(f, 'rb') as fh:
                for b in iter(lambda: fh.read(1 << 16), b''): self.wfile.write(b)
            return
        if p == '/_posts':
            with lock: return self.reply(200, posts)
        self.reply(404, {'error': 'no such route', 'path': p})

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get('Content-Length') or 0))
        try: text = body.decode('utf-8')
        except UnicodeDecodeError: text = None
        title = self.headers.get('Title', '')
        try: title = str(make_header(decode_header(title)))
        except Exception: pass
        push = (self.headers.get('Content-Encoding') or '').lower() == 'aes128gcm'
        rec = {'id': uuid.uuid4().hex[:12], 'time': int(time.time()), 'path': self.path, 'kind': 'push' if push else 'ntfy',
               'headers': dict(self.headers.items()), 'length': len(body), 'body_b64': base64.b64encode(body).decode(),
               'text': None if push else text, 'title': title}
        with lock:
            posts.append(rec); del posts[:-500]
        if push: return self.reply(201, b'', 'text/plain')  # push services answer 201 Created
        self.reply(200, {'id': rec['id'], 'time': rec['time'], 'event': 'message', 'topic': self.path.rstrip('/').rsplit('/', 1)[-1],
                         'title': title, 'message': text})


if __name__ == '__main__':
    srv = ThreadingHTTPServer(('127.0.0.1', PORT), H)
    print(f'memo stand-in server on http://127.0.0.1:{srv.server_port} (updates from {UPD})', flush=True)
    try: srv.serve_forever()
    except KeyboardInterrupt: pass
