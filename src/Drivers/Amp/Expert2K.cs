/*
 * Drives an amplifier over a serial port by mirroring its status into one RadioData object and
 * carrying out requests found in a second one. The constructor starts a background thread that
 * watches RadioSetState. A connect request opens the port, asks for a status frame to pick the
 * model, builds the UI items through InitDriver and starts PollingThread. PollingThread asks for
 * status about every 200 ms and passes each reply to ParseStatus. The serial port, the isRunning
 * flag, comlock and AmpBand are shared between the two threads, and comlock keeps the status
 * exchange and most command frames from interleaving.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Collections;
using System.IO.Ports;
using System.Globalization;


namespace IXVALIN.Drivers.Amp
{
    public class Expert2K : IDisposable
    {
        #region resource management
        // Flag: Has Dispose already been called?
        bool _disposed = false;

        /// <summary>
        /// Clearing isRunning ends both background loops, because the request loop and LoopCanRun
        /// both test it on every pass. The port is closed only on the disposing path, and _disposed
        /// makes any later call do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this._disposed)
            {
                // terminate threads here if they are not disposed!
                isRunning = false;
                if (disposing)
                {
                    if (this.com != null && this.com.IsOpen) this.com.Close();
                }
                this._disposed = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code.  Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            // The object is already cleaned up at this point, so the finalizer is told not to run
            // Dispose a second time.
            GC.SuppressFinalize(this);
        }
        #endregion


        #region Basic Variables

        /// <summary>
        /// The state this driver reports, which is written mostly by the polling thread and the
        /// request loop.
        /// </summary>
        private RadioData RadioState { set; get; }
        /// <summary>
        /// The requests coming in: connect and close flags plus dirty buttons, dropdowns, sliders,
        /// messages and frequency, all read by the request loop.
        /// </summary>
        private RadioData RadioSetState { set; get; }
        private RadioConfig RadioConfig { set; get; }
        /// <summary>
        /// Volatile because it is written by Connect, Disconnect and Dispose and read by the two
        /// background threads without a lock.
        /// </summary>
        private volatile bool isRunning;
        /// <summary>
        /// Held by the polling request/reply exchange, by SetButton calls from the request loop and
        /// by SetFrequency, so their frames do not mix on the line.
        /// </summary>
        private object comlock = new object();
        private ComPort com;
        private Thread pollRadio;
        private bool dataRecvd = false;
        private object _pollSendLock = new object();
        /// <summary>
        /// Time of the last logged parse failure, used to log at most one group of parse errors
        /// every 5 seconds.
        /// </summary>
        private DateTime _lastException = DateTime.MinValue;
        #endregion


        #region spike removal
        /// <summary>
        /// The hold fields implement a peak hold for each meter. A higher reading replaces the held
        /// value at once. Lower readings only raise the count, and once the count has passed Max
        /// the next reading replaces the value. With Max 40 the held peak survives 41 lower polls
        /// and is replaced on the 42nd.
        /// </summary>
        private int tmpPwrMeterHoldMax = 40;
        private int tmpPwrMeterHoldCount = 0;
        private String tmpPwrMeterHold = "0";
        private int tmpVswrMeterHoldMax = 40;
        private int tmpVswrMeterHoldCount = 0;
        private String tmpVswrMeterHold = "0";
        private int tmpVswrMeterHoldMaxT = 40;
        private int tmpVswrMeterHoldCountT = 0;
        private String tmpVswrMeterHoldT = "0";
        private int tmpCurrentMeterHoldMax = 40;
        private int tmpCurrentMeterHoldCount = 0;
        private String tmpCurrentMeterHold = "0";
        /// <summary>
        /// Counts status replies that do not have 22 fields, so the invalid-reply message is not
        /// logged on every poll.
        /// </summary>
        private int errCounter = 0;
        /// <summary>
        /// Band position taken from status field 6 and used by SetFrequency as the starting point
        /// for stepping. It changes only when ParseStatus runs.
        /// </summary>
        int AmpBand = 0;
        /// <summary>
        /// Set when a Tune frame is sent. PollingThread turns the Tune button back to "0" once 3
        /// seconds have passed.
        /// </summary>
        private DateTime TuneBtnStart = DateTime.Now;
        #endregion

        /// <summary>
        /// The constructor does not open the port. A connection is made only when the request loop
        /// sees RadioSetState.connect.
        /// </summary>
        public Expert2K(RadioConfig _config, RadioData _RadioState, RadioData _RadioSetState)
        {
            this.RadioConfig = _config;
            this.RadioState = _RadioState;
            this.RadioSetState = _RadioSetState;
            this.com = new ComPort();
            // isRunning must be true before the request thread starts, because its loop tests the
            // flag on entry and would exit at once otherwise.
            this.isRunning = true;
            this.MonitorForSetRequests();
        }

        ~Expert2K()
        {
            Dispose(true);
        }

        /// <summary>
        /// Called from Connect after RadioState.radio is set, because the antenna count, the
        /// PowerOut range and the extra temperature sliders depend on the model string.
        /// </summary>
        private void InitDriver()
        {
            this.RadioState.id = "Expert Amp";
            this.RadioState.version = "0.9";

            this.RadioState.buttons = "PWR,OPER,Tune";
            // AddItemsToList creates each named key with "0" before the indexer sets the real
            // default.
            this.AddItemsToList(this.RadioState.buttons, this.RadioState.button);
            this.RadioState.button["PWR"] = "1";
            this.RadioState.button["OPER"] = "0";

            this.RadioState.dropdowns = "Mode,Antenna";
            this.AddItemsToList(this.RadioState.dropdowns, this.RadioState.list);
            this.AddItemsToList(this.RadioState.dropdowns, this.RadioState.dropdown);

            this.RadioState.list["Mode"] = "H,M,L";
            this.RadioState.dropdown["Mode"] = "L";
            // Only "2K-FA" contains "2K", so that model gets six antennas. "1.3K-FA" and "1.5K-FA"
            // get four.
            if (this.RadioState.radio.Contains("2K"))
            {
                this.RadioState.list["Antenna"] = "ANT1,ANT2,ANT3,ANT4,ANT5,ANT6";
                this.RadioState.dropdown["Antenna"] = "ANT1";
            }
            else
            {
                this.RadioState.list["Antenna"] = "ANT1,ANT2,ANT3,ANT4";
                this.RadioState.dropdown["Antenna"] = "ANT1";
            }

            this.RadioState.sliders = "PowerOut,VSWR,VSWR(t),Current,Voltage,Temp";
            if (this.RadioState.radio == "2K-FA")
            {
                this.RadioState.sliders += ",Temp(l),Temp(c)";
            }
            this.AddItemsToList(this.RadioState.sliders, this.RadioState.range);
            this.AddItemsToList(this.RadioState.sliders, this.RadioState.slider);
            // The range strings are passed through to RadioState as they are.
            if (this.RadioState.radio == "2K-FA") this.RadioState.range["PowerOut"] = "0,3000,0 W"; else this.RadioState.range["PowerOut"] = "0,2000,0 W";
            this.RadioState.slider["PowerOut"] = "0";
            this.RadioState.range["VSWR"] = "0,20,0";
            this.RadioState.slider["VSWR"] = "0";
            this.RadioState.range["VSWR(t)"] = "0,20,0";
            this.RadioState.slider["VSWR(t)"] = "0";
            this.RadioState.range["Current"] = "0,999,0 A";
            this.RadioState.slider["Current"] = "0";
            this.RadioState.range["Voltage"] = "0,999,0 V";
            this.RadioState.slider["Voltage"] = "0";
            this.RadioState.range["Temp"] = "0,250,0 ";
            this.RadioState.slider["Temp"] = "0";
            if (this.RadioState.radio == "2K-FA")
            {
                this.RadioState.range["Temp(l)"] = "0,250,0 ";
                this.RadioState.slider["Temp(l)"] = "0";
                this.RadioState.range["Temp(c)"] = "0,250,0 ";
                this.RadioState.slider["Temp(c)"] = "0";
            }

            this.RadioState.messages = "Warn,Fault";
            this.AddItemsToList(this.RadioState.messages, this.RadioState.message);
            // Both messages stay in place when the state is marked dirty. ParseStatus replaces
            // them itself.
            this.RadioState.messageClearOnDirty["Warn"] = false;
            this.RadioState.messageClearOnDirty["Fault"] = false;
        }


        /// <summary>
        /// The loop handles one kind of work per pass. A connect request wins over a close request,
        /// and a close request wins over dirty items. It sleeps 10 ms only when none of these is
        /// pending. The loop leaves once isRunning is false, and Disconnect clears that flag too.
        /// </summary>
        private void MonitorForSetRequests()
        {
            Thread _monitorForSetRequests;
            _monitorForSetRequests = new Thread(() =>
                {
                    for (bool stayInLoop = isRunning; stayInLoop; stayInLoop = isRunning)
                    {
                        // The request flag is reset before acting, so a failed Connect is not
                        // retried until a new connect is asked for.
                        if (this.RadioSetState.connect)
                        {
                            RadioSetState.connect = false;
                            this.Connect();
                        }
                        else if (this.RadioSetState.close)
                        {
                            RadioSetState.close = false;
                            this.Disconnect();
                        }
                        else if (isRunning && this.com != null && com.IsOpen && this.RadioSetState.IsDirty)
                        {
                            List<string> dirty = this.RadioSetState.GetDirty();
                            for (int x = 0; x < dirty.Count; x++)
                            {
                                // Checked again for each dirty category, because a close or
                                // dispose on another thread can drop the port partway through the
                                // list.
                                if (isRunning && this.com != null && com.IsOpen)
                                {
                                    if (dirty[x] == "frequency")
                                    {
                                        // The result is ignored. SetFrequency returns true
                                        // whatever happens.
                                        if (this.SetFrequency(RadioSetState.frequency))
                                        {
                                        }
                                    }
                                    else if (dirty[x] == "button")
                                    {
                                        List<string> dirtyButton = this.RadioSetState.GetDirtyButtons();
                                        for (int xButton = 0; xButton < dirtyButton.Count; xButton++)
                                        {
                                            lock (this.comlock)
                                            {
                                                // The amp's reply to a button is not awaited.
                                                // RadioState takes the requested value at once, and
                                                // later status polls can overwrite it (for example
                                                // OPER from field 2, or PWR on a polling timeout).
                                                this.SetButton(dirtyButton[xButton], RadioSetState.button[dirtyButton[xButton]]);
                                            }
                                            this.RadioState.button[dirtyButton[xButton]] = RadioSetState.button[dirtyButton[xButton]];
                                            this.RadioState.FlagDirtyButton(dirtyButton[xButton]);
                                        }
                                    }
                                    else if (dirty[x] == "dropdown")
                                    {
                                        List<string> dirtyDrop = RadioSetState.GetDirtyDropdowns();
                                        for (int xDrop = 0; xDrop < dirtyDrop.Count; xDrop++)
                                        {
                                            // SetDropdown is called without comlock, so polling
                                            // keeps updating RadioState while it waits for the
                                            // dropdown to match.
                                            this.SetDropdown(dirtyDrop[xDrop], RadioSetState.dropdown[dirtyDrop[xDrop]]);
                                        }
                                    }
                                    else if (dirty[x] == "slider")
                                    {
                                        List<string> dirtySlider = RadioSetState.GetDirtySliders();
                                        for (int xSlider = 0; xSlider < dirtySlider.Count; xSlider++)
                                        {
                                            this.SetSlider(dirtySlider[xSlider],RadioSetState.slider[dirtySlider[xSlider]]);
                                        }
                                    }
                                    else if (dirty[x] == "message")
                                    {
                                        List<string> dirtyMessage = RadioSetState.GetDirtyMessages();
                                        for (int xMessage = 0; xMessage < dirtyMessage.Count; xMessage++)
                                        {
                                            this.SetMessage(dirtyMessage[xMessage], this.RadioSetState.message[dirtyMessage[xMessage]]);
                                        }
                                    }
                                }
                            }
                            // All dirty entries are cleared after the pass, including any that
                            // were skipped because the port closed partway through.
                            this.RadioSetState.ClearDirty();
                        }
                        else
                        {
                            Thread.Sleep(10);
                        }
                    }
                });
            _monitorForSetRequests.IsBackground = true;
            _monitorForSetRequests.Start();
        }

        /// <summary>
        /// Adds each item of the comma list named by list with a default value. It skips keys
        /// already present because SortedList.Add throws on a duplicate key, and InitDriver runs
        /// again on every connect.
        /// </summary>
        private void AddItemsToList(string list, System.Collections.Generic.SortedList<string, string> addto)
        {
            for (int x = 0; x < this.RadioState.GetListCount(list); x++)
            {
                if (!addto.ContainsKey(this.RadioState.GetItemByKey(list, x)))
                {
                    addto.Add(this.RadioState.GetItemByKey(list, x), "0");
                }
            }
        }
        private void AddItemsToList(string list, System.Collections.Generic.SortedList<string, bool> addto)
        {
            for (int x = 0; x < this.RadioState.GetListCount(list); x++)
            {
                if (!addto.ContainsKey(this.RadioState.GetItemByKey(list, x)))
                {
                    addto.Add(this.RadioState.GetItemByKey(list, x), false);
                }
            }
        }


        /// <summary>
        /// Returns false without trying when there is no port object or the port is already open.
        /// Disconnect sets com to null, so this guard also stops Connect after a disconnect.
        /// </summary>
        private bool Connect()
        {
            if (this.com == null || this.com.IsOpen) return false;

            this.com.PortName = this.RadioConfig.SerialPort;
            this.com.BaudRate = this.RadioConfig.SerialBaudRate;
            this.com.Handshake = Handshake.None;
            this.com.Parity = Parity.None;
            this.com.DataBits = 8;
            this.com.StopBits = StopBits.One;
            this.com.ReadBufferSize = 4096;
            this.com.WriteBufferSize = 4096;
            // A ReadTo that sees no "\n" within 1000 ms throws TimeoutException, which the catch
            // below reports as a firmware hint.
            this.com.ReadTimeout = 1000;
            this.com.WriteTimeout = 1000;

            try
            {
                if (!this.com.IsOpen) this.com.Open();
            }
            catch (Exception ex)
            {
                this.RadioState.FlagError("Serial Port Fatal Exception -> " + ex.Message);
                return false;
            }
            // The same DTR/RTS sequence that SetButton uses for PWR on runs here right after
            // opening, taking about 1.5 s.
            this.com.DtrEnable = false;
            this.com.RtsEnable = true;
            Thread.Sleep(1000);
            this.com.DtrEnable = true;
            this.com.RtsEnable = false;
            Thread.Sleep(500);
            this.com.DtrEnable = true;
            string reply = "";
            try
            {
                // Runs before the request so the ReadTo below picks up the reply to this request.
                this.com.ReadAllBytes();
                this.com.Send(this.BuildCommand(144));
                Thread.Sleep(100);
                reply = this.com.ReadTo("\n");
                string[] data = reply.Split(',');
                // The model comes from field 1 of the status reply. For example, a field
                // containing "20" selects "2K-FA". A reply with no comma makes data[1] throw,
                // which the general catch reports before the port is closed.
                if (data[1].Contains("20")) this.RadioState.radio = "2K-FA";
                else if (data[1].Contains("13")) this.RadioState.radio = "1.3K-FA";
                else this.RadioState.radio = "1.5K-FA";
                this.InitDriver();
            }
            catch (System.TimeoutException)
            {
                this.RadioState.FlagError("Timeout reading data. Old Firmware in Amplifier?");
                this.com.Close();
                return false;
            }
            catch (Exception ex)
            {
                this.RadioState.FlagError("Exception: " + ex.Message);
                this.com.Close();
                return false;
            }

            // ReadTo strips the newline, so this is empty only when the reply was a bare "\n".
            if (reply != "")
            {
                // Set again because Disconnect clears it, and the polling loop will not run
                // without it.
                this.isRunning = true;

                this.RadioState.isConnected = true;
                pollRadio = new Thread(new ThreadStart(PollingThread));
                pollRadio.Priority = ThreadPriority.Normal;
                pollRadio.IsBackground = true;
                // The polling thread's culture-dependent parsing and formatting follow invariant
                // rules, such as "." as the decimal separator.
                pollRadio.CurrentCulture = CultureInfo.InvariantCulture;
                pollRadio.Start();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Acts only while isRunning is true. Clearing the flag stops the polling loop, and the 200
        /// ms pause gives that loop time to finish its current pass before the port is closed and
        /// dropped.
        /// </summary>
        private void Disconnect()
        {
            if (isRunning == true)
            {
                isRunning = false;
                Thread.Sleep(200);
                if (this.com != null)
                {
                    try
                    {
                        if (this.com != null && this.com.IsOpen) this.com.Close();
                        this.com = null;
                    }
                    catch (Exception)
                    {
                        this.com = null;
                    }
                }
                if (RadioState != null) this.RadioState.isConnected = false;
            }
        }

        /// <summary>
        /// Every command is a 6-byte frame: three bytes of 85, then 1, then the command byte
        /// written twice. For example, 144 gives 85,85,85,1,144,144.
        /// </summary>
        private byte[] BuildCommand(byte cmd)
        {
            byte[] tosend = new byte[6];
            tosend[0] = 85;
            tosend[1] = 85;
            tosend[2] = 85;
            tosend[3] = 1;
            tosend[4] = cmd;
            tosend[5] = cmd;
            return tosend;
        }

        private bool LoopCanRun()
        {
            if (this.isRunning && this.RadioState != null && this.RadioState.isConnected) 
                return true;
            return false;
        }

        /// <summary>
        /// Each pass drains input, sends status request 144, waits 100 ms, reads up to "\n", parses
        /// the reply, then checks the polling timeout and the Tune timer and sleeps 100 ms. With
        /// these two sleeps a pass takes at least 200 ms.
        /// </summary>
        private void PollingThread()
        {
            DateTime LastSuccessPoll = DateTime.Now;
            string reply = "";
            while (LoopCanRun())
            {
                lock (this.comlock)
                {
                    try
                    {
                        this.com.ReadAllBytes();
                        this.com.Send(this.BuildCommand(144));
                        Thread.Sleep(100);
                        reply = this.com.ReadTo("\n");
                    }
                    catch (Exception e)
                    {
                        // Serial errors are reported only while PWR shows "1", so a switched-off
                        // amp that times out on every poll does not fill the log.
                        if (this.RadioState.button["PWR"] == "1") this.RadioState.FlagError("Serial Port Exception: " + e.Message);
                        reply = "";
                    }
                }
                if (reply != "")
                {
                    // Any non-empty reply counts as a successful poll, even one that later fails
                    // to parse or has the wrong field count.
                    LastSuccessPoll = DateTime.Now;
                    try
                    {
                        this.ParseStatus(reply);
                    }
                    catch (Exception ex)
                    {
                        // Throttled to one group of three messages per 5 seconds while bad data
                        // keeps arriving.
                        if (DateTime.Now > this._lastException + TimeSpan.FromSeconds(5.0))
                        {
                            this.RadioState.FlagError("Unable to parse status. Data Length: " + reply.Length.ToString());
                            this.RadioState.FlagError("Unable to parse status. Data Returned: " + reply);
                            this.RadioState.FlagError("Exception: " + ex.Message);
                            _lastException = DateTime.Now;
                        }
                    }
                }
                // After 2 seconds without a reply the amp is treated as off: PWR is set to "0" and
                // marked dirty. Resetting LastSuccessPoll spaces out repeats, and once PWR is "0"
                // this branch stops firing.
                if ((DateTime.Now - LastSuccessPoll).TotalMilliseconds > 2000 && this.RadioState.button["PWR"] != "0")
                {
                    LastSuccessPoll = DateTime.Now;
                    this.RadioState.FlagInfo("Polling Timeout, PWR off?");
                    if (this.RadioState.button["PWR"] != "0")
                    {
                        this.RadioState.button["PWR"] = "0";
                        this.RadioState.FlagDirtyButton("PWR");
                    }
                }
                // Tune works like a momentary button. The flag goes back to "0" once 3 seconds
                // have passed since the Tune frame, whatever the amp reports.
                if (DateTime.Now - TuneBtnStart > TimeSpan.FromSeconds(3) && 
                    this.RadioState.button["Tune"] == "1") {

                    this.RadioState.button["Tune"] = "0";
                    this.RadioState.FlagDirtyButton("Tune");
                }

                Thread.Sleep(100);
            }

        }

        /// <summary>
        /// Expects exactly 22 comma-separated fields. Any other count is only counted and logged
        /// now and then. Exceptions thrown here, such as Substring on an empty field 7, propagate
        /// to PollingThread, which reports them.
        /// </summary>
        private void ParseStatus(string data)
        {
            if (data != "")
            {
                string[] parsed = data.Split(',');
                if (parsed.Length == 22)
                {
                    string newOnline = (parsed[2] == "O") ? "1" : "0";
                    // Operate state is taken from the amp only while PWR is "1". A value of "O" in
                    // field 2 means "1" and anything else means "0".
                    if (this.RadioState.button["OPER"] != newOnline && this.RadioState.button["PWR"] == "1")
                    {
                        this.RadioState.FlagInfo("Operate: " + newOnline);
                        this.RadioState.button["OPER"] = newOnline;
                        this.RadioState.FlagDirtyButton("OPER");
                    }
                    bool newTune = (parsed[3] == "T") ? true : false;

                    AmpBand = Numeric.ToInt(parsed[6]);
                    // Only the first character of field 7 is used. For example, "2x" gives "ANT2".
                    string newAnt = "ANT" + parsed[7].Substring(0, 1);
                    if (this.RadioState.dropdown["Antenna"] != newAnt)
                    {
                        this.RadioState.dropdown["Antenna"] = newAnt;
                        this.RadioState.FlagDirtyDropdown("Antenna");
                    }
                    // The mode letter is copied as it is, so it matches the Mode list only when
                    // the amp sends H, M or L.
                    string newMode = parsed[9];
                    if (this.RadioState.dropdown["Mode"] != newMode)
                    {
                        this.RadioState.FlagInfo("Mode: " + newMode);
                        this.RadioState.dropdown["Mode"] = newMode;
                        this.RadioState.FlagDirtyDropdown("Mode");
                    }
                    string newPowerOut = parsed[10];
                    if (Numeric.ToInt(newPowerOut) > Numeric.ToInt(tmpPwrMeterHold))
                    {
                        tmpPwrMeterHold = newPowerOut;
                        tmpPwrMeterHoldCount = 0;
                    }
                    else if (tmpPwrMeterHoldCount > tmpPwrMeterHoldMax)
                    {
                        tmpPwrMeterHold = newPowerOut;
                        tmpPwrMeterHoldCount = 0;
                    }
                    else
                    {
                        tmpPwrMeterHoldCount++;
                    }
                    if (this.RadioState.slider["PowerOut"] != tmpPwrMeterHold)
                    {
                        this.RadioState.slider["PowerOut"] = tmpPwrMeterHold;
                        this.RadioState.FlagDirtySlider("PowerOut");
                    }
                    // The VSWR slider reads field 12 and VSWR(t) reads field 11. Both are compared
                    // as doubles so that decimal readings hold correctly.
                    string newVswr = parsed[12];
                    if (Numeric.ToDouble(newVswr) > Numeric.ToDouble(tmpVswrMeterHold))
                    {
                        tmpVswrMeterHold = newVswr;
                        tmpVswrMeterHoldCount = 0;
                    }
                    else if (tmpVswrMeterHoldCount > tmpVswrMeterHoldMax)
                    {
                        tmpVswrMeterHold = newVswr;
                        tmpVswrMeterHoldCount = 0;
                    }
                    else
                    {
                        tmpVswrMeterHoldCount++;
                    }
                    if (this.RadioState.slider["VSWR"] != tmpVswrMeterHold)
                    {
                        this.RadioState.slider["VSWR"] = tmpVswrMeterHold;
                        this.RadioState.FlagDirtySlider("VSWR");
                    }
                    newVswr = parsed[11];
                    if (Numeric.ToDouble(newVswr) > Numeric.ToDouble(tmpVswrMeterHoldT))
                    {
                        tmpVswrMeterHoldT = newVswr;
                        tmpVswrMeterHoldCountT = 0;
                    }
                    else if (tmpVswrMeterHoldCountT > tmpVswrMeterHoldMaxT)
                    {
                        tmpVswrMeterHoldT = newVswr;
                        tmpVswrMeterHoldCountT = 0;
                    }
                    else
                    {
                        tmpVswrMeterHoldCountT++;
                    }
                    if (this.RadioState.slider["VSWR(t)"] != tmpVswrMeterHoldT)
                    {
                        this.RadioState.slider["VSWR(t)"] = tmpVswrMeterHoldT;
                        this.RadioState.FlagDirtySlider("VSWR(t)");
                    }

                    string newVoltage = parsed[13];
                    newVoltage = newVoltage.Trim(' ');
                    double voltstmp = Numeric.ToDouble(newVoltage);
                    // Convert.ToInt32 rounds to the nearest integer, with halves going to the even
                    // number, before scaling by 10. For example, "48.7" gives 49 and then 490, and
                    // "48.5" gives 48 and then 480.
                    int volts = Convert.ToInt32(voltstmp) * 10;
                    if (this.RadioState.slider["Voltage"] != volts.ToString())
                    {
                        this.RadioState.slider["Voltage"] = volts.ToString();
                        this.RadioState.FlagDirtySlider("Voltage");
                    }

                    string newCurrent = parsed[14];
                    newCurrent = newCurrent.Trim(' ');
                    double currentTmp = Numeric.ToDouble(newCurrent);
                    int current = Convert.ToInt32(currentTmp) * 10;
                    // The current hold uses the scaled integer, so the held string and the slider
                    // are both in the ×10 units.
                    if (current > Numeric.ToInt(tmpCurrentMeterHold))
                    {
                        tmpCurrentMeterHold = current.ToString();
                        tmpCurrentMeterHoldCount = 0;
                    }
                    else if (tmpCurrentMeterHoldCount > tmpCurrentMeterHoldMax)
                    {
                        tmpCurrentMeterHold = current.ToString();
                        tmpCurrentMeterHoldCount = 0;
                    }
                    else
                    {
                        tmpCurrentMeterHoldCount++;
                    }
                    if (this.RadioState.slider["Current"] != tmpCurrentMeterHold)
                    {
                        this.RadioState.slider["Current"] = tmpCurrentMeterHold;
                        this.RadioState.FlagDirtySlider("Current");
                    }



                    // The raw field 18 is stored in Warn and logged, but Warn is not marked dirty
                    // here.
                    if (this.RadioState.message["Warn"] != parsed[18])
                    {
                        this.RadioState.message["Warn"] = parsed[18];
                        this.RadioState.FlagInfo("Warn: " + parsed[18]);
                    }

                    // Leading zeros are stripped, so "035" becomes "35". An all-zero field becomes
                    // empty and is then set to "0".
                    string newTemp = parsed[15].TrimStart(new char[] { '0' });
                    if (newTemp == "") newTemp = "0";
                    if (this.RadioState.slider["Temp"] != newTemp)
                    {
                        this.RadioState.slider["Temp"] = newTemp;
                        this.RadioState.FlagDirtySlider("Temp");
                    }
                    // The guard is needed because the Temp(l) and Temp(c) keys exist only for
                    // 2K-FA, and reading a missing key from the SortedList indexer throws.
                    if (this.RadioState.radio == "2K-FA")
                    {
                        newTemp = parsed[16].TrimStart(new char[] { '0' });
                        if (newTemp == "") newTemp = "0";
                        if (this.RadioState.slider["Temp(l)"] != newTemp)
                        {
                            this.RadioState.slider["Temp(l)"] = newTemp;
                            this.RadioState.FlagDirtySlider("Temp(l)");
                        }
                        newTemp = parsed[17].TrimStart(new char[] { '0' });
                        if (newTemp == "") newTemp = "0";
                        if (this.RadioState.slider["Temp(c)"] != newTemp)
                        {
                            this.RadioState.slider["Temp(c)"] = newTemp;
                            this.RadioState.FlagDirtySlider("Temp(c)");
                        }
                    }

                    // For example, field 18 "N" and field 19 "N" give two empty strings, and Fault
                    // is cleared without a log line. Field 18 "3" with field 19 "N" sets Fault to
                    // "WARN CODE: 3" and logs a warning.
                    string newWarn = (((parsed[18].Trim() != "N") && (parsed[18].Trim().Length > 0)) ? "WARN CODE: " + parsed[18] : "").Trim();
                    string newErr= (((parsed[19].Trim() != "N") && (parsed[19].Trim().Length > 0)) ? "ERR CODE: " + parsed[19] : "").Trim();
                    if (newErr.Length == 0 && this.RadioState.message["Fault"] != newWarn)
                    {
                        this.RadioState.message["Fault"] = newWarn;
                        this.RadioState.FlagDirtyMessage("Fault");
                        if (this.RadioState.message["Fault"].Length > 0) this.RadioState.FlagWarning("AMP WARNING: " + this.RadioState.message["Fault"]);
                    }
                    // Fault holds the error code from field 19 when there is one, else the warning
                    // code from field 18. When both carry a code, the error code is the one left in Fault.
                    // "N" or a blank field counts as no code.
                    if (newErr.Length > 0 && this.RadioState.message["Fault"] != newErr)
                    {
                        this.RadioState.message["Fault"] = newErr;
                        this.RadioState.FlagDirtyMessage("Fault");
                        if (this.RadioState.message["Fault"].Length > 0) this.RadioState.FlagError("AMP FAULT: " + this.RadioState.message["Fault"]);
                    }


                }
                else
                {
                    // The first message comes on the 32nd invalid reply and then on every 31st
                    // after it. The counter is not reset by valid replies.
                    if (errCounter > 30)
                    {
                        this.RadioState.FlagInfo("Read Invalid Command Response: " + data);
                        errCounter = 0;
                    }
                    errCounter++;
                }
            }
        }

        /// <summary>
        /// Maps a frequency in Hz to a band position and sends step frames to move the amp from
        /// AmpBand to that band. Input that does not parse or falls in no listed range sends
        /// nothing. For example, with AmpBand 5 and 7100000, freqBand is 3, so two 0x02 frames are
        /// sent. Position 11 in Bands is never chosen by these ranges.
        /// </summary>
        private bool SetFrequency(string data)
        {
            uint freqVal;
            int freqBand = -1;
            string[] Bands = { "160", "80", "60", "40", "30", "20", "17", "15", "12", "10", "6", "4" };
            if (uint.TryParse(data, out freqVal))
            {
                if (freqVal >= 1800000 && freqVal < 2000000) freqBand = 0;
                else if (freqVal >= 3500000 && freqVal <= 4000000) freqBand = 1;
                else if (freqVal >= 5300000 && freqVal <= 5450000) freqBand = 2;
                else if (freqVal >= 7000000 && freqVal <= 7300000) freqBand = 3;
                else if (freqVal >= 10100000 && freqVal <= 10150000) freqBand = 4;
                else if (freqVal >= 14000000 && freqVal <= 14350000) freqBand = 5;
                else if (freqVal >= 18068000 && freqVal <= 18168000) freqBand = 6;
                else if (freqVal >= 21000000 && freqVal <= 21450000) freqBand = 7;
                else if (freqVal >= 24890000 && freqVal <= 24990000) freqBand = 8;
                else if (freqVal >= 28000000 && freqVal <= 29700000) freqBand = 9;
                else if (freqVal >= 50000000 && freqVal <= 54000000) freqBand = 10;

                lock(this.comlock) {
                    if (freqBand < 0) { }
                    else if (freqBand < AmpBand)
                    {
                        // AmpBand is not updated here. The next status poll brings the amp's new
                        // band.
                        int val = AmpBand - freqBand;
                        RadioState.FlagInfo("Setting Amp to " + Bands[freqBand] + " Meters");
                        byte[] freqcmd = BuildCommand(0x02);
                        for (int x = 0; x < val; x++)
                        {
                            com.Send(freqcmd);
                        }

                    }
                    else if (freqBand > AmpBand)
                    {
                        int val = freqBand - AmpBand;
                        RadioState.FlagInfo("Setting Amp to " + Bands[freqBand] + " Meters");
                        byte[] freqcmd = BuildCommand(0x03);
                        for (int x = 0; x < val; x++)
                        {
                            com.Send(freqcmd);
                        }
                    }
                }
            }
            return true;
        }


        /// <summary>
        /// Returns true for PWR, OPER and Tune, and false for any other item.
        /// </summary>
        private bool SetButton(string item, string data)
        {
            switch (item)
            {
                case "PWR":
                    if (Numeric.ToBool(data))
                    {
                        // Power-on is signalled only by toggling DTR and RTS, with no frame sent,
                        // and it takes about 1.5 s while the caller holds comlock.
                        this.com.DtrEnable = false;
                        this.com.RtsEnable = true;
                        Thread.Sleep(1000);
                        this.com.DtrEnable = true;
                        this.com.RtsEnable = false;
                        Thread.Sleep(500);
                        this.com.DtrEnable = true;
                    }
                    else
                    {
                        // Power-off sends frame 0x0A and also clears OPER locally, since the amp
                        // cannot be operating once it is off.
                        this.com.Send(this.BuildCommand(0x0A));
                        this.RadioState.button["OPER"] = "0";
                        this.RadioState.FlagDirtyButton("OPER");
                    }
                    return true;
                case "OPER":
                    // The frame toggles operate, so it is sent only when the amp's state differs
                    // from the one asked for.
                    if (Numeric.ToBool(this.RadioState.button["OPER"]) != Numeric.ToBool(data))
                        this.com.Send(this.BuildCommand(0x0D));
                    return true;
                case "Tune":
                    // Only "1" sends the 0x09 frame. A request for "0" sends nothing and leaves
                    // the timer unchanged.
                    if (data == "1")
                    {
                        this.com.Send(this.BuildCommand(0x09));
                        TuneBtnStart = DateTime.Now;
                    }
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Each mode or antenna frame moves the selection one step. The method keeps sending, 300
        /// ms apart, until the polled RadioState value equals the request, and stops after 9 frames
        /// at most (about 2.7 s). The logged value is whatever state was reached, which may not be
        /// the one asked for. Any other item returns true without sending.
        /// </summary>
        private bool SetDropdown(string item, string data)
        {
            if (item == "Mode")
            {
                for (int x = 0; this.RadioState.dropdown["Mode"] != data && x < 9; x++)
                {
                    com.Send(this.BuildCommand(0x0B));
                    Thread.Sleep(300);
                }
                RadioState.FlagInfo("Setting mode: " + this.RadioState.dropdown["Mode"]);
                return true;
            }
            if (item == "Antenna")
            {
                for (int x = 0; this.RadioState.dropdown["Antenna"] != data && x < 9; x++)
                {
                    com.Send(this.BuildCommand(4));
                    Thread.Sleep(300);
                }
                RadioState.FlagInfo("Setting Antenna: " + this.RadioState.dropdown["Antenna"]);
            }
            return true;
        }

        /// <summary>
        /// Sliders are read-only here: no frame is sent and false is returned.
        /// </summary>
        private bool SetSlider(string item, string data)
        {
            return false;
        }
        /// <summary>
        /// Messages are only reported by the amp here: nothing is sent and false is returned.
        /// </summary>
        private bool SetMessage(string item, string data)
        {
            return false;
        }
        
    }
}
