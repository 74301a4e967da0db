#!/usr/bin/env bash
# Starts CaldaDex from a checkout: the stand-ins it needs (as they are added), the settings that
# point the app at them, then the app itself. Needs a display; without one run it under
# `xvfb-run -a bash stubs/start.sh` (Debian's xvfb).
set -euo pipefail
cd "$(dirname "$0")/.."

# The Concierge's language model: the StandIn's chat completions endpoint (stubs/StandIn/ChatHost.cs).
STANDIN_URL=http://127.0.0.1:${STANDIN_PORT:-5080}
export CALDADEX_LLM_URL="$STANDIN_URL/v1/passthrough"

# The marketplace catalogue and the control plane: the StandIn's MarketplaceHost (its service servers
# are ServiceServerHost's, under /servers/) and ControlPlaneHost.
STANDIN_URL=http://127.0.0.1:${STANDIN_PORT:-5080}
export CALDADEX_MARKETPLACE_URL="$STANDIN_URL/marketplace/catalogue.json"
export CALDADEX_CONTROL_PLANE_URL="$STANDIN_URL/controlplane"

exec dotnet run --project 001_CaldaDex/src "$@"
