#!/bin/sh
# Stand-in for elasticsearch-keystore.bat: "add -f --stdin KEY" stores the line read from standard
# input under KEY in config/elasticsearch.keystore.
store="$(dirname "$0")/../config/elasticsearch.keystore"
[ "$1" = add ] || exit 1
read -r value
mkdir -p "$(dirname "$store")"
touch "$store"
grep -v "^$4=" "$store" > "$store.new"
echo "$4=$value" >> "$store.new"
mv "$store.new" "$store"
