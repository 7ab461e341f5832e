#!/bin/sh
# Stops what start-proxyservice.sh started (by the pids it wrote).
RUN=${PROXYSERVICE_RUN:-/tmp/meldarix-proxyservice}
[ -f "$RUN/nginx.pid" ] && kill "$(cat "$RUN/nginx.pid")"
[ -f "$RUN/fastcgi.pid" ] && kill "$(cat "$RUN/fastcgi.pid")"
rm -f "$RUN/nginx.pid" "$RUN/fastcgi.pid"
