#!/usr/bin/env python3
# Plain stand-in for the PIC bootloader device, so that PICFlash can run on a machine without one.
# It is not part of PICFlash. Usage: python3 stubs/device.py NAME IMAGE
# It links NAME (such as COM7) in the working folder to a pseudo-terminal. Each time the port is
# opened it sends a 12-byte ATR, then answers each read request (05 80, then the 24-bit address
# high byte first) with the image's 256-byte block from that address, FF past the image's end.
import os, pty, select, signal, sys, time

ATR = b"PIC BOOT 1.0"

name, image = sys.argv[1], open(sys.argv[2], "rb").read()
master, slave = pty.openpty()
path = os.ttyname(slave)
os.close(slave)  # the master side shows POLLHUP while no one holds the slave open
if os.path.lexists(name):
   os.remove(name)
os.symlink(path, name)
signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
poller = select.poll()
poller.register(master, select.POLLIN)
try:
   while True:
      while any(events & select.POLLHUP for _, events in poller.poll(0)):
         time.sleep(0.05)  # wait for the program to open the port
      time.sleep(0.2)  # let the program finish setting up the port
      os.write(master, ATR)
      buf = b""
      while True:
         events = poller.poll()[0][1]
         if events & select.POLLIN:
            try:
               buf += os.read(master, 256)
            except OSError:
               pass
         if events & select.POLLHUP:
            break
         while len(buf) >= 5:
            request, buf = buf[:5], buf[5:]
            if request[:2] == b"\x05\x80":
               addr = int.from_bytes(request[2:], "big")
               os.write(master, image[addr:addr + 256].ljust(256, b"\xff"))
finally:
   os.remove(name)
