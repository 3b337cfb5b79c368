using Xunit;

namespace IXVALIN.Tests
{
    public class SDRRadioTests
    {
        [Fact]
        public void SDRRadioIsServedOnTheHrdPortAgainstItsStandIn()
        {
            using (StandIn device = new StandIn("sdrradio.py"))
            {
                Radio radio = ServedRadio.OnStandIn(device, Radio.Type.SDRRadio);
                using (ServedRadio served = new ServedRadio(radio, HrdIpServer.EmulateVersion.v4))
                {
                    served.Start();
                    Assert.True(radio.Connect());
                    using (HrdClient client = served.Client())
                    {
                        Assert.True(HrdClient.WaitFor(() => client.Send("get frequency") == "7074000", 10000));
                        Assert.True(HrdClient.WaitFor(() => client.Send("get dropdown-text {Mode}").Contains("USB"), 10000));
                        Assert.Equal("OK", client.Send("set frequency-hz 14074000"));
                        Assert.True(device.Received("RX FA00014074000;"));
                        client.Send("set dropdown Mode CW(u) 3");
                        Assert.True(device.Received("RX MD3;"));
                        Assert.True(radio.SetDropdown("Filter", "800 Hz"));
                        // The command is not written from the label: choosing 800 Hz sends SH900.
                        Assert.True(device.Received("RX SH900;"));
                        Assert.True(HrdClient.WaitFor(() => client.Send("get frequency") == "14074000"));
                    }
                }
            }
        }
    }
}
