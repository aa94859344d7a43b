#!/usr/bin/env bash
# Starts the stand-ins from fresh seed data and the agent from working/, after the build
# (dotnet build SQLDBManager.sln). Ctrl-C stops the agent and the stand-ins.
# SQL Server instances: localhost,14331 (with the monitoring database) and localhost\INST1,14332;
# their data in stubs/data/. Monitoring server: localhost:18080, writing stubs/data/received.jsonl.
set -eu
cd "$(dirname "$0")/.."
root=$(pwd)
S=stubs/SqlServer
rm -rf stubs/data && mkdir -p stubs/data
trap 'kill $(jobs -p) 2>/dev/null' EXIT
mono $S/bin/Debug/net48/SqlServer.exe 14331 stubs/data/instance1 $S/sys.sql $S/amdb.sql &
mono $S/bin/Debug/net48/SqlServer.exe 14332 stubs/data/instance2 $S/sys.sql &
mono stubs/AppManager/bin/Debug/net48/AppManager.exe 18080 stubs/data/received.jsonl &
cat > working/conf/audits/Configuration.json <<JSON
{"MSSQLServerInstallationLocation": "$root/stubs/XEvent/bin/Linq", "MSSQLXECoreLocation": "$root/stubs/XEvent/bin/Core"}
JSON
sleep 2
cd working && MONO_IOMAP=all mono ../src/bin/Debug/net48/SQLDBManager.exe
