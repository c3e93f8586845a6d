#!/usr/bin/env python3
"""Stand-in for three outside services the reconciliation service calls, for machines that can't reach them.

One HTTP server on 127.0.0.1 that plays:
  POST /sms               the SMS gateway (SOAP 1.1: templateSMS, broadcast, AuthHeader SOAP header)
  POST /push              the push-notification service (SOAP 1.1: SendPushMsg2iPhone, SendPushMsg2Android)
  POST /bank/oauth/token  the bank API's token endpoint (form-encoded client credentials -> JSON token)
Every SMS and push it accepts is appended to a log file as one JSON line.

Usage: python3 services.py [PORT (8085)] [LOG FILE (sent.log beside this script)]
"""
import json
import os
import secrets
import sys
import threading
import time
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs
from xml.sax.saxutils import escape

SOAP = "http://schemas.xmlsoap.org/soap/envelope/"
TNS = "http://tempuri.org/"
SMS_USER, SMS_PASSWORD = "reconciliation", "sms-password"
CLIENT_ID, CLIENT_SECRET = "reconciliation-client", "reconciliation+secret"
SOAP_OPERATIONS = {"/sms": ("templateSMS", "broadcast"), "/push": ("SendPushMsg2iPhone", "SendPushMsg2Android")}

PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 8085
LOG_PATH = sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "sent.log")
lock = threading.Lock()
counter = [0]


class SoapFault(Exception):
    def __init__(self, code, text):
        super().__init__(text)
        self.code = code


def record(entry):
    entry = dict(entry, received=time.strftime("%Y-%m-%dT%H:%M:%S"))
    with lock, open(LOG_PATH, "a", encoding="utf-8") as f:
        f.write(json.dumps(entry, ensure_ascii=False) + "\n")


def next_id():
    with lock:
        counter[0] += 1
        return "%s%04d" % (time.strftime("%Y%m%d%H%M%S"), counter[0])


def child_text(parent, name):
    """Text of the child element {tempuri}name of parent; None when absent (a null string is omitted)."""
    el = None if parent is None else parent.find("{%s}%s" % (TNS, name))
    return None if el is None else (el.text or "")


def envelope(body_xml):
    return ('<?xml version="1.0" encoding="utf-8"?><soap:Envelope xmlns:soap="%s" '
            'xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance" xmlns:xsd="http://www.w3.org/2001/XMLSchema">'
            '<soap:Body>%s</soap:Body></soap:Envelope>' % (SOAP, body_xml))


def sms(operation, header, call):
    auth = None if header is None else header.find("{%s}AuthHeader" % TNS)
    if child_text(auth, "username") != SMS_USER or child_text(auth, "password") != SMS_PASSWORD:
        return "1#!#wrong user or password"
    msg = call.find("{%s}sms" % TNS)
    if msg is None:
        raise SoapFault("soap:Client", "%s: the sms element is missing" % operation)
    fields = {k: child_text(msg, k) for k in ("phoneNumber", "message", "unicodeMessage", "sms_type_id", "senderId")}
    numbers = [n.strip() for n in (fields["phoneNumber"] or "").split(",")]
    if any(n == "" for n in numbers) or not (fields["message"] or "").strip():
        return "2#!#empty number or message"
    message_id = next_id()
    record({"operation": operation, "numbers": numbers, "message": fields["message"], "unicodeMessage": fields["unicodeMessage"],
            "sms_type_id": fields["sms_type_id"], "senderId": fields["senderId"], "id": message_id})
    return "0#!#" + message_id


def push(operation, call):
    fields = {k: child_text(call, k) for k in ("flag", "token", "text", "timestamp")}
    record(dict(fields, operation=operation))


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def send(self, status, content_type, text):
        data = text.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        self.send(404, "text/plain; charset=utf-8", "not found\n")

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        path = self.path.split("?")[0]
        if path in SOAP_OPERATIONS:
            return self.soap(path, body)
        if path == "/bank/oauth/token":
            return self.token(body)
        self.send(404, "text/plain; charset=utf-8", "not found\n")

    def soap(self, path, body):
        try:
            try:
                root = ET.fromstring(body)
            except ET.ParseError as e:
                raise SoapFault("soap:Client", "the request is not well-formed XML: %s" % e)
            soap_body = root.find("{%s}Body" % SOAP)
            if root.tag != "{%s}Envelope" % SOAP or soap_body is None or len(soap_body) != 1:
                raise SoapFault("soap:Client", "the request is not a SOAP 1.1 envelope with one body element")
            call = soap_body[0]
            operation = call.tag.split("}")[-1]
            if call.tag != "{%s}%s" % (TNS, operation) or operation not in SOAP_OPERATIONS[path]:
                raise SoapFault("soap:Client", "unknown operation %s at %s" % (call.tag, path))
            action = (self.headers.get("SOAPAction") or "").strip().strip('"')
            if action != TNS + operation:
                raise SoapFault("soap:Client", "SOAPAction '%s' does not match the operation %s" % (action, operation))
            if path == "/sms":
                result = sms(operation, root.find("{%s}Header" % SOAP), call)
                answer = '<{0}Response xmlns="{1}"><{0}Result>{2}</{0}Result></{0}Response>'.format(
                    operation, TNS, escape(result))
            else:
                push(operation, call)
                answer = '<%sResponse xmlns="%s" />' % (operation, TNS)
            self.send(200, "text/xml; charset=utf-8", envelope(answer))
        except SoapFault as fault:
            self.send(500, "text/xml; charset=utf-8", envelope(
                "<soap:Fault><faultcode>%s</faultcode><faultstring>%s</faultstring></soap:Fault>"
                % (fault.code, escape(str(fault)))))

    def token(self, body):
        form = {k: v[0] for k, v in parse_qs(body.decode("utf-8"), keep_blank_values=True).items()}
        if form.get("client_id") != CLIENT_ID or form.get("client_secret") != CLIENT_SECRET:
            return self.send(401, "application/json", json.dumps({"error": "invalid_client"}))
        self.send(200, "application/json", json.dumps({
            "token_type": "Bearer", "access_token": secrets.token_urlsafe(32), "expires_in": "3600",
            "consented_on": str(int(time.time())), "refresh_token_expires_in": "7200",
            "scope": form.get("scope", ""), "refresh_Token": secrets.token_urlsafe(32)}))


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", PORT), Handler)
    print("stand-in services on http://127.0.0.1:%d (log: %s)" % (PORT, LOG_PATH), flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
