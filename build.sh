#!/usr/bin/env bash
# Builds the three parts and the stand-ins of stubs/ into out/, then runs the tests.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p out
gcc -shared -fPIC -O2 -Wall -o out/libkernel32.so stubs/kernel32.c
gcc -shared -fPIC -O2 -Wall -o out/steam_api64.dll stubs/steam_api.c
for project in Installer/Installer.csproj SteamWorkshop/SteamWorkshop.csproj SteamFriendsBridge/SteamFriendsBridge.csproj; do
    dotnet build "$project" -nologo
done
dotnet test tests/Tests.csproj -nologo
