#!/usr/bin/env bash
# Starts the stand-in directory service in the background, then the stand-in phone, which launches
# MainActivity and shows the app on this terminal. The phone's private folder is .phone/ here.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build stubs/AndroidLauncher -v q -nologo >/dev/null
dotnet build stubs/PeldeRelApi -v q -nologo >/dev/null
dotnet stubs/PeldeRelApi/bin/Debug/net10.0/PeldeRelApi.dll > stubs/PeldeRelApi/service.log 2>&1 &
service=$!
trap 'kill $service 2>/dev/null' EXIT
until grep -q "Directory service on" stubs/PeldeRelApi/service.log; do
    kill -0 $service || { cat stubs/PeldeRelApi/service.log; exit 1; }
    sleep 0.5
done
mkdir -p .phone
PELDEREL_API_HOSTNAME=http://127.0.0.1:5080 PELDEREL_MEMBERS_WEB_APP_DOMAIN=127.0.0.1:5443 HOME="$PWD/.phone" \
    dotnet stubs/AndroidLauncher/bin/Debug/net10.0/AndroidLauncher.dll
