#!/usr/bin/env bash
# Stand-in for the start script (webui.sh) of a Stable Diffusion web UI folder: instead of the web UI
# it starts the AI services stand-in (stubs/AIServices), which answers the web UI API on
# 127.0.0.1:7860. It takes the web UI's arguments (--api, --ckpt-dir DIR, ...) and only prints them.
# AISERVICES_EXE points at another AIServices.exe; the server's output goes to webui.log here.
here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
exe="${AISERVICES_EXE:-$here/../AIServices/bin/Release/net48/AIServices.exe}"
echo "webui.sh (stand-in): arguments: $*"

answers() { (exec 3<>/dev/tcp/127.0.0.1/7860) 2>/dev/null; }

if answers; then
    echo "webui.sh (stand-in): a web UI already answers on http://127.0.0.1:7860"
    exit 0
fi
if [ ! -f "$exe" ]; then
    echo "webui.sh (stand-in): $exe not found (build stubs/AIServices first)" >&2
    exit 1
fi
# The cloud routes go to a side port so that a cloud stand-in already on 7861 is no obstacle.
nohup mono "$exe" --cloud-port "${WEBUI_CLOUD_PORT:-17861}" > "$here/webui.log" 2>&1 &
for _ in $(seq 1 100); do
    if answers; then
        echo "webui.sh (stand-in): AI services stand-in started (process $!) on http://127.0.0.1:7860"
        exit 0
    fi
    sleep 0.1
done
echo "webui.sh (stand-in): the AI services stand-in did not start, see $here/webui.log" >&2
exit 1
