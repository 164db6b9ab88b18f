#!/usr/bin/env bash
# Runs each of the updater's jobs on the published program, against the stand-ins in stubs/.
set -u
root=$(cd "$(dirname "$0")/.." && pwd)
work=$(mktemp -d)
trap 'kill $(jobs -p) 2>/dev/null; rm -rf "$work"' EXIT
dotnet publish "$root/src" -o "$work/publish" >"$work/publish.log" || { cat "$work/publish.log"; exit 1; }
passed=0 failed=0

fresh() { # a case's folder: install/ (published files and the launcher stand-in), tmp/, www/; a free port
  case=$work/$1 name=$1 ok=1
  mkdir -p "$case/tmp" && cp -r "$work/publish" "$case/install" && cp -r "$root/stubs/www" "$case/"
  cp "$root/stubs/WelneVelLauncher.Desktop.exe" "$case/install/"
  port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
}

serve() {
  python3 "$root/stubs/update_server.py" "$port" "$case/www" 2>/dev/null &
  until (: >"/dev/tcp/127.0.0.1/$port") 2>/dev/null; do sleep 0.1; done
}

updater() { # $1: plain, or key to run it under a terminal with a key sent
  cd "$case/install" || return
  export TMPDIR=$case/tmp http_proxy=${proxy:-http://127.0.0.1:$port} UPDATE_SERVER_URL=http://127.0.0.1:$port/launcher/
  if [ "$1" = key ]; then printf 'x' | script -qec ./Updater /dev/null; else ./Updater; fi 2>&1
}

expect() { "${@:2}" || { ok=0; echo "  not so: $1"; }; }
has() { grep -qF -- "$1" <<<"$out"; }
listing() { (cd "$case/install" && find . -type f -exec md5sum {} + | sort); }
finish() {
  if [ $ok = 1 ]; then passed=$((passed + 1)); echo "ok: $name"; else failed=$((failed + 1)); echo "FAILED: $name"; echo "$out"; fi
}

fresh offline
before=$(listing)
out=$(updater plain)
expect "Russian line" has "Плохое интернет соединение, проверьте доступ в сеть и перезайдите в приложение."
expect "English line" has "Bad internet connection, check your network access and log back into the app."
expect "install folder unchanged" [ "$before" = "$(listing)" ]
finish

fresh update
serve
echo "old" >"$case/install/changelog.txt"
cp "$(command -v sleep)" "$case/WelneVelLauncher.Desktop"
("$case/WelneVelLauncher.Desktop" 60; exit $?) 2>/dev/null & launcher=$!
out=$(updater plain)
kill $launcher 2>/dev/null; wait $launcher
expect "running launcher killed" [ $? = 137 ]
for f in changelog.txt assets/news.txt; do
  expect "$f updated" cmp -s "$case/www/launcher/$f" "$case/install/$f"
  expect "$f reported" has "Обновлён: $f"
done
expect "temp folder deleted" [ ! -e "$case/tmp/FavPetLauncher" ]
expect "version line" has "Найдена новая версия: 1.0.1"
expect "launcher started in the install folder" has "WelneVelLauncher.Desktop started in $case/install"
finish

fresh failure
serve
echo "evil" >"$case/www/evil.txt"
echo '{ "Version": "2", "Files": [ "../evil.txt" ] }' >"$case/www/launcher/version.json"
out=$(updater key)
expect "path refused" has "Ошибка: Недопустимый путь файла: ../evil.txt"
expect "nothing outside the temp folder" [ -z "$(find "$case" -name evil.txt ! -path "$case/www/*")" ]
expect "error logged" grep -qF "Недопустимый путь файла" "$case/install/update_error.log"
rm "$case/install/update_error.log"
echo '{ "Version": "2", "Files": [ "missing.txt" ] }' >"$case/www/launcher/version.json"
out+=$(updater key)
expect "404 reported" has "Ошибка: Response status code does not indicate success: 404"
expect "404 logged" grep -qF "404" "$case/install/update_error.log"
finish

fresh probe # one connectivity endpoint fails at once, the other answers later: still online
serve
exec 3< <(python3 -c '
import socket, threading, time
def answer(c):
    if b"captive.apple.com" in c.recv(4096): return c.close()
    time.sleep(0.5)
    c.sendall(b"HTTP/1.1 204 No Content\r\nContent-Length: 0\r\n\r\n")
s = socket.create_server(("127.0.0.1", 0))
s.settimeout(5)
print(s.getsockname()[1], flush=True)
while True: threading.Thread(target=answer, args=(s.accept()[0],)).start()
' 2>/dev/null)
read -r probe <&3
out=$(proxy=http://127.0.0.1:$probe no_proxy=127.0.0.1 updater plain)
expect "online" has "Найдена новая версия: 1.0.1"
finish

echo "$passed passed, $failed failed"
[ $failed = 0 ]
