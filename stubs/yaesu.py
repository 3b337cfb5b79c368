#!/usr/bin/env python3
"""
Stand-in for a Yaesu CAT radio (the YAESU_NEW driver, src/YAESU_NEW*.cs) on a pseudo-terminal:
commands end with ';', a command with its parameters sets, the same command without them asks
("MD02;" sets mode A to USB, "MD0;" answers "MD02;"). Its start argument picks the model by its ID
(0570 FT-991, 0670 FT-991A, 0650 FT-891, 0241 FT-450, 0244 FT-450D, 0310 FT-950, 0251 FT-2000,
0252 FT-2000D, 0362 FTDX-5000, 0101 FTDX-9000D, 0460 FTDX-3000, 0582 FTDX-1200, 0761 FTDX-10,
0681 FTDX-101D, 0682 FTDX-101MP, 0800 FT-710, or any other four digits). It keeps frequency A/B
(9 digits on the FT-991, FT-891, FTDX-101, FTDX-10 and FT-710, else 8), mode, power, TX, power
on/off and every control as it is told, and answers "?;" to what it doesn't hold. While off it
answers nothing and only PS1 turns it on. TX meters (RM) read its output power and SWR while it
transmits; AB, BA and SV copy and swap the VFOs.
Start: python3 stubs/yaesu.py [ID] [off]   (prints "PORT /dev/pts/N", then "RX <command>").
Control lines on stdin: "smeter N", "swr N", "power N" (raw meter readings 0-255; power -1 goes
back to following PC), "ptt 1|0" (keyed at the radio, not over CAT), "switch on|off" (its power
switch), "set CMD VALUE" (as if turned at the panel, e.g. "set FA 014200000"); with AI on, ptt and
set are sent by themselves as the radio's auto-information. "quit" ends it.
"""
import sys
from serial_standin import CommandStandIn

MODELS = {"0570": "FT991", "0670": "FT991", "0650": "FT891", "0241": "FT450", "0244": "FT450",
          "0310": "FT950", "0251": "FT2000", "0252": "FT2000D", "0362": "FT5000", "0101": "FT9000",
          "0102": "FT9000", "0103": "FT9000", "0105": "FT9000", "0460": "FT3000", "0462": "FT3000",
          "0582": "FT1200", "0583": "FT1200", "0761": "FT10", "0681": "FT101", "0682": "FT101",
          "0800": "FT710"}
NINE_DIGITS = ("FT991", "FT891", "FT101", "FT10", "FT710")
DUAL_RECEIVER = ("FT2000", "FT2000D", "FT5000", "FT9000", "FT101")
# models whose FT command sets the TX VFO with 2 (main) and 3 (sub) and reports 0 and 1
FT_2_3 = ("FT10", "FT101", "FT950", "FT991", "FT1200", "FT3000", "FT5000")

# how many characters after the two-letter name select what a command reads or sets
SELECTOR = dict.fromkeys("MD NB NR BC AG RG SQ NL RL GT RA PA NA SH IS AN RF CN CT OS SM RI PB ML VT ZI".split(), 1)
SELECTOR.update(dict.fromkeys("BP CO SS KC".split(), 2))
# TX meters: the RM query (FT-9000 form, then the others') and what it reads
METERS = {"RM06": "comp", "RM07": "alc", "RM08": "power", "RM09": "swr",
          "RM3": "comp", "RM4": "alc", "RM5": "power", "RM6": "swr"}


class YaesuRadio(CommandStandIn):
    def __init__(self, radio_id, on):
        super().__init__()
        self.model = MODELS.get(radio_id, "FT950")
        self.digits = 9 if self.model in NINE_DIGITS else 8
        self.on = on
        self.tx = "0"
        self.meter = {"comp": 0, "alc": 0, "swr": 30, "power": -1}
        self.state = {"ID": radio_id, "PS": "1", "AI": "0", "TX": "0", "FT": "0", "VS": "0",
                      "FA": "14074000".zfill(self.digits), "FB": "7074000".zfill(self.digits),
                      "MD0": "2", "PC": "050", "NB0": "0", "NR0": "0", "BC0": "0", "GT0": "4",
                      "AG0": "100", "RG0": "255", "NA0": "0", "AC": "000", "LK": "0", "BI": "0",
                      "RI0": "0", "SM0": "000"}
        if self.model in DUAL_RECEIVER:
            self.state.update({"MD1": "2", "NB1": "0", "NR1": "0", "BC1": "0", "GT1": "4", "SM1": "000"})

    def selector(self, name):
        if name == "EX":
            return 4 if self.model == "FT891" else 6 if self.model in ("FT101", "FT10", "FT710") else 3
        if name == "RM":
            return 2 if self.model == "FT9000" else 1
        return SELECTOR.get(name, 0)

    def on_command(self, command):
        if not self.on:
            if command == "PS1":
                self.on = True
                self.state["PS"] = "1"
            return
        name = command[:2]
        key = command[:2 + self.selector(name)]
        value = command[len(key):]
        if key in METERS and value == "":
            self.write(key + "%03d;" % self.read_meter(METERS[key]))
        elif name in ("AB", "BA", "SV") and command == name:
            a, b = self.state["FA"], self.state["FB"]
            self.state["FA"], self.state["FB"] = {"AB": (a, a), "BA": (b, b), "SV": (b, a)}[name]
        elif len(key) < 2 + self.selector(name) or name == "ID" and value:
            self.write("?;")
        elif value == "":
            if name == "TX":
                self.write("TX" + self.tx + ";")
            elif key in self.state:
                self.write(key + self.state[key] + ";")
            else:
                self.write("?;")
        elif name in ("FA", "FB") and (len(value) != self.digits or not value.isdigit()):
            self.write("?;")
        else:
            if name == "TX":
                self.tx = "1" if value in ("1", "2") else "0"
            elif name == "PS" and value == "0":
                self.on = False
            elif name == "FT" and self.model in FT_2_3 and value in ("2", "3"):
                value = "0" if value == "2" else "1"
            self.state[key] = value

    def read_meter(self, meter):
        if self.tx == "0":
            return 0
        if meter == "power" and self.meter["power"] < 0:
            return min(255, round(int(self.state["PC"]) * 2.04))
        return self.meter[meter]

    def inform(self, command):
        """Auto-information: with AI on, a change made at the radio is sent by itself."""
        if self.on and self.state["AI"] == "1":
            self.write(command + ";")

    def on_control(self, words):
        if words[0] in ("swr", "power") and len(words) == 2:
            self.meter[words[0]] = int(words[1])
        elif words[0] == "smeter" and len(words) == 2:
            self.state["SM0"] = words[1].zfill(3)
        elif words[0] == "ptt" and len(words) == 2:
            self.tx = "2" if words[1] == "1" else "0"
            self.inform("TX" + self.tx)
        elif words[0] == "switch" and len(words) == 2:
            self.on = words[1] == "on"
            self.state["PS"] = "1" if self.on else "0"
        elif words[0] == "set" and len(words) == 3:
            self.state[words[1]] = words[2]
            self.inform(words[1] + words[2])
        else:
            return super().on_control(words)
        self.report("OK " + words[0])


if __name__ == "__main__":
    args = sys.argv[1:]
    YaesuRadio(args[0] if args and args[0] != "off" else "0570", "off" not in args).run()
