/*
 * Tests the RCForb remote-host radio type, and the RadioClient and WinForms controls built on it,
 * against rcforb_host.py run on a loopback port. HostStandIn starts the script, records each line
 * it reports receiving, and kills it on Dispose, which drops every link. PiecesHost instead serves
 * one client a fixed text in timed pieces, to test lines and characters split across reads.
 * Display.Ensure gives the WinForms tests an X display, starting Xvfb once per process when
 * DISPLAY is unset. Most checks poll with HrdClient.WaitFor for up to 10 s, since replies from the
 * host arrive on the driver's own threads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using IXVALIN.Gui;
using Xunit;

namespace IXVALIN.Tests
{
    /// <summary>
    /// The remote host stand-in (stubs/rcforb_host.py) run on a free loopback port; Lines are the
    /// lines it received, in order.
    /// </summary>
    public sealed class HostStandIn : IDisposable
    {
        /// <summary>
        /// The script's process; its standard output is read line by line into lines.
        /// </summary>
        private readonly Process process;
        /// <summary>
        /// Filled from the output-reading thread and read by the test thread, so every access locks
        /// on it.
        /// </summary>
        private readonly List<string> lines = new List<string>();
        /// <summary>
        /// Field initialisers run before the constructor body, so the port is already chosen when
        /// it is put into the script's --port argument.
        /// </summary>
        public readonly int Port = HrdClient.FreePort();

        public HostStandIn()
        {
            // Walks up from the test binaries' folder until one holds stubs/rcforb_host.py.
            // Trimming the trailing slash makes GetDirectoryName return the parent rather than the
            // same folder.
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "rcforb_host.py")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            process = new Process();
            // -u keeps Python's output unbuffered so each line reaches OutputDataReceived when
            // printed, and the working directory lets the relative script path resolve.
            process.StartInfo = new ProcessStartInfo("python3",
                "-u stubs/rcforb_host.py --port " + Port + " --user ann:secret:X")
            { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true };
            bool listening = false;
            process.OutputDataReceived += (s, e) =>
            {
                // A null Data marks the end of the output stream once the process exits.
                if (e.Data == null) return;
                // Lines logged with a <- prefix are stored without it, so Received and Count
                // compare against the bare text sent to the host.
                lock (lines) lines.Add(e.Data.StartsWith("<- ") ? e.Data.Substring(3) : e.Data);
                if (e.Data.StartsWith("listening")) listening = true;
            };
            process.Start();
            process.BeginOutputReadLine();
            // The constructor returns only after the script has reported listening, so a client
            // can connect at once.
            Assert.True(HrdClient.WaitFor(() => listening, 10000));
        }

        public bool Received(string line)
        {
            // Polls for up to 10 s; a line that never comes gives false rather than an exception.
            return HrdClient.WaitFor(() => { lock (lines) return lines.Contains(line); }, 10000);
        }

        public int Count(string line)
        {
            // Counts at once without waiting, so zero only means nothing matching has arrived yet.
            lock (lines) return lines.Count(l => l == line);
        }

        /// <summary>
        /// Ends the host: every link to it drops.
        /// </summary>
        public void Dispose()
        {
            // HasExited makes a second Dispose a no-op, which ADroppedLinkReadsDisconnected relies
            // on.
            if (!process.HasExited) { process.Kill(); process.WaitForExit(5000); }
        }

        public RadioConfig Config(bool unicode = false, string user = "", string password = "")
        {
            return Config(Port, unicode, user, password);
        }

        public static RadioConfig Config(int port, bool unicode = false, string user = "", string password = "")
        {
            XmlDocument xml = new XmlDocument();
            // unicode goes in through bool's string form, True or False; user and password go in
            // as raw text, empty when not given.
            xml.LoadXml("<Radio><Type>" + (int)Radio.Type.RCForb + "</Type><TCPDomain>127.0.0.1</TCPDomain><TCPPort>" + port +
                "</TCPPort><ORBUnicode>" + unicode + "</ORBUnicode><ORBUser>" + user + "</ORBUser><ORBPassword>" + password +
                "</ORBPassword></Radio>");
            return new RadioConfig(xml);
        }
    }

    /// <summary>
    /// WinForms controls need an X display under mono: uses $DISPLAY, or starts an Xvfb of its own.
    /// </summary>
    public static class Display
    {
        private static Process xvfb;

        public static void Ensure()
        {
            // An existing DISPLAY wins; once the first call has set DISPLAY, this check also keeps
            // later calls from starting a second Xvfb.
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"))) return;
            // Display numbers are tried from 90 upward, skipping any with a socket or lock file
            // already present; for example, if :90 is taken then :91 is used.
            int n = 90;
            while (File.Exists("/tmp/.X11-unix/X" + n) || File.Exists("/tmp/.X" + n + "-lock")) n++;
            xvfb = Process.Start(new ProcessStartInfo("Xvfb", ":" + n + " -nolisten tcp -screen 0 800x600x24") { UseShellExecute = false });
            // The wait is for the socket Xvfb creates, so WinForms does not try to connect before
            // the server is up.
            Assert.True(HrdClient.WaitFor(() => File.Exists("/tmp/.X11-unix/X" + n), 10000));
            Environment.SetEnvironmentVariable("DISPLAY", ":" + n);
            // SIGTERM (not Kill's SIGKILL) lets Xvfb remove its lock files
            EventHandler stop = (s, e) => { try { Process.Start("kill", xvfb.Id.ToString()).WaitForExit(2000); } catch (Exception) { } };
            // The stop handler is hooked to both domain unload and process exit, and any failure
            // to run kill is ignored.
            AppDomain.CurrentDomain.DomainUnload += stop;
            AppDomain.CurrentDomain.ProcessExit += stop;
        }
    }

    public class RemoteHostTests
    {
        /// <summary>
        /// A host on a free loopback port that sends text to the first client in pieces (cut at
        /// the given byte offsets) half a second apart, then reads what the client sent and drops
        /// the link.
        /// </summary>
        private static RadioConfig PiecesHost(bool unicode, string text, params int[] cuts)
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint after
            // Start has bound it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Cuts are byte offsets into this encoding, so under UTF-16 each character of the text
            // spans two bytes.
            byte[] bytes = (unicode ? Encoding.Unicode : Encoding.UTF8).GetBytes(text);
            new Thread(() =>
            {
                using (TcpClient link = listener.AcceptTcpClient())
                {
                    // Only one client is served: the listener stops as soon as it has been
                    // accepted.
                    listener.Stop();
                    NetworkStream stream = link.GetStream();
                    int from = 0;
                    // Cuts must rise and stay within the text. The length is appended as the last
                    // cut so the final piece runs to the end; for example, cuts {10} on 30 bytes
                    // writes bytes 0 to 9, then 10 to 29, each followed by half a second.
                    foreach (int cut in cuts.Concat(new[] { bytes.Length }))
                    {
                        stream.Write(bytes, from, cut - from);
                        from = cut;
                        Thread.Sleep(500);
                    }
                    while (stream.DataAvailable) stream.ReadByte();
                }
            }) { IsBackground = true }.Start();
            return HostStandIn.Config(((IPEndPoint)listener.LocalEndpoint).Port, unicode);
        }

        [Fact]
        public void RCForbServesTheHostsRadioOnTheHrdPort()
        {
            using (HostStandIn host = new HostStandIn())
            {
                // Giving a user and password makes the driver log in once the link is up.
                Radio radio = new Radio(host.Config(user: "ann", password: "secret"));
                string info = "";
                // Info texts are concatenated so the host's welcome can be found among them.
                radio.Info += (s, e) => info += e.Data;
                using (ServedRadio served = new ServedRadio(radio, HrdIpServer.EmulateVersion.v5))
                {
                    served.Start();
                    Assert.True(radio.Connect());
                    // The driver is expected to announce its protocol to the host before anything
                    // else is checked.
                    Assert.True(host.Received("set protocol rcs"));
                    // the configured user logs in once connected, the password as its MD5
                    Assert.True(host.Received("login ann 5ebe2294ecd0e0f08eab7690d2a6ee69"));
                    Assert.True(HrdClient.WaitFor(() => info.Contains("Welcome ann"), 10000));
                    // NB reading 0 shows that button states from the host have arrived, not only
                    // the frequency.
                    Assert.True(HrdClient.WaitFor(() => radio.IsConnected && radio.GetFrequency() == "14074000" && radio.GetButton("NB") == "0", 10000));
                    Assert.Equal("Host Radio", radio.GetRadio());
                    Assert.Equal("LSB,USB,CW,AM,FM,DATA", radio.GetList("Mode"));
                    Assert.True(host.Received("post::heartbeat::0"));
                    using (HrdClient client = served.Client())
                    {
                        Assert.Equal("14074000", client.Send("get frequency"));
                        // The HRD set is answered OK at once, while the new frequency shows only
                        // after the host posts it back.
                        Assert.Equal("OK", client.Send("set frequency-hz 7100000"));
                        Assert.True(host.Received("post::frequency::7100000"));
                        Assert.True(HrdClient.WaitFor(() => client.Send("get frequency") == "7100000", 10000));
                        Assert.Equal("OK", client.Send("set button-select NB 1"));
                        Assert.True(host.Received("post::button::NB::1"));
                        Assert.True(HrdClient.WaitFor(() => client.Send("get button-select NB") == "1", 10000));
                    }
                    Assert.True(radio.SetSlider("AF Gain", "75"));
                    Assert.True(radio.SetDropdown("Mode", "CW"));
                    Assert.True(radio.SetMessage("CW", "CQ"));
                    Assert.True(HrdClient.WaitFor(() => radio.GetSlider("AF Gain") == "75" && radio.GetDropdown("Mode") == "CW" && radio.GetMessage("CW") == "CQ", 10000));
                    // the host's UTF-8 comes back whole, characters of more than one byte too
                    Assert.True(radio.SetMessage("DATA", "73 ÄÖ"));
                    Assert.True(HrdClient.WaitFor(() => radio.GetMessage("DATA") == "73 ÄÖ", 10000));
                }
                // Once the ServedRadio block has ended, the radio must report itself unconnected.
                Assert.False(radio.IsConnected);
            }
        }

        [Fact]
        public void RCForbLogsInAndRaisesTheHostsEvents()
        {
            using (HostStandIn host = new HostStandIn())
            {
                // The driver takes its requests from set and reports into state; raising a flag in
                // set is how the test asks it to connect, log in or close.
                RadioData state = new RadioData(), set = new RadioData();
                RCForb driver = new RCForb(host.Config(), state, set);
                string auth = null, info = null, user = null, time = null, chat = null;
                driver.Auth += (s, e) => auth = e.Data;
                driver.Info += (s, e) => info = e.Data;
                driver.UserIn += (s, e) => user = e.Data;
                driver.Time += (s, e) => time = e.Data;
                driver.Chat += (s, e) => chat = e.Data;
                try
                {
                    set.connect = true;
                    Assert.True(HrdClient.WaitFor(() => state.isConnected, 10000));
                    // User and password are placed in state before the login flag is raised.
                    state.user = "ann";
                    state.pass = "secret";
                    set.login = true;
                    // the password goes as its MD5
                    Assert.True(host.Received("login ann 5ebe2294ecd0e0f08eab7690d2a6ee69"));
                    // auth, info and user each come from their own event, raised by the host's
                    // replies to the login.
                    Assert.True(HrdClient.WaitFor(() => auth == "ok" && info == "Welcome ann" && user == "(X)ann", 10000));
                    // Send passes a raw protocol line to the host; the chat that comes back, and a
                    // time event, are then awaited.
                    driver.Send("post::chat::hello");
                    Assert.True(HrdClient.WaitFor(() => chat == "ann::hello" && time != null, 10000));
                    Assert.True(driver.isConnected);
                    // close asks the driver to drop the link, after which both state and the
                    // driver report it gone.
                    set.close = true;
                    Assert.True(HrdClient.WaitFor(() => !state.isConnected, 10000));
                    Assert.False(driver.isConnected);
                }
                finally { driver.Dispose(); }
            }
        }

        [Fact]
        public void RCForbSpeaksUtf16WhenORBUnicodeIsSetAndShowsARefusedLogin()
        {
            using (HostStandIn host = new HostStandIn())
            {
                // true sets ORBUnicode, so both sides exchange UTF-16 text.
                using (Radio radio = new Radio(host.Config(true, "ann", "wrong")))
                {
                    string error = "";
                    radio.Error += (s, e) => error += e.Data;
                    radio.Connect();
                    // a wrong password: the host refuses the login and the program shows it
                    Assert.True(HrdClient.WaitFor(() => error.Contains("Login failed for ann"), 10000));
                    // The refused login does not end the link: the radio stays connected and keeps
                    // reading the host's state.
                    Assert.True(HrdClient.WaitFor(() => radio.IsConnected && radio.GetFrequency() == "14074000", 10000));
                    Assert.True(radio.SetMessage("CW", "73 ÄÖ"));
                    // The script logs the message with its non-ASCII characters intact, so the
                    // UTF-16 text crossed whole.
                    Assert.True(host.Received("post::message::CW::73 ÄÖ"));
                    Assert.True(HrdClient.WaitFor(() => radio.GetMessage("CW") == "73 ÄÖ", 10000));
                }
                // a character whose two bytes come in different pieces
                string text = "post::heartbeat::0\npost::radio::Host Radio\npost::frequency::14074000\n";
                // Worked example: Radio in Host Radio starts at character 37, after the 19
                // characters of the heartbeat line and the 13 of post::radio::. Its R takes bytes
                // 74 and 75, so a cut at 75 splits that one character across two reads.
                using (Radio radio = new Radio(PiecesHost(true, text, text.IndexOf("Radio") * 2 + 1)))
                {
                    radio.Connect();
                    // Both values reading right means the split R was joined again and the line
                    // after it was not lost.
                    Assert.True(HrdClient.WaitFor(() => radio.GetRadio() == "Host Radio" && radio.GetFrequency() == "14074000", 10000));
                }
            }
        }

        [Fact]
        public void RCForbWithoutAHostFailsToConnect()
        {
            // FreePort gives a port with no host started on it, so the connect is refused.
            Radio radio = new Radio(RadioConfig.NewIpRadio((int)Radio.Type.RCForb, "127.0.0.1", HrdClient.FreePort()));
            string error = "";
            // Items are concatenated, so the exact match below also needs the error to be reported
            // just once.
            radio.Error += (s, e) => error += e.Item;
            try
            {
                radio.Connect();
                Assert.True(HrdClient.WaitFor(() => error == "error", 10000));
                Assert.False(radio.IsConnected);
            }
            finally { radio.Close(); }
        }

        [Fact]
        public void ADroppedLinkReadsDisconnected()
        {
            // The host is kept out of a using block because it is killed part way through and
            // disposed again in finally.
            HostStandIn host = new HostStandIn();
            Radio radio = new Radio(host.Config());
            bool disconnected = false;
            radio.Disconnected += (s, e) => disconnected = true;
            try
            {
                radio.Connect();
                Assert.True(HrdClient.WaitFor(() => radio.IsConnected && radio.GetFrequency() != "", 10000));
                host.Dispose();
                // the link's end is seen when a write to it fails
                Assert.True(HrdClient.WaitFor(() => { radio.SetFrequency("7100000"); return !radio.IsConnected; }, 10000));
                // Besides IsConnected turning false, the Disconnected event must also be raised.
                Assert.True(HrdClient.WaitFor(() => disconnected, 5000));
                radio.Close();
                // a link that drops in the middle of a line
                radio = new Radio(PiecesHost(false, "post::heartbeat::0\npost::radio::Host Radio\npost::frequency::140"));
                radio.Connect();
                Assert.True(HrdClient.WaitFor(() => radio.IsConnected && radio.GetRadio() == "Host Radio", 10000));
                // once the link is gone the rest of the line never comes: reading waits without spinning
                Thread.Sleep(1000);
                // After a second to settle, the process's CPU time over the next second must stay
                // under 500 ms; a read that kept retrying on the closed link would use much of it.
                TimeSpan cpu = Process.GetCurrentProcess().TotalProcessorTime;
                Thread.Sleep(1000);
                Assert.True((Process.GetCurrentProcess().TotalProcessorTime - cpu).TotalMilliseconds < 500);
                // As in the first half, the end of the link is seen only through a failing write.
                Assert.True(HrdClient.WaitFor(() => { radio.SetFrequency("7100000"); return !radio.IsConnected; }, 10000));
            }
            finally
            {
                // radio now refers to the second radio; the first was closed above.
                radio.Close();
                host.Dispose();
            }
        }

        [Fact]
        public void RadioClientGetsTheStateAndSetsReachTheHost()
        {
            using (HostStandIn host = new HostStandIn())
            using (RadioClient client = new RadioClient())
            {
                bool valid = false;
                string frequency = null;
                client.ValidLogin += (s, e) => valid = true;
                client.Frequency += (s, e) => frequency = e.Data;
                List<string> fatal = new List<string>();
                // FatalError passes its message as the sender, so the sender is cast to string and
                // kept for the check at the end.
                client.FatalError += (s, e) => { lock (fatal) fatal.Add((string)s); };
                Assert.True(client.Connect("127.0.0.1", host.Port));
                // Busy having any value shows the host's status lines have been read, not only the
                // frequency.
                Assert.True(HrdClient.WaitFor(() => client.GetFrequency() == "14074000" && client.GetStatus("Busy") != "", 10000));
                Assert.Equal("Host Radio", client.GetRadio());
                // The band reads as a bare number, and SetBand below sends 40M as 40 without the
                // M.
                Assert.Equal("20", client.GetBand());
                Assert.Equal("TX,ATT,NB,NR,Split", client.GetButtons());
                Assert.Equal("0,100,0 %", client.GetRange("AF Gain"));
                Assert.True(host.Received("post::heartbeat::0"));
                client.Login("ann", "secret");
                // RadioClient sends the password as given, whereas the RCForb driver sends its
                // MD5.
                Assert.True(host.Received("login ann secret"));
                Assert.True(HrdClient.WaitFor(() => valid, 10000));
                // The login's reply gives transmit rights but not admin.
                Assert.True(client.IsTxUser);
                Assert.False(client.IsAdmin);

                Assert.True(client.SetFrequency("7074000"));
                Assert.True(host.Received("post::frequency::7074000"));
                Assert.True(HrdClient.WaitFor(() => frequency == "7074000" && client.GetFrequency() == "7074000", 10000));
                Assert.True(client.SetButton("Split", "1"));
                Assert.True(HrdClient.WaitFor(() => client.GetButton("Split") == "1" && client.GetStatus("Split") == "True", 10000));
                Assert.True(client.SetBand("40M"));
                Assert.True(host.Received("post::band::40"));
                Assert.True(client.SetFrequencyB("7010000"));
                Assert.True(host.Received("post::frequencyb::7010000"));
                Assert.True(HrdClient.WaitFor(() => client.GetFrequencyB() == "7010000", 10000));
                // without serial keying, CW elements go out as the text of message CW
                Assert.True(client.SendCWElement("-.-. --.-  -.. ."));
                Assert.True(host.Received("post::message::CW::CQ DE"));
                client.Disconnect();
                Assert.False(client.IsConnected);
                // Sets made after Disconnect return false.
                Assert.False(client.SetFrequency("7074000"));
                // a disconnect asked for is no lost connection
                Assert.False(HrdClient.WaitFor(() => { lock (fatal) return fatal.Contains("Connection Lost..."); }, 1000));
            }
        }

        [Fact]
        public void ARadioControlChangeBecomesAPostLine()
        {
            // RadioControl is a WinForms control, so a display must exist before it is made.
            Display.Ensure();
            using (HostStandIn host = new HostStandIn())
            using (RadioClient client = new RadioClient())
            using (RadioControl control = new RadioControl())
            {
                Assert.True(client.Connect("127.0.0.1", host.Port));
                // AttachEvents links the control to the client so that changes on the control are
                // posted to the host; RemoveEvents below undoes this.
                client.AttachEvents(control);
                // the S-meter comes last in the host's state
                Assert.True(HrdClient.WaitFor(() => client.GetSmeter() != "", 10000));
                // ShowRadio builds the control's parts from the client's state; they are found
                // below by name, and Single requires exactly one match for each.
                control.ShowRadio(client);
                CheckBox nb = (CheckBox)control.Controls.Find("button:NB", true).Single();
                NumericUpDown frequency = (NumericUpDown)control.Controls.Find("frequency", true).Single();
                ComboBox mode = (ComboBox)control.Controls.Find("dropdown:Mode", true).Single();
                TrackBar af = (TrackBar)control.Controls.Find("slider:AF Gain", true).Single();
                // The host's starting values: 14074000 Hz, USB, and AF Gain at 40.
                Assert.Equal(14074000m, frequency.Value);
                Assert.Equal("USB", mode.SelectedItem);
                Assert.Equal(40, af.Value);

                // Each change made on a control is expected to become one post line to the host.
                nb.Checked = true;
                Assert.True(host.Received("post::button::NB::1"));
                frequency.Value = 7100000;
                Assert.True(host.Received("post::frequency::7100000"));
                mode.SelectedItem = "CW";
                Assert.True(host.Received("post::dropdown::Mode::CW"));
                af.Value = 60;
                Assert.True(host.Received("post::slider::AF Gain::60"));
                Assert.True(HrdClient.WaitFor(() => client.GetSlider("AF Gain") == "60" && client.GetFrequency() == "7100000", 10000));
                // showing the host's answer sends nothing back
                control.ShowRadio(client);
                Assert.True(nb.Checked);
                // Exactly one frequency post: showing the host's answer again did not post 7100000
                // a second time.
                Assert.Equal(1, host.Count("post::frequency::7100000"));

                client.RemoveEvents(control);
                nb.Checked = false;
                // The ATT set gives a later line to wait for, so by the time it arrives, an NB
                // post made before it would already have been counted.
                client.SetButton("ATT", "1");
                Assert.True(host.Received("post::button::ATT::1"));
                Assert.Equal(0, host.Count("post::button::NB::0"));
            }
        }

        [Fact]
        public void StatusesListsLampsAndSetsThem()
        {
            Display.Ensure();
            using (Statuses statuses = new Statuses())
            {
                // ParseList makes one lamp per comma-separated name; their order among the
                // controls is not relied on, so the texts are sorted before comparing.
                statuses.ParseList("TX,Split,Busy");
                Status[] lamps = statuses.Controls.Cast<Status>().ToArray();
                Assert.Equal(new[] { "Busy", "Split", "TX" }, lamps.Select(l => l.DisplayText).OrderBy(t => t));
                Assert.All(lamps, l => Assert.False(l.Checked));
                statuses.SetItem("Split", "True");
                // A name that matches no lamp is ignored.
                statuses.SetItem("Unknown", "True");
                Assert.Equal(new[] { "Split" }, lamps.Where(l => l.Checked).Select(l => l.DisplayText));
                statuses.SetItem("Split", "False");
                Assert.DoesNotContain(lamps, l => l.Checked);
                // A new list replaces the old lamps rather than adding to them.
                statuses.ParseList("A");
                Assert.Single(statuses.Controls);
            }
        }
    }
}
