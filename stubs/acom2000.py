#!/usr/bin/env python3
"""
Stand-in for an ACOM 2000A amplifier behind Drivers/Amp/Acom2000.cs, on a pseudo-terminal.
Messages end with a zero byte. From the computer: "AqO" operate, "AqS" standby (and "AqW7", which
asks for the status frames at once). The amplifier sends its status by itself about every 0.3 s
(the driver sends no poll): "qAL" (powered), "qAO" or "qAS" (operate or standby), "qAi<hex>"
(output power, watts = byte² / 16) and "qAz<hex><hex>" (forward and reflected bytes,
SWR = (2.5f + r) / (2.5f − r)), the hex digits A–F sent as ':' to '?' as the amplifier does.
It keeps operate, output power and SWR, and reports each change as "SET <name> <value>".
Start: python3 stubs/acom2000.py  (prints "PORT /dev/pts/N", then "RX <message>").
Control lines on stdin: "operate 0|1" (the front-panel key), "power W", "swr X.X",
"quit".
"""
import math
import os
import time
from serial_standin import SerialStandIn


def acom_hex(values):
    text = "".join("%02X" % v for v in values)
    return text.translate(str.maketrans("ABCDEF", ":;<=>?"))


class Acom2000(SerialStandIn):
    def __init__(self):
        super().__init__()
        self.pending = b""
        self.state = {"operate": False, "power": 0, "swr": 1.0}
        self.next_status = 0.0
        # status goes out whether or not the port is open: drop it rather than block on a full pty
        os.set_blocking(self.master, False)

    def set(self, name, value):
        if self.state[name] != value:
            self.state[name] = value
            self.report("SET %s %s" % (name, value))

    def send(self, text):
        try:
            self.write(text.encode("latin-1") + b"\x00")
        except BlockingIOError:
            pass

    def send_status(self):
        s = self.state
        self.send("qAL")
        self.send("qAO" if s["operate"] else "qAS")
        self.send("qAi" + acom_hex([min(255, int(round(math.sqrt(s["power"] * 16))))]))
        if s["power"] > 0:
            fwd = 40
            refl = int(round(2.5 * fwd * (s["swr"] - 1) / (s["swr"] + 1)))
            self.send("qAz" + acom_hex([fwd, refl]))
        else:
            self.send("qAz0000")
        self.next_status = time.time() + 0.3

    def on_bytes(self, data):
        self.pending += data
        while b"\x00" in self.pending:
            message, self.pending = self.pending.split(b"\x00", 1)
            self.report_rx(message)
            text = message.decode("latin-1")
            if text == "AqO":
                self.set("operate", True)
            elif text == "AqS":
                self.set("operate", False)
            elif text.startswith("AqW"):
                self.send_status()

    def tick(self):
        if time.time() >= self.next_status:
            self.send_status()

    def on_control(self, words):
        name = words[0]
        if name == "power" and len(words) > 1:
            self.set("power", int(words[1]))
        elif name == "operate" and len(words) > 1:
            self.set("operate", words[1] == "1")
        elif name == "swr" and len(words) > 1:
            self.set("swr", float(words[1]))
        else:
            return super().on_control(words)
        self.report("OK " + name)


if __name__ == "__main__":
    Acom2000().run()
