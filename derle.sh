#!/usr/bin/env bash
# Builds everything: the win32 stand-in (stubs/lib), every project of EvleBex.slnx and the
# installer's package (paket/: the three programs side by side).
#   ./derle.sh        build
#   ./derle.sh test   build, then run every test (exit code non-zero when any test fails)
set -euo pipefail
cd "$(dirname "$0")"
kok="$PWD"

mkdir -p stubs/lib
for ad in advapi32 kernel32 netapi32 wtsapi32; do
    gcc -shared -fPIC -O2 -Wall -o "stubs/lib/lib$ad.dll.so" stubs/win32/win32.c
done

dotnet build EvleBex.slnx -nologo -v q -clp:ErrorsOnly

# The installer's package: the service (its apphost named EldaTia.Servis.exe, as on Windows),
# the console and the installer in one folder.
rm -rf paket && mkdir -p paket
for cikti in src/EldaTia/Servis/bin/Debug/net10.0 src/EldaTia/Yonetim/bin/Debug/net48 src/EvleBex/Kurulum/bin/Debug/net48; do
    cp -r "$cikti"/. paket/
done
mv paket/EldaTia.Servis paket/EldaTia.Servis.exe

[ "${1:-}" = test ] || exit 0

# Tests see the stand-ins: the win32 library, the Windows commands, their own fake Windows state
# and registry folder, and an address service that is this machine.
gecici="$(mktemp -d)"
export LD_LIBRARY_PATH="$kok/stubs/lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export PATH="$kok/stubs/bin:$PATH"
export EVLEBEX_WINDOWS="$gecici/windows" MONO_REGISTRY_PATH="$gecici/kayit" EVLEBEX_DIS_ADRES="http://127.0.0.1:9/ip"
mkdir -p "$EVLEBEX_WINDOWS" "$MONO_REGISTRY_PATH"

sonuc=0
dotnet test tests/EvleBex.Tests --no-build -nologo | tee "$gecici/net.txt" || sonuc=1
MONO_IOMAP=all xvfb-run -a mono "$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/EvleBex.Tests.Mono/bin/Debug/net48/EvleBex.Tests.Mono.dll -noshadow | tee "$gecici/mono.txt" || sonuc=1
# One closing line for both runners: "Tests: N passed, N failed".
awk '/^(Passed|Failed)! / { gsub(/,/, ""); for (i = 1; i < NF; i++) { if ($i == "Passed:") g += $(i+1); if ($i == "Failed:") k += $(i+1) } }
     /Total: [0-9]+, Errors:/ { gsub(/,/, ""); for (i = 1; i < NF; i++) { if ($i == "Total:") t = $(i+1); if ($i == "Errors:" || $i == "Failed:") h += $(i+1) } g += t - h; k += h; h = 0 }
     END { printf "Tests: %d passed, %d failed\n", g, k }' "$gecici"/*.txt || true
exit $sonuc
