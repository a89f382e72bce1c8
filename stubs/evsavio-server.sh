# Sourced by start.sh and .ci/run: builds nothing, starts the stand-in EvsaVio service
# (stubs/EvsaVioServer) on 127.0.0.1, makes and trusts its self-signed localhost certificate for
# Mono (with the current HOME) and curl, and points the add-on at it through SP_BASE_DOMAIN.
# Settings: EVSAVIO_PORT (8443), EVSAVIO_SERVER_DATA (.evsavio-server beside this folder),
# EVSAVIO_TOKEN_LIFETIME (seconds, 3600), EVSAVIO_USER (evsavio-user).
start_evsavio_server() {
  local here; here=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
  export EVSAVIO_PORT=${EVSAVIO_PORT:-8443}
  export EVSAVIO_SERVER_DATA=${EVSAVIO_SERVER_DATA:-$here/../.evsavio-server}
  export EVSAVIO_CERT=$EVSAVIO_SERVER_DATA/cert.pem
  mkdir -p "$EVSAVIO_SERVER_DATA"
  if [ ! -f "$EVSAVIO_CERT" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost \
      -keyout "$EVSAVIO_SERVER_DATA/key.pem" -out "$EVSAVIO_CERT" \
      -addext basicConstraints=critical,CA:TRUE -addext subjectAltName=DNS:localhost,IP:127.0.0.1 2>/dev/null
  fi
  cert-sync --quiet --user "$EVSAVIO_CERT" >/dev/null
  dotnet "$here/EvsaVioServer/bin/Debug/net10.0/EvsaVioServer.dll" --port "$EVSAVIO_PORT" \
    --data "$EVSAVIO_SERVER_DATA" --cert "$EVSAVIO_CERT" --key "$EVSAVIO_SERVER_DATA/key.pem" \
    --token-lifetime "${EVSAVIO_TOKEN_LIFETIME:-3600}" --user "${EVSAVIO_USER:-evsavio-user}" &
  EVSAVIO_SERVER_PID=$!
  export SP_BASE_DOMAIN=localhost:$EVSAVIO_PORT
  for _ in $(seq 1 100); do
    curl -s --cacert "$EVSAVIO_CERT" -o /dev/null "https://$SP_BASE_DOMAIN/panel" && return 0
    sleep 0.2
  done
  echo "The EvsaVio stand-in did not start." >&2
  return 1
}
