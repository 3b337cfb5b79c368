using System.Linq;
using Xunit;

namespace IXVALIN.Tests
{
    /// <summary>
    /// The ICOM driver through Radio (and the HRD server) against the CI-V stand-in stubs/icom.py.
    /// </summary>
    public class ICOMTests
    {
        private static Radio NewRadio(StandIn device, int civ)
        {
            return new Radio(RadioConfig.NewIcomRadio((int)Radio.Type.ICOM, device.Port, 19200, false, false, civ));
        }

        private static Radio Connect(StandIn device, int civ)
        {
            // No readiness condition is passed, unlike the FLEX helper, so tests wait for any
            // value they need beyond the first frequency.
            return ServedRadio.Connect(NewRadio(device, civ));
        }

        /// <summary>
        /// True once the stand-in reported the line after its first `from` lines.
        /// </summary>
        private static bool ReceivedSince(StandIn device, int from, string line)
        {
            // Skipping the first from lines stops an identical frame sent earlier from passing the
            // check.
            return HrdClient.WaitFor(() => device.Lines.Skip(from).Contains(line), 10000);
        }

        private static string State(StandIn device)
        {
            // Only a STATE line printed after this point counts; if none arrives within 5 s, the
            // empty string makes the caller's Contains fail.
            int from = device.Lines.Count;
            device.Control("show");
            HrdClient.WaitFor(() => device.Lines.Skip(from).Any(l => l.StartsWith("STATE ")));
            return device.Lines.Skip(from).FirstOrDefault(l => l.StartsWith("STATE ")) ?? "";
        }

        private static void Send(StandIn device, string line, System.Func<bool> set)
        {
            // The count is taken before the setter runs so its frame cannot be logged before the
            // search starts; the setter must also return true.
            int from = device.Lines.Count;
            Assert.True(set());
            Assert.True(ReceivedSince(device, from, line), "expected " + line);
        }

        [Fact]
        public void IcomIsServedOnTheHrdPortWithTheModelFromItsId()
        {
            using (StandIn device = new StandIn("icom.py", "IC-7300"))
            {
                Radio radio = NewRadio(device, 0x94);
                using (ServedRadio served = new ServedRadio(radio, HrdIpServer.EmulateVersion.v5))
                {
                    served.Start();
                    Assert.True(radio.Connect());
                    using (HrdClient client = served.Client())
                    {
                        Assert.True(HrdClient.WaitFor(() => radio.IsConnected && client.Send("get radio") == "Ic-7300", 10000));
                        Assert.True(device.Received("RX FE FE 94 E0 19 00 FD"));
                        Assert.Equal("14025000", client.Send("get frequency"));
                        Assert.True(HrdClient.WaitFor(() => client.Send("get dropdown-text {Mode}") == "Mode: CW"));
                        Assert.Equal("OK", client.Send("set frequency-hz 7100000"));
                        // After the 00 command byte, 7100000 Hz is five BCD bytes with the lowest
                        // pair first: 0007100000 splits into 00 00 10 07 00.
                        Assert.True(device.Received("RX FE FE 94 E0 00 00 00 10 07 00 FD"));
                        Assert.Equal("OK", client.Send("set dropdown Mode USB 1"));
                        Assert.True(device.Received("RX FE FE 94 E0 06 01 02 FD"));
                        client.Send("set button-select NB 1");
                        Assert.True(device.Received("RX FE FE 94 E0 16 22 01 FD"));
                        Assert.Contains("freqA=7100000 freqB=7074000 modeA=01/2", State(device));
                        Assert.True(HrdClient.WaitFor(() => client.Send("get button-select NB") == "1"));
                    }
                }
            }
        }

        [Fact]
        public void FrequencyAandBAreReadAndSetWithFiveBcdBytes()
        {
            using (StandIn device = new StandIn("icom.py", "IC-7300"))
            {
                using (Radio radio = Connect(device, 0x94))
                {
                    Assert.Equal("14025000", radio.GetFrequency());
                    Assert.True(HrdClient.WaitFor(() => radio.GetFrequencyB() == "7074000"));
                    Send(device, "RX FE FE 94 E0 00 00 00 10 07 00 FD", () => radio.SetFrequency("7100000"));
                    int from = device.Lines.Count;
                    Assert.True(radio.SetFrequencyB("7150000"));
                    Assert.True(ReceivedSince(device, from, "RX FE FE 94 E0 07 01 FD"));
                    Assert.True(ReceivedSince(device, from, "RX FE FE 94 E0 00 00 00 15 07 00 FD"));
                    Assert.Contains("vfo=B freqA=7100000 freqB=7150000", State(device));
                    // Setting A afterwards reselects VFO A with 07 00 first; 7101000 then goes out
                    // as 00 10 10 07 00.
                    Send(device, "RX FE FE 94 E0 07 00 FD", () => radio.SetFrequency("7101000"));
                    Assert.True(ReceivedSince(device, from, "RX FE FE 94 E0 00 00 10 10 07 00 FD"));
                    // Both values come back through the driver's polls after the VFO changes.
                    Assert.True(HrdClient.WaitFor(() => radio.GetFrequency() == "7101000" && radio.GetFrequencyB() == "7150000"));
                }
            }
        }

        [Fact]
        public void ModeAndFilterAreReadAndSet()
        {
            using (StandIn device = new StandIn("icom.py", "IC-7100"))
            {
                using (Radio radio = Connect(device, 0x88))
                {
                    Assert.True(HrdClient.WaitFor(() => radio.GetDropdown("Mode") == "CW" && radio.GetDropdown("Filter") == "Medium"));
                    // Each 06 frame carries the mode and then the filter, and changing one resends
                    // the current value of the other: USB goes as 01 with Medium still 02, then
                    // Narrow goes as 03 with USB still 01.
                    Send(device, "RX FE FE 88 E0 06 01 02 FD", () => radio.SetDropdown("Mode", "USB"));
                    Send(device, "RX FE FE 88 E0 06 01 03 FD", () => radio.SetDropdown("Filter", "Narrow"));
                    Assert.Contains("modeA=01/3", State(device));
                    // DV is 17 both ways (BCD, as every CI-V number)
                    device.Control("mode 17 1");
                    Assert.True(HrdClient.WaitFor(() => radio.GetDropdown("Mode") == "DV" && radio.GetDropdown("Filter") == "Wide"));
                    Send(device, "RX FE FE 88 E0 06 00 01 FD", () => radio.SetDropdown("Mode", "LSB"));
                    // DV goes out as 17, and the filter byte stays at the 01 read as Wide.
                    Send(device, "RX FE FE 88 E0 06 17 01 FD", () => radio.SetDropdown("Mode", "DV"));
                    Assert.Contains("modeA=17/1", State(device));
                }
            }
        }

        [Fact]
        public void ButtonsDropdownsAndLevelsAreSetAndRead()
        {
            using (StandIn device = new StandIn("icom.py", "IC-7300"))
            {
                using (Radio radio = Connect(device, 0x94))
                {
                    // AF gain 0128 of 0255 reads as 50 %
                    Assert.True(HrdClient.WaitFor(() => radio.GetSlider("AF Gain") == "50" && radio.GetDropdown("AGC") == "Slow", 10000));
                    Send(device, "RX FE FE 94 E0 16 22 01 FD", () => radio.SetButton("NB", "1"));
                    // TX is sent as 1C 00, followed by 01 for on or 00 for off.
                    Send(device, "RX FE FE 94 E0 1C 00 01 FD", () => radio.SetButton("TX", "1"));
                    Assert.Contains("tx=1", State(device));
                    Send(device, "RX FE FE 94 E0 1C 00 00 FD", () => radio.SetButton("TX", "0"));
                    Send(device, "RX FE FE 94 E0 16 12 01 FD", () => radio.SetDropdown("AGC", "Fast"));
                    // 20 dB goes out as the BCD byte 20.
                    Send(device, "RX FE FE 94 E0 11 20 FD", () => radio.SetDropdown("ATT", "20 dB"));
                    Send(device, "RX FE FE 94 E0 16 02 01 FD", () => radio.SetDropdown("Pre Amp", "#1"));
                    // 50 % is 50 * 2.55 = 127.4999..., sent as 0127
                    Send(device, "RX FE FE 94 E0 14 0A 01 27 FD", () => radio.SetSlider("RF Power", "50"));
                    // One STATE line confirms every setting above, with TX back at 0 and the power
                    // level at 127.
                    Assert.Contains("tx=0 split=0 nb=1 att=20 agc=1 preamp=1 level0A=127", State(device));
                    Assert.True(HrdClient.WaitFor(() => radio.GetButton("NB") == "1" && radio.GetButton("TX") == "0" && radio.GetSlider("RF Power") == "50"));
                }
            }
        }

        [Fact]
        public void SmeterOnReceiveAndTheChosenTxMeterOnTransmit()
        {
            using (StandIn device = new StandIn("icom.py", "IC-7300"))
            {
                using (Radio radio = Connect(device, 0x94))
                {
                    device.Control("smeter 167");
                    Assert.True(HrdClient.WaitFor(() => radio.GetSmeter() == "S9 + 20,167,255", 10000));
                    // All four transmit meters get values before keying, so whichever Tx Mtr is
                    // chosen has something to show.
                    foreach (string meter in new[] { "po 100", "swr 64", "alc 67", "comp 45" })
                        device.Control(meter);
                    Send(device, "RX FE FE 94 E0 1C 00 01 FD", () => radio.SetButton("TX", "1"));
                    // Before Tx Mtr is changed, the transmit reading is the ALC one.
                    Assert.True(HrdClient.WaitFor(() => radio.GetSmeter() == "ALC 50%,67,255", 10000));
                    // The result of SetDropdown is not checked here; the test waits for the meter
                    // text to switch instead.
                    radio.SetDropdown("Tx Mtr", "Power");
                    Assert.True(HrdClient.WaitFor(() => radio.GetSmeter() == "50 WATTS,100,255", 10000));
                    radio.SetDropdown("Tx Mtr", "SWR");
                    Assert.True(HrdClient.WaitFor(() => radio.GetSmeter() == "SWR 1.5 to 1,64,255", 10000));
                    radio.SetDropdown("Tx Mtr", "Comp");
                    Assert.True(HrdClient.WaitFor(() => radio.GetSmeter() == "Comp 4 dB,45,255", 10000));
                    Send(device, "RX FE FE 94 E0 1C 00 00 FD", () => radio.SetButton("TX", "0"));
                    // Unkeying returns to the receive reading at raw 167.
                    Assert.True(HrdClient.WaitFor(() => radio.GetSmeter() == "S9 + 20,167,255", 10000));
                }
            }
        }

        [Fact]
        public void HighSwrForThreeSecondsCutsTx()
        {
            using (StandIn device = new StandIn("icom.py", "IC-7300"))
            {
                using (Radio radio = Connect(device, 0x94))
                {
                    // in CW the driver leaves keying alone; in USB it sends TX off itself
                    Assert.True(HrdClient.WaitFor(() => radio.GetDropdown("Filter") == "Medium", 10000));
                    Send(device, "RX FE FE 94 E0 06 01 02 FD", () => radio.SetDropdown("Mode", "USB"));
                    // SWR 200 is set before keying so the reading is high from the first transmit
                    // poll.
                    device.Control("swr 200");
                    Send(device, "RX FE FE 94 E0 1C 00 01 FD", () => radio.SetButton("TX", "1"));
                    // Counting from after the TX-on frame means the TX-off frame found has to be
                    // one the driver sent on its own.
                    int from = device.Lines.Count;
                    Assert.True(ReceivedSince(device, from, "RX FE FE 94 E0 1C 00 00 FD"), "TX off");
                    // On failure the message shows the Faults text actually read.
                    Assert.True(HrdClient.WaitFor(() => radio.GetMessage("Faults") == "Tx Abort: High SWR"), "fault " + radio.GetMessage("Faults"));
                    Assert.Contains("tx=0", State(device));
                }
            }
        }

        [Fact]
        public void BcdFrequencyRoundTripOverAllTenDigits()
        {
            using (StandIn device = new StandIn("icom.py", "IC-9700"))
            {
                using (Radio radio = Connect(device, 0xA2))
                {
                    Assert.Equal("144025000", radio.GetFrequency());
                    // All ten digits are used: 1296123456 splits into the pairs 12 96 12 34 56 and
                    // is sent lowest pair first as 56 34 12 96 12.
                    Send(device, "RX FE FE A2 E0 00 56 34 12 96 12 FD", () => radio.SetFrequency("1296123456"));
                    Assert.Contains("freqA=1296123456", State(device));
                    device.Control("freq 432987654");
                    Assert.True(HrdClient.WaitFor(() => radio.GetFrequency() == "432987654", 10000));
                }
            }
        }

        [Fact]
        public void ModelComesFromTheIdAndFromTheAddressWhenThereIsNone()
        {
            using (StandIn device = new StandIn("icom.py", "IC-7610 --address 6E"))
            {
                using (Radio radio = Connect(device, 0x6E))
                {
                    Assert.Equal("Ic-7610", radio.GetRadio());
                    Assert.Contains("M/S", radio.GetButtons());
                    // The IC-7610's attenuator list runs from Off to 45 dB in 3 dB steps, sixteen
                    // entries in all.
                    Assert.Equal("Off,3 dB,6 dB,9 dB,12 dB,15 dB,18 dB,21 dB,24 dB,27 dB,30 dB,33 dB,36 dB,39 dB,42 dB,45 dB", radio.GetList("ATT"));
                }
            }
            using (StandIn device = new StandIn("icom.py", "IC-775 --no-id"))
            {
                using (Radio radio = Connect(device, 0x46))
                {
                    Assert.Equal("Ic-775", radio.GetRadio());
                    Assert.Contains("A/B", radio.GetButtons());
                    // the default attenuator list's entry sends its code
                    Send(device, "RX FE FE 46 E0 11 20 FD", () => radio.SetDropdown("ATT", radio.GetList("ATT").Split(',')[1]));
                }
            }
        }

        [Fact]
        public void EveryListEntryOfApfRoofFilterAndAttSendsItsCode()
        {
            using (StandIn device = new StandIn("icom.py", "IC-7850"))
            {
                using (Radio radio = Connect(device, 0x8E))
                {
                    // the 16 55 reply sets the roof filter dropdown
                    Assert.True(HrdClient.WaitFor(() => radio.GetDropdown("Roof Fltr") == "6 kHz", 10000));
                    string[] apf = radio.GetList("APF").Split(',');
                    for (int i = 0; i < apf.Length; i++)
                        Send(device, "RX FE FE 8E E0 16 32 0" + i + " FD", () => radio.SetDropdown("APF", apf[i]));
                    string[] roof = radio.GetList("Roof Fltr").Split(',');
                    for (int i = 0; i < roof.Length; i++)
                        Send(device, "RX FE FE 8E E0 16 55 0" + i + " FD", () => radio.SetDropdown("Roof Fltr", roof[i]));
                    foreach (string att in radio.GetList("ATT").Split(','))
                        Send(device, "RX FE FE 8E E0 11 " + (att == "Off" ? "00" : att.Replace(" dB", "").PadLeft(2, '0')) + " FD", () => radio.SetDropdown("ATT", att));
                    Assert.Equal(4, apf.Length);
                    Assert.Equal(4, roof.Length);
                }
            }
        }

        [Fact]
        public void DisposingTheDriverClosesItsPort()
        {
            using (StandIn device = new StandIn("icom.py", "IC-7300"))
            {
                // The driver is built directly on its own port with two RadioData objects: state
                // for what it reports, set for what it is asked to do.
                ComPort port = new ComPort();
                RadioData state = new RadioData(), set = new RadioData();
                ICOM icom = new ICOM(port, RadioConfig.NewIcomRadio((int)Radio.Type.ICOM, device.Port, 19200, false, false, 0x94), state, set);
                // Connecting is requested by setting the flag on set rather than by calling a
                // method; the driver reports success in state.isConnected.
                set.connect = true;
                Assert.True(HrdClient.WaitFor(() => state.isConnected, 10000));
                icom.Dispose();
                // Dispose must both close the port and clear the connected flag.
                Assert.False(port.IsOpen);
                Assert.False(state.isConnected);
            }
        }
    }
}
