"""Stand-in for the browser's side of native messaging, which these machines lack.

Usage: python3 stubs/navegador.py '{"tipo":"ping"}'
Finds the host as Chrome would after `instalar`: the HKCU registration (kept by Mono under
~/.mono/registry) gives the manifest, the manifest gives the exe and the allowed origin.
Starts the exe under mono with that origin, sends the message framed (4-byte little-endian
length + UTF-8 JSON), reads the framed reply and prints its JSON.
"""
import json, os, struct, subprocess, sys
import xml.etree.ElementTree as ET

REGISTRO = "~/.mono/registry/CurrentUser/software/google/chrome/nativemessaginghosts/com.zensadex.actualizador/values.xml"


def leer_exacto(flujo, n):
    datos = b""
    while len(datos) < n:
        parte = flujo.read(n - len(datos))
        if not parte:
            break
        datos += parte
    return datos


def main(mensaje):
    valores = ET.parse(os.path.expanduser(REGISTRO)).getroot()
    ruta_manifest = next(v.text for v in valores.iter("value") if v.get("name") == "")
    with open(ruta_manifest, encoding="utf-8-sig") as f:
        manifest = json.load(f)
    proceso = subprocess.Popen(["mono", manifest["path"], manifest["allowed_origins"][0]],
                               stdin=subprocess.PIPE, stdout=subprocess.PIPE)
    cuerpo = mensaje.encode("utf-8")
    proceso.stdin.write(struct.pack("<I", len(cuerpo)) + cuerpo)
    proceso.stdin.close()
    largo = leer_exacto(proceso.stdout, 4)
    if len(largo) < 4:
        sys.exit("el host no respondio")
    print(leer_exacto(proceso.stdout, struct.unpack("<I", largo)[0]).decode("utf-8"))
    return proceso.wait()


if __name__ == "__main__":
    sys.exit(main(sys.argv[1]))
