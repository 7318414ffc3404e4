#!/usr/bin/env bash
# Builds, starts the stand-in server on 127.0.0.1:8085, puts stubs/AuthConfig.conf into the
# example's conf folder and runs the example against the stand-in.
# Usage: bash stubs/run-example.sh ARCHIVE.zip
set -euo pipefail
archive=$(realpath "$1")
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
dotnet build GarlaRo.sln --nologo -v q
mono stubs/StandInServer/bin/Debug/net48/StandInServer.exe 8085 > stubs/StandInServer/bin/standin.log 2>&1 &
server=$!
trap 'kill $server' EXIT
for _ in $(seq 60); do
  (echo > /dev/tcp/127.0.0.1/8085) 2>/dev/null && break
  sleep 0.5
done
mkdir -p example/bin/Debug/net48/conf
cp stubs/AuthConfig.conf example/bin/Debug/net48/conf/AuthConfig.conf
mono example/bin/Debug/net48/Example.exe http://127.0.0.1:8085 "$archive"
