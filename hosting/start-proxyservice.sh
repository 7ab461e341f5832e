#!/bin/sh
# Starts the API proxy site (010) under Mono: fastcgi-mono-server4 hosts the site folder as /ProxyService, nginx
# answers HTTP on 127.0.0.1 and passes every /ProxyService/ request to it.
#   hosting/start-proxyservice.sh [http-port=8090] [fastcgi-port=9010]     (stop: hosting/stop-proxyservice.sh)
# Build first: dotnet build 010_StorageCenterApiProxyServer (the site's bin/ is 010_StorageCenterApiProxyServer/src/bin).
set -e
HERE=$(cd "$(dirname "$0")" && pwd)
SITE=$(cd "$HERE/../010_StorageCenterApiProxyServer/src" && pwd)
PORT=${1:-8090}
FCGI=${2:-9010}
RUN=${PROXYSERVICE_RUN:-/tmp/meldarix-proxyservice}
mkdir -p "$RUN"
sed -e "s#@PORT@#$PORT#g" -e "s#@FCGI@#$FCGI#g" -e "s#@RUN@#$RUN#g" "$HERE/proxyservice.nginx.conf" > "$RUN/nginx.conf"
MONO_IOMAP=all nohup fastcgi-mono-server4 --applications=/ProxyService:"$SITE" --socket=tcp:127.0.0.1:$FCGI \
    --loglevels=Standard --logfile="$RUN/fastcgi.log" > "$RUN/fastcgi.out" 2>&1 &
echo $! > "$RUN/fastcgi.pid"
nginx -c "$RUN/nginx.conf" -p "$RUN"
echo "proxy service: http://127.0.0.1:$PORT/ProxyService/v3/Capabilities"
