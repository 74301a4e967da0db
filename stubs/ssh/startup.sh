#!/bin/sh
# Stand-in for the start script of the BrileVo server image (/startup.sh on an instance or in a
# container; stubs/ssh/prepare.sh puts it there). The app runs it in the background after writing
# /app/config/appsettings.json and /certs/brilevo.pfx, with the signing key and the template's
# variables exported. No server binary exists here: it does what the image's script does around
# the server (take the management key from BRILEVO_SSH_PUBKEY, check the configuration and the
# certificate) and records the start in /var/run/brilevo.state (the log goes to /var/log/startup.log).
set -u

echo "$(date -u '+%Y-%m-%dT%H:%M:%SZ') starting (ASPNETCORE_ENVIRONMENT=${ASPNETCORE_ENVIRONMENT:-})"

if [ -n "${BRILEVO_SSH_PUBKEY:-}" ]; then
    mkdir -p /root/.ssh && chmod 700 /root/.ssh
    touch /root/.ssh/authorized_keys
    grep -qxF "$BRILEVO_SSH_PUBKEY" /root/.ssh/authorized_keys || printf '%s\n' "$BRILEVO_SSH_PUBKEY" >> /root/.ssh/authorized_keys
    chmod 600 /root/.ssh/authorized_keys
fi

if [ ! -s /app/config/appsettings.json ]; then
    echo "missing /app/config/appsettings.json" >&2
    exit 1
fi
[ -s /certs/brilevo.pfx ] || echo "no /certs/brilevo.pfx: HTTPS endpoint unavailable"

mkdir -p /var/run
echo "started $(date -u +%s)" > /var/run/brilevo.state
echo "server started"
