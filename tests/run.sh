#!/bin/bash
# Builds the program, the stand-ins and the tests, then runs every test under mono.
set -e
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
# no sound card here: a null ALSA device lets SoundPlayer return at once
export HOME_FOR_SOUND="$PWD/tests/.home"
mkdir -p "$HOME_FOR_SOUND"
echo 'pcm.!default { type null }' > "$HOME_FOR_SOUND/.asoundrc"
if [ -f stubs/build.sh ]; then bash stubs/build.sh; fi
dotnet build tests/IXVALIN.Tests -nologo -v q
PACKAGES="$(dotnet nuget locals global-packages --list | sed 's/^[^:]*: *//')"
set +e
# serial stand-ins are pseudo-terminals: the modem-line library keeps RTS/DTR/CTS/DSR/CD for them
export IXVALIN_MODEMLINES="$(mktemp -d)"
HOME="$HOME_FOR_SOUND" LD_PRELOAD="$PWD/stubs/modemlines.so" mono "$PACKAGES/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/IXVALIN.Tests/bin/Debug/net48/IXVALIN.Tests.dll -parallel none "$@" | tee tests/.last-run.log
rc=${PIPESTATUS[0]}
total=$(grep -o 'Total: [0-9]*' tests/.last-run.log | tail -1 | grep -o '[0-9]*')
failed=$(grep -o 'Failed: [0-9]*' tests/.last-run.log | tail -1 | grep -o '[0-9]*')
errors=$(grep -o 'Errors: [0-9]*' tests/.last-run.log | tail -1 | grep -o '[0-9]*')
echo "$(( ${total:-0} - ${failed:-0} )) passed, $(( ${failed:-0} + ${errors:-0} )) failed"
exit $rc
