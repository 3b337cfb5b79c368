#!/usr/bin/env python3
"""
Stand-in for a Kenwood transceiver on its CAT port, as the Kenwood driver (src/Kenwood*.cs,
KenwoodRadio.cs) and the TS990 driver (src/TS990.cs) talk to it: ASCII commands ending ';'.
The start argument sets the radio's ID, e.g. 019 TS-2000, 020 TS-480, 021 TS-590, 023 TS-590SG,
022 TS-990, 015 TS-870, 017 TS-570, 009 TS-850, 008 TS-950, 010 TS-450; any other ID is a radio
with the common Kenwood command set.

It keeps its settings (frequency A/B, mode, power, TX, buttons, levels, menus) as it is told: a
command that names a setting with nothing after it is a query, answered from the state
("FA;" -> "FA00014074000;"); with a value after it, it sets it ("FA00007074000;"). Settings with a
selector keep one value per selector ("AG0;", "SM1;", "OM1;", "NB10;"). IF is built from the state,
SM/RM give the S-meter or, while transmitting, the TX meters. Unknown commands answer "?;".
While switched off it answers only PS ("PS0;") and PS1 switches it on.
With auto-information on (AI1/AI2) it reports what is changed on its front panel (control lines),
and a TS-990 sends its S-meter "SM0nnnn;" by itself.

Start: python3 stubs/kenwood.py 019 [--off] [--ty 001]
  --off    starts switched off; --ty sets the TS-480's TY answer (type digits).
Prints "PORT /dev/pts/N", then "RX <command>" for each command, "CW <text>" for keyed text and
"POWER on|off". Control lines on stdin: "set FA 00007000000 [MD 3 ...]" (front panel: sets
settings and reports them with AI on), "smeter N" (S-meter reading),
"meter s|sub|power|swr|comp|alc N", "power 0|1" (power switch), "quit".
"""
import sys
import time
from serial_standin import CommandStandIn

MODELS = {"008": "TS-950", "009": "TS-850", "010": "TS-450", "011": "TS-690", "015": "TS-870",
          "017": "TS-570", "018": "TS-570", "019": "TS-2000", "020": "TS-480", "021": "TS-590",
          "022": "TS-990", "023": "TS-590SG"}

# Settings every Kenwood here answers (query form without ';' -> value).
COMMON = {"FA": "00014074000", "FB": "00007074000", "MD": "2", "FR": "0", "FT": "0", "AI": "0",
          "FW": "0000", "IS": "+0000", "KS": "020", "MG": "050", "VX": "0", "SH": "00", "SL": "00",
          "AC": "000", "AG0": "100", "PC": "100", "RG": "255", "CT": "0", "TO": "0", "SQ0": "000",
          "AN": "1", "PA": "0", "RA": "00", "LK": "00", "GT": "007", "NT": "0", "CN": "00",
          "TN": "00", "PR": "0", "PL": "050050", "NR": "0", "NB": "0", "BC": "0", "CA": "0",
          "OS": "0", "RL": "01"}
EXTRA = {
    "TS-2000": {"AG1": "100", "SQ1": "000", "EX0200000": "0", "EX0210000": "0", "EX0280100": "0",
                "EX0180000": "0"},
    "TS-480": {"DL": "00", "EX0180000": "0", "EX0190000": "0", "EX0280000": "0"},
    "TS-590": {"DA": "0", "GC": "1", "AN": "100", "MX": "0", "FL": "1", "EX0300000": "0",
               "EX0310000": "0", "EX0530000": "0"},
    "TS-590SG": {"DA": "0", "GC": "1", "AN": "100", "MX": "0", "FL": "1", "EX0360000": "0",
                 "EX0370000": "0", "EX0590000": "0"},
    "TS-870": {"MX": "0"},
    "TS-850": {"MX": "0", "FL": "007007", "LK": "0"},
    "TS-950": {"MX": "0", "FL": "007007", "LK": "0"},
    "TS-450": {"MX": "0", "LK": "0"},
    "TS-690": {"MX": "0", "LK": "0"},
}
# The TS-990 keeps main (0) and sub (1) receiver settings apart.
TS990 = {"FA": "00014074000", "FB": "00007074000", "AI": "0", "KS": "020", "CB": "0", "OM0": "2",
         "OM1": "2", "SL0": "00", "SL1": "00", "SH0": "00", "SH1": "00", "TF0": "0", "MG": "050",
         "VX": "0", "SD": "0100", "BI": "0", "AC": "000", "AG0": "100", "AG1": "100", "PC": "100",
         "RG0": "255", "RG1": "255", "SQ0": "000", "SQ1": "000", "AN00": "199", "AN01": "199",
         "PA0": "0", "PA1": "0", "RA0": "00", "RA1": "00", "LK": "00", "FL00": "0", "FL01": "0",
         "GC0": "1", "GC1": "1", "NR0": "0", "NR1": "0", "RL10": "01", "RL11": "01", "RL20": "00",
         "RL21": "00", "PR0": "0", "PL": "050050", "NB10": "0", "NB11": "0", "NB20": "0",
         "NB21": "0", "NL10": "001", "NL11": "001", "NL20": "001", "NL21": "001", "BC0": "0",
         "BC1": "0", "NT0": "0", "NT1": "0", "BP0": "064", "BP1": "064", "MS0": "00", "TB": "0",
         "BS0": "0", "BS1": "0", "BS2": "0", "BS3": "0", "BS4": "0", "BSC": "000"}


class KenwoodRadio(CommandStandIn):
    def __init__(self, radio_id, on=True, ty="001"):
        super().__init__()
        self.radio_id = radio_id
        self.model = MODELS.get(radio_id, "ID" + radio_id)
        if self.model == "TS-990":
            self.state = dict(TS990)
        else:
            self.state = dict(COMMON, **EXTRA.get(self.model, {}))
        if self.model == "TS-480":
            self.state["TY"] = ty
        self.on = on
        self.booting_until = 0.0
        self.tx = False  # transmitting (TX, TX0..TX2) or receiving (RX)
        self.meter = {"s": 12, "sub": 0, "power": 20, "swr": 3, "comp": 0, "alc": 2}
        self.rm = "1"
        self.last_sm = None
        self.next_sm = 0.0

    @property
    def old_meter(self):
        """TS-450/690/850/950 answer "SM;" with the reading alone, the newer ones want SM0/SM1."""
        return self.model in ("TS-450", "TS-690", "TS-850", "TS-950")

    def awake(self):
        return self.on and time.time() >= self.booting_until

    def set_power(self, on):
        if on and not self.on:
            self.booting_until = time.time() + 1.0
        self.on = on
        self.report("POWER " + ("on" if on else "off"))

    def smeter_reading(self, selector):
        if self.tx and selector in ("", "0"):
            return self.meter["power"]
        return self.meter["sub"] if selector in ("1", "2") else self.meter["s"]

    def if_answer(self):
        # IF: frequency(11) step(5) RIT(5) RIT XIT bank memory(2) TX mode VFO scan split tone
        # tone-number(2) shift = 35 characters.
        split = "1" if self.state.get("FR") != self.state.get("FT") else "0"
        return ("IF" + self.state["FA"] + "00000" + "+0000" + "000" + "00"
                + ("1" if self.tx else "0") + self.state.get("MD", "2") + self.state.get("FR", "0")
                + "0" + split + "0" + "00" + "0" + ";")

    def on_command(self, command):
        name = command[:2]
        if command == "":
            return
        if name == "PS":
            if command == "PS":
                self.write("PS" + ("1" if self.awake() else "0") + ";")
            elif command == "PS1":
                self.set_power(True)
            elif command in ("PS0", "PS9"):
                self.set_power(False)
            return
        if not self.awake():
            return  # a radio that is off (or still starting) answers nothing but PS
        if name == "ID" and command == "ID":
            self.write("ID" + self.radio_id + ";")
        elif name == "TX":
            self.tx = True
        elif command == "RX":
            self.tx = False
        elif name == "KY":
            if command == "KY":
                self.write("KY0;")  # room in the keying buffer
            else:
                self.report("CW " + command[3:].rstrip())
        elif command == "IF" and self.model != "TS-990":
            self.write(self.if_answer())
        elif command == "VV":
            self.state["FB"] = self.state["FA"]
        elif name == "SM":
            selector = command[2:]
            if self.old_meter and selector == "":
                self.write("SM%04d;" % self.smeter_reading(""))
            elif not self.old_meter and selector in ("0", "1", "2", "3"):
                self.write("SM%s%04d;" % (selector, self.smeter_reading(selector)))
            else:
                self.write("?;")
        elif name == "RM":
            if command == "RM":
                reading = {"1": "swr", "2": "comp", "3": "alc"}[self.rm]
                self.write("RM%s%04d;" % (self.rm, self.meter[reading] if self.tx else 0))
            elif command[2:] in ("1", "2", "3"):
                self.rm = command[2:]
            else:
                self.write("?;")
        elif command in self.state:
            self.write(command + self.state[command] + ";")
        else:
            keys = [k for k in self.state if command.startswith(k)]
            if keys:
                key = max(keys, key=len)
                self.state[key] = command[len(key):]
            else:
                self.write("?;")

    def tick(self):
        # A TS-990 with auto-information on reports its S-meter by itself: on a change, and once
        # a second anyway.
        if self.model != "TS-990" or not self.awake() or self.state.get("AI", "0") == "0":
            return
        reading = self.smeter_reading("0")
        if reading != self.last_sm or time.time() >= self.next_sm:
            self.write("SM0%04d;" % reading)
            self.last_sm = reading
            self.next_sm = time.time() + 1.0

    def on_control(self, words):
        if words[0] == "set" and len(words) >= 3 and len(words) % 2 == 1 and all(k in self.state for k in words[1::2]):
            # front panel: one or more settings changed at once, reported together with AI on
            pairs = list(zip(words[1::2], words[2::2]))
            for key, value in pairs:
                self.state[key] = value
            if self.awake() and self.state.get("AI", "0") != "0":
                self.write("".join(key + value + ";" for key, value in pairs))
            self.report("OK set")
        elif words[0] == "smeter" and len(words) == 2:
            self.meter["s"] = int(words[1])
            self.report("OK smeter")
        elif words[0] == "meter" and len(words) == 3 and words[1] in self.meter:
            self.meter[words[1]] = int(words[2])
            self.report("OK meter")
        elif words[0] == "power" and len(words) == 2:
            self.set_power(words[1] == "1")
            self.booting_until = 0.0
            if not self.on and self.state.get("AI", "0") != "0":
                self.write("PS0;")
        else:
            super().on_control(words)


if __name__ == "__main__":
    args = sys.argv[1:]
    ty = args[args.index("--ty") + 1] if "--ty" in args else "001"
    radio_id = next((a for a in args if a.isdigit() and a != ty), "019")
    KenwoodRadio(radio_id, on="--off" not in args, ty=ty).run()
