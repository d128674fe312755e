#!/bin/sh
# Builds the handler and serves src/ with Mono's ASP.NET: fastcgi-mono-server4 behind nginx, both on loopback.
# Settings: PORT (nginx, default 8080), FASTCGI_PORT (default 9000), APPLICATIONS (default /:<project>/src).
set -e
root=$(cd "$(dirname "$0")" && pwd)
PORT=${PORT:-8080}
FASTCGI_PORT=${FASTCGI_PORT:-9000}
dotnet build "$root/src" -nologo -v q
mkdir -p "$root/run"
sed -e "s/:8080;/:$PORT;/" -e "s/:9000;/:$FASTCGI_PORT;/" -e "s|run/nginx.pid|run/nginx-$PORT.pid|" \
    "$root/nginx.conf" > "$root/run/nginx-$PORT.conf"
fastcgi-mono-server4 /applications="${APPLICATIONS:-/:$root/src}" /socket=tcp:127.0.0.1:$FASTCGI_PORT &
trap "kill $!" EXIT
nginx -p "$root/" -c "run/nginx-$PORT.conf"
