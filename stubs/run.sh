#!/bin/bash
# Starts DiskFeedBack as the product does, with the stand-ins of stubs/ for Windows and the servers:
#     bash stubs/run.sh -G <x> -E <user mail> -C <description>
# It builds what is missing, starts servers.py, runs the program in its folder through the proxy, prints
# the program's GalvoRia.ini and stops the server. Settings (environment): DFB_DIR, the program's folder
# (src/DiskFeedBack/bin/Release/net48), and those of servers.py (DFB_PROXY_PORT, DFB_ON, ...).
set -e
here=$(cd "$(dirname "$0")" && pwd)
dir=${DFB_DIR:-$here/../src/DiskFeedBack/bin/Release/net48}
scratch=$(mktemp -d)
export DFB_PROXY_PORT=${DFB_PROXY_PORT:-8118} DFB_CERT=$scratch/product.example.pem
[ -f "$dir/DiskFeedBack.exe" ] || dotnet build "$here/../src/DiskFeedBack/DiskFeedBack.csproj" -c Release -o "$dir" > /dev/null
[ -f "$dir/libkernel32.so" ] || gcc -shared -fPIC -o "$dir/libkernel32.so" "$here/kernel32/kernel32.c"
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
exit $status
