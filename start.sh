#!/usr/bin/env bash
# Starts the program on this machine: the stand-in servers of stubs/Servers on loopback, then the
# program with its outside addresses pointed at them (README, "Settings for outside addresses").
set -euo pipefail
cd "$(dirname "$0")"

dotnet build PelraLio.slnx -v quiet -nologo
dotnet run --no-build --project stubs/Servers &
servers=$!
trap 'kill $servers 2>/dev/null || true' EXIT
until (exec 3<>/dev/tcp/127.0.0.1/5180) 2>/dev/null; do sleep 0.5; done

export PELRALIO_LICENSE_URL=http://127.0.0.1:5180/api/license/validate
export PELRALIO_LAN_ADDRESS=127.0.0.1
export PELRALIO_UPDATE_MANIFEST_URL=http://127.0.0.1:5180/downloads/latest.json
export PELRALIO_UPDATE_INSTALLER_URL=http://127.0.0.1:5180/downloads/PelraLio-Setup.exe
export PELRALIO_DEVICES_URL=http://127.0.0.1:5180/device-models/devices.json
export PELRALIO_DEVICE_SPECS_URL=http://127.0.0.1:5180/phone-specs
dotnet run --no-build --project src
