#!/usr/bin/env python3
"""
Stand-in for the old 5-byte Yaesu CAT: FT-840/890/900/990 transceivers and the FRG-8800 receiver
(FT900.cs, FRG8800.cs). 4800 8N2 on a pseudo-terminal; every command is a 5-byte block with the
opcode last. It keeps frequency (BCD, lowest pair first, 10 Hz steps) and mode as it is told,
answers the status (opcode 0x10), meter (0xF7) and flags (0xFA) reads (the FRG-8800 answers
nothing), and reports each block as "RX <hex>" followed by "CMD <what it did>".
Start: python3 stubs/oldyaesu.py FT-900|FT-990|FT-840|FT-890|FRG-8800
Control lines on stdin: "smeter N", "swr 1|0" (high-SWR flag), "quit".
"""
import sys
from serial_standin import SerialStandIn

MODE_NAMES = ["LSB", "USB", "CW", "CW-N", "AM", "AM-N", "FM", "FM-N"]
FRG_MODES = {0x00: "AM", 0x08: "AM-N", 0x01: "LSB", 0x02: "USB", 0x03: "CW", 0x0B: "CW-N", 0x04: "FM", 0x0C: "FM-N"}


def bcd_frequency(block):
    """Four BCD bytes, lowest pair first, in 10 Hz steps -> Hz."""
    digits = "".join("%02X" % b for b in reversed(block[:4]))
    return int(digits) * 10


class OldYaesu(SerialStandIn):
    binary = True

    def __init__(self, model):
        super().__init__()
        self.model = model
        self.vfo = [7074000, 14074000]
        self.mode = [1, 1]   # set-mode codes, per VFO
        self.active = 0
        self.tx = self.locked = self.split = self.tuner = self.tuning = self.high_swr = False
        self.smeter = 120
        self.cat = self.power = False
        self.pending = b""

    def on_bytes(self, data):
        self.pending += data
        while len(self.pending) >= 5:
            block, self.pending = self.pending[:5], self.pending[5:]
            self.report_rx(block)
            (self.frg_command if self.model == "FRG-8800" else self.command)(block)

    def frg_command(self, block):
        op, p = block[4], block[3]
        if op == 0x01:
            self.vfo[0] = bcd_frequency(block)
            self.report("CMD frequency %d" % self.vfo[0])
        elif op == 0x00:
            self.cat = p != 0x80
            self.report("CMD cat %s" % ("on" if self.cat else "off"))
        elif op == 0x80 and p in (0xFE, 0xFF):
            self.power = p == 0xFE
            self.report("CMD power %s" % ("on" if self.power else "off"))
        elif op == 0x80 and p in FRG_MODES:
            self.report("CMD mode %s" % FRG_MODES[p])
        else:
            self.report("CMD unknown")

    def command(self, block):
        op, p = block[4], block[3]
        if op == 0x0A:
            self.vfo[self.active] = bcd_frequency(block)
            self.report("CMD frequency %d" % self.vfo[self.active])
        elif op == 0x0C:
            self.mode[self.active] = p
            self.report("CMD mode %s" % MODE_NAMES[p % 8])
        elif op == 0x10:
            self.write(self.status())
        elif op == 0xF7:
            self.write(bytes([self.smeter, self.smeter, self.smeter, self.smeter, 0xF7]))
        elif op == 0xFA:
            self.write(self.flags())
        elif op == 0x0F:
            self.tx = p == 1
            self.report("CMD tx %d" % p)
        elif op == 0x05:
            self.active = p
            self.report("CMD vfo %s" % "AB"[p])
        elif op == 0x85:
            self.vfo[1], self.mode[1] = self.vfo[0], self.mode[0]
            self.report("CMD a=b")
        elif op == 0x04:
            self.locked = p == 1
            self.report("CMD lock %d" % p)
        elif op == 0x01:
            self.split = p == 1
            self.report("CMD split %d" % p)
        elif op == 0x81:
            self.tuner = p == 1
            self.report("CMD tuner %d" % p)
        elif op == 0x82:
            self.report("CMD tune")
        elif op == 0x8C:
            self.report("CMD bandwidth %d" % p)
        elif op == 0x0E:
            self.report("CMD pacing %d" % p)
        else:
            self.report("CMD unknown")

    def vfo_record(self, index, size, mode_at):
        record = bytearray(size)
        steps = self.vfo[index] // 10
        record[1:4] = steps.to_bytes(3, "big")
        record[mode_at] = [0, 1, 2, 2, 3, 3, 4, 4][self.mode[index] % 8]
        return bytes(record)

    def status(self):
        if self.model == "FT-990":
            return self.vfo_record(0, 16, 7) + self.vfo_record(1, 16, 7)
        return self.vfo_record(0, 9, 6) + self.vfo_record(1, 9, 6)

    def flags(self):
        f = bytearray(5)
        f[4] = 0xFA
        if self.model == "FT-990":
            f[0] = self.split << 0 | self.active << 1 | self.tuning << 4 | self.tx << 7
            f[1] = self.locked << 3
            f[2] = self.tuner << 6
        else:
            f[0] = self.locked << 0 | self.split << 2 | self.active << 6
            f[1] = self.tuning << 5 | self.high_swr << 6
            f[2] = self.tuner << 5 | self.tx << 7
        return bytes(f)

    def on_control(self, words):
        if words[0] == "smeter":
            self.smeter = int(words[1])
        elif words[0] == "swr":
            self.high_swr = words[1] == "1"
        else:
            return super().on_control(words)
        self.report("OK " + words[0])


if __name__ == "__main__":
    OldYaesu(sys.argv[1] if len(sys.argv) > 1 else "FT-900").run()
