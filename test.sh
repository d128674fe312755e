#!/bin/bash
# Tests each job of hyper.Debug through its real host, started by serve.sh on free loopback ports,
# with the application at / and once more at the virtual directory /sub.
set -u
root=$(cd "$(dirname "$0")" && pwd)
tmp=$(mktemp -d)
body=$tmp/body
free_port() {
    python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1",0)); print(s.getsockname()[1])'
}
export PORT=$(free_port) FASTCGI_PORT=$(free_port) APPLICATIONS="/:$root/src,/sub:$root/src"
base=http://127.0.0.1:$PORT
setsid "$root/serve.sh" > "$tmp/serve.log" 2>&1 &
server=$!
trap 'kill -- -$server 2>/dev/null; rm -rf "$tmp"' EXIT
for i in $(seq 240); do
    code=$(curl -s -o /dev/null -w '%{http_code}' "$base/hyper/server/debug/")
    [ "$code" != 000 ] && [ "$code" != 502 ] && break
    kill -0 $server 2>/dev/null || break
    sleep 0.5
done

passed=0 failed=0
check() {
    if "${@:2}"; then
        passed=$((passed+1)); echo "ok: $1"
    else
        failed=$((failed+1)); echo "FAILED: $1"
    fi
}

get() { # path, expected "code content-type", curl options...
    [ "$(curl -s -o "$body" -w '%{http_code} %{content_type}' "${@:3}" "$base$1")" = "$2" ]
}

status() {
    get "$1" "200 text/html" && grep -qF '<h1>Hyper Server Debug</h1>' "$body"
}

unknown() {
    get /hyper/server/debug/nothing "404 text/plain" &&
        [ "$(cat "$body")" = "Unknown endpoint, please open 'hyper/server/debug/' to see the valid endpoints" ]
}

readme() {
    get /hyper/server/debug/readme.txt "200 text/plain" && cmp -s "$body" "$root/src/readme.txt"
}

show() {
    local line=$(printf 'x%.0s' $(seq 90))
    printf '%s\nsecond line\n' "$line" > "$tmp/upload.txt"
    get "/hyper/server/debug/show/?query1=value1&query2=value2" "200 text/html" \
        -b 'cookie1=cookievalue' -H 'X-Test: say "a" & b' -F field1=fieldvalue -F "file1=@$tmp/upload.txt" || return 1
    for row in '<td>query1</td><td>value1</td>' '<td>query2</td><td>value2</td>' \
               '<td>field1</td><td>fieldvalue</td>' '<td>file1</td><td>upload.txt</td>' \
               "<td>file1 content</td><td>$line...</td>" \
               '<td>Cookies[0].Name</td><td>cookie1</td>' '<td>Cookies[0].Value</td><td>cookievalue</td>' \
               '<td>Headers[X-Test]</td><td>say &quot;a&quot; &amp; b</td>'; do
        grep -qF "$row" "$body" || { echo "missing: $row"; return 1; }
    done
}

remote() { # show/ asked by a remote client: straight to the FastCGI server, as nginx hands such a request on
    local path=/hyper/server/debug/show/
    env -i SCRIPT_NAME=$path SCRIPT_FILENAME="$root/src$path" REMOTE_ADDR=198.51.100.7 \
        cgi-fcgi -bind -connect 127.0.0.1:$FASTCGI_PORT > "$body" &&
        grep -q '^Status: 403' "$body" &&
        grep -qF "Forbidden, 'hyper/server/debug/show/' answers local requests only" "$body"
}

check "status page" status /hyper/server/debug/
check "status page, routes compare ignoring case" status /Hyper/SERVER/Debug/
check "status page under the virtual directory /sub" status /sub/hyper/server/debug/
check "unknown endpoint answers 404 with its text" unknown
check "readme.txt answers the embedded text" readme
check "show/ lists query, form, file, cookie and header" show
check "show/ answers 403 to a remote client" remote
[ $failed = 0 ] || cat "$tmp/serve.log"
echo "$passed passed, $failed failed"
[ $failed = 0 ]
