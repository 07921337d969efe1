#!/usr/bin/python3
"""Stand-in for PelvaRio's licence web service (SOAP, methods GetInfo and GetDateNow).

It is not the real service: it answers every request with a SOAP fault (a refusal), so no
serial is ever accepted and no date or server command is ever given. The program's start
therefore ends at the licence check. Standard library only.

    /usr/bin/python3 stubs/licence_service.py [port]    (default 8731, bound to 127.0.0.1;
                                                          the URL is in PelvaRio.exe.config)
"""
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

FAULT = ('<?xml version="1.0" encoding="utf-8"?>'
         '<soap:Envelope xmlns:soap="http://schemas.xmlsoap.org/soap/envelope/"><soap:Body>'
         '<soap:Fault><faultcode>soap:Server</faultcode>'
         '<faultstring>licence refused (stand-in)</faultstring></soap:Fault>'
         '</soap:Body></soap:Envelope>').encode('utf-8')


class Refuse(BaseHTTPRequestHandler):
    def refuse(self):
        self.rfile.read(int(self.headers.get('Content-Length') or 0))
        print('refused', self.headers.get('SOAPAction', self.path).strip('"'), flush=True)
        self.send_response(500)
        self.send_header('Content-Type', 'text/xml; charset=utf-8')
        self.send_header('Content-Length', str(len(FAULT)))
        self.end_headers()
        self.wfile.write(FAULT)

    do_GET = do_POST = refuse


if __name__ == '__main__':
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8731
    HTTPServer(('127.0.0.1', port), Refuse).serve_forever()
