#!/usr/bin/env bash
# STAND-IN for the ffmpeg download server, which can't be reached from here. It packs this
# machine's ffmpeg and ffprobe into the archive form FFmpegInstaller expects (a .tar.xz with the
# programs in a bin/ folder) and serves it on 127.0.0.1 with python3's http.server.
# Usage: serve.sh [port]   then set FOLDERCONVERT_FFMPEG_URL to the address it prints.
set -euo pipefail
port=${1:-8765}
dir=$(mktemp -d)
mkdir -p "$dir/ffmpeg-local/bin"
cp "$(command -v ffmpeg)" "$(command -v ffprobe)" "$dir/ffmpeg-local/bin/"
tar -cJf "$dir/ffmpeg-local.tar.xz" -C "$dir" ffmpeg-local
echo "FOLDERCONVERT_FFMPEG_URL=http://127.0.0.1:$port/ffmpeg-local.tar.xz"
exec python3 -m http.server "$port" --bind 127.0.0.1 --directory "$dir"
