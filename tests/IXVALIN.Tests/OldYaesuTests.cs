/*
 * Drives three old Yaesu radio types through the StandIn device script oldyaesu.py at 4800 baud,
 * and checks the CMD lines the script reports for each request. Each test connects a Radio with
 * ServedRadio.Connect. The FT-900 test also serves that radio over the HRD port through a v4
 * ServedRadio and an HrdClient, so sets and gets take the same path a remote program would. Reads
 * are polled with HrdClient.WaitFor because values reach the Radio from the driver some time after
 * a set, while device.Received waits for a line the script printed. The FRG-8800 tests cover a
 * receiver that is driven write-only, including after its port has gone.
 */
using Xunit;

namespace IXVALIN.Tests
{
    public class OldYaesuTests
    {
        [Fact]
        public void FT900IsReadAndSetThroughTheHrdPort()
        {
            using (StandIn device = new StandIn("oldyaesu.py", "FT-900"))
            {
                // The radio is handed to a v4 ServedRadio so the first checks go through the HRD
                // text protocol, as a client program would.
                Radio radio = ServedRadio.Connect(device, Radio.Type.FT900, 4800);
                using (ServedRadio served = new ServedRadio(radio, HrdIpServer.EmulateVersion.v4))
                {
                    served.Start();
                    using (HrdClient client = served.Client())
                    {
                        // The first read allows 10 s so the driver's first poll can fill in the
                        // state before anything is compared.
                        Assert.True(HrdClient.WaitFor(() => client.Send("get frequency") == "7074000", 10000));
                        Assert.True(HrdClient.WaitFor(() => client.Send("get dropdown-text {Mode}") == "Mode: USB"));
                        Assert.True(HrdClient.WaitFor(() => radio.GetSmeter() == "S9,120,240"));
                        // BCD, lowest pair first, 10 Hz steps: the single hertz are not sent
                        client.Send("set frequency-hz 14074567");
                        // Worked example: 14074567 Hz is 1407456 ten-hertz steps, so the script
                        // decodes 14074560 and the last 7 Hz is lost.
                        Assert.True(device.Received("CMD frequency 14074560"));
                        client.Send("set dropdown Mode CW 3");
                        Assert.True(device.Received("CMD mode CW"));
                        // The value read back is the truncated 14074560, not the 14074567 the
                        // client asked for.
                        Assert.True(HrdClient.WaitFor(() => client.Send("get frequency") == "14074560"));
                    }
                    // The four buttons are set back to back without waiting, and each must still
                    // reach the script as its own command.
                    foreach (string button in new[] { "TX", "Lock", "Split", "ATU" })
                        Assert.True(radio.SetButton(button, "1"));
                    Assert.True(device.Received("CMD tx 1"));
                    Assert.True(device.Received("CMD lock 1"));
                    Assert.True(device.Received("CMD split 1"));
                    Assert.True(device.Received("CMD tuner 1"));
                    // the driver drops what is asked while it is still sending the last batch
                    Assert.True(HrdClient.WaitFor(() => !radio.RadioSetState.IsDirty));
                    Assert.True(radio.SetButton("TX", "0"));
                    Assert.True(device.Received("CMD tx 0"));
                    // A / B switches the active VFO, which the script logs as vfo B.
                    Assert.True(radio.SetButton("A / B", "1"));
                    Assert.True(device.Received("CMD vfo B"));
                    // the flags read back VFO B as active, and its frequency is shown
                    Assert.True(HrdClient.WaitFor(() => radio.GetStatus("VFO B") == "True" && radio.GetFrequency() == "14074000"));
                    Assert.True(radio.SetButton("A=B", "1"));
                    Assert.True(device.Received("CMD a=b"));
                    Assert.True(radio.SetButton("Tune", "1"));
                    Assert.True(device.Received("CMD tune"));
                    // device.Control changes the script's state from its side, here raising its
                    // SWR flag, and the driver has to pick this up on a later status read.
                    device.Control("swr 1");
                    Assert.True(HrdClient.WaitFor(() => radio.GetStatus("High SWR") == "True"));
                }
            }
        }

        [Fact]
        public void FT990ReadsItsLongerStatusAndSets250Hz()
        {
            using (StandIn device = new StandIn("oldyaesu.py", "FT-990"))
            {
                // The FT-990 is checked through Radio's own getters and setters, with no HRD
                // server in between.
                Radio radio = ServedRadio.Connect(device, Radio.Type.FT990, 4800);
                try
                {
                    Assert.True(HrdClient.WaitFor(() => radio.GetFrequency() == "7074000" && radio.GetDropdown("Mode") == "USB", 10000));
                    Assert.Equal("FT-990", radio.GetRadio());
                    Assert.True(radio.SetDropdown("Mode", "CW"));
                    Assert.True(device.Received("CMD mode CW"));
                    Assert.True(radio.SetButton("250 Hz", "1"));
                    Assert.True(device.Received("CMD bandwidth 3"));
                    Assert.True(HrdClient.WaitFor(() => radio.GetDropdown("Mode") == "CW"));
                    Assert.True(radio.SetButton("TX", "1"));
                    // TX reading 1 shows that the transmit state set here comes back through what
                    // the driver reads from this radio.
                    Assert.True(HrdClient.WaitFor(() => radio.GetButton("TX") == "1"));
                }
                finally { radio.Close(); }
                // Close ran in the finally above, so the port is released even when an assertion
                // throws, and the radio must then report itself unconnected.
                Assert.False(radio.IsConnected);
            }
        }

        [Fact]
        public void FRG8800IsDrivenWriteOnlyAndSwitchedOffOnClose()
        {
            using (StandIn device = new StandIn("oldyaesu.py", "FRG-8800"))
            {
                using (Radio radio = ServedRadio.Connect(device, Radio.Type.FRG8800, 4800))
                {
                    // On connect the driver is expected to switch CAT on, power the receiver up,
                    // and write a starting frequency and AM, all without any request from the
                    // test.
                    Assert.True(device.Received("CMD cat on"));
                    Assert.True(device.Received("CMD power on"));
                    Assert.True(device.Received("CMD frequency 10000000"));
                    Assert.True(device.Received("CMD mode AM"));
                    Assert.True(radio.SetFrequency("9580000"));
                    // Worked example: 9580000 Hz is 958000 ten-hertz steps, and its BCD pairs,
                    // lowest first, are 00 80 95 00, the four bytes that lead this line.
                    Assert.True(device.Received("RX 00 80 95 00 01"));
                    // Narrow in AM goes out as the mode AM-N, so filter and mode share one
                    // command.
                    Assert.True(radio.SetDropdown("Filter", "Narrow"));
                    Assert.True(device.Received("CMD mode AM-N"));
                    Assert.True(radio.SetDropdown("Mode", "USB"));
                    Assert.True(device.Received("CMD mode USB"));
                    // As the receiver is driven write-only, these getters give the values the
                    // driver last wrote.
                    Assert.True(HrdClient.WaitFor(() => radio.GetDropdown("Filter") == "Narrow" && radio.GetFrequency() == "9580000"));
                    // a Wide filter in AM comes back after LSB and then USB
                    Assert.True(radio.SetDropdown("Mode", "AM"));
                    // Only the last line is looked at, because AM-N already appears earlier in the
                    // log.
                    Assert.True(HrdClient.WaitFor(() => device.Lines[device.Lines.Count - 1] == "CMD mode AM-N"));
                    Assert.True(radio.SetDropdown("Filter", "Wide"));
                    Assert.True(HrdClient.WaitFor(() => device.Lines[device.Lines.Count - 1] == "CMD mode AM"));
                    Assert.True(radio.SetDropdown("Mode", "LSB"));
                    Assert.True(HrdClient.WaitFor(() => device.Lines[device.Lines.Count - 1] == "CMD mode LSB"));
                    Assert.True(radio.SetDropdown("Mode", "USB"));
                    Assert.True(HrdClient.WaitFor(() => device.Lines[device.Lines.Count - 1] == "CMD mode USB"));
                    Assert.True(radio.SetDropdown("Mode", "AM"));
                    // StartsWith lets the wait end on either AM line, so that a wrong AM-N fails
                    // the Equal below with the actual line rather than a timeout.
                    Assert.True(HrdClient.WaitFor(() => device.Lines[device.Lines.Count - 1].StartsWith("CMD mode AM")));
                    Assert.Equal("CMD mode AM", device.Lines[device.Lines.Count - 1]);
                    Assert.True(HrdClient.WaitFor(() => radio.GetDropdown("Filter") == "Wide"));
                    Assert.True(radio.SetButton("Power", "0"));
                    Assert.True(device.Received("CMD power off"));
                }
                // Disposing the Radio switches CAT off, even after the receiver's power was
                // switched off above.
                Assert.True(device.Received("CMD cat off"));
            }
        }

        [Fact]
        public void FRG8800KeepsRunningWhenItsPortFails()
        {
            using (StandIn device = new StandIn("oldyaesu.py", "FRG-8800"))
            using (Radio radio = ServedRadio.Connect(device, Radio.Type.FRG8800, 4800))
            {
                // The test waits for the last start-up command so the driver has finished
                // connecting before the port is taken away.
                Assert.True(device.Received("CMD mode AM"));
                // the adapter is pulled: every write to the port fails from now on
                device.Dispose();
                // Sets still return true and read back as asked, so a failing port must neither
                // throw out of the driver nor stop it.
                Assert.True(radio.SetButton("Power", "0"));
                Assert.True(HrdClient.WaitFor(() => radio.GetButton("Power") == "0"));
                Assert.True(radio.SetDropdown("Mode", "USB"));
                Assert.True(HrdClient.WaitFor(() => radio.GetDropdown("Mode") == "USB"));
            }
        }
    }
}
