#!/usr/bin/env python3
"""
Stand-in for an SPE Expert 2K-FA (or 1.3K/1.5K) amplifier behind Drivers/Amp/Expert2K.cs, on a
pseudo-terminal. Commands are 6-byte frames 55 55 55 01 <cmd> <cmd>: 90 status (answered with the
comma-separated status line ending CR LF), 0D operate/standby toggle, 0A power off, 09 tune,
0B power level step (L, M, H), 04 antenna step, 02 band down, 03 band up. Power on is the
control lines: RTS up with DTR down (as the driver does it). It keeps operate, band, antenna,
level, output power, SWR and warning/alarm codes, and reports each change as "SET <name> <value>".
Start: python3 stubs/expert2k.py [20K|13K|15K]  (prints "PORT /dev/pts/N", then "RX 55 55 …").
Control lines on stdin: "operate 0|1" (the front-panel key), "power W" (output watts), "swr X.XX", "warn C", "error C" (N = none),
"quit".
"""
import sys
import time
from serial_standin import SerialStandIn

LEVELS = "LMH"


class Expert2K(SerialStandIn):
    binary = True

    def __init__(self, model):
        super().__init__()
        self.pending = b""
        self.model = model
        self.antennas = 6 if model == "20K" else 4
        self.state = {"on": True, "operate": False, "band": 5, "antenna": 1, "level": "L",
                      "power": 0, "swr": 1.0, "warn": "N", "error": "N"}
        self.tune_until = 0.0

    def set(self, name, value):
        if self.state[name] != value:
            self.state[name] = value
            self.report("SET %s %s" % (name, value))

    def status_line(self):
        s = self.state
        fields = ["\xaa\xaa\xaa\x43", self.model, "O" if s["operate"] else "S",
                  "T" if time.time() < self.tune_until else "R", "A", "1", "%02d" % s["band"],
                  "%da" % s["antenna"], "0r", s["level"], "%d" % s["power"],
                  "%.2f" % s["swr"], "%.2f" % s["swr"], "%4.1f" % 48.6, "%4.1f" % (s["power"] / 100.0),
                  "033", "031", "030", s["warn"], s["error"], "%02X" % (s["band"] * 7 % 256)]
        return ",".join(fields) + ",\r\n"

    def on_bytes(self, data):
        self.pending += data
        while len(self.pending) >= 6:
            start = self.pending.find(b"\x55\x55\x55\x01")
            if start < 0:
                self.pending = self.pending[-3:]
                return
            frame, self.pending = self.pending[start:start + 6], self.pending[start + 6:]
            if len(frame) < 6:
                self.pending = frame + self.pending
                return
            self.report_rx(frame)
            if frame[4] == frame[5]:
                self.on_command(frame[4])

    def on_command(self, cmd):
        s = self.state
        if not s["on"]:
            return
        if cmd == 0x90:
            self.write(self.status_line())
        elif cmd == 0x0D:
            self.set("operate", not s["operate"])
        elif cmd == 0x0A:
            self.set("operate", False)
            self.set("on", False)
        elif cmd == 0x09:
            self.tune_until = time.time() + 1.0
            self.report("SET tune 1")
        elif cmd == 0x0B:
            self.set("level", LEVELS[(LEVELS.index(s["level"]) + 1) % len(LEVELS)])
        elif cmd == 0x04:
            self.set("antenna", s["antenna"] % self.antennas + 1)
        elif cmd == 0x02:
            self.set("band", max(0, s["band"] - 1))
        elif cmd == 0x03:
            self.set("band", min(10, s["band"] + 1))

    def tick(self):
        lines = self.host_lines()
        if lines["rts"] and not lines["dtr"]:
            self.set("on", True)

    def on_control(self, words):
        name = words[0]
        if name == "power" and len(words) > 1:
            self.set("power", int(words[1]))
        elif name == "operate" and len(words) > 1:
            self.set("operate", words[1] == "1")
        elif name == "swr" and len(words) > 1:
            self.set("swr", float(words[1]))
        elif name in ("warn", "error") and len(words) > 1:
            self.set(name, words[1])
        else:
            return super().on_control(words)
        self.report("OK " + name)


if __name__ == "__main__":
    Expert2K(sys.argv[1] if len(sys.argv) > 1 else "20K").run()
