#!/bin/sh
# Starts the update server stand-in (a generated tree served by python3 on loopback) and the board
# stand-in (TCP, BLE and serial pty listeners on loopback), then the example, reading its lines
# from stdin: the terminal, or a file for an unattended session (example/start.sh < session.txt).
# BOARD_BIOS sets the board's bios version (default 14); PERSISTENT_DATA_PATH is kept when set.
# Everything started here is stopped at the end.
set -e
cd "$(dirname "$0")/.."
TMP=$(mktemp -d)
HTTP= BOARD=
trap 'kill $HTTP $BOARD 2>/dev/null; rm -rf "$TMP"' EXIT
trap 'exit 130' INT TERM

for p in example/Example.csproj stubs/Board/Board.csproj stubs/updates/Updates.csproj; do
  dotnet build "$p" -nologo -v q >"$TMP/build.log" 2>&1 || { cat "$TMP/build.log"; exit 1; }
done
port() { python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])'; }
waitport() { python3 -c 'import socket,sys,time
for i in range(100):
    try: socket.create_connection(("127.0.0.1", int(sys.argv[1])), 0.2).close(); sys.exit(0)
    except OSError: time.sleep(0.1)
sys.exit(1)' "$1"; }

HTTP_PORT=$(port) TCP_PORT=$(port) BLE_PORT=$(port)
export UPDATES_HOST="http://127.0.0.1:$HTTP_PORT"
export BOARD_ADDRESS="127.0.0.1:$TCP_PORT"
export BOARD_BLE="127.0.0.1:$BLE_PORT"
export BOARD_SERIAL_PORT="$TMP/board-serial"
export PERSISTENT_DATA_PATH="${PERSISTENT_DATA_PATH:-$TMP/data}"
mkdir -p "$PERSISTENT_DATA_PATH" "$TMP/www"

dotnet stubs/updates/bin/Debug/net10.0/Updates.dll "$TMP/www" "$UPDATES_HOST" >"$TMP/updates.log" 2>&1 \
  || { cat "$TMP/updates.log"; exit 1; }
python3 -m http.server --bind 127.0.0.1 --directory "$TMP/www" "$HTTP_PORT" >"$TMP/http.log" 2>&1 &
HTTP=$!
dotnet stubs/Board/bin/Debug/net10.0/Board.dll --tcp "$BOARD_ADDRESS" --ble "$BOARD_BLE" \
  --serial "$BOARD_SERIAL_PORT" --bios "${BOARD_BIOS:-14}" >"$TMP/board.log" 2>&1 &
BOARD=$!
waitport "$HTTP_PORT" && waitport "$TCP_PORT" || { echo "stand-ins did not start"; cat "$TMP"/*.log; exit 1; }

echo "updates $UPDATES_HOST, board $BOARD_ADDRESS / ble $BOARD_BLE / serial $BOARD_SERIAL_PORT"
dotnet example/bin/Debug/net10.0/Example.dll
