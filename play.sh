#!/usr/bin/env bash
# Starts the game with the drum unit and web stand-ins: both in the background, the player in the
# foreground (type its commands, e.g. `show`, `quit`). Hits are typed at the unit through the FIFO
# .run/unit.in, e.g. `echo 'hit 1 1 5' > .run/unit.in`; its log is .run/unit.log, the web stand-in's
# .run/web.log. Both stop when the game quits. Arguments go to the player (a scene name).
set -eu
cd "$(dirname "$0")"
dotnet build player/Player.csproj -nologo -v q -clp:ErrorsOnly
dotnet build stubs/DrumUnit/DrumUnit.csproj -nologo -v q -clp:ErrorsOnly
dotnet build stubs/WebServer/WebServer.csproj -nologo -v q -clp:ErrorsOnly
mkdir -p .run
# The lessons that ship with the game go into the app's lessons/ folder (Elronia2.GetPath).
mkdir -p "${UNITY_PERSISTENT_DATA_PATH:-userdata}/lessons"
cp -u src/lessons/*.dat "${UNITY_PERSISTENT_DATA_PATH:-userdata}/lessons/"
rm -f .run/unit.in
mkfifo .run/unit.in
export ELRONIA_DISCOVERY_ADDRESS=127.0.0.1
# The code's web hosts go to the web stand-in on this machine.
export UNITY_HOSTS="leaderboard.example:8080=127.0.0.1:8090,elronia.example=127.0.0.1:8090"
dotnet stubs/WebServer/bin/Debug/net10.0/WebServer.dll > .run/web.log 2>&1 &
web=$!
# Opened for reading and writing, the FIFO never reaches its end, so the unit keeps reading it.
dotnet stubs/DrumUnit/bin/Debug/net10.0/DrumUnit.dll <> .run/unit.in > .run/unit.log 2>&1 &
unit=$!
trap 'kill $unit $web 2>/dev/null || true' EXIT
dotnet player/bin/Debug/net10.0/Player.dll "$@"
