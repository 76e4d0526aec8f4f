#!/bin/bash
# Test LAN for PingScan, made of network namespaces (run as root):
#   pingscan-scan  bridge br0 holding the scanner's address 10.213.77.1/24 (this machine's
#                  hostname resolves to it there, which is how Main finds its /24)
#   pingscan-h1    10.213.77.10, MAC 00:0c:29:aa:00:10 (a known prefix, VMware), named pc-vmware
#   pingscan-h2    10.213.77.20, MAC 02:00:00:aa:00:20 (a prefix the table lacks), no name
# Names come from /etc/netns/NS/hosts only; no name server is used.
# The /24 exists only inside these namespaces.
# Usage: testlan.sh up | down
set -e
NET=10.213.77
SCAN=pingscan-scan

down() {
    for ns in $SCAN pingscan-h1 pingscan-h2; do
        ip netns del $ns 2>/dev/null || true
        rm -rf /etc/netns/$ns
    done
}

host() { # name, last byte, MAC
    ip netns add $1
    ip -n $SCAN link add v-$1 type veth peer name eth0 netns $1
    ip -n $SCAN link set v-$1 master br0 up
    ip -n $1 link set eth0 address $3
    ip -n $1 addr add $NET.$2/24 dev eth0
    ip -n $1 link set eth0 up
    ip -n $1 link set lo up
}

up() {
    down
    ip netns add $SCAN
    ip -n $SCAN link set lo up
    ip -n $SCAN link add br0 type bridge
    ip -n $SCAN addr add $NET.1/24 dev br0
    ip -n $SCAN link set br0 up
    host pingscan-h1 10 00:0c:29:aa:00:10
    host pingscan-h2 20 02:00:00:aa:00:20
    mkdir -p /etc/netns/$SCAN
    printf '127.0.0.1 localhost\n%s.1 %s\n%s.10 pc-vmware\n' $NET "$(hostname)" $NET > /etc/netns/$SCAN/hosts
    echo 'hosts: files' > /etc/netns/$SCAN/nsswitch.conf
    : > /etc/netns/$SCAN/resolv.conf
}

case "$1" in
    up) up ;;
    down) down ;;
    *) echo "usage: $0 up|down" >&2; exit 2 ;;
esac
