/*
 * Tests the TS990 driver against kenwood.py, mostly started with ID 022. It reuses Connect,
 * Eventually, IsServedOnTheHrdPort and SwitchesOffAndOn from KenwoodTests through the static
 * using. Connect is passed Polled, so it returns only once the driver has reached the poll step
 * after the modes are read. Unlike the generic Kenwood driver, CW goes out as an OM command, the
 * noise blanker is NB1, and the HRD server emulates v4.
 */
using System.Linq;
using Xunit;
using static IXVALIN.Tests.KenwoodTests;

namespace IXVALIN.Tests
{
    /// <summary>
    /// The TS990 driver (Radio.Type.TS990) against stubs/kenwood.py started as a TS-990 (ID 022).
    /// </summary>
    public class TS990Tests
    {
        // the poll step after the one that reads the modes
        private const string Polled = "RX TF0;";

        [Fact]
        public void TS990IsServedOnTheHrdPort()
        {
            // Here the radio sends only AI2 at connect, and CW and NB1 show up as RX OM03; and RX
            // NB101;.
            using (StandIn device = new StandIn("kenwood.py", "022"))
                IsServedOnTheHrdPort(device, Connect(device, Radio.Type.TS990, Polled), HrdIpServer.EmulateVersion.v4,
                    new[] { "RX AI2;" }, "TS-990", "RX OM03;", "NB1", "RX NB101;");
        }

        [Fact]
        public void ReadsAndSetsBothVfosAndTheSubMode()
        {
            using (StandIn device = new StandIn("kenwood.py", "022"))
            using (Radio radio = Connect(device, Radio.Type.TS990, Polled))
            {
                // Read at once rather than through Eventually, since Connect has already waited
                // past the poll step named by Polled.
                Assert.Equal("7074000", radio.GetFrequencyB());
                Assert.True(radio.SetFrequencyB("10136000"));
                Assert.True(device.Received("RX FB00010136000;"));
                Assert.True(radio.SetDropdown("Mode(s)", "USB-D1"));
                // USB-D1 on the Mode(s) dropdown goes out as an OM command for the sub side, OM1D.
                Assert.True(device.Received("RX OM1D;"));
                // turned on the radio itself: auto-information reports it
                device.Control("set FA 00003573000 OM0 1 OM1 5");
                Assert.True(Eventually(() => radio.GetFrequency() == "3573000" && radio.GetDropdown("Mode") == "LSB" && radio.GetDropdown("Mode(s)") == "AM"));
            }
        }

        [Fact]
        public void SetsADropdownAndASlider()
        {
            using (StandIn device = new StandIn("kenwood.py", "022"))
            using (Radio radio = Connect(device, Radio.Type.TS990, Polled))
            {
                Assert.True(radio.SetSlider("RF Power", "50"));
                Assert.True(device.Received("RX PC050;"));
                Assert.True(radio.SetDropdown("Ant", "Two"));
                // Choosing Two on Ant sends AN00299.
                Assert.True(device.Received("RX AN00299;"));
                // the radio's own answer to the next poll keeps it
                device.Control("set PC 075");
                Assert.True(Eventually(() => radio.GetSlider("RF Power") == "75" && radio.GetDropdown("Ant") == "Two"));
            }
        }

        [Fact]
        public void ReadsTheSmeterTheRadioSendsByItself()
        {
            using (StandIn device = new StandIn("kenwood.py", "022"))
            using (Radio radio = Connect(device, Radio.Type.TS990, Polled))
            {
                Assert.True(Eventually(() => radio.GetSmeter() == "S3,12,65"));
                device.Control("smeter 30");
                Assert.True(Eventually(() => radio.GetSmeter() == "S8,30,65"));
                // The driver never asks for the meter with SM0; every reading comes from what the
                // radio sends on its own.
                Assert.DoesNotContain("RX SM0;", device.Lines);
            }
        }

        [Fact]
        public void SwitchesTheRadioOffAndOn()
        {
            using (StandIn device = new StandIn("kenwood.py", "022"))
            using (Radio radio = Connect(device, Radio.Type.TS990, Polled))
                SwitchesOffAndOn(device, radio);
        }

        [Fact]
        public void ConnectSwitchesOnARadioThatIsOff()
        {
            using (StandIn device = new StandIn("kenwood.py", "022 --off"))
            using (Radio radio = Connect(device, Radio.Type.TS990, Polled))
            {
                Assert.True(device.Received("RX PS1;"));
                Assert.Equal("14074000", radio.GetFrequency());
            }
        }

        [Fact]
        public void KeysCwTextAndPostsItsElements()
        {
            using (StandIn device = new StandIn("kenwood.py", "022"))
            using (Radio radio = Connect(device, Radio.Type.TS990, Polled))
            {
                Assert.True(radio.SetMessage("CW", "CQ TEST"));
                // The text is padded to 24 characters: the 7 of CQ TEST plus 17 spaces.
                Assert.True(device.Received("RX KY CQ TEST" + new string(' ', 17) + ";"));
                Assert.True(device.Received("CW CQ TEST"));
                Assert.True(Eventually(() => radio.GetMessage("Elements").StartsWith("-.-. --.-  - . ... -")));
            }
        }

        [Fact]
        public void FollowsTheLockSwitchedOffAtTheRadio()
        {
            using (StandIn device = new StandIn("kenwood.py", "022"))
            using (Radio radio = Connect(device, Radio.Type.TS990, Polled))
            {
                // LK 10 reads as Lock on and LK 00 as Lock off.
                device.Control("set LK 10");
                Assert.True(Eventually(() => radio.GetButton("Lock") == "1"));
                device.Control("set LK 00");
                Assert.True(Eventually(() => radio.GetButton("Lock") == "0"));
                // no longer refused as locked
                Assert.True(radio.SetFrequency("7100000"));
                Assert.True(device.Received("RX FA00007100000;"));
            }
        }

        [Fact]
        public void AcceptsOnlyATS990()
        {
            // ID 019 is the TS-2000 seen in KenwoodTests, opened here at 115200 baud.
            using (StandIn device = new StandIn("kenwood.py", "019"))
            using (Radio radio = ServedRadio.OnStandIn(device, Radio.Type.TS990, 115200))
            {
                // Connect itself still succeeds; only the ID reply shows that this is the wrong
                // model.
                Assert.True(radio.Connect());
                Assert.True(device.Received("RX ID;"));
                // Within 1.5 s the driver neither reports the radio connected nor turns on
                // auto-information, so it stops after asking for the ID.
                Assert.False(HrdClient.WaitFor(() => radio.IsConnected || device.Lines.Contains("RX AI2;"), 1500));
            }
        }
    }
}
