#!/usr/bin/env python3
# Stand-in del servidor de actualizaciones: sirve CARPETA en 127.0.0.1, en el puerto
# de la Url de src/App.config, y arma el manifiesto en cada pedido con sus archivos
# y con datos.json. Un Xibalba.Launcher.exe ahí es el launcher del manifiesto.
# Uso: python3 stubs/servidor.py CARPETA
import hashlib, http.server, json, os, sys, urllib.parse
import xml.etree.ElementTree as ET

AQUI = os.path.dirname(os.path.abspath(__file__))
CARPETA = os.path.abspath(sys.argv[1])
URL = urllib.parse.urlparse(next(e.get("value") for e in
    ET.parse(os.path.join(AQUI, "..", "src", "App.config")).iter("add") if e.get("key") == "Url"))
LAUNCHER = "Xibalba.Launcher.exe"


def archivo(ruta):
    with open(os.path.join(CARPETA, ruta), "rb") as f:
        datos = f.read()
    return {"ruta": "/" + ruta, "hash": hashlib.sha256(datos).hexdigest(), "tamano": len(datos)}


def manifiesto():
    with open(os.path.join(AQUI, "datos.json"), encoding="utf-8") as f:
        m = json.load(f)
    rutas = sorted(os.path.relpath(os.path.join(d, n), CARPETA).replace(os.sep, "/")
                   for d, _, nombres in os.walk(CARPETA) for n in nombres)
    m["archivos"] = [archivo(r) for r in rutas if r != LAUNCHER]
    if LAUNCHER in rutas:
        m["launcher"] = archivo(LAUNCHER)
    return json.dumps(m, ensure_ascii=False).encode("utf-8")


class Pedido(http.server.SimpleHTTPRequestHandler):
    def __init__(self, *args, **kwargs):
        super().__init__(*args, directory=CARPETA, **kwargs)

    def do_GET(self):
        if self.path != URL.path:
            return super().do_GET()
        cuerpo = manifiesto()
        self.send_response(200)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.end_headers()
        self.wfile.write(cuerpo)


http.server.ThreadingHTTPServer(("127.0.0.1", URL.port), Pedido).serve_forever()
