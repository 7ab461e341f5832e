#!/bin/sh
# Starts the network-share connector (008) as IIS runs it on Windows: the application /cifs on port 80. nginx
# (hosting/cifs.nginx.conf) stands in for IIS and its ASP.NET Core module; the program gets the module's variables
# (ASPNETCORE_PORT, ASPNETCORE_APPL_PATH=/cifs, ASPNETCORE_TOKEN), so that ASP.NET Core's IIS integration listens on
# 127.0.0.1:<app-port>, takes /cifs as the path base and answers 400 to requests without the pairing token.
#   hosting/start-cifs.sh [app-port=5087] [http-port=80]     (stop: hosting/stop-cifs.sh)
# Build first: dotnet build 008_MeldaRixStorageCenterNetworkShar. Settings as for 008 (README). Port 80 needs root (or
# a private network namespace).
set -e
HERE=$(cd "$(dirname "$0")" && pwd)
APPDIR=$(cd "$HERE/../008_MeldaRixStorageCenterNetworkShar" && pwd)
APP=${1:-5087}
PORT=${2:-80}
RUN=${CIFS_RUN:-/tmp/meldarix-cifs}
TOKEN=$(od -An -N16 -tx1 /dev/urandom | tr -d ' \n')
mkdir -p "$RUN"
sed -e "s#@PORT@#$PORT#g" -e "s#@APP@#$APP#g" -e "s#@TOKEN@#$TOKEN#g" -e "s#@RUN@#$RUN#g" "$HERE/cifs.nginx.conf" > "$RUN/nginx.conf"
cd "$APPDIR"
ASPNETCORE_PORT=$APP ASPNETCORE_APPL_PATH=/cifs ASPNETCORE_TOKEN=$TOKEN \
    nohup dotnet bin/Debug/net10.0/MeldaRix.StorageCenter.NetworkShareConnector.dll > "$RUN/connector.out" 2>&1 &
echo $! > "$RUN/connector.pid"
nginx -c "$RUN/nginx.conf" -p "$RUN"
echo "network-share connector: http://localhost:$PORT/cifs/v3/Capabilities"
