#!/usr/bin/env bash
# Installs and starts the MongoDB stand-in on 127.0.0.1:27017, runs the given command, then stops it.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
npm ci --prefix "$here" --no-audit --no-fund
node "$here/server.js" 27017 &
server=$!
trap 'kill $server' EXIT
"$@"
