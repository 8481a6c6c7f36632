#!/usr/bin/env bash
# Builds the three parts and the stand-ins of stubs/ into out/, then runs the tests.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p out
gcc -shared -fPIC -O2 -Wall -o out/libkernel32.so stubs/kernel32.c
gcc -shared -fPIC -O2 -Wall -o out/steam_api64.dll stubs/steam_api.c
for project in 001_part/Installer.csproj 002_part/SteamWorkshop.csproj 003_part/SteamFriendsBridge.csproj; do
    dotnet build "$project" -nologo
done
dotnet test tests/Tests.csproj -nologo
