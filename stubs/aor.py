#!/usr/bin/env python3
"""
Stand-in for the AOR AR-8000 and AR-8600 receivers (drivers src/AOR8000.cs, src/AOR8600.cs): ASCII
commands ending CR (an LF after it is ignored). It keeps frequency (RF), mode (MD), attenuator
(AT), squelch mode (MC) and the scan state: MS scans the memories, SE sets a search range
(SL/SU kHz, ST 10 Hz) that SG starts, RF with no digits goes back to VFO. RX answers the status
line "VA RF<10 digits> ST<step> AU0 MD<n> AT<n>" ("MS MG0 MX<ch> RF…" while scanning memories,
"SS RF…" while searching). The AR-8000 driver also sends Kenwood-style commands ending ';': the
stand-in keeps AF gain (AG0nnn;), RF gain (RGnnn;) and squelch (SQ0nnn;), answers AG0;, RG;, SQ0;
and SM0; (S-meter 0..20) in that form and "?;" to the rest. The AR-8600's 5-byte
"external control off" block is reported, and each change of RTS/DTR as "LINES rts=1 dtr=0". Unknown
CR commands get "?".
Start: python3 stubs/aor.py AR8000|AR8600  (prints "PORT /dev/pts/N", then "RX <command>" and
"CMD <what it did>"). Control lines on stdin: "signal N" sets the S-meter (0..20), "quit".
"""
import sys
import time
from serial_standin import SerialStandIn

MODES = {0: "WFM", 1: "NFM", 2: "AM", 3: "USB", 4: "LSB", 5: "CW", 6: "SFM", 7: "WAM", 8: "NAM"}


class Aor(SerialStandIn):
    def __init__(self, model):
        super().__init__()
        self.model = model
        self.pending = b""
        self.freq = 145500000
        self.mode = 1
        self.att = 0
        self.step = 12500
        self.squelch_mode = 0
        self.state = "VFO"              # VFO, MSCAN or SEARCH
        self.memories = [145500000, 145600000, 433500000]
        self.channel = 0
        self.search = None              # (lower, upper, step) in Hz
        self.levels = {"AG0": 0, "RG": 0, "SQ0": 0}
        self.signal = 7
        self.next_step = 0

    def on_bytes(self, data):
        self.pending += data
        while self.pending:
            if self.pending[:1] == b"\x00":
                if len(self.pending) < 5:
                    return
                block, self.pending = self.pending[:5], self.pending[5:]
                self.report("RX " + block.hex(" ").upper())
                self.report("CMD external control off" if block[3] == 0x80 else "CMD block " + block.hex())
                continue
            ends = [i for i in (self.pending.find(b"\r"), self.pending.find(b";")) if i >= 0]
            if not ends:
                return
            end = min(ends)
            command, semicolon = self.pending[:end].decode("latin-1").strip("\n"), self.pending[end:end + 1] == b";"
            self.pending = self.pending[end + 1:].lstrip(b"\n")
            self.report("RX " + command + (";" if semicolon else ""))
            if semicolon and self.model == "AR8000":
                self.on_kenwood(command)
            elif not semicolon:
                self.on_command(command)

    def status_line(self):
        tail = "ST%06d AU0 MD%d AT%d" % (self.step, self.mode, self.att)
        if self.state == "MSCAN":
            return "MS MG0 MX%02d RF%010d %s" % (self.channel, self.freq, tail)
        if self.state == "SEARCH":
            return "SS RF%010d %s" % (self.freq, tail)
        return "VA RF%010d %s" % (self.freq, tail)

    def on_command(self, command):
        name, value = command[:2], command[2:]
        if name == "RF" and value.isdigit():
            self.freq, self.state = int(value), "VFO"
            self.report("CMD frequency %d" % self.freq)
        elif command == "RF":
            self.state = "VFO"
            self.report("CMD vfo")
        elif command == "RX":
            self.write(self.status_line() + "\r\n")
        elif name == "MD" and value.isdigit() and int(value) in MODES:
            self.mode = int(value)
            self.report("CMD mode " + MODES[self.mode])
        elif name == "AT" and value in ("0", "1"):
            self.att = int(value)
            self.report("CMD att %d" % self.att)
        elif name == "MC" and value in ("0", "1", "2"):
            self.squelch_mode = int(value)
            self.report("CMD squelch-mode %d" % self.squelch_mode)
        elif command == "MS":
            self.state, self.channel = "MSCAN", 0
            self.freq = self.memories[0]
            self.report("CMD scan memory")
        elif name == "SE":
            fields = {f[:2]: f[2:] for f in value.split()}
            try:
                self.search = (int(fields["SL"]) * 1000, int(fields["SU"]) * 1000, int(fields["ST"]) * 10)
                if "MD" in fields:
                    self.mode = int(fields["MD"])
                self.report("CMD search range %d-%d step %d" % self.search)
            except (KeyError, ValueError):
                self.write("?\r\n")
        elif command == "SG":
            if self.search and self.search[2] > 0:
                self.state, self.freq = "SEARCH", self.search[0]
                self.report("CMD search")
        elif command == "EX":
            self.report("CMD exit remote")
        else:
            self.write("?\r\n")

    def on_kenwood(self, command):
        for name in ("AG0", "RG", "SQ0"):
            if command.startswith(name):
                value = command[len(name):]
                if value == "":
                    self.write("%s%03d;" % (name, self.levels[name]))
                elif value.isdigit():
                    self.levels[name] = int(value)
                    self.report("CMD %s %d" % ({"AG0": "af-gain", "RG": "rf-gain", "SQ0": "squelch"}[name], int(value)))
                else:
                    self.write("?;")
                return
        if command == "SM0":
            self.write("SM%02d;" % self.signal)
        else:
            self.write("?;")

    def tick(self):
        for lines in self.new_host_lines():
            self.report("LINES rts=%d dtr=%d" % (lines["rts"], lines["dtr"]))
        # while scanning or searching, the receiver moves on twice a second
        if self.state == "VFO" or time.time() < self.next_step:
            return
        self.next_step = time.time() + 0.5
        if self.state == "MSCAN":
            self.channel = (self.channel + 1) % len(self.memories)
            self.freq = self.memories[self.channel]
        else:
            lower, upper, step = self.search
            self.freq = lower if self.freq + step > upper else self.freq + step

    def on_control(self, words):
        if words[0] == "signal":
            self.signal = max(0, min(20, int(words[1])))
            self.report("OK signal")
        else:
            super().on_control(words)


if __name__ == "__main__":
    Aor(sys.argv[1] if len(sys.argv) > 1 else "AR8000").run()
