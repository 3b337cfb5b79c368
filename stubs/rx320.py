#!/usr/bin/env python3
"""
Stand-in for the Ten-Tec RX-320 receiver (driver src/Drivers/TenTec/RX320.cs): binary commands,
each a letter, fixed-length data and CR. It keeps mode (M: '0' AM, '1' USB, '2' LSB, '3' CW), AGC
(G: '1' slow, '2' medium, '3' fast), filter (W: filter number 1..34), line-out (A 0 n) and speaker
(V 0 n) attenuation (0 loudest .. 63) and the tuning words (N: coarse, fine, BFO), from which it
works out the frequency it receives, as the receiver does: coarse/fine give the first mixer in
2.5 kHz steps + fine/5.46 Hz, 1250 Hz above that is the carrier in AM, and the BFO word
((offset + 8000) * 2.73) shifts it by the filter offset (up in USB, down in LSB and CW). Its
reference runs PPM parts per million off (default 48, what the driver corrects by default).
"X" CR is answered "X" hi lo CR with the signal level (big-endian); an unknown command gets "Z" CR.
Switched on ("power on" on stdin) it sends "DSP START" CR; switched off it answers nothing.
Start: python3 stubs/rx320.py [PPM]  (prints "PORT /dev/pts/N", then "RX <hex>" and
"CMD <what it did>"). Control lines on stdin: "signal N" (raw level 0..65535), "power on|off",
"quit".
"""
import math
import sys
from serial_standin import SerialStandIn

MODES = {0x30: "AM", 0x31: "USB", 0x32: "LSB", 0x33: "CW"}
AGCS = {0x31: "slow", 0x32: "medium", 0x33: "fast"}
WIDTHS = [5700, 5400, 5100, 4800, 4500, 4200, 3900, 3600, 3300, 3000, 2850, 2700, 2550, 2400, 2250,
          2100, 1950, 1800, 1650, 1500, 1350, 1200, 1050, 900, 750, 675, 600, 525, 450, 375, 330,
          300, 8000, 12000]          # filter 1..34
LENGTHS = {ord("N"): 8, ord("M"): 3, ord("G"): 3, ord("W"): 3, ord("A"): 4, ord("V"): 4,
           ord("C"): 4, ord("X"): 2}


class Rx320(SerialStandIn):
    binary = True

    def __init__(self, ppm):
        super().__init__()
        self.ppm = ppm
        self.pending = b""
        self.mode = "AM"
        self.agc = "slow"
        self.width = 5700
        self.tuning = None
        self.line_out = self.speaker = 63
        self.signal = 300
        self.powered = True

    def on_bytes(self, data):
        self.pending += data
        while self.pending:
            length = LENGTHS.get(self.pending[0])
            if length is None:
                end = self.pending.find(b"\r")
                if end < 0:
                    return
                command, self.pending = self.pending[:end + 1], self.pending[end + 1:]
                self.report_rx(command)
                if self.powered:
                    self.write(b"Z\r")
                continue
            if len(self.pending) < length:
                return
            command, self.pending = self.pending[:length], self.pending[length:]
            self.report_rx(command)
            if self.powered:
                self.on_command(command)

    def frequency(self):
        coarse, fine, bfo = self.tuning
        first = ((coarse - 18000) + fine / (2500 * 5.46)) * 2500.0
        offset = math.ceil(bfo / 2.73 - 8000 - 1e-9)
        sign = {"USB": 1, "LSB": -1, "CW": -1}.get(self.mode, 0)
        return int(round((first + 1250 - sign * offset) * (1 + self.ppm / 1e6)))

    def on_command(self, c):
        letter = chr(c[0])
        if letter == "N":
            self.tuning = ((c[1] << 8) | c[2], (c[3] << 8) | c[4], (c[5] << 8) | c[6])
            self.report("CMD frequency %d" % self.frequency())
        elif letter == "M" and c[1] in MODES:
            self.mode = MODES[c[1]]
            self.report("CMD mode " + self.mode)
        elif letter == "G" and c[1] in AGCS:
            self.agc = AGCS[c[1]]
            self.report("CMD agc " + self.agc)
        elif letter == "W" and 1 <= c[1] <= len(WIDTHS):
            self.width = WIDTHS[c[1] - 1]
            self.report("CMD filter %d" % self.width)
        elif letter in "AVC" and c[2] <= 63:
            if letter in "AC":
                self.line_out = c[2]
                self.report("CMD line-out %d" % c[2])
            if letter in "VC":
                self.speaker = c[2]
                self.report("CMD speaker %d" % c[2])
        elif letter == "X":
            self.write(bytes([0x58, (self.signal >> 8) & 0xFF, self.signal & 0xFF, 0x0D]))
        else:
            self.write(b"Z\r")

    def on_control(self, words):
        if words[0] == "signal":
            self.signal = max(0, min(65535, int(words[1])))
            self.report("OK signal")
        elif words[0] == "power":
            self.powered = words[1] == "on"
            if self.powered:
                self.write(b"DSP START\r")
            self.report("OK power")
        else:
            super().on_control(words)


if __name__ == "__main__":
    Rx320(float(sys.argv[1]) if len(sys.argv) > 1 else 48.0).run()
