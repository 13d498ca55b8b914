#!/usr/bin/env bash
# Builds the program and its tests, then runs the tests inside a network namespace of their own
# (only lo, with the default route on it), so that the ProxyDHCP broadcast loops back and no packet
# leaves the machine. Run as root: sudo bash tests/run.sh
set -euo pipefail
cd "$(dirname "$0")/.."

dotnet build tests/WPXEServer.Tests -c Release

ns="wpxe-test-$$"
ip netns add "$ns"
trap 'ip netns del "$ns"' EXIT
ip netns exec "$ns" ip link set lo up
ip netns exec "$ns" ip route add default dev lo
ip netns exec "$ns" dotnet test tests/WPXEServer.Tests -c Release --no-build
