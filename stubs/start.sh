#!/usr/bin/env bash
# Starts CaldaDex from a checkout: the stand-ins it needs (as they are added), the settings that
# point the app at them, then the app itself. Needs a display; without one run it under
# `xvfb-run -a bash stubs/start.sh` (Debian's xvfb).
set -euo pipefail
cd "$(dirname "$0")/.."

STANDIN_URL=${STANDIN_URL:-http://127.0.0.1:${STANDIN_PORT:-5080}}

# --- SSH host (stubs/ssh/): rented instances and private VMs. Debian's sshd on 127.0.0.1:$SSH_PORT, root by
# key, chrooted into $CALDADEX_STANDIN_ROOT/chroot (needs root, openssh-server, busybox-static). It keeps
# running after the app ends; a later start reloads it. Exported before the StandIn starts: its Vast part
# reports SSH_PORT and appends attached keys to $CALDADEX_STANDIN_ROOT/authorized_keys, its Docker part keeps
# containers under $CALDADEX_STANDIN_ROOT/docker. ---
export CALDADEX_STANDIN_ROOT=${CALDADEX_STANDIN_ROOT:-/var/lib/caldadex-standin}
# 22022: the app looks for a worker's SSH port among its mapped ports from 20000 up.
export SSH_PORT=${SSH_PORT:-22022}
if [ "$(id -u)" -eq 0 ]; then
    dpkg -s openssh-server busybox-static >/dev/null 2>&1 || {
        apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq openssh-server busybox-static; }
    HF_ENDPOINT="$STANDIN_URL" bash stubs/ssh/prepare.sh
    SSHD_PID=$(cat "$CALDADEX_STANDIN_ROOT/sshd.pid" 2>/dev/null || true)
    if [ -n "$SSHD_PID" ] && kill -0 "$SSHD_PID" 2>/dev/null; then
        kill -HUP "$SSHD_PID"
    else
        /usr/sbin/sshd -f "$CALDADEX_STANDIN_ROOT/sshd_config" -E "$CALDADEX_STANDIN_ROOT/sshd.log"
    fi
else
    echo "stubs/ssh: sshd's chroot needs root; the SSH host stand-in is not started" >&2
fi

# Vast.ai (VastHost.cs): enter VastHost.KnownKey as the Vast.ai API key in the app's provider settings.
export CALDADEX_VAST_URL="$STANDIN_URL"
# Docker Engine (DockerHost.cs): in the app's Docker settings choose Remote, host 127.0.0.1, port the
# StandIn's (STANDIN_PORT, 5080). The `docker cp` that DockerFileService runs reads DOCKER_HOST.
export DOCKER_HOST="tcp://${STANDIN_URL#http://}"

# --- StandIn (stubs/StandIn): one program for the outside hosts, on 127.0.0.1; stopped on exit ---
STANDIN_LOG="${TMPDIR:-/tmp}/caldadex-standin.log"
dotnet run --project stubs/StandIn -- --urls "$STANDIN_URL" >"$STANDIN_LOG" 2>&1 &
STANDIN_PID=$!
trap 'kill "$STANDIN_PID" 2>/dev/null || true' EXIT
for _ in $(seq 240); do
    curl -s -o /dev/null "$STANDIN_URL/" && break
    kill -0 "$STANDIN_PID" 2>/dev/null || { echo "StandIn did not start, see $STANDIN_LOG" >&2; exit 1; }
    sleep 0.5
done
curl -s -o /dev/null "$STANDIN_URL/" || { echo "StandIn did not answer on $STANDIN_URL, see $STANDIN_LOG" >&2; exit 1; }

# The Concierge's language model: the StandIn's chat completions endpoint (stubs/StandIn/ChatHost.cs).
export CALDADEX_LLM_URL="$STANDIN_URL/v1/passthrough"

# Hugging Face Hub, Civitai and the template catalogue (HuggingFaceHost.cs, CivitaiHost.cs, TemplatesHost.cs).
export CALDADEX_HF_URL="$STANDIN_URL"
export CALDADEX_CIVITAI_URL="$STANDIN_URL"
export CALDADEX_TEMPLATES_URL="$STANDIN_URL/servers/templates.json"

# --- Stellar RPC + Friendbot (StellarHost.cs); the network the app starts on is Testnet (its default) ---
export CALDADEX_STELLAR_RPC_URL="$STANDIN_URL/stellar/rpc"
export CALDADEX_FRIENDBOT_URL="$STANDIN_URL/friendbot/"

# The marketplace catalogue and the control plane: the StandIn's MarketplaceHost (its service servers
# are ServiceServerHost's, under /services/) and ControlPlaneHost.
export CALDADEX_MARKETPLACE_URL="$STANDIN_URL/marketplace/catalogue.json"
export CALDADEX_CONTROL_PLANE_URL="$STANDIN_URL/controlplane"

# Not exec: the EXIT trap stops the StandIn when the app ends.
dotnet run --project 001_CaldaDex/src "$@"
