using System;
using System.Threading;
using Xunit;

namespace IXVALIN.Tests
{
    public class AorTests
    {
        [Fact]
        public void AR8000ConnectsFromItsStatusLineAndIsSetThroughTheHrdPort()
        {
            using (StandIn device = new StandIn("aor.py", "AR8000"))
            {
                // The radio is not disposed here: the check after the served block expects
                // disposing ServedRadio to end the radio's remote session.
                Radio radio = ServedRadio.Connect(device, Radio.Type.AOR8000);
                using (ServedRadio served = new ServedRadio(radio, HrdIpServer.EmulateVersion.v5))
                {
                    // Connecting has already queried the frequency and the attenuator, before the
                    // HRD server is started.
                    Assert.True(device.Received("RX RF"));
                    Assert.True(device.Received("RX AT0"));
                    served.Start();
                    using (HrdClient client = served.Client())
                    {
                        // the frequency comes from the RX status line
                        Assert.True(HrdClient.WaitFor(() => client.Send("get frequency") == "145500000", 10000));
                        // 433925000 has nine digits, and the AR8000 text pads it to ten, giving
                        // RF0433925000.
                        client.Send("set frequency-hz 433925000");
                        Assert.True(device.Received("RX RF0433925000"));
                        client.Send("set dropdown Mode AM 0");
                        Assert.True(device.Received("CMD mode AM"));
                        Assert.True(HrdClient.WaitFor(() => client.Send("get frequency") == "433925000"
                            && client.Send("get dropdown-text {Mode}") == "Mode: AM"));
                    }
                }
                Assert.True(device.Received("CMD exit remote"));
            }
        }

        [Fact]
        public void AR8000AttenuatorSquelchGainAndScan()
        {
            using (StandIn device = new StandIn("aor.py", "AR8000"))
            {
                using (Radio radio = ServedRadio.Connect(device, Radio.Type.AOR8000))
                {
                    device.Control("signal 11");
                    Assert.True(HrdClient.WaitFor(() => radio.GetSmeter() == "S9,11,20", 10000));
                    Assert.True(radio.SetButton("ATT", "1"));
                    Assert.True(device.Received("CMD att 1"));
                    Assert.True(radio.SetButton("SQL", "1"));
                    Assert.True(device.Received("CMD squelch-mode 2"));
                    // a change made while an earlier one is being sent still arrives
                    Assert.True(radio.SetDropdown("Auto Tune", "TX Only"));
                    Assert.True(device.Received("RX EX02600000;"));
                    Assert.True(radio.SetFrequency("433925000"));
                    Assert.True(device.Received("RX RF0433925000"));
                    Assert.True(radio.SetSlider("Squelch", "45"));
                    // Squelch 45 goes out as raw SQ text padded to four digits, while both gains
                    // arrive as decoded commands.
                    Assert.True(device.Received("RX SQ0045;"));
                    Assert.True(radio.SetSlider("AF Gain", "7"));
                    Assert.True(device.Received("CMD af-gain 7"));
                    Assert.True(radio.SetSlider("RF Gain", "45"));
                    Assert.True(device.Received("CMD rf-gain 45"));
                    // the levels are polled back from the device
                    Assert.True(HrdClient.WaitFor(() => radio.GetSlider("Squelch") == "45" && radio.GetSlider("RF Gain") == "45", 10000));
                    // a memory scan reports the channel the receiver stops on
                    Assert.True(radio.SetButton("Scan", "1"));
                    Assert.True(device.Received("CMD scan memory"));
                    Assert.True(HrdClient.WaitFor(() => radio.GetFrequency() == "433500000", 10000));
                    Assert.Equal("True", radio.GetStatus("Mem Scan"));
                    // Stopping the scan puts the receiver back in VFO mode and then sends the
                    // frequency 468800000.
                    Assert.True(radio.SetButton("Scan", "0"));
                    Assert.True(device.Received("CMD vfo"));
                    Assert.True(device.Received("CMD frequency 468800000"));
                    // a search range whose step is no whole number is not sent, and the next one is
                    Assert.True(radio.SetMessage("Freq Scan", "144 146 12,5 1"));
                    // Waiting until the set state is no longer dirty means the rejected range has
                    // been taken before the next one is set, so the expected search line can only
                    // come from the 25 request.
                    Assert.True(HrdClient.WaitFor(() => !radio.RadioSetState.IsDirty));
                    Assert.True(radio.SetMessage("Freq Scan", "144 146 25 1"));
                    // Start and end are in MHz and the step in kHz, all sent in Hz: 144 gives
                    // 144000000, and 25 gives 25000.
                    Assert.True(device.Received("CMD search range 144000000-146000000 step 25000"));
                }
            }
        }

        [Fact]
        public void AR8600IsSetWithoutPolling()
        {
            using (StandIn device = new StandIn("aor.py", "AR8600"))
            {
                // As with the AR8000, the radio is left to the served block, and the last check
                // expects that block's disposal to switch external control off.
                Radio radio = ServedRadio.Connect(device, Radio.Type.AOR8600);
                using (ServedRadio served = new ServedRadio(radio, HrdIpServer.EmulateVersion.v4))
                {
                    // its start-up state, each command on its own line after the frequency read:
                    // attenuator, scan and squelch off, as reported
                    Assert.True(device.Received("CMD att 0"));
                    Assert.True(device.Received("CMD vfo"));
                    Assert.True(device.Received("CMD squelch-mode 1"));
                    Assert.True(device.Received("CMD frequency 468800000"));
                    Assert.True(device.Received("CMD mode NFM"));
                    Assert.Equal("0", radio.GetButton("ATT"));
                    Assert.Equal("True", radio.GetStatus("MSCAN Off"));
                    served.Start();
                    using (HrdClient client = served.Client())
                    {
                        Assert.True(HrdClient.WaitFor(() => client.Send("get frequency") == "468800000", 10000));
                        client.Send("set frequency-hz 118700000");
                        Assert.True(device.Received("CMD frequency 118700000"));
                        client.Send("set dropdown Mode AM 0");
                        Assert.True(device.Received("CMD mode AM"));
                        Assert.True(HrdClient.WaitFor(() => client.Send("get frequency") == "118700000"
                            && client.Send("get dropdown-text {Mode}") == "Mode: AM"));
                        // the narrow filter in AM is sent as narrow AM
                        client.Send("set dropdown Filter Narrow 0");
                        Assert.True(device.Received("CMD mode NAM"));
                        Assert.True(HrdClient.WaitFor(() => client.Send("get dropdown-text {Filter}") == "Filter: Narrow"));
                        // every mode the list offers reaches the radio
                        foreach (string mode in client.Send("get dropdown-list {Mode}").Split(','))
                        {
                            client.Send("set dropdown Mode " + mode + " 0");
                            Assert.True(device.Received("CMD mode " + mode), mode);
                        }
                    }
                    Assert.DoesNotContain(device.Lines, l => l == "RX RX");
                }
                Assert.True(device.Received("CMD external control off"));
            }
        }

        [Theory]
        [InlineData(Radio.Type.AOR8000)]
        [InlineData(Radio.Type.AOR8600)]
        public void ConnectsAgainAfterAClose(Radio.Type type)
        {
            // The same script plays either model, chosen by its argument.
            using (StandIn device = new StandIn("aor.py", type == Radio.Type.AOR8000 ? "AR8000" : "AR8600"))
            {
                RadioConfig config = PttTests.Config(type, device.Port);
                RadioData state = new RadioData(), setState = new RadioData();
                // The first branch is cast to IDisposable so both branches of the conditional
                // share a type, and each driver takes the port, the config and the two RadioData
                // objects.
                using (IDisposable driver = type == Radio.Type.AOR8000 ? (IDisposable)new AOR8000(new ComPort(), config, state, setState)
                    : new AOR8600(new ComPort(), config, state, setState))
                {
                    // setState carries the requests to the driver (connect, close) and state
                    // carries what the driver reports. The test connects, closes and connects
                    // again, each time waiting up to 10000 ms for isConnected to follow.
                    setState.connect = true;
                    Assert.True(HrdClient.WaitFor(() => state.isConnected, 10000));
                    setState.close = true;
                    Assert.True(HrdClient.WaitFor(() => !state.isConnected, 10000));
                    setState.connect = true;
                    Assert.True(HrdClient.WaitFor(() => state.isConnected, 10000));
                }
            }
        }

        [Fact]
        public void AR8600LeavesDTRAndRTSAloneWhileDTRKeysCW()
        {
            using (StandIn device = new StandIn("aor.py", "AR8600"))
            {
                // The extra settings ask for DTR and RTS on, and for CW keyed by DTR on the CAT
                // port.
                RadioConfig config = PttTests.Config(Radio.Type.AOR8600, device.Port,
                    "<SerialDTR>True</SerialDTR><SerialRTS>True</SerialRTS><SerialCW>True</SerialCW><SerialCWPort>CAT</SerialCWPort><SerialCWPin>DTR</SerialCWPin>");
                using (Radio radio = ServedRadio.Connect(new Radio(config)))
                {
                    Assert.True(device.Received("CMD mode NFM"));
                    // This pause gives the driver time to change the control lines if it were
                    // going to.
                    Thread.Sleep(300);
                    Assert.DoesNotContain(device.Lines, l => l.StartsWith("LINES") && l != "LINES rts=0 dtr=0");
                }
            }
        }
    }
}
