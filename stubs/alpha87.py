#!/usr/bin/env python3
"""
Stand-in for an Alpha 87A amplifier behind Drivers/Amp/Alpha87.cs, on a pseudo-terminal. Commands
are text lines ending CR LF, matched without regard to case; each query is answered with the
line the amplifier prints: AC ("AMPLIFIER IS ON/OFF"), PWR ("FWD = n W"), REFL ("RFL = n W"),
GRID ("IG = n mA"), METER IP ("IP = n.nnn A"), MODE ("MODE = HIGH/LOW"), OPER ("STATE = OPERATE,
STANDBY or WARM-UP"), FREQ ("FREQUENCY = n kHz"), SEG, TUNE, LOAD, AUTOTUNE ("AUTOTUNE
ENABLE/DISABLE"), RM ("RM ON/OFF"). Settings: AC ON/OFF, OPER ON/OFF (OPER OFF also clears a
fault), MODE HIGH/LOW, FREQ <kHz>, AUTOTUNE ON/OFF, RM ON/OFF; each but RM is confirmed with the
line its query gives. Each change is reported as "SET <name> <value>". Power on starts a warm-up of the given seconds (0 by default).
Start: python3 stubs/alpha87.py [warmup-seconds]  (prints "PORT /dev/pts/N", then "RX <line>").
Control lines on stdin: "operate 0|1" (the front-panel key), "power W" (forward watts), "refl W", "fault TEXT" (latches a fault, drops
to standby and prints "FAULT = TEXT"), "quit".
"""
import sys
import time
from serial_standin import CommandStandIn


class Alpha87(CommandStandIn):
    terminator = b"\n"

    def __init__(self, warmup):
        super().__init__()
        self.warmup = warmup
        self.state = {"on": True, "operate": False, "mode": "LOW", "freq": 14005, "autotune": True,
                      "rm": False, "power": 0, "refl": 0, "fault": ""}
        self.ready_at = time.time() + warmup

    def report_rx(self, data):
        self.report("RX " + data.decode("latin-1").strip())

    def set(self, name, value):
        if self.state[name] != value:
            self.state[name] = value
            self.report("SET %s %s" % (name, value))

    def reply(self, line):
        self.write(line + "\r\n")

    def warming(self):
        return time.time() < self.ready_at

    def on_command(self, command):
        words = command.strip().upper().split()
        if not words:
            return
        s = self.state
        name, arg = words[0], " ".join(words[1:])
        if name == "AC":
            if arg in ("ON", "OFF"):
                if arg == "ON" and not s["on"]:
                    self.ready_at = time.time() + self.warmup
                    self.reply("POWER ON")
                self.set("on", arg == "ON")
                if not s["on"]:
                    self.set("operate", False)
            self.reply("AMPLIFIER IS " + ("ON" if s["on"] else "OFF"))
        elif not s["on"]:
            self.reply("AMPLIFIER IS OFF")
        elif name == "RM":
            if arg in ("ON", "OFF"):
                self.set("rm", arg == "ON")
            else:
                self.reply("RM " + ("ON" if s["rm"] else "OFF"))
        elif name == "OPER":
            if self.warming() and arg != "":
                self.reply("NOT VALID DURING WARM-UP")
                return
            if arg == "OFF":
                self.set("fault", "")
                self.set("operate", False)
            elif arg == "ON" and not s["fault"]:
                self.set("operate", True)
            state = "WARM-UP" if self.warming() else ("OPERATE" if s["operate"] else "STANDBY")
            self.reply("STATE = " + state)
        elif name == "MODE":
            if arg in ("HIGH", "LOW"):
                self.set("mode", arg)
            self.reply("MODE = " + s["mode"])
        elif name == "FREQ":
            if arg.isdigit():
                self.set("freq", int(arg))
            self.reply("FREQUENCY = %d kHz" % s["freq"])
        elif name == "AUTOTUNE":
            if arg in ("ON", "OFF"):
                self.set("autotune", arg == "ON")
            self.reply("AUTOTUNE " + ("ENABLE" if s["autotune"] else "DISABLE"))
        elif name == "PWR":
            self.reply("FWD = %d W" % s["power"])
        elif name == "REFL":
            self.reply("RFL = %d W" % s["refl"])
        elif name == "GRID":
            self.reply("IG = %d mA" % (s["power"] // 20))
        elif name == "METER":
            self.reply("IP = %.3f A" % (s["power"] / 600.0))
        elif name == "SEG":
            self.reply("SEGMENT = 1")
        elif name == "TUNE":
            self.reply("TUNE = 266 C")
        elif name == "LOAD":
            self.reply("LOAD = 246 C")
        else:
            self.reply("INVALID COMMAND")

    def on_control(self, words):
        name = words[0]
        if name in ("power", "refl") and len(words) > 1:
            self.set(name, int(words[1]))
        elif name == "operate" and len(words) > 1:
            self.set("operate", words[1] == "1")
        elif name == "fault" and len(words) > 1:
            self.set("fault", " ".join(words[1:]))
            self.set("operate", False)
            self.reply("FAULT = " + self.state["fault"])
        else:
            return super().on_control(words)
        self.report("OK " + name)


if __name__ == "__main__":
    Alpha87(float(sys.argv[1]) if len(sys.argv) > 1 else 0).run()
