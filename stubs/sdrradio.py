#!/usr/bin/env python3
"""
Stand-in for the radio behind the SDRRadio driver (Drivers/Basic/SDRRadio.cs): a Kenwood-style
CAT on a pseudo-terminal, commands ending ';'. It keeps what it is told (FA, FB, MD, AG, GT, SL,
SH, TX/RX, AI) and answers queries (FA;, FB;, MD;, AG;, GT;, SM;, NA;) from that state.
Start: python3 stubs/sdrradio.py  (prints "PORT /dev/pts/N", then "RX <command>" for each
command). Control lines on stdin: "smeter N" sets the S-meter reading, "quit".
"""
import sys
from serial_standin import CommandStandIn


class SdrRadio(CommandStandIn):
    def __init__(self):
        super().__init__()
        self.state = {"FA": "00007074000", "FB": "00014074000", "MD": "2", "AG": "050",
                      "GT": "002", "SM": "0012", "NA": "SDR-Radio", "SL": "100", "SH": "2900", "AI": "0"}
        self.tx = False

    def on_command(self, command):
        name, value = command[:2], command[2:]
        if name in ("TX", "RX"):
            self.tx = name == "TX"
        elif name in self.state and value == "":
            self.write(name + self.state[name] + ";")
        elif name in self.state:
            self.state[name] = value
        else:
            self.write("?;")

    def on_control(self, words):
        if words[0] == "smeter":
            self.state["SM"] = words[1].zfill(4)
            self.report("OK smeter")
        else:
            super().on_control(words)


if __name__ == "__main__":
    SdrRadio().run()
