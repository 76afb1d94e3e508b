#!/bin/bash
# Builds ServiceProcess.exe and checks each job of it under mono-service.
cd "$(dirname "$0")/../src/ServiceStarter/ServiceProcess" || exit 1
dotnet build -nologo -v q >/dev/null || exit 1
B=$PWD/bin/Debug/net48 T=$(mktemp -d) pass=0 fail=0
trap 'for l in $T/l*; do kill $(cat $l); done 2>/dev/null' EXIT
check() { if [ $2 = 0 ]; then ((pass++)); else ((fail++)); echo "FAIL: $1"; fi; }
poll() { for i in {1..100}; do eval "$1" && return; sleep .2; done; false; }
alive() { ps -o stat= -p $1 | grep -q '^[^Z]'; }
printf '#!/bin/sh\necho $$ "$@" >>%s/out\nexec sleep 3\n' $T >$B/p.sh && chmod +x $B/p.sh

mono-service -l:$T/l1 $B/ServiceProcess.exe %cd%/p.sh a %cd%/x
poll '[ -s $T/out ]' && grep -qx "[0-9]* a $B/x" $T/out; check "a: start, %cd% replaced" $?
poll '[ $(wc -l <$T/out) -ge 2 ]'; check "b: started again" $?
s=$(cat $T/l1) && kill $s && poll '! alive $s' && ! alive $(tail -1 $T/out | cut -d' ' -f1); r=$?
n=$(wc -l <$T/out) && sleep 2; [ $r = 0 ] && [ $n = $(wc -l <$T/out) ]; check "c: stop kills, no restart" $?

L="$B\\ServerLog.txt" && rm -f "$L"
mono-service -l:$T/l2 $B/ServiceProcess.exe $T/missing
poll '[ -s "$L" ]' && grep -q 'Cannot find' "$L"; check "d: start failure logged" $?

timeout 20 mono-service --no-daemon $B/ServiceProcess.exe; check "e: no arguments" $?
echo "$pass passed, $fail failed"
((fail == 0))
