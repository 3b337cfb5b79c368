using System;
using Xunit;

namespace IXVALIN.Tests
{
    /// <summary>
    /// The radio-style amplifier drivers (Drivers/Amp) through Radio, against their stand-ins.
    /// </summary>
    public class AmpDriverTests
    {
        private static void WithAmp(Radio.Type type, string standIn, Action<StandIn, Radio> test, string frontPanel = null)
        {
            using (StandIn device = new StandIn(standIn))
            {
                if (frontPanel != null)
                {
                    device.Control(frontPanel);
                    Assert.True(device.Received("OK "));
                }
                Radio radio = ServedRadio.OnStandIn(device, type);
                try
                {
                    ServedRadio.Connect(radio);
                    test(device, radio);
                }
                finally { radio.Close(); }
                // This check sits outside the try, so it only runs when the test body passed;
                // after Close the Radio must no longer report itself connected.
                Assert.False(radio.IsConnected);
            }
        }

        [Fact]
        public void Expert2KIsServedOnTheHrdPortAndOperateRoundTrips()
        {
            using (StandIn device = new StandIn("expert2k.py"))
            {
                // This passes 115200 as a third argument, where the WithAmp tests leave it at its
                // default.
                Radio radio = ServedRadio.OnStandIn(device, Radio.Type.Expert2K, 115200);
                using (ServedRadio served = new ServedRadio(radio, HrdIpServer.EmulateVersion.v5))
                {
                    // The server is started before the Radio connects and before any client is
                    // made, so the client's first requests find a served radio.
                    served.Start();
                    Assert.True(radio.Connect());
                    using (HrdClient client = served.Client())
                    {
                        // Waits up to 10 s until the driver answers with the amplifier's name; the
                        // button and dropdown requests below assume the driver is already polling.
                        Assert.True(HrdClient.WaitFor(() => client.Send("get radio") == "2K-FA", 10000));
                        Assert.Equal("0", client.Send("get button-select OPER"));
                        // already in standby: the toggle frame is not sent
                        Assert.Equal("OK", client.Send("set button-select OPER 0"));
                        // An IsDirty of false means the request was handled; the 500 ms check that
                        // follows then proves no operate frame went out for a state the amplifier
                        // already had.
                        Assert.True(HrdClient.WaitFor(() => !radio.RadioSetState.IsDirty));
                        Assert.False(device.Received("SET operate", 500));
                        Assert.Equal("OK", client.Send("set button-select OPER 1"));
                        Assert.True(device.Received("SET operate True"));
                        // OPER only reads back as 1 after a later poll, so the test waits for it
                        // instead of asserting at once.
                        Assert.True(HrdClient.WaitFor(() => client.Send("get button-select OPER") == "1"));
                        Assert.Equal("OK", client.Send("set button-select OPER 0"));
                        Assert.True(device.Received("SET operate False"));
                        Assert.True(HrdClient.WaitFor(() => client.Send("get button-select OPER") == "0"));
                        Assert.Equal("OK", client.Send("set button-select Tune 1"));
                        Assert.True(device.Received("SET tune 1"));
                        // level and antenna step one position per frame until the poll shows the
                        // choice; requests made meanwhile are dropped with the finished one
                        Assert.Equal("OK", client.Send("set dropdown Mode H 0"));
                        Assert.True(device.Received("SET level H"));
                        // The antenna request is held back until the level change is done, because
                        // the comment above says requests made while a step is running are
                        // dropped.
                        Assert.True(HrdClient.WaitFor(() => !radio.RadioSetState.IsDirty));
                        Assert.Equal("OK", client.Send("set dropdown Antenna ANT3 2"));
                        Assert.True(device.Received("SET antenna 3"));
                        Assert.True(HrdClient.WaitFor(() => client.Send("get dropdown-text {Antenna}").Contains("ANT3")));
                    }
                }
            }
        }

        [Fact]
        public void Expert2KReadsOperatePowerSwrAndFaults()
        {
            WithAmp(Radio.Type.Expert2K, "expert2k.py", (device, radio) =>
            {
                device.Control("operate 1");
                Assert.True(HrdClient.WaitFor(() => radio.GetButton("OPER") == "1"));
                device.Control("power 1200");
                device.Control("swr 1.45");
                Assert.True(HrdClient.WaitFor(() => radio.GetSlider("PowerOut") == "1200" && radio.GetSlider("VSWR") == "1.45"));
                // Asserted without a wait: the test expects Current to be up to date as soon as
                // PowerOut and VSWR are.
                Assert.Equal("120", radio.GetSlider("Current"));
                device.Control("error 5");
                Assert.True(HrdClient.WaitFor(() => radio.GetMessage("Fault") == "ERR CODE: 5"));
                // With "error N" the Fault message must go back to an empty string, not keep the
                // old code.
                device.Control("error N");
                Assert.True(HrdClient.WaitFor(() => radio.GetMessage("Fault") == ""));
                // a warning with no error code stays in Fault from one poll to the next
                device.Control("warn 3");
                Assert.True(HrdClient.WaitFor(() => radio.GetMessage("Fault") == "WARN CODE: 3"));
            });
        }

        [Fact]
        public void Expert2KFollowsTheRadioFrequencyBandByBand()
        {
            WithAmp(Radio.Type.Expert2K, "expert2k.py", (device, radio) =>
            {
                // the stand-in starts on 20 m (band 5): 40 m is two band-down frames away
                Assert.True(HrdClient.WaitFor(() => radio.GetSlider("Voltage") == "490"));
                // 12 MHz is in no band of the amplifier: it stays where it is
                Assert.True(radio.SetFrequency("12000000"));
                // Waiting until the set is handled, then watching 500 ms for any band frame, shows
                // that an out-of-band frequency sends nothing.
                Assert.True(HrdClient.WaitFor(() => !radio.RadioSetState.IsDirty));
                Assert.False(device.Received("SET band", 500));
                Assert.True(radio.SetFrequency("7100000"));
                Assert.True(device.Received("SET band 3"));
                // Exactly two copies of this received frame must be logged, one for each band-down
                // step from 20 m to 40 m; a third step or a repeated frame fails the count.
                Assert.Equal(2, device.Lines.FindAll(l => l == "RX 55 55 55 01 02 02").Count);
            });
        }

        [Fact]
        public void Alpha87ReadsOperatePowerAndFaults()
        {
            WithAmp(Radio.Type.Alpha87, "alpha87.py", (device, radio) =>
            {
                Assert.True(HrdClient.WaitFor(() => radio.GetButton("PWR") == "1" && radio.GetButton("OPER") == "1"));
                device.Control("refl 40");
                device.Control("power 1000");
                Assert.True(HrdClient.WaitFor(() => radio.GetSlider("PowerOut") == "1000" && radio.GetSlider("Reflected") == "40"));
                // 1.5 is what the standard SWR formula gives for these powers: sqrt(40/1000) =
                // 0.2, then (1 + 0.2) / (1 − 0.2) = 1.5.
                Assert.True(HrdClient.WaitFor(() => radio.GetSlider("VSWR") == "1.5"));
                // back at 0 W the full round of polls runs again: a standby at the panel reads back
                device.Control("power 0");
                device.Control("operate 0");
                Assert.True(HrdClient.WaitFor(() => radio.GetSlider("PowerOut") == "0" && radio.GetButton("OPER") == "0"));
                device.Control("fault HEATSINK");
                Assert.True(HrdClient.WaitFor(() => radio.GetMessage("Faults") == "FAULT = HEATSINK"));
            }, "operate 1");
        }

        [Fact]
        public void Alpha87SetsOperateAndModeOnceWarmedUp()
        {
            WithAmp(Radio.Type.Alpha87, "alpha87.py", (device, radio) =>
            {
                // Operate is only requested after WarmUp reads False; the next test shows the
                // request has no effect during warm-up.
                Assert.True(HrdClient.WaitFor(() => radio.GetStatus("WarmUp") == "False"));
                Assert.True(radio.SetButton("OPER", "1"));
                Assert.True(device.Received("SET operate True"));
                Assert.True(HrdClient.WaitFor(() => radio.GetButton("OPER") == "1"));
                Assert.True(radio.SetButton("OPER", "0"));
                Assert.True(device.Received("SET operate False"));
                Assert.True(HrdClient.WaitFor(() => radio.GetButton("OPER") == "0"));
                Assert.True(radio.SetDropdown("Mode", "High"));
                Assert.True(device.Received("SET mode HIGH"));
                Assert.True(HrdClient.WaitFor(() => radio.GetDropdown("Mode") == "High"));
            });
        }

        [Fact]
        public void Alpha87RefusesOperateDuringWarmUp()
        {
            using (StandIn device = new StandIn("alpha87.py", "60"))
            {
                using (Radio radio = ServedRadio.OnStandIn(device, Radio.Type.Alpha87))
                {
                    Assert.True(radio.Connect());
                    // A received OPER line shows the driver is already polling the amplifier
                    // before operate is requested.
                    Assert.True(device.Received("RX OPER"));
                    Assert.True(radio.SetButton("OPER", "1"));
                    Assert.True(HrdClient.WaitFor(() => !radio.RadioSetState.IsDirty));
                    // Once the request is handled, 300 ms with no "RX OPER ON" shows the amplifier
                    // was never put into operate.
                    Assert.False(device.Received("RX OPER ON", 300));
                }
            }
        }

        [Fact]
        public void Alpha87FollowsTheRadioFrequencyAndDropsOperateOutOfBand()
        {
            WithAmp(Radio.Type.Alpha87, "alpha87.py", (device, radio) =>
            {
                Assert.True(HrdClient.WaitFor(() => radio.GetStatus("WarmUp") == "False"));
                Assert.True(radio.SetFrequency("7100000"));
                Assert.True(device.Received("SET freq 7100"));
                Assert.True(HrdClient.WaitFor(() => radio.GetFrequency() == "7100000"));
                Assert.True(radio.SetButton("OPER", "1"));
                Assert.True(device.Received("SET operate True"));
                Assert.True(radio.SetFrequency("5000000"));
                Assert.True(device.Received("SET operate False"));
                // After the 5 MHz request the reported frequency is still 7100000: the out-of-band
                // frequency is not taken, and operate is dropped as well.
                Assert.Equal("7100000", radio.GetFrequency());
            });
        }

        [Fact]
        public void Acom2000ReadsOperatePowerAndSwr()
        {
            WithAmp(Radio.Type.Acom2000, "acom2000.py", (device, radio) =>
            {
                Assert.True(HrdClient.WaitFor(() => radio.GetButton("PWR") == "1"));
                device.Control("operate 1");
                Assert.True(HrdClient.WaitFor(() => radio.GetButton("OPER") == "1"));
                device.Control("swr 1.5");
                device.Control("power 1024");
                Assert.True(HrdClient.WaitFor(() => radio.GetSlider("PowerOut") == "1024" && radio.GetSlider("VSWR") == "1.5"));
                device.Control("power 0");
                Assert.True(HrdClient.WaitFor(() => radio.GetSlider("PowerOut") == "0" && radio.GetSlider("VSWR") == "0"));
            });
        }

        [Fact]
        public void Acom2000SetsOperateAndStandby()
        {
            WithAmp(Radio.Type.Acom2000, "acom2000.py", (device, radio) =>
            {
                Assert.True(radio.SetButton("OPER", "1"));
                Assert.True(device.Received("SET operate True"));
                Assert.True(HrdClient.WaitFor(() => radio.GetButton("OPER") == "1"));
                Assert.True(radio.SetButton("OPER", "0"));
                Assert.True(device.Received("SET operate False"));
                Assert.True(HrdClient.WaitFor(() => radio.GetButton("OPER") == "0"));
            });
        }

        [Fact]
        public void Acom2000GoesToStandbyWhenTheRadioLeavesTheBands()
        {
            WithAmp(Radio.Type.Acom2000, "acom2000.py", (device, radio) =>
            {
                Assert.True(radio.SetButton("OPER", "1"));
                Assert.True(device.Received("SET operate True"));
                Assert.True(radio.SetFrequency("5000000"));
                Assert.True(device.Received("SET operate False"));
                // out of band, a request for operate still sends standby
                Assert.True(radio.SetButton("OPER", "1"));
                // Two copies of this frame are needed: one from leaving the bands, and one from
                // the OPER request, which is answered with standby while out of band.
                Assert.True(HrdClient.WaitFor(() => device.Lines.FindAll(l => l == "RX AqS").Count == 2));
                Assert.True(radio.SetFrequency("14200000"));
                Assert.True(radio.SetButton("OPER", "1"));
                // Back in band at 14.2 MHz, an operate request sends operate again, giving a
                // second "SET operate True" line.
                Assert.True(HrdClient.WaitFor(() => device.Lines.FindAll(l => l.StartsWith("SET operate True")).Count == 2));
            });
        }
    }
}
