#!/usr/bin/env bash
# Starts the example: builds it, starts the stand-in triple store on 127.0.0.1:8181, runs the
# example against it (arguments are passed on), then stops the store.
set -uo pipefail
cd "$(dirname "$0")/.."
bash .ci/install || exit 1
dotnet build example/Calmebex.Example.csproj -nologo -v q || exit 1
bin=example/bin/Debug/net48
mono $bin/TripleStore.exe 8181 & store=$!
trap 'kill $store' EXIT
for i in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/8181) 2>/dev/null && break; sleep 0.2; done
mono $bin/Calmebex.Example.exe generic http://127.0.0.1:8181 "$@"
