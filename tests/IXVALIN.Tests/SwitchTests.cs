/*
 * Each test builds a Radio of one switch type from XML that points at a serial StandIn running
 * switches.py, serves it over HRD v4, connects, and hands the StandIn and an HRD client to a body.
 * The body lists the buttons, presses some, and checks the relay lines the StandIn records or the
 * states read back. Run disposes the client, then the ServedRadio (which stops the server and
 * closes the radio), then the StandIn. One test drives a driver directly without Radio, and the
 * Denkovi42Exclusive test uses no serial StandIn and checks console output instead.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace IXVALIN.Tests
{
    /// <summary>
    /// Each switch driver through Radio and the HRD server against its stand-in (stubs/switches.py,
    /// or the MCP2200 stand-in library): the client lists the buttons, presses one, the stand-in
    /// switches the relay and, where the device reports state, the state reads back.
    /// </summary>
    public class SwitchTests
    {
        /// <summary>
        /// When device is null no StandIn is started: standIn is null, the SerialPort element is
        /// empty, and the body receives null. A using block accepts a null resource.
        /// </summary>
        private static void Run(Radio.Type type, string device, string names, Action<StandIn, HrdClient> body, string frontPanel = null)
        {
            using (StandIn standIn = device == null ? null : new StandIn("switches.py", device))
            {
                // The frontPanel command reaches the StandIn before the driver exists; waiting for
                // its RELAYS line makes sure the change is in place before Connect.
                if (frontPanel != null)
                {
                    // a relay switched by hand before the program starts
                    standIn.Control(frontPanel);
                    Assert.True(standIn.Received("RELAYS"));
                }
                XmlDocument xml = new XmlDocument();
                xml.LoadXml("<Radio><Type>" + (int)type + "</Type><SerialPort>" + (standIn == null ? "" : standIn.Port) +
                    "</SerialPort><SerialRate>9600</SerialRate>" + (names == null ? "" : "<Names>" + names + "</Names>") + "</Radio>");
                Radio radio = new Radio(new RadioConfig(xml));
                using (ServedRadio served = new ServedRadio(radio, HrdIpServer.EmulateVersion.v4))
                {
                    // The server is started before Connect, and the body runs only after
                    // IsConnected turns true within 10 s.
                    served.Start();
                    Assert.True(radio.Connect());
                    using (HrdClient client = served.Client())
                    {
                        Assert.True(HrdClient.WaitFor(() => radio.IsConnected, 10000));
                        body(standIn, client);
                    }
                }
            }
        }

        private static void Press(HrdClient client, string button, string data = "1")
        {
            // HRD button names carry '~' for spaces, so "SW 3" is sent as SW~3. Data "1" presses
            // and "0" releases, and the server must answer OK.
            Assert.Equal("OK", client.Send("set button-select " + button.Replace(' ', '~') + " " + data));
        }

        private static bool Reads(HrdClient client, string button, string value)
        {
            // States read back from the device lag behind a press, so the reply is polled for up
            // to 10 s.
            return HrdClient.WaitFor(() => client.Send("get button-select " + button.Replace(' ', '~')) == value, 10000);
        }

        [Fact]
        public void Adr2200SwitchesOneOfTheFirstFourAndReadsTheRelaysBack()
        {
            Run(Radio.Type.ADR2200, "adr2200", null, (device, client) =>
            {
                Assert.Equal("SW 1,SW 2,SW 3,SW 4,SW 5,SW 6,SW 7,SW 8", client.Send("get buttons"));
                // none of SW 1-4 on: the driver switches SW 1 on
                Assert.True(device.Received("RELAYS 10000000"));
                // Pressing SW 3 switches SW 1 off, leaving only SW 3 on among the first four.
                Press(client, "SW 3");
                Assert.True(device.Received("RELAYS 00100000"));
                Assert.True(Reads(client, "SW 1", "0"));
            });
        }

        [Fact]
        public void Adr2200DisposedWhileConnectedClosesItsPort()
        {
            using (StandIn standIn = new StandIn("switches.py", "adr2200"))
            {
                // The driver is built directly: set.connect true asks it to connect, and state
                // receives isConnected.
                RadioData state = new RadioData(), set = new RadioData { connect = true };
                Drivers.Switch.ADR2200 driver = new Drivers.Switch.ADR2200(RadioConfig.NewRadio((int)Radio.Type.ADR2200, standIn.Port, 9600, false, false), state, set, false);
                Assert.True(HrdClient.WaitFor(() => state.isConnected, 10000));
                driver.Dispose();
                // This is checked straight after Dispose without waiting, so Dispose must clear
                // isConnected before it returns.
                Assert.False(state.isConnected);
            }
        }

        [Fact]
        public void ComSwitchSelectsOneLineOfThreeUnderItsNames()
        {
            Run(Radio.Type.COMSWITCH3, "comswitch", "Yagi,Dipole,Loop", (device, client) =>
            {
                Assert.Equal("Yagi,Dipole,Loop", client.Send("get buttons"));
                // Each name drives one line: at connect only RTS is on for Yagi, and Dipole turns
                // on DTR alone.
                Assert.True(device.Received("LINES break=0 dtr=0 rts=1"));
                Press(client, "Dipole");
                Assert.True(device.Received("LINES break=0 dtr=1 rts=0"));
                Press(client, "Loop");
                // TD is a break on the data line (under mono a break of 0.25 s)
                Assert.True(device.Received("LINES break=1 dtr=0 rts=0"));
                Assert.True(Reads(client, "Dipole", "0"));
            });
        }

        [Fact]
        public void EdcSc2rSwitchesARelayAndReadsAHandSwitchedOneBack()
        {
            Run(Radio.Type.EDCSC2R, "edcsc2r", null, (device, client) =>
            {
                Assert.StartsWith("PWR1,PWR2,PWR3,PWR4,SW1", client.Send("get buttons"));
                Press(client, "SW2");
                Assert.True(device.Received("RELAYS 01000000"));
                // A change made at the StandIn with "set 5 1" must show on PWR1.
                device.Control("set 5 1");
                Assert.True(Reads(client, "PWR1", "1"));
            });
        }

        [Fact]
        public void Kat500SelectsAnAntennaAndFollowsTheTuner()
        {
            Run(Radio.Type.KAT500, "kat500", null, (device, client) =>
            {
                Assert.Equal("Tune,AUTO,MAN,BYP,Ant1,Ant2,Ant3,Fault,PWR", client.Send("get buttons"));
                Assert.True(Reads(client, "AUTO", "1"));
                Press(client, "Ant2");
                Assert.True(device.Received("STATE AN2"));
                // A change made at the StandIn must turn Ant3 on and Ant2 off in the states read
                // back.
                device.Control("ant 3");
                Assert.True(Reads(client, "Ant3", "1"));
                Assert.True(Reads(client, "Ant2", "0"));
            });
        }

        [Fact]
        public void KmtronicKeepsOneOfTheFirstFourOn()
        {
            Run(Radio.Type.KMTRONIC, "kmtronic", null, (device, client) =>
            {
                Assert.Equal("SW 1,SW 2,SW 3,SW 4,SW 5,SW 6,SW 7,SW 8", client.Send("get buttons"));
                Assert.True(device.Received("RELAYS 10000000"));
                Press(client, "SW 3");
                Assert.True(device.Received("RELAYS 00100000"));
                // SW 6, outside the first four, is added to SW 3 rather than replacing it.
                Press(client, "SW 6");
                Assert.True(device.Received("RELAYS 00100100"));
            });
        }

        [Fact]
        public void LdgSelectsAnAntennaAndReadsTheTunerBack()
        {
            Run(Radio.Type.LDG, "ldg", null, (device, client) =>
            {
                Assert.StartsWith("ANT1,ANT2,BYP,AUTO,Manual", client.Send("get buttons"));
                // BYP and ANT2 are on as read from the tuner; once BYP reads 1, ANT2 is read once
                // without polling.
                Assert.True(Reads(client, "BYP", "1"));
                Assert.Equal("1", client.Send("get button-select ANT2"));
                Press(client, "ANT1");
                Assert.True(device.Received("STATE antenna=1"));
                Assert.True(Reads(client, "ANT2", "0"));
            });
        }

        [Fact]
        public void NumatoFourSwitchesKeepsExactlyOneRelayOn()
        {
            Run(Radio.Type.NUMATO4, "numato", null, (device, client) =>
            {
                Assert.Equal("SW 1,SW 2,SW 3,SW 4", client.Send("get buttons"));
                // relay 3, left on from before, is switched off at connect
                Assert.True(HrdClient.WaitFor(() => device.Lines.Last(l => l.StartsWith("RELAYS")) == "RELAYS 10000000", 10000));
                Press(client, "SW 2");
                Assert.True(device.Received("RELAYS 01000000"));
                // a release switches the pressed relay on again, the others off
                Press(client, "SW 2", "0");
                // Waiting for a second such line makes sure the release has been handled before
                // the last RELAYS line is checked.
                Assert.True(HrdClient.WaitFor(() => device.Lines.Count(l => l.StartsWith("RX relay on 1")) == 2, 10000));
                Assert.True(HrdClient.WaitFor(() => device.Lines.Last(l => l.StartsWith("RELAYS")) == "RELAYS 01000000"));
                Assert.True(Reads(client, "SW 2", "1"));
            }, "set 3 1");
        }

        [Fact]
        public void BeltanixNamesItselfAndTakesCustomNamesByPosition()
        {
            Run(Radio.Type.BELTANIX, "beltanix", "Amp,Tuner", (device, client) =>
            {
                // The custom names take the first two positions, and the rest keep their SW
                // numbers.
                Assert.Equal("Amp,Tuner,SW 3,SW 4,SW 5,SW 6", client.Send("get buttons"));
                Assert.True(HrdClient.WaitFor(() => client.Send("get radio") == "BELTANIX"));
                Press(client, "Tuner");
                Assert.True(device.Received("RELAYS 010000"));
                Press(client, "Tuner", "0");
                // Releasing Tuner makes the StandIn log RX D and then all six relays off.
                Assert.True(device.Received("RX D"));
                Assert.True(device.Received("RELAYS 000000"));
            });
        }

        [Fact]
        public void DenkoviSwitchesOneOfTheFirstEightAndReadsTheRelaysBack()
        {
            Run(Radio.Type.DENKOVI, "denkovi", null, (device, client) =>
            {
                Assert.StartsWith("SW 1,SW 2,SW 3", client.Send("get buttons"));
                // nothing on: the driver switches relay 1 on
                Assert.True(device.Received("RELAYS 1000000000000000"));
                Press(client, "SW 3");
                Assert.True(device.Received("RELAYS 0010000000000000"));
                Assert.True(Reads(client, "SW 1", "0"));
            });
        }

        [Fact]
        public void Denkovi42ExclusiveWritesTheOutputsAndReadsThemBack()
        {
            // Console output is captured because the outputs read from the MCP2200 library show up
            // only there; the finally restores the console.
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // device is null, so no serial StandIn runs and the body gets null for it.
                Run(Radio.Type.DENKOVI42Exclusive, null, null, (device, client) =>
                {
                    Assert.Equal("SW 1,SW 2,SW 3,SW 4", client.Send("get buttons"));
                    Press(client, "SW 2");
                    Assert.True(Reads(client, "SW 2", "1"));
                    Press(client, "SW 3");
                    // SW 2 went off on the board: only the outputs read back say so
                    Assert.True(Reads(client, "SW 2", "0"));
                    // The captured text must contain this exact outputs line.
                    Assert.Contains("MCP2200 0000001 outputs 0100", output.ToString());
                });
            }
            finally { Console.SetOut(console); }
        }
    }
}
