#!/usr/bin/env bash
# Runs the built setup and uninstaller under Mono with Xvfb. Build first: dotnet build RigCheckPro.slnx
# Under Mono the Windows folders (ProgramFiles, Windows, CommonPrograms, CommonDesktopDirectory) are
# empty, so the setup's paths resolve under the working folder, and MONO_REGISTRY_PATH holds HKLM.
set -u
here=$(cd "$(dirname "$0")" && pwd)
bin=${SETUP_BIN:-$here/../RigCheckSetup/bin/Debug/net48}
setup=$bin/RigCheckSetup.exe
uninstaller=$here/../RigCheckUninstall/bin/Debug/net48/RigCheckPro-Uninstall.exe
passed=0 failed=0
root=$(mktemp -d); trap 'rm -rf "$root"' EXIT
check() { if eval "$2"; then passed=$((passed + 1)); echo "ok: $1"; else failed=$((failed + 1)); echo "FAIL: $1"; fi; }
fresh() { work=$(mktemp -d -p "$root"); mkdir -p "$work/Temp" "$work/registry"; export MONO_REGISTRY_PATH=$work/registry; cd "$work"; }
key=registry/LocalMachine/software/microsoft/windows/currentversion/uninstall/zalbefenstudios.rigcheckpro

# The silent setup refuses on Linux's kernel version, logs why and touches nothing.
fresh
xvfb-run -a mono "$setup" --silent; code=$?
check "silent setup returns 2" '[ "$code" = 2 ]'
check "silent setup logs the refusal" 'grep -q "Not installed: RigCheck Pro requires Windows 10 (version 1903 or later) or Windows 11." Temp/RigCheckPro-Setup.log'
check "silent setup installs nothing" '[ "$(find . -mindepth 1 | sort | tr "\n" " ")" = "./Temp ./Temp/RigCheckPro-Setup.log ./registry " ]'

# The embedded resources are exactly the five payload files.
names=$(monodis --manifest "$setup" | grep -o "'[^']*'" | tr -d "'" | sort | tr '\n' ' ')
check "resources are the payload" '[ "$names" = "payload.LICENCE.md payload.PRIVACY.md payload.RigCheckPro-Uninstall.exe payload.RigCheckPro.exe payload.THIRD-PARTY-NOTICES.txt " ]'

# The silent uninstaller, run from the install folder, removes an install laid out as Install leaves it.
install_layout() {
  fresh
  mkdir -p "Zalbefen Studios/RigCheck Pro" "$key"
  cp "$uninstaller" "Zalbefen Studios/RigCheck Pro/"
  for f in RigCheckPro.exe PRIVACY.md LICENCE.md THIRD-PARTY-NOTICES.txt; do echo x > "Zalbefen Studios/RigCheck Pro/$f"; done
  touch "Zalbefen Studios/RigCheck Pro.lnk" "Zalbefen Studios/Uninstall RigCheck Pro.lnk" "RigCheck Pro.lnk"
  echo '<values><value name="DisplayName" type="string">RigCheck Pro</value></values>' > "$key/values.xml"
}
install_layout
xvfb-run -a mono "Zalbefen Studios/RigCheck Pro/RigCheckPro-Uninstall.exe" --silent; code=$?
check "silent uninstall returns 0" '[ "$code" = 0 ]'
check "uninstall removes files, shortcuts, folders" '[ ! -e "Zalbefen Studios" ] && [ ! -e "RigCheck Pro.lnk" ]'
check "uninstall removes the Installed Apps key" '[ ! -e "$key" ]'

# Another Zalbefen Studios shortcut keeps the shared Start-menu folder.
install_layout
touch "Zalbefen Studios/Other App.lnk"
xvfb-run -a mono "Zalbefen Studios/RigCheck Pro/RigCheckPro-Uninstall.exe" /S
check "uninstall keeps a shared Start-menu folder" '[ "$(ls "Zalbefen Studios")" = "Other App.lnk" ]'

echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
