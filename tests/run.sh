#!/usr/bin/env bash
# Builds the setup and its launcher, then runs every job through their command lines against
# fresh temporary folders.
cd "$(dirname "$0")/.." && dotnet build src -nologo -v q || exit 1
setup=src/bin/Debug/net48/TrueSight.Setup.exe folder=TrueSight-TargetMatch-0.2.0
work=$(mktemp -d) passed=0 failed=0; trap 'rm -rf "$work"' EXIT
check() { if eval "$2"; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAILED: $1"; fi; }
# The installed folder must equal this one exactly: the built set and the receipt.
want=$work/want; mkdir "$want"; printf $folder > "$want/.truesight-owner"
cp game/game.mjs game/sdk.mjs game/play.html game/bin/Debug/net48/TrueSight.exe "$want"
run() { mono $setup "$@" 2> "$work/err"; }

d=$work/fresh; run --install-to "$d"
check "install writes the set and receipt, no stage left" \
  '[ $? = 0 ] && diff -r "$want" "$d/$folder" && [ "$(ls -A "$d")" = $folder ]'

echo changed >> "$d/$folder/sdk.mjs"; rm "$d/$folder/game.mjs"; touch "$d/$folder/mine.txt"
run --install-to "$d"
check "repair restores missing and changed files, keeps the user's" \
  '[ $? = 0 ] && diff -r -x mine.txt "$want" "$d/$folder" && [ -f "$d/$folder/mine.txt" ]'

d=$work/foreign; mkdir -p "$d/$folder"; run --install-to "$d"
check "a folder without receipt is refused" \
  '[ $? = 1 ] && grep -q "does not belong" "$work/err" && [ -z "$(ls -A "$d/$folder")" ] && [ "$(ls -A "$d")" = $folder ]'
echo 0.1.0 > "$d/$folder/.truesight-owner"; run --install-to "$d"
check "another receipt is refused" \
  '[ $? = 1 ] && grep -q "receipt mismatch" "$work/err" && [ "$(ls -A "$d/$folder")" = .truesight-owner ] && [ "$(ls -A "$d")" = $folder ]'
d=$work/linked; mkdir -p "$d" "$work/aim"; ln -s "$work/aim" "$d/$folder"; run --install-to "$d"
check "a linked destination is refused" \
  '[ $? = 1 ] && grep -q "linked item: $folder" "$work/err" && [ -z "$(ls -A "$work/aim")" ] && [ "$(ls -A "$d")" = $folder ]'

d=$work/removed; run --install-to "$d"; run --remove-from "$d"
check "uninstall deletes the set, receipt and folder" '[ $? = 0 ] && [ -z "$(ls -A "$d")" ]'
run --install-to "$d"; touch "$d/$folder/mine.txt"; run --remove-from "$d"
check "uninstall keeps a folder holding a user file" '[ $? = 0 ] && [ "$(ls -A "$d/$folder")" = mine.txt ]'
d=$work/linkedfile; run --install-to "$d"; rm "$d/$folder/sdk.mjs"; ln -s "$work/aim" "$d/$folder/sdk.mjs"; run --remove-from "$d"
check "uninstall with a linked file deletes nothing" \
  '[ $? = 1 ] && grep -q "linked item: sdk.mjs" "$work/err" && [ "$(ls -A "$d/$folder" | wc -l)" = 5 ]'

run --frobnicate "$d"; check "an unknown switch exits 2" '[ $? = 2 ]'

node --input-type=module -e "
import { SHOTS, newMatch, shoot } from './game/sdk.mjs';
const match = newMatch(600, 400, () => 0.5), { x, y, r } = match.target;
const best = shoot(match, x, y), miss = shoot(match, 0, 0); let sum = best + miss, most = true;
while (!match.over) { const t = match.target, got = shoot(match, t.x + r / 2, t.y); most &&= got < best; sum += got; }
process.exit(best > 0 && most && miss === 0 && match.shot === SHOTS && match.score === sum && shoot(match, x, y) === 0 ? 0 : 1);"
check "a match scores the centre most, a miss 0, and ends summed after its shots" '[ $? = 0 ]'

# The launcher runs from another working folder in its own process group, ended by id.
d=$work/fresh/$folder; (cd "$work" && exec setsid mono "$d/TrueSight.exe" > "$work/out") & launcher=$!
for i in $(seq 100); do url=$(grep -o 'http://127.0.0.1:[0-9]*/play.html' "$work/out") && break; sleep 0.2; done
check "the launcher serves the match" '[ -n "$url" ] && curl -s $url | cmp - game/play.html &&
  [ "$(curl -s -o "$work/sdk" -w %{content_type} ${url%play.html}sdk.mjs)" = "text/javascript; charset=utf-8" ] &&
  cmp "$work/sdk" game/sdk.mjs && [ "$(curl -s -o /dev/null -w %{http_code} ${url%play.html}game.mjs)" = 404 ]'
kill -- -$launcher; wait $launcher
echo changed >> "$d/game.mjs"; timeout 20 mono "$d/TrueSight.exe" > "$work/out" 2> "$work/err"
check "the launcher refuses a changed game file" \
  '[ $? = 1 ] && grep -q "verification: game.mjs" "$work/err" && ! [ -s "$work/out" ]'

echo "$passed passed, $failed failed"; [ $failed = 0 ]
