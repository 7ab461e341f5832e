#!/bin/sh
# Starts the old WOPI site (021) under Mono: fastcgi-mono-server4 hosts the site folder as /WopiServer, nginx answers
# HTTP on 127.0.0.1 and passes every /WopiServer/ request to it (routes: /WopiServer/wopi/files/{id}?access_token=...).
#   hosting/start-wopi.sh [http-port=8091] [fastcgi-port=9011]     (stop: hosting/stop-wopi.sh)
# Build first: dotnet build 021_MeldaRixStorageWopi (the site's bin/ is 021_MeldaRixStorageWopi/src/bin).
# Settings: the site's own defaults (021_MeldaRixStorageWopi/src/default.settings.json) and the storage center's settings
# (StorageLocation, TempData1, ConfigServiceUrl, TrustedTLDs) under CommonAppFolders' configs folder, as for the other
# parts; the config service gives owaUrl/wopiUrl and the zone secret. The heartbeat calls http://localhost/WopiServer:
# start on port 80 for it.
set -e
HERE=$(cd "$(dirname "$0")" && pwd)
SITE=$(cd "$HERE/../021_MeldaRixStorageWopi/src" && pwd)
PORT=${1:-8091}
FCGI=${2:-9011}
RUN=${WOPI_RUN:-/tmp/meldarix-wopi}
mkdir -p "$RUN"
sed -e "s#@PORT@#$PORT#g" -e "s#@FCGI@#$FCGI#g" -e "s#@RUN@#$RUN#g" "$HERE/wopi.nginx.conf" > "$RUN/nginx.conf"
MONO_IOMAP=all nohup fastcgi-mono-server4 --applications=/WopiServer:"$SITE" --socket=tcp:127.0.0.1:$FCGI \
    --loglevels=Standard --logfile="$RUN/fastcgi.log" > "$RUN/fastcgi.out" 2>&1 &
echo $! > "$RUN/fastcgi.pid"
nginx -c "$RUN/nginx.conf" -p "$RUN"
echo "WOPI site: http://127.0.0.1:$PORT/WopiServer/wopi/files/{id}?access_token=..."
