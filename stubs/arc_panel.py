#!/usr/bin/env python3
# Stand-in for the ARC panel's credential endpoint (https://panel.example/api/cajon/credencial),
# for trying the program on this Linux machine; not part of the program.
#   issue  makes a one-time code for the credential given and stores it (valid 15 minutes, once)
#   serve  answers the program's redeem calls over HTTPS (run stubs/setup_tls.sh first)
import argparse
import http.server
import json
import os
import pathlib
import secrets
import ssl
import threading
import time

HERE = pathlib.Path(__file__).resolve().parent
VALID_SECONDS = 15 * 60
ALPHABET = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"  # upper case, no 0/O or 1/I look-alikes
LOCK = threading.Lock()


def load(store):
    return json.loads(store.read_text(encoding="utf-8")) if store.exists() else {}


def save(store, codes):
    tmp = store.with_suffix(".tmp")
    tmp.write_text(json.dumps(codes, indent=2, ensure_ascii=False), encoding="utf-8")
    os.replace(tmp, store)


def issue(args):
    code = "".join(secrets.choice(ALPHABET) for _ in range(10))
    codes = load(args.store)
    codes[code] = {"usuario": args.usuario, "password": args.password, "servidor": args.servidor,
                   "base_datos": args.base, "unidad_id": args.unidad, "creado": time.time(), "usado": None}
    save(args.store, codes)
    print(code)


def redeem(store, code, machine):
    """Returns (HTTP status, response body) and marks a valid code used."""
    with LOCK:
        codes = load(store)
        entry = codes.get(code)
        if entry is None:
            return 404, {"ok": False, "error": "Código desconocido. Pida uno nuevo en el panel."}
        if entry["usado"]:
            return 409, {"ok": False, "error": "Este código ya se usó. Pida uno nuevo en el panel."}
        if time.time() - entry["creado"] > VALID_SECONDS:
            return 410, {"ok": False, "error": "El código venció (dura 15 minutos). Pida uno nuevo."}
        entry["usado"] = {"maquina": machine, "hora": time.time()}
        save(store, codes)
    return 200, {"ok": True, "error": None, **{k: entry[k] for k in
                 ("usuario", "password", "servidor", "base_datos", "unidad_id")}}


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"  # answers "Expect: 100-continue" at once
    store = None

    def body(self):
        if "chunked" in self.headers.get("Transfer-Encoding", "").lower():
            data = b""
            while (size := int(self.rfile.readline().split(b";")[0], 16)) > 0:
                data += self.rfile.read(size)
                self.rfile.readline()
            while self.rfile.readline().strip():  # trailer lines up to the blank one
                pass
            return data
        return self.rfile.read(min(int(self.headers.get("Content-Length") or 0), 65536))

    def reply(self, status, obj):
        data = json.dumps(obj, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        raw = self.body()
        if self.path != "/api/cajon/credencial":
            return self.reply(404, {"ok": False, "error": "Ruta desconocida."})
        try:
            req = json.loads(raw or b"{}")
            code, machine = str(req.get("codigo") or "").strip().upper(), str(req.get("maquina") or "")
        except (ValueError, AttributeError):
            return self.reply(400, {"ok": False, "error": "Solicitud no válida (se espera JSON)."})
        if not code:
            return self.reply(400, {"ok": False, "error": "Falta el código."})
        status, answer = redeem(self.store, code, machine)
        self.log_message("canje %s desde %r -> %d", code, machine, status)
        self.reply(status, answer)

    def do_GET(self):
        self.reply(405, {"ok": False, "error": "Use POST."})


def serve(args):
    Handler.store = args.store
    server = http.server.ThreadingHTTPServer((args.host, args.port), Handler)
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(args.cert, args.key)
    # Handshake in the request thread, so a client that never speaks cannot block accept().
    server.socket = ctx.wrap_socket(server.socket, server_side=True, do_handshake_on_connect=False)
    print(f"Panel ARC simulado en https://{args.host}:{args.port}/api/cajon/credencial "
          f"(códigos en {args.store}; Ctrl+C para salir)", flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


def main():
    common = argparse.ArgumentParser(add_help=False)
    common.add_argument("--store", type=pathlib.Path, default=HERE / "arc_panel_codes.json",
                        help="archivo JSON de códigos emitidos")
    ap = argparse.ArgumentParser(description="Panel ARC simulado (canje de códigos).")
    sub = ap.add_subparsers(dest="cmd", required=True)
    p = sub.add_parser("issue", parents=[common], help="emitir un código para una credencial")
    p.add_argument("--usuario", required=True)
    p.add_argument("--password", required=True)
    p.add_argument("--servidor", required=True)
    p.add_argument("--base", required=True)
    p.add_argument("--unidad", type=int)
    p.set_defaults(func=issue)
    s = sub.add_parser("serve", parents=[common], help="atender canjes por HTTPS")
    s.add_argument("--host", default="127.0.0.2")
    s.add_argument("--port", type=int, default=443)
    s.add_argument("--cert", default=str(HERE / "tls" / "server.crt"))
    s.add_argument("--key", default=str(HERE / "tls" / "server.key"))
    s.set_defaults(func=serve)
    args = ap.parse_args()
    args.func(args)


if __name__ == "__main__":
    main()
