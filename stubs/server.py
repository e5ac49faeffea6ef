#!/usr/bin/env python3
"""Stand-in for the game's update server, which is not part of this project.
Builds the stand-in client, makes the full package of 1.1.0 and the patches 1.0.0 -> 1.0.1 -> 1.1.0
as zips in stubs/www/, writes manifest.json with the SHA-256 of each zip and serves that folder on
127.0.0.1. Usage: python3 stubs/server.py [PORT]   (default 8080)"""
import functools, hashlib, http.server, json, os, subprocess, sys, zipfile

port = int(sys.argv[1]) if len(sys.argv) > 1 else 8080
here = os.path.dirname(os.path.abspath(__file__))
www = os.path.join(here, "www")
os.makedirs(www, exist_ok=True)
subprocess.run(["dotnet", "build", os.path.join(here, "client")], check=True)
client = open(os.path.join(here, "client", "bin", "Debug", "net48", "client.exe"), "rb").read()


def package(name, files):
    path = os.path.join(www, name)
    with zipfile.ZipFile(path, "w", zipfile.ZIP_DEFLATED) as archive:
        for entry, data in files.items():
            archive.writestr(entry, data)
    with open(path, "rb") as f:
        return f"http://127.0.0.1:{port}/{name}", hashlib.sha256(f.read()).hexdigest()


full_url, full_sha = package("full-1.1.0.zip", {"client.exe": client, "data/realm.txt": "realm data 1.1.0\n"})
patches = []
for old, new in (("1.0.0", "1.0.1"), ("1.0.1", "1.1.0")):
    url, sha = package(f"patch-{old}-{new}.zip", {"data/realm.txt": f"realm data {new}\n"})
    patches.append({"fromVersion": old, "toVersion": new, "url": url, "sha256": sha})
with open(os.path.join(www, "manifest.json"), "w") as f:
    json.dump({"latestVersion": "1.1.0", "fullPackageUrl": full_url, "fullPackageSha256": full_sha,
               "patches": patches}, f, indent=2)

handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=www)
print(f"serving {www} on http://127.0.0.1:{port}/", flush=True)
http.server.ThreadingHTTPServer(("127.0.0.1", port), handler).serve_forever()
