#!/bin/sh
# Stops what start-cifs.sh started (by the pids it wrote).
RUN=${CIFS_RUN:-/tmp/meldarix-cifs}
[ -f "$RUN/nginx.pid" ] && kill "$(cat "$RUN/nginx.pid")"
[ -f "$RUN/connector.pid" ] && kill "$(cat "$RUN/connector.pid")"
rm -f "$RUN/nginx.pid" "$RUN/connector.pid"
