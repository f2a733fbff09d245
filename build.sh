#!/bin/bash
# Builds the stand-ins of stubs/ (native libraries for Mono) and the program with its tests.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p stubs/lib
for name in kernel32 user32 winmm nvdaControllerClient; do
  gcc -shared -fPIC -O2 -Wall -o "stubs/lib/lib$name.so" "stubs/$name.c" -lpthread
done
dotnet build -nologo -v q tests/BelbeTra-Chat.Tests.csproj
