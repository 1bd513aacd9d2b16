#!/usr/bin/env bash
# Runs COMMAND... against the web-site stand-in (standin.py beside this file): starts it, trusts
# its CA in a private folder, runs COMMAND with http_proxy and XDG_CONFIG_HOME pointing there,
# then stops it. Its exit status is COMMAND's. The data folder comes from STANDIN_DATA (default:
# sites/ beside this file).
# Usage: stubs/websites/with-standin.sh COMMAND [ARGS...]
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
state=$(mktemp -d)
python3 "$here/standin.py" --state "$state" &
pid=$!
trap 'kill $pid 2>/dev/null; wait $pid 2>/dev/null; rm -rf "$state"' EXIT
for _ in $(seq 300); do [ -s "$state/port" ] && break; sleep 0.1; done
[ -s "$state/port" ] || { echo "with-standin.sh: the stand-in did not start" >&2; exit 1; }
XDG_CONFIG_HOME="$state/config" cert-sync --quiet --user "$state/ca.pem" >/dev/null
set +e
http_proxy="http://127.0.0.1:$(cat "$state/port")" XDG_CONFIG_HOME="$state/config" "$@"
exit $?
