#!/usr/bin/env python3
"""Stand-in for an Exchange server's EWS endpoint, for running and testing the sender here.

Listens on 127.0.0.1 only. Each message of a CreateItem posted to /EWS/Exchange.asmx is written to
one file in --out: its recipients, subject, body type and body, then each attachment's name, length
and decoded bytes. A message without ToRecipients is answered ErrorInvalidRecipients, one that
cannot be written ErrorInternalServerError. With --user, requests need those Basic credentials.
"""
import argparse
import base64
import os
import uuid
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, HTTPServer

M = '{http://schemas.microsoft.com/exchange/services/2006/messages}'
T = '{http://schemas.microsoft.com/exchange/services/2006/types}'
REPLY = ('<s:Envelope xmlns:s="http://schemas.xmlsoap.org/soap/envelope/"><s:Body>'
         '<m:CreateItemResponse xmlns:m="http://schemas.microsoft.com/exchange/services/2006/messages">'
         '<m:ResponseMessages>{}</m:ResponseMessages></m:CreateItemResponse></s:Body></s:Envelope>')
SUCCESS = '<m:CreateItemResponseMessage ResponseClass="Success"><m:ResponseCode>NoError</m:ResponseCode></m:CreateItemResponseMessage>'
ERROR = ('<m:CreateItemResponseMessage ResponseClass="Error"><m:MessageText>{}</m:MessageText>'
         '<m:ResponseCode>{}</m:ResponseCode></m:CreateItemResponseMessage>')


def save(message):
    recipients = [e.text for e in message.iter(T + 'EmailAddress')]
    if not recipients:
        return ERROR.format('No recipients.', 'ErrorInvalidRecipients')
    body = message.find(T + 'Body')
    data = ('To: {}\nSubject: {}\nBodyType: {}\nBody: {}\n'.format(
        ', '.join(recipients), message.findtext(T + 'Subject'), body.get('BodyType'), body.text or '')).encode()
    for attachment in message.iter(T + 'FileAttachment'):
        content = base64.b64decode(attachment.findtext(T + 'Content'))
        data += 'Attachment: {} {}\n'.format(attachment.findtext(T + 'Name'), len(content)).encode() + content + b'\n'
    try:
        with open(os.path.join(args.out, uuid.uuid4().hex), 'wb') as f:
            f.write(data)
    except OSError:
        return ERROR.format('The message could not be stored.', 'ErrorInternalServerError')
    return SUCCESS


class Handler(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def do_POST(self):
        request = self.rfile.read(int(self.headers['Content-Length']))
        if self.path != '/EWS/Exchange.asmx':
            return self.answer(404, b'', {})
        if args.user and self.headers.get('Authorization') != 'Basic ' + base64.b64encode(
                '{}:{}'.format(args.user, args.password).encode()).decode():
            return self.answer(401, b'', {'WWW-Authenticate': 'Basic realm="EWS"'})
        messages = ET.fromstring(request).iter(T + 'Message')
        reply = REPLY.format(''.join(save(message) for message in messages)).encode()
        self.answer(200, reply, {'Content-Type': 'text/xml; charset=utf-8'})

    def answer(self, status, body, headers):
        self.send_response(status)
        for name, value in headers.items():
            self.send_header(name, value)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)


parser = argparse.ArgumentParser()
parser.add_argument('--port', type=int, required=True)
parser.add_argument('--out', required=True)
parser.add_argument('--user')
parser.add_argument('--password')
args = parser.parse_args()
os.makedirs(args.out, exist_ok=True)
HTTPServer(('127.0.0.1', args.port), Handler).serve_forever()
