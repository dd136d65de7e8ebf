#!/usr/bin/env bash
# Builds and runs every test. Starts the servers the tests use on 127.0.0.1 (FTP: pyftpdlib, WebDAV: rclone,
# stubs/dropbox_stub.py, stubs/console_stub.py) and stops them at the end. Configuration lives in a temporary folder.
set -euo pipefail
cd "$(dirname "$0")/.."
root=$PWD
work=$(mktemp -d)
trap 'kill $(jobs -p) 2>/dev/null || true; rm -rf "$work"' EXIT
export XDG_DATA_HOME="$work/data" PATH="$root/stubs:$PATH" VL_SERVERS="$work/srv"
export VL_FTP_PORT=22121 VL_DAV_PORT=28081 VL_DBX_PORT=28083 VL_CONSOLE_PORT=28084
mkdir -p "$work/data" "$work/srv/ftp" "$work/srv/dav"
/usr/bin/python3 -m pyftpdlib -i 127.0.0.1 -p $VL_FTP_PORT -w -d "$work/srv/ftp" -u vl -P vlpass >"$work/ftp.log" 2>&1 &
rclone serve webdav "$work/srv/dav" --addr 127.0.0.1:$VL_DAV_PORT --user vl --pass vlpass >"$work/dav.log" 2>&1 &
python3 stubs/dropbox_stub.py --port $VL_DBX_PORT --dir "$work/srv/dropbox" --app vlkey:vlsecret >"$work/dbx.log" 2>&1 &
python3 stubs/console_stub.py --port $VL_CONSOLE_PORT --keys vl-device --out "$work/srv/reports.log" >"$work/console.log" 2>&1 &
dotnet build tests -c Release -nologo -v q
for p in $VL_FTP_PORT $VL_DAV_PORT $VL_DBX_PORT $VL_CONSOLE_PORT; do
  for i in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/$p) 2>/dev/null && break; sleep 0.2; done
done
runner="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
xvfb-run -a mono "$runner" tests/bin/Release/net48/DBBackupManager.Tests.dll -parallel none -noappdomain
