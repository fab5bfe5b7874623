#!/bin/sh
# Stand-in for the gateway cdb installer: "cdbinstaller.bat -g usb -p <id>" installs cdb on the
# attached gateway device <id> (an id in GW_DEVICES), leaving the marker cdb_installed_<id> in the
# working folder for the stand-in server; any other device fails. GW_INSTALL_SECONDS plays a slow
# device connection, GW_INSTALL_PROGRESS=<n> prints n progress lines.
[ "$1 $2 $3" = "-g usb -p" ] && [ -n "$4" ] || { echo "no gateway device given" >&2; exit 2; }
for id in $GW_DEVICES; do
    [ "$id" = "$4" ] && sleep "${GW_INSTALL_SECONDS:-0}" && seq -f "installing cdb on $4: block %g" "${GW_INSTALL_PROGRESS:-0}" &&
        touch "cdb_installed_$4" && exit 0
done
echo "gateway device $4 is not attached" >&2
exit 1
