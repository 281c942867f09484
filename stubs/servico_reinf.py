#!/usr/bin/env python3
"""Stand-in for the tax authority's EFD-Reinf web service (reception and query), in plain HTTP.

It serves the requests that EnvioXML makes and also plays the HTTP proxy:
  python3 stubs/servico_reinf.py PORT [PROXY_USER PROXY_PASSWORD]
listens on 127.0.0.1:PORT. Received batches are kept in memory under a new protocol number.
  SOAP POST, SOAPAction ...ReceberLoteEventos: keeps the batch, answers its receipt.
  SOAP POST, SOAPAction ...ConsultaInformacoesConsolidadas: answers the receipt kept for the
      protocol in the body's numeroProtocoloFechamento element.
  SOAP POST, any other SOAPAction: a SOAP Fault, status 500.
  REST POST (no SOAPAction): as the SOAP reception, in plain XML.
  REST GET: the receipt kept for the protocol in the last path segment, or 404.
A request in proxy form (absolute URI) gets 407 unless its Proxy-Authorization carries the user
and password given above.
"""
import base64
import itertools
import sys
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit
from xml.sax.saxutils import escape, quoteattr

SOAP_ENV = "http://schemas.xmlsoap.org/soap/envelope/"
protocolos = {}
numeros = itertools.count(1)


def local(tag):
    return tag.rsplit("}", 1)[-1]


def recibo(protocolo):
    schema, ids = protocolos[protocolo]
    eventos = "".join("<evento id=%s/>" % quoteattr(i) for i in ids)
    return ("<retornoLoteEventos><protocoloEnvio>%s</protocoloEnvio><schema>%s</schema>"
            "<eventos>%s</eventos></retornoLoteEventos>" % (protocolo, escape(schema), eventos))


def receber(corpo):
    raiz = ET.fromstring(corpo)
    reinf = next((e for e in raiz.iter() if local(e.tag) == "Reinf"), raiz)
    schema = reinf.tag[1:].split("}")[0] if reinf.tag.startswith("{") else ""
    ids = [e.get("id", "") for e in reinf.iter() if local(e.tag) == "evento"]
    protocolo = "1.%09d" % next(numeros)
    protocolos[protocolo] = (schema, ids)
    return recibo(protocolo)


def consultar(corpo):
    raiz = ET.fromstring(corpo)
    protocolo = next((e.text for e in raiz.iter() if local(e.tag) == "numeroProtocoloFechamento"), None)
    if protocolo in protocolos:
        return recibo(protocolo)
    return "<erro>Protocolo desconhecido: %s</erro>" % escape(str(protocolo))


class Servico(BaseHTTPRequestHandler):
    usuario = senha = None

    def responder(self, status, texto, cabecalhos=()):
        dados = texto.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "text/xml; charset=utf-8")
        self.send_header("Content-Length", str(len(dados)))
        for nome, valor in cabecalhos:
            self.send_header(nome, valor)
        self.end_headers()
        self.wfile.write(dados)

    def envelope(self, status, conteudo):
        self.responder(status, '<?xml version="1.0" encoding="utf-8"?><soap:Envelope xmlns:soap="%s">'
                       "<soap:Body>%s</soap:Body></soap:Envelope>" % (SOAP_ENV, conteudo))

    def autorizado(self):
        if not self.path.startswith("http"):
            return True
        esperado = "Basic " + base64.b64encode(("%s:%s" % (self.usuario, self.senha)).encode()).decode()
        if self.headers.get("Proxy-Authorization") == esperado:
            return True
        self.responder(407, "<erro>Proxy: autenticacao necessaria</erro>",
                       [("Proxy-Authenticate", 'Basic realm="proxy"')])
        return False

    def ler_corpo(self):
        return self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def do_POST(self):
        corpo = self.ler_corpo()
        if not self.autorizado():
            return
        action = self.headers.get("SOAPAction")
        if action is None:
            self.responder(200, receber(corpo))
        elif action.strip('"').endswith("ReceberLoteEventos"):
            self.envelope(200, "<ReceberLoteEventosResponse>%s</ReceberLoteEventosResponse>" % receber(corpo))
        elif action.strip('"').endswith("ConsultaInformacoesConsolidadas"):
            self.envelope(200, "<ConsultaInformacoesConsolidadasResponse>%s"
                               "</ConsultaInformacoesConsolidadasResponse>" % consultar(corpo))
        else:
            self.envelope(500, "<soap:Fault><faultcode>soap:Client</faultcode><faultstring>Acao desconhecida: %s"
                               "</faultstring></soap:Fault>" % escape(action))

    def do_GET(self):
        self.ler_corpo()
        if not self.autorizado():
            return
        protocolo = urlsplit(self.path).path.rstrip("/").rsplit("/", 1)[-1]
        if protocolo in protocolos:
            self.responder(200, recibo(protocolo))
        else:
            self.responder(404, "<erro>Protocolo desconhecido: %s</erro>" % escape(protocolo))


if __name__ == "__main__":
    if len(sys.argv) > 3:
        Servico.usuario, Servico.senha = sys.argv[2], sys.argv[3]
    servidor = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Servico)
    print("servico_reinf: 127.0.0.1:%s" % sys.argv[1], flush=True)
    servidor.serve_forever()
