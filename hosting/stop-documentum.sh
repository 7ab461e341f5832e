#!/bin/sh
# Stops what start-documentum.sh started (by the pids it wrote).
RUN=${DOCUMENTUM_RUN:-/tmp/meldarix-documentum}
[ -f "$RUN/nginx.pid" ] && kill "$(cat "$RUN/nginx.pid")"
[ -f "$RUN/fastcgi.pid" ] && kill "$(cat "$RUN/fastcgi.pid")"
[ -f "$RUN/standin.pid" ] && kill "$(cat "$RUN/standin.pid")"
rm -f "$RUN/nginx.pid" "$RUN/fastcgi.pid" "$RUN/standin.pid"
