#!/usr/bin/env bash
# Builds the demo and serves http://127.0.0.1:8080/Default.aspx: Mono's fastcgi-mono-server4 on
# 127.0.0.1:9000 behind nginx. Their ids go to fastcgi.pid and nginx.pid in this folder, which is
# also where the page writes the file named D:\data.ocsv.
set -e
cd "$(dirname "$0")"
dotnet build CompressorDemo.csproj
fastcgi-mono-server4 --applications=/:. --socket=tcp:127.0.0.1:9000 > fastcgi.log 2>&1 &
echo $! > fastcgi.pid
nginx -p "$PWD" -c nginx.conf
