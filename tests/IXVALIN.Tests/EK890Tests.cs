using System.Globalization;
using Xunit;

namespace IXVALIN.Tests
{
    public class EK890Tests
    {
        [Fact]
        public void EK890IsReadAndSetThroughTheHrdPort()
        {
            // the driver's threads run under a comma-decimal culture: "6.0kHz" is still 60 and reads back as "6.0kHz"
            CultureInfo culture = CultureInfo.DefaultThreadCurrentCulture;
            // Threads created from here on default to de-DE, and the finally block restores the
            // previous default so later tests keep theirs.
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
            try
            {
                using (StandIn device = new StandIn("ek890.py", "EK890"))
                {
                    // The radio is left to the served block, and after that block's disposal the
                    // radio is expected to be disconnected.
                    Radio radio = ServedRadio.Connect(device, Radio.Type.EK890);
                    using (ServedRadio served = new ServedRadio(radio, HrdIpServer.EmulateVersion.v5))
                    {
                        served.Start();
                        using (HrdClient client = served.Client())
                        {
                            Assert.True(HrdClient.WaitFor(() => client.Send("get frequency") == "7050000"
                                && client.Send("get dropdown-text {Mode}") == "Mode: USB", 10000));
                            client.Send("set frequency-hz 9580000");
                            Assert.True(device.Received("CMD frequency 9580000"));
                            client.Send("set dropdown Mode AM 0");
                            Assert.True(device.Received("CMD mode AM"));
                            Assert.True(HrdClient.WaitFor(() => client.Send("get frequency") == "9580000"
                                && client.Send("get dropdown-text {Mode}") == "Mode: AM"));
                        }
                        Assert.True(radio.SetDropdown("Filter", "6.0kHz"));
                        // 6.0kHz goes out as 60, the kHz figure times ten.
                        Assert.True(device.Received("CMD bandwidth 60"));
                        Assert.True(radio.SetDropdown("Gain", "MGC"));
                        Assert.True(device.Received("CMD gain 5"));
                        Assert.True(radio.SetSlider("BFO", "-1200"));
                        Assert.True(device.Received("CMD bfo -1200"));
                        Assert.True(radio.SetSlider("PBT", "-300"));
                        Assert.True(device.Received("CMD passband -300"));
                        device.Control("level 45");
                        // all of them are polled back from the receiver
                        Assert.True(HrdClient.WaitFor(() => radio.GetSmeter() == "S9+10,45,120" && radio.GetDropdown("Filter") == "6.0kHz"
                            && radio.GetDropdown("Gain") == "MGC" && radio.GetSlider("BFO") == "-1200" && radio.GetSlider("PBT") == "-300", 10000));
                    }
                    Assert.False(radio.IsConnected);
                }
            }
            finally { CultureInfo.DefaultThreadCurrentCulture = culture; }
        }

        [Fact]
        public void XK858NotchPowerTxAndTune()
        {
            using (StandIn device = new StandIn("ek890.py", "XK858"))
            {
                // Set directly through Radio, with no HRD server started.
                using (Radio radio = ServedRadio.Connect(device, Radio.Type.XK858))
                {
                    Assert.True(radio.SetSlider("Notch", "1500"));
                    // Setting the notch frequency also turns the notch on, and turning it off
                    // keeps 1500 in the command.
                    Assert.True(device.Received("CMD notch 1500 on"));
                    Assert.True(radio.SetButton("Notch", "0"));
                    Assert.True(device.Received("CMD notch 1500 off"));
                    Assert.True(radio.SetDropdown("Power", "100 W"));
                    // The XK858 sends 100 W as power level 1.
                    Assert.True(device.Received("CMD power 1"));
                    Assert.True(radio.SetButton("TX", "1"));
                    Assert.True(device.Received("CMD tx 1"));
                    // while sending, the power out is polled onto the meter
                    Assert.True(HrdClient.WaitFor(() => radio.GetSmeter() == "100 W,4,15" && radio.GetButton("Notch") == "0", 10000));
                    Assert.True(radio.SetButton("TX", "0"));
                    Assert.True(device.Received("CMD tx 0"));
                    Assert.True(radio.SetButton("Tune", "1"));
                    Assert.True(device.Received("CMD tune"));
                    // the tuner reports itself done
                    Assert.True(HrdClient.WaitFor(() => radio.GetButton("Tune") == "0" && radio.GetDropdown("Power") == "100 W", 10000));
                }
            }
        }

        [Fact]
        public void XK852IsReadFromItsStatusLinesAndSetThroughTheHrdPort()
        {
            using (StandIn device = new StandIn("ek890.py", "XK852"))
            {
                Radio radio = ServedRadio.Connect(device, Radio.Type.XK852);
                using (ServedRadio served = new ServedRadio(radio, HrdIpServer.EmulateVersion.v4))
                {
                    served.Start();
                    using (HrdClient client = served.Client())
                    {
                        Assert.True(HrdClient.WaitFor(() => client.Send("get frequency") == "7050000", 10000));
                        client.Send("set frequency-hz 14230000");
                        // 14230000 Hz goes out as 1423000 after *F, in steps of 10 Hz.
                        Assert.True(device.Received("RX *F1423000"));
                        client.Send("set dropdown Mode LSB 2");
                        Assert.True(device.Received("CMD mode LSB"));
                        Assert.True(HrdClient.WaitFor(() => client.Send("get frequency") == "14230000"
                            && client.Send("get dropdown-text {Mode}") == "Mode: LSB"));
                    }
                    Assert.True(radio.SetSlider("BFO", "1700"));
                    Assert.True(device.Received("RX *B12-"));
                    Assert.True(radio.SetDropdown("Power", "500 W"));
                    Assert.True(device.Received("CMD power 3"));
                    Assert.True(radio.SetButton("TX", "1"));
                    Assert.True(device.Received("CMD tx 1"));
                    // Keying TX sets the Modulation status to 1, and unkeying brings it back to 0.
                    Assert.True(HrdClient.WaitFor(() => radio.GetStatus("Modulation") == "1", 10000));
                    Assert.True(radio.SetButton("TX", "0"));
                    Assert.True(device.Received("CMD tx 0"));
                    Assert.True(HrdClient.WaitFor(() => radio.GetStatus("Modulation") == "0", 10000));
                    Assert.True(radio.SetButton("Tune", "1"));
                    // Tune is sent as the raw *Y text rather than as a decoded command.
                    Assert.True(device.Received("RX *Y"));
                    // the BFO is polled back with its sign
                    Assert.True(HrdClient.WaitFor(() => radio.GetDropdown("Power") == "500 W" && radio.GetSlider("BFO") == "1700"));
                    // the radio drops to RX Only by itself (its idle timeout), and that is read back
                    device.Control("power 1");
                    Assert.True(HrdClient.WaitFor(() => radio.GetDropdown("Power") == "RX Only", 10000));
                }
            }
        }
    }
}
