#!/usr/bin/env bash
# Installs what is missing, sets up the database, builds, and serves the page on
# http://127.0.0.1:8080/Default.aspx (run as root; running it again restarts the servers).
set -e
cd "$(dirname "$0")"
if ! dpkg -s mono-devel mono-fastcgi-server4 nginx-light mariadb-server >/dev/null 2>&1; then
    apt-get update -q
    DEBIAN_FRONTEND=noninteractive apt-get install -y -q mono-devel mono-fastcgi-server4 nginx-light mariadb-server
fi
service mariadb start
mysql -e "CREATE DATABASE IF NOT EXISTS eLogger_Demo; CREATE USER IF NOT EXISTS sa@localhost IDENTIFIED BY 'YOUR_PASSWORD'; GRANT ALL ON eLogger_Demo.* TO sa@localhost"
mysql eLogger_Demo -e "SELECT 1 FROM Table_1" >/dev/null 2>&1 || mysql eLogger_Demo < src/App_Data/Table_1.sql
dotnet build src
dotnet build stubs/SqlExpress
pkill -f 'SqlExpress.dll|fastcgi-mono-server4' && sleep 2 || true
nohup dotnet stubs/SqlExpress/bin/Debug/net10.0/SqlExpress.dll > /tmp/sqlexpress.log 2>&1 &
nohup fastcgi-mono-server4 /applications=/:"$PWD/src" /socket=tcp:127.0.0.1:9000 > /tmp/fastcgi.log 2>&1 &
nginx -c "$PWD/nginx.conf" -s reload 2>/dev/null || nginx -c "$PWD/nginx.conf"
timeout 120 bash -c 'until curl -sf -o /dev/null http://127.0.0.1:8080/Default.aspx; do sleep 1; done'
