#!/bin/bash
# Starts the stand-ins' servers on 127.0.0.1 when they are not running: PostgreSQL, the engine of
# the SQL Server stand-in, with the role the connection strings name (the stand-in creates the
# databases from sql/ itself), and stubs/services/services.py on port 8085, which appends what it
# accepts to /tmp/reconciliation-sent.log.
cd "$(dirname "$0")"
if ! pg_isready -q -h 127.0.0.1; then
    pg_ctlcluster $(pg_lsclusters -h | awk 'NR==1 {print $1, $2}') start
    until pg_isready -q -h 127.0.0.1; do sleep 1; done
fi
su postgres -c "psql -tAc \"select 1 from pg_roles where rolname = 'reconciliation'\"" | grep -q 1 ||
    su postgres -c "psql -qc \"create role reconciliation login createdb password 'reconciliation'\""
if ! (echo > /dev/tcp/127.0.0.1/8085) 2>/dev/null; then
    nohup python3 services/services.py 8085 /tmp/reconciliation-sent.log > /tmp/reconciliation-services.out 2>&1 &
    until (echo > /dev/tcp/127.0.0.1/8085) 2>/dev/null; do sleep 0.2; done
fi
