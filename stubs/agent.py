#!/usr/bin/env python3
"""Stand-in for the agent service that a .tdsc connection file points at.

python3 stubs/agent.py PORT USER:PASSWORD... [--blocked]
Serves GET /status and POST /register, /verify and /unregister (form-encoded) on 127.0.0.1,
with the accounts from its arguments and the tokens it hands out kept in memory.
"""
import secrets
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs

blocked = '--blocked' in sys.argv
accounts = dict(arg.split(':', 1) for arg in sys.argv[2:] if arg != '--blocked')
tokens = {}


class Agent(BaseHTTPRequestHandler):
    def answer(self, code, text=''):
        body = text.encode()
        self.send_response(code)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        self.answer(200 if self.path == '/status' else 404)

    def do_POST(self):
        length = int(self.headers.get('Content-Length', 0))
        form = {k: v[0] for k, v in parse_qs(self.rfile.read(length).decode()).items()}
        user = form.get('user')
        known = user in tokens and tokens[user] == form.get('token')
        if self.path == '/register':
            if blocked:
                return self.answer(403)
            if user not in accounts or accounts[user] != form.get('password'):
                return self.answer(401)
            tokens[user] = secrets.token_hex(16)
            return self.answer(200, tokens[user])
        if self.path == '/verify':
            return self.answer(403 if blocked else 200 if known else 401)
        if self.path == '/unregister':
            if known:
                del tokens[user]
            return self.answer(200)
        self.answer(404)

    def log_message(self, *args):
        pass


ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1])), Agent).serve_forever()
