#!/bin/sh
# Starts the old network-share (CIFS) connector site (033) under Mono: fastcgi-mono-server4 hosts the site folder as /cifs,
# nginx answers HTTP on 127.0.0.1 and passes every /cifs/ request to it (API: /cifs/v3/Items(id)/Children ...,
# streamed upload: /cifs/upload-streaming-2.aspx).
#   hosting/start-networkshare.sh [http-port=8097] [fastcgi-port=9017]     (stop: hosting/stop-networkshare.sh)
# Build first: dotnet build 033_NetworkShareConnector (the site's bin/ is 033_NetworkShareConnector/src/bin).
# Settings: the storage center's settings under CommonAppFolders' configs folder (network-share connector enabled, the CICO
# service endpoint, net.tcp://127.0.0.1:PORT/... of 019). Every API call needs the caller's Windows account (IIS Windows
# authentication), which nginx/Mono don't provide: unauthenticated calls are answered 401 (see README).
set -e
HERE=$(cd "$(dirname "$0")" && pwd)
SITE=$(cd "$HERE/../033_NetworkShareConnector/src" && pwd)
PORT=${1:-8097}
FCGI=${2:-9017}
RUN=${NETWORKSHARE_RUN:-/tmp/meldarix-networkshare}
mkdir -p "$RUN"
sed -e "s#@PORT@#$PORT#g" -e "s#@FCGI@#$FCGI#g" -e "s#@RUN@#$RUN#g" "$HERE/networkshare.nginx.conf" > "$RUN/nginx.conf"
MONO_IOMAP=all nohup fastcgi-mono-server4 --applications=/cifs:"$SITE" --socket=tcp:127.0.0.1:$FCGI \
    --loglevels=Standard --logfile="$RUN/fastcgi.log" > "$RUN/fastcgi.out" 2>&1 &
echo $! > "$RUN/fastcgi.pid"
nginx -c "$RUN/nginx.conf" -p "$RUN"
echo "network-share connector: http://127.0.0.1:$PORT/cifs/v3/Items(id)"
