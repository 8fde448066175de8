#!/usr/bin/env bash
# Starts the program as Revit would, on this machine: builds, points the plug-in's settings at the
# vendor stand-in server on 127.0.0.1:5199 (not the fixed address the code names), starts that server,
# then the host example with the add-ins and the sample model. Extra arguments go to the host
# (e.g. --command MCP.chatbot). Close standard input (Ctrl+D) to shut down.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build SOLVIVO.slnx -v q -nologo
settings=/usr/share/SolnetroAI/backend_settings.json   # %ProgramData%/SolnetroAI on Linux
mkdir -p "$(dirname "$settings")"
echo '{"BaseUrl": "http://127.0.0.1:5199", "BackendUrl": "http://127.0.0.1:5199"}' > "$settings"
# the server runs until its standard input, held open by this script, closes
fifo=$(mktemp -u) && mkfifo "$fifo"
dotnet stubs/VendorServer/bin/Debug/net8.0-windows/VendorServer.dll --port 5199 < "$fifo" &
exec 3> "$fifo" && rm "$fifo"
dotnet stubs/RevitHost/bin/Debug/net8.0-windows/RevitHost.dll \
  --addins 002_WelneLia/src/Copilot_Connector_Revit/WelneLia/bin/Debug/net8.0-windows \
  --model stubs/models/sample.json "$@"
