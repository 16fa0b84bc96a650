#!/usr/bin/env bash
# PostgreSQL for the database tests: the distribution's cluster on 127.0.0.1:${PG_TEST_PORT:-5432},
# user postgres with password ${PG_TEST_PASSWORD:-backup-test}. Safe to run again; runs as root.
set -euo pipefail

start_postgres() {
  local password="${PG_TEST_PASSWORD:-backup-test}" port="${PG_TEST_PORT:-5432}" ver cluster=main
  command -v pg_ctlcluster >/dev/null || { apt-get update -qq; DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null; }
  ver="$(ls /usr/lib/postgresql | sort -V | tail -1)"
  if ! pg_lsclusters -h | awk '{print $1" "$2}' | grep -qx "$ver $cluster"; then
    pg_createcluster "$ver" "$cluster" -p "$port" >/dev/null
  fi
  if ! pg_lsclusters -h | awk -v v="$ver" -v c="$cluster" '$1==v && $2==c {print $4}' | grep -q online; then
    pg_ctlcluster "$ver" "$cluster" start -o "-c listen_addresses=127.0.0.1 -p $port"
  fi
  local i
  for i in $(seq 1 30); do
    su postgres -c "psql -h 127.0.0.1 -p $port -tAc 'select 1'" >/dev/null 2>&1 && break
    su postgres -c "psql -p $port -tAc 'select 1'" >/dev/null 2>&1 && break
    sleep 1
  done
  # Password sign-in for TCP (the cluster's pg_hba asks scram-sha-256 on 127.0.0.1).
  su postgres -c "psql -p $port -v ON_ERROR_STOP=1 -qc \"ALTER USER postgres PASSWORD '${password//\'/\'\'}'\""
}

if [[ "${BASH_SOURCE[0]}" == "$0" ]]; then start_postgres; fi
