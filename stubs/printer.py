#!/usr/bin/env python3
"""Stand-in for the USB printer, which these machines do not have.

Written from the frame format in src/Dalrevex/Utils/Protocol.cs, the commands that
Bootloader.cs sends and the status codes in ErrorCode.cs; it is no copy of any firmware.
`python3 stubs/printer.py ROOT` lays out ROOT as the usblp driver would and serves until it
is ended; start the program with USB_ROOT=ROOT.
"""
import os
import pty
import sys
import tty

SWITCH_TO_BOOT = bytes([0x1F, 0xA0, 0xBE, 0x66, 0x88])
APP_BASE, APP_SIZE = 0x80A0000, 384 * 1024
FONT_BASE, FONT_SIZE = 0, 2 * 1024 * 1024
# Selector: (start address, contents).
AREAS = {0: (APP_BASE, bytearray(b"\xff" * APP_SIZE)), 1: (FONT_BASE, bytearray(b"\xff" * FONT_SIZE))}
INFO = "CO:stub,PR:stand-in,JA:%X,MS:%d,ZK:%X,ZS:%d" % (APP_BASE, APP_SIZE, FONT_BASE, FONT_SIZE)


def set_pid(uevent, pid):
    with open(uevent + ".new", "w") as f:
        f.write("DEVTYPE=usb_interface\nMODALIAS=usb:v09C6p%sd0100dc00dsc00dp00ic07isc01ip02in00\n" % pid)
    os.replace(uevent + ".new", uevent)


def frame(cmd, para):
    inner = bytes([cmd, 0, 0, 0, len(para) >> 8, len(para) & 0xFF]) + para
    head = bytes([0x1B, 0x10, len(inner) >> 8, len(inner) & 0xFF, 0, 0]) + inner
    return head + bytes([sum(head) & 0xFF])


def area_range(para):
    """Selector, big-endian start and end: returns (status, contents, base, start, end)."""
    if para[0] not in AREAS:
        return 3, None, 0, 0, 0
    base, mem = AREAS[para[0]]
    start, end = int.from_bytes(para[1:5], "big"), int.from_bytes(para[5:9], "big")
    if not base <= start <= end <= base + len(mem):
        return 5, None, 0, 0, 0
    return 0, mem, base, start, end


class Device:
    def __init__(self):
        self.erased = None  # (selector, start) of the last erase
        self.next_index = 0

    def answer(self, cmd, para):
        """Returns the reply parameters, status first (7, reboot, is handled by the caller)."""
        if cmd == 2:
            return b"\x00" + INFO.encode("ascii")
        if cmd in (3, 6):
            status, mem, base, start, end = area_range(para)
            if status:
                return bytes([status])
            if cmd == 3:
                mem[start - base:end - base] = b"\xff" * (end - start)
                self.erased, self.next_index = (para[0], start), 0
                return b"\x00"
            return b"\x00" + (sum(mem[start - base:end - base]) & 0xFFFFFFFF).to_bytes(4, "big")
        if cmd == 4:
            index, length = int.from_bytes(para[1:5], "big"), int.from_bytes(para[5:7], "big")
            if self.erased is None or self.erased[0] != para[0] or index != self.next_index:
                return b"\x07"
            base, mem = AREAS[para[0]]
            at = self.erased[1] + 256 * index - base
            if at + length > len(mem):
                return b"\x05"
            mem[at:at + length] = para[7:7 + length]
            self.next_index += 1
            return b"\x00"
        return b"\x01"


def main(root):
    sysdir = os.path.join(root, "sys/class/usbmisc/lp0/device")
    devdir = os.path.join(root, "dev/usb")
    os.makedirs(sysdir, exist_ok=True)
    os.makedirs(devdir, exist_ok=True)
    uevent = os.path.join(sysdir, "uevent")
    master, slave = pty.openpty()
    tty.setraw(slave)
    link = os.path.join(devdir, "lp0")
    if os.path.lexists(link):
        os.remove(link)
    os.symlink(os.ttyname(slave), link)
    set_pid(uevent, "0281")
    boot, device, buf = False, Device(), b""
    print("printer ready at %s (normal mode)" % root, flush=True)
    while True:
        buf += os.read(master, 4096)
        if not boot:
            if SWITCH_TO_BOOT in buf:
                boot, device, buf = True, Device(), b""
                set_pid(uevent, "0000")
            buf = buf[-len(SWITCH_TO_BOOT):]
            continue
        while len(buf) >= 4:
            if buf[0] != 0x1B or buf[1] != 0x10:
                buf = buf[1:]
                continue
            total = (buf[2] << 8 | buf[3]) + 7
            if len(buf) < total:
                break
            data, buf = buf[:total], buf[total:]
            if sum(data[:-1]) & 0xFF != data[-1] or total < 13:
                continue
            cmd, para = data[6], data[12:-1]
            if cmd == 7:
                boot, buf = False, b""
                set_pid(uevent, "0281")
                break
            reply = device.answer(cmd, para)
            os.write(master, frame(cmd, reply))


if __name__ == "__main__":
    main(sys.argv[1])
