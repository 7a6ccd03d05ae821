#!/bin/bash
# Starts MomClientS.exe with the given arguments as the installer leaves it: ServerInfo.ini and the
# disclaimer in CommonApplicationData\lanvara\MomClient\MoRoot (/usr/share on Mono), the MO store
# laid out from the seed, and the stand-in enrollment servers on the port that ServerInfo.ini names.
here=$(cd "$(dirname "$0")" && pwd)
stubs=$here/../stubs
dir=/usr/share/lanvara/MomClient
mkdir -p "$dir/MoRoot" "$dir/MoRoot.stg"
cp "$here"/MoRoot/* "$dir/MoRoot/"
sh "$stubs/ole32/mo-seed.sh" "$dir/MoRoot.stg"
port=$(sed -n 's|.*127\.0\.0\.1:\([0-9]*\)/.*|\1|p' "$here/MoRoot/ServerInfo.ini" | head -n 1)
mono "$stubs/EnrollServer/bin/Debug/net48/EnrollServer.exe" "$port" &
server=$!
trap 'kill $server' EXIT
until (echo > "/dev/tcp/127.0.0.1/$port") 2>/dev/null; do sleep 0.2; done
export MONO_IOMAP=all userprofile=${userprofile:-$HOME}
[ -n "$DISPLAY" ] || display="xvfb-run -a"
$display mono "$here/src/MomClientS/bin/Debug/net48/MomClientS.exe" "$@"
