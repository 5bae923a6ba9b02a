#!/usr/bin/env bash
# Starts one of the programs from the release layout (build.sh makes it) with the shell
# stand-ins in stubs/bin on PATH, inside Xvfb unless a display is already set.
#   ./run.sh webui [args]     the main program, out/DLSS5+MFG Enable/WebUI_Beta.exe
#   ./run.sh dfge             the launcher, out/DFGE.exe
#   ./run.sh feedback         the feedback tool, out/Feedback.exe
#   ./run.sh update-install <zip> <installRoot> <pid> <appExe> [version]
set -euo pipefail
cd "$(dirname "$0")"
export PATH="$PWD/stubs/bin:$PATH"
program=${1:-webui}
shift || true
case "$program" in
  webui) cmd=(mono "out/DLSS5+MFG Enable/WebUI_Beta.exe" "$@") ;;
  dfge) cmd=(mono out/DFGE.exe "$@") ;;
  feedback) cmd=(mono out/Feedback.exe "$@") ;;
  update-install) cmd=(mono "out/DLSS5+MFG Enable/WebUI_Beta.exe" --update-install "$@") ;;
  *) echo "usage: $0 webui|dfge|feedback|update-install [args]" >&2; exit 2 ;;
esac
if [ -n "${DISPLAY:-}" ]; then exec "${cmd[@]}"; fi
exec xvfb-run -a -s "-screen 0 1600x1000x24" "${cmd[@]}"
