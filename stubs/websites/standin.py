#!/usr/bin/env python3
"""Stand-in for the web sites that DownloadTool reads (airspy.com, www.fmlist.org, www.mwlist.org,
www.eibispace.de), which can't be reached from here. It is not those sites: it is a local HTTP
proxy that answers in their place, from a data folder, as DownloadTool's calls need.

Plain http comes as proxy requests; https comes as CONNECT and is answered with TLS under a
certificate for the requested host, signed by a CA made at start (ca.pem in the state folder).

  GET HOST/PATH                         the file DATA/HOST/PATH (index.html for a folder), else 404
  www.fmlist.org, www.mwlist.org (POST):
    ul_connpost.php?guest=true...       starts a guest session (Set-Cookie)
    ul_frameset.php                     answers that session
    LIST.php?itu=X&startValue=N&nrOfValues=M
                                        for a guest session, an HTML table of the rows of
                                        DATA/HOST/LIST.csv whose itu column is X, by frequency,
                                        rows N to N+M-1; else a short login page

Usage: standin.py --state DIR [--data DIR]   (data also from STANDIN_DATA; default sites/ here)
It listens on 127.0.0.1 at a free port and writes that port to STATE/port when it is ready.
"""
import argparse
import csv
import html
import os
import secrets
import socketserver
import ssl
import subprocess
import threading
from http.server import BaseHTTPRequestHandler
from urllib.parse import parse_qs, urlsplit

LIST_HOSTS = ("www.fmlist.org", "www.mwlist.org")


class StandIn:
    def __init__(self, data, state):
        self.data = os.path.abspath(data)
        self.state = os.path.abspath(state)
        self.sessions = set()
        self.contexts = {}
        self.lock = threading.Lock()
        self.ca_key = os.path.join(self.state, "ca.key")
        self.ca_pem = os.path.join(self.state, "ca.pem")
        openssl("req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "30",
                "-keyout", self.ca_key, "-out", self.ca_pem, "-subj", "/CN=Web sites stand-in CA",
                "-addext", "basicConstraints=critical,CA:TRUE",
                "-addext", "keyUsage=critical,keyCertSign,cRLSign")

    def tls_context(self, host):
        with self.lock:
            if host not in self.contexts:
                base = os.path.join(self.state, host)
                ext = base + ".ext"
                with open(ext, "w") as f:
                    f.write("subjectAltName=DNS:%s\nextendedKeyUsage=serverAuth\n" % host)
                openssl("req", "-new", "-newkey", "rsa:2048", "-nodes", "-keyout", base + ".key",
                        "-out", base + ".csr", "-subj", "/CN=" + host)
                openssl("x509", "-req", "-in", base + ".csr", "-CA", self.ca_pem, "-CAkey",
                        self.ca_key, "-CAcreateserial", "-days", "30", "-sha256",
                        "-extfile", ext, "-out", base + ".pem")
                context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
                context.load_cert_chain(base + ".pem", base + ".key")
                self.contexts[host] = context
            return self.contexts[host]

    def answer(self, method, host, target, cookies):
        """Returns (status, headers, body) for a request to host."""
        url = urlsplit(target)
        if host in LIST_HOSTS and url.path.endswith(".php"):
            return self.list_site(host, url.path.strip("/"), parse_qs(url.query), cookies)
        if method != "GET":
            return 405, {}, b"method not allowed\n"
        path = os.path.normpath(os.path.join(self.data, host, url.path.lstrip("/")))
        if os.path.isdir(path):
            path = os.path.join(path, "index.html")
        if not path.startswith(os.path.join(self.data, host) + os.sep) or not os.path.isfile(path):
            return 404, {}, b"not found\n"
        with open(path, "rb") as f:
            return 200, {}, f.read()

    def list_site(self, host, page, query, cookies):
        session = cookies.get("PHPSESSID")
        if page == "ul_connpost.php" and query.get("guest") == ["true"]:
            session = secrets.token_hex(16)
            with self.lock:
                self.sessions.add(session)
            return 200, {"Set-Cookie": "PHPSESSID=%s; path=/" % session}, page_html("Guest login", "<p>Welcome, guest.</p>")
        if session not in self.sessions:
            return 200, {}, page_html("Login", '<form action="ul_connpost.php">Please log in.</form>')
        if page == "ul_frameset.php":
            return 200, {}, page_html("Lists", "<p>Session %s</p>" % session)
        name = os.path.join(self.data, host, page[:-len(".php")] + ".csv")
        if not os.path.isfile(name):
            return 404, {}, b"not found\n"
        itu = query.get("itu", [""])[0]
        start = int(query.get("startValue", ["1"])[0])
        count = int(query.get("nrOfValues", ["1000"])[0])
        with open(name, newline="", encoding="utf-8") as f:
            reader = csv.DictReader(f)
            columns = reader.fieldnames
            rows = [r for r in reader if r["itu"] == itu]
        rows.sort(key=lambda r: float(r["frequency"]))
        rows = rows[start - 1:start - 1 + count]
        table = ["<table>", "<tr>" + "".join("<th>%s</th>" % html.escape(c) for c in columns) + "</tr>"]
        for row in rows:
            table.append("<tr>" + "".join("<td>%s</td>" % html.escape(row[c]) for c in columns) + "</tr>")
        table.append("</table>")
        return 200, {}, page_html(page, "\n".join(table))


def page_html(title, body):
    text = "<html><head><title>%s</title></head><body>\n%s\n</body></html>\n" % (title, body)
    return text.encode("iso-8859-1", "replace")


def openssl(*args):
    subprocess.run(("openssl",) + args, check=True, stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL)


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    tunnel_host = None

    def do_CONNECT(self):
        host = self.path.rsplit(":", 1)[0]
        context = self.server.standin.tls_context(host)
        self.send_response(200, "Connection established")
        self.end_headers()
        tunnel = type("TunnelHandler", (Handler,), {"tunnel_host": host})
        connection = context.wrap_socket(self.connection, server_side=True)
        tunnel(connection, self.client_address, self.server)
        connection.close()
        self.close_connection = True

    def do_GET(self):
        self.serve("GET")

    def do_POST(self):
        self.serve("POST")

    def serve(self, method):
        length = int(self.headers.get("Content-Length") or 0)
        if length:
            self.rfile.read(length)
        url = urlsplit(self.path)
        host = self.tunnel_host or url.hostname or self.headers.get("Host", "").split(":")[0]
        target = url.path + ("?" + url.query if url.query else "")
        cookies = {}
        for part in self.headers.get("Cookie", "").split(";"):
            if "=" in part:
                key, value = part.strip().split("=", 1)
                cookies[key] = value
        status, headers, body = self.server.standin.answer(method, host, target, cookies)
        self.send_response(status)
        for key, value in headers.items():
            self.send_header(key, value)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


def main():
    here = os.path.dirname(os.path.abspath(__file__))
    parser = argparse.ArgumentParser(description="Stand-in for DownloadTool's web sites.")
    parser.add_argument("--data", default=os.environ.get("STANDIN_DATA") or os.path.join(here, "sites"))
    parser.add_argument("--state", required=True)
    args = parser.parse_args()
    server = socketserver.ThreadingTCPServer(("127.0.0.1", 0), Handler)
    server.daemon_threads = True
    server.standin = StandIn(args.data, args.state)
    with open(os.path.join(args.state, "port.tmp"), "w") as f:
        f.write(str(server.server_address[1]))
    os.replace(os.path.join(args.state, "port.tmp"), os.path.join(args.state, "port"))
    server.serve_forever()


if __name__ == "__main__":
    main()
