#!/usr/bin/env bash
# Stand-in for the user's browser: Mono on this machine cannot hand a URL to one. It reads the
# output of `mono --trace=M:System.Diagnostics.ProcessStartInfo:.ctor ...`, passes every other line
# through, and fetches each http(s) URL that the code handed to ProcessStartInfo with curl,
# following redirects and trusting the certificate named by $EVSAVIO_CERT.
while IFS= read -r line; do
  case "$line" in
    *"ENTER: System.Diagnostics.ProcessStartInfo:.ctor"*)
      url=$(sed -n 's/.*\[STRING:0x[0-9a-f]*:\(https\?:\/\/[^]]*\)\])$/\1/p' <<<"$line")
      [ -n "$url" ] && curl -sS -L --cacert "$EVSAVIO_CERT" -o /dev/null \
        -w "browser: %{http_code} %{url_effective}\n" "$url" & ;;
    *"LEAVE: System.Diagnostics.ProcessStartInfo:.ctor"*|*"] EXCEPTION handling: "*) ;;
    *) printf '%s\n' "$line" ;;
  esac
done
wait
