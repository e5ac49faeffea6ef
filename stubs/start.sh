#!/usr/bin/env bash
# Starts the stand-in update server (stubs/server.py) and the launcher pointed at it, under the display
# it is given. A launcher.json for that server is put beside LauncherAI.exe only when none is there.
# Usage: bash stubs/start.sh [PORT]   (default 8080)
set -e
cd "$(dirname "$0")/.."
port=${1:-8080}
out=src/LauncherAI/bin/Debug/net48

dotnet build src/LauncherAI
python3 stubs/server.py "$port" &
server=$!
trap 'kill $server' EXIT
until (echo > "/dev/tcp/127.0.0.1/$port") 2>/dev/null; do kill -0 $server; sleep 1; done

[ -f $out/launcher.json ] || cat > $out/launcher.json <<JSON
{
  "ServerBaseUrl": "http://127.0.0.1:$port/",
  "ManifestName": "manifest.json",
  "ClientFolder": "client",
  "GameExe": "client.exe",
  "AutoUpdateOnStart": true,
  "LinkHome": "https://game-launcher.example",
  "LinkSite": "https://game-launcher.example",
  "LinkPatchNotes": "https://game-launcher.example",
  "LinkDiscord": "https://discord.gg/"
}
JSON
cd $out && mono LauncherAI.exe
