#!/usr/bin/env bash
# Stand-in for Active Directory: a Samba AD domain controller for CORP.LOCAL on loopback,
# LDAP service only, with a few users and groups for the tests and the README's tries.
# Usage: stubs/samba-dc.sh start|stop   (root: port 389; folder: $SAMBA_DIR)
set -euo pipefail
dir=${SAMBA_DIR:-/tmp/security-samba}
conf=$dir/etc/smb.conf
admin_password='Admin-Pass1'
user_password='User-Pass1'

answers() { (exec 3<>/dev/tcp/127.0.0.1/389) 2>/dev/null; }

case "${1:-}" in
start)
    if answers; then exit 0; fi
    fresh=0
    if [ ! -f "$conf" ]; then
        mkdir -p "$dir"
        samba-tool domain provision --targetdir="$dir" --realm=CORP.LOCAL --domain=CORP --server-role=dc \
            --dns-backend=NONE --host-name=DC1 --adminpass="$admin_password" >"$dir/provision.log" 2>&1
        sed -i '/^\[global\]/a\	interfaces = lo\n\tbind interfaces only = yes\n\tserver services = ldap\n\tldap server require strong auth = no' "$conf"
        fresh=1
    fi
    # A domain member finds its controller through DNS; here the domain's name is mapped to loopback.
    grep -qw corp.local /etc/hosts || echo '127.0.0.1 corp.local' >>/etc/hosts
    samba -s "$conf" -i -M single >"$dir/samba.log" 2>&1 &
    echo $! >"$dir/samba.pid"
    for _ in $(seq 60); do answers && break; sleep 1; done
    answers || { cat "$dir/samba.log" >&2; exit 1; }
    if [ $fresh = 1 ]; then
        for u in jdoe:John:Doe asmith:Anna:Smith bjones:Bob:Jones cwhite:Carol:White dgreen:Dan:Green eblack:Eve:Black; do
            IFS=: read -r name given surname <<<"$u"
            samba-tool user create "$name" "$user_password" -s "$conf" --given-name="$given" --surname="$surname" \
                --mail-address="$name@corp.local" >/dev/null
        done
        samba-tool group add Sales -s "$conf" >/dev/null
        samba-tool group add Support -s "$conf" >/dev/null
        samba-tool group addmembers Sales jdoe,asmith -s "$conf" >/dev/null
        samba-tool group addmembers Support jdoe,bjones -s "$conf" >/dev/null
    fi
    ;;
stop)
    if [ -f "$dir/samba.pid" ]; then kill "$(cat "$dir/samba.pid")" 2>/dev/null || true; rm -f "$dir/samba.pid"; fi
    ;;
*)
    echo "usage: $0 start|stop" >&2; exit 2
    ;;
esac
