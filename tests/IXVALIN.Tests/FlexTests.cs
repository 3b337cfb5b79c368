using System;
using System.IO;
using Xunit;

namespace IXVALIN.Tests
{
    /// <summary>
    /// The FLEX driver (ZZ CAT on a serial port) through Radio against stubs/flex.py.
    /// </summary>
    public class FlexTests
    {
        private static Radio Connect(StandIn device)
        {
            return ServedRadio.Connect(ServedRadio.OnStandIn(device, Radio.Type.FLEX), radio => radio.GetFrequency() != "");
        }

        [Fact]
        public void FlexIsServedOnTheHrdPortAgainstItsStandIn()
        {
            using (StandIn device = new StandIn("flex.py"))
            {
                // This radio is not connected by the helper: the server wraps it and is started
                // first, and the first reads through the client are waited for because the driver
                // fills its values after Connect returns.
                Radio radio = ServedRadio.OnStandIn(device, Radio.Type.FLEX);
                using (ServedRadio served = new ServedRadio(radio, HrdIpServer.EmulateVersion.v5))
                {
                    served.Start();
                    Assert.True(radio.Connect());
                    using (HrdClient client = served.Client())
                    {
                        Assert.True(HrdClient.WaitFor(() => client.Send("get frequency") == "7074000", 10000));
                        Assert.True(HrdClient.WaitFor(() => client.Send("get dropdown-text {Mode}") == "Mode: USB", 10000));
                        // 14074000 Hz goes out as ZZFA with eleven zero-padded digits,
                        // 00014074000, then the semicolon.
                        Assert.Equal("OK", client.Send("set frequency-hz 14074000"));
                        Assert.True(device.Received("RX ZZFA00014074000;"));
                        Assert.Equal("OK", client.Send("set dropdown Mode LSB 0"));
                        Assert.True(device.Received("RX ZZMD00;"));
                        Assert.Equal("OK", client.Send("set button-select NB 1"));
                        Assert.True(device.Received("RX ZZNA1;"));
                        // The frequency comes back through a poll and so is waited for, while the
                        // mode and NB are read straight after their sets.
                        Assert.True(HrdClient.WaitFor(() => client.Send("get frequency") == "14074000"));
                        Assert.Equal("Mode: LSB", client.Send("get dropdown-text {Mode}"));
                        Assert.Equal("1", client.Send("get button-select NB"));
                    }
                }
            }
        }

        [Fact]
        public void ConnectReadsTheFrequencyAndTheModel()
        {
            using (StandIn device = new StandIn("flex.py", "2"))
            {
                using (Radio radio = Connect(device))
                {
                    Assert.Equal("7074000", radio.GetFrequency());
                    // the driver reports connected before it has filled the model's lists
                    Assert.True(HrdClient.WaitFor(() => radio.GetList("Pre Amp") == "Attn,Off,Pre 1,Pre 2"));
                    Assert.Equal("Flex 3000", radio.GetRadio());
                    // ZZAI1 must be among the commands the driver sends while connecting.
                    Assert.True(device.Received("RX ZZAI1;"));
                }
            }
        }

        [Fact]
        public void ConnectFailsWhenNoFrequencyComesBack()
        {
            // A scripted device stands in for a radio that never answers the frequency query; its
            // path is relative to the working directory.
            using (StandIn device = new StandIn(Path.Combine("..", "tests", "IXVALIN.Tests", "scripted_device.py")))
            {
                using (Radio radio = ServedRadio.OnStandIn(device, Radio.Type.FLEX))
                {
                    // Connect returning true only means the attempt started; the failure shows up
                    // as IsConnected staying false.
                    Assert.True(radio.Connect());
                    // This script logs what it receives as hex bytes, so the query appears byte by
                    // byte.
                    Assert.True(device.Received("RX 5A 5A 46 41 3B"));   // ZZFA;
                    // WaitFor gives false because the condition never holds within the 2.5 s
                    // allowed.
                    Assert.False(HrdClient.WaitFor(() => radio.IsConnected, 2500));
                }
            }
        }

        [Fact]
        public void FrequenciesAAndBAreSetAndFollowTheRadio()
        {
            using (StandIn device = new StandIn("flex.py"))
            {
                using (Radio radio = Connect(device))
                {
                    Assert.True(HrdClient.WaitFor(() => radio.GetFrequencyB() == "14074000"));
                    Assert.True(radio.SetFrequency("7010000"));
                    // 7010000 is padded to eleven digits as 00007010000, the same way VFO B's
                    // 10120000 becomes 00010120000 below.
                    Assert.True(device.Received("RX ZZFA00007010000;"));
                    Assert.True(radio.SetFrequencyB("10120000"));
                    Assert.True(device.Received("RX ZZFB00010120000;"));
                    Assert.True(HrdClient.WaitFor(() => radio.GetFrequencyB() == "10120000"));
                    // the dial turned at the radio
                    device.Control("freq 3573000");
                    Assert.True(HrdClient.WaitFor(() => radio.GetFrequency() == "3573000", 10000));
                }
            }
        }

        [Fact]
        public void ModeIsSetAndReadBack()
        {
            using (StandIn device = new StandIn("flex.py"))
            {
                using (Radio radio = Connect(device))
                {
                    Assert.True(HrdClient.WaitFor(() => radio.GetDropdown("Mode") == "USB", 10000));
                    // AM goes out as ZZMD06; it reads back as AM only after the next poll, hence
                    // the wait.
                    Assert.True(radio.SetDropdown("Mode", "AM"));
                    Assert.True(device.Received("RX ZZMD06;"));
                    Assert.True(HrdClient.WaitFor(() => radio.GetDropdown("Mode") == "AM"));
                }
            }
        }

        [Fact]
        public void ButtonsDropdownsAndSlidersReachTheRadio()
        {
            using (StandIn device = new StandIn("flex.py"))
            {
                using (Radio radio = Connect(device))
                {
                    // Waiting for NR to read 0 makes sure the first poll has filled the buttons
                    // before any is changed.
                    Assert.True(HrdClient.WaitFor(() => radio.GetButton("NR") == "0", 10000));
                    Assert.True(radio.SetButton("NR", "1"));
                    Assert.True(device.Received("RX ZZNR1;"));
                    Assert.True(radio.SetDropdown("AGC", "Fast"));
                    Assert.True(device.Received("RX ZZGT4;"));
                    Assert.True(radio.SetSlider("AF Gain", "75"));
                    // AF Gain 75 is padded to three digits as ZZAG075 and reads back later in the
                    // same padded form.
                    Assert.True(device.Received("RX ZZAG075;"));
                    // AGC-T is offset by 20 and signed
                    Assert.True(radio.SetSlider("AGC-T", "5"));
                    // For a slider value of 5: 5 - 20 = -15, which is written with its sign and
                    // three digits as -015.
                    Assert.True(device.Received("RX ZZAR-015;"));
                    // A<>B swaps the VFOs at the radio; the polls bring both back
                    Assert.True(radio.SetButton("A<>B", "1"));
                    Assert.True(HrdClient.WaitFor(() => radio.GetFrequency() == "14074000" && radio.GetFrequencyB() == "7074000", 10000));
                    // The A<>B button reads 0 again once the swap is done.
                    Assert.True(HrdClient.WaitFor(() => radio.GetButton("A<>B") == "0"));
                    Assert.Equal("1", radio.GetButton("NR"));
                    Assert.Equal("Fast", radio.GetDropdown("AGC"));
                    Assert.True(HrdClient.WaitFor(() => radio.GetSlider("AF Gain") == "075"));
                }
            }
        }

        [Fact]
        public void MetersFollowReceiveAndTransmit()
        {
            using (StandIn device = new StandIn("flex.py"))
            {
                using (Radio radio = Connect(device))
                {
                    // A meter reading is text, raw value and scale maximum: raw 120 reads -80 dBm
                    // and raw 140 reads -70 dBm, both on a scale of 260.
                    Assert.True(HrdClient.WaitFor(() => radio.GetSmeter() == "-80 dBm,120,260", 10000));
                    device.Control("smeter 140");
                    Assert.True(HrdClient.WaitFor(() => radio.GetSmeter() == "-70 dBm,140,260", 10000));
                    // transmitting, the meter is ALC (ZZRM4) or power (ZZRM5) as Tx Meter says
                    Assert.True(radio.SetSlider("Drive", "40"));
                    Assert.True(radio.SetButton("TX", "1"));
                    Assert.True(device.Received("RX ZZTX1;"));
                    // Before Tx Meter is changed, the transmit reading is -18 with raw 12 of 33.
                    Assert.True(HrdClient.WaitFor(() => radio.GetSmeter() == "-18,12,33", 10000));
                    Assert.True(radio.SetDropdown("Tx Meter", "Power"));
                    Assert.True(device.Received("RX ZZRM5;"));
                    Assert.True(HrdClient.WaitFor(() => radio.GetSmeter() == "40W,40,100", 10000));
                    Assert.True(radio.SetButton("TX", "0"));
                    // Unkeying brings back the receive reading at the raw 140 set above.
                    Assert.True(HrdClient.WaitFor(() => radio.GetSmeter() == "-70 dBm,140,260", 10000));
                    // a radio switched off shows so instead of a frequency and a meter
                    device.Control("power 0");
                    Assert.True(HrdClient.WaitFor(() => radio.GetFrequency() == "SDROFF" && radio.GetSmeter() == "Radio Off,0,255", 10000));
                }
            }
        }

        [Fact]
        public void CwTextIsKeyedInCwMode()
        {
            using (StandIn device = new StandIn("flex.py"))
            {
                using (Radio radio = Connect(device))
                {
                    // Mode must first read USB so that the later CWL shows a change made by
                    // SetMessage.
                    Assert.True(HrdClient.WaitFor(() => radio.GetDropdown("Mode") == "USB", 10000));
                    // Sending CW text switches the mode with ZZMD03 before the text is keyed.
                    Assert.True(radio.SetMessage("CW", "CQ DE"));
                    Assert.True(device.Received("RX ZZMD03;"));
                    // CQ DE is 5 characters, padded with 19 spaces to a fixed 24 before the
                    // semicolon.
                    Assert.True(device.Received("RX ZZKY CQ DE" + new string(' ', 19) + ";"));
                    Assert.True(device.Received("CW Q"));
                    // Mode 03 already reads back as CWL here, without a wait.
                    Assert.Equal("CWL", radio.GetDropdown("Mode"));
                }
            }
        }

        [Fact]
        public void FrequencyAndButtonSentTogetherBothArrive()
        {
            using (StandIn device = new StandIn("flex.py"))
            {
                using (Radio radio = Connect(device))
                {
                    // Waiting for NB2 to read 0 first makes sure the driver is polling before the
                    // two sets are made.
                    Assert.True(HrdClient.WaitFor(() => radio.GetButton("NB2") == "0", 10000));
                    // both are flagged before the driver reads the requests
                    radio.RadioSetState.Lock();
                    try
                    {
                        // The finally below releases RadioSetState's lock even if one of these
                        // assertions throws.
                        Assert.True(radio.SetFrequency("21074000"));
                        Assert.True(radio.SetButton("NB2", "1"));
                    }
                    finally { radio.RadioSetState.Unlock(); }
                    // Both lines must arrive, so flagging the button alongside the frequency must
                    // not drop either request.
                    Assert.True(device.Received("RX ZZFA00021074000;"));
                    Assert.True(device.Received("RX ZZNB1;"));
                }
            }
        }
    }
}
