#!/usr/bin/env bash
# Starts the program here (off Windows): builds it, starts the licence server stand-in on 127.0.0.1 as
# FPSG_LIC_URL, puts stubs/bin first on PATH and runs Program.Main; the server stops when the program
# ends. Open the address the program prints in a browser. Ports: FPSG_UI_PORT (8765), FPSG_LIC_PORT (8787).
set -e
repo=$(cd "$(dirname "$0")/.." && pwd)
out=${DNX_BUILD:-/tmp/dortanex}/run
port=${FPSG_LIC_PORT:-8787}
mkdir -p "$out"; echo "Derleniyor... ($out/build.log)"
{ dotnet build "$repo/src" -o "$out/app" && dotnet build "$repo/stubs/server" -o "$out/server"; } > "$out/build.log" || { cat "$out/build.log"; exit 1; }
dotnet "$out/server/LicServer.dll" --port "$port" --dir "$out/talepler" &
srv=$!
trap 'kill $srv 2>/dev/null' EXIT
# The program must not start before the server answers, or LicNet falls back to DNS over HTTPS.
until (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; do kill -0 $srv; sleep 0.2; done
export FPSG_LIC_URL=http://127.0.0.1:$port PATH="$repo/stubs/bin:$PATH"
cd "$out/app" && dotnet DortaNex.dll "$@"
