#!/usr/bin/env bash
# Serves AspApp under Mono's ASP.NET: fastcgi-mono-server4 behind nginx, both on 127.0.0.1.
# Lays out the site (Web.config; bin/ with EVDEZA.Connection.dll and the App server's App.dll), then
# serves until it is stopped (Ctrl-C or SIGTERM), and stops both servers when it ends.
# Settings: SITE_PORT (HTTP, default 8080), SITE_FASTCGI_PORT (default SITE_PORT + 1), SITE_DIR.
set -euo pipefail
root=$(cd "$(dirname "$0")/../.." && pwd)
port=${SITE_PORT:-8080}
fastcgi_port=${SITE_FASTCGI_PORT:-$((port + 1))}
site=${SITE_DIR:-$root/examples/Site/bin/site}

dotnet build -nologo -v q "$root/examples/App/App.csproj" >&2
mkdir -p "$site/bin"
cp "$root/src/EVDEZA/Connection/IIS/Web.config" "$site/"
cp "$root/examples/App/bin/Debug/net48/App.dll" "$root/examples/App/bin/Debug/net48/EVDEZA.Connection.dll" "$site/bin/"

cat > "$site/nginx.conf" <<CONF
daemon off;
pid $site/nginx.pid;
error_log $site/nginx-error.log;
events {}
http {
    access_log off;
    server {
        listen 127.0.0.1:$port;
        root $site;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_pass 127.0.0.1:$fastcgi_port;
        }
    }
}
CONF

pids=()
stop() { kill "${pids[@]}" 2>/dev/null || true; wait 2>/dev/null || true; }
trap stop EXIT
trap 'exit 0' INT TERM
MONO_IOMAP=all fastcgi-mono-server4 /applications=/:"$site" /socket=tcp:127.0.0.1:"$fastcgi_port" &
pids+=($!)
nginx -e "$site/nginx-error.log" -c "$site/nginx.conf" &
pids+=($!)
echo "AspApp is served on http://127.0.0.1:$port/" >&2
wait
