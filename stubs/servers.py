#!/usr/bin/python3
"""Stand-in for the servers DiskFeedBack talks to: the product's redirect server (redirect.example) and
its guide page (https://product.example/guide.html).

It is an HTTP proxy on 127.0.0.1, which the program reaches through http_proxy, so that the program's
URLs stay as they are. Settings (environment):
  DFB_PROXY_PORT  the proxy's port (8118)
  DFB_ON          switched-on <PID>:<m> pairs, separated by spaces or commas ("4134:c8 4134:c11")
  DFB_CERT        where the certificate for product.example is made at start (product.example.pem);
                  its key goes beside it, with .key added
"""
import http.server
import os
import ssl
import subprocess
import urllib.parse

SETTINGS = os.environ
SWITCHED_ON = set(SETTINGS.get('DFB_ON', '4134:c8 4134:c11').replace(',', ' ').split())
GUIDE = 'https://product.example/guide.html'


class Proxy(http.server.BaseHTTPRequestHandler):
    def do_CONNECT(self):
        if self.path != 'product.example:443':
            return self.reply(404, 'no such host')
        self.send_response(200)
        self.end_headers()
        self.close_connection = True
        Proxy(TLS.wrap_socket(self.connection, server_side=True), self.client_address, self.server)

    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        query = urllib.parse.parse_qs(url.query)
        if isinstance(self.connection, ssl.SSLSocket):
            if url.path == '/guide.html':
                return self.reply(200, '<html><body>Guide</body></html>', 'text/html')
        elif url.netloc == 'redirect.example' and url.path == '/go.php':
            pair = '%s:%s' % (query.get('pid', [''])[0], query.get('m', [''])[0])
            self.send_response(302)
            self.send_header('Location', GUIDE if pair in SWITCHED_ON else 'https://product.example/')
            self.send_header('Content-Length', '0')
            return self.end_headers()
        self.reply(404, 'not found')

    def reply(self, status, text, kind='text/plain'):
        body = text.encode()
        self.send_response(status)
        self.send_header('Content-Type', kind + '; charset=utf-8')
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)


cert = SETTINGS.get('DFB_CERT', 'product.example.pem')
subprocess.run(['openssl', 'req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-days', '2', '-subj', '/CN=product.example',
                '-addext', 'subjectAltName=DNS:product.example', '-keyout', cert + '.key', '-out', cert],
               check=True, stderr=subprocess.DEVNULL)
TLS = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
TLS.load_cert_chain(cert, cert + '.key')
http.server.ThreadingHTTPServer(('127.0.0.1', int(SETTINGS.get('DFB_PROXY_PORT', '8118'))), Proxy).serve_forever()
