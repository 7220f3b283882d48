#!/usr/bin/env bash
# Runs the example host with the command given. Starts the SQL Server stand-in on port 14330 when it
# is not running, creating the sample database (Database.sql) when it is missing.
set -euo pipefail
cd "$(dirname "$0")"
port=14330
if ! (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null; then
  out=$(dotnet build ../stubs/SqlServer -nologo -v q) || { echo "$out"; exit 1; }
  mkdir -p data
  nohup dotnet ../stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll --port $port --data data \
    --login sa:Sa_secret1 --login alwar:alwar --create Exempel:Database.sql > data/server.log 2>&1 &
  for _ in $(seq 50); do
    (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && break
    sleep 0.2
  done
fi
out=$(dotnet build Example.csproj -nologo -v q) || { echo "$out"; exit 1; }
xvfb-run -a mono bin/Debug/net48/Example.exe settings.xml "$@"
