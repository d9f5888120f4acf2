#!/bin/bash
# Stand-in written for this project: the printer of DeviceService's SilentPrint. Starts the CUPS
# daemon (as root; Debian packages cups, cups-bsd) if it is not running and adds the queue NAME
# (SilentPrint unless given) whose device is the file FILE (/tmp/silentprint.out unless given):
# each job goes there as PostScript (the Generic PostScript driver). usage: start.sh [NAME [FILE]]
name=${1:-SilentPrint}
file=${2:-/tmp/silentprint.out}
grep -q '^FileDevice Yes' /etc/cups/cups-files.conf || echo 'FileDevice Yes' >> /etc/cups/cups-files.conf
pgrep -x cupsd > /dev/null || cupsd
for i in $(seq 20); do lpstat -r 2>/dev/null | grep -q 'is running' && break; sleep 0.5; done
touch "$file" && chmod 666 "$file"
lpadmin -p "$name" -E -v "file://$file" -m drv:///sample.drv/generic.ppd 2>/dev/null
lpstat -p "$name"
