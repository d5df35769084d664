#!/bin/sh
# Runs the tests' FTP server (Debian's proftpd) in the foreground until it is stopped.
# Usage: tests/ftp-server.sh DIR   (DIR/home is served; user tester, password secret)
set -e
conf="$(cd "$(dirname "$0")" && pwd)/proftpd.conf"
export FTP_ROOT="$(mkdir -p "$1/home" && cd "$1" && pwd)"
cd "$FTP_ROOT"
openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=localhost" \
    -keyout server.key -out server.crt 2>/dev/null
openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=FtpConsoleClient test client" \
    -keyout client.key -out client.crt 2>/dev/null
openssl pkcs12 -export -passout pass: -in client.crt -inkey client.key -out client.pfx
echo "tester:$(openssl passwd -1 secret):$(id -u):$(id -g)::$FTP_ROOT/home:/bin/sh" > passwd
chmod 600 passwd server.key
exec proftpd -n -c "$conf"
