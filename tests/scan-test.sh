#!/bin/bash
# Builds PingScan, scans the test LAN from tests/testlan.sh inside its scanner namespace (as root)
# and checks what it prints.
cd "$(dirname "$0")/.."
dotnet build src -nologo -v q || exit 1
trap 'bash tests/testlan.sh down' EXIT
bash tests/testlan.sh up || exit 1
set -o pipefail
out=$(ip netns exec pingscan-scan dotnet src/bin/Debug/net10.0/PingScan.dll < /dev/null | tr -d '\r')
rc=$?
echo "$out"
passed=0 failed=0
tally() { # description, exit status of the check (0 passes)
    if [ "$2" -eq 0 ]; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL: $1"; fi
}
check() { # description, extended regex that a line of the output must match
    grep -qE "$2" <<< "$out"; tally "$1" $?
}
check 'header names the /24' '^Scansione Indirizzi IP rete 10\.213\.77\.0/24$'
check 'known prefix: MAC and vendor' '^10\.213\.77\.10 +00-0C-29-AA-00-10  \[VMware\]  pc-vmware$'
check 'unknown prefix and no name' '^10\.213\.77\.20 +02-00-00-AA-00-20  \[\]  Unknow HostName$'
check 'own address: no ARP entry gives no MAC and no vendor' "^10\.213\.77\.1 +\[\]  $(hostname)$"
check 'closing line' '^Scansione Completata$'
lines=$(grep -c '^10\.213\.77\.' <<< "$out")
[ "$lines" -eq 3 ]; tally "$lines host lines, not 3 (one per live address)" $?
tally "exit code $rc" "$rc"
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
