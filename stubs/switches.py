#!/usr/bin/env python3
"""
Stand-ins for the antenna and relay switches behind the drivers in src/Drivers/Switch, on a
pseudo-terminal. Each keeps its relays as it is told and answers in the format its driver parses.
Start: python3 stubs/switches.py DEVICE   (prints "PORT /dev/pts/N", then "RX <command>" for each
command and "RELAYS <states>" after every change, relay 1 first, 1 = on). DEVICE is one of:
  adr2200   ADR2200 board: *IDN?, SK<n>/RK<n> (relay n+1 on/off), RPK (states, relay 8 first).
  comswitch RTS, DTR and break of the port, as the program sets them (seen through modemlines.so).
  edcsc2r   EDC SC-2R: QV (version), O<n>/F<n> (relay n on/off), I<n> ("I<n> = s*"); R<n> (the
            rotator combos) is reported only.
  kat500    Elecraft KAT500 in its switch role: I;, AN;/ANn;, MD;/MDx;, FLT;/FLTC;, PS;/PSn;, FT;.
  kmtronic  KMTronic USB relay board: frames FF <relay> <0|1>.
  ldg       LDG tuner: each command is a space and a letter after a wake-up of spaces; Z (sync),
            A (toggle antenna, answers 1 or 2), P (bypass), C (auto), M (manual), T/F (tune).
  numato    Numato USB relay board: "relay on|off|read <n>" (relay n+1).
  beltanix  BELTANIX Raspberry Pi board: one letter per command, A/B relay 1 on/off ... K/L relay 6.
  denkovi   Denkovi 16 relay board: "NN+//", "NN-//", "ask//" (two bytes, relay 1 = bit 7 of the first).
Control lines on stdin: "set N 0|1" switches relay N by hand (front panel), "quit"; kat500 also
"ant N" and "fault N", ldg "tune T|M|F" (the result of the next tune: good, OK, failed).
"""
import sys
from serial_standin import CommandStandIn, SerialStandIn


class Relays:
    """Mixin: relays 1..count, reported after each change."""
    count = 8

    def init_relays(self):
        self.relays = [0] * (self.count + 1)

    def switch(self, relay, on):
        if 1 <= relay <= self.count:
            self.relays[relay] = 1 if on else 0
            self.report("RELAYS " + "".join(str(r) for r in self.relays[1:]))

    def on_control(self, words):
        if words[0] == "set" and len(words) == 3:
            self.switch(int(words[1]), words[2] == "1")
        else:
            super().on_control(words)


class Adr2200(Relays, CommandStandIn):
    terminator = b"\r"

    def __init__(self):
        super().__init__()
        self.init_relays()

    def on_command(self, command):
        if command == "*IDN?":
            self.write("2200 v1.0\r")
        elif command == "RPK":
            self.write("".join(str(r) for r in reversed(self.relays[1:])) + "\r")
        elif command[:2] in ("SK", "RK") and command[2:].isdigit():
            self.switch(int(command[2:]) + 1, command[0] == "S")


class ComSwitch(SerialStandIn):
    def on_bytes(self, data):
        self.report_rx(data)

    def tick(self):
        for lines in self.new_host_lines():
            self.report("LINES " + " ".join("%s=%d" % (k, v) for k, v in sorted(lines.items())))


class EdcSc2r(Relays, SerialStandIn):
    def __init__(self):
        super().__init__()
        self.init_relays()
        self.pending = ""

    def on_bytes(self, data):
        self.pending += data.decode("latin-1")
        while len(self.pending) >= 2:
            command, letter, arg = self.pending[:2], self.pending[0], self.pending[1]
            if command == "QV":
                self.report("RX QV")
                self.write("QV2.10*")
            elif letter in "OFRI" and arg.isdigit():
                self.report("RX " + command)
                if letter == "I":
                    self.write("I%s = %d*" % (arg, self.relays[int(arg)] if int(arg) <= self.count else 0))
                elif letter != "R":
                    self.switch(int(arg), letter == "O")
            else:
                self.pending = self.pending[1:]
                continue
            self.pending = self.pending[2:]


class Kat500(CommandStandIn):
    def __init__(self):
        super().__init__()
        self.state = {"AN": "1", "MD": "A", "FLT": "0", "PS": "1"}

    def show(self):
        self.report("STATE " + " ".join(k + v for k, v in self.state.items()))

    def on_command(self, command):
        if command == "I":
            self.write("KAT500;")
        elif command in self.state:
            self.write(command + self.state[command] + ";")
        elif command == "FLTC":
            self.state["FLT"] = "0"
            self.show()
        elif command[:2] in ("AN", "MD", "PS"):
            self.state[command[:2]] = command[2:]
            self.show()

    def on_control(self, words):
        if words[0] in ("ant", "fault") and len(words) == 2:
            self.state["AN" if words[0] == "ant" else "FLT"] = words[1]
            self.show()
        else:
            super().on_control(words)


class Kmtronic(Relays, SerialStandIn):
    binary = True

    def __init__(self):
        super().__init__()
        self.init_relays()
        self.pending = b""

    def on_bytes(self, data):
        self.report_rx(data)
        self.pending += data
        while len(self.pending) >= 3:
            if self.pending[0] != 0xFF:
                self.pending = self.pending[1:]
                continue
            self.switch(self.pending[1], self.pending[2] == 1)
            self.pending = self.pending[3:]


class Ldg(SerialStandIn):
    def __init__(self):
        super().__init__()
        self.antenna, self.mode, self.result = 1, "P", "T"

    def show(self):
        self.report("STATE antenna=%d mode=%s" % (self.antenna, self.mode))

    def on_bytes(self, data):
        for letter in data.decode("latin-1").replace(" ", ""):
            self.report("RX " + letter)
            if letter == "Z":
                self.write("000000000000000AzAz")
            elif letter == "A":
                self.antenna = 3 - self.antenna
                self.write(str(self.antenna))
                self.show()
            elif letter in "PCM":
                self.mode = letter
                self.write("A" if letter == "C" else letter)
                self.show()
            elif letter in "TF":
                self.write(self.result)

    def on_control(self, words):
        if words[0] == "tune" and len(words) == 2:
            self.result = words[1]
        else:
            super().on_control(words)


class Numato(Relays, CommandStandIn):
    terminator = b"\r"

    def __init__(self):
        super().__init__()
        self.init_relays()

    def on_command(self, command):
        words = command.split()
        if len(words) == 3 and words[0] == "relay" and words[2].isdigit():
            relay = int(words[2]) + 1
            if words[1] == "read":
                self.write("\n\r%s\n\r>" % ("on" if self.relays[relay] else "off"))
            else:
                self.switch(relay, words[1] == "on")
                self.write("\n\r>")


class Beltanix(Relays, SerialStandIn):
    count = 6

    def __init__(self):
        super().__init__()
        self.init_relays()

    def on_bytes(self, data):
        for letter in data.decode("latin-1"):
            self.report("RX " + letter)
            n = ord(letter) - ord("A")
            if 0 <= n < 2 * self.count:
                self.switch(n // 2 + 1, n % 2 == 0)


class Denkovi(Relays, SerialStandIn):
    count = 16

    def __init__(self):
        super().__init__()
        self.init_relays()
        self.pending = ""

    def on_bytes(self, data):
        self.pending += data.decode("latin-1")
        while "//" in self.pending:
            command, self.pending = self.pending.split("//", 1)
            self.report("RX " + command + "//")
            if command == "ask":
                states = [sum(self.relays[first + i] << (7 - i) for i in range(8)) for first in (1, 9)]
                self.write(bytes(states))
            elif len(command) == 3 and command[:2].isdigit() and command[2] in "+-":
                self.switch(int(command[:2]), command[2] == "+")


DEVICES = {"adr2200": Adr2200, "comswitch": ComSwitch, "edcsc2r": EdcSc2r, "kat500": Kat500,
           "kmtronic": Kmtronic, "ldg": Ldg, "numato": Numato, "beltanix": Beltanix, "denkovi": Denkovi}

if __name__ == "__main__":
    if len(sys.argv) != 2 or sys.argv[1] not in DEVICES:
        sys.exit("usage: switches.py " + "|".join(DEVICES))
    DEVICES[sys.argv[1]]().run()
