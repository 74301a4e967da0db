#!/usr/bin/env bash
# Starts CaldaDex from a checkout: the stand-ins it needs (as they are added), the settings that
# point the app at them, then the app itself. Needs a display; without one run it under
# `xvfb-run -a bash stubs/start.sh` (Debian's xvfb).
set -euo pipefail
cd "$(dirname "$0")/.."

STANDIN_URL=${STANDIN_URL:-http://127.0.0.1:${STANDIN_PORT:-5080}}

# The Concierge's language model: the StandIn's chat completions endpoint (stubs/StandIn/ChatHost.cs).
export CALDADEX_LLM_URL="$STANDIN_URL/v1/passthrough"

# Hugging Face Hub, Civitai and the template catalogue (HuggingFaceHost.cs, CivitaiHost.cs, TemplatesHost.cs).
export CALDADEX_HF_URL="$STANDIN_URL"
export CALDADEX_CIVITAI_URL="$STANDIN_URL"
export CALDADEX_TEMPLATES_URL="$STANDIN_URL/servers/templates.json"

exec dotnet run --project 001_CaldaDex/src "$@"
