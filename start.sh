#!/usr/bin/env bash
# Publishes the updater into install/ with the launcher stand-in, and runs it there against the stand-in server.
set -eu
cd "$(dirname "$0")"
dotnet publish src -o install
cp stubs/WelneVelLauncher.Desktop.exe install/
python3 stubs/update_server.py 8765 stubs/www 2>/dev/null &
trap 'kill $!' EXIT
until (: >/dev/tcp/127.0.0.1/8765) 2>/dev/null; do sleep 0.1; done
cd install
http_proxy=http://127.0.0.1:8765 UPDATE_SERVER_URL=http://127.0.0.1:8765/launcher/ ./Updater
