#!/usr/bin/env bash
# Builds the client-core plugin, libmmo_client_core.so, into Assets/Plugins. Here the core is the
# stand-in in stubs/ClientCore (see README.md).
set -euo pipefail
project="$(cd "$(dirname "$0")/.." && pwd)"
mkdir -p "$project/Assets/Plugins"
g++ -std=c++17 -O2 -Wall -shared -fPIC -o "$project/Assets/Plugins/libmmo_client_core.so" \
    "$project/../stubs/ClientCore/client_core.cpp"
