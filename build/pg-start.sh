# Sourced by .ci/run and by a developer's shell: starts a PostgreSQL cluster of this checkout's own
# on 127.0.0.1:${ES_PG_PORT:-55432} (trust login for user postgres) and exports ES_PG_PORT for the tests.
export ES_PG_PORT=${ES_PG_PORT:-55432}
PGBIN=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -1)
PGDATA=${ES_PG_DATA:-/tmp/es-pg-$ES_PG_PORT}
pg_as() { if [ "$(id -u)" -eq 0 ]; then su postgres -s /bin/bash -c "$*"; else bash -c "$*"; fi; }
if ! pg_as "$PGBIN/pg_ctl -D $PGDATA status" >/dev/null 2>&1; then
  rm -rf "$PGDATA"; mkdir -p "$PGDATA"
  [ "$(id -u)" -eq 0 ] && chown postgres "$PGDATA"
  pg_as "$PGBIN/initdb -D $PGDATA -U postgres -A trust -E UTF8 --locale=C.UTF-8" >/dev/null
  pg_as "$PGBIN/pg_ctl -D $PGDATA -l $PGDATA/log -w -o \"-p $ES_PG_PORT -k /tmp -c listen_addresses=127.0.0.1\" start" >/dev/null
fi
