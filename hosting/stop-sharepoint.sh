#!/bin/sh
# Stops what start-sharepoint.sh started (by the pids it wrote).
RUN=${SHAREPOINT_RUN:-/tmp/meldarix-sharepoint}
[ -f "$RUN/nginx.pid" ] && kill "$(cat "$RUN/nginx.pid")"
[ -f "$RUN/fastcgi.pid" ] && kill "$(cat "$RUN/fastcgi.pid")"
[ -f "$RUN/standin.pid" ] && kill "$(cat "$RUN/standin.pid")"
rm -f "$RUN/nginx.pid" "$RUN/fastcgi.pid" "$RUN/standin.pid"
