#!/bin/bash
# Stand-in print host for this machine (Linux has no Windows spooler): starts Debian's cupsd
# (as root), adds raw queues that stand for the thermal printers ("Termica" is the default,
# "Termica2" a second one to choose in the menu) and builds the winspool.drv stand-in,
# stubs/libwinspool.drv.so. Mono finds it through LD_LIBRARY_PATH=stubs.
set -e
cd "$(dirname "$0")"
lpstat -r 2>/dev/null | grep -q 'is running' || cupsd
for i in $(seq 50); do lpstat -r 2>/dev/null | grep -q 'is running' && break; sleep 0.2; done
for q in Termica Termica2; do lpstat -p "$q" >/dev/null 2>&1 || lpadmin -p "$q" -E -v file:///dev/null; done
lpadmin -d Termica
gcc -shared -fPIC -O2 -Wall -o libwinspool.drv.so winspool.c -lcups
