"""Stand-in for the extension's update service, which these machines lack.

Usage: python3 stubs/servidor_extension.py FOLDER PORT
Zips FOLDER on every request and serves, on 127.0.0.1:PORT,
  GET /extension/version.json  {"version": <manifest.json's version>, "sha256": <of the zip>, "zip": {"url": ...}}
  GET /extension/extension.zip the zip itself
With PORT 0 a free port is taken; the first line printed is the server's address.
"""
import hashlib, http.server, io, json, os, sys, zipfile


def comprimir(carpeta):
    datos = io.BytesIO()
    with zipfile.ZipFile(datos, "w", zipfile.ZIP_DEFLATED) as zf:
        for raiz, dirs, archivos in os.walk(carpeta):
            dirs.sort()
            for nombre in sorted(archivos):
                ruta = os.path.join(raiz, nombre)
                zf.write(ruta, os.path.relpath(ruta, carpeta))
    return datos.getvalue()


class Manejador(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        carpeta = self.server.carpeta
        if self.path == "/extension/version.json":
            with open(os.path.join(carpeta, "manifest.json"), encoding="utf-8") as f:
                version = json.load(f)["version"]
            host, puerto = self.server.server_address[:2]
            cuerpo = json.dumps({"version": version,
                                 "sha256": hashlib.sha256(comprimir(carpeta)).hexdigest(),
                                 "zip": {"url": "http://%s:%d/extension/extension.zip" % (host, puerto)}}).encode()
            tipo = "application/json"
        elif self.path == "/extension/extension.zip":
            cuerpo, tipo = comprimir(carpeta), "application/zip"
        else:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Type", tipo)
        self.send_header("Content-Length", str(len(cuerpo)))
        self.end_headers()
        self.wfile.write(cuerpo)


if __name__ == "__main__":
    servidor = http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2])), Manejador)
    servidor.carpeta = os.path.abspath(sys.argv[1])
    print("http://127.0.0.1:%d" % servidor.server_address[1], flush=True)
    servidor.serve_forever()
