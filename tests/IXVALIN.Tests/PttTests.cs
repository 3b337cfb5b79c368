/*
 * Checks the serial-line keying and detection radio types against modemline.py, a StandIn script
 * that logs its modem control lines as LINES entries and can raise its input lines on request. The
 * COMPTT tests key RTS, or a reversed DTR, through the HRD port and Radio setters. This includes a
 * DTMF message, which keys the line once around its tones. CTSDETECT and PTTDetect go the other
 * way, turning input line changes into the TX state and into PTTOn and PTTOff events. Two tests
 * need no device: one reads and plays the DTMF wave resources, and the other samples
 * SineWaveOscillator and starts the side tone where no audio output exists.
 */
using System;
using System.IO;
using System.Threading;
using System.Xml;
using Xunit;

namespace IXVALIN.Tests
{
    public class PttTests
    {
        /// <summary>
        /// Builds the radio's XML settings: the type goes in as its enum number, and extra is
        /// pasted in raw before the closing tag, so it must be well-formed elements or LoadXml
        /// throws.
        /// </summary>
        internal static RadioConfig Config(Radio.Type type, string port, string extra = "")
        {
            XmlDocument xml = new XmlDocument();
            xml.LoadXml("<Radio><Type>" + (int)type + "</Type><SerialPort>" + port + "</SerialPort><SerialRate>9600</SerialRate>" + extra + "</Radio>");
            return new RadioConfig(xml);
        }

        private static Radio Connect(RadioConfig config)
        {
            // The 5000 passed by name is the connect timeout in milliseconds.
            return ServedRadio.Connect(new Radio(config), timeoutMs: 5000);
        }

        [Fact]
        public void COMPTTKeysTheLineFromTheHrdPortAndPlaysDTMF()
        {
            using (StandIn device = new StandIn("modemline.py"))
            {
                // Fixed RX and TX frequencies are set, so the frequency the HRD port shows depends
                // only on whether the line is keyed.
                Radio radio = Connect(Config(Radio.Type.COMPTT, device.Port, "<StaticFreqRX>146520000</StaticFreqRX><StaticFreqTX>147120000</StaticFreqTX>"));
                using (ServedRadio served = new ServedRadio(radio, HrdIpServer.EmulateVersion.v4))
                {
                    served.Start();
                    using (HrdClient client = served.Client())
                    {
                        client.Send("set button-select TX 1");
                        Assert.True(device.Received("LINES rts=1"));
                        // while keyed the TX frequency is shown
                        Assert.True(HrdClient.WaitFor(() => client.Send("get frequency") == "147120000"));
                        client.Send("set button-select TX 0");
                        // The last line is checked, so the wait needs the unkeyed state logged
                        // after this key and not any matching entry from before it.
                        Assert.True(HrdClient.WaitFor(() => device.Lines[device.Lines.Count - 1] == "LINES rts=0 dtr=0"));
                    }
                    // before marks the log length, so that only the lines caused by the DTMF
                    // message are compared below.
                    int before = device.Lines.Count;
                    Assert.True(radio.SetMessage("DTMF", "12#*D"));
                    // Exactly two new lines with TX back at 0 means the line is keyed once for the
                    // whole string 12#*D, not once per tone.
                    Assert.True(HrdClient.WaitFor(() => device.Lines.Count >= before + 2 && radio.GetButton("TX") == "0"));
                    Assert.Equal(new[] { "LINES rts=1 dtr=0", "LINES rts=0 dtr=0" }, device.Lines.GetRange(before, 2));
                    // The DTMF message reads empty again once its tones have played.
                    Assert.True(HrdClient.WaitFor(() => radio.GetMessage("DTMF") == ""));
                    // in Test the line stays put while TX shows
                    Assert.True(radio.SetButton("Test", "1"));
                    Assert.True(HrdClient.WaitFor(() => radio.GetButton("Test") == "1"));
                    Assert.True(radio.SetButton("TX", "1"));
                    Assert.True(HrdClient.WaitFor(() => radio.GetButton("TX") == "1"));
                    // The pause gives any keying write time to reach the log; the count must still
                    // stand at the two DTMF lines.
                    Thread.Sleep(300);
                    Assert.Equal(before + 2, device.Lines.Count);
                }
            }
        }

        [Fact]
        public void COMPTTKeysDTRReversed()
        {
            using (StandIn device = new StandIn("modemline.py"))
            {
                // DTR with the reversed flag inverts the pin: keying drives it low and unkeyed
                // holds it high.
                using (Radio radio = Connect(Config(Radio.Type.COMPTT, device.Port, "<SerialPTTPin>DTR</SerialPTTPin><SerialPTTPinReversed>True</SerialPTTPinReversed>")))
                {
                    // unkeyed from the connect on: the reversed line sits high
                    Assert.True(device.Received("LINES rts=0 dtr=1"));
                    // TX reads 0 even though the pin sits high, because the button shows the keyed
                    // state, not the pin level.
                    Assert.Equal("0", radio.GetButton("TX"));
                    Assert.True(radio.SetButton("TX", "1"));
                    Assert.True(HrdClient.WaitFor(() => device.Lines[device.Lines.Count - 1] == "LINES rts=0 dtr=0"));
                    Assert.True(radio.SetButton("TX", "0"));
                    Assert.True(HrdClient.WaitFor(() => device.Lines[device.Lines.Count - 1] == "LINES rts=0 dtr=1"));
                }
            }
        }

        [Fact]
        public void EveryToneResourceIsAWave()
        {
            // Seventeen resources are checked: the sixteen DTMF keys and SolidTone. The string
            // played after the loop ends in x, which has no tone among them, and the call is still
            // expected to return.
            foreach (string name in new[] { "DTMF0", "DTMF1", "DTMF2", "DTMF3", "DTMF4", "DTMF5", "DTMF6", "DTMF7", "DTMF8", "DTMF9",
                "DTMFA", "DTMFB", "DTMFC", "DTMFD", "DTMFPOUND", "DTMFSTAR", "SolidTone" })
            {
                using (Stream sound = new System.Resources.ResourceManager("IXVALIN.Properties.Resources", typeof(Radio).Assembly).GetStream(name))
                {
                    Assert.NotNull(sound);
                    // Bytes 0 to 3 of a RIFF file hold RIFF and bytes 8 to 11 the form type, WAVE
                    // here; bytes 4 to 7 are the chunk size and are not checked.
                    byte[] head = new byte[12];
                    sound.Read(head, 0, 12);
                    Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(head, 0, 4));
                    Assert.Equal("WAVE", System.Text.Encoding.ASCII.GetString(head, 8, 4));
                }
            }
            // each tone plays in turn and the call returns when all have played
            Radio.PlayDTMFTones("0123456789ABCD*#x");
        }

        [Fact]
        public void CTSDETECTAndPTTDetectFollowTheLines()
        {
            using (StandIn device = new StandIn("modemline.py"))
            {
                // CTS already raised at connect reads TX
                device.Control("lines cts=1");
                // The test waits for the script's OK so that CTS is already high when the radio
                // opens the port, and the first read must give TX 1 without any change to trigger
                // it.
                Assert.True(device.Received("OK lines"));
                using (Radio radio = Connect(Config(Radio.Type.CTSDETECT, device.Port)))
                {
                    Assert.True(HrdClient.WaitFor(() => radio.GetButton("TX") == "1"));
                    device.Control("lines cts=0");
                    Assert.True(HrdClient.WaitFor(() => radio.GetButton("TX") == "0"));
                }
            }
            using (StandIn device = new StandIn("modemline.py"))
            {
                // The detector watches DSR only. The cts=1 raised before DSR must not count, which
                // is why on is checked to be exactly 1 after DSR has gone up and down.
                PTTDetect detect = new PTTDetect(new ComPort(device.Port), PTTDetect.PTTPin.DSR, true);
                int on = 0, off = 0;
                detect.PTTOn += (s, e) => on++;
                detect.PTTOff += (s, e) => off++;
                Assert.True(detect.Start());
                // Start is expected to raise RTS on the port it opens.
                Assert.True(device.Received("LINES rts=1"));
                device.Control("lines cts=1");
                device.Control("lines dsr=1");
                Assert.True(HrdClient.WaitFor(() => on == 1));
                device.Control("lines dsr=0");
                Assert.True(HrdClient.WaitFor(() => off == 1));
                Assert.Equal(1, on);
                detect.Stop();
                // a port that can't be opened is reported
                Assert.False(new PTTDetect(new ComPort(device.Port + "x"), PTTDetect.PTTPin.DSR).Start());
            }
        }

        [Fact]
        public void SideToneHasTheAskedFrequencyAndFailsQuietlyWithoutADevice()
        {
            // 8000 samples at an 8000 Hz rate make one second of tone, so a 600 Hz wave crosses
            // zero upward about 600 times.
            SineWaveOscillator osc = new SineWaveOscillator(8000) { Frequency = 600, Amplitude = 10000 };
            short[] samples = new short[8000];
            Assert.Equal(8000, osc.Read(samples, 0, 8000));
            int rising = 0;
            // An upward crossing is a negative sample followed by one at or above zero; where the
            // wave starts and stops can move the count by one either way, hence 599 to 601.
            for (int i = 1; i < samples.Length; i++)
                if (samples[i - 1] < 0 && samples[i] >= 0) rising++;
            Assert.InRange(rising, 599, 601);
            // no Windows audio here: the device thread ends, the process goes on
            SineWaveOscillator.PlaySineWave(600);
            // Half a second gives the player thread time to start and end before the tone is
            // stopped.
            Thread.Sleep(500);
            SineWaveOscillator.StopSineWave();
        }
    }
}
