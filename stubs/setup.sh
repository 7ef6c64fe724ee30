#!/usr/bin/env bash
# Brings up the worker's stand-ins on this machine (see README):
# - SQL Server: a local PostgreSQL with the role and database that the worker's appsettings.json
#   names, a DATETIME domain, the worker's schema.sql, and a stand-in for the SYNCUSERS procedure
#   of the fed database, which keeps USERS in step with IDENTITIES;
# - the access-control web API: stubs/AccessApi on https://localhost:5443, with a self-signed
#   localhost certificate. Processes that call it set SSL_CERT_FILE=stubs/.run/bundle.pem.
set -euo pipefail
cd "$(dirname "$0")/.."
settings=WorkerServiceACM_V5/appsettings.json
setting() { sed -n "s/.*\"$1\": *\"\([^\"]*\)\".*/\1/p" $settings; }
db=$(setting Sql_Database)
user=$(setting Sql_Usr)
password=$(setting Sql_Pwd | base64 -d)

cluster=$(pg_lsclusters -h | head -1)
pg_ctlcluster ${cluster%% *} main start 2>/dev/null || true
su postgres -c "psql -q -v ON_ERROR_STOP=1" <<SQL
DROP DATABASE IF EXISTS $db WITH (FORCE);
DROP ROLE IF EXISTS $user;
CREATE ROLE $user LOGIN PASSWORD '$password';
CREATE DATABASE $db OWNER $user;
SQL
export PGPASSWORD=$password
psql -q -v ON_ERROR_STOP=1 -h localhost -U "$user" -d "$db" <<'SQL'
CREATE DOMAIN DATETIME AS TIMESTAMP;
\i WorkerServiceACM_V5/schema.sql
CREATE TABLE USERS (ID INT PRIMARY KEY, FirstName VARCHAR(255), LastName VARCHAR(255), Active INT);
CREATE PROCEDURE SYNCUSERS() LANGUAGE SQL AS $$
    INSERT INTO USERS SELECT DISTINCT ON (ID) ID, FirstName, LastName, 1 FROM IDENTITIES
        ON CONFLICT (ID) DO UPDATE SET FirstName = EXCLUDED.FirstName, LastName = EXCLUDED.LastName, Active = 1;
    UPDATE USERS SET Active = 0 WHERE ID NOT IN (SELECT ID FROM IDENTITIES);
$$;
SQL

mkdir -p stubs/.run
if [ ! -f stubs/.run/localhost.pem ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost \
        -addext subjectAltName=DNS:localhost -keyout stubs/.run/localhost.key -out stubs/.run/localhost.pem 2>/dev/null
fi
cat /etc/ssl/certs/ca-certificates.crt stubs/.run/localhost.pem > stubs/.run/bundle.pem

[ -f stubs/.run/api.pid ] && kill "$(cat stubs/.run/api.pid)" 2>/dev/null && sleep 1 || true
dotnet build stubs/AccessApi -o stubs/.run/api -v q -nologo
ASPNETCORE_URLS=https://localhost:5443 \
ASPNETCORE_Kestrel__Certificates__Default__Path=$PWD/stubs/.run/localhost.pem \
ASPNETCORE_Kestrel__Certificates__Default__KeyPath=$PWD/stubs/.run/localhost.key \
    setsid nohup dotnet stubs/.run/api/AccessApi.dll > stubs/.run/api.log 2>&1 &
echo $! > stubs/.run/api.pid
for _ in $(seq 60); do
    (exec 3<>/dev/tcp/127.0.0.1/5443) 2>/dev/null && exit 0
    sleep 1
done
echo "the access-control API stand-in did not start: see stubs/.run/api.log" >&2
exit 1
