#!/bin/bash
# Starts DiskFeedBack as the product does, with the stand-ins of stubs/ for Windows and the servers:
#     bash stubs/run.sh -G <x> -E <user mail> -C <description>
# It builds what is missing or older than its source, starts servers.py, runs the program in its folder
# through the proxy, prints the program's GalvoRia.ini and the mails that arrived, and stops the server.
# Settings (environment): DFB_DIR, the program's folder (src/DiskFeedBack/bin/Release/net48), and those
# of servers.py (DFB_PROXY_PORT, DFB_ON, DFB_MAIL_DIR, ...).
set -e
here=$(cd "$(dirname "$0")" && pwd)
dir=${DFB_DIR:-$here/../src/DiskFeedBack/bin/Release/net48}
scratch=$(mktemp -d)
export DFB_PROXY_PORT=${DFB_PROXY_PORT:-8118} DFB_CERT=$scratch/product.example.pem DFB_MAIL_DIR=${DFB_MAIL_DIR:-$scratch/mail}
[ -f "$dir/DiskFeedBack.exe" ] || dotnet build "$here/../src/DiskFeedBack/DiskFeedBack.csproj" -c Release -o "$dir" > /dev/null
[ "$dir/libkernel32.so" -nt "$here/kernel32/kernel32.c" ] || gcc -shared -fPIC -o "$dir/libkernel32.so" "$here/kernel32/kernel32.c"
[ "$dir/libVanMail.so" -nt "$here/VanMail/VanMail.c" ] || gcc -shared -fPIC -o "$dir/libVanMail.so" "$here/VanMail/VanMail.c" -lcurl
/usr/bin/python3 "$here/servers.py" &
server=$!
trap 'kill $server; rm -rf "$scratch"' EXIT
until (exec 3<> "/dev/tcp/127.0.0.1/$DFB_PROXY_PORT") 2> /dev/null; do
    kill -0 $server
    sleep 0.2
done
HOME=$scratch cert-sync --user "$DFB_CERT" > /dev/null
status=0
(cd "$dir" && HOME=$scratch http_proxy=http://127.0.0.1:$DFB_PROXY_PORT mono DiskFeedBack.exe "$@") || status=$?
echo "== GalvoRia.ini"
cat "$dir/GalvoRia.ini" 2> /dev/null || true
echo "== mails"
cat "$DFB_MAIL_DIR"/* 2> /dev/null || true
exit $status
