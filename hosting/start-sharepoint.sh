#!/bin/sh
# Starts the SharePoint connector site (017) under Mono: fastcgi-mono-server4 hosts the site folder as /sp, nginx
# answers HTTP on 127.0.0.1 and passes every /sp/ request to it (/sp/v3/Items/ByPath?path=..., /sp/v3/Items(id)/Children, ...).
# Also starts the SharePoint site stand-in (stubs/SharePointStandIn) over a folder on disk (top-level folders are
# document libraries; fields, check-outs and terms live in <folder>/_standin/):
#   hosting/start-sharepoint.sh [http-port=8095] [fastcgi-port=9015] [stand-in-port=8096] [site-folder]
#   (stop: hosting/stop-sharepoint.sh)
# Build first: dotnet build 017_SharePointConnector stubs/SharePointStandIn (the site's bin/ is 017_SharePointConnector/src/bin).
# Settings: sharepoint-connector.settings.json in CommonAppFolders' configs folder ("sharepoint-connector": IsEnabled,
# IsReadEnabled, IsWriteEnable, WhiteList with http://127.0.0.1:<stand-in-port>, BlackList, TempData4 = the PlatformEncryption-protected
# id key) beside the storage center's settings, as for the other parts.
set -e
HERE=$(cd "$(dirname "$0")" && pwd)
SITE=$(cd "$HERE/../017_SharePointConnector/src" && pwd)
STANDIN=$(cd "$HERE/../stubs/SharePointStandIn/bin/Debug/net10.0" && pwd)
PORT=${1:-8095}
FCGI=${2:-9015}
SPPORT=${3:-8096}
RUN=${SHAREPOINT_RUN:-/tmp/meldarix-sharepoint}
ROOT=${4:-$RUN/site}
mkdir -p "$RUN" "$ROOT"
nohup dotnet "$STANDIN/SharePointStandIn.dll" --urls "http://127.0.0.1:$SPPORT" --StandIn:Root="$ROOT" > "$RUN/standin.out" 2>&1 &
echo $! > "$RUN/standin.pid"
sed -e "s#@PORT@#$PORT#g" -e "s#@FCGI@#$FCGI#g" -e "s#@RUN@#$RUN#g" "$HERE/sharepoint.nginx.conf" > "$RUN/nginx.conf"
MONO_IOMAP=all nohup fastcgi-mono-server4 --applications=/sp:"$SITE" --socket=tcp:127.0.0.1:$FCGI \
    --loglevels=Standard --logfile="$RUN/fastcgi.log" > "$RUN/fastcgi.out" 2>&1 &
echo $! > "$RUN/fastcgi.pid"
nginx -c "$RUN/nginx.conf" -p "$RUN"
echo "SharePoint connector: http://127.0.0.1:$PORT/sp/v3/Capabilities  (stand-in: http://127.0.0.1:$SPPORT/, folder $ROOT)"
