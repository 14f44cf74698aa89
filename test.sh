#!/usr/bin/env bash
# Builds everything and runs the tests against the stand-in server (run as root on a fresh machine: it installs what it needs).
set -eu
cd "$(dirname "$0")"
if ! command -v mono >/dev/null || ! dpkg -s ca-certificates-mono >/dev/null 2>&1; then
  apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete ca-certificates-mono
fi
grep -q ' api.dev.loyalty.example' /etc/hosts || echo '127.0.0.1 api.dev.loyalty.example' >> /etc/hosts
dotnet build EvbeNor.slnx
dotnet stubs/StandInServer/bin/Debug/net10.0/StandInServer.dll >/tmp/evbenor-standin.log 2>&1 &
server=$!
trap 'kill $server 2>/dev/null || true' EXIT
for i in $(seq 60); do curl -sk -o /dev/null https://api.dev.loyalty.example/ && break; sleep 1; done
# Mono's store names a certificate by its subject: drop an older stand-in certificate in a run of its own first.
trusted=/usr/local/share/ca-certificates/evbenor-standin.crt
if ! cmp -s stubs/StandInServer/data/standin.crt $trusted; then
  rm -f $trusted && update-ca-certificates --fresh >/dev/null 2>&1
  cp stubs/StandInServer/data/standin.crt $trusted && update-ca-certificates >/dev/null 2>&1
fi
dotnet test tests/Plugin.EvbeNor.Tests --no-build
