#!/bin/sh
# Starts the camera stand-in (two cameras on 127.0.0.2 and 127.0.0.3, HTTP port 8080) and then the program,
# both in a private network namespace (run as root). It builds nothing: build first with the README's command.
cd "$(dirname "$0")/.." || exit 1
exec unshare -n sh -c '
ip link set lo up
mono stubs/FakeCamera/bin/Debug/net48/FakeCamera.exe 8080 127.0.0.2 127.0.0.3 &
camera=$!
if [ -n "$DISPLAY" ]; then
    mono src/bin/Debug/net48/IP_CAM_TUNNING.exe
else
    xvfb-run -a mono src/bin/Debug/net48/IP_CAM_TUNNING.exe
fi
kill $camera'
