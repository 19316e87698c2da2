#!/usr/bin/env bash
# Starts the example site: builds FreeGrid into web/bin, makes the App_Data databases from their .sql
# files when missing, and serves web/ with fastcgi-mono-server4 behind nginx on 127.0.0.1:PORT
# (bash web/run.sh [PORT], 8080 by default) in the foreground; Ctrl-C stops both.
set -e
cd "$(dirname "$0")"
PORT=${1:-8080}
FCGI_PORT=${FCGI_PORT:-9000}
SITE=$PWD
dotnet build ../src/FreeGrid.csproj -nologo -v q -o bin
for DB in main log; do
    [ -f App_Data/$DB.db ] || sqlite3 App_Data/$DB.db < App_Data/$DB.sql
done
RUN=$(mktemp -d)
cat > "$RUN/nginx.conf" <<CONF
daemon off;
pid $RUN/nginx.pid;
error_log $RUN/error.log;
events {}
http {
    access_log $RUN/access.log;
    client_body_temp_path $RUN/body;
    fastcgi_temp_path $RUN/fastcgi;
    server {
        listen 127.0.0.1:$PORT;
        root $SITE;
        location / {
            fastcgi_pass 127.0.0.1:$FCGI_PORT;
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
        }
    }
}
CONF
MONO_IOMAP=all fastcgi-mono-server4 /applications=/:$SITE/ /socket=tcp:127.0.0.1:$FCGI_PORT &
FCGI_PID=$!
nginx -c "$RUN/nginx.conf" &
NGINX_PID=$!
trap 'kill $NGINX_PID $FCGI_PID 2>/dev/null; rm -rf "$RUN"' EXIT INT TERM
echo "Serving http://127.0.0.1:$PORT/ (Ctrl-C stops)"
wait
