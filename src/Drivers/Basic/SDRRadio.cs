/*
 * Drives a serial-connected radio with semicolon-terminated text commands, publishing its state
 * into one shared RadioData object and taking requests from another. The constructor fills
 * RadioState with the control layout and defaults, then starts a background loop that watches
 * RadioSetState for connect, close and changed-field flags. Connect opens the port, checks that
 * the radio answers a frequency query, and starts a second background thread. That thread polls
 * one setting every 100 ms and writes only changed values back, each with a dirty flag. The Set
 * methods turn requests into commands, and both loops stop once Disconnect clears isRunning.
 */
using System;
using System.IO.Ports;
using System.Threading;

namespace IXVALIN.Drivers.Basic
{
    public class SDRRadio : IDisposable
    {
        /// <summary>
        /// Read by the request loop and the polling loop on their own threads, and cleared by
        /// Disconnect; volatile makes each loop see the cleared value on its next check.
        /// </summary>
        private volatile bool isRunning;
        private bool _disposed;

        /// <summary>
        /// The _disposed guard makes repeat calls do nothing, so Disconnect runs at most once
        /// through this path.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this._disposed)
            {
                if (disposing)
                    this.Disconnect();

                this._disposed = true;
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
        #region Initialization
        /// <summary>
        /// The port may be null here, in which case Connect creates one. isRunning has to be true
        /// before MonitorForSetRequests starts, because the loop exits at once if it reads false.
        /// No port is opened here; a connection starts only when RadioSetState.connect is raised.
        /// </summary>
        public SDRRadio(ComPort _port, RadioConfig _config, RadioData _RadioState, RadioData _RadioSetState)
        {
            this.RadioConfig = _config;
            this.RadioState = _RadioState;
            this.RadioSetState = _RadioSetState;
            this.com = _port;
            this.isRunning = true;
            this.InitDriver();
            this.MonitorForSetRequests();
        }

        ~SDRRadio()
        {
            this.Dispose(!this._disposed);
        }

        /// <summary>
        /// RadioState is the published state that both background threads write; RadioSetState is
        /// the request input that the monitor loop reads and clears.
        /// </summary>
        RadioData RadioState { get; set; }
        RadioData RadioSetState { get; set; }

        /// <summary>
        /// Expands the button, dropdown and slider name strings into keyed entries through
        /// AddItemsToList, then writes the defaults. Poll and the request loop later index these
        /// keys directly by name, so they must exist before either thread runs.
        /// </summary>
        private void InitDriver()
        {
            this.RadioState.id = "SDR-Radio";
            this.RadioState.version = "0.9";
            this.RadioState.radio = "SDR-Radio";
            this.RadioState.buttons = "TX,A / B";
            this.AddItemsToList(this.RadioState.buttons, this.RadioState.button);

            this.RadioState.button["TX"] = "0";
            this.RadioState.button["A / B"] = "0";

            this.RadioState.dropdowns = "Mode,AGC,Filter";
            this.AddItemsToList(this.RadioState.dropdowns, this.RadioState.list);
            this.AddItemsToList(this.RadioState.dropdowns, this.RadioState.dropdown);
            // Each label here has to match a case in SetDpdwMode and in Poll's mode switch; any
            // other label makes SetDpdwMode send its default MD1;.
            this.RadioState.list["Mode"] = "DSB,LSB,USB,CW(u),FM,AM,CW(l),WFM,BFM";
            this.RadioState.dropdown["Mode"] = "LSB";

            this.RadioState.list["AGC"] = "Off,Fast,Med,Slow";
            this.RadioState.dropdown["AGC"] = "Med";

            // Each label has to match a case in SetDpdwFilter, or the default pair is sent
            // instead.
            this.RadioState.list["Filter"] = "600 Hz,800 Hz,1.0 kHz,2.2 kHz,2.5 kHz,2.8 kHz,4.5 kHz,6.0 kHz,7.0 kHz,8.0 kHz,100 kHz,150 kHz,200 kHz,250 kHz";
            this.RadioState.dropdown["Filter"] = "2.8 kHz";

            this.RadioState.sliders = "AF Gain";

            // Set before AddItemsToList runs on range on the next lines. Because AddItemsToList
            // skips keys that already exist, this "0,100,0" is kept rather than replaced with "0".
            this.RadioState.range["AF Gain"] = "0,100,0";

            this.AddItemsToList(this.RadioState.sliders, this.RadioState.range);
            this.AddItemsToList(this.RadioState.sliders, this.RadioState.slider);

            // Messages and statuses start empty; the request loop takes no action for message
            // requests.
            this.RadioState.messages = "";
            this.AddItemsToList(this.RadioState.messages, this.RadioState.message);
            this.AddItemsToList(this.RadioState.messages, this.RadioState.messageClearOnDirty);
            this.RadioState.statuses = "";
            this.AddItemsToList(this.RadioState.statuses, this.RadioState.status);
        }

        /// <summary>
        /// Marks the identity fields, both frequencies, the meter and each button, dropdown, list,
        /// slider and range entry as changed in RadioState.
        /// </summary>
        private void FlagRadioStateDirty()
        {
            this.RadioState.FlagDirty("id");
            this.RadioState.FlagDirty("version");
            this.RadioState.FlagDirty("context");
            this.RadioState.FlagDirty("radio");
            this.RadioState.FlagDirty("buttons");
            this.RadioState.FlagDirty("dropdowns");
            this.RadioState.FlagDirty("sliders");
            this.RadioState.FlagDirty("messages");
            this.RadioState.FlagDirty("statuses");
            this.RadioState.FlagDirty("frequency");
            this.RadioState.FlagDirty("frequencyB");
            this.RadioState.FlagDirty("smeter");
            this.RadioState.FlagDirtyButton("TX");
            this.RadioState.FlagDirtyButton("A / B");
            this.RadioState.FlagDirtyList("Mode");
            this.RadioState.FlagDirtyDropdown("Mode");
            this.RadioState.FlagDirtyList("AGC");
            this.RadioState.FlagDirtyDropdown("AGC");
            this.RadioState.FlagDirtyList("Filter");
            this.RadioState.FlagDirtyDropdown("Filter");
            this.RadioState.FlagDirtyList("AF Gain");
            this.RadioState.FlagDirtySlider("AF Gain");
            this.RadioState.FlagDirtyRange("AF Gain");
        }
        #endregion Initialization
        /// <summary>
        /// Each pass handles one kind of request in priority order: connect, then close, then
        /// changed fields. It sleeps 10 ms only when nothing is pending. The connect and close
        /// flags are cleared before acting, so each request runs once even when Connect returns
        /// false.
        /// </summary>
        private void MonitorForSetRequests()
        {
            Thread t = new Thread(() =>
            {
                while (this.isRunning)
                {
                    if (this.RadioSetState.connect)
                    {
                        this.RadioSetState.connect = false;
                        this.Connect();
                    }
                    else if (this.RadioSetState.close)
                    {
                        this.RadioSetState.close = false;
                        this.Disconnect();
                    }
                    else if (this.RadioSetState.IsDirty)
                    {
                        // GetDirty returns category names; the button, dropdown and slider
                        // categories are then expanded into their own lists of changed keys.
                        System.Collections.Generic.List<string> dirties = this.RadioSetState.GetDirty();
                        for (int i = 0; i < dirties.Count; i++)
                        {
                            if (dirties[i] == "frequency")
                            {
                                // RadioState takes the requested frequency only when the set call
                                // reports success; the next FA or FB poll replaces it with what
                                // the radio reports.
                                if (this.SetFrequency(this.RadioSetState.frequency))
                                {
                                    this.RadioState.frequency = this.RadioSetState.frequency;
                                    this.RadioState.FlagDirty("frequency");
                                }
                            }
                            else if (dirties[i] == "frequencyB")
                            {
                                if (this.SetFrequencyB(this.RadioSetState.frequencyB))
                                {
                                    this.RadioState.frequencyB = this.RadioSetState.frequencyB;
                                    this.RadioState.FlagDirty("frequencyB");
                                }
                            }
                            else if (dirties[i] == "button")
                            {
                                // Every changed button is sent through SetButton. Names other than
                                // TX and A / B only raise a warning there, but they are still
                                // copied into RadioState below.
                                System.Collections.Generic.List<string> bdirties = this.RadioSetState.GetDirtyButtons();
                                for (int b = 0; b < bdirties.Count; b++)
                                {
                                    this.SetButton(bdirties[b], this.RadioSetState.button[bdirties[b]]);
                                    if (!bdirties[b].StartsWith("A > B")) // this is a push button, no state to record in radio state.
                                    {
                                        this.RadioState.button[bdirties[b]] = this.RadioSetState.button[bdirties[b]];
                                        this.RadioState.FlagDirtyButton(bdirties[b]);
                                    }
                                }
                            }
                            else if (dirties[i] == "dropdown")
                            {
                                // The requested value goes into RadioState right after the command
                                // is sent, without reading it back. Poll corrects Mode and AGC on
                                // a later pass if the radio reports something else, but Filter is
                                // never polled, so it keeps the requested label.
                                System.Collections.Generic.List<string> ddirties = this.RadioSetState.GetDirtyDropdowns();
                                for (int d = 0; d < ddirties.Count; d++)
                                {
                                    this.SetDropdown(ddirties[d], this.RadioSetState.dropdown[ddirties[d]]);
                                    this.RadioState.dropdown[ddirties[d]] = this.RadioSetState.dropdown[ddirties[d]];
                                    this.RadioState.FlagDirtyDropdown(ddirties[d]);
                                }
                            }
                            else if (dirties[i] == "slider")
                            {
                                // The next AG poll overwrites this copied value with the radio's
                                // own reading.
                                System.Collections.Generic.List<string> sdirties = this.RadioSetState.GetDirtySliders();
                                for (int s = 0; s < sdirties.Count; s++)
                                {
                                    this.SetSlider(sdirties[s], this.RadioSetState.slider[sdirties[s]]);
                                    this.RadioState.slider[sdirties[s]] = this.RadioSetState.slider[sdirties[s]];
                                    this.RadioState.FlagDirtySlider(sdirties[s]);
                                }
                            }
                            else if (dirties[i] == "message") //message not supported by this radio.
                            {
                            }
                        }

                        // Runs after every listed category has been handled, so the same requests
                        // are not sent again on the next pass.
                        this.RadioSetState.ClearDirty();
                    }
                    else
                        Thread.Sleep(10);
                }
            });
            // A background thread does not keep the process alive once the foreground threads end.
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Adds each item that RadioState yields for the named list as a key with value "0". Keys
        /// already present are left alone, so repeated names and defaults set earlier survive.
        /// </summary>
        private void AddItemsToList(String list, System.Collections.Generic.SortedList<string, string> addto)
        {
            for (int ix = 0; ix < this.RadioState.GetListCount(list); ix++)
            {
                if (!addto.ContainsKey(this.RadioState.GetItemByKey(list, ix)))
                {
                    addto.Add(this.RadioState.GetItemByKey(list, ix), "0");
                }
            }
        }

        /// <summary>
        /// Same as the string overload, for boolean maps; new keys start as false.
        /// </summary>
        private void AddItemsToList(String list, System.Collections.Generic.SortedList<string, bool> addto)
        {
            for (int ix = 0; ix < this.RadioState.GetListCount(list); ix++)
            {
                if (!addto.ContainsKey(this.RadioState.GetItemByKey(list, ix)))
                {
                    addto.Add(this.RadioState.GetItemByKey(list, ix), false);
                }
            }
        }

        #region Radio Connection
        /// <summary>
        /// Returns false at once if RadioState already reports a connection. Port name and baud
        /// rate come from RadioConfig, with no handshake, no parity and 8 data bits.
        /// </summary>
        public bool Connect()
        {
            if (!this.RadioState.isConnected)
            {
                if (this.com == null)
                    this.com = new ComPort();
                
                this.com.PortName = this.RadioConfig.SerialPort;
                this.com.BaudRate = this.RadioConfig.SerialBaudRate;
                this.com.Handshake = Handshake.None;
                this.com.Parity = Parity.None;
                this.com.DataBits = 8;
                // StopBits is set only above 4800 baud; at 4800 or below, the port keeps whatever
                // stop-bit setting it already had. For example, 9600 sets One.
                if (this.com.BaudRate > 4800)
                    this.com.StopBits = StopBits.One;

                this.com.ReadBufferSize = 4096;
                this.com.WriteBufferSize = 4096;
                this.com.ReadTimeout = 1000;
                this.com.WriteTimeout = 1000;
                this.com.Encoding = System.Text.Encoding.ASCII;
                this.com.DiscardNull = true;
                Thread.Sleep(50);

                // An open failure is reported through FlagError and returns false, leaving
                // isConnected false.
                try { if (!this.com.IsOpen) this.com.Open(); }
                catch (Exception e)
                {
                    this.RadioState.FlagError("Serial Port Fatal Exception -> " + e.Message);
                    return false;
                }

                // AI0; is sent before any query. The radio must then answer FA; with a reply
                // starting with "FA" within three tries, each read up to ';'. After three misses,
                // Connect returns false with isConnected still false.
                this.com.Send("AI0;");
                if (!this.com.SendAndReadTo("FA;",";").StartsWith("FA")) // poll frequency to confirm connection
                    if (!this.com.SendAndReadTo("FA;",";").StartsWith("FA")) // poll frequency to confirm connection
                        if (!this.com.SendAndReadTo("FA;",";").StartsWith("FA")) // poll frequency to confirm connection
                            return false;

                // The connection is flagged and a new polling thread is started only after a
                // confirmed answer.
                this.RadioState.isConnected = true;
                this.pollRadio = new Thread(this.PollingThread);
                this.pollRadio.Priority = ThreadPriority.Normal;
                this.pollRadio.IsBackground = true;
                this.pollRadio.Start();
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Clearing isRunning ends both the polling loop and the request loop, since both check the
        /// same flag. Exceptions from Close are swallowed so that isConnected is still reset.
        /// </summary>
        private void Disconnect()
        {
            this.isRunning = false;
            if (com != null)
            {
                try { this.com.Close(); }
                catch (Exception) { }
            }
            if (this.RadioState != null)
                this.RadioState.isConnected = false;
        }

        /// <summary>
        /// Sends one query per call, then waits 100 ms. After the first pass the cycle has seven
        /// steps, so each value refreshes about every 700 ms plus reply time.
        /// </summary>
        private void PollingThread()
        {
            while (this.isRunning)
            {
                this.Poll();

                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Step index for Poll's round robin; only the polling thread reads or changes it and
        /// readFromRadio.
        /// </summary>
        int iPoll = 0;
        string readFromRadio = "";

        /// <summary>
        /// Sends the query chosen by iPoll, cuts the two-letter prefix and the trailing ';', and
        /// updates RadioState with a dirty flag only when the value changed. Any exception, such as
        /// a timeout or a reply too short for Substring, is swallowed and iPoll still advances, so
        /// one bad reply skips just that item.
        /// </summary>
        private void Poll()
        {
            try
            {
                switch (iPoll)
                {
                    case 0: //Radio name
                        readFromRadio = this.com.SendAndReadTo("NA;",";").Substring(2).TrimEnd(new char[] { ';' });
                        if (this.RadioState.radio != readFromRadio)
                        {
                            this.RadioState.radio = readFromRadio;
                            this.RadioState.FlagDirty("radio");
                        }
                        break;
                    case 1: //Frequency
                        // Leading zeros are removed, so the reply "FA00007100000;" becomes
                        // "7100000"; SetFreqA pads it back to 11 digits when sending.
                        readFromRadio = this.com.SendAndReadTo("FA;",";").Substring(2).TrimEnd(new char[] { ';' }).TrimStart(new char[] { '0' });
                        if (this.RadioState.frequency != readFromRadio)
                        {
                            this.RadioState.frequency = readFromRadio;
                            this.RadioState.FlagDirty("frequency");
                        }
                        break;
                    case 2: //Frequency B
                        readFromRadio = this.com.SendAndReadTo("FB;",";").Substring(2).TrimEnd(new char[] { ';' }).TrimStart(new char[] { '0' });
                        if (this.RadioState.frequencyB != readFromRadio)
                        {
                            this.RadioState.frequencyB = readFromRadio;
                            this.RadioState.FlagDirty("frequencyB");
                        }
                        break;
                    case 3: //S meter
                        readFromRadio = this.com.SendAndReadTo("SM;",";").Substring(2).TrimEnd(new char[] { ';' }).TrimStart(new char[] { '0' });
                        // An all-zero reading trims to empty, so it is restored to "0" before
                        // conversion.
                        if (readFromRadio == "") readFromRadio = "0";
                        string sResult = "";
                        // The raw reading is tripled. At 54 or below, the S value is that number
                        // divided by 6, so a reading of 12 gives 36 and "S6". Above 54 the excess
                        // is shown after S9+, so a reading of 20 gives 60 and "S9+6 dB".
                        int iResult = Numeric.ToInt(readFromRadio) * 3;
                        if (iResult <= 54)
                        {
                            sResult = "S" + (iResult / 6).ToString();
                        }
                        else
                        {
                            iResult = iResult - 54;
                            sResult = "S9+" + iResult.ToString() + " dB";
                        }

                        // smeter joins the label, the raw reading and a fixed 38 with commas, for
                        // example "S6,12,38".
                        string readFromRadio2 = sResult + "," + readFromRadio + ",38";
                        if (this.RadioState.smeter != readFromRadio2)
                        {
                            this.RadioState.smeter = readFromRadio2;
                            this.RadioState.FlagDirty("smeter");
                        }
                        break;
                    case 4: //Mode
                        readFromRadio = this.com.SendAndReadTo("MD;",";").Substring(2).TrimEnd(new char[] { ';' });
                        // Codes without a case, including 6, are stored as DSB.
                        switch (readFromRadio)
                        {
                            case "0": readFromRadio = "DSB"; break;
                            case "1": readFromRadio = "LSB"; break;
                            case "2": readFromRadio = "USB"; break;
                            case "3": readFromRadio = "CW(u)"; break;
                            case "4": readFromRadio = "FM"; break;
                            case "5": readFromRadio = "AM"; break;
                            case "7": readFromRadio = "CW(l)"; break;
                            case "8": readFromRadio = "WFM"; break;
                            case "9": readFromRadio = "BFM"; break;
                            default: readFromRadio = "DSB"; break;
                        }
                        if (this.RadioState.dropdown["Mode"] != readFromRadio)
                        {
                            this.RadioState.dropdown["Mode"] = readFromRadio;
                            this.RadioState.FlagDirtyDropdown("Mode");
                        }
                        break;
                    case 5: //Volume Control
                        readFromRadio = this.com.SendAndReadTo("AG;",";").Substring(2).TrimEnd(new char[] { ';' }).TrimStart(new char[] { '0' });
                        // A zero gain trims to empty and is restored to "0".
                        if (readFromRadio == "") readFromRadio = "0";
                        if (this.RadioState.slider["AF Gain"] != readFromRadio)
                        {
                            this.RadioState.slider["AF Gain"] = readFromRadio;
                            this.RadioState.FlagDirtySlider("AF Gain");
                        }
                        break; 
                    case 6:
                        readFromRadio = this.com.SendAndReadTo("GT;",";").Substring(2).TrimEnd(new char[] { ';' });
                        // A reply outside 000 to 003 is stored as its raw digits, which need not
                        // match an entry in the AGC list.
                        switch (readFromRadio)
                        {
                            case "000": readFromRadio = "Off"; break;
                            case "001": readFromRadio = "Fast"; break;
                            case "002": readFromRadio = "Med"; break;
                            case "003": readFromRadio = "Slow"; break;
                        }
                        if (this.RadioState.dropdown["AGC"] != readFromRadio)
                        {
                            this.RadioState.dropdown["AGC"] = readFromRadio;
                            this.RadioState.FlagDirtyDropdown("AGC");
                        }
                        break; 
                    default:
                        // The default step drains any unread bytes so that stale replies are not
                        // read as answers to the next query.
                        if (this.com.BytesToRead > 0)
                            this.com.ReadAllBytes();
                        // Set to 0 here, and the increment at the end makes the next call use case
                        // 1. So the step goes 7, then 0, then 1, and the radio name is queried
                        // only on the first pass.
                        this.iPoll = 0;
                        break;
                }
            }
            catch (Exception) { }
            this.iPoll++;
        }
        #endregion Radio Connection

        #region Radio Data via Commands
        /// <summary>
        /// Thin wrappers that map request fields to the A and B frequency commands.
        /// </summary>
        private bool SetFrequency(string _value)
        {
            return this.SetFreqA(_value);
        }
        
        private bool SetFrequencyB(string _value)
        {
            return this.SetFreqB(_value);
        }

        /// <summary>
        /// Converts the value with Numeric.ToBool and routes it by name; an unknown name only adds
        /// a warning to RadioState and sends nothing.
        /// </summary>
        private void SetButton(string Name, string Data)
        {
            bool tf = Numeric.ToBool(Data);
            if (Name == "TX")
            {
                this.SetButnTX(tf);
            }
            else if (Name == "A / B")
            {
                this.SetButnVFOAB(tf);
            }
            else
            {
                this.RadioState.FlagWarning("Invalid button (" + Name + ") ignored by radio driver.");
            }
        }

        /// <summary>
        /// Routes dropdown requests by name; an unknown name only adds a warning and sends nothing.
        /// </summary>
        private void SetDropdown(string Name, string Data)
        {
            if (Name == "Mode")
            {
                this.SetDpdwMode(Data);
            }
            else if (Name == "AGC")
            {
                this.SetDpdwAGC(Data);
            }
            else if (Name == "Filter")
            {
                this.SetDpdwFilter(Data);
            }
            else
            {
                this.RadioState.FlagWarning("Invalid dropdown (" + Name + ") ignored by radio driver.");
            }
        }

        /// <summary>
        /// AF Gain is the only slider sent to the radio; any other name adds a warning.
        /// </summary>
        private void SetSlider(string Name, string Data)
        {
            if (Name == "AF Gain")
            {
                this.SetSldrAFGain(Data);
            }
            else
            {
                this.RadioState.FlagWarning("Invalid slider (" + Name + ") ignored by radio driver.");
            }
        }
        private void SetMessage(string Name, string Data)
        {
            
        }

        /// <summary>
        /// Left-pads the digits with zeros to 11 characters, so "7100000" (7 digits) is sent as
        /// "FA00007100000;". Strings of 11 or more characters are sent unchanged. The method
        /// returns true because the send result is not checked.
        /// </summary>
        private bool SetFreqA(string data)
        {
            for (int FL = data.Length; FL < 11; FL++)
            {
                data = "0" + data;
            }
            this.com.Send("FA" + data + ";");
            return true;
        }

        /// <summary>
        /// Same padding as SetFreqA, sent with the FB prefix.
        /// </summary>
        private bool SetFreqB(string data)
        {
            for (int FL = data.Length; FL < 11; FL++)
            {
                data = "0" + data;
            }
            this.com.Send("FB" + data + ";");
            return true;
        }

        /// <summary>
        /// Sends TX; or RX; and updates RadioState's TX entry at once, flagging it only when the
        /// value actually changes.
        /// </summary>
        private void SetButnTX(bool data)
        {
            if (data)
            {
                //send TX command
                this.com.Send("TX;");
                if (this.RadioState.button["TX"] != "1")
                {
                    this.RadioState.button["TX"] = "1";
                    this.RadioState.FlagDirtyButton("TX");
                }
            }
            else
            {
                //send RX command
                this.com.Send("RX;");
                if (this.RadioState.button["TX"] != "0")
                {
                    this.RadioState.button["TX"] = "0";
                    this.RadioState.FlagDirtyButton("TX");
                }
            }
        }
        /// <summary>
        /// Swaps the two VFO frequencies using the values last stored in RadioState rather than
        /// values read from the radio, so they are only as current as the last poll or set.
        /// </summary>
        private void SetButnVFOAB(bool data)
        {
            string tempB = this.RadioState.frequencyB;
            string tempA = this.RadioState.frequency;
            SetFreqA(tempB);
            SetFreqB(tempA);
        }
        /// <summary>
        /// Maps a mode label to its MD code, the reverse of Poll's mapping. An unknown label sends
        /// MD1;, which Poll reads back as LSB.
        /// </summary>
        private void SetDpdwMode(string data)
        {
            switch (data)
            {
                case "DSB":   this.com.Send("MD0;"); break;
                case "LSB":   this.com.Send("MD1;"); break;
                case "USB":   this.com.Send("MD2;"); break;
                case "CW(u)": this.com.Send("MD3;"); break;
                case "FM":    this.com.Send("MD4;"); break;
                case "AM":    this.com.Send("MD5;"); break;
                case "CW(l)": this.com.Send("MD7;"); break;
                case "WFM":   this.com.Send("MD8;"); break;
                case "BFM":   this.com.Send("MD9;"); break;
                default:      this.com.Send("MD1;"); break;
            }
        }

        /// <summary>
        /// An unknown label sends GT002;, which Poll reads back as Med.
        /// </summary>
        private void SetDpdwAGC(string data)
        {
            switch (data)
            {
                case "Off": this.com.Send("GT000;");break;
                case "Fast": this.com.Send("GT001;");break;
                case "Med": this.com.Send("GT002;");break;
                case "Slow": this.com.Send("GT003;"); break;
                default: this.com.Send("GT002;"); break;
            }
        }

        /// <summary>
        /// Looks up two numbers for the label and sends them as SL and then SH. Labels not in the
        /// table use the same pair as "2.8 kHz".
        /// </summary>
        private void SetDpdwFilter(string data)
        {
            string UpFilter = "";
            string LowFilter = "";

            switch (data)
            {
                case "600 Hz": UpFilter = "0"; LowFilter = "600"; break;
                case "1.0 kHz": UpFilter = "0"; LowFilter = "1000"; break;
                case "2.2 kHz": UpFilter = "200"; LowFilter = "2400"; break;
                case "2.5 kHz": UpFilter = "200"; LowFilter = "2700"; break;
                case "2.8 kHz": UpFilter = "100"; LowFilter = "2900"; break; 
                case "4.5 kHz": UpFilter = "0"; LowFilter = "4500"; break; 
                case "6.0 kHz": UpFilter = "0"; LowFilter = "6000"; break; 
                case "7.0 kHz": UpFilter = "0"; LowFilter = "7000"; break; 
                case "800 Hz": UpFilter = "100"; LowFilter = "900"; break; 
                case "8.0 kHz": UpFilter = "0"; LowFilter = "8000"; break; 
                case "100 kHz": UpFilter = "0"; LowFilter = "50000"; break; 
                case "150 kHz": UpFilter = "0"; LowFilter = "75000"; break; 
                case "200 kHz": UpFilter = "0"; LowFilter = "100000"; break; 
                case "250 kHz": UpFilter = "0"; LowFilter = "125000"; break; 
                default: UpFilter = "100"; LowFilter = "2900"; break; //"2.8 kHz"
            }

            this.com.Send("SL" + UpFilter + ";");
            this.com.Send("SH" + LowFilter + ";");
        }

        /// <summary>
        /// Pads to three digits, so "5" is sent as "AG005;" and "100" as "AG100;"; longer values
        /// are sent as they are.
        /// </summary>
        private void SetSldrAFGain(string data)
        {
            this.com.Send("AG" + data.PadLeft(3, '0') + ";");
        }
        #endregion Radio Data via Commands

        /// <summary>
        /// Stays null until Connect creates it, unless a port was passed to the constructor. The
        /// request loop's Set methods and the polling thread both send through it.
        /// </summary>
        ComPort com;
        private RadioConfig RadioConfig { get; set; }
        /// <summary>
        /// Replaced on each successful Connect; its loop stops when isRunning is cleared.
        /// </summary>
        private Thread pollRadio;

    }//End class

}//End Namespace
