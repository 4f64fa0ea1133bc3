#!/bin/bash
# Installs and starts what the job needs on a new machine. Run as root; running it again is harmless.
set -e
cd "$(dirname "$0")"

apt-get update
DEBIAN_FRONTEND=noninteractive apt-get install -y mono-devel libmono-webmatrix-data4.0-cil libgdiplus postgresql

# PostgreSQL: the PhotoGallery database of src/App.config.
service postgresql start
su postgres -c "psql -c \"ALTER USER postgres PASSWORD 'postgres'\""
if ! su postgres -c "psql -lqt" | cut -d'|' -f1 | grep -qw photogallery; then
    su postgres -c "createdb photogallery"
    su postgres -c "psql -d photogallery" < src/PhotoGallery.sql
fi

# Azurite: the local Azure Storage, with the development account and the replication target.
npm install -g azurite@3.35.0
listening() { (exec 3<>/dev/tcp/127.0.0.1/10001) 2>/dev/null; }
if ! listening; then
    AZURITE_ACCOUNTS="devstoreaccount1:Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==;remoteaccount:cmVtb3RlYWNjb3VudGtleQ==" \
        setsid azurite --silent --inMemoryPersistence --disableTelemetry \
        < /dev/null > /tmp/azurite.log 2>&1 &
    for i in $(seq 30); do listening && break; sleep 1; done
fi
