#!/usr/bin/env python3
# Stand-in for the game's patch server, not the real one: writes FOLDER/manifest.txt from the
# files in FOLDER (the format Manifest.Parse reads), then serves FOLDER over HTTP on 127.0.0.1
# until stopped. Port 0 takes a free port; the URL is printed once the server listens.
import argparse, functools, hashlib, http.server, os

ap = argparse.ArgumentParser()
ap.add_argument("folder")
ap.add_argument("port", type=int)
ap.add_argument("--version", default="1.0")
ap.add_argument("--args", default="-start")
a = ap.parse_args()

lines = ["version " + a.version, "exe TClient.exe", "args " + a.args]
for root, dirs, files in os.walk(a.folder):
    dirs.sort()
    for name in sorted(files):
        full = os.path.join(root, name)
        rel = os.path.relpath(full, a.folder).replace(os.sep, "/")
        if rel == "manifest.txt":
            continue
        with open(full, "rb") as f:
            digest = hashlib.sha256(f.read()).hexdigest()
        lines.append("file %s %d %s" % (digest, os.path.getsize(full), rel))
with open(os.path.join(a.folder, "manifest.txt"), "w", newline="\n") as f:
    f.write("\n".join(lines) + "\n")

handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=a.folder)
server = http.server.ThreadingHTTPServer(("127.0.0.1", a.port), handler)
print("http://127.0.0.1:%d/" % server.server_port, flush=True)
try:
    server.serve_forever()
except KeyboardInterrupt:
    pass
