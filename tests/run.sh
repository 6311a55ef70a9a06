#!/usr/bin/env bash
# Builds MemoryAcl, then runs it under Mono on folders made in a temporary folder.
set -u
top=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$top/src" -nologo -v q || exit 1
exe=$top/src/bin/Debug/net48/MemoryAcl.exe
tmp=$(mktemp -d); trap 'rm -rf "$tmp"' EXIT
me=S-1-22-1-$(id -u)
passed=0 failed=0

# check NAME FOLDER OUT RC ACL: the run prints OUT (stdout, then stderr), exits RC and leaves
# FOLDER.acl holding ACL ("" for no file).
check() {
    local out rc acl=""
    out=$(SELVENOR_MEMORY_ACL_ROOT=$2 mono "$exe" 2>&1); rc=$?
    [ -f "$2.acl" ] && acl=$(cat "$2.acl")
    if [ "$out" = "$3" ] && [ "$rc" = "$4" ] && [ "$acl" = "$5" ]; then
        passed=$((passed + 1))
    else
        failed=$((failed + 1)); echo "FAIL $1: printed '$out', exit $rc, acl '$acl'"
    fi
}
ok='{"private":true}' no=MEMORY_ACL_UNVERIFIED
made="$me
D:P(A;OICIID;FA;;;SY)(A;OICIID;FA;;;BA)(A;OICIID;FA;;;$me)"
replaced="$me
D:P(A;OICI;FA;;;SY)(A;OICI;FA;;;BA)(A;OICI;FA;;;$me)"
everyone="$me
D:(A;OICI;FA;;;WD)"
stranger="S-1-5-21-1-2-3-1001
D:P(A;OICI;FA;;;SY)"
denied="$me
D:P(D;OICI;FA;;;WD)(A;OICI;FA;;;SY)(A;OICI;FA;;;$me)"

mkdir "$tmp/new"
check "new folder made private" "$tmp/new" "$ok" 0 "$made"
check "private folder run again" "$tmp/new" "$ok" 0 "$made"
mkdir "$tmp/open"; echo "$everyone" > "$tmp/open.acl"
check "empty folder open to Everyone replaced" "$tmp/open" "$ok" 0 "$replaced"
mkdir "$tmp/full"; touch "$tmp/full/file"; echo "$everyone" > "$tmp/full.acl"
check "folder with a file refused" "$tmp/full" "$no" 1 "$everyone"
mkdir "$tmp/owned"; echo "$stranger" > "$tmp/owned.acl"
check "owner outside the three refused" "$tmp/owned" "$no" 1 "$stranger"
mkdir "$tmp/deny"; echo "$denied" > "$tmp/deny.acl"
check "deny rule stays private" "$tmp/deny" "$ok" 0 "$denied"
mkdir "$tmp/target"; ln -s "$tmp/target" "$tmp/link"
check "link refused" "$tmp/link" "$no" 1 ""
check "missing folder refused" "$tmp/missing" "$no" 1 ""
check "empty variable refused" "" "$no" 1 ""

echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
