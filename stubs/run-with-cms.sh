#!/bin/sh
# Starts the CMS stand-in (out/CmsServer.exe) on 127.0.0.1:<port> with its data folder, points the
# client's server settings in out/OptSettings.settings (iVueContentDomain, iVueDisplayDomain,
# ActionListSchemaURI) at it, then starts the client through run-ivue.sh in the background. The
# stand-in stays in the foreground (Ctrl-C stops it), so it outlives a client restarted by an update.
# Run `stubs/run-ivue.sh /INSTALL` once before. Usage: stubs/run-with-cms.sh <port> <data> [arguments]
port=$1; data=$2; shift 2
here=$(cd "$(dirname "$0")" && pwd)
url="http://127.0.0.1:$port/"
for key in iVueContentDomain iVueDisplayDomain ActionListSchemaURI; do
  value=$url; [ "$key" = ActionListSchemaURI ] && value="${url}updateXML.xsd"
  sed -i "/<Key>$key<\/Key>/{n;s#<Value.*#<Value>$value</Value>#}" "$here/../out/OptSettings.settings"
done
"$here/run-ivue.sh" "$@" &
exec mono "$here/../out/CmsServer.exe" "$port" "$data"
