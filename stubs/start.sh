#!/bin/sh
# Starts the launcher against the stand-ins: builds, lays out a Drive folder for drive.py, writes the settings
# and runs BrineLin.exe with mono. Its data and desktop copy go to a temp folder, which it prints.
set -e
cd "$(dirname "$0")/.."
dotnet build -v q -nologo src >/dev/null && dotnet build -v q -nologo stubs/tool >/dev/null
home=$(mktemp -d) && drive=$home/drive/root && tool=stubs/tool/bin/Debug/net48/tool.exe
mkdir -p "$drive/old" "$drive/toola" "$drive/legacy" "$home/data/BrineLin"
cp $tool "$drive/old/20260601.apk" && cp $tool "$drive/old/20260717.apk" && touch -d 2026-06-01 "$drive/old/20260601.apk"
cp $tool "$drive/toola/Tool A.apk" && cp $tool "$drive/legacy/TOOL CŨ"
python3 stubs/drive.py "$home/drive" > "$home/port" & server=$!
trap 'kill $server' EXIT
sleep 1
cat > "$home/data/BrineLin/settings.json" <<JSON
{"Api":"http://127.0.0.1:$(cat "$home/port")","DriveFolder":"root","OldFolder":"root/old","ToolAFolder":"root/toola","LegacyToolFolder":"root/legacy"}
JSON
echo "data and desktop: $home"
export XDG_DATA_HOME="$home/data" XDG_DESKTOP_DIR="$home/Desktop"
if [ -n "$DISPLAY" ]; then mono src/bin/Debug/net48/BrineLin.exe; else timeout 30 xvfb-run -a mono src/bin/Debug/net48/BrineLin.exe || true; fi
cat "$home/data/BrineLin/opened.txt"
