#!/usr/bin/env python3
# Stand-in for the update server (https://updates.example/pilot/catalog.json), for trying the
# program on this Linux machine; not part of the program. At start it builds the catalog from the
# .exe/.msi files in --folder (real SHA-256 and size) and then serves the catalog and the files.
# Run stubs/setup_tls.sh first.
import argparse
import hashlib
import http.server
import json
import pathlib
import re
import shutil
import ssl
import urllib.parse

HERE = pathlib.Path(__file__).resolve().parent
APP_PREFIX = "ZenvaLix.Desktop"
NAME_RULE = re.compile(r"^[A-Za-z0-9][A-Za-z0-9._-]{0,110}\.(exe|msi)$", re.I)  # as UpdatePolicy


def sha256(path):
    h = hashlib.sha256()
    with open(path, "rb") as f:
        for block in iter(lambda: f.read(1 << 20), b""):
            h.update(block)
    return h.hexdigest()


def build_catalog(folder, version, notes, base_url):
    files = sorted(p for p in pathlib.Path(folder).iterdir()
                   if p.is_file() and p.suffix.lower() in (".exe", ".msi"))
    for p in files:
        if not NAME_RULE.match(p.name):
            print(f"Aviso: el programa rechazará el nombre {p.name!r}")
    stems = [p.stem for p in files]
    packages = [{
        "id": p.stem if stems.count(p.stem) == 1 else p.name,
        "fileName": p.name,
        "url": base_url + urllib.parse.quote(p.name),
        "sha256": sha256(p),
        "size": p.stat().st_size,
        "kind": "app" if p.name.startswith(APP_PREFIX) else "complemento",
    } for p in files]
    if sum(p["kind"] == "app" for p in packages) != 1:
        print(f"Aviso: el catálogo debe tener exactamente un archivo {APP_PREFIX}*; el programa lo rechazará")
    catalog = {"product": APP_PREFIX, "version": version, "notes": notes, "packages": packages}
    return catalog, {p.name: p for p in files}


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    prefix = catalog = files = None

    def send_head(self, status, ctype, length):
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(length))
        self.end_headers()

    def do_GET(self):
        path = urllib.parse.unquote(urllib.parse.urlsplit(self.path).path)
        name = path[len(self.prefix):] if path.startswith(self.prefix) else None
        if name == "catalog.json":
            self.send_head(200, "application/json; charset=utf-8", len(self.catalog))
            self.wfile.write(self.catalog)
        elif name in self.files:
            file = self.files[name]
            self.send_head(200, "application/octet-stream", file.stat().st_size)
            with open(file, "rb") as f:
                shutil.copyfileobj(f, self.wfile)
        else:
            body = "No encontrado\n".encode()
            self.send_head(404, "text/plain; charset=utf-8", len(body))
            self.wfile.write(body)


def main():
    ap = argparse.ArgumentParser(description="Servidor de actualizaciones simulado.")
    ap.add_argument("--folder", required=True, help="carpeta con los paquetes .exe/.msi")
    ap.add_argument("--version", required=True, help="versión publicada, p. ej. 1.2.0")
    ap.add_argument("--notes", default="", help="texto de novedades")
    ap.add_argument("--base-url", default="https://updates.example/pilot/",
                    help="dirección pública de la carpeta; el catálogo es <base-url>catalog.json")
    ap.add_argument("--host", default="127.0.0.3")
    ap.add_argument("--port", type=int, default=443)
    ap.add_argument("--cert", default=str(HERE / "tls" / "server.crt"))
    ap.add_argument("--key", default=str(HERE / "tls" / "server.key"))
    args = ap.parse_args()
    base = args.base_url if args.base_url.endswith("/") else args.base_url + "/"

    catalog, files = build_catalog(args.folder, args.version, args.notes, base)
    Handler.prefix = urllib.parse.urlsplit(base).path
    Handler.catalog = json.dumps(catalog, indent=2, ensure_ascii=False).encode("utf-8")
    Handler.files = files
    server = http.server.ThreadingHTTPServer((args.host, args.port), Handler)
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(args.cert, args.key)
    # Handshake in the request thread, so a client that never speaks cannot block accept().
    server.socket = ctx.wrap_socket(server.socket, server_side=True, do_handshake_on_connect=False)
    print(Handler.catalog.decode("utf-8"))
    print(f"Servidor de actualizaciones en https://{args.host}:{args.port}{Handler.prefix} "
          f"(público: {base}catalog.json; Ctrl+C para salir)", flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
