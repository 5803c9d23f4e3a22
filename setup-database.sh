#!/usr/bin/env bash
# Starts PostgreSQL and makes sure the role, the databases and their schema are there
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
# The site's databases and the tests' own (tests/app.config), each with its schema.
for database in feedback:Feedback pulse:Pulse feedback_test:Feedback pulse_test:Pulse; do
    name=${database%%:*}
    psql_admin "-c \"SELECT 1 FROM pg_database WHERE datname = '$name'\"" | grep -q 1 ||
        psql_admin "-c \"CREATE DATABASE $name OWNER feedback\""
    PGPASSWORD=feedback psql -v ON_ERROR_STOP=1 -q -h 127.0.0.1 -U feedback -d "$name" -f "src/App_Data/${database#*:}.sql"
done
