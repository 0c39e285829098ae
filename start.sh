#!/usr/bin/env bash
# Starts the site on 127.0.0.1 (port as the argument, 8080 by default): part 001 at /, part 002
# at /002/, with the SQL Server stand-in. Build first; Ctrl-C stops all it started.
set -e
cd "$(dirname "$0")"
port=${1:-8080}
tmp=$(mktemp -d)
trap 'kill $(jobs -p) 2>/dev/null; rm -rf "$tmp"' EXIT
sqlport=$(grep -o '127.0.0.1,[0-9]*' 001_DistributedCache/src/Web.config | cut -d, -f2)
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll "$sqlport" QuestionAnswer.sql &
fastcgi-mono-server4 --socket=unix:"$tmp/fcgi" \
  --applications="/:$PWD/001_DistributedCache/src,/002:$PWD/002_DistributedCache/src" &
cat > "$tmp/nginx.conf" <<CONF
daemon off;
user $(id -un);
pid $tmp/nginx.pid;
error_log stderr;
events {}
http {
  access_log off;
  server {
    listen 127.0.0.1:$port;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_pass unix:$tmp/fcgi;
    }
  }
}
CONF
nginx -c "$tmp/nginx.conf" -p "$tmp" &
wait $!
