#!/usr/bin/env bash
# Starts the MelriNo service in production mode against the stand-ins: the board (socat pty pair +
# stubs/Board), the CMS (stubs/Cms) and the scanning service (stubs/ScanServer, which the service
# starts itself). Ctrl+C (or SIGTERM) ends what it started.
# KIOSK_RUN_DIR names the run folder (default: run/); KIOSK_SKIP_BUILD=1 skips the build.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
run=$(mkdir -p "${KIOSK_RUN_DIR:-$root/run}" && cd "${KIOSK_RUN_DIR:-$root/run}" && pwd)
service_dir="$root/MelriNo/bin/Debug/net10.0-windows"

[ -n "${KIOSK_SKIP_BUILD:-}" ] || dotnet build "$root/Kiosk.sln" -nologo -v q
gcc -shared -fPIC -o "$run/modemlines.so" "$root/stubs/Board/modemlines.c" -ldl
mkdir -p "$run/feeder"
[ -f "$run/board-state.json" ] || echo '{"paper":[0,0,0,0],"presence":[0,0,0],"pageCounter":0,"depth":10}' > "$run/board-state.json"

pids=()
cleanup() {
    for pid in "${pids[@]}"; do
        pkill -P "$pid" 2>/dev/null || true
        kill "$pid" 2>/dev/null || true
    done
}
trap cleanup EXIT
trap 'exit 0' INT TERM

socat pty,raw,echo=0,link="$run/board-tty" pty,raw,echo=0,link="$run/service-tty" & pids+=($!)
for _ in $(seq 50); do [ -e "$run/service-tty" ] && break; sleep 0.1; done
"$root/stubs/Board/bin/Debug/net10.0/Board" "$run/board-tty" "$run/board-state.json" > "$run/board.log" & pids+=($!)
"$root/stubs/Cms/bin/Debug/net10.0/Cms" "$run/cms.log" > "$run/cms.out" 2>&1 & pids+=($!)

api_key=$(python3 -c 'import json,sys; print(json.load(open(sys.argv[1]))["MachineSettings"]["ApiKey"])' "$service_dir/appsettings.json")
echo "Service: http://127.0.0.1:5000 (Swagger UI: /swagger)  API key: $api_key  Run folder: $run"

cd "$run"
SCANNER_FEEDER="$run/feeder" \
MachineSettings__IsDevelopment=false \
MachineSettings__ComPortSettings__MicroControllerCom="$run/service-tty" \
MachineSettings__ComPortSettings__PosCom="${MachineSettings__ComPortSettings__PosCom-ECR}" \
MachineSettings__ScanServerPath="$root/stubs/ScanServer/bin/Debug/net10.0/ScanServer" \
MachineSettings__CmsSettings__ApiBaseUrl="http://127.0.0.1:5080/api/" \
MachineSettings__ApplicationPaths__WorkDirectory="$run/Kiosk" \
MachineSettings__ApplicationPaths__DocumentScanDir="$run/Kiosk/Scans" \
MachineSettings__ApplicationPaths__IdentityCardScanDir="$run/Kiosk/CI" \
MachineSettings__ApplicationPaths__SignaturesDir="$run/Kiosk/Signatures" \
MachineSettings__ApplicationPaths__TerminalFilePath="$run/Kiosk/totem.txt" \
MachineSettings__ApplicationPaths__OcrTrainingData=/usr/share/tesseract-ocr/5/tessdata \
LD_PRELOAD="$run/modemlines.so" \
    "$service_dir/MelriNo" --contentRoot "$service_dir" --urls http://127.0.0.1:5000 > "$run/service.log" 2>&1 & pids+=($!)
wait
