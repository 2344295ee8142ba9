#!/usr/bin/env bash
# Stand-in for the Windows printer: Debian's CUPS with a cups-pdf queue named PDF (config.xml
# preferedPrinter), which System.Drawing.Printing reaches under Mono. Each job becomes a PDF in
# $HOME/PDF/ (cups-pdf's "Out"). Safe to run again: starts cupsd only when it is not running and adds
# the queue only when it is missing. Needs the Debian packages cups, printer-driver-cups-pdf.
set -e
export LC_ALL=C
running() { [ "$(lpstat -r 2>/dev/null)" = "scheduler is running" ]; }
if ! running; then
  /usr/sbin/cupsd
  for i in $(seq 50); do running && break; sleep 0.1; done
fi
lpstat -p PDF >/dev/null 2>&1 || lpadmin -p PDF -v cups-pdf:/ -E -m lsb/usr/cups-pdf/CUPS-PDF_opt.ppd
