#!/bin/bash
# Starts the tests' Dovecot (dovecot.conf beside this script) on 127.0.0.1:10143; stops an earlier instance first.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
dir=/tmp/prinerio-imap
dovecot -c "$here/dovecot.conf" stop 2>/dev/null || true
sleep 1
mkdir -p "$dir/run" "$dir/state" "$dir/home"
cp "$here/passwd" "$dir/passwd"
chmod 644 "$dir/passwd"
chown mail:mail "$dir/home"
dovecot -c "$here/dovecot.conf"
