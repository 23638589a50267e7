#!/usr/bin/env bash
# Starts throw-away mail servers for the automated email tests (Debian 12, run as root):
#   Dovecot  IMAPS (implicit TLS)      127.0.0.1:3993
#   Postfix  SMTPS (implicit TLS)      127.0.0.1:3465   SMTP AUTH required
#   Postfix  submission (STARTTLS)     127.0.0.1:3587   SMTP AUTH required
# Users: office@norvovan.test, customer@norvovan.test, password "norvovan-test".
# Mail to those two addresses is delivered via LMTP into Dovecot's Maildirs; anything else is rejected.
# The certificate (CN/SAN localhost + 127.0.0.1) is added to the system trust store.
# Re-runnable: a previous instance is stopped and all state (mailboxes, queue) is recreated empty.
set -euo pipefail

BASE=${NORVOVAN_MAIL_DIR:-/tmp/norvovan-test-mail}   # everything except the trusted cert lives here
PASSWORD=norvovan-test
USERS=(office@norvovan.test customer@norvovan.test)
IMAPS_PORT=3993 SMTPS_PORT=3465 SUBMISSION_PORT=3587
CA_FILE=/usr/local/share/ca-certificates/norvovan-test-mail.crt

[ "$(id -u)" = 0 ] || { echo "must run as root" >&2; exit 1; }

# --- 1. packages ---------------------------------------------------------------------------------
export DEBIAN_FRONTEND=noninteractive
PACKAGES=(dovecot-imapd dovecot-lmtpd postfix openssl ca-certificates)
all_installed() {
  for p in "${PACKAGES[@]}"; do
    dpkg-query -W -f='${db:Status-Status}' "$p" 2>/dev/null | grep -qx installed || return 1
  done
}
if ! all_installed; then
  # No system-wide postfix configuration, and keep package scripts from starting system daemons.
  echo "postfix postfix/main_mailer_type select No configuration" | debconf-set-selections
  if [ ! -e /usr/sbin/policy-rc.d ]; then
    printf '#!/bin/sh\nexit 101\n' > /usr/sbin/policy-rc.d && chmod 755 /usr/sbin/policy-rc.d
    trap 'rm -f /usr/sbin/policy-rc.d' EXIT
  fi
  apt_install() { apt-get install -y --no-install-recommends "${PACKAGES[@]}"; }
  apt_install || { apt-get update && apt_install; }
fi

# --- 2. stop a previous instance and recreate the folder -----------------------------------------
[ -f "$BASE/dovecot/dovecot.conf" ] && dovecot -c "$BASE/dovecot/dovecot.conf" stop 2>/dev/null || true
[ -f "$BASE/postfix/conf/main.cf" ] && postfix -c "$BASE/postfix/conf" stop 2>/dev/null || true
for pidfile in "$BASE/dovecot/run/master.pid" "$BASE/postfix/queue/pid/master.pid"; do   # safety net
  [ -f "$pidfile" ] && kill "$(tr -dc 0-9 < "$pidfile")" 2>/dev/null || true
done
sleep 1
rm -rf "$BASE"
mkdir -p "$BASE"/{tls,dovecot,mail,postfix/conf,postfix/queue}
chmod 755 "$BASE" "$BASE/mail"          # dovecot's mail user and postfix must be able to traverse
chown mail:mail "$BASE/mail"

# --- 3. self-signed certificate for localhost, trusted system-wide -------------------------------
openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=localhost" \
  -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" -addext "extendedKeyUsage=serverAuth" \
  -keyout "$BASE/tls/key.pem" -out "$BASE/tls/cert.pem" 2>/dev/null
chmod 600 "$BASE/tls/key.pem"
cp "$BASE/tls/cert.pem" "$CA_FILE"
update-ca-certificates >/dev/null

# --- 4. Dovecot: IMAPS, LMTP and SASL auth for postfix ---------------------------------------------
QUEUE=$BASE/postfix/queue            # postfix (chroot-free) finds the dovecot sockets in $QUEUE/private
install -d -o postfix -g postfix -m 700 "$QUEUE/private" "$BASE/postfix/data"
: > "$BASE/dovecot/users"
for u in "${USERS[@]}"; do echo "$u:{PLAIN}$PASSWORD" >> "$BASE/dovecot/users"; done
cat > "$BASE/dovecot/dovecot.conf" <<EOF
instance_name = norvovan-test-mail
base_dir = $BASE/dovecot/run
state_dir = $BASE/dovecot/state
log_path = $BASE/dovecot/dovecot.log
protocols = imap lmtp
listen = 127.0.0.1
ssl = required
ssl_cert = <$BASE/tls/cert.pem
ssl_key = <$BASE/tls/key.pem
auth_mechanisms = plain login
first_valid_uid = 1
mail_uid = mail
mail_gid = mail
mail_location = maildir:~/Maildir
postmaster_address = postmaster@localhost
passdb {
  driver = passwd-file
  args = scheme=PLAIN username_format=%u $BASE/dovecot/users
}
userdb {
  driver = static
  args = uid=mail gid=mail home=$BASE/mail/%d/%n
}
service imap-login {
  inet_listener imap {
    port = 0
  }
  inet_listener imaps {
    port = $IMAPS_PORT
    ssl = yes
  }
}
service lmtp {
  unix_listener $QUEUE/private/dovecot-lmtp {
    user = postfix
    group = postfix
    mode = 0600
  }
}
service anvil {   # no growing per-IP delays after failed logins (tests use wrong passwords on purpose)
  unix_listener anvil-auth-penalty {
    mode = 0
  }
}
service auth {
  unix_listener $QUEUE/private/auth {
    user = postfix
    group = postfix
    mode = 0660
  }
}
EOF
# daemons must not inherit our stdout/stderr (a CI pipe would never close)
run_daemon() { "$@" </dev/null >"$BASE/start.log" 2>&1 || { cat "$BASE/start.log" >&2; exit 1; }; }
run_daemon dovecot -c "$BASE/dovecot/dovecot.conf"

# --- 5. Postfix: separate instance, smtps + submission only, delivers via LMTP ---------------------
cat > "$BASE/postfix/conf/main.cf" <<EOF
compatibility_level = 3.6
queue_directory = $QUEUE
data_directory = $BASE/postfix/data
command_directory = /usr/sbin
daemon_directory = /usr/lib/postfix/sbin
shlib_directory = /usr/lib/postfix
meta_directory = /etc/postfix
mail_owner = postfix
setgid_group = postdrop
maillog_file = $BASE/postfix/postfix.log
maillog_file_prefixes = $BASE
myhostname = localhost
mydomain = localhost
myorigin = localhost
mydestination =
mynetworks = 127.0.0.1/32
inet_interfaces = 127.0.0.1
inet_protocols = ipv4
alias_maps =
alias_database =
# only the two test mailboxes exist; nothing is relayed to the outside world
virtual_mailbox_domains = norvovan.test
virtual_mailbox_maps = texthash:$BASE/postfix/conf/mailboxes
virtual_transport = lmtp:unix:private/dovecot-lmtp
relay_domains =
default_transport = error:no relaying from the test mail server
relay_transport = error:no relaying from the test mail server
smtpd_relay_restrictions = reject_unauth_destination
smtpd_client_restrictions = permit_sasl_authenticated, reject
smtpd_sasl_auth_enable = yes
smtpd_sasl_type = dovecot
smtpd_sasl_path = private/auth
smtpd_tls_auth_only = yes
smtpd_tls_security_level = encrypt
smtpd_tls_chain_files = $BASE/tls/key.pem, $BASE/tls/cert.pem
EOF
for u in "${USERS[@]}"; do echo "$u OK"; done > "$BASE/postfix/conf/mailboxes"
cat > "$BASE/postfix/conf/master.cf" <<EOF
# service   type  private unpriv chroot wakeup maxproc command
127.0.0.1:$SMTPS_PORT inet n - n - - smtpd -o smtpd_tls_wrappermode=yes
127.0.0.1:$SUBMISSION_PORT inet n - n - - smtpd
pickup    unix  n       -       n       60      1       pickup
cleanup   unix  n       -       n       -       0       cleanup
qmgr      unix  n       -       n       300     1       qmgr
tlsmgr    unix  -       -       n       1000?   1       tlsmgr
rewrite   unix  -       -       n       -       -       trivial-rewrite
bounce    unix  -       -       n       -       0       bounce
defer     unix  -       -       n       -       0       bounce
trace     unix  -       -       n       -       0       bounce
verify    unix  -       -       n       -       1       verify
flush     unix  n       -       n       1000?   0       flush
proxymap  unix  -       -       n       -       -       proxymap
smtp      unix  -       -       n       -       -       smtp
relay     unix  -       -       n       -       -       smtp
showq     unix  n       -       n       -       -       showq
error     unix  -       -       n       -       -       error
retry     unix  -       -       n       -       -       error
discard   unix  -       -       n       -       -       discard
lmtp      unix  -       -       n       -       -       lmtp
anvil     unix  -       -       n       -       1       anvil
scache    unix  -       -       n       -       1       scache
postlog   unix-dgram n  -       n       -       1       postlogd
EOF
run_daemon postfix -c "$BASE/postfix/conf" start

# --- 6. wait until all ports accept TLS connections with a certificate trusted by the system --------
tls_ok() { timeout 5 openssl s_client -brief -verify_return_error -servername localhost -verify_hostname localhost "$@" </dev/null >/dev/null 2>&1; }
for target in "-connect 127.0.0.1:$IMAPS_PORT" "-connect 127.0.0.1:$SMTPS_PORT" "-starttls smtp -connect 127.0.0.1:$SUBMISSION_PORT"; do
  for _ in $(seq 30); do tls_ok $target && continue 2; sleep 0.5; done
  echo "ERROR: no verified TLS on $target (logs: $BASE/dovecot/dovecot.log, $BASE/postfix/postfix.log)" >&2
  exit 1
done

cat <<EOF
Test mail servers are running (state and logs in $BASE):
  IMAPS       localhost:$IMAPS_PORT  (implicit TLS)
  SMTPS       localhost:$SMTPS_PORT  (implicit TLS, AUTH required)
  Submission  localhost:$SUBMISSION_PORT  (STARTTLS, AUTH required)
  Users       ${USERS[*]}  password: $PASSWORD
  Certificate $CA_FILE (trusted via update-ca-certificates)
EOF
