#!/bin/bash
# Builds the shop and starts it on 127.0.0.1: the SQL Server stand-in (stubs/SqlServer),
# Debian's fastcgi-mono-server4 and nginx in front of it. `./start.sh stop` stops them;
# `./start.sh test` starts them, runs the tests against them and stops them again.
# Ports: SHOP_PORT (site, 8080), FCGI_PORT (9000), SQL_PORT (14330), SERVICE_PORT (8125, the HTTP
# service stand-in), SMTP_PORT (2525, Debian's aiosmtpd). The site runs from a copy of web/ in
# RUN_DIR (/tmp/inshop-run), its settings pointed at these ports.
set -e
cd "$(dirname "$0")"
ROOT=$(pwd)
SHOP_PORT=${SHOP_PORT:-8080}; FCGI_PORT=${FCGI_PORT:-9000}; SQL_PORT=${SQL_PORT:-14330}
SERVICE_PORT=${SERVICE_PORT:-8125}; SMTP_PORT=${SMTP_PORT:-2525}
RUN=${RUN_DIR:-/tmp/inshop-run}
mkdir -p "$RUN"

stop() {
   [ -f "$RUN/nginx.pid" ] && nginx -c "$RUN/nginx.conf" -s stop 2>/dev/null || true
   for p in fcgi sql service smtp; do [ -f "$RUN/$p.pid" ] && kill "$(cat "$RUN/$p.pid")" 2>/dev/null || true; rm -f "$RUN/$p.pid"; done
}
wait_port() {
   for i in $(seq 1 ${3:-120}); do (echo > /dev/tcp/127.0.0.1/$1) 2>/dev/null && return 0; sleep 0.5; done
   echo "$2 did not start on port $1" >&2; return 1
}
if [ "$1" = "stop" ]; then stop; exit 0; fi
stop

exec 9> /tmp/inshop-build.lock
flock 9   # one build at a time in this checkout
dotnet build src/ShopManager.csproj -c Release -nologo -v q
# a fresh copy of web/, but the site's Logs/ (counters, logs) and App_Data/ stay across starts;
# the tests start from a clean copy
if [ "$1" = "test" ]; then rm -rf "$RUN/web"; fi
mkdir -p "$RUN/web" && find "$RUN/web" -mindepth 1 -maxdepth 1 ! -name Logs ! -name App_Data -exec rm -rf {} +
tar -C web -cf - . | tar -C "$RUN/web" --skip-old-files -xf - && mkdir -p "$RUN/web/bin" "$RUN/web/Logs"
cp src/bin/Release/net48/*.dll "$RUN/web/bin/"
if [ -d TestovaciTagy ]; then
   dotnet build TestovaciTagy -c Release -nologo -v q && cp TestovaciTagy/bin/Release/net48/TestovaciTagy.dll "$RUN/web/bin/"
fi
sed -i "s/127.0.0.1,14330;/127.0.0.1,$SQL_PORT;/" "$RUN/web/bin/config/config.xml"
sed -i "s/127.0.0.1:8125\//127.0.0.1:$SERVICE_PORT\//g; s/port=\"2525\"/port=\"$SMTP_PORT\"/" "$RUN/web/web.config"

if [ -d stubs/SqlServer ]; then
   dotnet build stubs/SqlServer -c Release -nologo -v q
   rm -rf "$RUN/db" && cp -r db "$RUN/db" && sed -i "s/127.0.0.1:8125\//127.0.0.1:$SERVICE_PORT\//g" "$RUN"/db/*.sql
   dotnet stubs/SqlServer/bin/Release/net10.0/SqlServer.dll --port "$SQL_PORT" --db "$RUN/db" > "$RUN/sql.log" 2>&1 &
   echo $! > "$RUN/sql.pid"
fi
flock -u 9
if [ -d stubs/SqlServer ]; then
   wait_port "$SQL_PORT" "SQL Server stand-in"
fi

python3 stubs/ServiceStub/service_stub.py --port "$SERVICE_PORT" > "$RUN/service.log" 2>&1 &
echo $! > "$RUN/service.pid"
/usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:$SMTP_PORT -c aiosmtpd.handlers.Debugging > "$RUN/smtp.log" 2>&1 &
echo $! > "$RUN/smtp.pid"
wait_port "$SERVICE_PORT" "service stand-in"
wait_port "$SMTP_PORT" "SMTP server"

export MONO_IOMAP=all
fastcgi-mono-server4 /applications=/:"$RUN/web" /socket=tcp:127.0.0.1:$FCGI_PORT > "$RUN/fcgi.log" 2>&1 &
echo $! > "$RUN/fcgi.pid"
wait_port "$FCGI_PORT" "fastcgi-mono-server4"

mkdir -p "$RUN/nginx-tmp"
cat > "$RUN/nginx.conf" <<NGINX
worker_processes 1;
pid $RUN/nginx.pid;
error_log $RUN/nginx-error.log;
events { worker_connections 256; }
http {
   access_log off;
   client_body_temp_path $RUN/nginx-tmp;
   fastcgi_temp_path $RUN/nginx-tmp;
   proxy_temp_path $RUN/nginx-tmp;
   server {
      listen 127.0.0.1:$SHOP_PORT;
      root $RUN/web;
      # the feed URLs the XML-feed settings report (XMLFeedsSettingStorageProvider)
      location /inshop/robots/ { alias $RUN/web/robots/; }
      location / {
         index Default.aspx;
         fastcgi_index Default.aspx;
         fastcgi_pass 127.0.0.1:$FCGI_PORT;
         include /etc/nginx/fastcgi_params;
         fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
         fastcgi_param PATH_INFO "";
      }
   }
}
NGINX
nginx -c "$RUN/nginx.conf"
wait_port "$SHOP_PORT" "nginx"
echo "The shop runs at http://127.0.0.1:$SHOP_PORT/  (logs in $RUN, stop with ./start.sh stop)"
if [ "$1" = "test" ]; then
   set +e
   export SHOP_PORT FCGI_PORT SQL_PORT SERVICE_PORT SMTP_PORT RUN_DIR=$RUN
   SHOP_URL="http://127.0.0.1:$SHOP_PORT/" dotnet test tests/ShopManager.Tests
   rc=$?
   stop
   exit $rc
fi
