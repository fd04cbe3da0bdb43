#!/usr/bin/env bash
# Runs the setup as a user does, on the display that xvfb-run gives, and checks what it leaves.
# Usage: xvfb-run -a bash tests/run.sh
set -u
cd "$(dirname "$0")/.."
root=$PWD
dotnet build src || { echo "0 passed, 1 failed"; exit 1; }
refs="-r:System.Windows.Forms.dll -r:System.IO.Compression.dll -r:System.IO.Compression.FileSystem.dll -r:Microsoft.CSharp.dll"
passed=0 failed=0

# Runs the setup EXE with HOME and the current folder set to $home, answers the message box
# CAPTION and sets rc to the setup's exit code.
run_setup() {
    (cd "$home" && HOME="$home" exec mono "$1") &
    local pid=$! win
    win=$(timeout 60 xdotool search --sync --name "^$2\$" | head -1)
    if [ -n "$win" ]; then xdotool key --window "$win" Return; else echo "  FAIL: no message box '$2'" >&2; ok=0; fi
    for _ in $(seq 30); do kill -0 $pid 2>/dev/null || break; sleep 1; done
    kill $pid 2>/dev/null
    wait $pid; rc=$?
}

expect() { local what=$1; shift; "$@" || { echo "  FAIL: $what" >&2; ok=0; }; }
start() { echo "test: $1"; ok=1; home=$(mktemp -d); apps=$home/.local/share/Programs; dir=$apps/IndependentBooks; }
finish() { rm -rf "$home"; [ $ok = 1 ] && passed=$((passed + 1)) || failed=$((failed + 1)); }

start "install stops running copies, extracts the payload and launches the application"
cp /bin/sleep "$home/app_server"; cp /bin/sleep "$home/IndependentBooks"
"$home/app_server" 300 & server=$!
"$home/IndependentBooks" 300 & app=$!
mkdir -p "$dir"; echo stale > "$dir/IndependentBooks.exe.config"
run_setup "$root"/src/bin/Debug/net48/IndependentBooksSetup.exe "Independent Books Setup"
expect "exit code 0" [ $rc = 0 ]
expect "app_server ended" [ ! -e /proc/$server ]
expect "IndependentBooks ended" [ ! -e /proc/$app ]
expect "IndependentBooks.exe extracted" [ -f "$dir/IndependentBooks.exe" ]
expect "stale config replaced" cmp -s "$dir/IndependentBooks.exe.config" "$root"/stubs/IndependentBooks/bin/Debug/net48/IndependentBooks.exe.config
expect "data folder made" [ -d "$home/.local/share/IndependentBooks/data" ]
expect "application window open" timeout 30 xdotool search --sync --name '^Independent Books$' >/dev/null
launched=$(pgrep -f "$dir/IndependentBooks.exe")
expect "application process running" [ -n "$launched" ]
kill $server $app $launched 2>/dev/null
finish

start "an entry outside the install folder stops the install"
python3 -c 'import sys, zipfile
with zipfile.ZipFile(sys.argv[1], "w") as z:
    for name in ("docs/", "readme.txt", "../evil.txt"): z.writestr(name, "")' "$home/payload.zip"
mcs -target:winexe $refs -resource:"$home/payload.zip",Payload -out:"$home/setup.exe" src/Program.cs
run_setup "$home/setup.exe" "Installation Error"
expect "docs/ made" [ -d "$dir/docs" ]
expect "readme.txt extracted" [ -f "$dir/readme.txt" ]
expect "no evil.txt" [ ! -e "$apps/evil.txt" ]
finish

start "a missing payload stops the install"
mcs -target:winexe $refs -out:"$home/setup.exe" src/Program.cs
run_setup "$home/setup.exe" "Installation Error"
expect "install folder empty" [ -z "$(ls -A "$dir")" ]
finish

echo "$passed passed, $failed failed"
[ $failed = 0 ]
