#!/usr/bin/env bash
# Builds the whole program and runs the tests under Mono (see README.md).
set -euo pipefail
cd "$(dirname "$0")"

dotnet build CydaNo.slnx -nologo -v:q

PKG="${NUGET_PACKAGES:-$HOME/.nuget/packages}"
OUT=tests/bin/Debug/net48
# Mono has no WPF and refuses reference assemblies; with ReferenceAssemblyAttribute renamed (same
# length) it loads these for type information only. No WPF code runs in a test.
REF="$PKG/microsoft.netframework.referenceassemblies.net48/1.0.3/build/.NETFramework/v4.8"
for dll in PresentationFramework PresentationCore WindowsBase System.Xaml; do
    python3 -c 'import sys; d=open(sys.argv[1],"rb").read(); open(sys.argv[2],"wb").write(d.replace(b"ReferenceAssemblyAttribute", b"ReferenceAssemblyAttributX"))' \
        "$REF/$dll.dll" "$OUT/$dll.dll"
done

# Mono's registry and local application data go to a temporary folder, removed afterwards.
TMP_HOME="$(mktemp -d)"
trap 'rm -rf "$TMP_HOME"' EXIT
export MONO_IOMAP=all LAUNCHER_SERVER=127.0.0.1 MONO_REGISTRY_PATH="$TMP_HOME/registry" XDG_DATA_HOME="$TMP_HOME/data" XDG_CONFIG_HOME="$TMP_HOME/config"
# The runner is copied beside the tests and runs them in its own AppDomain, so the code under test
# sees an entry assembly and its base folder is the test output.
cp "$PKG/xunit.runner.console/2.9.3/tools/net48/"* "$OUT/"
status=0
mono "$OUT/xunit.console.exe" "$OUT/Tests.dll" -noshadow -appdomains denied -parallel none "$@" | tee "$TMP_HOME/run.log" || status=$?
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$TMP_HOME/run.log" |
    while read -r total errors failed skipped; do
        echo "$((total - errors - failed - skipped)) passed, $((errors + failed)) failed, $skipped skipped"
    done
exit $status
