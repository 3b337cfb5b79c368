using System;
using System.IO;
using Xunit;

namespace IXVALIN.Tests
{
    public class RX320Tests
    {
        [Fact]
        public void RX320RestoresItsSavedStateAndIsTunedThroughTheHrdPort()
        {
            // the driver keeps its state in rx320_state.data in the working folder: use a fresh one
            string folder = Path.Combine(Path.GetTempPath(), "rx320-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string workingFolder = Environment.CurrentDirectory;
            // The current directory is process-wide, so the relative name rx320_state.data below
            // resolves inside the fresh folder until finally restores the old one.
            Environment.CurrentDirectory = folder;
            try
            {
                // The first four fields are frequency, mode, AGC and filter width, as the closing
                // checks read them back; the last two hold the Line Out and Speaker slider values.
                File.WriteAllText("rx320_state.data", "7050000,USB,Fast,2400,300,48,60,20");
                using (StandIn device = new StandIn("rx320.py"))
                {
                    // The RX320 is opened at 1200 baud, not the 9600 default of OnStandIn.
                    Radio radio = ServedRadio.OnStandIn(device, Radio.Type.RX320, 1200);
                    using (ServedRadio served = new ServedRadio(radio, HrdIpServer.EmulateVersion.v4))
                    {
                        ServedRadio.Connect(radio);
                        // Each expected line doubles as the assertion message, so a failure names
                        // the command that never arrived.
                        foreach (string line in new[] { "CMD mode USB", "CMD agc fast", "CMD filter 2400", "CMD line-out 25", "CMD speaker 50", "RX 58 0D" })
                            Assert.True(device.Received(line), line);
                        // FindLast picks the most recent frequency command, so only the final one
                        // sent during connect has to carry the saved 7050000.
                        Assert.EndsWith("CMD frequency 7050000", device.Lines.FindLast(l => l.StartsWith("CMD frequency")));
                        served.Start();
                        using (HrdClient client = served.Client())
                        {
                            Assert.Equal("7050000", client.Send("get frequency"));
                            Assert.Equal("Mode: USB", client.Send("get dropdown-text {Mode}"));
                            client.Send("set dropdown Mode LSB 2");
                            Assert.True(device.Received("CMD mode LSB"));
                            // the driver drops what is asked while it still sends the last request
                            Assert.True(HrdClient.WaitFor(() => !radio.RadioSetState.IsDirty));
                            client.Send("set frequency-hz 3650000");
                            Assert.True(device.Received("CMD frequency 3650000"));
                            Assert.True(HrdClient.WaitFor(() => client.Send("get frequency") == "3650000"
                                && client.Send("get dropdown-text {Mode}") == "Mode: LSB"));
                        }
                        // The client is closed here; the remaining settings go straight through
                        // Radio, each after the previous one has been sent.
                        Assert.True(HrdClient.WaitFor(() => !radio.RadioSetState.IsDirty));
                        Assert.True(radio.SetDropdown("AGC", "Medium"));
                        Assert.True(device.Received("CMD agc medium"));
                        Assert.True(HrdClient.WaitFor(() => !radio.RadioSetState.IsDirty));
                        // widths snap to the radio's filters
                        Assert.True(radio.SetSlider("Filter Width", "1790"));
                        // Example: a width of 1790 goes out as 1800, which is also what the state
                        // file keeps.
                        Assert.True(device.Received("CMD filter 1800"));
                        Assert.True(HrdClient.WaitFor(() => !radio.RadioSetState.IsDirty));
                        Assert.True(radio.SetSlider("Line Out", "100"));
                        // Slider values are not sent as they stand: Line Out 100 goes out as 0 and
                        // Speaker 50 as 32, while the file keeps 100 and 50.
                        Assert.True(device.Received("CMD line-out 0"));
                        Assert.True(HrdClient.WaitFor(() => !radio.RadioSetState.IsDirty));
                        Assert.True(radio.SetSlider("Speaker", "50"));
                        Assert.True(device.Received("CMD speaker 32"));
                        Assert.True(HrdClient.WaitFor(() => !radio.RadioSetState.IsDirty));
                        // Pre lifts the line out by 12 %, which is not saved
                        Assert.True(radio.SetButton("Pre", "1"));
                        Assert.True(device.Received("CMD line-out 8"));
                        // the S-meter is polled with "X"
                        Assert.True(HrdClient.WaitFor(() => radio.GetSmeter() == "S8,108,255", 10000));
                        device.Control("signal 1100");
                        Assert.True(HrdClient.WaitFor(() => radio.GetSmeter() == "S9+50,240,255", 10000));
                    }
                }
                // and saves it for the next start
                Assert.StartsWith("3650000,LSB,Medium,1800,", File.ReadAllText("rx320_state.data"));
                Assert.EndsWith(",100,50", File.ReadAllText("rx320_state.data"));
            }
            finally
            {
                Environment.CurrentDirectory = workingFolder;
                // Deleted recursively along with the state file.
                Directory.Delete(folder, true);
            }
        }
    }
}
