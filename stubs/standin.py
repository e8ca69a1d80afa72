#!/usr/bin/env python3
"""Stand-in for the outside servers of GARMEREL.CC.Reporter, for trying and testing it on this machine.
It is not the real service: one https server on port 5443 plays three parts.
- Sign-in (AZURE_AUTHORITY_HOST=https://localhost:5443/): POST /<tenant>/oauth2/v2.0/token issues a
  bearer token for the client id and secret below, and refuses any other.
- Key vault (https://vault.localhost:5443/): GET /secrets/<name> answers the 401 challenge without a
  token it issued, else the secret of that name.
- Report service (https://localhost:5443/): GET / for the ping test; POST /api/report or
  /api/serverreport refuses a request without the header named and valued by the vault's secrets
  headername and headervalue (401), answers 400 to a body that is not JSON, and keeps a report
  under a new id, which it answers; GET /api/report/<id> gives a kept report back.
The tenant, client id and secret match App.config of the Reporter.
Usage: standin.py CERT.pem KEY.pem"""
import json, re, secrets, ssl, sys, threading, urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

TENANT = 'standin-tenant'
CLIENT_ID = 'reporter-client'
CLIENT_SECRET = 'standin-client-secret'
AUTHORITY = 'https://localhost:5443/'
VAULT = 'https://vault.localhost:5443'
VAULT_SECRETS = {'headername': 'X-Report-Key', 'headervalue': secrets.token_hex(16)}

tokens, reports, lock = set(), {}, threading.Lock()


class Handler(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def answer(self, status, body, content_type='application/json', headers=()):
        data = (body if isinstance(body, str) else json.dumps(body)).encode()
        self.send_response(status)
        for name, value in headers:
            self.send_header(name, value)
        self.send_header('Content-Type', content_type)
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        return self.rfile.read(int(self.headers.get('Content-Length') or 0)).decode('utf-8', 'replace')

    def is_vault(self):
        return (self.headers.get('Host') or '').startswith('vault.')

    def do_GET(self):
        path = urllib.parse.urlsplit(self.path).path
        if self.is_vault():
            return self.get_secret(path)
        found = re.fullmatch(r'/api/(?:server)?report/(\d+)', path)
        if found:
            with lock:
                report = reports.get(int(found.group(1)))
            return self.answer(404, {'error': 'no such report'}) if report is None else self.answer(200, report)
        self.answer(200, 'ok', 'text/plain')

    def get_secret(self, path):
        auth = self.headers.get('Authorization') or ''
        if not (auth.startswith('Bearer ') and auth[7:] in tokens):
            challenge = f'Bearer authorization="{AUTHORITY}{TENANT}", resource="https://localhost"'
            return self.answer(401, {'error': {'code': 'Unauthorized', 'message': 'no valid token'}},
                               headers=[('WWW-Authenticate', challenge)])
        found = re.match(r'/secrets/([^/]+)', path)
        name = found and found.group(1)
        if name not in VAULT_SECRETS:
            return self.answer(404, {'error': {'code': 'SecretNotFound', 'message': f'no secret {name}'}})
        self.answer(200, {'value': VAULT_SECRETS[name], 'id': f'{VAULT}/secrets/{name}/1'})

    def do_POST(self):
        path = urllib.parse.urlsplit(self.path).path
        if path == f'/{TENANT}/oauth2/v2.0/token':
            return self.token(urllib.parse.parse_qs(self.body()))
        if path not in ('/api/report', '/api/serverreport'):
            return self.answer(404, {'error': 'not found'})
        body = self.body()
        if self.headers.get(VAULT_SECRETS['headername']) != VAULT_SECRETS['headervalue']:
            return self.answer(401, {'error': 'missing or wrong report key'})
        try:
            json.loads(body)
        except ValueError:
            return self.answer(400, {'error': 'the report is not JSON'})
        with lock:
            report_id = len(reports) + 1
            reports[report_id] = body
        self.answer(200, str(report_id), 'text/plain')

    def token(self, form):
        if form.get('client_id') != [CLIENT_ID] or form.get('client_secret') != [CLIENT_SECRET]:
            return self.answer(401, {'error': 'invalid_client', 'error_description': 'unknown client or secret'})
        token = secrets.token_urlsafe(32)
        tokens.add(token)
        self.answer(200, {'token_type': 'Bearer', 'expires_in': 3600, 'access_token': token})


if __name__ == '__main__':
    server = ThreadingHTTPServer(('127.0.0.1', 5443), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(sys.argv[1], sys.argv[2])
    server.socket = context.wrap_socket(server.socket, server_side=True)
    server.serve_forever()
