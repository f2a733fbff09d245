#!/bin/bash
# Starts the program as its users run it, under Mono on an Xvfb display, once in each of two
# network namespaces (belbetra-a with 10.77.0.1/24 and belbetra-b with 10.77.0.2/24, joined by a
# veth pair), each with its own HOME below $BELBETRA_RUN (default /tmp/belbetra-run), so the two
# find each other and nothing leaves this machine. Needs root. Usage:
#   bash stubs/start.sh [a|b|ab] [program arguments]     (default: ab, both)
# Xvfb (with the openbox window manager) keeps running on $BELBETRA_DISPLAY (default :77)
# between runs, since the first start installs the program and restarts it from there.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
sides=${1:-ab}; shift || true
run=${BELBETRA_RUN:-/tmp/belbetra-run}
display=${BELBETRA_DISPLAY:-:77}
[ -f "$root/src/bin/Debug/net48/BelbeTra-Chat.exe" ] || bash "$root/build.sh"
[ -e "/tmp/.X11-unix/X${display#:}" ] || { Xvfb "$display" -screen 0 1280x900x24 -nolisten tcp >/dev/null 2>&1 & sleep 1; DISPLAY=$display openbox >/dev/null 2>&1 & }
if ! ip netns list | grep -q '^belbetra-a'; then
  ip netns add belbetra-a
  ip netns add belbetra-b
  ip link add belbetra-a0 type veth peer name belbetra-b0
  ip link set belbetra-a0 netns belbetra-a
  ip link set belbetra-b0 netns belbetra-b
  ip -n belbetra-a addr add 10.77.0.1/24 dev belbetra-a0
  ip -n belbetra-b addr add 10.77.0.2/24 dev belbetra-b0
  for side in a b; do ip -n belbetra-$side link set lo up; ip -n belbetra-$side link set belbetra-${side}0 up; done
fi
for side in a b; do
  [[ $sides == *$side* ]] || continue
  home=$run/$side
  environment=$(bash "$root/stubs/home.sh" "$home")
  [ -p "$home/keys" ] || mkfifo "$home/keys"
  (cd "$home/run" && ip netns exec belbetra-$side env $environment DISPLAY="$display" BELBETRA_KEY_FIFO="$home/keys" \
    BELBETRA_MICROPHONE_WAV="${BELBETRA_MICROPHONE_WAV:-}" mono "$root/src/bin/Debug/net48/BelbeTra-Chat.exe" "$@" >>"$home/log.txt" 2>&1 &)
  echo "started $side: HOME=$home, speech in $home/Sprachausgabe.txt, keys to $home/keys"
done
