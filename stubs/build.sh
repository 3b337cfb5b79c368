#!/bin/bash
# Builds the stand-ins that need building: the modem-line library (gcc).
set -e
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -o modemlines.so modemlines.c -ldl
