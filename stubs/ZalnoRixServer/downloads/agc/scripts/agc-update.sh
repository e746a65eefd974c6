#!/bin/sh
# Stand-in for the LordeRen Linux update script, served by the ZalnoRix server stand-in's download
# host as agc/scripts/agc-update.sh.
#
# The client starts it in ./updater with the client's PID as $1, then waits for this script to end
# before it replaces itself with the new program, so the script must not wait for that PID. It
# removes the old program files, keeping the user's data, the updater and the downloaded archive,
# so no file of another build type stays behind, then unpacks update_cache/agc.tar.gz into the
# program folder and ends. LinuxNativeUpdateHandoff.so stays too: the client loads it after this
# script has started, to hand over to the new program.
set -e
cd "$(dirname "$0")/.."
find . -mindepth 1 -maxdepth 1 ! -name config ! -name logs ! -name updater ! -name update_cache \
    ! -name LinuxNativeUpdateHandoff.so -exec rm -rf {} +
tar -xzf update_cache/agc.tar.gz -C .
