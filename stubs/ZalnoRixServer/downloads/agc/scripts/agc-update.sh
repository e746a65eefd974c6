#!/bin/sh
# Stand-in for the LordeRen Linux update script, served by the ZalnoRix server stand-in's download
# host as agc/scripts/agc-update.sh.
#
# The client starts it in ./updater with the client's PID as $1, then waits for this script to end
# before it replaces itself with the new program, so the script must not wait for that PID. It
# unpacks the downloaded update_cache/agc.tar.gz over the program folder and ends.
set -e
cd "$(dirname "$0")/.."
tar -xzf update_cache/agc.tar.gz -C .
