#!/usr/bin/env python3
"""
Stand-in for an Elecraft KPA1500 amplifier behind Drivers/Amps/Elecraft/KPA1500.cs (through
Amplifier), on a pseudo-terminal or, with --tcp, on a TCP port of 127.0.0.1 (its network
interface). Commands end with ';' and are matched without regard to case. Switched on, it answers
^I, ^RVM, ^SN, ^MA, ^CP, ^ON, ^OS, ^AN, ^AI, ^AM, ^BN, ^FL, ^PWK/^PWF (watts), ^SW (SWR x10),
^TP, ^TM, ^PC, ^VMH, ^TB, ^FS, ^FC, ^XK, ^WL, ^AS, ^AD, ^BT, ^PF1/^PF2 and takes ^OSn, ^ANn,
^AIn, ^AMI/^AMB, ^BNnn, ^FT/^FE (tune), ^FLC, ^FCn, ^FRnnnnn, ^ON0/^ON1. Switched off, it answers
only ';' (with ';') and ^ON (with ^ON0) and takes ^ON1. With --tcp it also listens for UDP on the
same port of 127.0.0.1: a wake-on-LAN packet for its MAC switches it on and is reported as
"WAKE <mac>". It keeps power, operate, antenna, bypass, ATU, band, fault and meters, and reports
each change as "SET <name> <value>".
Start: python3 stubs/kpa1500.py [off] [--tcp]  (prints "PORT /dev/pts/N", or "PORT <tcp port>"
with --tcp, then "RX <command>").
Control lines on stdin: "operate 0|1" (the front-panel key), "power W", "swr X.X", "fault NN"
(latches fault code NN, drops to standby), "off" (switches it off), "quit".
"""
import select
import socket
import sys
import threading
from serial_standin import SerialStandIn

MAC = "00:1F:2E:3D:4C:5B"


class Kpa1500Device:
    def init_device(self, on, port):
        self.pending = ""
        self.tcp_port = port
        self.state = {"on": on, "operate": False, "antenna": 1, "bypass": False, "atu": False,
                      "band": 5, "fault": "00", "tune": False, "fan": 0, "freq": 14074,
                      "power": 0, "swr": 1.0}

    def set(self, name, value):
        if self.state[name] != value:
            self.state[name] = value
            self.report("SET %s %s" % (name, value))

    def on_text(self, text):
        for ch in text:
            if ch == ";":
                command, self.pending = self.pending, ""
                self.report("RX " + command + ";")
                self.on_command(command.upper())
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
            else:
                if value == "0":
                    self.set("operate", False)
                self.set("on", value == "1")
        elif not s["on"]:
            return
        elif name == "^I":
            self.write("^IKPA1500;")
        elif command == "^RVM":
            self.write("^RVM2.26;")
        elif name == "^SN":
            self.write("^SN05678;")
        elif name == "^MA":
            self.write("^MA%s;" % MAC)
        elif name == "^CP":
            self.write("^CP %d;" % self.tcp_port)
        elif name == "^OS":
            if value == "":
                self.write("^OS%d;" % s["operate"])
            elif s["fault"] == "00" or value == "0":
                self.set("operate", value == "1")
        elif name == "^AN":
            if value == "":
                self.write("^AN%d;" % s["antenna"])
            else:
                self.set("antenna", int(value))
        elif name == "^AI":
            if value == "":
                self.write("^AI%d;" % (not s["bypass"]))
            else:
                self.set("bypass", value == "0")
        elif name == "^AM":
            if value == "":
                self.write("^AM%s;" % ("I" if s["atu"] else "B"))
            else:
                self.set("atu", value == "I")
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
        elif name == "^FT":
            self.set("tune", True)
        elif name == "^FE":
            self.set("tune", False)
        elif name == "^TP":
            self.write("^TP%d;" % s["tune"])
        elif name == "^FR":
            if value.isdigit():
                self.set("freq", int(value))
        elif name == "^PW":
            self.write("^PW%s%04d;" % (value[:1] or "K", s["power"]))
        elif name == "^SW":
            self.write("^SW%03d;" % round(s["swr"] * 10))
        elif name == "^TM":
            self.write("^TM%03d;" % 35)
        elif name == "^PC":
            self.write("^PC%03d;" % (s["power"] // 25))
        elif command == "^VMH":
            self.write("^VMH053012;")
        elif name == "^TB":
            self.write("^TB00011500;")
        elif name == "^FS":
            self.write("^FS%d;" % s["fan"])
        elif name == "^FC":
            if value == "":
                self.write("^FC%d;" % s["fan"])
            else:
                self.set("fan", int(value))
        elif name == "^XK":
            self.write("^XK0;")
        elif name == "^WL":
            self.write("^WL1;")
        elif name == "^AS":
            self.write("^AS00;")
        elif name == "^AD":
            self.write("^AD NONE;")
        elif name == "^BT":
            self.write("^BTKPA1500 stand-in;")
        elif name == "^PF":
            self.write("^PF%s;" % value)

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
        elif name == "off":
            self.set("operate", False)
            self.set("on", False)
        else:
            self.report("ERR unknown control " + " ".join(words))
            return
        self.report("OK " + name)


class Kpa1500Serial(Kpa1500Device, SerialStandIn):
    def __init__(self, on):
        SerialStandIn.__init__(self)
        self.init_device(on, 1500)

    def on_bytes(self, data):
        self.on_text(data.decode("latin-1"))


class Kpa1500Tcp(Kpa1500Device):
    """The network interface: one client at a time on 127.0.0.1, plus the wake-on-LAN listener."""

    def __init__(self, on):
        self.lock = threading.Lock()
        self.server = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
        self.server.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
        self.server.bind(("127.0.0.1", 0))
        self.server.listen(1)
        port = self.server.getsockname()[1]
        self.wake = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
        self.wake.bind(("127.0.0.1", port))
        self.client = None
        self.running = True
        self.init_device(on, port)

    def report(self, text):
        with self.lock:
            sys.stdout.write(text + "\n")
            sys.stdout.flush()

    def write(self, text):
        if self.client is not None:
            try:
                self.client.sendall(text.encode("latin-1"))
            except OSError:
                pass

    def on_wake(self, packet):
        target = bytes.fromhex(MAC.replace(":", ""))
        if len(packet) >= 102 and packet[:6] == b"\xff" * 6 and packet[6:102] == target * 16:
            self.report("WAKE " + MAC)
            self.set("on", True)

    def _control_loop(self):
        for line in sys.stdin:
            words = line.split()
            if words and words[0] == "quit":
                break
            if words:
                self.on_control(words)
        self.running = False

    def run(self):
        self.report("PORT %d" % self.tcp_port)
        threading.Thread(target=self._control_loop, daemon=True).start()
        while self.running:
            sockets = [self.server, self.wake] + ([self.client] if self.client else [])
            ready, _, _ = select.select(sockets, [], [], 0.05)
            for sock in ready:
                if sock is self.server:
                    if self.client:
                        self.client.close()
                    self.client, _ = self.server.accept()
                    self.pending = ""
                    self.report("CONNECTED")
                elif sock is self.wake:
                    self.on_wake(sock.recv(1024))
                else:
                    try:
                        data = sock.recv(4096)
                    except OSError:
                        data = b""
                    if data:
                        self.on_text(data.decode("latin-1"))
                    else:
                        self.client.close()
                        self.client = None
                        self.report("CLOSED")


if __name__ == "__main__":
    on = "off" not in sys.argv[1:]
    (Kpa1500Tcp(on) if "--tcp" in sys.argv[1:] else Kpa1500Serial(on)).run()
