using System;
using System.Linq;
using System.Threading;
using Xunit;

namespace IXVALIN.Tests
{
    /// <summary>
    /// The Kenwood driver (Radio.Type.Kenwood) against stubs/kenwood.py.
    /// </summary>
    public class KenwoodTests
    {
        /// <summary>
        /// Starts the stand-in with the given arguments and a Radio of the given type on it, and
        /// waits until the driver reports the radio connected.
        /// </summary>
        internal static Radio Connect(StandIn device, Radio.Type type, string polled = "RX IF;")
        {
            Radio radio = ServedRadio.OnStandIn(device, type);
            Assert.True(radio.Connect());
            // the poll step that sends this comes after the frequency and mode were read
            if (!Eventually(() => radio.IsConnected && device.Lines.Contains(polled)))
            {
                radio.Close();
                Assert.Fail("not connected: " + string.Join(" | ", device.Lines.Take(20)));
            }
            return radio;
        }

        /// <summary>
        /// A poll cycle of the driver takes about 7 s; what it reads once a cycle is there within 10.
        /// </summary>
        internal static bool Eventually(Func<bool> condition)
        {
            return HrdClient.WaitFor(condition, 10000);
        }

        /// <summary>
        /// Serves the connected radio on the HRD port, waits for the auto-information lines, and
        /// reads and sets the frequency, CW mode and the noise blanker through an HRD client.
        /// </summary>
        internal static void IsServedOnTheHrdPort(StandIn device, Radio radio, HrdIpServer.EmulateVersion version, string[] autoInformation,
            string model, string cwSent, string noiseBlanker, string noiseBlankerSent)
        {
            using (ServedRadio served = new ServedRadio(radio, version))
            {
                served.Start();
                foreach (string line in autoInformation)
                    Assert.True(device.Received(line));
                using (HrdClient client = served.Client())
                {
                    Assert.Equal(model, radio.GetRadio());
                    Assert.Equal("14074000", client.Send("get frequency"));
                    Assert.Equal("Mode: USB", client.Send("get dropdown-text {Mode}"));
                    Assert.Equal("OK", client.Send("set frequency-hz 7100000"));
                    Assert.True(device.Received("RX FA00007100000;"));
                    client.Send("set dropdown Mode CW 1");
                    Assert.True(device.Received(cwSent));
                    client.Send("set button-select " + noiseBlanker + " 1");
                    Assert.True(device.Received(noiseBlankerSent));
                    Assert.True(Eventually(() => client.Send("get frequency") == "7100000"));
                    // a poll answered before the change may show the old state until the next one
                    Assert.True(Eventually(() => client.Send("get dropdown-text {Mode}") == "Mode: CW" && client.Send("get button-select " + noiseBlanker) == "1"));
                }
            }
        }

        [Fact]
        public void TS2000IsServedOnTheHrdPort()
        {
            using (StandIn device = new StandIn("kenwood.py", "019"))
                IsServedOnTheHrdPort(device, Connect(device, Radio.Type.Kenwood), HrdIpServer.EmulateVersion.v5,
                    new[] { "RX AI0;", "RX AI2;" }, "TS-2000", "RX MD3;", "NB", "RX NB1;");
        }

        [Fact]
        public void ReadsAndSetsBothVfosAndFollowsTheRadiosOwnChanges()
        {
            using (StandIn device = new StandIn("kenwood.py", "021"))
            using (Radio radio = Connect(device, Radio.Type.Kenwood))
            {
                Assert.True(Eventually(() => radio.GetFrequencyB() == "7074000"));
                Assert.True(radio.SetFrequencyB("10136000"));
                Assert.True(device.Received("RX FB00010136000;"));
                // turned on the radio itself: auto-information reports it
                device.Control("set FA 00003573000 MD 1");
                Assert.True(Eventually(() => radio.GetFrequency() == "3573000" && radio.GetDropdown("Mode") == "LSB"));
                // A / B swaps the VFOs: the B frequency is now read from FA
                Assert.True(radio.SetButton("A / B", "1"));
                Assert.True(device.Received("RX FR1;"));
                Assert.True(device.Received("RX FT1;"));
                Assert.True(Eventually(() => radio.GetFrequency() == "10136000" && radio.GetFrequencyB() == "3573000"));
            }
        }

        [Fact]
        public void SetsADropdownAndASlider()
        {
            using (StandIn device = new StandIn("kenwood.py", "019"))
            using (Radio radio = Connect(device, Radio.Type.Kenwood))
            {
                Assert.True(Eventually(() => radio.GetSlider("RF Power") == "100"));
                Assert.True(radio.SetSlider("RF Power", "50"));
                Assert.True(device.Received("RX PC050;"));
                Assert.True(radio.SetDropdown("AGC", "Fast (CW)"));
                Assert.True(device.Received("RX GT012;"));
                Assert.True(Eventually(() => radio.GetDropdown("AGC") == "Fast (CW)"));
            }
        }

        [Fact]
        public void ReadsTheSmeterAndTheTxPower()
        {
            using (StandIn device = new StandIn("kenwood.py", "019"))
            {
                device.Control("smeter 25");
                using (Radio radio = Connect(device, Radio.Type.Kenwood))
                {
                    Assert.True(Eventually(() => radio.GetSmeter() == "S9+40,25,30"), radio.GetSmeter());
                    Assert.True(radio.SetButton("TX", "1"));
                    Assert.True(device.Received("RX TX;"));
                    // 20 of the TS-2000's full power scale of 25
                    Assert.True(Eventually(() => radio.GetSmeter().StartsWith("PWR 80 %")), radio.GetSmeter());
                    Assert.True(radio.SetButton("TX", "0"));
                    Assert.True(device.Received("RX RX;"));
                }
            }
        }

        /// <summary>
        /// Switches the connected radio off with PWR, sees it read as off, and back on.
        /// </summary>
        internal static void SwitchesOffAndOn(StandIn device, Radio radio)
        {
            Assert.True(radio.SetButton("PWR", "0"));
            Assert.True(device.Received("POWER off"));
            Assert.True(Eventually(() => radio.GetButton("PWR") == "0" && radio.GetFrequency() == "PWROFF"));
            Assert.True(radio.SetButton("PWR", "1"));
            Assert.True(device.Received("POWER on"));
            Assert.True(Eventually(() => radio.GetButton("PWR") == "1" && radio.GetFrequency() == "14074000"));
        }

        [Fact]
        public void SwitchesTheRadioOffAndOn()
        {
            using (StandIn device = new StandIn("kenwood.py", "019"))
            using (Radio radio = Connect(device, Radio.Type.Kenwood))
                SwitchesOffAndOn(device, radio);
        }

        [Fact]
        public void ConnectSwitchesOnARadioThatIsOff()
        {
            using (StandIn device = new StandIn("kenwood.py", "019 --off"))
            using (Radio radio = Connect(device, Radio.Type.Kenwood))
            {
                Assert.True(device.Received("RX PS1;"));
                Assert.Equal("TS-2000", radio.GetRadio());
                Assert.Equal("14074000", radio.GetFrequency());
            }
        }

        [Fact]
        public void KeysCwTextAndPostsItsElements()
        {
            using (StandIn device = new StandIn("kenwood.py", "019"))
            using (Radio radio = Connect(device, Radio.Type.Kenwood))
            {
                Assert.True(radio.SetMessage("CW", "CQ TEST"));
                Assert.True(device.Received("RX MD3;"));
                Assert.True(device.Received("RX VX1;"));
                Assert.True(device.Received("RX KY CQ TEST" + new string(' ', 17) + ";"));
                Assert.True(device.Received("CW CQ TEST"));
                Assert.True(Eventually(() => radio.GetMessage("Elements").StartsWith("-.-. --.-  - . ... -")));
            }
        }

        [Theory]
        [InlineData("020 --ty 000", "TS-480", "5,200,0 W")]   // TS-480HTX
        [InlineData("020 --ty 002", "TS-480", "5,50,0 W")]    // Japan 50 W
        [InlineData("020 --ty 003", "TS-480", "5,20,0 W")]    // Japan 20 W
        [InlineData("020 --ty 001", "TS-480", "5,100,0 W")]   // TS-480SAT
        [InlineData("099", "ID99", "5,100,0 W")]              // unknown: the generic layout
        public void DetectsTheModelFromItsId(string standIn, string model, string powerRange)
        {
            using (StandIn device = new StandIn("kenwood.py", standIn))
            using (Radio radio = Connect(device, Radio.Type.Kenwood))
            {
                Assert.Equal(model, radio.GetRadio());
                Assert.True(Eventually(() => radio.GetRange("RF Power") == powerRange));
                if (model == "ID99")
                    Assert.Equal("TX,TXd,Tune,Test,ATT,Pre,BC,NB,NR,Split,VOX,Stop,Lock", radio.GetButtons());
            }
        }

        [Fact]
        public void GenericLayoutFollowsTuneAndTxPowerWithoutTheirDropdowns()
        {
            // The generic layout has neither "Auto Tune", "Tx Meter" nor "A / B"; the AC, SM and
            // FR/FT replies still update what it has.
            using (StandIn device = new StandIn("kenwood.py", "099"))
            using (Radio radio = Connect(device, Radio.Type.Kenwood))
            {
                device.Control("set FT 1 AC 111");
                Assert.True(Eventually(() => radio.GetButton("Split") == "1" && radio.GetButton("Tune") == "1"));
                // FT back on FR's VFO ends split
                device.Control("set FT 0");
                Assert.True(Eventually(() => radio.GetButton("Split") == "0"));
                Assert.True(radio.SetButton("TX", "1"));
                Assert.True(Eventually(() => radio.GetSmeter().StartsWith("PWR ")));
                radio.SetButton("TX", "0");
            }
        }
    }
}
