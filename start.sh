#!/usr/bin/env bash
# Starts the card service stand-in in the background and the terminal stand-in that loads the
# plug-in in the foreground (run/data is the plug-in's data folder, run/front.log its log).
set -euo pipefail
cd "$(dirname "$0")"
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1
dotnet build stubs/FoodCardService/FoodCardService.csproj -v q -nologo >/dev/null
dotnet build stubs/FrontHost/FrontHost.csproj -v q -nologo >/dev/null
dotnet stubs/FoodCardService/bin/Debug/net10.0/FoodCardService.dll &
service=$!
trap 'kill $service 2>/dev/null' EXIT
sleep 1
dotnet stubs/FrontHost/bin/Debug/net10.0/FrontHost.dll run/data run/front.log
