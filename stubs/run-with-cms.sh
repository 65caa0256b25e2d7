#!/bin/sh
# Starts the CMS stand-in (out/CmsServer.exe) on 127.0.0.1:<port> with its data folder, points the
# client's server settings in out/OptSettings.settings (iVueContentDomain, iVueDisplayDomain,
# ActionListSchemaURI) at it, then runs the client through run-ivue.sh; the stand-in stops with it.
# Run `stubs/run-ivue.sh /INSTALL` once before. Usage: stubs/run-with-cms.sh <port> <data> [arguments]
port=$1; data=$2; shift 2
here=$(cd "$(dirname "$0")" && pwd)
url="http://127.0.0.1:$port/"
for key in iVueContentDomain iVueDisplayDomain ActionListSchemaURI; do
  value=$url; [ "$key" = ActionListSchemaURI ] && value="${url}updateXML.xsd"
  sed -i "/<Key>$key<\/Key>/{n;s#<Value.*#<Value>$value</Value>#}" "$here/../out/OptSettings.settings"
done
mono "$here/../out/CmsServer.exe" "$port" "$data" &
cms=$!
trap 'kill $cms' EXIT
sleep 1
"$here/run-ivue.sh" "$@"
