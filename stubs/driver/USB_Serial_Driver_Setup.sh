#!/bin/sh
# driver: stand-in for the vendor's USB-serial driver installer (a host program, not rebuilt here). The program runs
# it as Driver/USB_Serial_Driver_Setup.exe beside itself; it records that it ran, in USB_Serial_Driver_Setup.log
# beside itself, and exits 0.
echo "$(date '+%Y-%m-%d %H:%M:%S') USB-serial driver installed" >> "$(dirname "$0")/USB_Serial_Driver_Setup.log"
exit 0
