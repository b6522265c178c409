#!/bin/sh
# Starts Update_EXE on a fresh copy of the sample ControlCenter folder in /tmp/ControlCenter, from its subfolder Update,
# with the update server stand-in (python3 -m http.server) serving the sample package as 5.1.0.zip at UpdateUrl.
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
cc=/tmp/ControlCenter
rm -rf "$cc" && cp -r "$root/stubs/sample" "$cc" && mkdir "$cc/www"
dotnet build "$root/Update_EXE/Update_EXE.csproj" -nologo -v q -o "$cc/Update"
(cd "$cc/package" && python3 -m zipfile -c ../www/5.1.0.zip *)
python3 -m http.server 8765 --bind 127.0.0.1 -d "$cc/www" >/dev/null 2>&1 &
trap "kill $!" EXIT
sleep 1
cd "$cc/Update" && PATH="$root/stubs:$PATH" MONO_IOMAP=all mono Update_EXE.exe 5.1.0 false
