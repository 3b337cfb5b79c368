using Xunit;

namespace IXVALIN.Tests
{
    public class FoundationTests
    {
        [Theory]
        [InlineData(HrdIpServer.EmulateVersion.v4)]
        [InlineData(HrdIpServer.EmulateVersion.v5)]
        public void DummyRadioIsServedOnTheHrdPort(HrdIpServer.EmulateVersion version)
        {
            // The dummy configuration needs no port, so the same test runs for v4 text lines and
            // v5 frames.
            Radio radio = new Radio(RadioConfig.NewDummy);
            using (ServedRadio served = new ServedRadio(radio, version))
            {
                served.Start();
                Assert.True(radio.Connect());
                Assert.True(HrdClient.WaitFor(() => radio.IsConnected && radio.GetFrequency() != ""));
                using (HrdClient client = served.Client())
                {
                    Assert.Equal(radio.GetFrequency(), client.Send("get frequency"));
                    Assert.Equal("OK", client.Send("set frequency-hz 7100000"));
                    Assert.True(HrdClient.WaitFor(() => client.Send("get frequency") == "7100000"));
                    // Spaces become ~ so the check passes whether the reply spells the button VFO
                    // A or VFO~A.
                    Assert.Contains("VFO~A", client.Send("get buttons").Replace(" ", "~"));
                    Assert.Equal("OK", client.Send("set button-select NB 1"));
                    Assert.True(HrdClient.WaitFor(() => client.Send("get button-select NB") == "1"));
                    // a ky-command without a PTT part used to end the session
                    client.Send("set ky-command {CQ}");
                    // This read shows the session still answers after the ky-command, with its
                    // frequency unchanged.
                    Assert.Equal("7100000", client.Send("get frequency"));
                }
            }
            // Leaving the served block disconnects the radio as well.
            Assert.False(radio.IsConnected);
        }

        [Fact]
        public void RadioRaisesConnectedAndChangeEvents()
        {
            Radio radio = new Radio(RadioConfig.NewDummy);
            bool connected = false;
            string frequency = null, warning = null;
            // Handlers are attached before Connect so the Connected event cannot go unseen.
            radio.Connected += (s, e) => connected = true;
            radio.Frequency += (s, e) => frequency = e.Data;
            radio.Warning += (s, e) => warning = e.Data;
            radio.Connect();
            try
            {
                Assert.True(HrdClient.WaitFor(() => connected));
                Assert.True(radio.SetFrequency("14074000"));
                Assert.True(HrdClient.WaitFor(() => frequency == "14074000"));
                // 14.074 is rejected because frequencies are whole hertz, as isValidFreq below
                // also requires.
                Assert.False(radio.SetFrequency("14.074"));
                Assert.False(radio.SetButton("No Such Button", "1"));
                // A flagged warning reaches the Warning event asynchronously, hence the wait.
                radio.RadioState.FlagWarning("low battery");
                Assert.True(HrdClient.WaitFor(() => warning == "low battery"));
            }
            finally { radio.Close(); }
        }

        [Fact]
        public void CommaSeparatedValuesRules()
        {
            // An empty string gives no entries, not one empty entry, while a trailing comma does
            // give a trailing empty one.
            Assert.Empty(CommaSeparatedValues.Split(""));
            Assert.Equal(new[] { "USB", "LSB", "" }, CommaSeparatedValues.Split("USB,LSB,"));
            Assert.Equal("LSB", CommaSeparatedValues.ElementAt("USB,LSB", 1));
            // Indexes past either end give null instead of throwing.
            Assert.Null(CommaSeparatedValues.ElementAt("USB,LSB", 2));
            Assert.Null(CommaSeparatedValues.ElementAt("USB,LSB", -1));
            Assert.Equal(1, CommaSeparatedValues.KeyFrom("USB,LSB", "LSB"));
            Assert.Equal(-1, CommaSeparatedValues.KeyFrom("USB,LSB", "CW"));
            Assert.Equal(0, CommaSeparatedValues.Count(""));
            Assert.True(CommaSeparatedValues.Contains("USB,LSB", "USB"));
            // Contains matches whole entries only, so US is not found in USB.
            Assert.False(CommaSeparatedValues.Contains("USB,LSB", "US"));
            Assert.Equal("a,b", CommaSeparatedValues.FromStringArray(new[] { "a", "b" }));
        }

        [Fact]
        public void RadioStaticsRules()
        {
            Assert.Equal(50, CommaSeparatedValues.Count(Radio.ListCTCSS));
            Assert.Equal("67.0 Hz", CommaSeparatedValues.ElementAt(Radio.ListCTCSS, 0));
            Assert.Equal("254.1 Hz", CommaSeparatedValues.ElementAt(Radio.ListCTCSS, 49));
            Assert.Equal(104, CommaSeparatedValues.Count(Radio.ListDCS));
            // On a maximum of 255, raw 128 reads S9 and raw 255 reads S9+60; a raw value above the
            // maximum, such as 400, reads the same as the maximum.
            Assert.Equal("S0", Radio.SmeterRawToStr(0, 255));
            Assert.Equal("S9", Radio.SmeterRawToStr(128, 255));
            Assert.Equal("S9+60", Radio.SmeterRawToStr(255, 255));
            Assert.Equal("S9+60", Radio.SmeterRawToStr(400, 255));
            // The text depends on the maximum: on 100, raw 28 reads S5 and raw 68 reads S9+20.
            Assert.Equal("S5", Radio.SmeterRawToStr(28, 100));
            Assert.Equal("S9+20", Radio.SmeterRawToStr(68, 100));
            Assert.Equal("7.1", Radio.ConvertFreq(Radio.FreqFormat.Hertz, Radio.FreqFormat.MHz, "7100000"));
            // Only positive whole numbers of hertz are valid; zero, a sign, a decimal point or an
            // empty string fail.
            Assert.True(Radio.isValidFreq("7100000"));
            Assert.False(Radio.isValidFreq("0"));
            Assert.False(Radio.isValidFreq("-7100000"));
            Assert.False(Radio.isValidFreq("7.1"));
            Assert.False(Radio.isValidFreq(""));
        }
    }
}
