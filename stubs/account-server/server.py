#!/usr/bin/env python3
"""Stand-in for the account service, its sign-in page and the latest-release answer.

A local replacement for the hosted backend the app talks to, bound to 127.0.0.1: it answers only
the endpoints that AccountService and UpdateCheckerService call. Accounts, the anon key and the
releases come from data.json; tokens, device codes, uploaded configs and config rows are kept in
memory and the uploads and rows are also written under --state.

    python3 stubs/account-server/server.py [--port 54321] [--data data.json] [--state DIR]
"""
import argparse, hashlib, hmac, html, json, os, re, secrets, sys, threading, time
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlsplit

ACCESS_TOKEN_SECONDS = 3600


def hash_password(password, salt=None, iterations=100_000):
    salt = salt or secrets.token_hex(16)
    digest = hashlib.pbkdf2_hmac('sha256', password.encode(), bytes.fromhex(salt), iterations).hex()
    return f'pbkdf2_sha256${iterations}${salt}${digest}'


def check_password(password, stored):
    try:
        _, iterations, salt, _digest = stored.split('$')
        return hmac.compare_digest(hash_password(password, salt, int(iterations)), stored)
    except ValueError:
        return False


def now_iso():
    return datetime.now(timezone.utc).isoformat()


def version_key(tag):
    return tuple(int(p) for p in re.findall(r'\d+', tag.split('-')[0].split('+')[0]))


class Store:
    def __init__(self, data_path, state_dir):
        with open(data_path, encoding='utf-8') as f:
            data = json.load(f)
        self.anon_key = data['anon_key']
        self.accounts = {a['id']: a for a in data.get('accounts', [])}
        self.releases = data.get('releases', [])
        self.state_dir = state_dir
        self.lock = threading.Lock()
        self.access = {}    # token -> (user id, expiry)
        self.refresh = {}   # token -> user id
        self.devices = {}   # code -> row
        self.configs = []

    def issue_tokens(self, user_id):
        access, refresh = secrets.token_urlsafe(32), secrets.token_urlsafe(32)
        with self.lock:
            self.access[access] = (user_id, time.time() + ACCESS_TOKEN_SECONDS)
            self.refresh[refresh] = user_id
        return {'access_token': access, 'token_type': 'bearer', 'expires_in': ACCESS_TOKEN_SECONDS,
                'refresh_token': refresh, 'user': {'id': user_id, 'email': self.accounts[user_id]['email']}}

    def user_for(self, access):
        with self.lock:
            user_id, expiry = self.access.get(access, (None, 0))
        return user_id if expiry > time.time() else None

    def account_by_email(self, email):
        return next((a for a in self.accounts.values() if a['email'].lower() == (email or '').strip().lower()), None)

    def profile(self, account):
        return {k: account.get(k) for k in ('id', 'email', 'username', 'avatar_url', 'is_admin', 'prefix',
                                             'prefix_color', 'user_number', 'created_at')}

    def save_state(self, relative, content):
        if not self.state_dir:
            return
        path = os.path.join(self.state_dir, *relative)
        os.makedirs(os.path.dirname(path), exist_ok=True)
        with open(path, 'wb') as f:
            f.write(content)


def filters(query):
    """PostgREST filters: ?code=eq.X&created_at=lt.Y -> {'code': ('eq', 'X'), ...}."""
    result = {}
    for key, values in parse_qs(query).items():
        if key != 'select' and '.' in values[0]:
            op, value = values[0].split('.', 1)
            result[key] = (op, value)
    return result


AUTH_PAGE = """<!doctype html><html><head><meta charset="utf-8"><title>G-Score sign-in</title></head><body>
<h1>Sign in to G-Score for PC</h1><p>{message}</p>
<form method="post" action="/auth.html">
<input type="hidden" name="code" value="{code}">
<p><label>Email <input name="email" type="email" required></label></p>
<p><label>Password <input name="password" type="password" required></label></p>
<p><button type="submit">Sign in</button></p></form></body></html>"""


class Handler(BaseHTTPRequestHandler):
    store: Store = None

    def log_message(self, fmt, *args):
        pass

    # ---- plumbing ----
    def send(self, status, content_type, payload):
        self.send_response(status)
        self.send_header('Content-Type', content_type)
        self.send_header('Connection', 'close')
        self.send_header('Content-Length', str(len(payload)))
        self.end_headers()
        self.wfile.write(payload)

    def send_json(self, status, body):
        self.send(status, 'application/json', b'' if body is None else json.dumps(body).encode())

    def send_html(self, status, text):
        self.send(status, 'text/html; charset=utf-8', text.encode())

    def body(self):
        return self.rfile.read(int(self.headers.get('Content-Length') or 0))

    def json_body(self):
        try:
            return json.loads(self.body() or b'{}')
        except ValueError:
            return None

    def bearer(self):
        value = self.headers.get('Authorization', '')
        return value[7:] if value.startswith('Bearer ') else ''

    def api_key_ok(self):
        if self.headers.get('apikey') == self.store.anon_key:
            return True
        self.send_json(401, {'message': 'Invalid API key'})
        return False

    def signed_in_user(self):
        user_id = self.store.user_for(self.bearer())
        if user_id is None:
            self.send_json(401, {'code': 'PGRST301', 'message': 'JWT expired'})
        return user_id

    def anon_or_user(self):
        token = self.bearer()
        if token == self.store.anon_key or self.store.user_for(token):
            return True
        self.send_json(401, {'code': 'PGRST301', 'message': 'JWT expired'})
        return False

    # ---- routes ----
    def do_GET(self):
        url = urlsplit(self.path)
        if url.path == '/auth.html':
            code = parse_qs(url.query).get('code', [''])[0]
            known = code in self.store.devices
            return self.send_html(200 if known else 404, AUTH_PAGE.format(
                code=html.escape(code), message='Approve the sign-in of the app.' if known else 'Unknown or expired sign-in code.'))
        if re.fullmatch(r'/repos/[^/]+/[^/]+/releases/latest', url.path):
            if not self.store.releases:
                return self.send_json(404, {'message': 'Not Found'})
            latest = max(self.store.releases, key=lambda r: version_key(r['tag_name']))
            return self.send_json(200, {'tag_name': latest['tag_name'], 'html_url': latest.get('html_url', '')})
        if not self.api_key_ok():
            return
        if url.path == '/rest/v1/profiles':
            if self.signed_in_user() is None:
                return
            wanted = filters(url.query).get('id', ('eq', ''))[1]
            account = self.store.accounts.get(wanted)
            return self.send_json(200, [self.store.profile(account)] if account else [])
        if url.path == '/rest/v1/device_auth':
            if not self.anon_or_user():
                return
            code = filters(url.query).get('code', ('eq', ''))[1]
            row = self.store.devices.get(code)
            columns = parse_qs(url.query).get('select', ['*'])[0].split(',')
            return self.send_json(200, [{c: row.get(c) for c in columns} if columns != ['*'] else row] if row else [])
        self.send_json(404, {'message': 'Not Found'})

    def do_POST(self):
        url = urlsplit(self.path)
        if url.path == '/auth.html':
            return self.approve_device()
        if not self.api_key_ok():
            return
        if url.path == '/auth/v1/token':
            return self.token(parse_qs(url.query).get('grant_type', [''])[0])
        if url.path == '/rest/v1/device_auth':
            if not self.anon_or_user():
                return
            row = self.json_body() or {}
            with self.store.lock:
                self.store.devices[row['code']] = {'code': row['code'], 'status': row.get('status', 'pending'), 'created_at': now_iso(),
                                                   'access_token': None, 'refresh_token': None, 'user_id': None}
            return self.send_json(201, None)
        match = re.fullmatch(r'/storage/v1/object/configs/([^/]+)/(.+)', url.path)
        if match:
            return self.upload(unquote(match.group(1)), unquote(match.group(2)))
        if url.path == '/rest/v1/configs':
            return self.insert_config()
        self.send_json(404, {'message': 'Not Found'})

    def do_DELETE(self):
        url = urlsplit(self.path)
        if not self.api_key_ok() or not self.anon_or_user():
            return
        if url.path != '/rest/v1/device_auth':
            return self.send_json(404, {'message': 'Not Found'})
        where = filters(url.query)
        with self.store.lock:
            for code, row in list(self.store.devices.items()):
                if ('code' in where and row['code'] == where['code'][1]) or \
                   ('created_at' in where and row['created_at'] < where['created_at'][1]):
                    del self.store.devices[code]
        self.send_json(204, None)

    def token(self, grant):
        body = self.json_body() or {}
        if grant == 'password':
            account = self.store.account_by_email(body.get('email'))
            if account is None or not check_password(body.get('password') or '', account['password']):
                return self.send_json(400, {'error_code': 'invalid_credentials', 'msg': 'Invalid login credentials'})
            return self.send_json(200, self.store.issue_tokens(account['id']))
        if grant == 'refresh_token':
            with self.store.lock:
                user_id = self.store.refresh.pop(body.get('refresh_token') or '', None)
            if user_id is None:
                return self.send_json(400, {'error_code': 'refresh_token_not_found', 'msg': 'Invalid Refresh Token: Refresh Token Not Found'})
            return self.send_json(200, self.store.issue_tokens(user_id))
        self.send_json(400, {'error_code': 'unsupported_grant_type', 'msg': 'Unsupported grant type'})

    def approve_device(self):
        form = {k: v[0] for k, v in parse_qs(self.body().decode()).items()}
        code = form.get('code', '')
        if code not in self.store.devices:
            return self.send_html(404, AUTH_PAGE.format(code='', message='Unknown or expired sign-in code.'))
        account = self.store.account_by_email(form.get('email'))
        if account is None or not check_password(form.get('password', ''), account['password']):
            return self.send_html(401, AUTH_PAGE.format(code=html.escape(code), message='Invalid login credentials.'))
        tokens = self.store.issue_tokens(account['id'])
        with self.store.lock:
            self.store.devices[code].update(status='approved', access_token=tokens['access_token'],
                                            refresh_token=tokens['refresh_token'], user_id=account['id'])
        self.send_html(200, '<!doctype html><html><body><h1>Signed in</h1><p>You can return to the app.</p></body></html>')

    def upload(self, owner, name):
        user_id = self.signed_in_user()
        if user_id is None:
            return
        content = self.body()
        if owner != user_id:
            return self.send_json(403, {'statusCode': '403', 'error': 'Unauthorized', 'message': 'new row violates row-level security policy'})
        self.store.save_state(['storage', 'configs', owner, name], content)
        self.send_json(200, {'Key': f'configs/{owner}/{name}'})

    def insert_config(self):
        user_id = self.signed_in_user()
        if user_id is None:
            return
        row = self.json_body()
        if not isinstance(row, dict) or row.get('author_id') != user_id:
            return self.send_json(403, {'code': '42501', 'message': 'new row violates row-level security policy for table "configs"'})
        with self.store.lock:
            self.store.configs.append(dict(row, id=len(self.store.configs) + 1, created_at=now_iso()))
            self.store.save_state(['configs.json'], json.dumps(self.store.configs, indent=2).encode())
        self.send_json(201, None)


def main():
    here = os.path.dirname(os.path.abspath(__file__))
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument('--port', type=int, default=54321)
    parser.add_argument('--data', default=os.path.join(here, 'data.json'))
    parser.add_argument('--state', default=os.path.join(here, 'state'))
    args = parser.parse_args()
    Handler.store = Store(args.data, args.state)
    server = ThreadingHTTPServer(('127.0.0.1', args.port), Handler)
    print(f'listening on http://127.0.0.1:{server.server_address[1]}', flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == '__main__':
    main()
