#!/usr/bin/env python3
# Stand-in: plays one BLED112 dongle (BGAPI over its serial port) with one logger in range,
# "BLE Logger", that offers the gp service and its MIRORIA characteristic (notify and write).
# It answers the commands the driver sends, advertises while discovering, serves the logger's
# GATT table, and echoes each whole MIRORIA packet written to the characteristic back as
# notifications. Usage: bled112.py PTY (the far end of the pty pair); prints "ready" once open.
# Standard input: the line "drop" loses the link while the logger is half way through a packet.
import os, select, struct, sys, time

ADDRESS = bytes([0xCC, 0xBB, 0xAA, 0x80, 0x07, 0x00])  # least significant byte first
GP_SERVICE = bytes.fromhex("66215992CEBB4E2A912D720154727A54")[::-1]
MIRORIA = bytes.fromhex("DCD78097D0AA40FAB8C28884BE35B61F")[::-1]
NAME = b"BLE Logger"
# The logger's attribute table: handle -> (type UUID, value); each connection starts from it. Declaration properties 0x18 =
# write (0x08) and notify (0x10); the value sits at handle 3, its client config at 4.
ATTRIBUTES = {
    1: (struct.pack("<H", 0x2800), GP_SERVICE),
    2: (struct.pack("<H", 0x2803), bytes([0x18]) + struct.pack("<H", 3) + MIRORIA),
    3: (MIRORIA, b""),
    4: (struct.pack("<H", 0x2902), b"\x00\x00"),
}
CONN = 0


class Dongle:
    def __init__(self, fd):
        self.fd = fd
        self.scanning = False
        self.connected = False
        self.fragments = []
        self.attributes = dict(ATTRIBUTES)

    def send(self, event, cls, cid, payload=b""):
        head = (0x80 if event else 0) | (len(payload) >> 8 & 7)
        os.write(self.fd, bytes([head, len(payload) & 0xFF, cls, cid]) + payload)

    def advertise(self):
        # Advert (type 0: flags, complete 128-bit list) then scan response (type 4: name).
        adv = bytes([2, 0x01, 0x06, 17, 0x07]) + GP_SERVICE
        rsp = bytes([len(NAME) + 1, 0x09]) + NAME
        for kind, data in ((0, adv), (4, rsp)):
            self.send(True, 6, 0, struct.pack("<bB", -50, kind) + ADDRESS + bytes([0, 0xFF, len(data)]) + data)

    def complete(self, handle=0):
        self.send(True, 4, 1, struct.pack("<BHH", CONN, 0, handle))

    def command(self, cls, cid, p):
        ok = struct.pack("<H", 0)
        if (cls, cid) == (0, 0):  # system_reset: no response
            self.scanning = self.connected = False
        elif (cls, cid) == (6, 7):  # gap_set_scan_parameters
            self.send(False, 6, 7, ok)
        elif (cls, cid) == (6, 2):  # gap_discover
            self.scanning = True
            self.send(False, 6, 2, ok)
        elif (cls, cid) == (6, 4):  # gap_end_procedure
            self.scanning = False
            self.send(False, 6, 4, ok)
        elif (cls, cid) == (6, 3):  # gap_connect_direct: only the logger's address answers
            self.scanning = False
            self.send(False, 6, 3, ok + bytes([CONN]))
            if p[0:6] == ADDRESS and not self.connected:
                self.connected = True
                self.attributes = dict(ATTRIBUTES)
                self.fragments = []
                self.send(True, 3, 0, struct.pack("<BB", CONN, 0x05) + ADDRESS + struct.pack("<BHHHB", 0, 60, 100, 0, 0xFF))
        elif (cls, cid) == (3, 0):  # connection_disconnect
            self.send(False, 3, 0, bytes([p[0]]) + ok)
            if self.connected:
                self.connected = False
                self.send(True, 3, 4, struct.pack("<BH", CONN, 0x0216))
        elif (cls, cid) in ((4, 1), (4, 2)):  # read_by_group_type / read_by_type
            conn, start, end, n = struct.unpack_from("<BHHB", p)
            kind = p[6:6 + n]
            self.send(False, 4, cid, bytes([conn]) + ok)
            table = self.attributes
            handles = sorted(table)
            for h in handles:
                if start <= h <= end and table[h][0] == kind:
                    value = table[h][1]
                    if cid == 1:
                        # A group runs to the handle before the next group of its type.
                        later = [x for x in handles if x > h and table[x][0] == kind]
                        last = later[0] - 1 if later else handles[-1]
                        self.send(True, 4, 2, struct.pack("<BHHB", conn, h, last, len(value)) + value)
                    else:
                        self.send(True, 4, 5, struct.pack("<BHBB", conn, h, 3, len(value)) + value)
            self.complete()
        elif (cls, cid) == (4, 3):  # find_information
            conn, start, end = struct.unpack_from("<BHH", p)
            self.send(False, 4, 3, bytes([conn]) + ok)
            for h in sorted(self.attributes):
                if start <= h <= end:
                    kind = self.attributes[h][0]
                    self.send(True, 4, 4, struct.pack("<BHB", conn, h, len(kind)) + kind)
            self.complete()
        elif (cls, cid) in ((4, 5), (4, 6)):  # attribute_write (acknowledged) / write_command
            conn, handle, n = struct.unpack_from("<BHB", p)
            data = p[4:4 + n]
            self.send(False, 4, cid, bytes([conn]) + ok)
            if handle in self.attributes:
                self.attributes[handle] = (self.attributes[handle][0], data)
            if cid == 5:
                self.complete(handle)
            elif handle == 3:
                self.written(data)

    def drop(self):
        # The first fragment of a two-fragment packet goes out, then the link is lost (0x0208,
        # supervision timeout).
        if self.connected:
            self.connected = False
            f = bytes([0x55, 0x00]) + bytes(18)
            self.send(True, 4, 5, struct.pack("<BHBB", CONN, 3, 1, len(f)) + f)
            self.send(True, 3, 4, struct.pack("<BH", CONN, 0x0208))

    def written(self, data):
        # MIRORIA fragment: packet id, last flag (bit 7) with fragment number, payload. Once the
        # last one arrives the packet's fragments go back as notifications when enabled.
        if len(data) >= 2 and data[1] & 0x7F == 0:
            self.fragments = []
        if len(data) < 2 or (data[1] & 0x7F) != len(self.fragments):
            self.fragments = []
            return
        self.fragments.append(data)
        if data[1] & 0x80:
            if self.attributes[4][1][:1] == b"\x01":
                for f in self.fragments:
                    self.send(True, 4, 5, struct.pack("<BHBB", CONN, 3, 1, len(f)) + f)
            self.fragments = []


def main():
    fd = os.open(sys.argv[1], os.O_RDWR | os.O_NOCTTY)
    dongle = Dongle(fd)
    print("ready", flush=True)
    buf = b""
    last = 0.0
    inputs = [fd, sys.stdin]
    while True:
        ready = select.select(inputs, [], [], 0.1)[0]
        if sys.stdin in ready:
            line = sys.stdin.readline()
            if not line:
                inputs.remove(sys.stdin)
            elif line.strip() == "drop":
                dongle.drop()
        if fd in ready:
            buf += os.read(fd, 4096)
            while len(buf) >= 4:
                n = (buf[0] & 7) << 8 | buf[1]
                if len(buf) < 4 + n:
                    break
                dongle.command(buf[2], buf[3], buf[4:4 + n])
                buf = buf[4 + n:]
        if dongle.scanning and time.time() - last >= 0.1:
            dongle.advertise()
            last = time.time()


if __name__ == "__main__":
    main()
