"""
Base for serial device stand-ins: a pseudo-terminal whose other end the program opens as its
serial port (the port name is printed first, as "PORT /dev/pts/N"). A stand-in subclasses
SerialStandIn and answers in on_bytes(); everything it receives is reported on stdout as
"RX <text>" (or hex for binary devices). Lines on stdin control it: "lines cts=1 dsr=0 cd=1" sets
the modem lines the program reads (through stubs/modemlines.so, LD_PRELOADed into mono), and
"quit" ends it; a subclass may take more in on_control(). RTS/DTR as the program set them are
read with host_lines() (and break, the data line held in break), and every setting in turn with
host_changes().
"""
import os
import pty
import select
import sys
import threading
import tty

TIOCM_DTR, TIOCM_RTS, TIOCM_CTS, TIOCM_CAR, TIOCM_RNG, TIOCM_DSR = 0x002, 0x004, 0x020, 0x040, 0x080, 0x100
HOST_BREAK = 0x10000  # modemlines.so's bit for a data line held in break
LINE_BITS = {"cts": TIOCM_CTS, "dsr": TIOCM_DSR, "cd": TIOCM_CAR, "ri": TIOCM_RNG}


class SerialStandIn:
    binary = False

    def __init__(self):
        self.master, slave = pty.openpty()
        tty.setraw(slave)
        self.slave = slave
        self.port = os.ttyname(slave)
        self.device_bits = 0
        self.running = True
        self.lock = threading.Lock()

    # --- modem lines -------------------------------------------------------------------
    def _state_path(self, suffix):
        folder = os.environ.get("IXVALIN_MODEMLINES") or "/tmp/ixvalin-modemlines"
        os.makedirs(folder, exist_ok=True)
        return os.path.join(folder, self.port.replace("/", "_") + "." + suffix)

    def host_lines(self):
        """RTS, DTR and break as the program set them: {'rts': bool, 'dtr': bool, 'break': bool}."""
        try:
            with open(self._state_path("host")) as f:
                bits = int(f.read().strip() or "0")
        except (OSError, ValueError):
            bits = 0
        return {"rts": bool(bits & TIOCM_RTS), "dtr": bool(bits & TIOCM_DTR), "break": bool(bits & HOST_BREAK)}

    def host_changes(self):
        """Each RTS/DTR setting the program made since the last call, in turn."""
        try:
            with open(self._state_path("host.log")) as f:
                f.seek(getattr(self, "_log_pos", 0))
                entries = f.readlines()
                self._log_pos = f.tell()
        except OSError:
            return []
        return [{"rts": bool(int(e) & TIOCM_RTS), "dtr": bool(int(e) & TIOCM_DTR), "break": bool(int(e) & HOST_BREAK)}
                for e in entries if e.strip()]

    def new_host_lines(self):
        """RTS/DTR/break states the program set since the last call, in turn, each one that
        differs from the state before it."""
        states = []
        for lines in self.host_changes() or [self.host_lines()]:
            if lines != getattr(self, "_last_host_lines", None):
                self._last_host_lines = lines
                states.append(lines)
        return states

    def set_lines(self, **lines):
        for name, on in lines.items():
            if on:
                self.device_bits |= LINE_BITS[name]
            else:
                self.device_bits &= ~LINE_BITS[name]
        tmp = self._state_path("device.tmp")
        with open(tmp, "w") as f:
            f.write("%d\n" % self.device_bits)
        os.replace(tmp, self._state_path("device"))

    # --- traffic -----------------------------------------------------------------------
    def write(self, data):
        if isinstance(data, str):
            data = data.encode("latin-1")
        os.write(self.master, data)

    def report(self, text):
        with self.lock:
            sys.stdout.write(text + "\n")
            sys.stdout.flush()

    def report_rx(self, data):
        self.report("RX " + (data.hex(" ").upper() if self.binary else data.decode("latin-1")))

    def on_bytes(self, data):
        """Called with the bytes that arrived; a subclass answers through write()."""
        raise NotImplementedError

    def on_control(self, words):
        """Called with a stdin line's words that the base doesn't know."""
        self.report("ERR unknown control " + " ".join(words))

    def _control_loop(self):
        for line in sys.stdin:
            words = line.split()
            if not words:
                continue
            if words[0] == "quit":
                break
            if words[0] == "lines":
                self.set_lines(**{k: v == "1" for k, v in (w.split("=") for w in words[1:])})
                self.report("OK lines")
            else:
                self.on_control(words)
        self.running = False

    def tick(self):
        """Called about every 50 ms; a device that sends by itself does it here."""

    def run(self):
        self.set_lines()
        log = self._state_path("host.log")
        self._log_pos = os.path.getsize(log) if os.path.exists(log) else 0
        self.report("PORT " + self.port)
        threading.Thread(target=self._control_loop, daemon=True).start()
        while self.running:
            ready, _, _ = select.select([self.master], [], [], 0.05)
            if ready:
                try:
                    data = os.read(self.master, 4096)
                except OSError:
                    continue
                if data:
                    self.on_bytes(data)
            self.tick()


class CommandStandIn(SerialStandIn):
    """A device whose commands end with a terminator (e.g. ';' or '\\r'); on_command gets each one."""
    terminator = b";"

    def __init__(self):
        super().__init__()
        self.pending = b""

    def on_bytes(self, data):
        self.pending += data
        while self.terminator in self.pending:
            command, self.pending = self.pending.split(self.terminator, 1)
            self.report_rx(command + self.terminator)
            self.on_command(command.decode("latin-1"))

    def on_command(self, command):
        raise NotImplementedError
