#!/usr/bin/env bash
# Starts the downloader against the stand-in site under Xvfb: makes the certificates and content if
# needed, starts the stand-in as the proxy (options after the command go to it, such as
# --country CN, --rate 300000, --fail-host 203.0.113.10, --drop 1, --no-range), puts the Notepad
# stand-in on PATH, and stops the stand-in when the window closes.
set -euo pipefail
top=$(cd "$(dirname "$0")/.." && pwd)
bash "$top/stubs/make-content.sh"
port=${STAND_IN_PORT:-18090}
mono "$top/stubs/site/bin/Debug/net48/StandInSite.exe" --port "$port" --content "$top/stubs/content" --pfx "$top/stubs/certs/site.pfx" "$@" &
site=$!
trap 'kill $site 2>/dev/null' EXIT
sleep 1
PATH="$top/stubs/on-path:$PATH" http_proxy="http://127.0.0.1:$port" https_proxy="http://127.0.0.1:$port" \
  xvfb-run -a -s "-screen 0 1280x900x24" mono "$top/src/bin/Debug/net48/LiveEntranceDownloader.exe"
