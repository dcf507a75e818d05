#!/usr/bin/python3
"""Stand-in for the servers DiskFeedBack talks to: the product's redirect server (redirect.example), its
guide page (https://product.example/guide.html), the support server (https://support.example) and the SMTP server.

It is an HTTP proxy on 127.0.0.1, which the program reaches through http_proxy, so that the program's
URLs stay as they are. Settings (environment):
  DFB_PROXY_PORT  the proxy's port (8118)
  DFB_ON          switched-on <PID>:<m> pairs, separated by spaces or commas ("4134:c8 4134:c11")
  DFB_CERT        where the certificate for product.example and support.example is made at start
                  (product.example.pem); its key goes beside it, with .key added
  DFB_INFO_HOST, DFB_INFO_PORT, DFB_INFO_USER, DFB_INFO_PASSWORD
                  the SMTP settings that support.example hands out, encoded as FeedBackToCBS.AutoCode
                  decodes them (127.0.0.1, 25, sender@service.example, secret)
  DFB_SMTP_USER, DFB_SMTP_PASSWORD
                  the login that the SMTP server on 127.0.0.1:25000 accepts (the two above)
  DFB_MAIL_DIR    where the SMTP server saves each message it accepts, a file each (mail)
"""
import base64
import http.server
import itertools
import logging
import os
import ssl
import subprocess
import urllib.parse
import warnings

from aiosmtpd.controller import Controller
from aiosmtpd.smtp import AuthResult

SETTINGS = os.environ
SWITCHED_ON = set(SETTINGS.get('DFB_ON', '4134:c8 4134:c11').replace(',', ' ').split())
GUIDE = 'https://product.example/guide.html'
KEY = '<xor-key>'
SMTP_INFO = {'hostname': SETTINGS.get('DFB_INFO_HOST', '127.0.0.1'), 'port': SETTINGS.get('DFB_INFO_PORT', '25'),
             'username': SETTINGS.get('DFB_INFO_USER', 'sender@service.example'),
             'password': SETTINGS.get('DFB_INFO_PASSWORD', 'secret')}
SMTP_LOGIN = (SETTINGS.get('DFB_SMTP_USER', SMTP_INFO['username']).encode(),
              SETTINGS.get('DFB_SMTP_PASSWORD', SMTP_INFO['password']).encode())
MAIL_DIR = SETTINGS.get('DFB_MAIL_DIR', 'mail')


def encode(value):
    """The reverse of FeedBackToCBS.AutoCode's decoding: XOR with the key, base64, '+' as '*', no '=' padding."""
    data = bytes(ord(c) ^ ord(KEY[i % len(KEY)]) for i, c in enumerate(value))
    return base64.b64encode(data).decode().replace('+', '*').rstrip('=')


class Proxy(http.server.BaseHTTPRequestHandler):
    def do_CONNECT(self):
        if self.path not in ('product.example:443', 'support.example:443'):
            return self.reply(404, 'no such host')
        self.send_response(200)
        self.end_headers()
        self.close_connection = True
        Proxy(TLS.wrap_socket(self.connection, server_side=True), self.client_address, self.server)

    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        query = urllib.parse.parse_qs(url.query)
        tls = isinstance(self.connection, ssl.SSLSocket)
        host = self.headers.get('Host', '') if tls else url.netloc
        if tls and host == 'product.example' and url.path == '/guide.html':
            return self.reply(200, '<html><body>Guide</body></html>', 'text/html')
        elif not tls and host == 'redirect.example' and url.path == '/go.php':
            pair = '%s:%s' % (query.get('pid', [''])[0], query.get('m', [''])[0])
            self.send_response(302)
            self.send_header('Location', GUIDE if pair in SWITCHED_ON else 'https://product.example/')
            self.send_header('Content-Length', '0')
            return self.end_headers()
        elif tls and host == 'support.example' and url.path == '/interface.php' and query.get('m') == ['smtpinfo']:
            fields = ''.join('<%s>%s</%s>' % (name, encode(value), name) for name, value in SMTP_INFO.items())
            return self.reply(200, '<?xml version="1.0" encoding="utf-8"?><smtp>%s</smtp>' % fields, 'text/xml')
        self.reply(404, 'not found')

    def reply(self, status, text, kind='text/plain'):
        body = text.encode()
        self.send_response(status)
        self.send_header('Content-Type', kind + '; charset=utf-8')
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)


class Mailbox:
    numbers = itertools.count(1)

    async def handle_DATA(self, server, session, envelope):
        os.makedirs(MAIL_DIR, exist_ok=True)
        with open(os.path.join(MAIL_DIR, '%d.eml' % next(self.numbers)), 'wb') as mail:
            mail.write(('Return-Path: <%s>\r\nDelivered-To: %s\r\n' % (envelope.mail_from, ', '.join(envelope.rcpt_tos))).encode())
            mail.write(envelope.original_content)
        return '250 OK'


def login(server, session, envelope, mechanism, auth_data):
    return AuthResult(success=(auth_data.login, auth_data.password) == SMTP_LOGIN, handled=False)


cert = SETTINGS.get('DFB_CERT', 'product.example.pem')
subprocess.run(['openssl', 'req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-days', '2', '-subj', '/CN=product.example',
                '-addext', 'subjectAltName=DNS:product.example,DNS:support.example', '-keyout', cert + '.key', '-out', cert],
               check=True, stderr=subprocess.DEVNULL)
warnings.simplefilter('ignore')  # aiosmtpd's warnings on AUTH without TLS, which the program doesn't use
logging.getLogger('mail.log').setLevel(logging.ERROR)
TLS = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
TLS.load_cert_chain(cert, cert + '.key')
Controller(Mailbox(), hostname='127.0.0.1', port=25000, authenticator=login, auth_required=True,
           auth_require_tls=False).start()
http.server.ThreadingHTTPServer(('127.0.0.1', int(SETTINGS.get('DFB_PROXY_PORT', '8118'))), Proxy).serve_forever()
