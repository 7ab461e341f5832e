#!/usr/bin/env bash
# Starts Debian's c-icap on 127.0.0.1:${1:-1344} with the virus-scan service (clamav, with a signature for the EICAR
# test string made by clamav's own sigtool, since no signatures can be downloaded here) and the content-filtering
# service (blocks a request whose body holds the word CONFIDENTIAL, whatever its content type), for the scan workers and
# their tests. The content filter answers every body it reads with 200 (the unchanged request, or a 403 page when it
# blocks) and 204 only for what it skips: it has no 204 for a clean body (no profile action or option gives one), so it
# cannot serve 002's IcapClient, which takes 204 as allow and 200 as deny; the DLP worker (041) is pointed at
# stubs/IcapDlpStandIn instead.
# Needs: apt-get install c-icap libc-icap-mod-virus-scan libc-icap-mod-contentfiltering clamav
set -eu
port=${1:-1344}
dir=/tmp/c-icap-$port
mkdir -p "$dir" /var/lib/clamav
if [ ! -f /var/lib/clamav/eicar.hdb ]; then
  printf '%s' 'X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*' > "$dir/eicar.com"
  sigtool --md5 "$dir/eicar.com" > /var/lib/clamav/eicar.hdb
fi
cat > "$dir/c-icap.conf" <<CONF
PidFile $dir/c-icap.pid
CommandsSocket $dir/c-icap.ctl
Port 127.0.0.1:$port
StartServers 1
MaxServers 2
ThreadsPerChild 10
TmpDir /tmp
ModulesDir /usr/lib/x86_64-linux-gnu/c_icap
ServicesDir /usr/lib/x86_64-linux-gnu/c_icap
TemplateDir /usr/share/c_icap/templates/
LoadMagicFile /etc/c-icap/c-icap.magic
ServerLog $dir/server.log
AccessLog $dir/access.log
Service echo srv_echo.so
Module common clamav_mod.so
Service antivirus_module virus_scan.so
ServiceAlias avscan virus_scan?allow204=on&sizelimit=off&mode=simple
virus_scan.ScanFileTypes TEXT DATA EXECUTABLE ARCHIVE GIF JPEG MSOFFICE
virus_scan.MaxObjectSize 5M
Service srv_cfg_filter srv_content_filtering.so
srv_content_filtering.Match Secret body /CONFIDENTIAL/ score=10
acl localclients src 127.0.0.0/255.0.0.0
srv_content_filtering.Profile dlp block score{Secret>5}
srv_content_filtering.ProfileOption dlp AnyContentType on
srv_content_filtering.ProfileAccess dlp localclients
CONF
# Stops the server a previous run started on this port (its pid file is here) and waits until the port is free.
if [ -f "$dir/c-icap.pid" ]; then
  pid=$(cat "$dir/c-icap.pid")
  if kill "$pid" 2>/dev/null; then for _ in $(seq 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.2; done; fi
  rm -f "$dir/c-icap.pid"
fi
for _ in $(seq 25); do (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null || break; sleep 0.2; done
if (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null; then echo "port $port is in use by another program" >&2; exit 1; fi
c-icap -f "$dir/c-icap.conf"
for _ in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && exit 0; sleep 0.2; done
echo "c-icap did not start; see $dir/server.log" >&2; exit 1
