#!/bin/bash
# Prepares a HOME for a run under Mono with the stand-ins: the kernel32 dllmap that Mono needs
# ALSA's null device as the sound card (Mono's SoundPlayer waits for ever without a device) and,
# in the folder the program is started from, the path at which the program looks for
# PowerShell. Mono checks that a file of exactly the Windows name exists and then runs the one at
# the path with slashes, so both are there. Its own TMPDIR keeps the instance pipe (a socket
# there under Mono) apart from other HOMEs, as on separate machines. Prints the environment.
set -euo pipefail
home=$1
stubs=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$home/.mono" "$home/tmp" "$home/run/System32/WindowsPowerShell/v1.0"
cat > "$home/.mono/config" <<CONFIG
<configuration>
  <dllmap dll="kernel32.dll" target="$stubs/lib/libkernel32.so"/>
</configuration>
CONFIG
echo 'pcm.!default { type null }' > "$home/.asoundrc"
ln -sf "$stubs/System32/WindowsPowerShell/v1.0/powershell.exe" "$home/run/System32/WindowsPowerShell/v1.0/powershell.exe"
ln -sf "$stubs/System32/WindowsPowerShell/v1.0/powershell.exe" "$home/run/System32\\WindowsPowerShell\\v1.0\\powershell.exe"
echo "HOME=$home TMPDIR=$home/tmp MONO_IOMAP=all LD_LIBRARY_PATH=$stubs/lib BELBETRA_SPEECH_FILE=$home/Sprachausgabe.txt"
