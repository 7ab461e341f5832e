#!/bin/sh
# Starts the Documentum connector site (020) under Mono: fastcgi-mono-server4 hosts the site folder as /documentum,
# nginx answers HTTP on 127.0.0.1 and passes every /documentum/ request to it (/documentum/v3/Items(id)/Children, ...).
# Also starts the Documentum repository stand-in (stubs/DocumentumStandIn) over a folder on disk:
#   hosting/start-documentum.sh [http-port=8092] [fastcgi-port=9012] [stand-in-port=8093] [repository-folder]
#   (stop: hosting/stop-documentum.sh)
# Build first: dotnet build 020_DocumentumConnector stubs/DocumentumStandIn (the site's bin/ is 020_DocumentumConnector/src/bin).
# The repository folder holds <repository>/<cabinet>/<folders and files>; item ids name objects by their REST URL,
# e.g. the repositories list of the stand-in is Items(<base64 of http://127.0.0.1:8093>).
# Settings: the storage center's settings (ConfigServiceUrl, TempData1, ...) under CommonAppFolders' configs folder as for
# the other parts; the config service's DocumentumEnabled must be "true".
set -e
HERE=$(cd "$(dirname "$0")" && pwd)
SITE=$(cd "$HERE/../020_DocumentumConnector/src" && pwd)
STANDIN=$(cd "$HERE/../stubs/DocumentumStandIn/bin/Debug/net10.0" && pwd)
PORT=${1:-8092}
FCGI=${2:-9012}
DMPORT=${3:-8093}
RUN=${DOCUMENTUM_RUN:-/tmp/meldarix-documentum}
REPO=${4:-$RUN/repository}
mkdir -p "$RUN" "$REPO"
nohup dotnet "$STANDIN/DocumentumStandIn.dll" --root "$REPO" --urls "http://127.0.0.1:$DMPORT" > "$RUN/standin.out" 2>&1 &
echo $! > "$RUN/standin.pid"
sed -e "s#@PORT@#$PORT#g" -e "s#@FCGI@#$FCGI#g" -e "s#@RUN@#$RUN#g" "$HERE/documentum.nginx.conf" > "$RUN/nginx.conf"
MONO_IOMAP=all nohup fastcgi-mono-server4 --applications=/documentum:"$SITE" --socket=tcp:127.0.0.1:$FCGI \
    --loglevels=Standard --logfile="$RUN/fastcgi.log" > "$RUN/fastcgi.out" 2>&1 &
echo $! > "$RUN/fastcgi.pid"
nginx -c "$RUN/nginx.conf" -p "$RUN"
echo "Documentum connector: http://127.0.0.1:$PORT/documentum/v3/Items(id)  (stand-in: http://127.0.0.1:$DMPORT/dctm-rest/services, folder $REPO)"
