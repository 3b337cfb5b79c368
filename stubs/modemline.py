#!/usr/bin/env python3
"""
Stand-in for a device on a serial port's modem lines only: a PTT interface keyed by RTS or DTR
(COMPTT, PowerOnOff) or a key/PTT that drives CTS/DSR/CD (CTSDETECT, PTTDetect). It reports each
change of RTS/DTR made by the program as "LINES rts=1 dtr=0", and sets the lines the program
reads from stdin: "lines cts=1 dsr=0 cd=1". Bytes received are reported as "RX <text>".
Needs stubs/modemlines.so LD_PRELOADed into the program (see README).
Start: python3 stubs/modemline.py
"""
from serial_standin import SerialStandIn


class ModemLine(SerialStandIn):
    def on_bytes(self, data):
        self.report_rx(data)

    def tick(self):
        for lines in self.new_host_lines():
            self.report("LINES rts=%d dtr=%d" % (lines["rts"], lines["dtr"]))


if __name__ == "__main__":
    ModemLine().run()
