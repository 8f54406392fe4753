#!/usr/bin/env bash
# Starts local stand-ins for PantryDesk's outside servers (Geoapify, US Census geocoder, Backblaze B2
# over S3 through moto, Sentry ingestion) behind one HTTPS front on port 443, with a local CA that the
# system trusts and /etc/hosts entries for their host names. Run as root. `start.sh stop` stops them.
# Logs, PIDs, certificates, kept Sentry events and an env file to source live in $STATE.
set -euo pipefail

HERE="$(cd "$(dirname "$0")" && pwd)"
STATE="${PANTRYDESK_STUBS_STATE:-/tmp/pantrydesk-stubs}"
MOTO_PORT="${PANTRYDESK_STUBS_MOTO_PORT:-45660}"
S3_HOST=s3.pantrydesk.backblazeb2.com
SENTRY_HOST=sentry.pantrydesk.local
HOSTS="api.geoapify.com geocoding.geo.census.gov $S3_HOST $SENTRY_HOST"
BUCKET=pantrydesk-backups
CA_NAME=pantrydesk-stubs-ca

ENV_LINES="PANTRYDESK_B2_ENDPOINT=https://$S3_HOST
PANTRYDESK_B2_BUCKET=$BUCKET
PANTRYDESK_B2_ACCESS_KEY_ID=stub-access-key-id
PANTRYDESK_B2_SECRET_ACCESS_KEY=stub-secret-access-key
PANTRYDESK_GEOAPIFY_API_KEY=stub-geoapify-key
PANTRYDESK_SENTRY_DSN=https://stubpublickey@$SENTRY_HOST/1"

running() { # name, command word: true when its PID file names a live process of that stand-in
  local pid
  pid="$(cat "$STATE/$1.pid" 2>/dev/null)" || return 1
  [ -n "$pid" ] && kill -0 "$pid" 2>/dev/null && tr '\0' ' ' <"/proc/$pid/cmdline" 2>/dev/null | grep -q "$2"
}

stop_one() { # name, command word
  if running "$1" "$2"; then
    local pid; pid="$(cat "$STATE/$1.pid")"
    kill "$pid" 2>/dev/null || true
    for _ in $(seq 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
    kill -9 "$pid" 2>/dev/null || true
  fi
  rm -f "$STATE/$1.pid"
}

if [ "${1:-}" = "stop" ]; then
  stop_one front tls_front.py
  stop_one moto moto.server
  echo "pantrydesk stubs stopped"
  exit 0
fi

mkdir -p "$STATE/certs" "$STATE/sentry-events"

# --- tools ---------------------------------------------------------------------------------------
if ! command -v openssl >/dev/null || ! command -v update-ca-certificates >/dev/null || ! command -v curl >/dev/null; then
  export DEBIAN_FRONTEND=noninteractive
  apt-get update -qq
  apt-get install -y -qq openssl ca-certificates curl >/dev/null
fi
if ! command -v python3 >/dev/null; then
  export DEBIAN_FRONTEND=noninteractive
  apt-get update -qq
  apt-get install -y -qq python3 python3-pip >/dev/null
fi
# The python3 that has moto's server (pyenv's, on this project's machines), else pip installs it.
PY=""
for p in python3 /root/.pyenv/shims/python3 /root/.pyenv/versions/*/bin/python3 /usr/local/bin/python3; do
  if "$p" -c "import moto.server, flask_cors" 2>/dev/null; then PY="$p"; break; fi
done
if [ -z "$PY" ]; then
  python3 -m pip install -q "moto[server]" || { echo "start.sh: moto (python3) is missing and could not be installed" >&2; exit 1; }
  PY=python3
fi

# --- certificate authority and server certificate ----------------------------------------------
C="$STATE/certs"
if [ ! -s "$C/ca.crt" ] || [ ! -s "$C/ca.key" ]; then
  openssl req -x509 -new -nodes -newkey rsa:2048 -sha256 -days 3650 -keyout "$C/ca.key" -out "$C/ca.crt" \
    -subj "/CN=PantryDesk stubs local CA" \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
  rm -f "$C/server.crt"
fi
if [ ! -s "$C/server.crt" ] || [ "$(cat "$C/server.hosts" 2>/dev/null)" != "$HOSTS" ]; then
  SAN="$(for h in $HOSTS; do printf 'DNS:%s,' "$h"; done)"
  printf 'subjectAltName=%s\nbasicConstraints=CA:FALSE\nkeyUsage=critical,digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\n' \
    "${SAN%,}" > "$C/server.ext"
  openssl req -new -nodes -newkey rsa:2048 -keyout "$C/server.key" -out "$C/server.csr" \
    -subj "/CN=$S3_HOST" 2>/dev/null
  openssl x509 -req -in "$C/server.csr" -CA "$C/ca.crt" -CAkey "$C/ca.key" -CAcreateserial -sha256 \
    -days 825 -extfile "$C/server.ext" -out "$C/server.crt" 2>/dev/null
  echo "$HOSTS" > "$C/server.hosts"
  NEW_CERT=1
fi
if ! cmp -s "$C/ca.crt" "/usr/local/share/ca-certificates/$CA_NAME.crt"; then
  cp "$C/ca.crt" "/usr/local/share/ca-certificates/$CA_NAME.crt"
  update-ca-certificates >/dev/null 2>&1
fi

# --- host names --------------------------------------------------------------------------------
HOSTS_LINE="127.0.0.1 $HOSTS # pantrydesk-stubs"
if ! grep -qxF "$HOSTS_LINE" /etc/hosts; then
  # Rewritten in place (not moved), since /etc/hosts may be a mounted file.
  NEW="$(grep -v '# pantrydesk-stubs$' /etc/hosts || true)"
  printf '%s\n%s\n' "$NEW" "$HOSTS_LINE" > /etc/hosts
fi

# --- servers -----------------------------------------------------------------------------------
if [ -z "${NEW_CERT:-}" ] && running front tls_front.py && running moto moto.server; then
  echo "pantrydesk stubs already running (state: $STATE)"
else
  stop_one front tls_front.py
  stop_one moto moto.server
  nohup "$PY" -m moto.server -H 127.0.0.1 -p "$MOTO_PORT" >"$STATE/moto.log" 2>&1 </dev/null &
  echo $! > "$STATE/moto.pid"
  nohup "$PY" "$HERE/tls_front.py" --port 443 --cert "$C/server.crt" --key "$C/server.key" \
    --moto-port "$MOTO_PORT" --s3-host "$S3_HOST" --sentry-host "$SENTRY_HOST" \
    --sentry-folder "$STATE/sentry-events" >"$STATE/front.log" 2>&1 </dev/null &
  echo $! > "$STATE/front.pid"
fi

# Wait until every host answers over verified TLS, then make sure the bucket exists.
answers() { [ "$(curl -s -o /dev/null -w '%{http_code}' --max-time 3 "$1")" != "000" ]; }
for _ in $(seq 60); do
  if answers "https://$S3_HOST/" && answers "https://api.geoapify.com/" \
     && answers "https://geocoding.geo.census.gov/" && answers "https://$SENTRY_HOST/"; then
    READY=1; break
  fi
  sleep 0.5
done
if [ -z "${READY:-}" ]; then
  echo "start.sh: stubs did not answer; see $STATE/front.log and $STATE/moto.log" >&2
  exit 1
fi
code="$(curl -s -o /dev/null -w '%{http_code}' -X PUT "http://127.0.0.1:$MOTO_PORT/$BUCKET")"
case "$code" in 200|409) ;; *) echo "start.sh: could not create bucket $BUCKET (HTTP $code)" >&2; exit 1 ;; esac

printf '%s\n' "$ENV_LINES" | sed 's/^/export /' > "$STATE/env"
echo "pantrydesk stubs running (state: $STATE; stop: bash $HERE/start.sh stop). Environment (also in $STATE/env):"
printf '%s\n' "$ENV_LINES"
