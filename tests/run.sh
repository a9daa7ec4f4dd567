#!/bin/bash
# Builds the service, then runs each case against the built exe with stubs/ as the program folder.
cd "$(dirname "$0")/.." && dotnet build -nologo -v q HostWindowsService.csproj || exit 1
exe=$PWD/bin/Debug/net48/HostWindowsService.exe; passed=0; failed=0
# start [program]: the service on a new data folder "$d" (its path holds a space); "stop" etc. go to fd 3
start() { mono "$exe" "$d" "${1:-stubs}" <"$t/in" >"$t/out" 2>"$t/err" & svc=$!; exec 3>"$t/in"
 for i in $(seq 50); do grep -q started "$t/out" 2>/dev/null && return; kill -0 $svc 2>/dev/null || return 0; sleep 0.2; done; }
# ends code: the service ends by itself within 10 s, with that exit code
ends() { for i in $(seq 50); do kill -0 $svc 2>/dev/null || { wait $svc; [ $? = $1 ]; return; }; sleep 0.2; done; false; }
host() { pgrep -f "host.jar serve $d" >/dev/null; }
case_() { t=$(mktemp -d); d="$t/data dir"; mkdir "$d"; mkfifo "$t/in"
 if ($1); then passed=$((passed+1)); else failed=$((failed+1)); echo "FAILED: $1"; fi
 pkill -f "$d"; rm -rf "$t"; }

direct() { mono "$exe" "$d" 2>"$t/err"; [ $? = 2 ] && grep -q "do not run it directly" "$t/err"; }
stop_ends_both() { start && host && [ -d "$d/control" ] && echo stop >&3 && ends 0 && ! host; }
shutdown_ends_both() { start && echo shutdown >&3 && ends 0 && ! host; }
clean_host_exit_stops() { start && touch "$d/control/stop-request" && ends 0; }
host_failure_exits_1() { start && pkill -f "host.jar serve $d" && ends 1; }
failed_stop_keeps_running() { start && rm -r "$d/control" && echo stop >&3 && sleep 2 && kill -0 $svc && host \
 && grep -q "Host stop request failed" "$t/err" && mkdir "$d/control" && echo stop >&3 && ends 0 && ! host; }
online_marker_refuses() { mkdir "$d/control" && touch "$d/control/online-only-required" && start && ends 1 \
 && grep -q "requires an online-only host" "$t/err" && ! host; }
descriptor() { cp -r stubs "$t/program" && echo '{"onlineWorkshop": 1}' >"$t/program/host-package.json"; }
marker_folder_refuses() { descriptor && mkdir -p "$d/control/online-only-required" && start "$t/program" && ends 1 && ! host; }
marker_and_descriptor_start() { descriptor && mkdir "$d/control" && touch "$d/control/online-only-required" \
 && start "$t/program" && host && echo stop >&3 && ends 0; }

for c in direct stop_ends_both shutdown_ends_both clean_host_exit_stops host_failure_exits_1 failed_stop_keeps_running \
 online_marker_refuses marker_folder_refuses marker_and_descriptor_start; do case_ $c; done
echo "$passed passed, $failed failed"; [ $failed = 0 ]
