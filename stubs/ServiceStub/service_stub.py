#!/usr/bin/env python3
# Stand-in for the outside HTTP services the shop's administration actions call
# (src/Modules/Modules/Admin), on 127.0.0.1 only:
#   GET /rates                      exchange-rate list (data/rates.txt, served as it is)
#   GET /pickuppoints/<carrier>     pickup points of a carrier (data/pickuppoints/<carrier>.json)
#   GET /files/<path>               product files linked from the product data (data/files/<path>)
#   GET /vat?country=CC&number=N    VAT register lookup in data/vat_register.csv
#                                   (country;number;name;address) -> {"valid", "name", "address"}
#   POST /protocolsender/RestrictionLogger.asmx
#                                   the licence-side restriction logger: ALWAYS refuses
#                                   (HTTP 403 with a SOAP fault), whatever it is sent.
# Usage: python3 service_stub.py [--port 8125] [--data DIR]
import argparse
import csv
import json
import os
import posixpath
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

SOAP_FAULT = (
    '<?xml version="1.0" encoding="utf-8"?>'
    '<soap:Envelope xmlns:soap="http://schemas.xmlsoap.org/soap/envelope/"><soap:Body>'
    '<soap:Fault><faultcode>soap:Client</faultcode>'
    '<faultstring>Refused: this restriction logger stand-in accepts no messages.</faultstring>'
    '</soap:Fault></soap:Body></soap:Envelope>')


def normalize_number(text):
    return ''.join(c for c in (text or '') if c.isalnum()).upper()


class Handler(BaseHTTPRequestHandler):
    data_dir = '.'

    def send_body(self, status, body, content_type):
        if isinstance(body, str):
            body = body.encode('utf-8')
        self.send_response(status)
        self.send_header('Content-Type', content_type)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        if self.command != 'HEAD':
            self.wfile.write(body)

    def data_file(self, *parts):
        # a path inside the data folder only
        root = os.path.realpath(self.data_dir)
        path = os.path.realpath(os.path.join(root, *parts))
        if not path.startswith(root + os.sep) or not os.path.isfile(path):
            return None
        return path

    def serve_file(self, path, content_type):
        if path is None:
            self.send_body(404, 'not found', 'text/plain')
            return
        with open(path, 'rb') as f:
            self.send_body(200, f.read(), content_type)

    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        route = posixpath.normpath(urllib.parse.unquote(url.path))
        if route.lower().startswith('/protocolsender/'):
            self.refuse()
        elif route == '/rates':
            self.serve_file(self.data_file('rates.txt'), 'text/plain; charset=utf-8')
        elif route.startswith('/pickuppoints/'):
            carrier = route[len('/pickuppoints/'):]
            self.serve_file(self.data_file('pickuppoints', carrier + '.json'), 'application/json')
        elif route.startswith('/files/'):
            self.serve_file(self.data_file('files', route[len('/files/'):]), 'application/octet-stream')
        elif route == '/vat':
            self.vat(urllib.parse.parse_qs(url.query))
        else:
            self.send_body(404, 'not found', 'text/plain')

    do_HEAD = do_GET

    def do_POST(self):
        length = int(self.headers.get('Content-Length') or 0)
        if length:
            self.rfile.read(length)
        if self.path.lower().startswith('/protocolsender/'):
            self.refuse()
        else:
            self.send_body(405, 'method not allowed', 'text/plain')

    def refuse(self):
        self.send_body(403, SOAP_FAULT, 'text/xml; charset=utf-8')

    def vat(self, query):
        country = (query.get('country', [''])[0]).strip().upper()
        number = normalize_number(query.get('number', [''])[0])
        if number.startswith(country):
            number = number[len(country):]
        answer = {'valid': False, 'country': country, 'number': number, 'name': '', 'address': ''}
        path = self.data_file('vat_register.csv')
        if path and country and number:
            with open(path, newline='', encoding='utf-8') as f:
                for row in csv.reader(f, delimiter=';'):
                    if len(row) < 4 or row[0].startswith('#'):
                        continue
                    if row[0].strip().upper() == country and normalize_number(row[1]) == number:
                        answer.update(valid=True, name=row[2].strip(), address=row[3].strip())
                        break
        self.send_body(200, json.dumps(answer, ensure_ascii=False), 'application/json; charset=utf-8')

    def log_message(self, fmt, *args):
        print('%s %s' % (self.address_string(), fmt % args), flush=True)


def main():
    parser = argparse.ArgumentParser(description='Stand-in for the shop administration actions\' outside services.')
    parser.add_argument('--port', type=int, default=8125)
    parser.add_argument('--data', default=os.path.join(os.path.dirname(os.path.abspath(__file__)), 'data'))
    args = parser.parse_args()
    Handler.data_dir = args.data
    server = ThreadingHTTPServer(('127.0.0.1', args.port), Handler)
    print('service stub on 127.0.0.1:%d, data %s' % (args.port, args.data), flush=True)
    server.serve_forever()


if __name__ == '__main__':
    main()
