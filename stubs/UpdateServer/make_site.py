#!/usr/bin/env python3
"""Stand-in for the software update server: writes the files it serves for one port.

    python3 stubs/UpdateServer/make_site.py PORT DIR
    python3 -m http.server --bind 127.0.0.1 PORT --directory DIR

then set RedirectUrl (App.config, or CordovaApp.exe.config beside the exe) to
http://127.0.0.1:PORT/es2classic.txt, and put stubs/UpdateServer/path on PATH so that the update
can start the installer as Windows would.

DIR gets:
  es2classic.txt  the redirect text: the manifest's address, nothing else (the program reads it whole)
  es2release.xml  the manifest: version 2.1.0, build 7, URL of the update zip
  es2update.zip   ES2Installer.exe (ES2Installer.cs compiled with mcs) and EasySense2.msi (text)
"""
import os, subprocess, sys, tempfile, zipfile

port, site = int(sys.argv[1]), sys.argv[2]
base = "http://127.0.0.1:%d/" % port
here = os.path.dirname(os.path.abspath(__file__))
os.makedirs(site, exist_ok=True)
with open(os.path.join(site, "es2classic.txt"), "w") as f:
    f.write(base + "es2release.xml")
with open(os.path.join(site, "es2release.xml"), "w") as f:
    f.write('<?xml version="1.0" encoding="utf-8"?>\n'
            '<!-- Stand-in for the software update manifest -->\n'
            '<update><version>2.1.0</version><build>7</build><URL>%ses2update.zip</URL></update>\n' % base)
with tempfile.TemporaryDirectory() as work:
    exe = os.path.join(work, "ES2Installer.exe")
    subprocess.run(["mcs", "-nologo", "-out:" + exe, os.path.join(here, "ES2Installer.cs")], check=True)
    with zipfile.ZipFile(os.path.join(site, "es2update.zip"), "w") as z:
        z.comment = b"Stand-in for the software update package"
        z.write(exe, "ES2Installer.exe")
        z.writestr("EasySense2.msi", "Stand-in for the installer package\n")
print(base + "es2classic.txt")
