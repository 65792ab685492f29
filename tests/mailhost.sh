#!/usr/bin/env bash
# Test mail host for the tests (names, ports and users as in tests/MailHost.cs), loopback only:
# dnsmasq on 127.0.0.1:5353 answering MX mailhost.test -> localhost and no MX for nomx.test,
# postfix on port 25 delivering to ~/Maildir of alice and bob (unknown users get 550, AUTH through
# dovecot), dovecot serving the same mailboxes over IMAP (143) and POP3 (110) without TLS.
# Installs the Debian packages if missing; safe to run again (restarts only what changed).
set -euo pipefail

DOMAIN=mailhost.test
NOMX_DOMAIN=nomx.test
USERS="alice bob"
PASSWORD=mailtest-pass
DNS_PORT=5353
DNSMASQ_CONF=/etc/mailhost-dnsmasq.conf
DNSMASQ_PID=/run/mailhost-dnsmasq.pid

[ "$(id -u)" = 0 ] || { echo "mailhost.sh: must run as root" >&2; exit 1; }

# put_file PATH MODE: writes stdin to PATH; succeeds only when the content changed.
put_file() {
  local tmp; tmp=$(mktemp)
  cat >"$tmp"
  if cmp -s "$tmp" "$1"; then rm -f "$tmp"; return 1; fi
  install -m "$2" "$tmp" "$1"; rm -f "$tmp"
}

# alive PIDFILE NAME: the process in PIDFILE runs and is NAME (a killed one can linger as a zombie).
alive() {
  local pid; pid=$(cat "$1" 2>/dev/null) || return 1
  [ -n "$pid" ] && grep -qx "Name:[[:space:]]*$2" "/proc/$pid/status" 2>/dev/null \
    && ! grep -q '^State:[[:space:]]*Z' "/proc/$pid/status"
}

# --- packages (dnsmasq-base: the binary without the system service on port 53) ---
if ! dpkg -s dnsmasq-base postfix dovecot-imapd dovecot-pop3d >/dev/null 2>&1; then
  export DEBIAN_FRONTEND=noninteractive
  echo "postfix postfix/main_mailer_type select Local only" | debconf-set-selections
  echo "postfix postfix/mailname string $DOMAIN" | debconf-set-selections
  apt-get update -q
  apt-get install -y -q --no-install-recommends dnsmasq-base postfix dovecot-imapd dovecot-pop3d
fi
case "$(dovecot --version)" in
  2.3.*) ;;
  *) echo "mailhost.sh: dovecot $(dovecot --version) found, the config below is for 2.3" >&2; exit 1 ;;
esac

# "localhost" (the MX host) must reach the servers whichever address it resolves to: they listen
# on ::1 too when it exists.
listen=127.0.0.1; protocols=ipv4
if grep -qs '^0\{31\}1 ' /proc/net/if_inet6; then listen="127.0.0.1, ::1"; protocols=all; fi

# --- users: system users with home dirs for postfix's local delivery ---
passwd_lines=""
for u in $USERS; do
  id "$u" >/dev/null 2>&1 || useradd -m -s /usr/sbin/nologin "$u"
  passwd_lines+="$u:{PLAIN}$PASSWORD:$(id -u "$u"):$(id -g "$u")::$(getent passwd "$u" | cut -d: -f6)::"$'\n'
done

# --- dnsmasq ---
dns_changed=0
put_file "$DNSMASQ_CONF" 644 <<EOF && dns_changed=1
port=$DNS_PORT
listen-address=127.0.0.1
bind-interfaces
no-resolv
mx-host=$DOMAIN,localhost,10
local=/test/
host-record=$NOMX_DOMAIN,127.0.0.1
pid-file=$DNSMASQ_PID
user=root
EOF
if alive "$DNSMASQ_PID" dnsmasq && [ $dns_changed = 1 ]; then
  pid=$(cat "$DNSMASQ_PID"); kill "$pid"
  while alive "$DNSMASQ_PID" dnsmasq; do sleep 0.2; done
fi
alive "$DNSMASQ_PID" dnsmasq || dnsmasq --conf-file="$DNSMASQ_CONF"

# --- dovecot (2.3 syntax) ---
put_file /etc/dovecot/mailhost.passwd 640 <<<"${passwd_lines%$'\n'}" || true
chgrp dovecot /etc/dovecot/mailhost.passwd
dovecot_changed=0
put_file /etc/dovecot/dovecot.conf 644 <<EOF && dovecot_changed=1
# Test mail host (tests/mailhost.sh): IMAP and POP3 on loopback, no TLS, passwd-file users.
protocols = imap pop3
listen = $listen
ssl = no
disable_plaintext_auth = no
auth_mechanisms = plain login
mail_location = maildir:~/Maildir
log_path = /var/log/dovecot.log
passdb {
  driver = passwd-file
  args = /etc/dovecot/mailhost.passwd
}
userdb {
  driver = passwd-file
  args = /etc/dovecot/mailhost.passwd
}
service auth {
  unix_listener /var/spool/postfix/private/auth {
    mode = 0660
    user = postfix
    group = postfix
  }
}
EOF
if ! alive /run/dovecot/master.pid dovecot; then
  # dovecot takes a zombie's pid for a running master, and a killed master's children may still
  # hold the ports for a moment
  for i in $(seq 20); do
    rm -f /run/dovecot/master.pid
    if [ "$i" = 20 ]; then dovecot; elif dovecot 2>/dev/null; then break; fi
    sleep 0.5
  done
elif [ $dovecot_changed = 1 ]; then
  doveadm reload
fi

# --- postfix (after dovecot's auth socket is there: smtpd without it offers no AUTH) ---
for _ in $(seq 40); do [ -S /var/spool/postfix/private/auth ] && break; sleep 0.25; done
before=$(postconf -n; postconf -M)
postconf -e \
  "myhostname = $DOMAIN" \
  "mydestination = \$myhostname, localhost, localhost.localdomain" \
  "inet_interfaces = loopback-only" \
  "mynetworks = 127.0.0.0/8 [::1]/128" \
  "home_mailbox = Maildir/" \
  "mailbox_command =" \
  "smtpd_tls_security_level = none" \
  "smtpd_sasl_type = dovecot" \
  "smtpd_sasl_path = private/auth" \
  "smtpd_sasl_auth_enable = yes" \
  "smtpd_tls_auth_only = no" \
  "local_recipient_maps = proxy:unix:passwd.byname \$alias_maps" \
  "default_transport = error:this test host sends no mail off the machine" \
  "relay_transport = error:this test host sends no mail off the machine" \
  "maillog_file = /var/log/postfix.log" \
  "inet_protocols = $protocols"
postconf -F '*/*/chroot = n'   # no chroot: smtpd reaches /etc/hosts and the dovecot socket as is
[ -f /etc/aliases.db ] || newaliases
if ! postfix status >/dev/null 2>&1; then
  postfix start
elif [ "$before" != "$(postconf -n; postconf -M)" ]; then
  postfix stop
  while postfix status >/dev/null 2>&1; do sleep 0.2; done
  postfix start
fi

# --- wait for the four ports ---
for port in 25 110 143 $DNS_PORT; do
  for _ in $(seq 60); do
    if timeout 1 bash -c "exec 3<>/dev/tcp/127.0.0.1/$port" 2>/dev/null; then continue 2; fi
    sleep 0.5
  done
  echo "mailhost.sh: nothing answers on 127.0.0.1:$port" >&2
  exit 1
done
echo "mailhost.sh: mail host up (dns 127.0.0.1:$DNS_PORT, smtp 25, imap 143, pop3 110)"
