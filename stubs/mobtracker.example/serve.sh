#!/usr/bin/env bash
# Stand-in for the plugin's website: serves this folder as http://mobtracker.example/ on
# 127.0.0.1 port 80, in the background, with Debian's python3.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
grep -q 'mobtracker\.example' /etc/hosts || echo '127.0.0.1 mobtracker.example' >> /etc/hosts
if ! (exec 3<>/dev/tcp/127.0.0.1/80) 2>/dev/null; then
  nohup /usr/bin/python3 -m http.server 80 --bind 127.0.0.1 --directory "$here" >/dev/null 2>&1 &
  for _ in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/80) 2>/dev/null && break; sleep 0.1; done
fi
