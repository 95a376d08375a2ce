#!/bin/sh
# Stand-in for Elasticsearch's Windows service script: "install" creates the service $SERVICE_ID
# (stopped) in the service manager stand-in's folder, "remove" deletes it.
dir="${TMPDIR:-/tmp}/services"
mkdir -p "$dir"
case "$1" in
  install) echo Stopped > "$dir/${SERVICE_ID:-elasticsearch}" ;;
  remove) rm -f "$dir/${SERVICE_ID:-elasticsearch}" ;;
esac
