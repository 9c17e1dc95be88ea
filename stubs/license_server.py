#!/usr/bin/env python3
"""Stand-in for the PelmeVia licence and update server (the host named by server_url in
PelmeVia.License.json, called by LicenseApiClient / UpdateClient over certificate-pinned TLS).

Listens on 127.0.0.1 over TLS with a self-signed certificate made at start (openssl CLI) and
prints its SHA-256 (the DER hash the client pins). Licence calls always refuse: the offer is
served so the activation dialog shows; activate, trial, challenge and refresh answer 403 with
{"error","message"}; no licence public key and no token are ever given. Update calls serve real
releases from --releases DIR: files named <product_id>-<edition>-<version>.<zip|exe|msi> (an
optional <file>.notes.txt gives the notes); size and sha256 are computed from the file, the
release description is signed (RSA PKCS#1 v1.5, SHA-256) with the stand-in's own key, published
at /updates/v1/public-key. Every request is recorded (stderr, and --log FILE as JSON lines).

  python3 stubs/license_server.py [--port N] [--releases DIR] [--license-json DIR]...
      [--state DIR] [--log FILE] [--offer FILE] [--tamper signature|size|sha256]
"""
import argparse, base64, hashlib, http.server, json, os, re, shutil, signal, ssl, subprocess, sys, tempfile, threading, time
from urllib.parse import urlsplit, parse_qs, unquote

RELEASE = re.compile(r'^(?P<product>[a-z0-9_-]+?)-(?P<edition>[a-z0-9_]+)-(?P<version>\d+(?:\.\d+){1,3})\.(?:zip|exe|msi)$')
REFUSALS = {
    '/api/v1/activate': ('activation_refused', 'Активация отклонена: стенд сервера лицензирования не выдаёт лицензий.'),
    '/api/v1/trial': ('trial_refused', 'Пробный период не предоставлен: стенд сервера лицензирования не выдаёт пробных лицензий.'),
    '/api/v1/challenge': ('activation_unknown', 'Активация не найдена на стенде сервера лицензирования.'),
    '/api/v1/refresh': ('activation_unknown', 'Активация не найдена на стенде сервера лицензирования.'),
}
OFFER = 'Лицензионная оферта стенда сервера лицензирования PelmeVia.\nСтенд не выдаёт ни лицензий, ни пробных периодов.\n'


def b64url(data):
    return base64.urlsafe_b64encode(data).rstrip(b'=').decode('ascii')


def openssl(*args, data=None):
    return subprocess.run(('openssl',) + args, input=data, check=True, capture_output=True).stdout


def make_keys(state):
    crt, key, release = (os.path.join(state, n) for n in ('tls.crt', 'tls.key', 'release.key'))
    if not os.path.exists(crt):
        openssl('req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-keyout', key, '-out', crt, '-days', '30',
                '-subj', '/CN=PelmeVia licence server stand-in', '-addext', 'subjectAltName=IP:127.0.0.1,DNS:localhost')
    if not os.path.exists(release):
        openssl('genpkey', '-algorithm', 'RSA', '-pkeyopt', 'rsa_keygen_bits:2048', '-out', release)
    with open(crt) as f:
        pin = hashlib.sha256(ssl.PEM_cert_to_DER_cert(f.read())).hexdigest().upper()
    return crt, key, release, pin, openssl('pkey', '-in', release, '-pubout').decode('ascii')


def version_key(text):
    return tuple(int(p) for p in text.split('.'))


class Handler(http.server.BaseHTTPRequestHandler):
    def log_message(self, fmt, *args):
        pass

    def record(self, status, body):
        if isinstance(body, dict) and 'license_key' in body:
            body = dict(body, license_key='*' * len(str(body['license_key'] or '')))
        tls = self.connection
        entry = {'time': time.strftime('%Y-%m-%dT%H:%M:%S'), 'method': self.command, 'path': self.path,
                 'status': status, 'authorization': bool(self.headers.get('Authorization')), 'body': body,
                 'tls': '%s %s sni=%s' % (tls.version(), tls.cipher()[0], getattr(tls, 'sni', None))}
        line = json.dumps(entry, ensure_ascii=False)
        print(line, file=sys.stderr, flush=True)
        if self.server.options.log:
            with self.server.lock, open(self.server.options.log, 'a', encoding='utf-8') as f:
                f.write(line + '\n')

    def reply(self, status, value, given=None):
        data = json.dumps(value, ensure_ascii=False).encode('utf-8')
        self.send_response(status)
        self.send_header('Content-Type', 'application/json; charset=utf-8')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)
        self.record(status, given)

    def refuse(self, status, code, message, given=None):
        self.reply(status, {'error': code, 'message': message}, given)

    def do_POST(self):
        raw = self.rfile.read(int(self.headers.get('Content-Length') or 0))
        try:
            given = json.loads(raw.decode('utf-8')) if raw else None
        except ValueError:
            given = raw.decode('utf-8', 'replace')
        path = urlsplit(self.path).path
        if path in REFUSALS:
            self.refuse(403, *REFUSALS[path], given)
        else:
            self.refuse(404, 'not_found', 'Неизвестный адрес стенда сервера лицензирования.', given)

    def do_GET(self):
        url = urlsplit(self.path)
        if url.path == '/api/v1/offer':
            text = self.server.offer
            self.reply(200, {'version': 'stand-in-1', 'sha256': hashlib.sha256(text.encode('utf-8')).hexdigest(), 'text': text})
        elif url.path == '/api/v1/public-key':
            self.refuse(403, 'public_key_unavailable', 'Стенд сервера лицензирования не выдаёт открытый ключ лицензий.')
        elif url.path == '/updates/v1/public-key':
            self.reply(200, {'public_key_pem': self.server.release_public})
        elif url.path == '/updates/v1/check':
            self.check({k: v[0] for k, v in parse_qs(url.query).items()})
        elif url.path.startswith('/updates/v1/download/'):
            self.download(unquote(url.path[len('/updates/v1/download/'):]))
        else:
            self.refuse(404, 'not_found', 'Неизвестный адрес стенда сервера лицензирования.')

    def releases(self):
        folder = self.server.options.releases
        for name in sorted(os.listdir(folder)) if folder and os.path.isdir(folder) else []:
            match = RELEASE.match(name)
            if match:
                yield name, match

    def check(self, query):
        try:
            current = version_key(query.get('version', '0'))
        except ValueError:
            return self.refuse(400, 'bad_request', 'Некорректная версия в запросе обновления.', query)
        newer = [(version_key(m['version']), name, m) for name, m in self.releases()
                 if m['product'] == query.get('product_id') and m['edition'] == query.get('edition')
                 and version_key(m['version']) > current]
        if not newer:
            return self.reply(200, {'update_available': False}, query)
        _, name, match = max(newer)
        path = os.path.join(self.server.options.releases, name)
        with open(path, 'rb') as f:
            data = f.read()
        size, sha = len(data), hashlib.sha256(data).hexdigest()
        tamper = self.server.options.tamper
        if tamper == 'size':
            size += 1
        if tamper == 'sha256':
            sha = hashlib.sha256(data + b'\0').hexdigest()
        notes = ''
        if os.path.exists(path + '.notes.txt'):
            with open(path + '.notes.txt', encoding='utf-8') as f:
                notes = f.read().strip()
        payload = json.dumps({'product_id': match['product'], 'edition': match['edition'], 'architecture': 'any',
                              'version': match['version'], 'filename': name, 'sha256': sha, 'size': size},
                             ensure_ascii=False, separators=(',', ':')).encode('utf-8')
        signature = bytearray(openssl('dgst', '-sha256', '-sign', self.server.release_key, data=payload))
        if tamper == 'signature':
            signature[-1] ^= 1
        release = {'version': match['version'], 'filename': name, 'size': size, 'sha256': sha, 'notes': notes,
                   'download_url': self.server.url + '/updates/v1/download/' + name,
                   'payload': b64url(payload), 'signature': b64url(bytes(signature))}
        self.reply(200, {'update_available': True, 'release': release}, query)

    def download(self, name):
        if name not in dict(self.releases()):
            return self.refuse(404, 'not_found', 'Файл обновления не найден.')
        path = os.path.join(self.server.options.releases, name)
        self.send_response(200)
        self.send_header('Content-Type', 'application/octet-stream')
        self.send_header('Content-Length', str(os.path.getsize(path)))
        self.end_headers()
        with open(path, 'rb') as f:
            shutil.copyfileobj(f, self.wfile)
        self.record(200, None)


class Server(http.server.ThreadingHTTPServer):
    daemon_threads = True

    def finish_request(self, request, client_address):
        # The TLS handshake runs in the request's own thread, so a stalled client blocks nobody.
        request.settimeout(30)
        super().finish_request(self.context.wrap_socket(request, server_side=True), client_address)

    def handle_error(self, request, client_address):
        print('connection %s:%s: %s' % (client_address + (sys.exc_info()[1],)), file=sys.stderr, flush=True)


def main():
    parser = argparse.ArgumentParser(description='Stand-in for the PelmeVia licence and update server.')
    parser.add_argument('--port', type=int, default=0, help='TCP port on 127.0.0.1 (0: a free one)')
    parser.add_argument('--releases', help='folder of <product_id>-<edition>-<version>.zip release files')
    parser.add_argument('--license-json', action='append', default=[], metavar='DIR',
                        help='write PelmeVia.License.json pointing at this server into DIR (repeatable)')
    parser.add_argument('--state', help='folder keeping the TLS certificate and release key between starts')
    parser.add_argument('--log', help='append every request as a JSON line to this file')
    parser.add_argument('--offer', help='UTF-8 text file served as the licence offer')
    parser.add_argument('--tamper', choices=('signature', 'size', 'sha256'),
                        help='spoil this field of every release description (to see the client refuse it)')
    options = parser.parse_args()
    state = options.state or tempfile.mkdtemp(prefix='pelmevia-license-')
    os.makedirs(state, exist_ok=True)
    crt, key, release_key, pin, release_public = make_keys(state)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.minimum_version = ssl.TLSVersion.TLSv1_2
    context.load_cert_chain(crt, key)
    context.sni_callback = lambda sock, name, ctx: setattr(sock, 'sni', name)
    server = Server(('127.0.0.1', options.port), Handler)
    server.context, server.options, server.lock = context, options, threading.Lock()
    server.release_key, server.release_public = release_key, release_public
    server.url = 'https://127.0.0.1:%d' % server.server_address[1]
    server.offer = OFFER
    if options.offer:
        with open(options.offer, encoding='utf-8') as f:
            server.offer = f.read()
    for folder in options.license_json:
        with open(os.path.join(folder, 'PelmeVia.License.json'), 'w', encoding='utf-8') as f:
            json.dump({'server_url': server.url, 'certificate_sha256': pin}, f, indent=2)
    signal.signal(signal.SIGTERM, lambda *a: threading.Thread(target=server.shutdown).start())
    print('server_url=' + server.url)
    print('certificate_sha256=' + pin)
    print('ready', flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        server.server_close()
        if not options.state:
            shutil.rmtree(state, ignore_errors=True)


if __name__ == '__main__':
    main()
