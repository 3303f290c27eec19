#!/usr/bin/env bash
# Builds the client, its tests and the stand-ins in stubs/; with "test", runs the tests too.
#   bash build.sh        build
#   bash build.sh test   build, then run the tests under Xvfb
set -euo pipefail
cd "$(dirname "$0")"

# What a new machine lacks: Mono (with mkbundle), Xvfb for the dialogs, v2ray as the VLESS server,
# ip for the tests' network namespace.
missing=()
command -v mono >/dev/null && command -v mkbundle >/dev/null || missing+=(mono-complete)
command -v xvfb-run >/dev/null || missing+=(xvfb)
command -v v2ray >/dev/null || missing+=(v2ray)
command -v ip >/dev/null || missing+=(iproute2)
if [ ${#missing[@]} -gt 0 ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y "${missing[@]}"
fi

dotnet build VPNClient.slnx -nologo -v q
dotnet build stubs/sing-box/SingBoxStandIn.csproj -nologo -v q

# The stand-in core as a native sing-box.exe, so that its process is named sing-box.
stub=stubs/sing-box/bin/Debug/net48
mkbundle --simple -o "$stub/sing-box.exe" -L "$stub" "$stub/SingBoxStandIn.exe" \
  --machine-config /etc/mono/4.5/machine.config --config /etc/mono/config >/dev/null
for out in src/bin/Debug/net48 tests/VPNClient.Tests/bin/Debug/net48; do
  mkdir -p "$out/singbox" "$out/wireguard"
  cp "$stub/sing-box.exe" "$out/singbox/sing-box.exe"
  cp stubs/windows/wireguard.exe "$out/wireguard/wireguard.exe"
done

if [ "${1:-}" = test ]; then
  runner="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
  cd tests/VPNClient.Tests/bin/Debug/net48
  # In a network namespace of their own with only loopback: no test traffic leaves the machine.
  PATH="$OLDPWD/stubs/windows:$PATH" unshare -n sh -c 'ip link set lo up && exec "$@"' sh \
    xvfb-run -a mono "$runner" VPNClient.Tests.dll -noshadow
fi
