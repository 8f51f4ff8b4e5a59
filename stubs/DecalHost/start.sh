#!/usr/bin/env bash
# Starts the plugin in the host runner: serves the website stand-in, makes the settings folder
# under Mono's ApplicationData (with the shipped settings when it has none), builds and runs.
set -euo pipefail
cd "$(dirname "$0")/../.."
bash stubs/mobtracker.example/serve.sh
dir="${XDG_CONFIG_HOME:-$HOME/.config}/Quillmoor Addons/Mob Tracker"
mkdir -p "$dir"
[ -f "$dir/MobTrackerSettings.xml" ] || cp src/Mob_Tracker/MobTrackerSettings.xml "$dir/"
dotnet build stubs/DecalHost -v q -nologo >&2
MONO_IOMAP=all exec xvfb-run -a mono stubs/DecalHost/bin/Debug/net48/DecalHost.exe
