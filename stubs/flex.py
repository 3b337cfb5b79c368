#!/usr/bin/env python3
"""
Stand-in for the radio behind the FLEX driver (src/FLEX.cs): a PowerSDR-style SDR (FLEX-5000 and
kin) speaking ZZ CAT on a pseudo-terminal, commands ending ';'. It keeps its state as it is told
("ZZxxVALUE;" sets, "ZZxx;" asks) and answers from that state: ZZFA/ZZFB 11 digits, ZZFM the model
digit, ZZPS1 while powered, ZZSM0 the S-meter, ZZRM4/ZZRM5 ALC and forward power while
transmitting (from the drive level), ZZKY the CW buffer (keyed at the ZZKS speed). ZZVS copies or
swaps the VFOs, ZZBU/ZZBD step the band, ZZSS clears the CW buffer. Unknown commands get "?;".
Start: python3 stubs/flex.py [model digit, default 1 = FLEX-5000]  (prints "PORT /dev/pts/N",
then "RX <command>" for each command, and "CW <c>" for each CW character keyed).
Control lines on stdin: "smeter N" (raw 0..260, dBm = N/2 - 140), "freq HZ" (VFO A turned),
"power 0|1", "quit".
"""
import sys
import time
from serial_standin import CommandStandIn

BANDS = [1800000, 3500000, 7000000, 10100000, 14000000, 18068000, 21000000, 24890000, 28000000, 50000000]


class FlexRadio(CommandStandIn):
    def __init__(self, model="1"):
        super().__init__()
        self.state = {
            "ZZFA": "00007074000", "ZZFB": "00014074000", "ZZFM": model, "ZZPS": "1", "ZZTX": "0",
            "ZZMD": "01", "ZZME": "01", "ZZAI": "0", "ZZOV": "0", "ZZOW": "0", "ZZTU": "0",
            "ZZAG": "050", "ZZPC": "050", "ZZGT": "3", "ZZPA": "0", "ZZSQ": "160", "ZZSO": "0",
            "ZZAR": "+080", "ZZNA": "0", "ZZNB": "0", "ZZNR": "0", "ZZNT": "0", "ZZSP": "0",
            "ZZSW": "0", "ZZMU": "0", "ZZSY": "0", "ZZVL": "0", "ZZYC": "10", "ZZMG": "010",
            "ZZDX": "0", "ZZDY": "05", "ZZCP": "0", "ZZCT": "03", "ZZGE": "0", "ZZGL": "-080",
            "ZZMO": "0", "ZZIS": "02700", "ZZTH": "03000", "ZZTL": "0100", "ZZKS": "024",
            "ZZCL": "0600", "ZZTA": "0", "ZZTB": "01", "ZZOS": "0", "ZZOT": "000600000",
            "ZZFD": "1", "ZZCB": "0", "ZZCD": "0300", "ZZCM": "0",
        }
        self.smeter = 120
        self.cw = ""
        self.next_key = 0.0
        self.dial = None

    # --- meters, from the state ----------------------------------------------------------
    def meter(self, which):
        drive = int(self.state["ZZPC"])
        if which == "4":   # ALC in dB: -30 at no drive, 0 at full drive
            return "%d" % (drive * 30 // 100 - 30)
        return "%dW" % drive  # forward power: a 100 W radio follows the drive level

    def on_command(self, command):
        name, value = command[:4], command[4:]
        if name == "ZZSM":
            self.write("ZZSM%s%03d;" % (value or "0", self.smeter if self.state["ZZPS"] == "1" else 0))
        elif name == "ZZRM":
            transmitting = self.state["ZZTX"] == "1" or self.state["ZZTU"] == "1"
            self.write("ZZRM%s%s;" % (value, self.meter(value) if transmitting else "0"))
        elif name == "ZZKY":
            if value == "":
                self.write("ZZKY%s;" % ("2" if not self.cw else "0" if len(self.cw) < 48 else "1"))
            else:
                self.cw += value[1:] if value.startswith(" ") else value
        elif name == "ZZSS":
            self.cw = ""
        elif name == "ZZVS" and value in ("0", "1", "2"):
            a, b = self.state["ZZFA"], self.state["ZZFB"]
            self.state["ZZFA"], self.state["ZZFB"] = {"0": (a, a), "1": (b, b), "2": (b, a)}[value]
        elif name in ("ZZBU", "ZZBD"):
            self.step_band(1 if name == "ZZBU" else -1)
        elif name in self.state and value == "":
            self.write(name + self.state[name] + ";")
        elif name in self.state:
            self.state[name] = value
        else:
            self.write("?;")

    def step_band(self, step):
        freq = int(self.state["ZZFA"])
        below = [i for i, f in enumerate(BANDS) if f <= freq]
        i = (below[-1] if below else 0) + step
        self.state["ZZFA"] = "%011d" % BANDS[max(0, min(len(BANDS) - 1, i))]

    def tick(self):
        # keys the CW buffer one character at a time at the ZZKS speed (a word of 5 characters)
        if self.cw and time.time() >= self.next_key:
            wpm = max(5, int(self.state["ZZKS"]))
            char, self.cw = self.cw[0], self.cw[1:]
            self.report("CW " + char)
            self.next_key = time.time() + 60.0 / (wpm * 5)
        # with auto information on, a dial turned at the radio reports itself
        if self.dial is not None:
            self.state["ZZFA"] = "%011d" % self.dial
            self.dial = None
            if self.state["ZZAI"] == "1":
                self.write("ZZFA%s;" % self.state["ZZFA"])

    def on_control(self, words):
        if words[0] == "smeter":
            self.smeter = int(words[1])
            self.report("OK smeter")
        elif words[0] == "freq":
            self.dial = int(words[1])
            self.report("OK freq")
        elif words[0] == "power":
            self.state["ZZPS"] = words[1]
            self.report("OK power")
        else:
            super().on_control(words)


if __name__ == "__main__":
    FlexRadio(sys.argv[1] if len(sys.argv) > 1 else "1").run()
