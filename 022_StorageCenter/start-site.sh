#!/bin/sh
# Starts the queue page site (022) under Mono the way hosting/start-proxyservice.sh starts 010: fastcgi-mono-server4
# hosts the site folder (022_StorageCenter/src) as the root application, nginx (hosting/proxyservice.nginx.conf, its
# location moved from /ProxyService/ to /) answers HTTP on 127.0.0.1 and passes every request to it.
#   022_StorageCenter/start-site.sh [http-port=8122] [fastcgi-port=9122]     (stop: 022_StorageCenter/stop-site.sh)
# Build first: dotnet build 022_StorageCenter/StorageCenter.csproj (the site's bin/ is 022_StorageCenter/src/bin).
# Settings: <configs>/storage-center.settings.json as for 011 (StorageLocation at least); <StorageLocation>/Queue must exist.
set -e
HERE=$(cd "$(dirname "$0")" && pwd)
SITE="$HERE/src"
PORT=${1:-8122}
FCGI=${2:-9122}
RUN=${QUEUEPAGE_RUN:-/tmp/meldarix-queuepage}
mkdir -p "$RUN"
sed -e "s#@PORT@#$PORT#g" -e "s#@FCGI@#$FCGI#g" -e "s#@RUN@#$RUN#g" -e "s#location /ProxyService/#location /#" \
    "$HERE/../hosting/proxyservice.nginx.conf" > "$RUN/nginx.conf"
MONO_IOMAP=all nohup fastcgi-mono-server4 --applications=/:"$SITE" --socket=tcp:127.0.0.1:$FCGI \
    --loglevels=Standard --logfile="$RUN/fastcgi.log" > "$RUN/fastcgi.out" 2>&1 &
echo $! > "$RUN/fastcgi.pid"
nginx -c "$RUN/nginx.conf" -p "$RUN"
echo "queue page: http://127.0.0.1:$PORT/rest/RestQueue.aspx?op=list&fmt=json"
