#!/usr/bin/env python3
# Stand-in for the update server's content: packs a 32-bit and a 64-bit control into flash.dat
# (zlib of: int32 length, 32-bit bytes, int32 length, 64-bit bytes) in FOLDER and writes the
# answer "md5|url" at the path that CheckDownload asks for. Serve FOLDER with: httpsserve.py FOLDER
# usage: flashpublish.py FLASH32 FLASH64 FOLDER
import hashlib, os, struct, sys, urllib.parse, zlib

f32, f64, folder = sys.argv[1:4]
raw = b"".join(struct.pack("<i", len(d)) + d for d in (open(f, "rb").read() for f in (f32, f64)))
data = zlib.compress(raw)
open(os.path.join(folder, "flash.dat"), "wb").write(data)
url = urllib.parse.quote("https://res.agent.game-res.example/flash.dat", safe="")
page = os.path.join(folder, "gameres/loginshell/updatecheck/flashocx.html")
os.makedirs(os.path.dirname(page), exist_ok=True)
open(page, "w").write(hashlib.md5(data).hexdigest() + "|" + url)
