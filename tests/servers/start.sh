#!/usr/bin/env bash
# Installs (when missing) and starts the test servers on 127.0.0.1: SFTP, FTP/FTPS, WebDAV, S3, PostgreSQL.
# Idempotent; run as root. Ports, users and passwords: servers.env beside this file.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
set -a; . "$here/servers.env"; set +a
state=/var/tmp/bm-servers
mkdir -p "$state"

up() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
wait_port() {
  for _ in $(seq 100); do up "$1" && return 0; sleep 0.2; done
  echo "$2 did not answer on port $1; see $state/*.log" >&2; return 1
}

need=()
for p in openssh-server:/usr/sbin/sshd sshpass:/usr/bin/sshpass apache2:/usr/sbin/apache2 \
         apache2-utils:/usr/bin/htpasswd python3-pyftpdlib:/usr/lib/python3/dist-packages/pyftpdlib \
         python3-openssl:/usr/lib/python3/dist-packages/OpenSSL openssl:/usr/bin/openssl npm:/usr/bin/npm \
         python3-cryptography:/usr/lib/python3/dist-packages/cryptography; do
  [ -e "${p#*:}" ] || need+=("${p%%:*}")
done
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq --no-install-recommends "${need[@]}" >/dev/null
fi

# SFTP: a separate sshd with its own config; the user's home folder is the root.
id "$BM_SFTP_USER" >/dev/null 2>&1 || useradd -m -s /bin/bash "$BM_SFTP_USER"
echo "$BM_SFTP_USER:$BM_SFTP_PASSWORD" | chpasswd
if ! up "$BM_SFTP_PORT"; then
  ssh-keygen -A >/dev/null
  mkdir -p /run/sshd
  cat > "$state/sshd_config" <<CONF
Port $BM_SFTP_PORT
ListenAddress 127.0.0.1
PidFile $state/sshd.pid
PasswordAuthentication yes
KbdInteractiveAuthentication no
UsePAM no
AllowUsers $BM_SFTP_USER
Subsystem sftp internal-sftp
ForceCommand internal-sftp
CONF
  /usr/sbin/sshd -f "$state/sshd_config" -E "$state/sshd.log"
  wait_port "$BM_SFTP_PORT" SFTP
fi

# FTP, explicit FTPS and implicit FTPS: one pyftpdlib process, self-signed certificate.
if ! up "$BM_FTP_PORT"; then
  mkdir -p "$state/ftp"
  [ -s "$BM_FTPS_CERT" ] || openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=127.0.0.1 \
    -addext subjectAltName=IP:127.0.0.1 -keyout "$state/ftp.key" -out "$BM_FTPS_CERT" 2>/dev/null
  nohup /usr/bin/python3 "$here/ftp_server.py" "$state/ftp" "$BM_FTPS_CERT" "$state/ftp.key" > "$state/ftp.log" 2>&1 &
  wait_port "$BM_FTP_PORT" FTP
  wait_port "$BM_FTPS_PORT" FTPS
  wait_port "$BM_FTPS_IMPLICIT_PORT" "implicit FTPS"
fi

# WebDAV: its own apache2 instance (mod_dav, dav_fs) with basic authentication.
dav_port=${BM_WEBDAV_URL#http://127.0.0.1:}; dav_port=${dav_port%%/*}
if ! up "$dav_port"; then
  mkdir -p "$state/dav" "$state/davlock"
  chown www-data:www-data "$state/dav" "$state/davlock"
  htpasswd -bc "$state/dav.passwd" "$BM_WEBDAV_USER" "$BM_WEBDAV_PASSWORD" 2>/dev/null
  m=/usr/lib/apache2/modules
  cat > "$state/httpd.conf" <<CONF
ServerRoot /etc/apache2
ServerName 127.0.0.1
Listen 127.0.0.1:$dav_port
PidFile $state/httpd.pid
ErrorLog $state/httpd.log
User www-data
Group www-data
LoadModule mpm_event_module $m/mod_mpm_event.so
LoadModule authn_core_module $m/mod_authn_core.so
LoadModule authn_file_module $m/mod_authn_file.so
LoadModule authz_core_module $m/mod_authz_core.so
LoadModule authz_user_module $m/mod_authz_user.so
LoadModule auth_basic_module $m/mod_auth_basic.so
LoadModule alias_module $m/mod_alias.so
LoadModule dav_module $m/mod_dav.so
LoadModule dav_fs_module $m/mod_dav_fs.so
DavLockDB $state/davlock/lock
Alias /dav $state/dav
<Directory $state/dav>
  Dav On
  AuthType Basic
  AuthName dav
  AuthUserFile $state/dav.passwd
  Require valid-user
</Directory>
CONF
  /usr/sbin/apache2 -f "$state/httpd.conf" -k start
  wait_port "$dav_port" WebDAV
fi

# S3: s3rver from npm, kept outside the work tree; the bucket is made at start.
s3_port=${BM_S3_URL##*:}
if ! up "$s3_port"; then
  [ -x "$state/npm/node_modules/.bin/s3rver" ] ||
    npm install --no-audit --no-fund --silent --prefix "$state/npm" s3rver@3.7.1 >/dev/null
  # s3rver 3.7.1 leaves "%2F" of x-amz-copy-source undecoded (decodeURI): CopyObject from the AWS SDK fails.
  sed -i 's/decodeURI(ctx.headers/decodeURIComponent(ctx.headers/' "$state/npm/node_modules/s3rver/lib/controllers/object.js"
  # Its continuation tokens use DES, which OpenSSL 3 offers only through the legacy provider.
  nohup node --openssl-legacy-provider "$state/npm/node_modules/.bin/s3rver" -d "$state/s3" -a 127.0.0.1 -p "$s3_port" -s \
    --configure-bucket "$BM_S3_BUCKET" > "$state/s3.log" 2>&1 &
  wait_port "$s3_port" S3
fi

# 1C stand-in (stubs/1cv8), in a folder the trusted-path rule accepts.
install -D -m 755 "$here/../../stubs/1cv8/1cv8" /opt/bm-stubs/1cv8/1cv8

# Update site stand-in (stubs/update-site): the signed manifest and the stand-in installer.
site_port=${BM_UPDATE_SITE_URL#http://127.0.0.1:}; site_port=${site_port%%/*}
if ! up "$site_port"; then
  nohup /usr/bin/python3 "$here/../../stubs/update-site/server.py" "$BM_UPDATE_KEY" "$site_port" > "$state/update-site.log" 2>&1 &
  wait_port "$site_port" "update site"
fi

# Licence service stand-in (stubs/license-service): refuses every request.
lic_port=${BM_LICENSE_URL#http://127.0.0.1:}; lic_port=${lic_port%%/*}
if ! up "$lic_port"; then
  nohup /usr/bin/python3 "$here/../../stubs/license-service/server.py" "$lic_port" > "$state/license-service.log" 2>&1 &
  wait_port "$lic_port" "licence service"
fi

# PostgreSQL
[ -f "$here/postgres.sh" ] && bash "$here/postgres.sh"
echo "test servers up (servers.env)"
