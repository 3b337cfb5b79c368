/*
 * Drives a power amplifier over a serial line. It copies what the amp reports into RadioState and
 * turns requests left in RadioSetState into text commands. The constructor fills RadioState with
 * the controls the driver exposes, then starts a background thread that watches RadioSetState for
 * connect, close and dirty flags. Connect opens and probes the port, then attaches
 * com_DataReceived and starts PollingThread. The poller and the receive handler take turns through
 * dataRecvd: the poller sends one query, then waits until the handler has drained the replies,
 * which ProcessData parses into buttons, sliders, statuses and messages. Apart from Connect's
 * setup exchange, every write to the port is made under _pollSendLock.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.IO.Ports;
using System.IO.Pipes;
using System.Globalization;

namespace IXVALIN.Drivers.Amp
{
    /// <summary>
    /// Owns one ComPort and two background threads, a request monitor and a poller, plus the port's
    /// DataReceived handler. All three stop once isRunning goes false.
    /// </summary>
    public class Alpha87 : IDisposable
    {
        /// <summary>
        /// Guards Dispose(bool) so that Disconnect and the flag changes run at most once, however
        /// many times Dispose is called.
        /// </summary>
        private bool _disposed = false;
        /// <summary>
        /// Clears isRunning. That ends both loops and stops the receive handler from reading.
        /// When disposing, Disconnect runs first and closes the port.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this._disposed)
            {
                if (disposing)
                {
                    Disconnect();
                }
                this.isRunning = false;
                _disposed = true;
            }
        }
        public void Dispose()
        {
            Dispose(true);
            // Stops the finalizer from running another Dispose pass after an explicit Dispose.
            System.GC.SuppressFinalize(this);
        }
        /// <summary>
        /// The reported side: the driver writes amp readings here and flags each changed item
        /// dirty, so that whoever reads RadioData sees only the changes.
        /// </summary>
        private RadioData RadioState { get; set; }
        /// <summary>
        /// The request side: the monitor thread reads its connect and close flags and its dirty
        /// items, acts on them, then clears them.
        /// </summary>
        private RadioData RadioSetState { get; set; }
        private RadioConfig RadioConfig { get; set; }

        /// <summary>
        /// Volatile because Disconnect and Dispose write it while the monitor thread, the poller
        /// and the receive handler read it. Each of those loops stops when it turns false.
        /// </summary>
        private volatile bool isRunning;
        private bool _comEventAttached = false;
        /// <summary>
        /// Counts reads that timed out. ProcessData resets it on every line it gets, so an error is
        /// raised only when two timeouts come without a line between them.
        /// </summary>
        private int nullCount = 0;
        /// <summary>
        /// Peak-hold timestamps for forward and reflected power. A lower reading replaces the shown
        /// value only once 3 seconds have passed since the last new peak.
        /// </summary>
        private DateTime _lastPeakFWD = DateTime.Now;
        private DateTime _lastPeakREFL = DateTime.Now;
        /// <summary>
        /// Time that ProcessData last wrote RM OFF. The poller holds its next query until 0.5 s
        /// after it, and ProcessData writes RM OFF at most once per 0.2 s.
        /// </summary>
        private DateTime _lastRM = DateTime.Now;
        /// <summary>
        /// Last hard and soft fault lines seen, so an identical repeated line does not flag the
        /// message again.
        /// </summary>
        private string lastSFAULT = "";
        private string lastHFAULT = "";
        /// <summary>
        /// Set by any FAULT = or EXTREME MISTUNE line. While it is set, AUTO requests are refused,
        /// and the next OPER request sends OPER OFF and clears it.
        /// </summary>
        private bool ampFaulted = false;
        /// <summary>
        /// Last BAND, TUNE and LOAD lines, kept so that each is passed to FlagInfo only when its
        /// text changes.
        /// </summary>
        private string lastBand = "";
        private string lastTune = "";
        private string lastLoad = "";
        /// <summary>
        /// Written by SetFrequency after it divides the requested frequency down to kHz.
        /// </summary>
        private uint lastFreq = 0;
        /// <summary>
        /// True after SetFrequency receives a frequency outside every listed band range. It blocks
        /// OPER ON and AUTOTUNE requests until an in-band frequency is received.
        /// </summary>
        private bool outOfBand = false;
        /// <summary>
        /// Handshake between the receive handler and the poller. The handler sets it after draining
        /// the port, the poller clears it before each query, and a poll timeout sets it again.
        /// </summary>
        private bool dataRecvd = false;
        private ComPort com;
        private Thread pollRadio;
        /// <summary>
        /// Serializes writes from the monitor thread, the poller and the receive handler, so that
        /// command lines do not interleave on the port.
        /// </summary>
        private Object _pollSendLock = new object();

        public Alpha87(RadioConfig _config, RadioData _RadioState, RadioData _RadioSetState)
        {
            this.RadioConfig = _config;
            this.RadioState = _RadioState;
            this.RadioSetState = _RadioSetState;
            // The port is only created here. Connect opens it once RadioSetState.connect is
            // raised.
            com = new ComPort();
            // Must be true before MonitorForSetRequests starts, because that thread's loop exits
            // at once when it is false.
            isRunning = true;
            InitDriver();
            MonitorForSetRequests();
        }

        ~Alpha87()
        {
            Dispose(true);
        }

        /// <summary>
        /// Publishes the control set. Each comma-separated name string is turned into keyed entries
        /// by AddItemsToList, and the lines after it set each entry's starting value. Until the amp
        /// replies, the buttons are off, Mode is Low and every meter reads 0.
        /// </summary>
        private void InitDriver()
        {
            this.RadioState.id = "Alpha 87";
            this.RadioState.version = "0.92";

            this.RadioState.radio = "Alpha 87";
            this.RadioState.frequency = "14300000";

            this.RadioState.buttons = "PWR,OPER,AUTO";
            // AddItemsToList creates each entry as "0". The assignments after it set the starting
            // values actually shown.
            this.AddItemsToList(this.RadioState.buttons, this.RadioState.button);
            this.RadioState.button["PWR"] = "0";
            this.RadioState.button["OPER"] = "0";
            this.RadioState.button["AUTO"] = "0";

            this.RadioState.dropdowns = "Mode";
            this.AddItemsToList(this.RadioState.dropdowns, this.RadioState.list);
            // Mode gets two entries: a list entry holding the choices, "High,Low", and a dropdown
            // entry holding the current selection.
            this.AddItemsToList(this.RadioState.dropdowns, this.RadioState.dropdown);
            this.RadioState.list["Mode"] = "High,Low";
            this.RadioState.dropdown["Mode"] = "Low";

            this.RadioState.sliders = "PowerIn,PowerOut,GridCurrent,PlateCurrent,Reflected,VSWR";
            this.AddItemsToList(this.RadioState.sliders, this.RadioState.range);
            // Each slider likewise gets a range entry and a value entry. The value entries are
            // stored as strings and parsed back by the FWD and RFL handlers, CalculateVSWR and the
            // poller.
            this.AddItemsToList(this.RadioState.sliders, this.RadioState.slider);
            this.RadioState.range["PowerIn"] = "0,3000,0 W";
            this.RadioState.slider["PowerIn"] = "0";
            this.RadioState.range["PowerOut"] = "0,3000,0 W";
            this.RadioState.slider["PowerOut"] = "0";
            this.RadioState.range["GridCurrent"] = "0,140,0 mA";
            this.RadioState.slider["GridCurrent"] = "0";
            this.RadioState.range["PlateCurrent"] = "0,3000,0 mA";
            this.RadioState.slider["PlateCurrent"] = "0";
            this.RadioState.range["Reflected"] = "0,3000,0 W";
            this.RadioState.slider["Reflected"] = "0";
            this.RadioState.range["VSWR"] = "0,99,0";
            this.RadioState.slider["VSWR"] = "0";

            this.RadioState.messages = "Faults,Soft Faults,Hard Faults";
            this.AddItemsToList(this.RadioState.messages, this.RadioState.message);
            this.RadioState.messageClearOnDirty["Faults"] = false;
            this.RadioState.messageClearOnDirty["Soft Faults"] = false;
            this.RadioState.messageClearOnDirty["Hard Faults"] = false;

            this.RadioState.statuses = "WarmUp,Ready";
            this.AddItemsToList(this.RadioState.statuses, this.RadioState.status);
            // WarmUp starts as "True", so SetButton refuses OPER and AUTO requests until a STATE
            // line sets it to "False".
            this.RadioState.status["WarmUp"] = "True";
            this.RadioState.status["Ready"] = "False";
        }

        /// <summary>
        /// Handles one kind of request per pass: connect is checked before close, and dirty items
        /// are sent only while the port is open. The thread sleeps 10 ms only when nothing is
        /// pending. Since Disconnect clears isRunning, a close request also ends this thread.
        /// </summary>
        private void MonitorForSetRequests()
        {
            Thread statusThread = new Thread(new ThreadStart(() => {
                while (this.isRunning)
                {
                    if (this.RadioSetState.connect == true)
                    {
                        // Each flag is cleared before it is acted on, so a failed Connect is not
                        // retried on the next pass. A new request has to raise the flag again.
                        this.RadioSetState.connect = false;
                        Connect();
                    }
                    else if (this.RadioSetState.close == true)
                    {
                        this.RadioSetState.close = false;
                        Disconnect();
                    }
                    else if (this.isRunning && this.com != null && this.com.IsOpen && this.RadioSetState.IsDirty)
                    {
                        // Each dirty category maps to one Set method. The port is checked again
                        // for every category, so a Disconnect midway stops any further writes.
                        List<string> dirties = this.RadioSetState.GetDirty();
                        for (int i = 0; i < dirties.Count; i++)
                        {
                            if (this.isRunning && this.com != null && this.com.IsOpen)
                            {
                                if (dirties[i] == "frequency")
                                {
                                    // SetFrequency checks the value against the band ranges and
                                    // may turn OPER off instead of sending a frequency.
                                    if (SetFrequency(this.RadioSetState.frequency))
                                    {
                                    }
                                }
                                else if (dirties[i] == "button")
                                {
                                    List<string> buttons = this.RadioSetState.GetDirtyButtons();
                                    for (int x = 0; x < buttons.Count; x++)
                                    {
                                        // Each dirty button is sent with its requested value. For
                                        // example, OPER with "1" becomes OPER ON unless the
                                        // warm-up, fault or out-of-band rules in SetButton refuse
                                        // it.
                                        SetButton(buttons[x], this.RadioSetState.button[buttons[x]]);
                                    }
                                }
                                else if (dirties[i] == "dropdown")
                                {
                                    List<string> drops = this.RadioSetState.GetDirtyDropdowns();
                                    for (int x = 0; x < drops.Count; x++)
                                    {
                                        SetDropdown(drops[x], this.RadioSetState.dropdown[drops[x]]);
                                    }
                                }
                                else if (dirties[i] == "slider")
                                {
                                    List<string> sliders = this.RadioSetState.GetDirtySliders();
                                    for (int x = 0; x < sliders.Count; x++)
                                    {
                                        // SetSlider and SetMessage write nothing to the port, so
                                        // dirty slider and message requests are used up without
                                        // reaching the amp.
                                        SetSlider(sliders[x], this.RadioSetState.slider[sliders[x]]);
                                    }
                                }
                                else if (dirties[i] == "message")
                                {
                                    List<string> messages = this.RadioSetState.GetDirtyMessages();
                                    for (int x = 0; x < messages.Count; x++)
                                    {
                                        SetMessage(messages[x], this.RadioSetState.message[messages[x]]);
                                    }
                                }
                            }
                        }
                        // Clears every dirty mark after the pass, including items skipped because
                        // the port closed partway through.
                        this.RadioSetState.ClearDirty();
                    }
                    else
                    {
                        Thread.Sleep(10);
                    }
                }
            }));
            statusThread.IsBackground = true;
            statusThread.Start();
        }

        /// <summary>
        /// For each name that RadioState reports for the given list, adds it with value "0". Names
        /// already present are skipped, so a repeated call keeps their current values.
        /// </summary>
        private void AddItemsToList(string list, SortedList<string, string> addto)
        {
            for (int i = 0; i < this.RadioState.GetListCount(list); i++)
            {
                if (!addto.ContainsKey(this.RadioState.GetItemByKey(list, i)))
                {
                    addto.Add(this.RadioState.GetItemByKey(list, i), "0");
                }
            }
        }

        /// <summary>
        /// Same as the string overload, but new entries start as false.
        /// </summary>
        private void AddItemsToList(string list, SortedList<string, bool> addto)
        {
            for (int i = 0; i < this.RadioState.GetListCount(list); i++)
            {
                if (!addto.ContainsKey(this.RadioState.GetItemByKey(list, i)))
                {
                    addto.Add(this.RadioState.GetItemByKey(list, i), false);
                }
            }
        }

        /// <summary>
        /// Returns true only when the port opens, the amp answers the probe and setup completes,
        /// with polling started for the first time. Every other path returns false, with the error
        /// flagged only when Open throws.
        /// </summary>
        private bool Connect()
        {
            if (this.com == null || this.com.IsOpen)
                return false;
            // Sets 8 data bits, no parity, one stop bit, no handshake, ASCII, and 1 s read and
            // write timeouts. NewLine must match the amp's "\r\n" line ends, because both ReadLine
            // in the receive handler and every WriteLine rely on it.
            this.com.PortName = this.RadioConfig.SerialPort;
            this.com.BaudRate = this.RadioConfig.SerialBaudRate;
            this.com.Handshake = Handshake.None;
            this.com.Parity = Parity.None;
            this.com.DataBits = 8;
            this.com.StopBits = StopBits.One;
            this.com.ReadBufferSize = 4096;
            this.com.WriteBufferSize = 4096;
            this.com.ReadTimeout = 1000;
            this.com.WriteTimeout = 1000;
            this.com.Encoding = Encoding.ASCII;
            this.com.NewLine = "\r\n";
            try
            {
                if (!this.com.IsOpen)
                    this.com.Open();
            }
            catch (Exception ex)
            {
                this.RadioState.FlagError("Serial Port Fatal Exception -> " + ex.Message);
                return false;
            }
            // Before the first probe, RTS is pulsed low then high twice, 50 ms per step, and left
            // high.
            this.com.RtsEnable = false;
            Thread.Sleep(50);
            this.com.RtsEnable = true;
            Thread.Sleep(50);
            this.com.RtsEnable = false;
            Thread.Sleep(50);
            this.com.RtsEnable = true;
            try
            {
                // Up to three AC probes. A reply containing "AMP", such as "AMPLIFIER IS OFF",
                // identifies the amp. Without one, the port is closed and Connect returns false
                // before the receive handler and polling start.
                if (!this.com.SendAndRead("AC\r\n", 3, 200).Contains("AMP"))
                    if (!this.com.SendAndRead("AC\r\n", 3, 200).Contains("AMP"))
                        if (!this.com.SendAndRead("AC\r\n", 3, 200).Contains("AMP"))
                        {
                            this.com.Close();
                            return false;
                        }

                // RM OFF is written and its reply thrown away, then RM is queried. If that reply
                // still contains ON, RM OFF is sent once more.
                this.com.WriteLine("RM OFF");
                Thread.Sleep(200);
                if (this.com.BytesToRead > 0)
                    this.com.ReadExisting();

                this.com.WriteLine("RM");
                Thread.Sleep(200);
                string rdata = this.com.ReadExisting();
                if (rdata.Contains("ON"))
                {
                    this.RadioState.FlagInfo("Turning RM command off.");
                    this.com.WriteLine("RM OFF");
                    Thread.Sleep(100);
                }

                // Replies are drained here because the DataReceived handler is not attached yet.
                // Any leftovers would otherwise be parsed as its first lines.
                if (this.com.BytesToRead > 0)
                    this.com.ReadExisting();

                // METER IP is sent during setup and its reply discarded. The poll cycle sends it
                // again at index 25.
                this.com.WriteLine("METER IP");
                Thread.Sleep(200);
                if (this.com.BytesToRead > 0)
                    this.com.ReadExisting();

            }
            catch (Exception ex)
            {
                return false;
            }
            if (this.pollRadio == null)
            {
                // A threshold of 1 raises DataReceived as soon as any byte arrives. dataRecvd
                // starts true so the poller sends its first query at once. isConnected is set
                // before Start because PollingThread's loop runs only while it is true.
                this.com.ReceivedBytesThreshold = 1;
                this.com.DataReceived += new SerialDataReceivedEventHandler(com_DataReceived);
                this._comEventAttached = true;
                this.dataRecvd = true;
                this.RadioState.isConnected = true;
                this.pollRadio = new Thread(PollingThread);
                this.pollRadio.Priority = ThreadPriority.Normal;
                this.pollRadio.IsBackground = true;
                this.pollRadio.Start();
                return true;
            }
            return false;
        }

        /// <summary>
        /// isRunning goes false first, which ends the monitor loop, the poller and the handler's
        /// read loop. The 200 ms sleep gives them time to finish before the port closes. Afterwards
        /// com is null, so Connect on this instance returns false, and the early return makes any
        /// later call do nothing.
        /// </summary>
        private void Disconnect()
        {
            if (!isRunning)
                return;
            this.isRunning = false;
            Thread.Sleep(200);
            if (this.com != null)
            {
                if (this._comEventAttached)
                {
                    this._comEventAttached = false;
                    // A new delegate over the same method still removes the handler, because
                    // delegate equality compares target and method.
                    this.com.DataReceived -= new SerialDataReceivedEventHandler(com_DataReceived);
                }
                try
                {
                    if (this.com != null && this.com.IsOpen)
                        this.com.Close();
                    // com is set to null whether or not Close throws, so every later check sees no
                    // port.
                    this.com = null;
                }
                catch (Exception e)
                {
                    this.com = null;
                }
            }
            if (this.RadioState != null)
                this.RadioState.isConnected = false;
        }

        //->AC,14
        //AUTOTUNE DEFAULTED TO DISABLED
        //METER DEFAULTED TO IG, RFL
        //RETURN TO OPER
        //(callsign goes here)
        //SERIAL NUMBER = 19
        //10 METER BAND SEGMENT = 7
        //REAR PANEL FILTER JUMPER INSTALLED FOR INTERNAL
        //DATE CODE = OCT 29 2019
        //WITH FILTER BOARD = L0 REV = H UNIT REV = F FPGA IS = 4.11E9
        //FACTORY SERIAL NUMBER = 2
        //AMPLIFIER IS OFF
        //INTERNAL 6m FILTER INSTALLED

        //AMPLIFIER IS ON
        //OPER
        //BAND = 20
        //IG = 65 mA
        //TUNE = 266 C
        //LOAD = 246 C
        //MODE = HIGH
        //FWD = 1400 W
        //RFL = 0 W
        //IP = 2.440 A
        //FREQUENCY = 14005 kHz
        //AUTOTUNE DISABLE
        //SEGMENT = 1
        //STATE = OPERATE
        //RM

        private void com_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Reads one line per pass until the port has no bytes left or shutdown begins.
            // dataRecvd is set at the end on every path, even after an exception, which releases
            // the poller to send its next query.
            try
            {
                while (this.isRunning && this.com != null && this.com.IsOpen && this.com.BytesToRead > 0)
                {
                    string data;
                    try
                    {
                        // ReadLine waits up to ReadTimeout, 1000 ms, for "\r\n". A partial line
                        // that is not completed in that time raises TimeoutException.
                        data = com.ReadLine();
                    }
                    catch (TimeoutException tex)
                    {
                        data = null;
                        RadioState.FlagError("Timeout reading from amp.");
                    }
                    if (data != null)
                    {
                        // ReadLine has already removed the "\r\n" ending. The trims strip any
                        // stray CR or LF left at either end. For example, "\rBAND = 20\n" becomes
                        // "BAND = 20".
                        ProcessData(data.Trim(new char[] { '\r' }).Trim(new char[] { '\n' }).Trim(new char[] { '\r' }).Trim(new char[] { '\n' }));
                    }
                    else
                    {
                        // With two timeouts in a row, the count goes 1 then 2. The second one
                        // raises the error and resets the count, so a port that stays silent
                        // reports an error on every second timeout.
                        nullCount++;
                        if (nullCount > 1)
                        {
                            nullCount = 0;
                            RadioState.FlagError("Unable to read expected data from amplifier.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }
            this.dataRecvd = true;
        }

        /// <summary>
        /// Picks a branch by the line's prefix, and the first matching test wins, so the order of
        /// the tests matters. A value is written into RadioState only when it differs from what is
        /// stored, and each change is flagged dirty. Lines known to carry nothing of use return
        /// without effect, and any line left unmatched is reported through FlagInfo as UNKNOWN.
        /// </summary>
        private void ProcessData(string data)
        {
            // Any line, even an empty one, proves the port answered, so the timeout count
            // restarts.
            this.nullCount = 0;
            if (data.Length > 0)
            {
                //info messages
                if (data.StartsWith("ALPHA"))
                {
                    //just a confirmation of a connection, never see this anymore
                    return;
                }
                else if (data.StartsWith("VERSION"))
                {
                    return;
                }
                else if (data.StartsWith("COPYRIGHT"))
                {
                    return;
                }
                else if (data.StartsWith("POWER ON") || data.StartsWith("3 MINUTE WARM-UP") || data.StartsWith("NOT VALID DURING WARM-UP"))
                {
                    //going to flag the beginning of 3 minute warm-up, but it is not an error and should not be flagged as such (hide the warning)
                    if (this.RadioState.status["WarmUp"] != "True")
                    {
                        // Warm-up lines set WarmUp to True, Ready to False and OPER to off. That
                        // blocks OPER and AUTO requests until a STATE line ends the warm-up.
                        this.RadioState.status["WarmUp"] = "True";
                        this.RadioState.FlagDirtyStatus("WarmUp");
                    }
                    if (this.RadioState.status["Ready"] != "False")
                    {
                        this.RadioState.status["Ready"] = "False";
                        this.RadioState.FlagDirtyStatus("Ready");
                    }
                    if (this.RadioState.button["OPER"] != "0")
                    {
                        this.RadioState.button["OPER"] = "0";
                        this.RadioState.FlagDirtyButton("OPER");
                    }
                }
                else if (data.StartsWith("USER"))
                {
                    return;
                }
                else if (data.StartsWith("INVALID") || data.StartsWith("SYNTAX"))
                {
                    return;
                }
                else if (data.StartsWith("OVER-RUN"))
                {
                    RadioState.FlagError("Buffer Over-Run");
                }
                else
                {
                    //Amp operations
                    string strVal;
                    uint uintVal;
                    if (data.StartsWith("FREQUENCY = "))
                    {
                        // Example: "FREQUENCY = 14005 kHz" splits at '=' into "14005 kHz".
                        // Removing " kHz" leaves 14005, which times 1000 is stored as "14005000"
                        // Hz. A line with no '=' becomes "0" and stores 0.
                        strVal = data.Split(new char[] { '=' }).Length > 1 ? data.Split(new char[] { '=' })[1].Trim() : "0";
                        strVal = strVal.Replace(" kHz", "");
                        if (UInt32.TryParse(strVal, out uintVal))
                        {
                            uintVal *= 1000;
                            if (this.RadioState.frequency != uintVal.ToString())
                            {
                                this.RadioState.frequency = uintVal.ToString();
                                this.RadioState.FlagDirty("frequency");
                            }
                        }
                    }
                    else if (data.StartsWith("AMPLIFIER IS "))
                    {
                        // "AMPLIFIER IS ON" sets PWR to "1". Any other ending, such as OFF, sets
                        // it to "0".
                        if (data.EndsWith("ON"))
                        {
                            if (this.RadioState.button["PWR"] != "1")
                            {
                                this.RadioState.button["PWR"] = "1";
                                this.RadioState.FlagDirtyButton("PWR");
                            }
                        }
                        else
                        {
                            if (this.RadioState.button["PWR"] != "0")
                            {
                                this.RadioState.button["PWR"] = "0";
                                this.RadioState.FlagDirtyButton("PWR");
                            }
                        }
                    }
                    else if (data.StartsWith("AUTOTUNE "))
                    {
                        // "AUTOTUNE ENABLE" sets AUTO to 1. "AUTOTUNE DISABLE" does not contain
                        // "ENABLE", so it takes the else branch.
                        if (data.Contains("ENABLE"))
                        {
                            if (this.RadioState.button["AUTO"] != "1")
                            {
                                this.RadioState.button["AUTO"] = "1";
                                this.RadioState.FlagDirtyButton("AUTO");
                            }
                        }
                        else
                        {
                            if (this.RadioState.button["AUTO"] != "0")
                            {
                                this.RadioState.button["AUTO"] = "0";
                                this.RadioState.FlagDirtyButton("AUTO");
                                // When AUTO drops from 1 to 0, this asks for AUTOTUNE ON again,
                                // subject to the fault, band and warm-up checks in SetButton. It
                                // runs on the receive handler's thread.
                                SetButton("AUTO", "1"); //force back on
                            }
                        }
                    }
                    else if (data.StartsWith("BAND = "))
                    {
                        // BAND, TUNE and LOAD lines only produce info messages, and only when the
                        // text changes. For example, "BAND = 20" repeated every cycle is reported
                        // once.
                        if (lastBand != data)
                        {
                            lastBand = data;
                            RadioState.FlagInfo(data);
                        }
                    }
                    else if (data.StartsWith("TUNE = "))
                    {
                        if (lastTune != data)
                        {
                            lastTune = data;
                            RadioState.FlagInfo(data);
                        }
                    }
                    else if (data.StartsWith("SEGMENT = "))
                    {
                        return;
                    }
                    else if (data.StartsWith("LOAD = "))
                    {
                        if (lastLoad != data)
                        {
                            lastLoad = data;
                            RadioState.FlagInfo(data);
                        }
                    }
                    else if (data.StartsWith("SERIAL NUMBER = "))
                    {
                        return;
                    }
                    else if (data.StartsWith("10-METER "))
                    {
                        return;
                    }
                    else if (data.StartsWith("PANEL "))
                    {
                        return;
                    }
                    else if (data.StartsWith("DATE CODE = "))
                    {
                        return;
                    }
                    else if (data.StartsWith("STATE = "))
                    {
                        // Example: "STATE = OPERATE" gives OPER 1, WarmUp False and Ready True.
                        // Any other state turns OPER off. If its text mentions a warm-up, WarmUp
                        // stays True and Ready False; otherwise the amp counts as Ready.
                        if (data.Contains("OPERATE"))
                        {
                            if (this.RadioState.button["OPER"] != "1")
                            {
                                this.RadioState.button["OPER"] = "1";
                                this.RadioState.FlagDirtyButton("OPER");
                            }
                            if (this.RadioState.status["WarmUp"] != "False")
                            {
                                this.RadioState.status["WarmUp"] = "False";
                                this.RadioState.FlagDirtyStatus("WarmUp");
                            }
                            if (this.RadioState.status["Ready"] != "True")
                            {
                                this.RadioState.status["Ready"] = "True";
                                this.RadioState.FlagDirtyStatus("Ready");
                            }
                        }
                        else
                        {
                            if (this.RadioState.button["OPER"] != "0")
                            {
                                this.RadioState.button["OPER"] = "0";
                                this.RadioState.FlagDirtyButton("OPER");
                            }
                            if (data.Contains("WARM-UP") || data.Contains("WARMUP") || data.Contains("WARM UP"))
                            {
                                if (this.RadioState.status["WarmUp"] != "True")
                                {
                                    this.RadioState.status["WarmUp"] = "True";
                                    this.RadioState.FlagDirtyStatus("WarmUp");
                                }
                                if (this.RadioState.status["Ready"] != "False")
                                {
                                    this.RadioState.status["Ready"] = "False";
                                    this.RadioState.FlagDirtyStatus("Ready");
                                }
                            }
                            else
                            {
                                if (this.RadioState.status["WarmUp"] != "False")
                                {
                                    this.RadioState.status["WarmUp"] = "False";
                                    this.RadioState.FlagDirtyStatus("WarmUp");
                                }
                                if (this.RadioState.status["Ready"] != "True")
                                {
                                    this.RadioState.status["Ready"] = "True";
                                    this.RadioState.FlagDirtyStatus("Ready");
                                }
                            }
                        }
                    }
                    else if (data.StartsWith("MODE = "))
                    {
                        // "MODE = HIGH" selects High and "MODE = LOW" selects Low. Any other
                        // ending leaves the dropdown unchanged and reports the line.
                        if (data.EndsWith("LOW"))
                        {
                            if (this.RadioState.dropdown["Mode"] != "Low")
                            {
                                this.RadioState.dropdown["Mode"] = "Low";
                                this.RadioState.FlagDirtyDropdown("Mode");
                            }
                        }
                        else if (data.EndsWith("HIGH"))
                        {
                            if (this.RadioState.dropdown["Mode"] != "High")
                            {
                                this.RadioState.dropdown["Mode"] = "High";
                                this.RadioState.FlagDirtyDropdown("Mode");
                            }
                        }
                        else
                        {
                            RadioState.FlagInfo("Unknown mode: " + data);
                        }
                    }
                    else if (data.StartsWith("FWD = "))
                    {
                        // Example: with PowerOut showing 1400, a reading of 1500 shows at once and
                        // restarts the 3 s hold. A reading of 1200 is ignored until 3 s have
                        // passed since that peak. A reading of 0 always shows at once.
                        strVal = data.Split(new char[] { '=' }).Length > 1 ? data.Split(new char[] { '=' })[1].Trim() : "0";
                        strVal = strVal.Replace(" W", "");
                        if (UInt32.TryParse(strVal, out uintVal))
                        {
                            uint currPeak = UInt32.Parse(this.RadioState.slider["PowerOut"]);
                            if (uintVal > currPeak || uintVal == 0)
                            {
                                if (this.RadioState.slider["PowerOut"] != uintVal.ToString())
                                {
                                    this.RadioState.slider["PowerOut"] = uintVal.ToString();
                                    this.RadioState.FlagDirtySlider("PowerOut");
                                }
                                _lastPeakFWD = DateTime.Now;
                            }
                            else
                            {
                                if (DateTime.Now - _lastPeakFWD > TimeSpan.FromSeconds(3))
                                {
                                    if (this.RadioState.slider["PowerOut"] != uintVal.ToString())
                                    {
                                        this.RadioState.slider["PowerOut"] = uintVal.ToString();
                                        this.RadioState.FlagDirtySlider("PowerOut");
                                    }
                                }
                            }
                        }
                    }
                    else if (data.StartsWith("RFL = "))
                    {
                        strVal = data.Split(new char[] { '=' }).Length > 1 ? data.Split(new char[] { '=' })[1].Trim() : "0";
                        strVal = strVal.Replace(" W", "");
                        if (UInt32.TryParse(strVal, out uintVal))
                        {
                            // Reflected power uses the same peak hold. VSWR is recomputed after
                            // each valid RFL line, against whatever PowerOut shows at that moment.
                            uint currPeak = UInt32.Parse(this.RadioState.slider["Reflected"]);
                            if (uintVal > currPeak || uintVal == 0)
                            {
                                if (this.RadioState.slider["Reflected"] != uintVal.ToString())
                                {
                                    this.RadioState.slider["Reflected"] = uintVal.ToString();
                                    this.RadioState.FlagDirtySlider("Reflected");
                                }
                                _lastPeakREFL = DateTime.Now;
                            }
                            else
                            {
                                if (DateTime.Now - _lastPeakREFL > TimeSpan.FromSeconds(3))
                                {
                                    if (this.RadioState.slider["Reflected"] != uintVal.ToString())
                                    {
                                        this.RadioState.slider["Reflected"] = uintVal.ToString();
                                        this.RadioState.FlagDirtySlider("Reflected");
                                    }
                                }
                            }
                            CalculateVSWR();
                        }
                    }
                    else if (data.StartsWith("IG = "))
                    {
                        strVal = data.Split(new char[] { '=' }).Length > 1 ? data.Split(new char[] { '=' })[1].Trim() : "0";
                        strVal = strVal.Replace(" mA", "");
                        // Grid current is shown as a whole number of mA. A line such as "IG = 65
                        // mA" stores "65", and a value with a decimal point fails to parse and is
                        // ignored.
                        if (UInt32.TryParse(strVal, out uintVal))
                        {
                            if (this.RadioState.slider["GridCurrent"] != uintVal.ToString())
                            {
                                this.RadioState.slider["GridCurrent"] = uintVal.ToString();
                                this.RadioState.FlagDirtySlider("GridCurrent");
                            }
                        }
                    }
                    else if (data.StartsWith("IP = "))
                    {
                        strVal = data.Split(new char[] { '=' }).Length > 1 ? data.Split(new char[] { '=' })[1].Trim() : "0";
                        strVal = strVal.Replace(" A", "");
                        double dblVal;
                        // Plate current arrives in amps and is shown in mA. For example, "IP =
                        // 2.440 A" parses as 2.44 under the invariant culture and is stored as
                        // 2440.
                        if (double.TryParse(strVal, NumberStyles.Float, CultureInfo.InvariantCulture, out dblVal))
                        {
                            dblVal = dblVal * 1000;
                            if (this.RadioState.slider["PlateCurrent"] != dblVal.ToString())
                            {
                                this.RadioState.slider["PlateCurrent"] = dblVal.ToString();
                                this.RadioState.FlagDirtySlider("PlateCurrent");
                            }
                        }
                    }
                    else if (data.StartsWith("RM"))
                    {
                        // The amp answers with RM lines, and each one triggers RM OFF, limited to
                        // once per 0.2 s. Updating _lastRM also pauses the poller for 0.5 s.
                        if (DateTime.Now - _lastRM > TimeSpan.FromSeconds(0.2))
                        {
                            lock (_pollSendLock)
                            {
                                this.com.WriteLine("RM OFF");
                            }
                            _lastRM = DateTime.Now;
                            this.RadioState.FlagInfo("Turned RM off...");
                        }
                    }
                    else if (data.Contains("DEFAULT")) //AUTOTUNE DEFAULTED TO DISABLED
                    {
                        // Lines such as "METER DEFAULTED TO IG, RFL" stop here. Without this
                        // branch they would be reported as UNKNOWN.
                        return;
                    }
                    else if (data.StartsWith("HFAULT"))
                    {
                        //HFAULT = 00
                        if (this.lastHFAULT != data)
                        {
                            // The hard-fault line is stored as it arrives, for example "HFAULT =
                            // 00", and flagged only when its text changes. SFAULT lines follow the
                            // same rule for Soft Faults.
                            this.lastHFAULT = data;
                            this.RadioState.message["Hard Faults"] = data;
                            this.RadioState.FlagDirtyMessage("Hard Faults");
                        }
                    }
                    else if (data.StartsWith("SFAULT"))
                    {
                        //SFAULT = 00
                        if (this.lastSFAULT != data)
                        {
                            this.lastSFAULT = data;
                            this.RadioState.message["Soft Faults"] = data;
                            this.RadioState.FlagDirtyMessage("Soft Faults");
                        }
                    }
                    else if (data.Contains("FAULT = "))
                    {
                        //FAULT = HEATSINK
                        //FIRST 3 MINUTES

                        //7290, on 21MHz
                        //EXTREME MISTUNE

                        //4CX1500B plate overdissipation
                        //FAULT = OVER TEMPERATURE
                        this.ampFaulted = true;
                        // This test must come after the HFAULT and SFAULT tests, because "HFAULT =
                        // 00" also contains "FAULT = ". Such a line marks the amp faulted and puts
                        // the whole line under Faults, and it is flagged every time it arrives.
                        RadioState.message["Faults"] = data;
                        RadioState.FlagDirtyMessage("Faults");
                    }
                    else if (data.Contains("EXTREME MISTUNE"))
                    {
                        this.ampFaulted = true;
                        RadioState.message["Faults"] = data;
                        RadioState.FlagDirtyMessage("Faults");
                    }
                    else
                    {
                        // Anything unmatched is passed on as info so it can be seen, and nothing
                        // in the state changes.
                        RadioState.FlagInfo("UNKNOWN: " + data);
                    }
                }
            }
        }

        /// <summary>
        /// Derives VSWR from the shown reflected and forward power, with rho = sqrt(refl / power)
        /// and VSWR = (1 + rho) / (1 - rho), rounded to 2 places. Example: 100 W reflected over
        /// 1600 W forward gives rho 0.25 and 1.25 / 0.75 = 1.67.
        /// </summary>
        private void CalculateVSWR()
        {
            double refl;
            if (double.TryParse(this.RadioState.slider["Reflected"], out refl))
            {
                double power;
                if (double.TryParse(this.RadioState.slider["PowerOut"], out power))
                {
                    if (power > 0 && refl > 0)
                    {
                        double vswrdiv = (double)Math.Sqrt(refl / power);
                        // When reflected equals forward power, rho is 1 and the divisor is 0. The
                        // result is infinite, so 99 is shown instead.
                        if (!double.IsInfinity(vswrdiv) && !double.IsInfinity((1 + vswrdiv) / (1 - vswrdiv)))
                        {
                            double vswr = (double)Math.Round((1 + vswrdiv) / (1 - vswrdiv), 2);
                            if (this.RadioState.slider["VSWR"] != vswr.ToString())
                            {
                                this.RadioState.slider["VSWR"] = vswr.ToString();
                                this.RadioState.FlagDirtySlider("VSWR");
                            }
                        }
                        else
                        {
                            if (this.RadioState.slider["VSWR"] != "99")
                            {
                                this.RadioState.slider["VSWR"] = "99";
                                this.RadioState.FlagDirtySlider("VSWR");
                            }

                        }
                    }
                    else if (power > 0 && refl == 0)
                    {
                        // With forward power but no reflected power, VSWR shows "1.0". With no
                        // forward power it shows "0".
                        if (this.RadioState.slider["VSWR"] != "1.0")
                        {
                            this.RadioState.slider["VSWR"] = "1.0";
                            this.RadioState.FlagDirtySlider("VSWR");
                        }
                    }
                    else
                    {
                        if (this.RadioState.slider["VSWR"] != "0")
                        {
                            this.RadioState.slider["VSWR"] = "0";
                            this.RadioState.FlagDirtySlider("VSWR");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Takes a frequency in Hz as a string. If it lies inside one of the listed ranges and
        /// differs from lastFreq, it is sent in kHz; otherwise the amp is marked out of band.
        /// Returns false only when the string is not an unsigned number.
        /// </summary>
        private bool SetFrequency(string data)
        {
            uint freq;
            if (UInt32.TryParse(data, out freq))
            {
                if (lastFreq != freq)
                {
                    if ((freq >= 1800000 && freq <= 2000000) || (freq >= 3500000 && freq <= 4000000) || (freq >= 7000000 && freq <= 7300000) 
                        || (freq >= 10100000 && freq <= 10150000) || (freq >= 14000000 && freq <= 14350000) || (freq >= 18068000 && freq <= 18168000) 
                        || (freq >= 21000000 && freq <= 21450000) || (freq >= 24890000 && freq <= 24990000) || (freq >= 28000000 && freq <= 29700000))
                    {
                        this.outOfBand = false;
                        // Example: 14300000 lies in the 14000000 to 14350000 range. Divided by
                        // 1000 it becomes FREQ 14300, and the division drops sub-kHz digits, so
                        // 14300999 also sends 14300.
                        freq = (freq / 1000);
                        lock (_pollSendLock)
                        {
                            this.com.WriteLine("FREQ " + freq.ToString());
                        }
                        this.lastFreq = freq;
                    }
                    else
                    {
                        // Example: 5000000 matches no range, so outOfBand is set. SetButton then
                        // sends OPER OFF, except during warm-up, when it only reports info.
                        this.outOfBand = true;
                        this.SetButton("OPER", "0");
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Turns one button request into a command. It returns false only for an unknown name and
        /// true even when the request is refused with an info message.
        /// </summary>
        private bool SetButton(string item, string data)
        {
            switch (item)
            {
                case "PWR":
                    lock (_pollSendLock)
                    {
                        // Power off also updates RadioState at once. Power on waits for an
                        // "AMPLIFIER IS ON" line to set PWR to 1.
                        if (data == "1")
                        {
                            this.com.WriteLine("AC ON");
                        }
                        else
                        {
                            this.com.WriteLine("AC OFF");
                            this.RadioState.button["PWR"] = "0";
                            this.RadioState.FlagDirtyButton("PWR");
                        }
                    }
                    break;
                case "OPER":
                    // Checks run in this order: warm-up, then the fault flag, then out-of-band.
                    // OPER OFF can still be sent out of band, but not during warm-up.
                    if (this.RadioState.status["WarmUp"] != "False")
                    {
                        this.RadioState.FlagInfo("Amp is in Warm Up period, control is disabled.");
                    }
                    else
                    {
                        if (this.ampFaulted)
                        {
                            // While faulted, any OPER request, on or off, sends OPER OFF and
                            // clears both the flag and the Faults message. A second request is
                            // needed to go back to operate.
                            lock (_pollSendLock)
                            {
                                this.com.WriteLine("OPER OFF");
                            }
                            this.ampFaulted = false;
                            RadioState.message["Faults"] = "";
                            RadioState.FlagDirtyMessage("Faults");
                        }
                        else
                        {
                            lock (_pollSendLock)
                            {
                                if (data == "1")
                                {
                                    if (!this.outOfBand)
                                    {
                                        this.com.WriteLine("OPER ON");
                                    }
                                    else
                                    {
                                        this.RadioState.FlagInfo("Amp is out of band, OPERATE not allowed.");
                                    }
                                }
                                else
                                {
                                    this.com.WriteLine("OPER OFF");
                                }
                            }
                        }
                    }
                    break;
                case "AUTO":
                    // Checks run in this order: fault, then out-of-band, then warm-up. Only when
                    // all three pass is AUTOTUNE ON or OFF written.
                    if (this.ampFaulted)
                    {
                        this.RadioState.FlagInfo("Amp faulted, AUTOTUNE not allowed.");
                    }
                    else
                    {
                        if (!this.outOfBand)
                        {
                            if (this.RadioState.status["WarmUp"] == "False")
                            {
                                lock (_pollSendLock)
                                {
                                    if (data == "1")
                                        this.com.WriteLine("AUTOTUNE ON");
                                    else
                                        this.com.WriteLine("AUTOTUNE OFF");
                                }
                            }
                            else
                            {
                                this.RadioState.FlagInfo("Amp is in Warm Up period, control is disabled.");
                            }
                        }
                        else
                        {
                            this.RadioState.FlagInfo("Amp is out of band, AUTOTUNE not allowed.");
                        }
                    }
                    break;
                default:
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Handles only Mode. Any value containing "high" in any case sends MODE HIGH, for example
        /// "High". Any other value, such as "Low" or "", sends MODE LOW. Other names return false.
        /// </summary>
        private bool SetDropdown(string item, string data)
        {
            switch (item)
            {
                case "Mode":
                    lock (_pollSendLock)
                    {
                        if (data.ToLower().Contains("high"))
                            this.com.WriteLine("MODE HIGH");
                        else
                            this.com.WriteLine("MODE LOW");
                    }
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Sliders only report readings, so a slider request sends nothing and returns false.
        /// </summary>
        private bool SetSlider(string item, string data)
        {
            return false;
        }

        /// <summary>
        /// Message requests likewise send nothing and return false.
        /// </summary>
        private bool SetMessage(string item, string data)
        {
            return false;
        }

        /// <summary>
        /// Sends one query per turn. It waits until the handler sets dataRecvd and at least 0.5 s
        /// have passed since the last RM OFF. Before each query it adjusts pollIndex from the
        /// current power, output and warm-up state. It ends when isRunning or
        /// RadioState.isConnected goes false.
        /// </summary>
        private void PollingThread()
        {
            int pollIndex = 0;
            int timeoutcount = 0;
            while (this.isRunning && this.RadioState != null && this.RadioState.isConnected)
            {
                if (this.dataRecvd)
                {
                    if (DateTime.Now - _lastRM > TimeSpan.FromSeconds(0.5))
                    {
                        if (this.com != null && this.com.IsOpen)
                        {
                            timeoutcount = 0;
                            this.dataRecvd = false;
                            if (this.RadioState.button["PWR"] != "1")
                            {
                                // While the amp is not powered, index 99 falls to PollIndex's
                                // default case. That sends AC and returns 1, so an off amp is
                                // queried with AC only, about every half second.
                                pollIndex = 99;
                                Thread.Sleep(500);
                            }
                            // Any output power jumps into the transmit loop. Example: PowerOut
                            // "1400" with pollIndex 5 moves to 20.
                            if (double.Parse(this.RadioState.slider["PowerOut"]) > 0 && pollIndex < 20)
                                pollIndex = 20;
                            // During warm-up every turn is forced to index 30, which polls OPER
                            // and returns 31. Once warm-up ends, 31 falls to the default case,
                            // which sends AC and restarts at 1.
                            if (this.RadioState.status["WarmUp"] != "False")
                                pollIndex = 30;
                            else if (pollIndex == 30)
                                pollIndex = 99;
                            // Held while the query is written, so that it cannot interleave with a
                            // command from the monitor thread or the handler.
                            lock (_pollSendLock)
                            {
                                pollIndex = PollIndex(pollIndex);
                            }
                        }
                    }
                }
                else
                {
                    // If no reply arrives for 21 waits of 50 ms, about 1.05 s, the next query is
                    // forced. PowerOut is set to "1" without a dirty flag, which sends the next
                    // turn into the transmit loop until an FWD line replaces the value.
                    Thread.Sleep(50);
                    timeoutcount++;
                    if (timeoutcount > 20)
                    {
                        timeoutcount = 0;
                        this.dataRecvd = true;
                        this.RadioState.slider["PowerOut"] = "1";
                        this.RadioState.FlagInfo("Polling timeout.");
                    }
                }
            }
        }

        private bool TryWriteLine(string data)
        {
            try
            {
                // Any exception from the write is caught and reported as false, including a 1 s
                // write timeout or a port that is null, so the poller keeps running.
                this.com.WriteLine(data);
                return true;
            }
            catch (Exception ex)
            {
            }
            return false;
        }

        private int PollIndex(int pollIndex)
        {
            // Sends the query for the current index and returns the next one. Indexes 0 to 27
            // advance by one, 28 chooses 19 or 1, and 30 returns 31. Any other value, 29 included,
            // sends AC and restarts at 1. Up to 22, PWR is queried every other turn.
            switch (pollIndex)
            {
                case 0:
                    TryWriteLine("AC");
                    break;
                case 1:
                    this.TryWriteLine("AC");
                    break;
                case 2:
                    this.TryWriteLine("PWR");
                    break;
                case 3:
                    this.TryWriteLine("MODE");
                    break;
                case 4:
                    this.TryWriteLine("PWR");
                    break;
                case 5:
                    this.TryWriteLine("OPER");
                    break;
                case 6:
                    this.TryWriteLine("PWR");
                    break;
                case 7:
                    this.TryWriteLine("FREQ");
                    break;
                case 8:
                    this.TryWriteLine("PWR");
                    break;
                case 9:
                    this.TryWriteLine("SEG");
                    break;
                case 10:
                    this.TryWriteLine("PWR");
                    break;
                case 11:
                    this.TryWriteLine("TUNE");
                    break;
                case 12:
                    this.TryWriteLine("PWR");
                    break;
                case 13:
                    this.TryWriteLine("AC");
                    break;
                case 14:
                    this.TryWriteLine("PWR");
                    break;
                case 15:
                    this.TryWriteLine("LOAD");
                    break;
                case 16:
                    this.TryWriteLine("PWR");
                    break;
                case 17:
                    this.TryWriteLine("AUTOTUNE");
                    break;
                case 18:
                    this.TryWriteLine("PWR");
                    break;
                case 19:
                    this.TryWriteLine("REFL");
                    break;
                case 20:
                    this.TryWriteLine("PWR");
                    break;
                case 21:
                    this.TryWriteLine("REFL");
                    break;
                case 22:
                    this.TryWriteLine("PWR");
                    break;
                case 23:
                    this.TryWriteLine("GRID");
                    break;
                case 24:
                    this.TryWriteLine("REFL");
                    break;
                case 25:
                    this.TryWriteLine("METER IP");
                    break;
                case 26:
                    this.TryWriteLine("PWR");
                    break;
                case 27:
                    this.TryWriteLine("FREQ");
                    break;
                case 28:
                    this.TryWriteLine("REFL");
                    // Transmit loop: while output is above 0, indexes 19 to 28 repeat, covering
                    // PWR, REFL, GRID, METER IP and FREQ; at 0 W the full cycle starts again at 1.
                    return double.Parse(this.RadioState.slider["PowerOut"]) > 0 ? 19 : 1;
                case 30:
                    this.TryWriteLine("OPER");
                    break;
                default: //poll STATE to check for errors
                    this.TryWriteLine("AC");
                    return 1;
            }
            return pollIndex + 1;
        }
    }
}
