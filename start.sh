#!/usr/bin/env bash
# Starts the client with what it needs from stubs/: Debian's v2ray as the VLESS server on
# 127.0.0.1:10443, the IP echo on 127.0.0.1:18080 as the connectivity check (reached by the
# name ipcheck.vpn.test, which only v2ray resolves), and stubs/windows first on PATH. Stops
# what it started when the program ends.
#   bash start.sh [--tun] [--game] PROFILE...   (and --debug, --reset, or nothing)
set -u
cd "$(dirname "$0")"
# Everything runs in a network namespace of its own with only loopback, so that no traffic of
# the client (such as its lookups of the connectivity-check hosts) leaves this machine.
if [ -z "${VPNCLIENT_NETNS:-}" ]; then
  [ -f src/bin/Debug/net48/singbox/sing-box.exe ] || bash build.sh >/dev/null
  exec unshare -n env VPNCLIENT_NETNS=1 bash "$0" "$@"
fi
ip link set lo up
app=src/bin/Debug/net48
v2ray -config stubs/v2ray.json >"${TMPDIR:-/tmp}/vpnclient-v2ray.log" 2>&1 &
v2ray_pid=$!
python3 stubs/ip-echo.py 18080 &
echo_pid=$!
trap 'kill $v2ray_pid $echo_pid 2>/dev/null' EXIT
sed -i '/name="ConnectivityCheckUrl"/{n;s|<value>.*</value>|<value>http://ipcheck.vpn.test:18080/</value>|}' "$app/VPNClient.exe.config"
sleep 0.5
PATH="$PWD/stubs/windows:$PATH" xvfb-run -a mono "$app/VPNClient.exe" "$@"
