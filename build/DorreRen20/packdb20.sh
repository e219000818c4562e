#!/bin/sh
# The console starts this after restoring or attaching an application database:
# packdb20.sh <version> <upg 0|1> <db> runs the database upgrade (PackDB, quiet) on it.
d=$(dirname "$0"); f="$d/PackDB.dll"
[ -f "$f" ] || f="$d/../../../../PackDB/bin/Debug/net10.0/PackDB.dll"
exec dotnet "$f" "$@" /quiet
