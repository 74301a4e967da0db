#!/usr/bin/env bash
# Prepares the SSH host that stands in for rented instances (Vast.ai: ssh_host/ssh_port of every
# instance the Vast stand-in rents out) and for private VMs (hosts the app runs `docker` on over
# SSH). Debian's openssh-server runs it; this script lays out its folder, and stubs/start.sh
# starts `/usr/sbin/sshd -f $CALDADEX_STANDIN_ROOT/sshd_config`. Run as root (sshd's
# ChrootDirectory, device nodes); needs openssh-server and busybox-static.
#
# Everything goes under CALDADEX_STANDIN_ROOT (default /var/lib/caldadex-standin; sshd refuses a
# chroot or key file below a group- or world-writable folder such as /tmp):
#   image/           what the BrileVo server image holds: busybox with its applets in /bin,
#                    /app/config/appsettings.json (stubs/ssh/appsettings.json), /startup.sh
#                    (stubs/ssh/startup.sh), /lib/startup-functions.sh (publish_snapshot), /certs,
#                    `hf` (stubs/ssh/hf), the commands busybox
#                    lacks (stubs/ssh/shims: bash, nohup, printenv, wget). Rebuilt every run;
#                    the Docker Engine stand-in (stubs/StandIn/DockerHost.cs) copies it per container.
#   chroot/          the sessions' root: the instance itself (a copy of image/, kept between runs,
#                    only the tools refreshed) and a private VM host: `docker` (stubs/ssh/docker)
#                    keeps its containers under /var/lib/docker.
#   sshd_config      from stubs/ssh/sshd_config; ssh_host_*_key its own host keys; sshd.pid;
#   authorized_keys  keys allowed to log in as root (the Vast stand-in appends to it).
# The one thing written outside it is /run/sshd, the empty privilege separation folder compiled
# into Debian's sshd.
#
# Settings: CALDADEX_STANDIN_ROOT, SSH_PORT (default 2222), HF_ENDPOINT (the Hugging Face hub `hf`
# downloads from; default CALDADEX_HF_URL, else the StandIn at STANDIN_URL / port STANDIN_PORT).
set -euo pipefail

HERE=$(cd "$(dirname "$0")" && pwd)
ROOT=${CALDADEX_STANDIN_ROOT:-/var/lib/caldadex-standin}
SSH_PORT=${SSH_PORT:-2222}
HF_ENDPOINT=${HF_ENDPOINT:-${CALDADEX_HF_URL:-${STANDIN_URL:-http://127.0.0.1:${STANDIN_PORT:-5080}}}}
BUSYBOX=/bin/busybox

if ! "$BUSYBOX" true 2>/dev/null || ldd "$BUSYBOX" >/dev/null 2>&1; then
    echo "prepare.sh: $BUSYBOX must be a static busybox (apt-get install busybox-static)" >&2
    exit 1
fi

# Lays out a root filesystem with busybox and the image's files; files the instance may have
# changed (its configuration, start script) are only written when missing.
build_rootfs() {
    local dir=$1 applet
    mkdir -p "$dir"/{bin,sbin,usr/bin,usr/sbin,usr/local/bin,etc,dev,tmp,root,var/log,var/run,app/config,certs,lib}
    chmod 755 "$dir"
    chmod 1777 "$dir/tmp"
    chmod 700 "$dir/root"

    install -m 755 "$BUSYBOX" "$dir/bin/busybox"
    for applet in $("$BUSYBOX" --list); do
        [ "$applet" = busybox ] || ln -sfn busybox "$dir/bin/$applet"
    done

    # Commands busybox lacks (stubs/ssh/shims/): /bin/bash is root's login shell on the host, so
    # sshd runs it inside the chroot; wget leaves out options busybox doesn't know.
    install -m 755 "$HERE/shims/bash" "$HERE/shims/nohup" "$HERE/shims/printenv" "$dir/bin/"
    install -m 755 "$HERE/shims/wget" "$HERE/hf" "$dir/usr/local/bin/"
    install -m 644 "$HERE/startup-functions.sh" "$dir/lib/startup-functions.sh"

    printf 'root:x:0:0:root:/root:/bin/sh\n' > "$dir/etc/passwd"
    printf 'root:x:0:\n' > "$dir/etc/group"
    printf 'instance\n' > "$dir/etc/hostname"

    rm -f "$dir"/dev/{null,zero,full,random,urandom,tty}
    mknod -m 666 "$dir/dev/null" c 1 3
    mknod -m 666 "$dir/dev/zero" c 1 5
    mknod -m 666 "$dir/dev/full" c 1 7
    mknod -m 666 "$dir/dev/random" c 1 8
    mknod -m 666 "$dir/dev/urandom" c 1 9
    mknod -m 666 "$dir/dev/tty" c 5 0

    [ -e "$dir/app/config/appsettings.json" ] || install -m 644 "$HERE/appsettings.json" "$dir/app/config/appsettings.json"
    [ -e "$dir/startup.sh" ] || install -m 755 "$HERE/startup.sh" "$dir/startup.sh"
}

mkdir -p "$ROOT"
chown root:root "$ROOT"
chmod 755 "$ROOT"

rm -rf "$ROOT/image"
build_rootfs "$ROOT/image"

CHROOT=$ROOT/chroot
[ -d "$CHROOT" ] || cp -a "$ROOT/image" "$CHROOT"
build_rootfs "$CHROOT"
chown root:root "$CHROOT"
install -m 755 "$HERE/docker" "$CHROOT/usr/local/bin/docker"
mkdir -p "$CHROOT/var/lib/docker/containers"
rm -rf "$CHROOT/var/lib/docker/image"
cp -a "$ROOT/image" "$CHROOT/var/lib/docker/image"

[ -e "$ROOT/ssh_host_ed25519_key" ] || ssh-keygen -q -t ed25519 -N '' -C caldadex-standin -f "$ROOT/ssh_host_ed25519_key"
[ -e "$ROOT/ssh_host_rsa_key" ] || ssh-keygen -q -t rsa -b 3072 -N '' -C caldadex-standin -f "$ROOT/ssh_host_rsa_key"
touch "$ROOT/authorized_keys"
chmod 600 "$ROOT/authorized_keys"

sed -e "s|@ROOT@|$ROOT|g" -e "s|@PORT@|$SSH_PORT|g" -e "s|@HF_ENDPOINT@|$HF_ENDPOINT|g" \
    "$HERE/sshd_config" > "$ROOT/sshd_config"

mkdir -p -m 755 /run/sshd
/usr/sbin/sshd -t -f "$ROOT/sshd_config"
