#!/bin/sh
# Stops what start-site.sh started (by the pids it wrote).
RUN=${QUEUEPAGE_RUN:-/tmp/meldarix-queuepage}
[ -f "$RUN/nginx.pid" ] && kill "$(cat "$RUN/nginx.pid")"
[ -f "$RUN/fastcgi.pid" ] && kill "$(cat "$RUN/fastcgi.pid")"
rm -f "$RUN/nginx.pid" "$RUN/fastcgi.pid"
