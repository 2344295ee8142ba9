#!/usr/bin/env bash
# The README's test command. The tests run under Xvfb in a network namespace of their own (needs root):
# FormPrintError looks for workstations with a UDP broadcast to the subnets of the host's addresses,
# which under Mono are the network cards' addresses, so the namespace has only loopback, plus an unconnected
# wired card pair (eth0/eth1, down, no address) for the machine-key commands that read the Ethernet cards.
set -e
cd "$(dirname "$0")/.."
exec unshare -n sh -c 'ip link set lo up && ip link add eth0 type veth peer name eth1 && exec xvfb-run -a dotnet test DeviceApp.slnx "$@"' sh "$@"
