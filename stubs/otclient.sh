#!/usr/bin/env bash
# Stand-in for the game client: a copy of sleep under the process name that Program checks for, running until it is stopped.
set -e
dir=$(mktemp -d)
cp "$(command -v sleep)" "$dir/otclient"
exec "$dir/otclient" infinity
