#!/usr/bin/env bash
# Starts what the programs and their tests use on this machine (as root; each step is skipped
# when already done): Xvfb on :99, CUPS with the queue LIS_Printer, and PostgreSQL on port 1521
# standing in for the LIS database (database ORCL, user SLS, as the code's connect descriptor).
set -euo pipefail

if ! pgrep -x Xvfb >/dev/null; then
  Xvfb :99 -screen 0 1280x1024x24 >/dev/null 2>&1 &
fi

if ! grep -q '^FileDevice Yes' /etc/cups/cups-files.conf; then
  echo 'FileDevice Yes' >> /etc/cups/cups-files.conf
fi
pgrep -x cupsd >/dev/null || cupsd
for i in $(seq 50); do lpstat -r >/dev/null 2>&1 && break; sleep 0.2; done
lpstat -p LIS_Printer >/dev/null 2>&1 || lpadmin -p LIS_Printer -E -v file:///dev/null -m raw 2>/dev/null
lpadmin -d LIS_Printer

version=$(ls /usr/lib/postgresql | sort -n | tail -1)
pg_lsclusters -h | grep -q "^$version lis " || pg_createcluster "$version" lis -p 1521 >/dev/null
pg_ctlcluster "$version" lis status >/dev/null 2>&1 || pg_ctlcluster "$version" lis start
su postgres -c "psql -p 1521 -qtAc \"SELECT 1 FROM pg_roles WHERE rolname = 'SLS'\"" | grep -q 1 \
  || su postgres -c "psql -p 1521 -qc \"CREATE ROLE \\\"SLS\\\" LOGIN PASSWORD 'YOUR_DB_PASSWORD'\""
su postgres -c "psql -p 1521 -qtAc \"SELECT 1 FROM pg_database WHERE datname = 'ORCL'\"" | grep -q 1 \
  || su postgres -c "psql -p 1521 -qc 'CREATE DATABASE \"ORCL\" OWNER \"SLS\"'"
