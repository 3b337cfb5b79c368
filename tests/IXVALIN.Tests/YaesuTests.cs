/*
 * Tests the YAESU_NEW driver end to end: each test starts the yaesu.py script as a device under a
 * model ID, builds a Radio on its port and drives it through Radio calls or an HRD client. Results
 * are checked two ways: against what the driver reports, and against the "RX …" lines the device
 * logs for each command it got. device.Control changes the device's own state, so a test can also
 * check that the driver's polls or auto-information pick up changes made at the radio. Most checks
 * sit behind Wait, because values reach the driver only after a poll or a queued set has gone out.
 */
using System;
using System.Linq;
using System.Threading;
using Xunit;

namespace IXVALIN.Tests
{
    /// <summary>
    /// The YAESU_NEW driver through Radio against stubs/yaesu.py, started as one model by its ID.
    /// </summary>
    public class YaesuTests
    {
        /// <summary>
        /// Builds a YAESU_NEW Radio on the device's port at 38400, the same figure
        /// DisposeClosesThePort passes to RadioConfig.NewRadio, without connecting it; tests that
        /// connect themselves or serve the radio start from here.
        /// </summary>
        private static Radio NewRadio(StandIn device)
        {
            return ServedRadio.OnStandIn(device, Radio.Type.YAESU_NEW, 38400);
        }

        /// <summary>
        /// Tests that only need a connected radio use this. The lambda compares GetMessages() with
        /// "Fault"; what ServedRadio.Connect does with it is decided there.
        /// </summary>
        private static Radio Connect(StandIn device)
        {
            // the model's controls are there once Connect has run InitDriver
            return ServedRadio.Connect(NewRadio(device), radio => radio.GetMessages() == "Fault");
        }

        /// <summary>
        /// Gives up after 10000, and returns false rather than throwing, so every caller wraps it
        /// in Assert.True. The power-on test needs longer and calls HrdClient.WaitFor with 15000
        /// itself.
        /// </summary>
        private static bool Wait(Func<bool> condition)
        {
            return HrdClient.WaitFor(condition, 10000);
        }

        [Fact]
        public void Ft991IsServedOnTheHrdPort()
        {
            using (StandIn device = new StandIn("yaesu.py", "0570"))
            {
                Radio radio = NewRadio(device);
                // Serves the radio to HRD clients as version v5; every client check below goes
                // through this server, not through Radio calls.
                using (ServedRadio served = new ServedRadio(radio, HrdIpServer.EmulateVersion.v5))
                {
                    served.Start();
                    Assert.True(radio.Connect());
                    using (HrdClient client = served.Client())
                    {
                        // The frequency arrives only once polling has read it, so it is waited
                        // for; by then the model name from the ID is there and is asserted
                        // directly.
                        Assert.True(Wait(() => client.Send("get frequency") == "14074000"));
                        Assert.Equal("FT-991", client.Send("get radio"));
                        Assert.True(Wait(() => client.Send("get dropdown-text {Mode}") == "Mode: USB"));
                        // 7100000 Hz goes out as FA with nine zero-padded digits, FA007100000; the
                        // FT-450 in the next test gets eight, FB07100000;.
                        Assert.Equal("OK", client.Send("set frequency-hz 7100000"));
                        Assert.True(device.Received("RX FA007100000;"));
                        // The device gets MD03 at once, but the dropdown text changes only after
                        // the driver reads the mode back, so that check waits.
                        Assert.Equal("OK", client.Send("set dropdown Mode CW 3"));
                        Assert.True(device.Received("RX MD03;"));
                        Assert.True(Wait(() => client.Send("get dropdown-text {Mode}") == "Mode: CW"));
                        Assert.Equal("OK", client.Send("set button-select NB 1"));
                        Assert.True(device.Received("RX NB01;"));
                        // turned at the radio: its auto-information reaches the client
                        device.Control("set FA 014200000");
                        // The device's 014200000 is shown without its leading zero.
                        Assert.True(Wait(() => client.Send("get frequency") == "14200000"));
                    }
                }
            }
        }

        [Fact]
        public void ConnectTurnsTheRadioOnAndTakesTheModelFromItsId()
        {
            using (StandIn device = new StandIn("yaesu.py", "0241 off"))
            {
                using (Radio radio = NewRadio(device))
                {
                    // Connect returns true before the link is up, so IsConnected is waited for
                    // separately, with the longer timeout the wake-up needs.
                    Assert.True(radio.Connect());
                    // PS goes unanswered, so Connect wakes the radio (about 6 s) before FA and ID
                    Assert.True(HrdClient.WaitFor(() => radio.IsConnected, 15000));
                    Assert.Equal("FT-450", radio.GetRadio());
                    // Empty "RX ;" lines are dropped and only the first seven commands kept, so
                    // the check covers the connect sequence and nothing polled after it.
                    string[] connect = device.Lines.Where(l => l.StartsWith("RX ") && l != "RX ;").Take(7).ToArray();
                    // Auto-information is turned off twice, PS is asked once, and PS1 is sent four
                    // times, in that order.
                    Assert.Equal(new[] { "RX AI0;", "RX AI0;", "RX PS;", "RX PS1;", "RX PS1;", "RX PS1;", "RX PS1;" }, connect);
                    // FB is read by the polls, so B shows 7074000 only after a poll round.
                    Assert.True(Wait(() => radio.GetFrequency() == "14074000" && radio.GetFrequencyB() == "7074000"));
                    Assert.True(radio.SetFrequencyB("7100000"));
                    Assert.True(device.Received("RX FB07100000;"));
                }
            }
        }

        [Fact]
        public void ButtonsDropdownsAndSlidersReachTheRadio()
        {
            using (StandIn device = new StandIn("yaesu.py", "0570"))
            {
                using (Radio radio = Connect(device))
                {
                    // A>B sends AB; the device copies A into B, so B then reads 14074000.
                    Assert.True(radio.SetButton("A>B", "1"));
                    Assert.True(device.Received("RX AB;"));
                    Assert.True(Wait(() => radio.GetFrequencyB() == "14074000"));
                    Assert.True(radio.SetDropdown("AGC", "Fast"));
                    Assert.True(device.Received("RX GT01;"));
                    // The slider value 1250 goes out as IS0+0250; the read-back test expects the
                    // radio's kept value to read as 1250 again.
                    Assert.True(radio.SetSlider("IF-Shift", "1250"));
                    Assert.True(device.Received("RX IS0+0250;"));
                    // a value changed at the radio is read back by the polls
                    device.Control("set GT0 3");
                    // Set at the radio to 3, GT0 shows as Slow in the AGC dropdown.
                    Assert.True(Wait(() => radio.GetDropdown("AGC") == "Slow"));
                }
            }
        }

        [Fact]
        public void HighSwrAbortsOnlyATransmissionTheClientStarted()
        {
            using (StandIn device = new StandIn("yaesu.py", "0570"))
            {
                using (Radio radio = Connect(device))
                {
                    // The Tx Meter must show SWR before the meter reading checked below is in SWR
                    // terms.
                    Assert.True(radio.SetDropdown("Tx Meter", "SWR"));
                    // keyed at the radio: the high SWR is shown, the transmission left alone
                    device.Control("swr 200");
                    device.Control("ptt 1");
                    Assert.True(Wait(() => radio.GetSmeter().StartsWith("SWR 4.7 to 1")));
                    // The radio keyed itself, so the driver must not send TX0 even though the SWR
                    // is high.
                    Assert.DoesNotContain("RX TX0;", device.Lines);
                    device.Control("set RI0 1");
                    Assert.True(Wait(() => radio.GetStatus("High SWR") == "1"));
                    device.Control("ptt 0");
                    Assert.True(Wait(() => radio.GetButton("TX") == "0"));

                    // The device still reports swr 200 from above, so a client-started
                    // transmission gets TX1 and then an abort TX0, and the frequency field reads
                    // HIGHSWR.
                    Assert.True(radio.SetButton("TX", "1"));
                    Assert.True(device.Received("RX TX1;"));
                    Assert.True(device.Received("RX TX0;"));
                    Assert.True(Wait(() => radio.GetFrequency() == "HIGHSWR"));
                }
            }
        }

        [Fact]
        public void KeyingIsRefusedAboveTheAmPowerLimit()
        {
            using (StandIn device = new StandIn("yaesu.py", "0570"))
            {
                using (Radio radio = Connect(device))
                {
                    Assert.True(radio.SetDropdown("Mode", "AM"));
                    Assert.True(device.Received("RX MD05;"));
                    // The power check waits for RF Power 50 in AM; with that power the TX press
                    // must be refused rather than sent.
                    Assert.True(Wait(() => radio.GetDropdown("Mode") == "AM" && radio.GetSlider("RF Power") == "50"));
                    Assert.True(radio.SetButton("TX", "1"));
                    Assert.True(Wait(() => radio.GetMessage("Fault").Contains("refused")));
                    // Time of the refusal; the later sleep is measured from it.
                    DateTime refused = DateTime.Now;
                    Assert.DoesNotContain("RX TX1;", device.Lines);
                    // the refusal's fault timer does not end the abort of the next transmission
                    Assert.True(radio.SetDropdown("Mode", "USB"));
                    Assert.True(Wait(() => radio.GetDropdown("Mode") == "USB"));
                    Assert.True(radio.SetDropdown("Tx Meter", "SWR"));
                    // Waits until the queued sets have all gone out, so the TX below is sent on
                    // its own.
                    Assert.True(Wait(() => !radio.RadioSetState.IsDirty));
                    Assert.True(radio.SetButton("TX", "1"));
                    Assert.True(device.Received("RX TX1;"));
                    // Counts the aborts so far, so only a TX0 sent after the SWR jump passes the
                    // final wait.
                    int aborts = device.Lines.Count(l => l == "RX TX0;");
                    // Sleeps until 11 s after the refusal, past the 10 s a fault timer would run,
                    // before raising the SWR.
                    Thread.Sleep(refused.AddSeconds(11) - DateTime.Now);
                    device.Control("swr 200");
                    Assert.True(Wait(() => device.Lines.Count(l => l == "RX TX0;") > aborts));
                }
            }
        }

        [Fact]
        public void PowerButtonTurnsTheRadioOffAndFollowsItsPowerSwitch()
        {
            using (StandIn device = new StandIn("yaesu.py", "0570"))
            {
                using (Radio radio = Connect(device))
                {
                    Assert.True(radio.SetButton("PWR", "0"));
                    Assert.True(device.Received("RX PS0;"));
                    // With the radio off, the frequency field reads PWROFF.
                    Assert.True(Wait(() => radio.GetFrequency() == "PWROFF"));
                    // a second press within 10 s is refused
                    Assert.True(radio.SetButton("PWR", "1"));
                    Assert.True(Wait(() => radio.GetMessage("Fault") == "PWR butn disabled for 10 seconds"));
                    // The refused press must not reach the radio.
                    Assert.DoesNotContain("RX PS1;", device.Lines);
                    // the refused press still shows PWR on, which stops the power-on watch: back to off
                    Assert.True(radio.SetButton("PWR", "0"));
                    // Waits for the set to go out as well as for PWR to read 0.
                    Assert.True(Wait(() => !radio.RadioSetState.IsDirty && radio.GetButton("PWR") == "0"));
                    // switched on at the radio: the PS polls find it on and polling resumes
                    device.Control("switch on");
                    // Both checks must pass: PWR on from the PS polls, and a frequency showing
                    // polling has resumed.
                    Assert.True(Wait(() => radio.GetButton("PWR") == "1" && radio.GetFrequency() == "14074000"));
                    device.Control("set FA 014200000");
                    // A fresh change at the radio proves polls are running, not just a held value.
                    Assert.True(Wait(() => radio.GetFrequency() == "14200000"));
                }
            }
        }

        [Fact]
        public void ManualTuneKeysLowPowerFskAndRestoresOnceTheSwrIsLow()
        {
            using (StandIn device = new StandIn("yaesu.py", "0570"))
            {
                using (Radio radio = Connect(device))
                {
                    // RF Power must read 50 first, since the tune's restore is checked against
                    // that value.
                    Assert.True(Wait(() => radio.GetSlider("RF Power") == "50"));
                    Assert.True(radio.SetButton("M-Tune", "1"));
                    Assert.True(device.Received("RX TX1;"));
                    // the SWR stays at 1.0, so the tune ends after 3 s of low readings
                    Assert.True(device.Received("RX TX0;"));
                    Assert.True(Wait(() => radio.GetButton("M-Tune") == "0" && device.Lines.LastOrDefault(l => l.StartsWith("RX PC0")) == "RX PC050;"));
                    // Keeps only commands, not queries: MD0 without its query form, every PC0, and
                    // TX other than "RX TX;".
                    string[] sent = device.Lines.Where(l => l.StartsWith("RX MD0") && l != "RX MD0;" || l.StartsWith("RX PC0") || l.StartsWith("RX TX") && l != "RX TX;").ToArray();
                    // Before keying the mode is set with MD06 and power lowered to 10; after TX0
                    // power 50 is sent, then MD02, then power 50 again.
                    Assert.Equal(new[] { "RX MD06;", "RX PC010;", "RX TX1;", "RX TX0;", "RX PC050;", "RX MD02;", "RX PC050;" }, sent);
                    // MD02 read back shows as USB.
                    Assert.True(Wait(() => radio.GetDropdown("Mode") == "USB"));
                }
            }
        }

        /// <summary>
        /// Each row: device ID, an optional Control line sent before connecting, the expected model
        /// name, one control the model must have and one it must not. An ID not in the table, 1234,
        /// is named "ID: 1234".
        /// </summary>
        [Theory]
        [InlineData("0670", "", "FT-991A", "Tx-s", "VFO A")]
        [InlineData("0244", "", "FT-450D", "Split", "Fltr Width")]
        [InlineData("0650", "", "FT-891", "Split", "Tx-s")]
        [InlineData("0362", "set EX014 2", "FTDX-5000", "Rotator", "Split")]
        [InlineData("0682", "", "FTDX-101MP", "VC-Tune", "Rotator")]
        [InlineData("1234", "", "ID: 1234", "Rx Status", "Mode(s)")]
        public void ModelTable(string id, string preset, string name, string has, string lacks)
        {
            using (StandIn device = new StandIn("yaesu.py", id))
            {
                if (preset != "") device.Control(preset);
                using (Radio radio = Connect(device))
                {
                    Assert.Equal(name, radio.GetRadio());
                    // 9 or 8 digits, as the model sends them
                    Assert.True(Wait(() => radio.GetFrequency() == "14074000"));
                    // All control names joined with commas and wrapped in commas at both ends, so
                    // a Contains on ",Split," matches only a whole name and never one that merely
                    // begins with it.
                    string items = "," + radio.GetButtons() + "," + radio.GetDropdowns() + "," + radio.GetSliders() + ",";
                    Assert.Contains("," + has + ",", items);
                    Assert.DoesNotContain("," + lacks + ",", items);
                    // Only the FTDX-101MP row checks a range: 0 to 200 W for RF Power.
                    if (id == "0682") Assert.Equal("0,200,0 W", radio.GetRange("RF Power"));
                }
            }
        }

        /// <summary>
        /// Each slider set by one connection is read back by the next from what the radio kept,
        /// so the values come from the Parse… of each Set….
        /// </summary>
        [Theory]
        [InlineData("0570", "", "IF-Shift=1250,Contr Lvl=35,Contr Freq=800,BK-IN Dly=15,Fltr Width=2800")]
        [InlineData("0681", "CW-U", "IF-Shift=900,Contr Lvl=45,BK-IN Dly=100,Fltr Width=500,APF Freq=250")]
        [InlineData("0681", "", "Fltr Width=2300")]
        [InlineData("0650", "", "IF-Shift=1500,Fltr Width=2800")]
        [InlineData("0241", "", "Contr Lvl=18")]
        [InlineData("0251", "", "Contr Lvl=35,Fltr Width=16")]
        public void SlidersReadBackWhatTheirSettersSent(string id, string mode, string sliders)
        {
            // "IF-Shift=1250,Contr Lvl=35" becomes {"IF-Shift","1250"} and {"Contr Lvl","35"}.
            string[][] values = sliders.Split(',').Select(s => s.Split('=')).ToArray();
            using (StandIn device = new StandIn("yaesu.py", id))
            {
                // Not in a using block, since radio is reassigned for the second connection; each
                // half closes it in finally.
                Radio radio = Connect(device);
                try
                {
                    // Only the 0681 CW-U row sets a mode first, which makes CW sliders such as APF
                    // Freq and BK-IN Dly available.
                    if (mode != "")
                    {
                        Assert.True(radio.SetDropdown("Mode", mode));
                        Assert.True(Wait(() => radio.GetDropdown("Mode") == mode));
                    }
                    foreach (string[] slider in values)
                    {
                        Assert.True(radio.SetSlider(slider[0], slider[1]));
                        // a set is taken up once the driver has sent it and mirrored its value
                        Assert.True(Wait(() => radio.GetSlider(slider[0]) == slider[1]));
                        System.Threading.Thread.Sleep(200);
                    }
                }
                finally { radio.Close(); }

                // A new connection on the same device: no value set by the first one is still held
                // in the driver, so every slider below is read from the radio.
                radio = Connect(device);
                try
                {
                    foreach (string[] slider in values)
                        Assert.True(Wait(() => radio.GetSlider(slider[0]) == slider[1]), slider[0] + " read " + radio.GetSlider(slider[0]));
                }
                finally { radio.Close(); }
            }
        }

        [Fact]
        public void Ft891FollowsFrequencyDuringTransmit()
        {
            using (StandIn device = new StandIn("yaesu.py", "0650"))
            {
                using (Radio radio = Connect(device))
                {
                    // The radio is transmitting when the FA change below arrives.
                    Assert.True(radio.SetButton("TX", "1"));
                    Assert.True(device.Received("RX TX1;"));
                    // the FT-891 has no Tx-s button; FA while transmitting once threw on it
                    device.Control("set FA 007100000");
                    Assert.True(Wait(() => radio.GetFrequency() == "7100000"));
                }
            }
        }

        [Fact]
        public void Ft101BreakInMenuIsSentAsItsOwnCommand()
        {
            using (StandIn device = new StandIn("yaesu.py", "0681"))
            {
                using (Radio radio = Connect(device))
                {
                    Assert.True(radio.SetSlider("BK-IN Dly", "10"));
                    // 10 ms goes out as EX0201111; the next logged command must be the read-back
                    // EX020111;.
                    Assert.True(device.Received("RX EX0201111;"));
                    // the read-back follows as its own command, not glued to the next one
                    Assert.True(Wait(() => device.Lines.SkipWhile(l => l != "RX EX0201111;").Skip(1).FirstOrDefault() == "RX EX020111;"));
                }
            }
        }

        [Fact]
        public void Ft101MutesAndRestoresTheAmMenuInAmN()
        {
            using (StandIn device = new StandIn("yaesu.py", "0681"))
            {
                using (Radio radio = Connect(device))
                {
                    Assert.True(radio.SetDropdown("Mode", "AM-N"));
                    Assert.True(Wait(() => radio.GetDropdown("Mode") == "AM-N"));
                    Assert.True(radio.SetButton("TXd", "1"));
                    // In AM-N, TXd 1 sends EX0102131; and TXd 0 sends EX0102130;.
                    Assert.True(device.Received("RX EX0102131;"));
                    Assert.True(radio.SetButton("TXd", "0"));
                    Assert.True(device.Received("RX EX0102130;"));
                }
            }
        }

        [Fact]
        public void DisposeClosesThePort()
        {
            using (StandIn device = new StandIn("yaesu.py", "0570"))
            {
                RadioData state = new RadioData(), set = new RadioData();
                ComPort port = new ComPort();
                // Builds the driver directly on a ComPort with its own state and set RadioData,
                // without going through Radio.
                YAESU_NEW yaesu = new YAESU_NEW(port, RadioConfig.NewRadio((int)Radio.Type.YAESU_NEW, device.Port, 38400, false, false), state, set);
                // No Connect call here: setting set.connect is what the driver acts on.
                set.connect = true;
                // connected and polling (FB is polled, not asked by Connect)
                Assert.True(device.Received("RX FB;"));
                // After Dispose the driver's state must no longer be connected and the ComPort
                // given to it must be closed.
                yaesu.Dispose();
                Assert.False(state.isConnected);
                Assert.False(port.IsOpen);
            }
        }
    }
}
