#!/usr/bin/env bash
# Builds the site and serves src/ at http://127.0.0.1:8080 (fastcgi-mono-server4 behind nginx)
# in the foreground until stopped. Run as root.
set -e
cd "$(dirname "$0")"
root="$(pwd)/src"
./setup-database.sh
dotnet build src/Feedback.csproj
mkdir -p /tmp/feedback-mail
cat > /tmp/feedback-nginx.conf <<CONF
daemon off;
pid /tmp/feedback-nginx.pid;
error_log stderr;
events {}
http {
    access_log off;
    server {
        listen 127.0.0.1:8080;
        root $root;
        location / {
            fastcgi_pass 127.0.0.1:9000;
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
        }
    }
}
CONF
export MONO_IOMAP=all
fastcgi-mono-server4 --applications=/:"$root" --socket=tcp:127.0.0.1:9000 &
trap 'kill $! 2>/dev/null' EXIT
nginx -c /tmp/feedback-nginx.conf
