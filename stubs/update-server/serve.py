#!/usr/bin/env python3
"""Stand-in for BelbeTra-Chat's update server (updates.example).

Builds a release of this source tree with the given version (as a release changes them: the
assembly version and the "0.6.16" literals), signs its release text with the test key beside
this file (test-signing-key.pem; the program embeds the matching public key, which a release
build replaces with the maker's) and serves, on 127.0.0.1 only:
  /release.json          the signed envelope {"release": text, "signature": base64}
  /BelbeTra-Chat.exe     the program (package "exe"), or /BelbeTra-Chat.zip ("zip-exe")
Point the program's UpdateAddress setting (Einstellungen.json) at http://127.0.0.1:PORT/release.json.

  python3 serve.py VERSION PORT [--zip] [--tamper] [--bad-signature] [--build-only]
--tamper serves an EXE that differs from the signed hash, --bad-signature a broken signature.
Build it outside a network namespace first (--build-only), since the build restores packages.
"""
import base64, hashlib, http.server, io, json, os, re, shutil, subprocess, sys, tempfile, zipfile

here = os.path.dirname(os.path.abspath(__file__))
version, port = sys.argv[1], int(sys.argv[2]) if len(sys.argv) > 2 and not sys.argv[2].startswith("--") else 0
flags = set(a for a in sys.argv[2:] if a.startswith("--"))
release_dir = os.path.join(tempfile.gettempdir(), "belbetra-release-" + version)
exe = os.path.join(release_dir, "out", "BelbeTra-Chat.exe")

if not os.path.exists(exe):
    source = os.path.join(release_dir, "src")
    shutil.rmtree(release_dir, ignore_errors=True)
    shutil.copytree(os.path.join(here, "..", "..", "src"), source, ignore=shutil.ignore_patterns("bin", "obj"))
    for root, _, names in os.walk(source):
        for name in names:
            if name.endswith((".cs", ".csproj")):
                path = os.path.join(root, name)
                with open(path, encoding="utf-8") as f:
                    text = f.read()
                with open(path, "w", encoding="utf-8") as f:
                    f.write(text.replace("0.6.16", version))
    subprocess.run(["dotnet", "build", "-nologo", "-v", "q", "-o", os.path.join(release_dir, "out"), source], check=True)
if "--build-only" in flags:
    sys.exit(0)

program = open(exe, "rb").read()
if "--zip" in flags:
    buffer = io.BytesIO()
    with zipfile.ZipFile(buffer, "w") as archive:
        archive.writestr("BelbeTra-Chat.exe", program)
    package, name, payload = "zip-exe", "BelbeTra-Chat.zip", buffer.getvalue()
else:
    package, name, payload = "exe", "BelbeTra-Chat.exe", program
release = json.dumps({
    "version": version, "notes": "Version " + version + ": Fehlerbehebungen und Verbesserungen.",
    "package": package, "url": "http://127.0.0.1:%d/%s" % (port, name),
    "size": len(payload), "sha256": hashlib.sha256(payload).hexdigest().upper(),
    "exe_size": len(program), "exe_sha256": hashlib.sha256(program).hexdigest().upper()})
signature = subprocess.run(["openssl", "dgst", "-sha256", "-sign", os.path.join(here, "test-signing-key.pem")],
                           input=release.encode("utf-8"), capture_output=True, check=True).stdout
if "--bad-signature" in flags:
    signature = bytes([signature[0] ^ 1]) + signature[1:]
envelope = json.dumps({"release": release, "signature": base64.b64encode(signature).decode()}).encode("utf-8")
if "--tamper" in flags:
    payload = payload[:-1] + bytes([payload[-1] ^ 1])
files = {"/release.json": (envelope, "application/json"), "/" + name: (payload, "application/octet-stream")}

class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        body, kind = files.get(self.path, (None, None))
        if body is None:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

print("serving version %s on http://127.0.0.1:%d/release.json" % (version, port), flush=True)
http.server.HTTPServer(("127.0.0.1", port), Handler).serve_forever()
