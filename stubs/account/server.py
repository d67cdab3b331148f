#!/usr/bin/env python3
"""Stand-in for the account service, on 127.0.0.1.

check.php checks an email and password against the accounts file and answers
package|node|port|node password; session.php keeps one device per account (add moves the session
to the calling device); update.php answers the version and download address given on the command
line, and /update.zip is the update file. Every request is logged to standard error.
"""
import argparse
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

FAILED = "Login failed: Email or Password Invalid"


def load_accounts(path):
    accounts = {}
    with open(path, encoding="utf-8") as f:
        for line in f:
            line = line.strip()
            if line and not line.startswith("#"):
                email, password, package, node, port, node_password = line.split("|")
                accounts[email.lower()] = (password, f"{package}|{node}|{port}|{node_password}")
    return accounts


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlparse(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        routes = {"/check.php": self.check, "/session.php": self.session,
                  "/update.php": self.update, "/update.zip": self.update_file}
        route = routes.get(url.path)
        if route is None:
            self.answer(404, b"not found")
        else:
            route(query)

    def answer(self, status, body, content_type="text/plain; charset=utf-8"):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def check(self, query):
        account = self.server.accounts.get(query.get("email", "").lower())
        ok = account is not None and account[0] == query.get("password2")
        self.answer(200, (account[1] if ok else FAILED).encode())

    def session(self, query):
        sessions, user, device = self.server.sessions, query.get("id", ""), query.get("device", "")
        action = query.get("action")
        if action == "add":
            sessions[user] = device
            reply = "OK"
        elif action == "check":
            reply = "valid" if sessions.get(user) == device else "invalid"
        elif action == "status":
            self.server.accelerating[user] = query.get("accelerating") == "1"
            reply = "OK"
        else:
            return self.answer(400, b"unknown action")
        self.answer(200, reply.encode())

    def update(self, query):
        self.answer(200, f"{self.server.version}|{self.server.update_url}".encode())

    def update_file(self, query):
        self.answer(200, self.server.update_body, "application/zip")

    def log_message(self, format, *args):
        sys.stderr.write("account: %s\n" % (format % args))


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=18080)
    parser.add_argument("--accounts", default=os.path.join(os.path.dirname(__file__), "accounts.txt"))
    parser.add_argument("--version", default="0.0.0", help="version that update.php offers")
    parser.add_argument("--update-url", help="download address that update.php gives")
    args = parser.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.accounts = load_accounts(args.accounts)
    server.sessions, server.accelerating = {}, {}
    server.version = args.version
    server.update_url = args.update_url or f"http://127.0.0.1:{args.port}/update.zip"
    server.update_body = os.urandom(512 * 1024)
    server.serve_forever()


if __name__ == "__main__":
    main()
