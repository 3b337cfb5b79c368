#!/usr/bin/env python3
"""
Stand-in for an Elecraft KPA500 amplifier behind Drivers/Amps/Elecraft/KPA500.cs (through
Amplifier), on a pseudo-terminal. Commands end with ';' and are matched without regard to case.
Switched on, it answers ^RVM, ^SN, ^ON, ^OS, ^BN, ^FL, ^WS (watts and SWR x10), ^VI (volts and
amps x10), ^TM, ^SP, ^FC queries and takes ^OSn, ^BNnn, ^FLC, ^SPn, ^FCn, ^ON0 settings. Switched
off, its serial interface still answers ';' with ';', ^ON with ^ON0 and the bare prompt "I" with
its name; a bare "P" switches it on. An empty command (';') is answered ';' in both states. It
keeps power, operate, band, fault, speaker and fan, and reports each change as
"SET <name> <value>".
Start: python3 stubs/kpa500.py [off]  (prints "PORT /dev/pts/N", then "RX <command>").
Control lines on stdin: "operate 0|1" (the front-panel key), "power W", "swr X.X", "fault NN"
(latches fault code NN and drops to standby), "quit".
"""
import sys
from serial_standin import SerialStandIn


class Kpa500(SerialStandIn):
    def __init__(self, on):
        super().__init__()
        self.pending = ""
        self.state = {"on": on, "operate": False, "band": 5, "fault": "00", "speaker": 0, "fan": 0,
                      "power": 0, "swr": 1.0}

    def set(self, name, value):
        if self.state[name] != value:
            self.state[name] = value
            self.report("SET %s %s" % (name, value))

    def on_bytes(self, data):
        for ch in data.decode("latin-1"):
            if ch == ";":
                command, self.pending = self.pending, ""
                self.report("RX " + command + ";")
                self.on_command(command.upper())
            elif not self.state["on"] and self.pending == "" and ch in "IP":
                # the powered-off interface answers single-letter prompts at once
                self.report("RX " + ch)
                if ch == "I":
                    self.write("KPA500 bootloader\r\n")
                else:
                    self.set("on", True)
            else:
                self.pending += ch

    def on_command(self, command):
        s = self.state
        name, value = command[:3], command[3:]
        if command == "":
            self.write(";")
        elif name == "^ON":
            if value == "":
                self.write("^ON%d;" % s["on"])
            elif value == "0":
                self.set("operate", False)
                self.set("on", False)
        elif not s["on"]:
            return
        elif command == "^RVM":
            self.write("^RVM01.54;")
        elif name == "^SN":
            self.write("^SN01234;")
        elif name == "^OS":
            if value == "":
                self.write("^OS%d;" % s["operate"])
            elif s["fault"] == "00" or value == "0":
                self.set("operate", value == "1")
        elif name == "^BN":
            if value == "":
                self.write("^BN%02d;" % s["band"])
            elif value.isdigit() and int(value) <= 10:
                self.set("band", int(value))
        elif name == "^FL":
            if value == "":
                self.write("^FL%s;" % s["fault"])
            elif value == "C":
                self.set("fault", "00")
        elif name == "^WS":
            self.write("^WS%03d %03d;" % (s["power"], round(s["swr"] * 10)))
        elif name == "^VI":
            self.write("^VI%03d %03d;" % (530, s["power"] // 5))
        elif name == "^TM":
            self.write("^TM%03d;" % 31)
        elif name == "^SP":
            if value == "":
                self.write("^SP%d;" % s["speaker"])
            else:
                self.set("speaker", int(value))
        elif name == "^FC":
            if value == "":
                self.write("^FC%d;" % s["fan"])
            else:
                self.set("fan", int(value))

    def on_control(self, words):
        name = words[0]
        if name == "power" and len(words) > 1:
            self.set("power", int(words[1]))
        elif name == "operate" and len(words) > 1:
            self.set("operate", words[1] == "1")
        elif name == "swr" and len(words) > 1:
            self.set("swr", float(words[1]))
        elif name == "fault" and len(words) > 1:
            self.set("fault", words[1])
            self.set("operate", False)
        else:
            return super().on_control(words)
        self.report("OK " + name)


if __name__ == "__main__":
    Kpa500(not (len(sys.argv) > 1 and sys.argv[1] == "off")).run()
