#!/bin/bash
# Builds everything and runs the tests under Mono, on a display of their own (Xvfb with the
# openbox window manager, which activates windows as a desktop does) and inside a
# network namespace with only loopback up, so nothing the program broadcasts leaves this machine.
set -euo pipefail
cd "$(dirname "$0")/.."
bash build.sh
root=$(pwd)
work=$(mktemp -d /tmp/belbetra-tests.XXXXXX)
namespace=belbetra-tests-$$
display=:$((100 + $$ % 800))
Xvfb "$display" -screen 0 1280x900x24 -nolisten tcp >/dev/null 2>&1 &
xvfb=$!
sleep 1
DISPLAY=$display openbox >/dev/null 2>&1 &
windows=$!
ip netns add "$namespace"
cleanup() { ip netns delete "$namespace" 2>/dev/null || true; kill "$windows" "$xvfb" 2>/dev/null || true; rm -rf "$work"; }
trap cleanup EXIT
ip netns exec "$namespace" ip link set lo up
environment=$(bash stubs/home.sh "$work/home")
runner=$(cat tests/bin/Debug/net48/runner.txt)
cd "$work/home/run"
ip netns exec "$namespace" env $environment DISPLAY="$display" BELBETRA_ROOT="$root" \
  mono "$runner" "$root/tests/bin/Debug/net48/BelbeTra-Chat.Tests.dll" -noshadow -appdomains denied -parallel none "$@"
