#!/usr/bin/env python3
"""
Stand-in for an ICOM CI-V transceiver behind the ICOM driver (src/ICOM*.cs), on a
pseudo-terminal. Frames are FE FE <to> <from> <command> [<sub>] [<data>] FD. Like a CI-V bus it
echoes every frame it receives; frames to its address are answered from the state it keeps:
read ID (19 00), band edges (02), frequency (03, set with 00 or 05, five BCD bytes, least
significant first), mode and filter (04, set with 01 or 06), VFO A/B and split (07, 0F), meters
(15 02 S, 15 11 power, 15 12 SWR, 15 13 ALC, 15 14 compression; the TX meters read 0 on receive),
functions and buttons (16 xx), levels (14 xx, four BCD digits 0000-0255), attenuator (11),
antenna (12), TX, tuner and XFC (1C 00/01/02), data mode (1A 06), the menu items it holds
(1A 05), tones (1B), power (18). Sets are answered FB (00 and 01 are not answered, as a radio
does not), anything it does not hold FA.

Start: python3 stubs/icom.py [MODEL] [--address HH] [--no-id]
  MODEL is a name from MODELS (default IC-7300, ID 94) or a two-digit hex ID; the CI-V address is
  the model's ID unless --address gives another; --no-id answers FA to the ID request.
It prints "PORT /dev/pts/N", then "RX <hex>" for each frame. Control lines on stdin: "smeter N",
"po N", "swr N", "alc N", "comp N" set a meter's raw reading (0-255); "freq HZ" and
"mode HH [FILTER]" (e.g. "mode 17 1" for DV) change the selected VFO as its front panel would;
"show" prints the state as "STATE ..."; "quit". It starts on VFO A 14.025 MHz CW filter 2, VFO B 7.074 MHz USB (144.025 and
145.5 MHz on a VHF model), roof filter 6 kHz where it has one.
"""
import sys
import threading
from serial_standin import SerialStandIn

# name: (ID, lowest Hz, highest Hz, modes, functions (16 xx) beyond the common ones, menu items)
COMMON_FUNCTIONS = [0x02, 0x12, 0x22, 0x40, 0x41, 0x42, 0x43, 0x44, 0x45, 0x47, 0x48, 0x50]
HF_MODES = [0x00, 0x01, 0x02, 0x03, 0x04, 0x05, 0x07, 0x08]
MODELS = {
    "IC-7300": (0x94, 30000, 74800000, HF_MODES, [0x58], {b"\x00\x71": b"\x00", b"\x00\x66": b"\x02", b"\x01\x58": b"\x01\x28"}),
    "IC-7610": (0x98, 30000, 60000000, HF_MODES, [0x32, 0x58], {b"\x01\x12": b"\x00", b"\x00\x24": b"\x01\x28"}),
    "IC-7600": (0x7A, 30000, 60000000, HF_MODES, [0x32, 0x58], {b"\x00\x97": b"\x00", b"\x00\x24": b"\x01\x28"}),
    "IC-7850": (0x8E, 30000, 60000000, HF_MODES, [0x32, 0x55], {b"\x01\x55": b"\x00", b"\x02\x25": b"\x01\x28"}),
    "IC-7100": (0x88, 30000, 470000000, HF_MODES + [0x06, 0x17], [0x58], {b"\x00\x95": b"\x00", b"\x01\x33": b"\x01\x28"}),
    "IC-9700": (0xA2, 144000000, 1300000000, [0x00, 0x01, 0x02, 0x03, 0x04, 0x05, 0x07, 0x08, 0x17], [0x58], {b"\x01\x27": b"\x00"}),
    "IC-756PROIII": (0x6E, 30000, 60000000, HF_MODES, [], {b"\x42": b"\x00", b"\x04": b"\x01\x28"}),
    "IC-775": (0x46, 30000, 30000000, HF_MODES, [], {}),
}
CONTROLLER_METERS = {"smeter": 0x02, "po": 0x11, "swr": 0x12, "alc": 0x13, "comp": 0x14}


def to_bcd(value, size):
    """value as size BCD bytes, most significant first: to_bcd(128, 2) == b'\\x01\\x28'."""
    digits = str(value).zfill(size * 2)
    return bytes(int(digits[i:i + 2], 16) for i in range(0, size * 2, 2))


def from_bcd(data):
    """BCD bytes, most significant first, as a number: b'\\x01\\x28' -> 128."""
    return int(data.hex() or "0")


class Icom(SerialStandIn):
    binary = True

    def __init__(self, model="IC-7300", address=None, no_id=False):
        super().__init__()
        if model.upper() in MODELS:
            self.name = model.upper()
        else:
            self.name = next(n for n, m in MODELS.items() if m[0] == int(model, 16))
        self.id, self.low, self.high, self.modes, extra, menu = MODELS[self.name]
        self.address = self.id if address is None else address
        self.no_id = no_id
        self.pending = b""
        self.state_lock = threading.Lock()
        self.powered = True
        self.vfo = "A"
        self.freq = {"A": 14025000, "B": 7074000} if self.low < 7000000 else {"A": 144025000, "B": 145500000}
        self.mode = {"A": [0x03, 0x02], "B": [0x01, 0x01]}
        self.split = 0
        self.duplex = 0x10
        self.dual_watch = 0
        self.functions = {f: 0 for f in COMMON_FUNCTIONS + extra}
        self.functions[0x12] = 0x03  # AGC slow
        if 0x55 in self.functions:
            self.functions[0x55] = 0x01  # roof filter 6 kHz
        self.levels = {l: 128 for l in (0x01, 0x06, 0x07, 0x08, 0x0B, 0x0D, 0x0E, 0x0F, 0x10, 0x12)}
        self.levels.update({0x02: 255, 0x03: 0, 0x0A: 255})
        self.att = 0x00
        self.antenna = [0x00, 0x00]
        self.tx = 0
        self.tuner = 0
        self.xfc = 0
        self.data_mode = 0
        self.menu = dict(menu)
        self.tones = {0x00: b"\x00\x08\x85", 0x01: b"\x00\x08\x85"}
        self.meters = {0x02: 0, 0x11: 0, 0x12: 0, 0x13: 0, 0x14: 0}

    # --- bus ----------------------------------------------------------------------------
    def on_bytes(self, data):
        self.pending += data
        while b"\xfd" in self.pending:
            frame, self.pending = self.pending.split(b"\xfd", 1)
            frame += b"\xfd"
            self.write(frame)  # a CI-V bus hands every sender its own frame back
            start = frame.rfind(b"\xfe\xfe")
            if start < 0:
                continue
            frame = frame[start:]
            self.report_rx(frame)
            if len(frame) >= 6 and frame[2] == self.address:
                with self.state_lock:
                    answer = self.on_frame(frame[4], frame[5:-1])
                if answer is not None:
                    self.write(b"\xfe\xfe" + bytes([frame[3], self.address]) + answer + b"\xfd")

    def ok(self):
        return b"\xfb"

    def ng(self):
        return b"\xfa"

    def on_frame(self, cmd, data):
        """The answer body (command and data) to a frame, None for no answer."""
        if not self.powered:
            if cmd == 0x18 and data == b"\x01":
                self.powered = True
                return self.ok()
            return None
        handler = getattr(self, "cmd_%02x" % cmd, None)
        return handler(data) if handler else self.ng()

    # frequency
    def set_freq(self, data):
        if len(data) != 5:
            return False
        hz = from_bcd(data[::-1])
        if not self.low <= hz <= self.high:
            return False
        self.freq[self.vfo] = hz
        return True

    def cmd_00(self, data):
        self.set_freq(data)
        return None

    def cmd_05(self, data):
        return self.ok() if self.set_freq(data) else self.ng()

    def cmd_03(self, data):
        return b"\x03" + to_bcd(self.freq[self.vfo], 5)[::-1] if not data else self.ng()

    def cmd_02(self, data):
        return b"\x02" + to_bcd(self.low, 5)[::-1] + b"\x2d" + to_bcd(self.high, 5)[::-1]

    # mode and filter
    def set_mode(self, data):
        if not 1 <= len(data) <= 2 or data[0] not in self.modes or (len(data) == 2 and data[1] not in (1, 2, 3)):
            return False
        self.mode[self.vfo] = [data[0], data[1] if len(data) == 2 else self.mode[self.vfo][1]]
        return True

    def cmd_01(self, data):
        self.set_mode(data)
        return None

    def cmd_06(self, data):
        return self.ok() if self.set_mode(data) else self.ng()

    def cmd_04(self, data):
        return b"\x04" + bytes(self.mode[self.vfo]) if not data else self.ng()

    # VFO, split, duplex
    def cmd_07(self, data):
        if data in (b"\x00", b"\xd0"):
            self.vfo = "A"
        elif data in (b"\x01", b"\xd1"):
            self.vfo = "B"
        elif data == b"\xa0":
            other = "B" if self.vfo == "A" else "A"
            self.freq[other], self.mode[other] = self.freq[self.vfo], list(self.mode[self.vfo])
        elif data == b"\xb0":
            self.freq["A"], self.freq["B"] = self.freq["B"], self.freq["A"]
            self.mode["A"], self.mode["B"] = self.mode["B"], self.mode["A"]
        elif data in (b"\xc0", b"\xc1"):
            self.dual_watch = data[0] - 0xC0
        else:
            return self.ng()
        return self.ok()

    def cmd_0f(self, data):
        if not data:
            return b"\x0f" + bytes([self.split])
        if data in (b"\x00", b"\x01"):
            self.split = data[0]
        elif data in (b"\x10", b"\x11", b"\x12"):
            self.duplex = data[0]
        else:
            return self.ng()
        return self.ok()

    # ID, power
    def cmd_19(self, data):
        if data == b"\x00" and not self.no_id:
            return b"\x19\x00" + bytes([self.id])
        return self.ng()

    def cmd_18(self, data):
        if data == b"\x00":
            self.powered = False
            self.tx = 0
            return self.ok()
        return self.ok() if data == b"\x01" else self.ng()

    # meters: S on receive, the TX meters while transmitting
    def cmd_15(self, data):
        if len(data) != 1 or data[0] not in self.meters:
            return self.ng()
        on = (data[0] == 0x02) != bool(self.tx)
        return b"\x15" + data + to_bcd(self.meters[data[0]] if on else 0, 2)

    # functions (16 xx): buttons and dropdowns
    def cmd_16(self, data):
        if not data or data[0] not in self.functions or len(data) > 2:
            return self.ng()
        if len(data) == 1:
            return b"\x16" + data + bytes([self.functions[data[0]]])
        self.functions[data[0]] = data[1]
        return self.ok()

    # levels (14 xx), four BCD digits 0000-0255
    def cmd_14(self, data):
        if not data or data[0] not in self.levels or len(data) not in (1, 3):
            return self.ng()
        if len(data) == 1:
            return b"\x14" + data + to_bcd(self.levels[data[0]], 2)
        value = from_bcd(data[1:])
        if value > 255:
            return self.ng()
        self.levels[data[0]] = value
        return self.ok()

    def cmd_11(self, data):
        if not data:
            return b"\x11" + bytes([self.att])
        self.att = data[0]
        return self.ok()

    def cmd_12(self, data):
        if not data:
            return b"\x12" + bytes(self.antenna)
        self.antenna = [data[0], data[1] if len(data) > 1 else 0]
        return self.ok()

    # TX, tuner, XFC
    def cmd_1c(self, data):
        if not data or len(data) > 2 or data[0] > 0x02:
            return self.ng()
        names = ["tx", "tuner", "xfc"]
        if len(data) == 1:
            return b"\x1c" + data + bytes([getattr(self, names[data[0]])])
        setattr(self, names[data[0]], data[1])
        return self.ok()

    # data mode, menu items
    def cmd_1a(self, data):
        if data[:1] == b"\x06":
            if len(data) == 1:
                return b"\x1a\x06" + bytes([self.data_mode, self.mode[self.vfo][1] if self.data_mode else 0])
            self.data_mode = data[1]
            return self.ok()
        if data[:1] == b"\x05":
            item = data[1:]
            if item in self.menu:
                return b"\x1a\x05" + item + self.menu[item]
            for known in self.menu:
                if item.startswith(known):
                    self.menu[known] = item[len(known):]
                    return self.ok()
        return self.ng()

    # tones: 1B 00 repeater tone, 1B 01 TSQL tone, three BCD bytes (two accepted on a set)
    def cmd_1b(self, data):
        if not data or data[0] not in self.tones:
            return self.ng()
        if len(data) == 1:
            return b"\x1b" + data + self.tones[data[0]]
        self.tones[data[0]] = data[1:].rjust(3, b"\x00")
        return self.ok()

    # --- control ------------------------------------------------------------------------
    def on_control(self, words):
        if words[0] in ("smeter", "po", "swr", "alc", "comp") and len(words) == 2:
            with self.state_lock:
                self.meters[CONTROLLER_METERS[words[0]]] = int(words[1])
            self.report("OK " + words[0])
        elif words[0] == "freq" and len(words) == 2:
            with self.state_lock:
                self.freq[self.vfo] = int(words[1])
            self.report("OK freq")
        elif words[0] == "mode" and len(words) in (2, 3):
            with self.state_lock:
                self.mode[self.vfo] = [int(words[1], 16), int(words[2]) if len(words) == 3 else self.mode[self.vfo][1]]
            self.report("OK mode")
        elif words[0] == "show":
            self.report("STATE model=%s id=%02X address=%02X vfo=%s freqA=%d freqB=%d modeA=%02X/%d modeB=%02X/%d "
                        "tx=%d split=%d nb=%d att=%02X agc=%d preamp=%d level0A=%d"
                        % (self.name, self.id, self.address, self.vfo, self.freq["A"], self.freq["B"],
                           self.mode["A"][0], self.mode["A"][1], self.mode["B"][0], self.mode["B"][1],
                           self.tx, self.split, self.functions[0x22], self.att, self.functions[0x12],
                           self.functions[0x02], self.levels[0x0A]))
        else:
            super().on_control(words)


if __name__ == "__main__":
    args = sys.argv[1:]
    address = None
    if "--address" in args:
        i = args.index("--address")
        address = int(args[i + 1], 16)
        del args[i:i + 2]
    no_id = "--no-id" in args
    args = [a for a in args if a != "--no-id"]
    Icom(args[0] if args else "IC-7300", address, no_id).run()
