#!/usr/bin/env bash
# Starts the add-in as a user would meet it: the transfer-service stand-in on a free port of this
# machine, the add-in registered with the stand-in Outlook, then the stand-in Outlook itself. The
# server stops when Outlook exits. Needs a desktop, or run it as: xvfb-run -a bash stubs/start.sh
set -e
cd "$(dirname "$0")/.."
host=stubs/OutlookHost/bin/Debug/net48/OutlookHost.exe
addin=src/RenneTra/bin/Debug/net48/RenneTra.dll
server=stubs/TransferService/bin/Debug/net48/TransferService.exe
stale() { [ ! -f "$1" ] || [ -n "$(find "${@:2}" -newer "$1" -type f \( -name '*.cs' -o -name '*.csproj' -o -name '*.resx' -o -name '*.png' \) -not -path '*/obj/*' | head -1)" ]; }
if stale "$addin" src stubs/OutlookHost || [ ! -f "$host" ]; then dotnet build src/RenneTra; fi
if stale "$server" stubs/TransferService; then dotnet build stubs/TransferService; fi

while port=$((20000 + RANDOM % 30000)); (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; do :; done
data=${TRANSFER_DATA:-${XDG_DATA_HOME:-$HOME/.local/share}/dorvelix-transfer-stand-in}
mono "$server" "$port" "$data" stubs/TransferService/accounts.json "${NEWEST_VERSION:-4.2.0}" &
server_pid=$!
trap 'kill $server_pid 2>/dev/null' EXIT
for i in $(seq 50); do (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.2; done

echo "Sign in with an account of stubs/TransferService/accounts.json (the demo account: demo@dorvelix.example, demo1234)."
export DORVELIX_SERVICE_URL=http://127.0.0.1:$port DORVELIX_UPDATE_URL=http://127.0.0.1:$port/update
mono "$host" --register "$addin"
mono "$host"
