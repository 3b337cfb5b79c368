#!/usr/bin/env python3
"""Stands in for the remote host (the IXVALIN/RCForb host program that RCForb.cs and
RadioClient.cs connect to over TCP).

It keeps one radio's state (name, buttons, dropdowns with their lists, sliders with their
ranges, messages, statuses, frequency A/B, band, S-meter) and speaks the `post::` line protocol:
after `set protocol rcs` it posts the whole state, then a heartbeat every second (which the
clients echo back), the time and the S-meter. Every change a client posts (frequency, button,
dropdown, slider, message, band) is checked against the state, applied, and posted back to all
clients. `login user password` takes the password plain or as its MD5 hex; `post::chat::` is
relayed as `chat::user::text`. Each connection is UTF-8 or UTF-16 (little endian), told apart by
the first two bytes the client sends. Every line received is printed to stdout as `<- line`.

    python3 stubs/rcforb_host.py --port 4525 [--radio NAME] [--user name:pass[:A|X]]...

Listens on 127.0.0.1 only.
"""
import argparse
import hashlib
import random
import socket
import sys
import threading
import time

BANDS = [("160", 1800000, 2000000), ("80", 3500000, 3800000), ("40", 7000000, 7300000),
         ("30", 10100000, 10150000), ("20", 14000000, 14350000), ("17", 18068000, 18168000),
         ("15", 21000000, 21450000), ("12", 24890000, 24990000), ("10", 28000000, 29700000),
         ("6", 50000000, 54000000), ("2", 144000000, 148000000)]


def band_of(freq):
    for name, lo, hi in BANDS:
        if lo <= freq <= hi:
            return name
    return ""


def smeter_text(raw, top):
    half = top / 2.0
    if raw <= half:
        return "S%d" % round(9 * raw / half)
    db = int(round(6 * (raw - half) / half)) * 10
    return "S9" if db == 0 else "S9+%d" % db


class Radio:
    def __init__(self, name):
        self.lock = threading.Lock()
        self.name = name
        self.frequency = 14074000
        self.frequency_b = 7074000
        self.buttons = {"TX": "0", "ATT": "0", "NB": "0", "NR": "0", "Split": "0"}
        self.button_order = ["TX", "ATT", "NB", "NR", "Split"]
        self.lists = {"Mode": "LSB,USB,CW,AM,FM,DATA", "Filter": "500,1.8k,2.4k,6k"}
        self.dropdowns = {"Mode": "USB", "Filter": "2.4k"}
        self.dropdown_order = ["Mode", "Filter"]
        self.ranges = {"AF Gain": "0,100,0 %", "RF Power": "5,100,0 W", "Squelch": "0,100,0 %"}
        self.sliders = {"AF Gain": "40", "RF Power": "100", "Squelch": "0"}
        self.slider_order = ["AF Gain", "RF Power", "Squelch"]
        self.messages = {"CW": "", "DATA": ""}
        self.message_order = ["CW", "DATA"]
        self.status_order = ["TX", "Split", "Busy"]
        self.smeter_raw = 60
        self.smeter_top = 255

    def statuses(self):
        return {"TX": "True" if self.buttons["TX"] == "1" else "False",
                "Split": "True" if self.buttons["Split"] == "1" else "False",
                "Busy": "True" if self.smeter_raw > self.smeter_top / 2 else "False"}

    def smeter(self):
        return "%s,%d,%d" % (smeter_text(self.smeter_raw, self.smeter_top), self.smeter_raw, self.smeter_top)

    def all_lines(self):
        with self.lock:
            lines = ["post::id::IXVALIN host stand-in", "post::version::1.0", "post::radio::" + self.name,
                     "post::buttons::" + ",".join(self.button_order),
                     "post::dropdowns::" + ",".join(self.dropdown_order),
                     "post::sliders::" + ",".join(self.slider_order),
                     "post::messages::" + ",".join(self.message_order),
                     "post::statuses::" + ",".join(self.status_order)]
            lines += ["post::button::%s::%s" % (n, self.buttons[n]) for n in self.button_order]
            for n in self.dropdown_order:
                lines += ["post::list::%s::%s" % (n, self.lists[n]), "post::dropdown::%s::%s" % (n, self.dropdowns[n])]
            for n in self.slider_order:
                lines += ["post::range::%s::%s" % (n, self.ranges[n]), "post::slider::%s::%s" % (n, self.sliders[n])]
            lines += ["post::message::%s::%s" % (n, self.messages[n]) for n in self.message_order]
            lines += ["post::status::%s::%s" % (n, v) for n, v in self.statuses().items()]
            lines += ["post::frequency::%d" % self.frequency, "post::frequencyB::%d" % self.frequency_b,
                      "post::band::" + band_of(self.frequency), "post::smeter::" + self.smeter()]
            return lines

    def apply(self, kind, name, value):
        """Applies one change; returns the lines to post to every client, or an error text."""
        with self.lock:
            before = self.statuses()
            if kind in ("frequency", "frequencyB"):
                if not value.isdigit() or int(value) <= 0:
                    return "bad frequency " + value
                if kind == "frequency":
                    self.frequency = int(value)
                    out = ["post::frequency::%d" % self.frequency, "post::band::" + band_of(self.frequency)]
                else:
                    self.frequency_b = int(value)
                    out = ["post::frequencyB::%d" % self.frequency_b]
            elif kind == "band":
                edges = [lo for b, lo, hi in BANDS if b == value]
                if not edges:
                    return "unknown band " + value
                self.frequency = edges[0]
                out = ["post::frequency::%d" % self.frequency, "post::band::" + value]
            elif kind == "button":
                if name not in self.buttons:
                    return "unknown button " + name
                self.buttons[name] = "1" if value in ("1", "True", "true", "on") else "0"
                out = ["post::button::%s::%s" % (name, self.buttons[name])]
            elif kind == "dropdown":
                if name not in self.dropdowns or value not in self.lists[name].split(","):
                    return "unknown dropdown item %s %s" % (name, value)
                self.dropdowns[name] = value
                out = ["post::dropdown::%s::%s" % (name, value)]
            elif kind == "slider":
                if name not in self.sliders:
                    return "unknown slider " + name
                lo, hi = [int(x) for x in self.ranges[name].split(",")[:2]]
                if not value.lstrip("-").isdigit() or not lo <= int(value) <= hi:
                    return "slider %s out of range: %s" % (name, value)
                self.sliders[name] = value
                out = ["post::slider::%s::%s" % (name, value)]
            elif kind == "message":
                if name not in self.messages:
                    return "unknown message " + name
                self.messages[name] = value
                out = ["post::message::%s::%s" % (name, value)]
            else:
                return "unknown " + kind
            after = self.statuses()
            out += ["post::status::%s::%s" % (n, v) for n, v in after.items() if before[n] != v]
            return out

    def step_meter(self):
        """Moves the S-meter a step (a signal that comes and goes); returns the lines to post."""
        with self.lock:
            before = self.statuses()
            self.smeter_raw = max(0, min(self.smeter_top, self.smeter_raw + random.randint(-25, 25)))
            out = ["post::smeter::" + self.smeter()]
            out += ["post::status::%s::%s" % (n, v) for n, v in self.statuses().items() if before[n] != v]
            return out


class Host:
    def __init__(self, radio, users):
        self.radio = radio
        self.users = users  # name -> (password, flag)
        self.clients = []
        self.lock = threading.Lock()
        self.beat = 0

    def broadcast(self, lines):
        """Posts to every client that has asked for the protocol."""
        with self.lock:
            clients = [c for c in self.clients if c.started]
        for c in clients:
            c.send_lines(lines)

    def ticker(self):
        while True:
            time.sleep(1)
            self.beat += 1
            self.broadcast(["post::heartbeat::%d" % self.beat, "post::time::" + time.strftime("%H:%M:%S", time.gmtime())]
                           + self.radio.step_meter())


class Client:
    def __init__(self, host, sock):
        self.host = host
        self.sock = sock
        self.encoding = None
        self.started = False
        self.user = None
        self.send_lock = threading.Lock()

    def send_lines(self, lines):
        data = "".join(line + "\n" for line in lines).encode(self.encoding)
        with self.send_lock:
            try:
                self.sock.sendall(data)
            except OSError:
                pass

    def run(self):
        buf = b""
        text = ""
        try:
            while True:
                chunk = self.sock.recv(4096)
                if not chunk:
                    break
                buf += chunk
                if self.encoding is None:
                    if len(buf) < 2:
                        continue
                    self.encoding = "utf-16-le" if buf[1] == 0 else "utf-8"
                if self.encoding == "utf-16-le":
                    n = len(buf) - len(buf) % 2
                    text += buf[:n].decode("utf-16-le", "replace")
                    buf = buf[n:]
                else:
                    # keep an incomplete UTF-8 sequence for the next chunk
                    n = buf.rfind(b"\n") + 1
                    text += buf[:n].decode("utf-8", "replace")
                    buf = buf[n:]
                while "\n" in text:
                    line, text = text.split("\n", 1)
                    self.handle(line.rstrip("\r"))
        except OSError:
            pass
        finally:
            with self.host.lock:
                if self in self.host.clients:
                    self.host.clients.remove(self)
            if self.user:
                self.host.broadcast(["post::user_out::" + self.user])
            self.sock.close()

    def handle(self, line):
        if line == "":
            return
        print("<- " + line, flush=True)
        radio = self.host.radio
        if line == "set protocol rcs":
            self.started = True
            self.send_lines(radio.all_lines() + ["post::heartbeat::%d" % self.host.beat])
        elif line == "get id":
            self.send_lines(["post::id::IXVALIN host stand-in"])
        elif line.startswith("login "):
            parts = line.split(" ")
            name, word = (parts[1], parts[2]) if len(parts) > 2 else ("", "")
            known = self.host.users.get(name)
            if known and word in (known[0], hashlib.md5(known[0].encode("ascii")).hexdigest()):
                self.user = name
                self.send_lines(["post::auth::ok", "post::info::Welcome " + name])
                if not self.started:
                    self.send_lines(["post::user_in::" + known[1] + name])
                self.host.broadcast(["post::user_in::" + known[1] + name])
            else:
                self.send_lines(["post::auth::denied", "post::error::Login failed for " + name])
        elif line.startswith("post::chat::"):
            self.host.broadcast(["chat::%s::%s" % (self.user or "Guest", line[len("post::chat::"):])])
        elif line.startswith("post::heartbeat::") or line.startswith("post::check::"):
            pass
        elif line.startswith("post::"):
            parts = line[len("post::"):].split("::", 2)
            kind = "frequencyB" if parts[0].lower() == "frequencyb" else parts[0]
            if kind in ("frequency", "frequencyB", "band"):
                name, value = "", parts[1] if len(parts) > 1 else ""
            else:
                name, value = parts[1] if len(parts) > 1 else "", parts[2] if len(parts) > 2 else ""
            out = radio.apply(kind, name, value)
            if isinstance(out, str):
                self.send_lines(["post::error::" + out])
            else:
                self.host.broadcast(out)


def main():
    ap = argparse.ArgumentParser(description="remote host stand-in")
    ap.add_argument("--port", type=int, default=4525)
    ap.add_argument("--radio", default="Host Radio")
    ap.add_argument("--user", action="append", default=[], help="name:password[:A|X]")
    args = ap.parse_args()
    users = {}
    for u in args.user or ["guest:guest"]:
        p = u.split(":")
        users[p[0]] = (p[1] if len(p) > 1 else "", "(%s)" % p[2] if len(p) > 2 else "")
    host = Host(Radio(args.radio), users)
    srv = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
    srv.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    srv.bind(("127.0.0.1", args.port))
    srv.listen(8)
    threading.Thread(target=host.ticker, daemon=True).start()
    print("listening on 127.0.0.1:%d" % args.port, flush=True)
    try:
        while True:
            sock, _ = srv.accept()
            client = Client(host, sock)
            with host.lock:
                host.clients.append(client)
            threading.Thread(target=client.run, daemon=True).start()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    sys.exit(main())
