#!/usr/bin/env bash
# Starts the WhatsApp Web stand-in (Program.cs) and Chromium pointed at it, on loopback only;
# Ctrl-C or SIGTERM stops both.
#   usage: start.sh NUMBERS_FILE RECORD_FILE [CDP_PORT (9222)] [STAND_IN_PORT (9443)]
# Without a screen ($DISPLAY unset) Chromium runs headless.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
numbers=$(realpath "$1") record=$(realpath "$2") cdp=${3:-9222} web=${4:-9443}
profile=$(mktemp -d)
pids=()
stop() { kill "${pids[@]}" 2>/dev/null; wait; rm -rf "$profile"; }
trap stop EXIT
trap 'exit 0' INT TERM

dotnet build "$here" -c Release --disable-build-servers -v q -nologo >/dev/null
dotnet "$here/bin/Release/net10.0/WhatsAppWeb.dll" "$web" "$numbers" "$record" &
pids+=($!)
until (exec 3<>"/dev/tcp/127.0.0.1/$web") 2>/dev/null; do sleep 0.2; done

headless=()
[ -n "${DISPLAY:-}" ] || headless=(--headless --no-sandbox --disable-gpu --no-first-run
    --disable-background-networking --disable-component-update --disable-sync)
chromium --remote-debugging-port="$cdp" --remote-debugging-address=127.0.0.1 \
    --host-resolver-rules="MAP web.whatsapp.com 127.0.0.1:$web" --ignore-certificate-errors \
    --user-data-dir="$profile" "${headless[@]}" https://web.whatsapp.com/ 2>/dev/null &
pids+=($!)
echo "WhatsApp Web stand-in on port $web, Chromium's debugging port $cdp"
wait
