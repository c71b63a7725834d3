#!/usr/bin/env bash
# Starts the package as a user would here: builds, starts the update server stand-in on a free
# loopback port, makes a Unity project folder with the target package installed, points the update
# check at the server and runs the editor host stand-in on the project, reading commands from
# standard input. The server stops when the host ends.
#
# stubs/start.sh [--latest VERSION] [--installed VERSION | --not-installed] [--sequence N]
#                [--server-down] [--work DIR] [--no-build] [-- editor host options]
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
latest=1.3.0 installed=1.2.0 sequence=$(date +%s) server=yes build=yes work=
while [ $# -gt 0 ]; do
  case $1 in
    --latest) latest=$2; shift 2 ;;
    --installed) installed=$2; shift 2 ;;
    --not-installed) installed=; shift ;;
    --sequence) sequence=$2; shift 2 ;;
    --server-down) server=; shift ;;
    --work) work=$2; shift 2 ;;
    --no-build) build=; shift ;;
    --) shift; break ;;
    *) echo "unknown option: $1" >&2; exit 2 ;;
  esac
done
if [ -n "$build" ]; then
  dotnet build "$root" -nologo -v quiet >&2
fi
work=${work:-$(mktemp -d)}
project=$work/project
echo "work folder: $work" >&2
mkdir -p "$project/Assets" "$project/Packages"
if [ -n "$installed" ]; then
  mkdir -p "$project/Packages/com.fennedex.avatar-recovery"
  printf '{"name":"com.fennedex.avatar-recovery","version":"%s"}\n' "$installed" \
    > "$project/Packages/com.fennedex.avatar-recovery/package.json"
fi
port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
if [ -n "$server" ]; then
  mkdir -p "$work/release"
  echo "AvatarRecovery $latest" > "$work/release/package.tgz"
  echo "{}" > "$work/release/index.json"
  dotnet "$root/stubs/UpdateServer/bin/Debug/net10.0/UpdateServer.dll" --keys "$work/server-keys" \
    --certificate "$project/Packages/com.fennedex.avatar-recovery.updater/Editor/Resources/AvatarRecoveryReleaseSigning.cer" \
    --port "$port" --latest "$latest" --sequence "$sequence" --expires-hours 24 \
    --package "$work/release/package.tgz" --source-index "$work/release/index.json" > "$work/server.log" 2>&1 &
  server_pid=$!
  trap 'kill $server_pid 2>/dev/null' EXIT
  until grep -q Serving "$work/server.log"; do
    kill -0 $server_pid 2>/dev/null || { cat "$work/server.log" >&2; exit 1; }
    sleep 0.1
  done
fi
export FENNEDEX_AVATAR_RECOVERY_UPDATER_NOTIFICATION_MANIFEST_URL=http://127.0.0.1:$port/avatar-recovery-unity/update-manifest.json
dotnet "$root/stubs/EditorHost/bin/Debug/net10.0/EditorHost.dll" --project "$project" --prefs "$work/editor-prefs.json" "$@"
