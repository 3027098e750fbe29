#!/usr/bin/env bash
# Stand-in for the application server's host: serves the application root www/ with Debian's
# fastcgi-mono-server4 behind nginx on 127.0.0.1, port TORRETRA_PORT (8080 when unset; the
# FastCGI socket takes the next port), until Ctrl-C.
set -eu
root=$(cd "$(dirname "$0")/www" && pwd)
port=${TORRETRA_PORT:-8080}
run=$(mktemp -d)
cat > "$run/nginx.conf" <<CONF
daemon off;
pid $run/nginx.pid;
error_log $run/error.log;
events {}
http {
  access_log $run/access.log;
  client_body_temp_path $run;
  fastcgi_temp_path $run;
  server {
    listen 127.0.0.1:$port;
    root $root;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_pass 127.0.0.1:$((port + 1));
    }
  }
}
CONF
trap 'kill $(jobs -p) 2>/dev/null; rm -rf "$run"' EXIT
trap 'exit 130' INT TERM
fastcgi-mono-server4 /applications=/:"$root" /socket=tcp:127.0.0.1:$((port + 1)) &
nginx -c "$run/nginx.conf" &
echo "Serving $root on http://127.0.0.1:$port/ (Ctrl-C stops)"
wait
