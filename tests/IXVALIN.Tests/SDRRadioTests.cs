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
                Radio radio = new Radio(RadioConfig.NewRadio((int)Radio.Type.SDRRadio, device.Port, 9600, false, false));
                HrdIpServer server = new HrdIpServer(radio, HrdIpServer.EmulateVersion.v4);
                int port = HrdClient.FreePort();
                try
                {
                    Assert.True(server.Start(port));
                    Assert.True(radio.Connect());
                    using (HrdClient client = new HrdClient(port, HrdIpServer.EmulateVersion.v4))
                    {
                        Assert.True(HrdClient.WaitFor(() => client.Send("get frequency") == "7074000", 10000));
                        Assert.True(HrdClient.WaitFor(() => client.Send("get dropdown-text {Mode}").Contains("USB"), 10000));
                        Assert.Equal("OK", client.Send("set frequency-hz 14074000"));
                        Assert.True(device.Received("RX FA00014074000;"));
                        client.Send("set dropdown Mode CW(u) 3");
                        Assert.True(device.Received("RX MD3;"));
                        Assert.True(HrdClient.WaitFor(() => client.Send("get frequency") == "14074000"));
                    }
                }
                finally
                {
                    server.Stop();
                    radio.Close();
                }
            }
        }
    }
}
