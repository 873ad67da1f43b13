#!/usr/bin/env bash
# Starts the SQL Server and web services stand-ins on 127.0.0.1, then the onboarding window with the
# arguments the desktop program passes: connection string, user id, school id.
set -e
cd "$(dirname "$0")"
mono stubs/bin/Debug/net48/Zalnevel.StandIns.exe 14330 18080 Zalnevel.Extras.Providers/sql/schema.sql stubs/data.sql &
trap 'kill $!' EXIT
until (exec 3<>/dev/tcp/127.0.0.1/14330) 2>/dev/null; do sleep 0.2; done
mono Zalnevel.KidReportsOnboarding/bin/Debug/net48/Zalnevel.KidReportsOnboarding.exe \
    "Data Source=127.0.0.1,14330;Initial Catalog=Zalnevel;User ID=extras;Password=extras;Connect Timeout=5" 1 3
