#!/usr/bin/env bash
# Starts the stand-ins on loopback, runs the command given with their addresses in its
# environment, then stops them:
#   - the Management Console and SMS gateway stand-in (stubs/mc_server.py) on 127.0.0.1:18080,
#     also the http_proxy through which SITSendSMS reaches its gateway;
#   - SMTP: Debian's python3-aiosmtpd on 127.0.0.1:25, keeping every message in a maildir.
# Each run gets a new registry folder (GARROVIA_REGISTRY_DIR) unless one is set.
set -u
cd "$(dirname "$0")/.."
work=$(mktemp -d)
export GARROVIA_MC_URL=http://127.0.0.1:18080 GARROVIA_MC_STORE="$work/mc" GARROVIA_MAILDIR="$work/mail"
export GARROVIA_REGISTRY_DIR="${GARROVIA_REGISTRY_DIR:-$work/registry}"
python3 stubs/mc_server.py --port 18080 --user admin --password secret --store "$GARROVIA_MC_STORE" &
mc=$!
/usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:25 -c aiosmtpd.handlers.Mailbox "$GARROVIA_MAILDIR" &
smtp=$!
trap 'kill $mc $smtp 2>/dev/null; wait 2>/dev/null' EXIT
for port in 18080 25; do
    for _ in $(seq 50); do (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.2; done
done
export http_proxy=http://127.0.0.1:18080 no_proxy=127.0.0.1,localhost
"$@"
