#!/bin/sh
# Stops what start-wopi.sh started (by the pids it wrote).
RUN=${WOPI_RUN:-/tmp/meldarix-wopi}
[ -f "$RUN/nginx.pid" ] && kill "$(cat "$RUN/nginx.pid")"
[ -f "$RUN/fastcgi.pid" ] && kill "$(cat "$RUN/fastcgi.pid")"
rm -f "$RUN/nginx.pid" "$RUN/fastcgi.pid"
