#!/bin/bash
# Starts the program off Windows with its stand-ins: builds it, starts the ticket server stand-in
# on 127.0.0.1 unless it already answers, points the "serveur" setting at it, then runs the exe
# with Mono on the current display.
set -eu
cd "$(dirname "$0")/.."
PORT="${CRAZYSOUND_PORT:-8765}"
KEY="${CRAZYSOUND_KEY:-cle-de-demo}"
DATA="${XDG_DATA_HOME:-$HOME/.local/share}/crazysound"
CONF="${XDG_CONFIG_HOME:-$HOME/.config}/CrazySound"
export CRAZYSOUND_SINK="${CRAZYSOUND_SINK:-$DATA/sorties}"
mkdir -p "$DATA" "$CONF" "$CRAZYSOUND_SINK"
dotnet build Program.csproj -nologo -v q
if ! (exec 3<>"/dev/tcp/127.0.0.1/$PORT") 2>/dev/null; then
    python3 stubs/tickets/server.py --port "$PORT" --key "$KEY" --db "$DATA/tickets.db" > "$DATA/serveur.log" 2>&1 &
    sleep 1
fi
touch "$CONF/reglages.txt"
sed -i '/^serveur=/d' "$CONF/reglages.txt"
echo "serveur=http://127.0.0.1:$PORT" >> "$CONF/reglages.txt"
exec mono bin/Debug/net48/CrazySound.exe
