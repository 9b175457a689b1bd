#!/usr/bin/env bash
# Builds the program, starts the stand-ins from stubs/ on 127.0.0.1, points the settings file at
# them and opens the main window (under Xvfb when there is no display). Extra arguments go to the
# program (e.g. --preview authed 6). Everything the stand-ins keep lies under run/.
set -euo pipefail
cd "$(dirname "$0")"
root=$PWD; run=$root/run; mkdir -p "$run"
dotnet build src -c Release -nologo -v q
bin=$root/src/bin/Release/net48
python3 stubs/update_server.py pack "$bin" "$run/updates" "${UPDATE_VERSION:-2.9.130}" >/dev/null
pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT
python3 stubs/account_server.py 18081 "$run/accounts" http://127.0.0.1:18082 & pids+=($!)
python3 stubs/chat_server.py 18082 http://127.0.0.1:18081 & pids+=($!)
python3 stubs/smtp_server.py 18025 "$run/mail" & pids+=($!)
python3 stubs/update_server.py 18083 "$run/updates" & pids+=($!)
python3 stubs/test_server.py 18084 "$run/updates" & pids+=($!)
ini=${XDG_CONFIG_HOME:-$HOME/.config}/ElmeZo/settings.ini   # Settings.UserIniPath under Mono
mkdir -p "$(dirname "$ini")"; touch "$ini"
set_key() { grep -v -i "^$1=" "$ini" > "$ini.tmp" || true; echo "$1=$2" >> "$ini.tmp"; mv "$ini.tmp" "$ini"; }
set_key accountserverurl http://127.0.0.1:18081
set_key smtphost 127.0.0.1; set_key smtpport 18025; set_key smtpssl 0
set_key smtpuser elmezo@elmezo.local; set_key smtppass stand-in; set_key adminemail admin@elmezo.local
set_key selfupdateversionurl http://127.0.0.1:18083/version.txt
set_key selfupdateurl http://127.0.0.1:18083/ElmeZo.zip
set_key updateurl http://127.0.0.1:18083/ElmeZo.zip
set_key targetdir "$run/program"   # the main program's folder that updateurl fills
set_key apkurl http://127.0.0.1:18083/ElmeZo.zip
set_key speedtesturl "http://127.0.0.1:18084/speed?bytes=20000000"
set_key helperappsurl http://127.0.0.1:18084/files
set_key proxytestaddress 127.0.0.1:18084
set_key proxytesturl "http://127.0.0.1:18084/speed?bytes=1000"
set_key pingtesthost 127.0.0.1
set_key webview2url http://127.0.0.1:18084/files/MicrosoftEdgeWebview2Setup.exe
export PATH=$root/stubs:$PATH NETSH_LOG=$run/netsh.log NETSH_STATE=$run/netsh.json CMD_LOG=$run/cmd.log
if [ -n "${DISPLAY:-}" ]; then mono "$bin/ElmeZo.exe" "$@"; else xvfb-run -a -s "-screen 0 1600x1000x24" mono "$bin/ElmeZo.exe" "$@"; fi
