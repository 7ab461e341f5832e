#!/bin/sh
# Stops what start-networkshare.sh started (by the pids it wrote).
RUN=${NETWORKSHARE_RUN:-/tmp/meldarix-networkshare}
[ -f "$RUN/nginx.pid" ] && kill "$(cat "$RUN/nginx.pid")"
[ -f "$RUN/fastcgi.pid" ] && kill "$(cat "$RUN/fastcgi.pid")"
rm -f "$RUN/nginx.pid" "$RUN/fastcgi.pid"
