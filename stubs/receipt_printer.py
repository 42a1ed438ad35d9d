#!/usr/bin/env python3
# Stand-in for a network receipt printer (raw TCP, port 9100), for trying the program on this
# Linux machine; not part of the program. It prints what each connection sent, in hex, and which
# drawer command (DrawerProfiles) that is. The commands are read from src/DrawerProfiles.cs.
import argparse
import pathlib
import re
import socketserver

DEFAULT_PROFILES = pathlib.Path(__file__).resolve().parent.parent / "src" / "DrawerProfiles.cs"

# Matches: new("escpos-pin2", "ESC/POS, ...", [0x1B, 0x70, 0x00, 0x19, 0xFA]),
PROFILE = re.compile(r'new\(\s*"([^"]+)"\s*,\s*"[^"]*"\s*,\s*\[([^\]]*)\]\s*\)')


def load_profiles(path):
    text = pathlib.Path(path).read_text(encoding="utf-8")
    profiles = {bytes(int(b, 16) for b in re.findall(r"0x([0-9A-Fa-f]{1,2})", body)): pid
                for pid, body in PROFILE.findall(text)}
    if not profiles:
        raise SystemExit(f"No se encontraron perfiles en {path}")
    return profiles


def describe(data, profiles):
    return profiles.get(data, "comando desconocido")


def main():
    ap = argparse.ArgumentParser(description="Impresora de recibos simulada (TCP crudo).")
    ap.add_argument("--host", default="127.0.0.1")
    ap.add_argument("--port", type=int, default=9100)
    ap.add_argument("--profiles", default=str(DEFAULT_PROFILES), help="ruta a DrawerProfiles.cs")
    args = ap.parse_args()
    profiles = load_profiles(args.profiles)

    class Handler(socketserver.BaseRequestHandler):
        def handle(self):
            self.request.settimeout(10)
            data = b""
            try:
                while chunk := self.request.recv(4096):  # the program closes its send side when done
                    data += chunk
            except OSError as e:
                print(f"{self.client_address[0]}: conexión cortada ({e})", flush=True)
            print(f"{self.client_address[0]}:{self.client_address[1]} -> "
                  f"{data.hex(' ').upper() or '(vacío)'}  [{describe(data, profiles)}]", flush=True)

    socketserver.ThreadingTCPServer.allow_reuse_address = True
    with socketserver.ThreadingTCPServer((args.host, args.port), Handler) as server:
        print(f"Impresora simulada en {args.host}:{args.port}; perfiles: "
              + ", ".join(profiles.values()) + " (Ctrl+C para salir)", flush=True)
        try:
            server.serve_forever()
        except KeyboardInterrupt:
            pass


if __name__ == "__main__":
    main()
