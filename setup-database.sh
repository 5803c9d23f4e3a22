#!/usr/bin/env bash
# Starts PostgreSQL and makes sure the role, both databases and their schema are there
# (names as in src/Web.config). Run as root.
set -e
cd "$(dirname "$0")"
export PGOPTIONS="--client-min-messages=warning"
if ! pg_lsclusters -h | grep -q online; then
    read -r version cluster _ < <(pg_lsclusters -h | head -n 1)
    pg_ctlcluster "$version" "$cluster" start
fi
psql_admin() { su postgres -c "psql -v ON_ERROR_STOP=1 -qAt $*"; }
psql_admin "-c \"SELECT 1 FROM pg_roles WHERE rolname = 'feedback'\"" | grep -q 1 ||
    psql_admin "-c \"CREATE ROLE feedback LOGIN PASSWORD 'feedback'\""
for database in feedback pulse; do
    psql_admin "-c \"SELECT 1 FROM pg_database WHERE datname = '$database'\"" | grep -q 1 ||
        psql_admin "-c \"CREATE DATABASE $database OWNER feedback\""
done
PGPASSWORD=feedback psql -v ON_ERROR_STOP=1 -q -h 127.0.0.1 -U feedback -d feedback -f src/App_Data/Feedback.sql
PGPASSWORD=feedback psql -v ON_ERROR_STOP=1 -q -h 127.0.0.1 -U feedback -d pulse -f src/App_Data/Pulse.sql
