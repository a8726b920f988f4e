#!/usr/bin/env python3
# The update server's stand-in (not the real updates.example): serves on 127.0.0.1 a signed
# manifest, GET /updates/manifest-<arch>.json, and a generated placeholder installer,
# GET /updates/releases/PVZyeScanner-Setup-<version>-<arch>.exe. The manifest is the envelope
# {"payload": base64(payload JSON), "signature": base64(RSA PKCS#1 v1.5 SHA-256 over those bytes)},
# signed with this stand-in's own test key (release-private-key.pem beside this file; its public
# half is src/ReleasePublicKey.pem). Only the standard library and the openssl command are used.
# It prints the port it listens on as its first line of output.
import argparse
import base64
import hashlib
import json
import os
import subprocess
import tempfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))
OWN_KEY = os.path.join(HERE, "release-private-key.pem")
INSTALLER_SIZE = 4096


def installer_bytes(version, arch):
    """A deterministic placeholder of INSTALLER_SIZE bytes; it is not a program."""
    data = ("Placeholder installer of the update server's stand-in, version %s, %s. Not a program.\n"
            % (version, arch)).encode("ascii")
    counter = 0
    while len(data) < INSTALLER_SIZE:
        data += hashlib.sha256(("%s-%s-%d" % (version, arch, counter)).encode("ascii")).digest()
        counter += 1
    return data[:INSTALLER_SIZE]


def sign(key_path, data):
    """RSA PKCS#1 v1.5 signature with SHA-256 over data, made by the openssl command."""
    return subprocess.run(["openssl", "dgst", "-sha256", "-sign", key_path],
                          input=data, stdout=subprocess.PIPE, check=True).stdout


def main():
    parser = argparse.ArgumentParser(description="The update server's stand-in.")
    parser.add_argument("--version", default="9.9.9")
    parser.add_argument("--arch", default="x64")
    parser.add_argument("--port", type=int, default=0, help="0 picks a free port")
    parser.add_argument("--corrupt-installer", action="store_true",
                        help="serve installer bytes that differ from the signed hash (same size)")
    parser.add_argument("--foreign-key", action="store_true",
                        help="sign with a throwaway key generated at start instead of the stand-in's own key")
    args = parser.parse_args()

    temp = tempfile.TemporaryDirectory()
    key_path = OWN_KEY
    if args.foreign_key:
        key_path = os.path.join(temp.name, "foreign.pem")
        subprocess.run(["openssl", "genpkey", "-algorithm", "RSA", "-pkeyopt", "rsa_keygen_bits:2048",
                        "-out", key_path], stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL, check=True)

    installer_name = "PVZyeScanner-Setup-%s-%s.exe" % (args.version, args.arch)
    signed_installer = installer_bytes(args.version, args.arch)
    served_installer = signed_installer
    if args.corrupt_installer:
        served_installer = signed_installer[:-1] + bytes([signed_installer[-1] ^ 0xFF])
    payload = json.dumps({
        "version": args.version,
        "architecture": args.arch,
        "publishedUtc": "2025-01-01T00:00:00Z",
        "notes": ["Stand-in release %s." % args.version],
        "installerUrl": "https://updates.example/updates/releases/" + installer_name,
        "sha256": hashlib.sha256(signed_installer).hexdigest(),
        "sizeBytes": len(signed_installer),
    }).encode("utf-8")
    manifest = json.dumps({
        "payload": base64.b64encode(payload).decode("ascii"),
        "signature": base64.b64encode(sign(key_path, payload)).decode("ascii"),
    }).encode("utf-8")
    routes = {
        "/updates/manifest-%s.json" % args.arch: ("application/json", manifest),
        "/updates/releases/" + installer_name: ("application/octet-stream", served_installer),
    }

    class Handler(BaseHTTPRequestHandler):
        def do_GET(self):
            route = routes.get(self.path)
            if route is None:
                self.send_error(404)
                return
            self.send_response(200)
            self.send_header("Content-Type", route[0])
            self.send_header("Content-Length", str(len(route[1])))
            self.end_headers()
            self.wfile.write(route[1])

        def log_message(self, format, *args):
            pass

    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print(server.server_address[1], flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        server.server_close()
        temp.cleanup()


if __name__ == "__main__":
    main()
