#!/usr/bin/env bash
# Runs the built installer under Mono, headless and through its dialogs under Xvfb.
set -u
cd "$(dirname "$0")/.."
exe=$PWD/bin/Debug/net48/PublicInstaller.exe
manifest=$PWD/stubs/payload/package-manifest.json
work=$(mktemp -d); trap 'kill ${xvfb:-} 2>/dev/null; rm -rf "$work"' EXIT
passed=0; failed=0
check() { if [ "$2" = 0 ]; then passed=$((passed + 1)); echo "ok - $1"; else failed=$((failed + 1)); echo "FAIL - $1"; fi; }
run() { timeout 60 mono "$exe" "$@" >"$work/out" 2>"$work/err"; }
refused() { [ "$1" = 2 ] && [ ! -s "$work/out" ] && grep -q "Installation arrêtée" "$work/err"; }

# Headless extraction: the JSON line, and the 21 files with the manifest's sizes and hashes.
run --test-extract "$work/new"; rc=$?; bad=0; n=0
[ $rc = 0 ] && [ "$(cat "$work/out")" = '{"ok":true,"files":21,"clientExecuted":false,"shortcutCreated":false}' ] || bad=1
while IFS='|' read -r path bytes sha; do
  n=$((n + 1)); f="$work/new/$path"
  [ "$(stat -c %s "$f" 2>/dev/null)" = "$bytes" ] && [ "$(sha256sum "$f" | cut -d' ' -f1)" = "$sha" ] || bad=1
done < <(sed -n 's/.*"path": "\([^"]*\)", "bytes": \([0-9]*\), "sha256": "\([0-9a-f]*\)".*/\1|\2|\3/p' "$manifest")
[ $n = 20 ] && cmp -s "$manifest" "$work/new/package-manifest.json" && [ "$(find "$work/new" -type f | wc -l)" = 21 ] || bad=1
check "headless extraction writes the 21 files of the manifest" $bad

# Refusals: exit 2, a message on stderr, nothing written.
bad=0
run --test-extract "$work/new"; refused $? && [ "$(find "$work/new" -type f | wc -l)" = 21 ] || bad=1
mkdir "$work/full"; echo kept > "$work/full/own.txt"
run --test-extract "$work/full"; refused $? && [ "$(ls -A "$work/full")" = own.txt ] && [ "$(cat "$work/full/own.txt")" = kept ] || bad=1
run --test-extract "$work/full/own.txt"; refused $? && [ "$(cat "$work/full/own.txt")" = kept ] || bad=1
run --test-extract /; refused $? && grep -q "pas la racine" "$work/err" || bad=1
run --test-extract ""; refused $? && grep -q "Choisis un dossier de destination" "$work/err" || bad=1
mkdir "$work/real"; ln -s "$work/real" "$work/link"
run --test-extract "$work/link/new"; refused $? && grep -q "liens" "$work/err" && [ -z "$(ls -A "$work/real")" ] || bad=1
for args in "--test-extract" "--test-extract $work/other extra" "$work/other"; do run $args; refused $? && grep -q "Arguments non reconnus" "$work/err" || bad=1; done
[ ! -e "$work/other" ] || bad=1
check "refusals: existing install, non-empty folder, existing file, root, empty, link, arguments" $bad

# A payload whose written file does not match its manifest: one stand-in changed, its length kept.
mkdir "$work/tree"; cp -r PublicInstaller.csproj src stubs "$work/tree"
sed -i 's/^Stand-in/stand-in/' "$work/tree/stubs/payload/mimetype"
bad=0
if dotnet build "$work/tree" >"$work/build.log" 2>&1; then
  timeout 60 mono "$work/tree/bin/Debug/net48/PublicInstaller.exe" --test-extract "$work/tampered" >"$work/out" 2>"$work/err"
  refused $? && grep -q "Vérification du fichier échouée : mimetype" "$work/err" || bad=1
else cat "$work/build.log"; bad=1; fi
check "a written file that does not match the manifest stops the install" $bad

# The dialogs: OK with no folder picked, OK on the confirmation box, then the error box; exit 2.
display=90; while [ -e /tmp/.X$display-lock ]; do display=$((display + 1)); done
Xvfb :$display -screen 0 1024x768x24 -nolisten tcp >/dev/null 2>&1 & xvfb=$!; export DISPLAY=:$display
for _ in $(seq 40); do [ -S /tmp/.X11-unix/X$display ] && break; sleep 0.25; done
product=$(sed -n 's/.*const string Product = "\(.*\)";.*/\1/p' src/PublicInstaller.cs)
# Each box is a new window: the one pressed last is skipped while it closes.
press() { for _ in $(seq 60); do w=$(xdotool search --name "^$1\$" 2>/dev/null | grep -vx "${last:-}" | head -1); [ -n "$w" ] && { last=$w; sleep 0.5; xdotool key --window "$w" Return 2>/dev/null; return 0; }; sleep 0.5; done; return 1; }
mkdir "$work/cwd"
(cd "$work/cwd" && HOME="$work/cwd" timeout 90 mono "$exe" >"$work/out" 2>"$work/err") & app=$!
bad=0; press "Browse For Folder" && press "$product" && press "$product" || bad=1
wait $app; rc=$?; [ $bad = 0 ] && [ $rc = 2 ] && [ -z "$(ls "$work/cwd")" ] || bad=1
check "dialogs: no folder picked ends on the error box with exit 2" $bad

echo "$passed passed, $failed failed"
[ $failed = 0 ]
