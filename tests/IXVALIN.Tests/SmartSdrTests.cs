/*
 * Exercises the SMARTSDR driver by connecting a Radio to the FlexLib StandIn, acting on it through
 * Radio calls or an HRD client, and then checking either the command lines the StandIn logs or the
 * values the driver reads back. Every test resets the shared static StandIn first, through Connect
 * or directly, so no test sees slices or logged lines left by another. Tests that change static
 * StandIn settings (Version, SliceAddedMs, SignalDbm, CwxSendMs) put the usual value back in a
 * finally block, so later tests find it as expected. Anything the driver applies on its own thread
 * is checked by polling with WaitFor or Reported.
 */
using System.Linq;
using System.Xml;
using Xunit;
using FlexLib = Flex.Smoothlake.FlexLib;

namespace IXVALIN.Tests
{
    /// <summary>
    /// The SMARTSDR driver (FLEX-6000 through FlexLib) through Radio against the FlexLib stand-in
    /// (stubs/FlexLib), a fresh radio for each test.
    /// </summary>
    public class SmartSdrTests
    {
        /// <summary>
        /// The XML carries only the Type element, written as the integer of Radio.Type.SMARTSDR; no
        /// serial port or rate element is given.
        /// </summary>
        private static RadioConfig Config()
        {
            XmlDocument xml = new XmlDocument();
            xml.LoadXml("<Radio><Type>" + (int)Radio.Type.SMARTSDR + "</Type></Radio>");
            return new RadioConfig(xml);
        }

        /// <summary>
        /// Echo is turned off and the StandIn reset before the Radio is built, so the driver finds
        /// fresh slices and an empty line log; slicesOnPanadapters is handed to Reset. The ready
        /// check waits for VFO A to read "1", not just for IsConnected, so tests start only once
        /// the driver has reported slice state.
        /// </summary>
        private static Radio Connect(bool slicesOnPanadapters = true)
        {
            FlexLib.StandIn.Echo = false;
            FlexLib.StandIn.Reset(slicesOnPanadapters);
            return ServedRadio.Connect(new Radio(Config()), radio => radio.GetButton("VFO A") == "1");
        }

        /// <summary>
        /// Lines must contain this exact text. A false result after timeoutMs is also how tests
        /// prove that something was not sent, as with the 1000 ms wait under Lock.
        /// </summary>
        private static bool Reported(string line, int timeoutMs = 10000)
        {
            return HrdClient.WaitFor(() => FlexLib.StandIn.Lines.Contains(line), timeoutMs);
        }

        /// <summary>
        /// First throws when no slice has that Index, so callers rely on the slice being open at
        /// that moment.
        /// </summary>
        private static FlexLib.Slice Slice(int index)
        {
            return FlexLib.StandIn.Radio.SliceList.First(s => s.Index == index);
        }

        /// <summary>
        /// The radio is not in a using block of its own because ServedRadio.Dispose closes it. Each
        /// set is followed by Reported, so the gets that follow read values that already reached
        /// the StandIn.
        /// </summary>
        [Fact]
        public void SmartSdrIsServedOnTheHrdPortAgainstItsStandIn()
        {
            Radio radio = Connect();
            using (ServedRadio served = new ServedRadio(radio, HrdIpServer.EmulateVersion.v5))
            {
                served.Start();
                using (HrdClient client = served.Client())
                {
                    Assert.Equal("14074000", client.Send("get frequency"));
                    Assert.Equal("Mode: USB", client.Send("get dropdown-text {Mode}"));
                    // Hz text becomes MHz in the logged line: 14020000 Hz is sent as Freq 14.02.
                    Assert.Equal("OK", client.Send("set frequency-hz 14020000"));
                    Assert.True(Reported("SET slice A Freq 14.02"));
                    Assert.Equal("OK", client.Send("set dropdown Mode CW 2"));
                    Assert.True(Reported("SET slice A DemodMode CW"));
                    Assert.Equal("OK", client.Send("set button-select NB 1"));
                    Assert.True(Reported("SET slice A NBOn True"));
                    Assert.Equal("14020000", client.Send("get frequency"));
                    Assert.Equal("Mode: CW", client.Send("get dropdown-text {Mode}"));
                    Assert.Equal("1", client.Send("get button-select NB"));
                }
            }
        }

        /// <summary>
        /// After connecting, the driver must be bound to the first GUI client with DAX on.
        /// Frequency A comes from slice 0 (14.074 MHz) and B from slice 1 (7.074 MHz). The Mode
        /// list must equal the active slice's ModeList joined with commas.
        /// </summary>
        [Fact]
        public void ConnectBindsToTheGuiClientAndTakesBothSlices()
        {
            using (Radio radio = Connect())
            {
                FlexLib.Radio flex = FlexLib.StandIn.Radio;
                Assert.Equal(flex.GuiClients[0].ClientID, flex.BoundClientID);
                Assert.True(flex.DAXOn);
                Assert.Equal("FLEX-6600", radio.GetRadio());
                Assert.Equal("14074000", radio.GetFrequency());
                Assert.Equal("7074000", radio.GetFrequencyB());
                Assert.Equal(string.Join(",", flex.ActiveSlice.ModeList), radio.GetList("Mode"));
                Assert.Equal("ANT1,ANT2,RX_A,RX_B,XVTA", radio.GetList("Rx ANT"));
                Assert.Equal("-8 dB,0 dB,+8 dB,+16 dB,+24 dB,+32 dB", radio.GetList("Pre Amp"));
            }
        }

        [Fact]
        public void ConnectChecksTheSoftwareVersionNumberByNumber()
        {
            // 2.6.2.9 (the stand-in's) passes although its digits joined are fewer; 2.6.1.99 is older
            try
            {
                FlexLib.StandIn.Version = "2.6.1.99";
                FlexLib.StandIn.Echo = false;
                FlexLib.StandIn.Reset();
                using (Radio radio = new Radio(Config()))
                {
                    // Connect returns true and the StandIn logs the Connect call, yet the version
                    // check keeps the driver from finishing: IsConnected stays false for 1.5 s and
                    // no client is bound.
                    Assert.True(radio.Connect());
                    Assert.True(Reported("CALL radio Connect"));
                    Assert.False(HrdClient.WaitFor(() => radio.IsConnected, 1500));
                    Assert.Null(FlexLib.StandIn.Radio.BoundClientID);
                }
            }
            finally { FlexLib.StandIn.Version = "2.6.2.9"; }
        }

        [Fact]
        public void ReconnectOpensTheSlicesThatWereClosed()
        {
            // The radio is not in a using block because it is closed and connected again; the
            // finally closes it at the end.
            Radio radio = Connect();
            radio.Close();
            // no SmartSDR runs here, so the driver closed its slices when it let the radio go
            Assert.Empty(FlexLib.StandIn.Radio.SliceList);
            Assert.True(radio.Connect());
            try
            {
                Assert.True(HrdClient.WaitFor(() => radio.IsConnected, 10000));
                // The reopened slices come from two RequestSlice calls, at 14.2 and 14.21 MHz USB,
                // and GetFrequency and GetFrequencyB then show those, in Hz.
                Assert.True(Reported("CALL radio RequestSlice USB 14.2"));
                Assert.True(Reported("CALL radio RequestSlice USB 14.21"));
                Assert.Equal("14200000", radio.GetFrequency());
                Assert.Equal("14210000", radio.GetFrequencyB());
                Assert.NotNull(Slice(0).Panadapter);
                // Setting B after the reconnect must reach the newly requested slice B.
                Assert.True(radio.SetFrequencyB("14250000"));
                Assert.True(Reported("SET slice B Freq 14.25"));
            }
            finally { radio.Close(); }
        }

        [Fact]
        public void SlicesWithoutPanadaptersStillConnect()
        {
            // With slicesOnPanadapters false, slice 0 has no panadapter, yet the driver still
            // connects and tunes it: 7030000 Hz is logged as Freq 7.03.
            using (Radio radio = Connect(false))
            {
                Assert.Null(Slice(0).Panadapter);
                Assert.True(radio.SetFrequency("7030000"));
                Assert.True(Reported("SET slice A Freq 7.03"));
            }
        }

        [Fact]
        public void FrequenciesAAndBAreSetAndFollowTheRadio()
        {
            using (Radio radio = Connect())
            {
                Assert.True(radio.SetFrequency("21074000"));
                Assert.True(Reported("SET slice A Freq 21.074"));
                Assert.True(radio.SetFrequencyB("10136000"));
                Assert.True(Reported("SET slice B Freq 10.136"));
                // Freq is a double and is compared exactly, so 21074000 Hz must arrive as 21.074.
                Assert.Equal(21.074, Slice(0).Freq);
                // tuned at the radio
                Slice(1).Freq = 7.1;
                // A change made at the radio reaches the driver asynchronously, hence WaitFor.
                Assert.True(HrdClient.WaitFor(() => radio.GetFrequencyB() == "7100000"));
                // Lock locks both slices, and a new frequency is not sent
                Assert.True(radio.SetButton("Lock", "1"));
                Assert.True(Reported("SET slice B Lock True"));
                // SetFrequency still returns true under Lock; only the absence of the SET line
                // within 1000 ms shows that it was held back.
                Assert.True(radio.SetFrequency("21080000"));
                Assert.False(Reported("SET slice A Freq 21.08", 1000));
            }
        }

        [Fact]
        public void SwapExchangesFrequenciesModesAndAntennas()
        {
            using (Radio radio = Connect())
            {
                // Slice B is given ANT2 first so that the antenna exchange can be seen: after
                // A><B, B gets ANT1 and A gets ANT2, and the frequencies 14.074 and 7.074 change
                // places.
                Slice(1).TXAnt = "ANT2";
                Assert.True(radio.SetButton("A><B", "1"));
                Assert.True(Reported("SET slice B TXAnt ANT1"));
                Assert.Equal("ANT2", Slice(0).TXAnt);
                Assert.Equal(7.074, Slice(0).Freq);
                Assert.Equal(14.074, Slice(1).Freq);
            }
        }

        [Fact]
        public void ClosedSliceAIsOpenedAgainWithTheLock()
        {
            Radio radio = Connect();
            FlexLib.Slice closed = Slice(0);
            try
            {
                // Lock is set before the slice closes, so the test can check that the replacement
                // slice A carries it.
                Assert.True(radio.SetButton("Lock", "1"));
                Assert.True(Reported("SET slice B Lock True"));
                // the radio takes its time to announce the new slice A
                FlexLib.StandIn.SliceAddedMs = 1500;
                closed.Close();
                // The new slice must be a different object from the closed one, with Index 0, Lock
                // on and DAX channel 1.
                Assert.True(HrdClient.WaitFor(() => FlexLib.StandIn.Radio.SliceList.Any(s => s.Index == 0 && s != closed && s.Lock && s.DAXChannel == 1), 6000));
            }
            finally
            {
                FlexLib.StandIn.SliceAddedMs = 50;
                radio.Close();
            }
        }

        [Fact]
        public void ModeIsSetAndFollowsTheRadio()
        {
            using (Radio radio = Connect())
            {
                Assert.True(radio.SetDropdown("Mode", "AM"));
                Assert.True(Reported("SET slice A DemodMode AM"));
                // After AM is chosen, the Rx Low Cut range must read back as this exact text.
                Assert.True(HrdClient.WaitFor(() => radio.GetRange("Rx Low Cut") == "0,12000, Hz"));
                // changed at the radio
                Slice(0).DemodMode = "DIGU";
                Assert.True(HrdClient.WaitFor(() => radio.GetDropdown("Mode") == "DIGU"));
            }
        }

        [Fact]
        public void ButtonsDropdownsAndSlidersReachTheRadio()
        {
            using (Radio radio = Connect())
            {
                Assert.True(radio.SetButton("NR", "1"));
                Assert.True(Reported("SET slice A NROn True"));
                Assert.True(radio.SetDropdown("AGC", "Fast"));
                Assert.True(Reported("SET slice A AGCMode Fast"));
                Assert.True(radio.SetDropdown("Pre Amp", "+16 dB"));
                // Pre Amp text "+16 dB" is sent as RFGain 16 on the panadapter, and RF Power goes
                // to the radio rather than to a slice.
                Assert.True(Reported("SET pan 0x40000000 RFGain 16"));
                Assert.True(radio.SetSlider("RF Power", "50"));
                Assert.True(Reported("SET radio RFPower 50"));
                // VFO B makes slice B the active one, and the shared controls show B's
                Assert.True(radio.SetButton("VFO B", "1"));
                Assert.True(Reported("SET slice B Active True"));
                // NR and AGC now show slice B's own settings, not the values just set on A, while
                // RF Power, which belongs to the radio, stays at 50.
                Assert.True(HrdClient.WaitFor(() => radio.GetButton("NR") == "0" && radio.GetDropdown("AGC") == "Slow" && radio.GetButton("VFO A") == "0"));
                Assert.Equal("50", radio.GetSlider("RF Power"));
            }
        }

        [Fact]
        public void MetersFollowReceiveAndTransmit()
        {
            Radio radio = Connect();
            try
            {
                // Meter text is compared whole; both slices start from the same reading with
                // SignalDbm at its reset value.
                Assert.True(HrdClient.WaitFor(() => radio.GetSmeter() == "S9,54,108" && radio.GetSmeterB() == "S9,54,108"));
                FlexLib.StandIn.SignalDbm = -60;
                Assert.True(HrdClient.WaitFor(() => radio.GetSmeter() == "S9 + 13,67,108"));
                Assert.True(radio.SetSlider("RF Power", "50"));
                // While transmitting, the meter shows what the Tx Meter dropdown selects; once TX
                // is released, the receive reading returns.
                Assert.True(radio.SetButton("TX", "1"));
                Assert.True(Reported("SET radio Mox True"));
                Assert.True(HrdClient.WaitFor(() => radio.GetSmeter() == "-20 dB,20,50"));
                Assert.True(radio.SetDropdown("Tx Meter", "Power"));
                Assert.True(HrdClient.WaitFor(() => radio.GetSmeter() == "50 Watts,50,110"));
                Assert.True(radio.SetDropdown("Tx Meter", "SWR"));
                Assert.True(HrdClient.WaitFor(() => radio.GetSmeter() == "1.3 to 1 SWR,1.3,10"));
                Assert.True(radio.SetButton("TX", "0"));
                Assert.True(Reported("SET radio Mox False"));
                Assert.True(HrdClient.WaitFor(() => radio.GetSmeter() == "S9 + 13,67,108"));
            }
            finally
            {
                // The value is restored to -73 so that later tests see the starting meter reading.
                FlexLib.StandIn.SignalDbm = -73;
                radio.Close();
            }
        }

        [Fact]
        public void MTuneTunesAndGivesTheKeyLineBack()
        {
            using (Radio radio = Connect())
            {
                FlexLib.Radio flex = FlexLib.StandIn.Radio;
                // released by hand
                Assert.True(radio.SetButton("M-Tune", "1"));
                Assert.True(Reported("SET radio TXTune True"));
                // TX1Enabled goes false while tuning and must come back after the release.
                Assert.False(flex.TX1Enabled);
                Assert.True(radio.SetButton("M-Tune", "0"));
                Assert.True(Reported("SET radio TXTune False"));
                Assert.True(HrdClient.WaitFor(() => flex.TX1Enabled));
                // left to finish: the SWR shows in the frequency field until it stayed low for 3 s
                Assert.True(radio.SetButton("M-Tune", "1"));
                // When left to finish, tuning reports through the frequency field, first the SWR
                // and then SUCCESS within 10 s. The button, TXTune and TX1Enabled then return to
                // their idle states.
                Assert.True(HrdClient.WaitFor(() => radio.GetFrequency() == "SWR 1.3"));
                Assert.False(flex.TX1Enabled);
                Assert.True(HrdClient.WaitFor(() => radio.GetFrequency() == "SUCCESS", 10000));
                Assert.Equal("0", radio.GetButton("M-Tune"));
                Assert.False(flex.TXTune);
                Assert.True(flex.TX1Enabled);
            }
        }

        [Fact]
        public void CwIsSentThroughCwxInCwMode()
        {
            using (Radio radio = Connect())
            {
                // In CW mode the message first switches slice A to CW and is then sent with CWX
                // Send; Stop clears the CWX buffer.
                Assert.True(radio.SetMessage("CW", "CQ TEST"));
                Assert.True(Reported("SET slice A DemodMode CW"));
                Assert.True(Reported("CALL CWX Send CQ TEST"));
                Assert.Equal("CW", radio.GetDropdown("Mode"));
                Assert.True(radio.SetButton("Stop", "1"));
                Assert.True(Reported("CALL CWX ClearBuffer"));
                // a message sent while the one before is still being sent is queued at once,
                // holding up no other request, and follows it
                try
                {
                    // CwxSendMs makes each CWX Send take 2 s. The frequency set must be logged
                    // within 1000 ms while K is still waiting, which shows that queued CW holds up
                    // no other request.
                    FlexLib.StandIn.CwxSendMs = 2000;
                    Assert.True(radio.SetMessage("CW", "TEST DE K1ABC"));
                    Assert.True(Reported("CALL CWX Send TEST DE K1ABC"));
                    Assert.True(radio.SetMessage("CW", "K"));
                    Assert.True(radio.SetFrequency("7030000"));
                    Assert.True(Reported("SET slice A Freq 7.03", 1000));
                    Assert.True(Reported("CALL CWX Send K"));
                }
                finally { FlexLib.StandIn.CwxSendMs = 0; }
            }
        }

        [Fact]
        public void FrequencyAndButtonSentTogetherBothArrive()
        {
            using (Radio radio = Connect())
            {
                // both are flagged before the driver reads the requests
                radio.RadioSetState.Lock();
                try
                {
                    Assert.True(radio.SetFrequency("14030000"));
                    Assert.True(radio.SetButton("ANF", "1"));
                }
                finally { radio.RadioSetState.Unlock(); }
                Assert.True(Reported("SET slice A Freq 14.03"));
                Assert.True(Reported("SET slice A ANFOn True"));
            }
        }
    }
}
