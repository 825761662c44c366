#!/usr/bin/env bash
# Stand-in for the game's web server (the real one can't be had here). Builds the two client
# packages around the stand-in client, writes this server's address into the files that carry
# it, then serves everything at http://127.0.0.1:PORT with Python's http.server.
# Usage: stubs/start-server.sh [PORT]   (default 18080)
set -euo pipefail
port="${1:-18080}"
here="$(cd "$(dirname "$0")" && pwd)"
www="$here/.run/$port"
addr="http://127.0.0.1:$port"

rm -rf "$www"
mkdir -p "$www/client"
mcs -nologo -out:"$www/standin.exe" "$here/client/StandInClient.cs"

# Each package holds the client's folder at its top and is stored uncompressed, so that it is
# over 100,000,000 bytes as the real ones are.
python3 - "$www" <<'PY'
import sys, zipfile
www = sys.argv[1]
packages = {
    "OTClient_WelvotroGlobal": ["otclient.exe", "init.lua"],
    "Client1525": ["bin/client.exe", "assets/catalog-content.json"],
}
with open(www + "/standin.exe", "rb") as f:
    exe = f.read()
for name, (exe_path, extra) in packages.items():
    with zipfile.ZipFile("%s/client/%s.zip" % (www, name), "w", zipfile.ZIP_STORED) as z:
        z.writestr(name + "/" + exe_path, exe)
        z.writestr(name + "/" + extra, "-- %s\n" % name)
        with z.open(name + "/data/assets.pak", "w") as pak:
            chunk = bytes(1 << 20)
            for _ in range(96):
                pak.write(chunk)
PY
rm "$www/standin.exe"

cp "$here/server/version.xml" "$here/server/launcher_bg.jpg" "$www/client/"
sed "s#@SERVER@#$addr#g" "$here/server/launcher_config.php" > "$www/client/launcher_config.php"
cp "$here/server/index.html" "$www/"

echo "stand-in server at $addr"
exec python3 -m http.server "$port" --bind 127.0.0.1 --directory "$www"
