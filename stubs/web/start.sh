#!/usr/bin/env bash
# Stands in for SharePoint 2007's central administration web site: serves both parts' settings pages
# at /_admin/ with Mono's own ASP.NET (fastcgi-mono-server4) behind nginx on 127.0.0.1:<port>, until
# stopped. Build first; the pages read and store jobs in the folder that SHAREPOINT_STATE names.
# Usage: SHAREPOINT_STATE=/path/to/state stubs/web/start.sh <port>
set -euo pipefail
top=$(cd "$(dirname "$0")/../.." && pwd)
port=$1
: "${SHAREPOINT_STATE:?names no state folder}"
web=$(mktemp -d)
mkdir -p "$web/root/_admin" "$web/root/bin"
cp "$top"/UserProfileWatch.*/*.aspx "$web/root/_admin/"
for dll in SharePoint.StandIn WelroNix.SharePoint.Diagnostics WelroNix.SharePoint.UserProfileWatch.PhotoUpdate WelroNix.SharePoint.UserProfileWatch.ProfileSync; do
  cp "$top/bin/$dll.dll" "$web/root/bin/"
done
cat > "$web/nginx.conf" <<CONF
daemon off;
master_process off;
pid $web/nginx.pid;
error_log $web/error.log;
events {}
http {
  access_log off;
  server {
    listen 127.0.0.1:$port;
    root $web/root;
    location / {
      fastcgi_pass unix:$web/fastcgi.sock;
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
    }
  }
}
CONF
trap 'kill $(jobs -p) 2>/dev/null; rm -rf "$web"' EXIT
trap 'exit 143' TERM INT
fastcgi-mono-server4 /applications=/:"$web/root" /socket=unix:"$web/fastcgi.sock" &
nginx -c "$web/nginx.conf" &
echo "central administration at http://127.0.0.1:$port/_admin/"
wait
