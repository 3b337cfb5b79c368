/*
 * Drives a Yaesu FT-840/890/900/990 transceiver over a serial port, using fixed five-byte command
 * frames. Two background threads share the port. A watcher thread turns requests in RadioSetState
 * into connect, close or command sends. A polling thread cycles through VFO, meter and flag reads
 * and writes the changes into RadioState, marking each changed entry dirty. Sends and polls take
 * _sendPollLock, so a command never lands in the middle of a request-and-reply exchange. Connect
 * must run DetectRadioModel before polling starts, because parsing and timing switch on
 * RadioState.radio.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using System.Linq;
using System.Runtime.InteropServices;

namespace IXVALIN
{
    /// <summary>
    /// Driver object for one radio, started by the constructor and stopped through Disconnect or
    /// Dispose. RadioState holds what the radio reports. RadioSetState holds what the user has
    /// asked for.
    /// </summary>
    public class FT900 : IDisposable
    {
        private bool _disposed = false;
        /// <summary>
        /// Volatile because the watcher and polling threads read it while Disconnect clears it from
        /// another thread. Both loops test it on each pass.
        /// </summary>
        private volatile bool isRunning = false;

        /// <summary>
        /// Disconnect clears isRunning, which ends both background loops, and closes the port.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    Disconnect();
                }

                // free native resources if there are any.
                _disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Output side: values read from the radio, with dirty flags marking what has changed since
        /// it was last published.
        /// </summary>
        private RadioData RadioState { get; set; }
        /// <summary>
        /// Input side: requested changes plus the connect and close requests that the watcher
        /// thread consumes.
        /// </summary>
        private RadioData RadioSetState { get; set; }
        private RadioConfig RadioConfig { get; set; }

        private ComPort com;
        private Thread pollRadio;
        /// <summary>
        /// Chooses the model name that DetectRadioModel writes into RadioState.radio.
        /// </summary>
        private Radio.Type driverType;

        /// <summary>
        /// Held by every command send and every Poll step, so only one exchange is on the wire at a
        /// time. Monitor locks are reentrant, so SetButton can call SetMode while it holds the
        /// lock.
        /// </summary>
        private object _sendPollLock = new object();
        /// <summary>
        /// Step index for Poll. 0 publishes the full state, 1 to 3 read the radio, and 4 drains the
        /// input buffer and wraps back to 1.
        /// </summary>
        private int iPoll = 0;

        /// <summary>
        /// Does not open the port. The watcher thread does that later, once RadioSetState.connect
        /// is set.
        /// </summary>
        public FT900(ComPort _port, RadioConfig _config, RadioData _RadioState, RadioData _RadioSetState, Radio.Type _type)
        {
            com = _port;

            this.RadioConfig = _config;

            RadioState = _RadioState;
            RadioSetState = _RadioSetState;
            driverType = _type;

            // Must be true before the watcher starts, or its loop would exit at once.
            isRunning = true;

            InitDriver();
            CheckForDirtySetState();
        }

        /// <summary>
        /// If the object is finalized without an explicit Dispose, this runs Disconnect through
        /// Dispose(true).
        /// </summary>
        ~FT900()
        {
            Dispose(true);
        }

        /// <summary>
        /// Sets only the identity strings. Poll step 0 flags them dirty so they get published.
        /// </summary>
        private void InitDriver()
        {
            RadioState.id = "Yaesu FT-840/890/900/990";
            RadioState.version = "1.42";
        }

        /// <summary>
        /// Called from Connect. It fills in the model name, the control names, their choices and
        /// their starting values. An unmatched driverType leaves RadioState.radio as it was.
        /// </summary>
        private void DetectRadioModel()
        {
            RadioState.buttons = "TX,Test,ATU,Tune,A / B,A=B,Split,Lock";
            RadioState.dropdowns = "Mode,Filter,Tx Poll";
            RadioState.statuses = "VFO A,VFO B,Tuning,High SWR";

            // Only the FT-990 adds the "250 Hz" button. SetMode reads that button to send the
            // extra CW filter frame.
            switch (driverType)
            {
                case Radio.Type.FT840:
                    RadioState.radio = "FT-840";
                    break;
                case Radio.Type.FT890:
                    RadioState.radio = "FT-890";
                    break;
                case Radio.Type.FT900:
                    RadioState.radio = "FT-900";
                    break;
                case Radio.Type.FT990:
                    RadioState.radio = "FT-990";
                    RadioState.buttons = "TX,Test,ATU,Tune,A / B,A=B,Split,Lock,250 Hz";
                    break;
            }

            // AddItemsToList creates each key with "Unknown". The lines after it replace those
            // values with known defaults.
            AddItemsToList(RadioState.buttons, RadioState.button);
            RadioState.button["TX"] = "0";
            RadioState.button["Test"] = "0";
            RadioState.button["ATU"] = "0";
            RadioState.button["Tune"] = "0";
            RadioState.button["A / B"] = "0";
            RadioState.button["A=B"] = "0";
            RadioState.button["Split"] = "0";
            RadioState.button["Lock"] = "0";
            if (RadioState.button.ContainsKey("250 Hz")) //In the 990, the key "250 Hz" is included in "buttons" at radio detection
                RadioState.button["250 Hz"] = "0";  //Cannot add directly because AddItemsToList() does not find the item in buttons

            // Each dropdown name is given both a list of choices (list) and a current choice
            // (dropdown). SetFilter checks new values against list["Filter"].
            AddItemsToList(RadioState.dropdowns, RadioState.list);
            AddItemsToList(RadioState.dropdowns, RadioState.dropdown);
            RadioState.list["Mode"] = "LSB,USB,AM,CW,FM";
            RadioState.dropdown["Mode"] = "AM";
            RadioState.list["Filter"] = "Wide,Narrow";
            RadioState.dropdown["Filter"] = "Wide";
            RadioState.list["Tx Poll"] = "Slow,Normal,Fast";
            RadioState.dropdown["Tx Poll"] = "Fast";

            // Statuses are stored as "True"/"False" strings, the same form ParseFlags writes with
            // bool.ToString.
            AddItemsToList(RadioState.statuses, RadioState.status);
            RadioState.status["VFO A"] = "True";
            RadioState.status["VFO B"] = "False";
            RadioState.status["Tuning"] = "False";
            RadioState.status["High SWR"] = "False";
        }

        /// <summary>
        /// Starts the background thread that applies RadioSetState. It checks every 10 ms and
        /// handles one kind of request per pass, in this order: connect, then close, then dirty
        /// values.
        /// </summary>
        private void CheckForDirtySetState()
        {
            Thread thread = new Thread(() =>
            {
                while (isRunning)
                {
                    // The flag is cleared before acting, so each request runs only once, even if
                    // Connect fails.
                    if (RadioSetState.connect)
                    {
                        RadioSetState.connect = false;
                        Connect();
                    }
                    else if (RadioSetState.close)
                    {
                        RadioSetState.close = false;
                        Disconnect();
                    }
                    else if (RadioSetState.IsDirty && isRunning && com != null && com.IsOpen)
                    {
                        // Dirty values are applied only while the port is open. Otherwise they
                        // stay dirty and are picked up on a later pass after connecting.
                        List<string> dirtyItems = RadioSetState.GetDirty();
                        try
                        {
                            for (int i = 0; i < dirtyItems.Count; i++)
                            {
                                if (isRunning && com != null && com.IsOpen)
                                {
                                    // The frequency is copied into RadioState as soon as it is
                                    // sent. The next VFO poll then overwrites it with what the
                                    // radio actually reports.
                                    if (dirtyItems[i] == "frequency")
                                    {
                                        SetFrequency(RadioSetState.frequency);
                                        RadioState.frequency = RadioSetState.frequency;
                                        RadioState.FlagDirty("frequency");
                                    }
                                    else if (dirtyItems[i] == "frequencyB")
                                    {
                                        // Requests for frequencyB send nothing to the radio and
                                        // are dropped when ClearDirty runs.
                                        continue;
                                    }
                                    else if(dirtyItems[i] == "button")
                                    {
                                        // Each dirty button is sent and then mirrored into
                                        // RadioState. SetButton runs under _sendPollLock, so no
                                        // poll can interleave.
                                        List<string> dirtyButtons = RadioSetState.GetDirtyButtons();
                                        for (int j = 0; j < dirtyButtons.Count; j++)
                                        {
                                            SetButton(dirtyButtons[j], RadioSetState.button[dirtyButtons[j]]);
                                            // Names starting with Stop, Tune or A=B are sent but
                                            // not copied back, so RadioState keeps its previous
                                            // value for them.
                                            if (!dirtyButtons[j].StartsWith("Stop") && !dirtyButtons[j].StartsWith("Tune") && !dirtyButtons[j].StartsWith("A=B"))
                                            {
                                                RadioState.button[dirtyButtons[j]] = RadioSetState.button[dirtyButtons[j]];
                                                RadioState.FlagDirtyButton(dirtyButtons[j]);
                                            }
                                        }
                                    }
                                    else if (dirtyItems[i] == "dropdown")
                                    {
                                        List<string> dirtyDropdowns = RadioSetState.GetDirtyDropdowns();
                                        for (int j = 0; j < dirtyDropdowns.Count; j++)
                                        {
                                            SetDropdown(dirtyDropdowns[j], RadioSetState.dropdown[dirtyDropdowns[j]]);
                                            RadioState.dropdown[dirtyDropdowns[j]] = RadioSetState.dropdown[dirtyDropdowns[j]];
                                            RadioState.FlagDirtyDropdown(dirtyDropdowns[j]);
                                        }
                                    }
                                    else if (dirtyItems[i] == "slider")
                                    {
                                        List<string> dirtySliders = RadioSetState.GetDirtySliders();
                                        for (int j = 0; j < dirtySliders.Count; j++)
                                        {
                                            SetSlider(dirtySliders[j], RadioSetState.slider[dirtySliders[j]]);
                                            RadioState.slider[dirtySliders[j]] = RadioSetState.slider[dirtySliders[j]];
                                            RadioState.FlagDirtySlider(dirtySliders[j]);
                                        }
                                    }
                                    else if (dirtyItems[i] == "message")
                                    {
                                        // SetMessage only raises a warning. Message values are
                                        // never sent or mirrored.
                                        List<string> dirtyMessages = RadioSetState.GetDirtyMessages();
                                        for (int j = 0; j < dirtyMessages.Count; j++)
                                        {
                                            SetMessage(dirtyMessages[j], RadioSetState.message[dirtyMessages[j]]);
                                        }
                                    }
                                }
                            }
                        }
                        catch
                        {
                            //ignored
                        }

                        // Runs even after an exception is swallowed above. Any items after the one
                        // that failed in the same batch are cleared without being sent.
                        RadioSetState.ClearDirty();
                    }

                    // This 10 ms pause is also the longest delay before a connect or close request
                    // is noticed.
                    Thread.Sleep(10);
                }
            });

            // A background thread does not keep the process alive on exit.
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Adds each item named in the list string as a key with the value "Unknown". Keys already
        /// present keep their values, so duplicates and repeat calls are harmless.
        /// </summary>
        private void AddItemsToList(string list, SortedList<string, string> addto)
        {
            for (int i = 0; i < RadioState.GetListCount(list); i++)
                if (!addto.ContainsKey(RadioState.GetItemByKey(list, i)))
                    addto.Add(RadioState.GetItemByKey(list, i), "Unknown");
        }

        /// <summary>
        /// Encodes a frequency in hertz as four packed BCD bytes, least significant pair first, and
        /// sends it. Values outside IsSafeFrequency's range only raise a warning.
        /// </summary>
        private void SetFrequency(string _value)
        {
            lock (_sendPollLock)
            {
                try
                {
                    _value = Numeric.Round(_value);

                    if (IsSafeFrequency(_value))
                    {
                        // Left-pads to nine digits, so the four two-digit slices below line up on
                        // fixed decimal places. The ninth digit is never used, so the frame
                        // carries the value in tens of hertz.
                        for (int i = _value.Length; i < 9; i++)
                            _value = "0" + _value;

                        string fA = _value.Substring(0, 2);
                        string fB = _value.Substring(2, 2);
                        string fC = _value.Substring(4, 2);
                        string fD = _value.Substring(6, 2);

                        // Parsing decimal digit pairs as hex gives BCD. For example, 14074000 pads
                        // to "014074000", slices to 01, 40, 74, 00, and becomes the frame {0x00,
                        // 0x74, 0x40, 0x01, 10}.
                        byte fa = Convert.ToByte(Convert.ToInt16(fA, 16));
                        byte fb = Convert.ToByte(Convert.ToInt16(fB, 16));
                        byte fc = Convert.ToByte(Convert.ToInt16(fC, 16));
                        byte fd = Convert.ToByte(Convert.ToInt16(fD, 16));

                        byte[] setdata = { fd, fc, fb, fa, 10 };  //For the ft-990 use the same command

                        com.Send(setdata);
                    }
                    else
                    {
                        // If the string is not numeric, the warning shows the rounded text that
                        // was rejected.
                        RadioState.FlagWarning("Invalid frequency (" + _value + ") ignored by radio driver.");
                    }
                }
                catch (Exception e)
                {
                    RadioState.FlagError("FT900()->SetFrequency(" + _value + ")->" + e.Message);
                }
            }
        }

        /// <summary>
        /// Fixed frames. As in SetFrequency and SetMode, the varying values go in the first four
        /// bytes, and the last byte stays constant for each command. The three get frames are the
        /// ones Poll sends with SendAndRead.
        /// </summary>
        private class Commands
        {
            public static byte[] getVFOs = { 0, 0, 0, 3, 16 };
            public static byte[] getFlags = { 0, 0, 0, 0, 250 };
            public static byte[] getMeter = { 0, 0, 0, 0, 247 };

            public static byte[] noPacing = { 0, 0, 0, 0, 14 };
            public static byte[] butnVFOA = { 0, 0, 0, 0, 5 };
            public static byte[] butnVFOB = { 0, 0, 0, 1, 5 };
            public static byte[] butnVFOEqual = { 0, 0, 0, 0, 133 };
            public static byte[] butnPTTOn = { 0, 0, 0, 1, 15 };
            public static byte[] butnPTTOff = { 0, 0, 0, 0, 15 };
            public static byte[] butnLockOff = { 0, 0, 0, 0, 4 };
            public static byte[] butnLockOn = { 0, 0, 0, 1, 4 };
            public static byte[] butnSplitOn = { 0, 0, 0, 1, 1 };
            public static byte[] butnSplitOff = { 0, 0, 0, 0, 1 };
            public static byte[] butnTunerOn = { 0, 0, 0, 1, 129 };
            public static byte[] butnTunerOff = { 0, 0, 0, 0, 129 };
            public static byte[] butnTuneStart = { 0, 0, 0, 0, 130 };
        }

        /// <summary>
        /// Maps a button name and its value to a radio command. The value is parsed to a bool once,
        /// and some handlers ignore it.
        /// </summary>
        private void SetButton(string _Name, string _Data)
        {
            lock (_sendPollLock)
            {
                bool value = Numeric.ToBool(_Data);

                // The "Test" entry sends nothing itself. Its stored value in RadioState blocks TX
                // and tuner commands and freezes TX updates from the flag poll.
                if (_Name == "TX")
                {
                    SetTX(value);
                }
                else if (_Name == "Test")
                {
                }
                else if (_Name == "A / B")
                {
                    SetVFO(value);
                }
                else if (_Name == "A=B")
                {
                    SetVFOEqual(value);
                }
                else if (_Name == "Split")
                {
                    SetSplit(value);
                }
                else if (_Name == "Lock")
                {
                    SetLock(value);
                }
                else if (_Name == "ATU")
                {
                    SetTuner(value);
                }
                else if (_Name == "Tune")
                {
                    // Tune always starts a tuning cycle, whatever value was sent.
                    SetTunerStart(true);
                }
                else if (_Name == "250 Hz")
                {
                    // Stored here before SetMode runs, because SetMode reads
                    // RadioState.button["250 Hz"] to decide on the extra FT-990 filter frame.
                    RadioState.button["250 Hz"] = Numeric.FromBool(value);
                    SetMode(RadioState.dropdown["Mode"]);
                }
                else
                {
                    RadioState.FlagWarning("Invalid button (" + _Name + ") ignored by radio driver.");
                }
            }
        }

        /// <summary>
        /// Mode and Filter both end in SetMode, since the filter choice is sent as part of the mode
        /// byte. Tx Poll changes only the polling delays, through its mirrored value in RadioState.
        /// </summary>
        private void SetDropdown(string _Name, string _Data)
        {
            lock (_sendPollLock)
            {
                if (_Name == "Mode")
                {
                    SetMode(_Data);
                }
                else if (_Name == "Filter")
                {
                    SetFilter(_Data);
                }
                else if (_Name == "Tx Poll")
                {
                }
                else
                {
                    RadioState.FlagWarning("Invalid dropdown (" + _Name + ") ignored by radio driver.");
                }
            }
        }

        /// <summary>
        /// No sliders are defined for these radios, so every slider request is reported and
        /// dropped.
        /// </summary>
        private void SetSlider(string _Name, string _Data)
        {
            RadioState.FlagWarning("Invalid slider (" + _Name + ") ignored by radio driver.");
        }

        /// <summary>
        /// Message requests are likewise reported and dropped, with nothing sent.
        /// </summary>
        private void SetMessage(string _Name, string _Data)
        {
            RadioState.FlagWarning("Invalid message (" + _Name + ") ignored by radio driver.");
        }

        /// <summary>
        /// Opens the port and checks the link with a meter read. It then detects the model, marks
        /// the radio connected and starts the polling thread. It returns false only when the port
        /// cannot be opened, and in that case no polling thread starts.
        /// </summary>
        private bool Connect()
        {
            // Fixed line settings: 4800 baud, 8 data bits, no parity, 2 stop bits, no handshake.
            com.PortName = RadioConfig.SerialPort;
            com.BaudRate = 4800;
            com.DataBits = 8;
            com.StopBits = StopBits.Two;
            com.Handshake = Handshake.None;
            com.Parity = Parity.None;
            // DTR and RTS come from config only when that pin is not used for CW or PTT. Otherwise
            // their current state is left untouched.
            if (!RadioConfig.IsDTRpinUsedForCWorPTTonRadioComPort) com.DtrEnable = RadioConfig.SerialDTR;
            if (!RadioConfig.IsRTSpinUsedForCWorPTTonRadioComPort) com.RtsEnable = RadioConfig.SerialRTS;
            com.ReadBufferSize = 4096;
            com.WriteBufferSize = 4096;
            com.ReadTimeout = 2000;
            com.WriteTimeout = 2000;
            // if this test fails is because the COM port is already in use
            try
            {
                if (!com.IsOpen) com.Open();
            }
            catch (Exception e)
            {
                RadioState.FlagError("Serial Port Fatal Exception -> " + e.Message);
                return false;
            }

            // These two frames are sent before anything is read, so the VFO A selection is in
            // place when the first poll runs.
            com.Send(Commands.noPacing, 0, 5);
            com.Send(Commands.butnVFOA, 0, 5);

            com.WaitForDataToBecomeAvailable(1, 200);   //Wait to receive data
            com.ReadAllBytes();   //And empty the buffer because it may contain garbage

            // read actual radio smeter for initilisation purposes
            string meter;
            // The meter read works as a link test. If it fails, the buffer is drained and the read
            // is tried once more. A second failure only logs info, and connecting carries on
            // anyway.
            byte[] raw = com.SendAndRead(Commands.getMeter, 5, 2000);

            if (!ParseMeter(raw, out meter))
            {

                com.WaitForDataToBecomeAvailable(1, 200);
                com.ReadAllBytes();
                raw = com.SendAndRead(Commands.getMeter, 5, 2000);

                if (!ParseMeter(raw, out meter)) RadioState.FlagInfo("Unable to read smeter from radio.");
            }

            // Must come before polling starts. PollingThread, ParseVFOs and ParseFlags all switch
            // on the model name set here.
            DetectRadioModel();

            // Set before the thread starts, because PollingThread's loop condition requires
            // isConnected.
            RadioState.isConnected = true;

            // Resetting to 0 makes the first Poll publish the full control set again after each
            // connect.
            iPoll = 0;
            pollRadio = new Thread(() =>
            {
                PollingThread();
            });
            pollRadio.IsBackground = true;
            pollRadio.Start();

            return true;
        }

        /// <summary>
        /// Shutdown runs only while isRunning is true. Either way, isConnected ends up false.
        /// </summary>
        private void Disconnect()
        {
            if (isRunning)
            {
                isRunning = false;
                // Gives both loops up to 200 ms to see the cleared flag before the join.
                Thread.Sleep(200);
                // close the polling thread
                try
                {
                    if (pollRadio != null && pollRadio.IsAlive)
                    {
                        // Waits up to one second for the polling thread, then aborts it.
                        if (!pollRadio.Join(1000))
                        {
                            if (pollRadio != null) pollRadio.Abort();
                        }
                    }
                }
                catch (Exception)
                {
                    // sometimes closing can fail because the thread has
                    // already been shut down, never mind
                    pollRadio = null;
                }

                // close the COM port
                if (com != null)
                {
                    try
                    {
                        if (com != null && com.IsOpen) com.Close();

                        // Nulling com also ends PollingThread's loop and stops the dirty-value
                        // branch of the watcher.
                        com = null;
                    }
                    catch (Exception)
                    {
                        // sometimes closing can fail because the port has
                        // already disappeared, never mind...
                        com = null;
                    }
                }
            }

            if (RadioState != null) RadioState.isConnected = false;
        }

        /// <summary>
        /// Runs Poll once per pass under _sendPollLock, with sleeps before and after. For example,
        /// an FT-900 transmitting with Tx Poll set to Normal waits 50 + 200 + 50 ms between polls.
        /// </summary>
        private void PollingThread()
        {
            // Exits when the port is gone, the radio is marked disconnected or the driver stops.
            // It then resets iPoll.
            while (com != null && RadioState.isConnected && isRunning)
            {
                // FT-840 and FT-890 get 100 ms pauses. All other model names, including an unset
                // one, get 50 ms.
                switch(RadioState.radio)
                {
                    case "FT-840":
                    case "FT-890":
                        Thread.Sleep(100);
                        break;
                    default:
                        Thread.Sleep(50);
                        break;
                }
                lock (_sendPollLock)
                {
                    if (com != null && com.IsOpen) Poll();
                }

                //To help commands be succesfully written to the radio
                if (RadioState.button["TX"] == "1")
                {
                    // These delays only apply while the TX button reads "1". Fast adds nothing,
                    // Normal adds 200 ms, and Slow or any other value adds 1500 ms.
                    switch (RadioState.dropdown["Tx Poll"])
                    {
                        case "Normal":
                            Thread.Sleep(200);
                            break;
                        case "Fast":
                            break;
                        default:
                            Thread.Sleep(1500);   //Even more time in slow mode
                            break;
                    }
                }

                switch (RadioState.radio)
                {
                    case "FT-840":
                    case "FT-890":
                        Thread.Sleep(100);
                        break;
                    default:
                        Thread.Sleep(50);   //990 - Just a little bit of time for one command succesfully written to the radio
                        break;
                }
            }
            iPoll = 0;
        }

        /// <summary>
        /// Does one step of the poll cycle per call, chosen by iPoll, then advances iPoll. Step 0
        /// runs only after a reset. After that the cycle is 1, 2, 3, then the default step, which
        /// drains input and sets iPoll to 0 so the increment lands on 1.
        /// </summary>
        private void Poll()
        {
            string freqA = "";
            string freqB = "";
            string modeA = "";
            string modeB = "";
            string meter = "";

            byte[] raw;

            switch (iPoll)
            {
                // Flags every identity field and control dirty, so a consumer receives a full
                // snapshot after connecting.
                case 0:
                    RadioState.FlagDirty("id");
                    RadioState.FlagDirty("version");
                    RadioState.FlagDirty("radio");
                    RadioState.FlagDirty("buttons");
                    RadioState.FlagDirty("dropdowns");
                    RadioState.FlagDirty("messages");
                    RadioState.FlagDirty("sliders");
                    RadioState.FlagDirty("statuses");

                    RadioState.FlagDirtyButton("TX");
                    RadioState.FlagDirtyButton("A / B");
                    RadioState.FlagDirtyButton("A=B");
                    RadioState.FlagDirtyButton("Split");
                    RadioState.FlagDirtyButton("Lock");
                    RadioState.FlagDirtyButton("ATU");
                    RadioState.FlagDirtyButton("Tune");

                    RadioState.FlagDirtyList("Mode");
                    RadioState.FlagDirtyDropdown("Mode");
                    RadioState.FlagDirtyList("Filter");
                    RadioState.FlagDirtyDropdown("Filter");
                    RadioState.FlagDirtyList("Tx Poll");
                    RadioState.FlagDirtyDropdown("Tx Poll");

                    RadioState.FlagDirtyStatus("VFO A");
                    RadioState.FlagDirtyStatus("VFO B");
                    RadioState.FlagDirtyStatus("Tuning");
                    RadioState.FlagDirtyStatus("High SWR");

                    //If this is done later in connect() puts in diarrhea the initial successive reading
                    if (com != null && com.IsOpen && com.BytesToRead > 0) com.ReadAllBytes();
                    break;
                case 1:
                    // READ VFOs

                    if (com != null && com.IsOpen)
                    {
                        if (com.BytesToRead > 0) com.ReadAllBytes();   //To avoid getting delayed if we have solicited manual tx tuning. The ft-990 quick response is better than 4800  

                        // The FT-990 reply is read as 32 bytes and the others as 18. ParseVFOs
                        // reads byte offsets that fit those lengths.
                        switch(RadioState.radio)
                        {
                            case "FT-990":
                                raw = com.SendAndRead(Commands.getVFOs, 32, 2000); // 990 has an lengthier answer
                                break;
                            default:
                                raw = com.SendAndRead(Commands.getVFOs, 18, 2000);
                                break;
                        }

                        // Only the VFO picked by the A / B button feeds RadioState.frequency and
                        // Mode. Only values that actually changed are flagged dirty.
                        if (ParseVFOs(raw, out freqA, out freqB, out modeA, out modeB))
                        {
                            if (!Numeric.ToBool(RadioState.button["A / B"]))
                            {
                                if (freqA != RadioState.frequency)
                                {
                                    RadioState.frequency = freqA;
                                    RadioState.FlagDirty("frequency");
                                }
                                if (modeA != RadioState.dropdown["Mode"])
                                {
                                    RadioState.dropdown["Mode"] = modeA;
                                    RadioState.FlagDirtyDropdown("Mode");
                                }
                            }
                            else
                            {
                                if (freqB != RadioState.frequency)
                                {
                                    RadioState.frequency = freqB;
                                    RadioState.FlagDirty("frequency");
                                }
                                if (modeB != RadioState.dropdown["Mode"])
                                {
                                    RadioState.dropdown["Mode"] = modeB;
                                    RadioState.FlagDirtyDropdown("Mode");
                                }
                            }
                        }
                    }

                    break;
                case 2:
                    // READ SIGNAL LEVEL

                    if (com != null && com.IsOpen)
                    {
                        //If we have just changed something we have little data in buffer that disturbs next reading. Must be deleted.
                        if (com.BytesToRead > 0) com.ReadAllBytes();

                        raw = com.SendAndRead(Commands.getMeter, 5, 2000);

                        // A reply that fails the check in ParseMeter leaves smeter unchanged.
                        if (ParseMeter(raw, out meter))
                        {
                            if (meter != RadioState.smeter)
                            {
                                RadioState.smeter = meter;
                                RadioState.FlagDirty("smeter");
                            }
                        }
                    }

                    break;
                case 3:
                    // READ RADIO FLAGS

                    if (com != null && com.IsOpen)
                    {
                        //If we have just changed something we have little data in buffer that disturbs next reading. Must be deleted.
                        if (com.BytesToRead > 0) com.ReadAllBytes();

                        // ParseFlags updates RadioState directly. Its result is not used here.
                        raw = com.SendAndRead(Commands.getFlags, 5, 2000);
                        ParseFlags(raw);
                    }

                    break;
                default:
                    if (com != null && com.IsOpen && com.BytesToRead > 0) com.ReadAllBytes();   //Just to clear all that theorical left unread data...
                    iPoll = 0;
                    break;
            }

            // Runs after every step, including the default one that set iPoll to 0.
            iPoll++;
        }

        /// <summary>
        /// Reads both VFO frequencies and modes from a VFO reply, using byte offsets for each
        /// model. It succeeds only when VFO A's frequency comes out nonzero. A short reply throws
        /// on indexing and is reported as info, returning false. An unrecognized model also returns
        /// false.
        /// </summary>
        private bool ParseVFOs(byte[] raw, out string freqA, out string freqB, out string modeA, out string modeB)
        {
            // The out values start as "0" and LSB, so a mode byte outside 0 to 4 keeps LSB.
            byte[] data = (byte[])raw.Clone();
            freqA = "0";
            freqB = "0";
            modeA = "LSB";
            modeB = "LSB";

            int freqAraw = 0;
            int freqBraw = 0;

            //This radio has two vfos
            try
            {

                switch (RadioState.radio)
                {
                    case "FT-840":
                    case "FT-890":
                    case "FT-900":
                        // Addition binds tighter than shift, so this reads bytes 1 to 3 as a
                        // 24-bit big-endian count of tens of hertz. For example, 0x15 0x79 0x64
                        // gives 1,407,332, which times ten is 14,073,320.
                        freqAraw = ((((data[1] << 8) + data[2] << 8) + data[3]) * 10);
                        freqA = freqAraw.ToString(); // VFOA Freq

                        data = (byte[])raw.Clone();
                        freqBraw = ((((data[10] << 8) + data[11] << 8) + data[12]) * 10);
                        freqB = freqBraw.ToString(); // VFOB Freq

                        // The reply mode codes are their own table, separate from the mode bytes
                        // SetMode sends. FT-840, FT-890 and FT-900 keep them at offsets 6 and 15.
                        switch (raw[6])  //mode
                        {
                            case 0x00:
                                modeA = "LSB";
                                break;
                            case 0x01:
                                modeA = "USB";
                                break;
                            case 0x02:
                                modeA = "CW";
                                break;
                            case 0x03:
                                modeA = "AM";
                                break;
                            case 0x04:
                                modeA = "FM";
                                break;
                        }

                        switch (raw[15])  //mode
                        {
                            case 0x00:
                                modeB = "LSB";
                                break;
                            case 0x01:
                                modeB = "USB";
                                break;
                            case 0x02:
                                modeB = "CW";
                                break;
                            case 0x03:
                                modeB = "AM";
                                break;
                            case 0x04:
                                modeB = "FM";
                                break;
                        }

                        break;
                    case "FT-990":
                        // The FT-990 uses the same 24-bit layout for VFO A. Its mode byte is at 7,
                        // and VFO B's frequency and mode start at 17 and 23.
                        freqAraw = ((((data[1] << 8) + data[2] << 8) + data[3]) * 10);
                        freqA = freqAraw.ToString();

                        switch (raw[7])  //mode
                        {
                            case 0x00:
                                modeA = "LSB";
                                break;
                            case 0x01:
                                modeA = "USB";
                                break;
                            case 0x02:
                                modeA = "CW";
                                break;
                            case 0x03:
                                modeA = "AM";
                                break;
                            case 0x04:
                                modeA = "FM";
                                break;
                        }

                        data = (byte[])raw.Clone();
                        freqBraw = ((((data[17] << 8) + data[18] << 8) + data[19]) * 10);
                        freqB = freqBraw.ToString();

                        switch (raw[23])  //mode
                        {
                            case 0x00:
                                modeB = "LSB";
                                break;
                            case 0x01:
                                modeB = "USB";
                                break;
                            case 0x02:
                                modeB = "CW";
                                break;
                            case 0x03:
                                modeB = "AM";
                                break;
                            case 0x04:
                                modeB = "FM";
                                break;
                        }

                        break;
                }

                return (freqAraw != 0);
            }
            catch (Exception e)
            {
                RadioState.FlagInfo("Unable to convert freq. " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Accepts a meter reply only when byte 4 equals 247, the same value that ends
        /// Commands.getMeter. The output is the text from SmeterRawToStr, then the raw level, then
        /// the scale maximum 240.
        /// </summary>
        private bool ParseMeter(byte[] data, out string meter)
        {
            // Default returned on rejection. It keeps the same three-field shape as a valid
            // result.
            meter = "S0,0,255";

            if (data[4] != 247) return false;

            try
            {
                Int32 int32S = Convert.ToInt32(data[0]);
                // Example: a raw byte of 250 is clamped to 240, giving SmeterRawToStr(240, 240) +
                // ",240,240".
                if (int32S > 240) int32S = 240; //Se limita el resultado obtenido a un valor máximo de 240, para que encaje de forma correcta en la escala de 9 divisiones(A veces puede devolver valores de 247 o más)
                meter = Radio.SmeterRawToStr(int32S, 240) + "," + int32S.ToString() + ",240";  //Range was 1-255
                return true;
            }
            catch (Exception e)
            {
                RadioState.FlagInfo("Unable to parse meter. " + e.Message);
                return false;
            }



        }

        /// <summary>
        /// Compares selected flag bits with RadioState and updates and flags only the entries that
        /// differ. Each test has the form (stored != bit) == true, so == true does not change the
        /// result. Bit positions differ between the FT-990 and the other three models.
        /// </summary>
        private bool ParseFlags(byte[] data)
        {
            try
            {
                switch (RadioState.radio)
                {
                    case "FT-990":

                        //
                        // CATEGORY : Buttons
                        //

                        // Lock
                        if (Numeric.ToBool(RadioState.button["Lock"]) != com.GetBit(data[1], 3) == true)
                        {
                            // FT-990 layout: Lock is byte 1 bit 3. Split, VFO B, tuning and TX are
                            // bits 0, 1, 4 and 7 of byte 0. ATU is byte 2 bit 6.
                            RadioState.button["Lock"] = Numeric.FromBool(com.GetBit(data[1], 3));
                            RadioState.FlagDirtyButton("Lock");
                        }

                        // Split
                        if (Numeric.ToBool(RadioState.button["Split"]) != com.GetBit(data[0], 0) == true)
                        {
                            RadioState.button["Split"] = Numeric.FromBool(com.GetBit(data[0], 0));
                            RadioState.FlagDirtyButton("Split");
                        }

                        // A / B
                        if (Numeric.ToBool(RadioState.status["VFO A"]) != !com.GetBit(data[0], 1) == true)
                        {
                            // Both VFO blocks write the A / B button. When both fire on a change,
                            // the later VFO B block wins, leaving A / B equal to the bit.
                            RadioState.button["A / B"] = Numeric.FromBool(!com.GetBit(data[0], 1));
                            RadioState.status["VFO A"] = (!com.GetBit(data[0], 1)).ToString();
                            RadioState.FlagDirtyButton("A / B");
                            RadioState.FlagDirtyStatus("VFO A");
                        }

                        // A / B
                        if (Numeric.ToBool(RadioState.status["VFO B"]) != com.GetBit(data[0], 1) == true)
                        {
                            RadioState.button["A / B"] = Numeric.FromBool(com.GetBit(data[0], 1));
                            RadioState.status["VFO B"] = com.GetBit(data[0], 1).ToString();
                            RadioState.FlagDirtyButton("A / B");
                            RadioState.FlagDirtyStatus("VFO B");
                        }

                        //Tuning state
                        if (Numeric.ToBool(RadioState.status["Tuning"]) != com.GetBit(data[0], 4) == true)
                        {
                            RadioState.status["Tuning"] = com.GetBit(data[0], 4).ToString();
                            RadioState.FlagDirtyStatus("Tuning");
                        }

                        // TX
                        if (!Numeric.ToBool(RadioState.button["Test"]))
                        {
                            // While Test is on, TX is never updated from the radio, so a test
                            // state set by the user stays in place.
                            if (Numeric.ToBool(RadioState.button["TX"]) != com.GetBit(data[0], 7) == true)
                            {
                                RadioState.button["TX"] = Numeric.FromBool(com.GetBit(data[0], 7));
                                RadioState.FlagDirtyButton("TX");
                            }
                        }

                        // ATU
                        if (Numeric.ToBool(RadioState.button["ATU"]) != com.GetBit(data[2], 6) == true)
                        {
                            RadioState.button["ATU"] = Numeric.FromBool(com.GetBit(data[2], 6));
                            RadioState.FlagDirtyButton("ATU");
                        }
                        break;

                    case "FT-840":
                    case "FT-890":
                    case "FT-900":

                        //
                        // CATEGORY : Buttons
                        //

                        // Lock
                        if (Numeric.ToBool(RadioState.button["Lock"]) != com.GetBit(data[0], 0) == true)
                        {
                            // Layout for FT-840, 890 and 900: Lock, Split and VFO B are byte 0
                            // bits 0, 2 and 6. Tuning and High SWR are byte 1 bits 5 and 6. TX is
                            // byte 2 bit 7.
                            RadioState.button["Lock"] = Numeric.FromBool(com.GetBit(data[0], 0));
                            RadioState.FlagDirtyButton("Lock");
                        }

                        // Split
                        if (Numeric.ToBool(RadioState.button["Split"]) != com.GetBit(data[0], 2) == true)
                        {
                            RadioState.button["Split"] = Numeric.FromBool(com.GetBit(data[0], 2));
                            RadioState.FlagDirtyButton("Split");
                        }

                        // A / B
                        if (Numeric.ToBool(RadioState.status["VFO A"]) != !com.GetBit(data[0], 6) == true)
                        {
                            RadioState.button["A / B"] = Numeric.FromBool(!com.GetBit(data[0], 6));
                            RadioState.status["VFO A"] = (!com.GetBit(data[0], 6)).ToString();
                            RadioState.FlagDirtyButton("A / B");
                            RadioState.FlagDirtyStatus("VFO A");
                        }

                        // A / B
                        if (Numeric.ToBool(RadioState.status["VFO B"]) != com.GetBit(data[0], 6) == true)
                        {
                            RadioState.button["A / B"] = Numeric.FromBool(com.GetBit(data[0], 6));
                            RadioState.status["VFO B"] = com.GetBit(data[0], 6).ToString();
                            RadioState.FlagDirtyButton("A / B");
                            RadioState.FlagDirtyStatus("VFO B");
                        }

                        //Tuning state
                        if (Numeric.ToBool(RadioState.status["Tuning"]) != com.GetBit(data[1], 5) == true)
                        {
                            RadioState.status["Tuning"] = com.GetBit(data[1], 5).ToString();
                            RadioState.FlagDirtyStatus("Tuning");
                        }

                        //Alert for excessive SWR
                        if (Numeric.ToBool(RadioState.status["High SWR"]) != com.GetBit(data[1], 6) == true)
                        {
                            RadioState.status["High SWR"] = com.GetBit(data[1], 6).ToString();
                            RadioState.FlagDirtyStatus("High SWR");
                        }

                        // TX
                        if (Numeric.ToBool(RadioState.button["TX"]) != com.GetBit(data[2], 7) == true)
                        {
                            if (!Numeric.ToBool(RadioState.button["Test"]))
                            {
                                RadioState.button["TX"] = Numeric.FromBool(com.GetBit(data[2], 7));
                                RadioState.FlagDirtyButton("TX");
                            }
                        }
                        break;
                }

                // Only the FT-890 reports ATU from the flags, at byte 2 bit 5. On the FT-840 and
                // FT-900, ATU changes only through the driver's own sends.
                if (RadioState.radio == "FT-890")
                {
                    if (Numeric.ToBool(RadioState.button["ATU"]) != com.GetBit(data[2], 5) == true)
                    {
                        RadioState.button["ATU"] = Numeric.FromBool(com.GetBit(data[2], 5));
                        RadioState.FlagDirtyButton("ATU");
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                RadioState.FlagInfo("Unable to parse flags. " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Accepts numeric strings strictly between 100,000 and 54,000,000 Hz. Both ends are
        /// excluded.
        /// </summary>
        private bool IsSafeFrequency(string data)
        {
            Int32 freq = Numeric.ToInt(data);
            if (Numeric.IsNumeric(data) && freq < 54000000 && freq > 100000) return true;
            else return false;
        }

        private void SetSplit(bool _value)
        {
            if (_value)
            {
                com.Send(Commands.butnSplitOn);
            }
            else
            {
                com.Send(Commands.butnSplitOff);
            }
        }

        /// <summary>
        /// TX is never keyed while the Test button is on, and no warning is raised.
        /// </summary>
        private void SetTX(bool _value)
        {
            if (!Numeric.ToBool(RadioState.button["Test"]))
            {
                if (_value)
                {
                    com.Send(Commands.butnPTTOn);
                }
                else
                {
                    com.Send(Commands.butnPTTOff);
                }
            }
        }

        /// <summary>
        /// True selects VFO B and false selects VFO A. This matches how ParseFlags maps the A / B
        /// button.
        /// </summary>
        private void SetVFO(bool _value)
        {
            if (_value) com.Send(Commands.butnVFOB);
            else com.Send(Commands.butnVFOA);
        }

        /// <summary>
        /// Sends the copy command whatever the value, so both on and off requests trigger it.
        /// </summary>
        private void SetVFOEqual(bool _value)
        {
            com.Send(Commands.butnVFOEqual);
        }

        private void SetLock(bool _value)
        {
            if (_value)
            {
                com.Send(Commands.butnLockOn);
            }
            else
            {
                com.Send(Commands.butnLockOff);
            }
        }


        /// <summary>
        /// The tuner is not switched while Test is on. After each send, the driver waits 200 ms and
        /// discards any bytes received, so the next poll reads a clean reply.
        /// </summary>
        private void SetTuner(bool _value)
        {
            if (!Numeric.ToBool(RadioState.button["Test"]))
            {
                if (_value)
                {
                    com.Send(Commands.butnTunerOn);
                    Thread.Sleep(200); //Not to received garbage
                    com.ReadAllBytes();   //We do not expect to receive anything, so empty the buffer
                }
                else
                {
                    com.Send(Commands.butnTunerOff);
                    Thread.Sleep(200); //Not to received garbage
                    com.ReadAllBytes();   //We do not expect to receive anything, so empty the buffer
                }
            }
        }

        /// <summary>
        /// Ignores its argument. If ATU is present and off, it turns the tuner on, marks ATU "1" in
        /// RadioState and waits one second before starting the tune.
        /// </summary>
        private void SetTunerStart(bool _value)
        {
            if (!Numeric.ToBool(RadioState.button["Test"]))
            {
                if (RadioState.button.ContainsKey("ATU"))if (!Numeric.ToBool(RadioState.button["ATU"]))
                    {
                        com.Send(Commands.butnTunerOn);
                        RadioState.button["ATU"] = "1";
                        RadioState.FlagDirtyButton("ATU");
                        Thread.Sleep(1000);
                    }
                com.Send(Commands.butnTuneStart);
            }
        }

        /// <summary>
        /// Builds the mode byte from the requested mode and the current Filter. LSB is 0 and USB is
        /// 1. CW, AM and FM are 2, 4 and 6, plus one when Filter is Narrow. Unknown names only warn
        /// and return false. Callers hold _sendPollLock.
        /// </summary>
        private bool SetMode(string sMode)
        {
            byte mode = 0;
            if (string.Compare(sMode, "LSB") == 0)
            {
                mode = 0;
            }
            else if (string.Compare(sMode, "USB") == 0)
            {
                mode = 1;
            }
            else if (string.Compare(sMode, "CW") == 0)
            {
                if (RadioState.dropdown["Filter"] == "Narrow") mode = 3;
                else mode = 2;
            }
            else if (string.Compare(sMode, "AM") == 0)
            {
                if (RadioState.dropdown["Filter"] == "Narrow") mode = 5;
                else mode = 4;
            }
            else if (string.Compare(sMode, "FM") == 0)
            {
                if (RadioState.dropdown["Filter"] == "Narrow") mode = 7;
                else mode = 6;
            }
            else
            {
                RadioState.FlagWarning("Invalid mode data (" + sMode + ") ignored by radio driver.");
                return false;
            }

            byte[] setdata = new byte[] { 0, 0, 0, mode, 12 };

            com.Send(setdata);

            // The FT-990 gets a second frame ending in 140. For LSB or USB ("SB" matches both), it
            // carries 0 for Wide or 1 for Narrow. For CW with 250 Hz on, it carries 3. Example:
            // CW, Narrow, 250 Hz on sends {0,0,0,3,12}, waits 50 ms, then sends {0,0,0,3,140}.
            if (RadioState.radio == "FT-990")
            {
                if (sMode.Contains("SB"))
                {
                    if (RadioState.dropdown["Filter"] == "Narrow") mode = 1;
                    else mode = 0;

                    byte[] setdata2 = new byte[] { 0, 0, 0, mode, 140 };
                    Thread.Sleep(100);
                    com.Send(setdata2);
                }
                else if (sMode.Contains("CW") && Numeric.ToBool(RadioState.button["250 Hz"]))
                {
                    mode = 3;
                    Thread.Sleep(50);
                    byte[] setdata2 = new byte[] { 0, 0, 0, mode, 140 };
                    com.Send(setdata2);
                }
            }
            return true;
        }

        /// <summary>
        /// The filter is stored first because SetMode reads RadioState.dropdown["Filter"]. The
        /// current mode is then resent so the new filter takes effect. A value not in
        /// list["Filter"] (Wide,Narrow) only raises a warning.
        /// </summary>
        private bool SetFilter(string data)
        {
            if (CommaSeparatedValues.Contains(RadioState.list["Filter"], data))
            {
                RadioState.dropdown["Filter"] = data;
                SetMode(RadioState.dropdown["Mode"]);
                return true;
            }
            else
            {
                RadioState.FlagWarning("Invalid filter data (" + data + ") ignored by radio driver.");
                return false;
            }
        }
    }
}
