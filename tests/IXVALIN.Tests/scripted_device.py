"""A serial device for ComPort's tests: answers the next bytes it receives with the parts it was
given on stdin ("reply HEX [wMS HEX]..."; wMS waits MS between parts), or sends at once ("send HEX")."""
import os, sys, time
sys.path.insert(0, os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "..", "stubs"))
from serial_standin import SerialStandIn


class ScriptedDevice(SerialStandIn):
    binary = True

    def __init__(self):
        super().__init__()
        self.reply = []

    def on_bytes(self, data):
        self.report_rx(data)
        parts, self.reply = self.reply, []
        for part in parts:
            if part.startswith("w"):
                time.sleep(int(part[1:]) / 1000)
            else:
                self.write(bytes.fromhex(part))

    def on_control(self, words):
        if words[0] == "reply":
            self.reply = words[1:]
        elif words[0] == "send":
            self.write(bytes.fromhex(words[1]))
        self.report("OK " + words[0])


if __name__ == "__main__":
    ScriptedDevice().run()
