#!/usr/bin/env bash
# Printer stand-in: starts CUPS when it is not running and adds two queues. ZD220t is raw, and its
# device is a listener on 127.0.0.1:9100 that stands in for the Zebra printer: it keeps what the
# last job sent in /tmp/zd220t.prn. PDF is printer-driver-cups-pdf's queue. Safe to run again.
set -e
pgrep -x cupsd >/dev/null || cupsd
for i in $(seq 50); do lpstat -r >/dev/null 2>&1 && break; sleep 0.2; done
pgrep -f 'TCP-LISTEN:9100' >/dev/null || setsid socat TCP-LISTEN:9100,bind=127.0.0.1,reuseaddr,fork \
  SYSTEM:'cat > /tmp/zd220t.part && mv /tmp/zd220t.part /tmp/zd220t.prn' </dev/null >/dev/null 2>&1 &
lpadmin -p ZD220t -E -v socket://127.0.0.1:9100 -m raw
lpadmin -p PDF -E -v cups-pdf:/ -m lsb/usr/cups-pdf/CUPS-PDF_noopt.ppd
