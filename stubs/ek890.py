#!/usr/bin/env python3
"""
Stand-in for the Rohde & Schwarz EK890 receiver and the XK85x transceivers (driver
src/Drivers/RohdeSchwarz/EK890.cs): 7E1, each command framed LF <command> CR, answers framed the
same way. MODEL is EK890, XK853, XK854, XK857, XK858 or XK852.
EK890/XK853..858: it keeps frequency (F<Hz>[,<TX Hz>] for split), mode (I: 1 AM, 2 USB, 3 LSB,
4 FAX1, 5 CW, 9 FM), gain (R<n>, "R1,<n>" sets manual gain n), bandwidth (W; EK890 in 100 Hz,
XK in Hz), BFO (B<Hz>), passband tuning (PB<Hz>) and the receive level (L, 0..120), and on the
XK854/857/858 also notch (NF-<Hz>,<0|1>), power (PW0..3), TX (X0/X1), tune (Y1: about a second)
and power out while sending (PV<step>,<swr ok>); flags SQ, NB, PA, VC, VO, CFGA are kept too.
A query (<letters>?) is answered from that state; a setting gets no answer.
XK852: "*F<7 digits, 10 Hz>", "*I<mode>", "*S<1..4 power>", "*B<2 digits><+|->" (BFO offset,
100 Hz), "*X1"/"*X2" key/unkey, "*Y " tune; "*O1" answers the status line
"*F<7> S<power> I<mode> B<nn><sign> H<tuner ready> X<keyed> Y<tuning> A0", "*O4" the short line
"*X<keyed> Y<tuning>".
Start: python3 stubs/ek890.py MODEL  (prints "PORT /dev/pts/N", then "RX <command>" and
"CMD <what it did>"). Control lines on stdin: "level N" sets the receive level, "power N" the
power (as the XK852's own idle timeout drops it to 1), "quit".
"""
import sys
import time
from serial_standin import CommandStandIn

MODES = {"1": "AM", "2": "USB", "3": "LSB", "4": "FAX1", "5": "CW", "9": "FM"}
XK852_MODES = {"1": "AME", "2": "USB", "3": "LSB", "5": "CW", "6": "ISB", "7": "FSK 1", "8": "FSK 2", "9": "FSK 3"}


class Ek890(CommandStandIn):
    terminator = b"\r"

    def __init__(self, model):
        super().__init__()
        self.model = model
        self.transmitter = model in ("XK854", "XK857", "XK858")
        self.freq = 7050000
        self.freq_tx = None
        self.mode = "2"
        self.gain, self.manual_gain = "0", 0
        self.width = 2800 if model.startswith("XK") else 28
        self.bfo = 0
        self.pbt = 0
        self.level = 32
        self.notch, self.notch_on = 0, 0
        self.power = 1 if model == "XK852" else 0
        self.keyed = 0
        self.tune_until = 0
        self.flags = {}

    def report_rx(self, data):
        self.report("RX " + data.decode("latin-1").strip("\r\n"))

    def answer(self, text):
        self.write("\n" + text + "\r")

    @property
    def tuning(self):
        return 1 if time.time() < self.tune_until else 0

    def on_command(self, command):
        command = command.lstrip("\n")
        if self.model == "XK852":
            self.on_xk852(command)
            return
        if command.endswith("?"):
            self.query(command[:-1])
            return
        for name in ("PB", "PW", "PV", "NF", "SQ", "NB", "PA", "VC", "VO", "CFGA", "F", "I", "R", "W", "B", "X", "Y"):
            if command.startswith(name):
                self.setting(name, command[len(name):])
                return
        self.report("CMD unknown " + command)

    def query(self, name):
        values = {"F": "%d" % self.freq + (",%d" % self.freq_tx if self.freq_tx else ""),
                  "I": self.mode, "W": "%d" % self.width, "B": "%d" % self.bfo, "L": "%d" % self.level,
                  "PB": "%d" % self.pbt,
                  "R": self.gain + (",%d" % self.manual_gain if self.gain == "1" and self.model != "EK890" else "")}
        if self.transmitter:
            values.update({"NF": "-%d,%d" % (self.notch, self.notch_on), "PW": "%d" % self.power,
                           "X": "%d" % self.keyed, "Y": "%d" % self.tuning,
                           "PV": "%d,1" % ([0, 4, 9, 14][self.power] if self.keyed or self.tuning else 0)})
        if name in values:
            self.answer(name + values[name])
        else:
            self.report("CMD unknown query " + name)

    def setting(self, name, value):
        if name == "F":
            parts = value.split(",")
            self.freq = int(parts[0])
            self.freq_tx = int(parts[1]) if len(parts) > 1 and int(parts[1]) != self.freq else None
            self.report("CMD frequency %d" % self.freq + (" tx %d" % self.freq_tx if self.freq_tx else ""))
        elif name == "I" and value in MODES:
            self.mode = value
            self.report("CMD mode " + MODES[value])
        elif name == "R":
            parts = value.split(",")
            self.gain = parts[0]
            if len(parts) > 1:
                self.manual_gain = int(parts[1])
            self.report("CMD gain " + value)
        elif name == "W":
            self.width = int(value)
            self.report("CMD bandwidth %d" % self.width)
        elif name == "B":
            self.bfo = int(float(value))
            self.report("CMD bfo %d" % self.bfo)
        elif name == "PB":
            self.pbt = int(float(value))
            self.report("CMD passband %d" % self.pbt)
        elif name == "NF" and self.transmitter:
            hz, on = value.split(",")
            self.notch, self.notch_on = abs(int(float(hz))), int(on)
            self.report("CMD notch %d %s" % (self.notch, "on" if self.notch_on else "off"))
        elif name == "PW" and self.transmitter:
            self.power = int(value)
            self.report("CMD power %d" % self.power)
        elif name == "X" and self.transmitter:
            self.keyed = int(value)
            self.report("CMD tx %d" % self.keyed)
        elif name == "Y" and self.transmitter:
            self.tune_until = time.time() + 1.0
            self.report("CMD tune")
        else:
            self.flags[name] = value
            self.report("CMD %s %s" % (name.lower(), value))

    def on_xk852(self, command):
        if not command.startswith("*"):
            self.report("CMD unknown " + command)
            return
        name, value = command[1:2], command[2:]
        if name == "O" and value == "1":
            bfo = "%02d%s" % (abs(self.bfo), "-" if self.bfo < 0 else "+")
            self.answer("*F%07d S%d I%s B%s H1 X%d Y%d A0" % (self.freq // 10, self.power, self.mode, bfo, self.keyed, self.tuning))
        elif name == "O" and value == "4":
            self.answer("*X%d Y%d" % (self.keyed, self.tuning))
        elif name == "F" and len(value) == 7 and value.isdigit():
            self.freq = int(value) * 10
            self.report("CMD frequency %d" % self.freq)
        elif name == "I" and value in XK852_MODES:
            self.mode = value
            self.report("CMD mode " + XK852_MODES[value])
        elif name == "S" and value in ("1", "2", "3", "4"):
            self.power = int(value)
            self.report("CMD power %d" % self.power)
        elif name == "B" and len(value) == 3 and value[:2].isdigit() and value[2] in "+-":
            self.bfo = int(value[:2]) * (-1 if value[2] == "-" else 1)
            self.report("CMD bfo %d" % (self.bfo * 100))
        elif name == "X" and value in ("1", "2"):
            self.keyed = 1 if value == "1" else 0
            self.report("CMD tx %d" % self.keyed)
        elif name == "Y":
            self.tune_until = time.time() + 1.0
            self.report("CMD tune")
        else:
            self.report("CMD unknown " + command)

    def on_control(self, words):
        if words[0] == "level":
            self.level = int(words[1])
            self.report("OK level")
        elif words[0] == "power":
            self.power = int(words[1])
            self.report("OK power")
        else:
            super().on_control(words)


if __name__ == "__main__":
    Ek890(sys.argv[1] if len(sys.argv) > 1 else "EK890").run()
