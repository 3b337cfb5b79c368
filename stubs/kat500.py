#!/usr/bin/env python3
"""
Stand-in for an Elecraft KAT500 antenna tuner behind Drivers/Tuners/Elecraft/KAT500.cs (through
Tuner), on a pseudo-terminal. Commands end with ';' and are matched without regard to case; an
empty command (';') is answered ';'. It answers I, RV, SN, PS, AN, BYP, AMPI, ATTN, MD, BN, F,
TP, FLT, VFWD, VRFL, VSWR, VSWRB queries and takes PSn, ANn, BYPB/BYPN, AMPIn, ATTNn, MDA/MDB/MDM,
BNnn, FT (full tune, about a second), CT, FLTC. It keeps power, antenna, bypass, mode, band,
amplifier interrupt, attenuator, fault and the RF readings, and reports each change as
"SET <name> <value>".
Start: python3 stubs/kat500.py  (prints "PORT /dev/pts/N", then "RX <command>").
Control lines on stdin: "power W" (forward watts), "swr X.XX", "fault N" (fault code, 0 = none),
"quit".
"""
import time
from serial_standin import CommandStandIn


class Kat500(CommandStandIn):
    def __init__(self):
        super().__init__()
        self.state = {"on": True, "antenna": 1, "bypass": False, "mode": "A", "band": 5, "ampi": 0,
                      "attn": 0, "fault": "0", "power": 0, "swr": 1.0, "tune": False}
        self.tune_until = 0.0

    def set(self, name, value):
        if self.state[name] != value:
            self.state[name] = value
            self.report("SET %s %s" % (name, value))

    def on_command(self, command):
        command = command.upper()
        if command == "":
            self.write(";")
            return
        for name in ("VSWRB", "VSWR", "VFWD", "VRFL", "AMPI", "ATTN", "FLT", "BYP", "PS", "AN",
                     "MD", "BN", "RV", "SN", "TP", "FT", "CT", "F", "I"):
            if command.startswith(name):
                self.on_item(name, command[len(name):])
                return

    def on_item(self, name, value):
        s = self.state
        reflected = s["power"] * ((s["swr"] - 1) / (s["swr"] + 1)) ** 2
        if name == "I":
            self.write("KAT500;")
        elif name == "RV":
            self.write("RV02.08;")
        elif name == "SN":
            self.write("SN03456;")
        elif name == "PS":
            if value == "":
                self.write("PS%d;" % s["on"])
            else:
                self.set("on", value == "1")
        elif name == "AN":
            if value == "":
                self.write("AN%d;" % s["antenna"])
            elif value in ("1", "2", "3"):
                self.set("antenna", int(value))
        elif name == "BYP":
            if value == "":
                self.write("BYP%s;" % ("B" if s["bypass"] else "N"))
            else:
                self.set("bypass", value == "B")
        elif name == "MD":
            if value == "":
                self.write("MD%s;" % s["mode"])
            elif value in ("A", "B", "M"):
                self.set("mode", value)
                self.set("bypass", value == "B")
        elif name == "BN":
            if value == "":
                self.write("BN%02d;" % s["band"])
            elif value.isdigit() and int(value) <= 10:
                self.set("band", int(value))
        elif name in ("AMPI", "ATTN"):
            if value == "":
                self.write("%s%d;" % (name, s[name.lower()]))
            else:
                self.set(name.lower(), int(value))
        elif name == "FLT":
            if value == "":
                self.write("FLT%s;" % s["fault"])
            elif value == "C":
                self.set("fault", "0")
        elif name == "FT":
            self.tune_until = time.time() + 1.0
            self.set("tune", True)
        elif name == "CT":
            self.tune_until = 0.0
        elif name == "TP":
            self.write("TP%d;" % s["tune"])
        elif name == "F":
            self.write("F %d;" % [1830, 3550, 5357, 7100, 10120, 14200, 18100, 21200, 24940,
                                  28400, 50150][s["band"]])
        elif name == "VFWD":
            self.write("VFWD%d;" % s["power"])
        elif name == "VRFL":
            self.write("VRFL%d;" % round(reflected))
        elif name == "VSWR":
            self.write("VSWR %.2f;" % s["swr"])
        elif name == "VSWRB":
            self.write("VSWRB %.2f;" % s["swr"])

    def tick(self):
        if self.state["tune"] and time.time() >= self.tune_until:
            self.set("tune", False)

    def on_control(self, words):
        name = words[0]
        if name == "power" and len(words) > 1:
            self.set("power", int(words[1]))
        elif name == "swr" and len(words) > 1:
            self.set("swr", float(words[1]))
        elif name == "fault" and len(words) > 1:
            self.set("fault", words[1])
        else:
            return super().on_control(words)
        self.report("OK " + name)


if __name__ == "__main__":
    Kat500().run()
