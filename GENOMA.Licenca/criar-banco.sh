#!/usr/bin/env bash
# Starts the local PostgreSQL and creates the ERP's database (user and password genoma) with schema.sql.
set -euo pipefail
cd "$(dirname "$0")"
pg_lsclusters -h | grep -q online || pg_ctlcluster "$(pg_lsclusters -h | awk 'NR==1{print $1}')" main start
psql_pg() { su postgres -c "psql -tAq -c \"$1\""; }
[[ $(psql_pg "SELECT 1 FROM pg_roles WHERE rolname = 'genoma'") == 1 ]] || psql_pg "CREATE ROLE genoma LOGIN PASSWORD 'genoma'"
[[ $(psql_pg "SELECT 1 FROM pg_database WHERE datname = 'genoma'") == 1 ]] || su postgres -c "createdb -O genoma genoma"
PGPASSWORD=genoma psql -h 127.0.0.1 -U genoma -d genoma -q -f schema.sql
