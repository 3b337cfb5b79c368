/*
 * Drives a receiver over a serial port at 1200 baud. A caller writes requested settings and
 * connect or close requests into RadioSetState, and a background watcher thread turns them into
 * byte commands, copies the applied values into RadioState and flags them there. The constructor
 * fills RadioState's names, lists, ranges and defaults, then starts the watcher; the port is
 * untouched until a connect request arrives. Connect replays the settings saved in
 * rx320_state.data (or built-in defaults), checks that the radio answers a poll, hooks the serial
 * receive event and starts a polling thread that sends one poll per received reply and
 * periodically resaves the settings. Disconnect, reached by a close request or by Dispose, saves
 * the settings, closes the port and clears isRunning, which ends both loops.
 */
using System;
using System.Threading;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Collections.Generic;

namespace IXVALIN.Drivers.TenTec
{
    /// <summary>
    /// TenTec RX-320 Receiver
    /// </summary>
    public class RX320 : IDisposable
    {
        #region RX-320 Model

        /// <summary>
        /// Set once by Dispose(bool), so its teardown runs at most once whether it is reached from
        /// Dispose() or from the finalizer.
        /// </summary>
        private bool _disposed = false;

        /// <summary>
        /// Shared stop flag read by the watcher thread, the polling thread and Disconnect; volatile
        /// so a write on one thread is seen by the loops on the others. Once Disconnect or Dispose
        /// clears it, both background loops exit, and nothing in this class sets it again.
        /// </summary>
        private volatile bool isRunning = false;

        /// <summary>
        /// Reported state: the driver writes the values it actually applied here and marks each
        /// change with the Flag methods. Its dictionaries are read by fixed keys all over the
        /// class, and a SortedList indexer throws on a missing key, so InitDriver must have filled
        /// them before anything else runs.
        /// </summary>
        private RadioData RadioState { get; set; }

        /// <summary>
        /// Requested state written by the caller; the watcher thread reads its dirty items and its
        /// connect and close flags. The driver also writes clamped or substituted values back into
        /// it, so an out-of-range request is replaced by what was actually sent.
        /// </summary>
        private RadioData RadioSetState { get; set; }

        /// <summary>
        /// Supplies the serial port name and the DTR and RTS settings used by Connect.
        /// </summary>
        private RadioConfig RadioConfig { get; set; }

        /// <summary>
        /// Each Set method that sends a command holds this lock across the send and its 200 ms
        /// wait, and the poll loop sends under it too, so a meter poll never lands between a
        /// command and its reply time. Monitor locks are re-entrant, which lets SetPreLevel call
        /// SetPre and SetLineOut while already holding it.
        /// </summary>
        private object _sendPollLock = new object(); // ensure no simultaneous serial commands happen

        #endregion

        #region Constructor

        /// <summary>
        /// The order matters: the port and state objects are stored, isRunning is set so the
        /// watcher loop will run, InitDriver fills RadioState's keys, and only then does the
        /// watcher start. The port is not opened here; a connection starts when the caller sets
        /// RadioSetState.connect.
        /// </summary>
        public RX320(ComPort _port, RadioConfig _config, RadioData _RadioState, RadioData _RadioSetState)
        {
            com = _port;
            RadioConfig = _config;
            RadioState = _RadioState;
            RadioSetState = _RadioSetState;
            isRunning = true;
            InitDriver();
            CheckForDirtySetState();
        }

        #endregion

        #region Destructor

        /// <summary>
        /// Finalizer path: it calls Dispose(true), so Disconnect, which saves settings to disk and
        /// closes the port, can also run on the finalizer thread when Dispose was never called.
        /// </summary>
        ~RX320()
        {
            Dispose(true);
        }

        #endregion

        #region Dispose

        /// <summary>
        /// The body runs once, guarded by _disposed. With disposing true it goes through
        /// Disconnect; isRunning is cleared in either case so the watcher and polling loops stop.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this._disposed)
            {
                if (disposing)
                {
                    Disconnect();
                }
                isRunning = false;
                this._disposed = true;
            }
        }

        /// <summary>
        /// After the explicit cleanup the finalizer is suppressed, so the GC does not run
        /// Dispose(true) a second time.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        #region Radio Interface Control

        /// <summary>
        /// Must include in every radio implementation driver
        /// </summary>
        private void InitDriver()
        {
            //Build Radio Interface Control for use by any calling program
            RadioState.id = "TenTec RX-320";
            RadioState.version = "1.21";
            RadioState.radio = "RX-320";
            RadioState.buttons = "TX,Pre,Norm";
            // Seeds a key with the value "Unknown" for each comma-separated button name; the
            // assignments that follow then replace those values with the real defaults.
            AddItemsToList(RadioState.buttons, RadioState.button);
            RadioState.button["TX"] = "0";
            RadioState.button["Pre"] = "0";
            RadioState.button["Norm"] = "0";
            RadioState.dropdowns = "Mode,AGC,Pre Level";
            // The same dropdown names key two dictionaries: list holds the comma-separated choices
            // offered for each dropdown and dropdown holds the chosen one, e.g. Mode offers
            // "LSB,USB,AM,CW" and starts at "AM".
            this.AddItemsToList(RadioState.dropdowns, RadioState.list);
            this.AddItemsToList(RadioState.dropdowns, RadioState.dropdown);
            RadioState.list["Mode"] = "LSB,USB,AM,CW";
            RadioState.dropdown["Mode"] = "AM";
            RadioState.list["AGC"] = "Fast,Medium,Slow";
            RadioState.dropdown["AGC"] = "Slow";
            RadioState.list["Pre Level"] = "Lower,Low,Normal,High,Higher";
            RadioState.dropdown["Pre Level"] = "Normal";
            // Sliders likewise key range, holding a comma-separated range string per slider, and
            // slider, holding the current value as a string. These starting values are replaced on
            // connect when LoadRadioState or NewRadioState applies saved or default settings.
            RadioState.sliders = "Passband,Filter Width,Freq Calibration,Line Out,Speaker";
            AddItemsToList(RadioState.sliders, RadioState.range);
            AddItemsToList(RadioState.sliders, RadioState.slider);
            RadioState.range["Passband"] = "0,3000,0 Hz";
            RadioState.slider["Passband"] = "50";
            RadioState.range["Filter Width"] = "300,8000,0 Hz";
            RadioState.slider["Filter Width"] = "3000";
            RadioState.range["Freq Calibration"] = "0,128,S64 ";
            RadioState.slider["Freq Calibration"] = "48";
            RadioState.range["Line Out"] = "0,100,0 %";
            RadioState.slider["Line Out"] = "0";
            RadioState.range["Speaker"] = "0,100,0 %";
            RadioState.slider["Speaker"] = "0";
        }

        /// <summary>
        /// Check for Dirty Set State to control Radio -- used by all radio driver
        /// </summary>
        private void CheckForDirtySetState()
        {
            // Watcher loop running for the object's life, one pass every 10 ms: a pending connect
            // request wins, then a close request, and dirty settings are applied only when neither
            // is set. Each request flag is cleared before acting, so one request runs once even if
            // the action takes long. Because Disconnect clears isRunning, a close request also
            // ends this loop.
            Thread tSetRadioDirtyState = new Thread(() =>
            {
                while (isRunning)
                {
                    // Check on radio connection state first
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
                    else
                    {
                        // Check on radio settings changes next
                        if (isRunning &&
                            com != null &&
                            com.IsOpen &&
                            RadioSetState.IsDirty)
                        {
                            // Settings are pushed only while the port is open; dirty items
                            // requested before a connect stay flagged until then. For each dirty
                            // category the value is sent first and then copied into RadioState and
                            // flagged. Because most Set methods also write their clamped or
                            // substituted value back into RadioSetState, the copy that follows
                            // each call carries that adjusted value.
                            List<string> dirty = RadioSetState.GetDirty();
                            for (int i = 0; i < dirty.Count; ++i)
                            {
                                // The port is rechecked before each item because Disconnect can
                                // close and null com while this loop is running.
                                if (isRunning &&
                                    com != null &&
                                    com.IsOpen)
                                {
                                    switch (dirty[i])
                                    {
                                        case "frequency":
                                            SetFrequency(RadioSetState.frequency);
                                            // The copied value is the clamped one: a request of
                                            // "45000000" is cut to 30000000 inside SetFrequency,
                                            // which writes "30000000" back into RadioSetState
                                            // before this line copies it.
                                            RadioState.frequency = RadioSetState.frequency;
                                            RadioState.FlagDirty("frequency");
                                            break;
                                        case "frequencyB":
                                            // Not used in this radio
                                            break;
                                        case "button":
                                            // Only the button keys reported dirty are applied, in
                                            // the order GetDirtyButtons returns them; a "Norm" key
                                            // runs SetNorm, which resets filter, passband and
                                            // calibration for the current mode.
                                            List<string> db = RadioSetState.GetDirtyButtons();
                                            for (int j = 0; j < db.Count; ++j)
                                            {
                                                SetButton(db[j], RadioSetState.button[db[j]]);
                                                RadioState.button[db[j]] = RadioSetState.button[db[j]];
                                                RadioState.FlagDirtyButton(db[j]);
                                            }
                                            break;
                                        case "dropdown":
                                            // Mode, AGC and Pre Level go through SetDropdown; a
                                            // Mode change also runs SetNorm and resends the
                                            // frequency, so it can replace filter and passband
                                            // values applied in the same pass.
                                            List<string> dd = RadioSetState.GetDirtyDropdowns();
                                            for (int j = 0; j < dd.Count; ++j)
                                            {
                                                SetDropdown(dd[j], RadioSetState.dropdown[dd[j]]);
                                                RadioState.dropdown[dd[j]] = RadioSetState.dropdown[dd[j]];
                                                RadioState.FlagDirtyDropdown(dd[j]);
                                            }
                                            break;
                                        case "slider":
                                            // Slider changes go through SetSlider; filter width,
                                            // passband and calibration each resend the frequency
                                            // because the tuning bytes depend on them.
                                            List<string> ds = RadioSetState.GetDirtySliders();
                                            for (int j = 0; j < ds.Count; ++j)
                                            {
                                                SetSlider(ds[j], RadioSetState.slider[ds[j]]);
                                                RadioState.slider[ds[j]] = RadioSetState.slider[ds[j]];
                                                RadioState.FlagDirtySlider(ds[j]);
                                            }
                                            break;
                                        case "message":
                                            // Message requests only produce a warning per name;
                                            // nothing is copied into RadioState.
                                            List<string> dm = RadioSetState.GetDirtyMessages();
                                            for (int j = 0; j < dm.Count; ++j)
                                            {
                                                SetMessage(dm[j], RadioSetState.message[dm[j]]);
                                            }
                                            break;
                                    }
                                }


                            }
                            // The whole dirty set is cleared after one pass, including items
                            // skipped because the port closed during the loop.
                            RadioSetState.ClearDirty();
                        }
                    }
                    // The 10 ms sleep bounds how quickly a request is noticed and keeps the loop
                    // from spinning a core.
                    Thread.Sleep(10);
                }
            });
            // Background thread, so it does not keep the process alive when Dispose is never
            // called.
            tSetRadioDirtyState.IsBackground = true;
            tSetRadioDirtyState.Start();
        }

        /// <summary>
        /// Walks the list string through RadioState's GetListCount and GetItemByKey and adds each
        /// item not already present with the value "Unknown". The ContainsKey check matters because
        /// SortedList.Add throws on a duplicate key, so repeated names or repeated calls leave
        /// existing values untouched.
        /// </summary>
        private void AddItemsToList(string list, SortedList<string, string> addto)
        {
            for (int i = 0; i < RadioState.GetListCount(list); ++i)
            {
                if (!addto.ContainsKey(RadioState.GetItemByKey(list, i)))
                {
                    addto.Add(RadioState.GetItemByKey(list, i), "Unknown");
                }
            }
        }
        #endregion 

        #region RX-320 Driver

        #region Variables

        /// <summary>
        /// Port wrapper used by every send and read; Disconnect closes it and sets it to null, and
        /// the polling loop and receive handler check for null before using it.
        /// </summary>
        private ComPort com = null;

        /// <summary>
        /// Created afresh by each successful Connect; it runs PollingThread until the port is gone,
        /// the radio is marked disconnected or isRunning is cleared.
        /// </summary>
        private Thread pollRadio = null; // contine to poll radio handshake each second	
        /// <summary>
        /// Keeps com_DataReceived from being subscribed twice across repeated Connect calls, and
        /// tells Disconnect whether to unsubscribe.
        /// </summary>
        private bool eventsAttached = false; // attach events to serial port
        /// <summary>
        /// Step counter for Poll: 0 means the next Poll flags the full control layout instead of
        /// polling the meter. Connect resets it to 0.
        /// </summary>
        private int iPoll = 0; // poll serial port queries priodically		
        private Dictionary<int, int> _bandCalTable = new Dictionary<int, int>(); // Frequency Calibration Table
        /// <summary>
        /// Handshake between the receive handler and the polling loop: set when a reply has been
        /// read or a timeout forces a resume, cleared just before each poll, so polls are sent one
        /// per reply.
        /// </summary>
        private bool dataRecvd = false;

        #endregion

        #region Private Functions

        /// <summary>
        /// Connect To Radio
        /// </summary>
        /// <returns>Returns true if connected to radio, otherwise false</returns>
        private bool Connect()
        {
            // Fixed line settings of 1200 baud, 8 data bits, no parity, one stop bit and no flow
            // control; only the port name comes from configuration.
            com.PortName = RadioConfig.SerialPort;
            com.BaudRate = 1200;
            com.DataBits = 8;
            com.StopBits = StopBits.One;
            com.Handshake = Handshake.None;
            com.Parity = Parity.None;
            // DTR and RTS are driven from configuration only when that pin is not assigned to CW
            // or PTT on this port; otherwise the pin is left as it is.
            if (!RadioConfig.IsDTRpinUsedForCWorPTTonRadioComPort) com.DtrEnable = RadioConfig.SerialDTR;
            if (!RadioConfig.IsRTSpinUsedForCWorPTTonRadioComPort) com.RtsEnable = RadioConfig.SerialRTS;
            com.ReadBufferSize = 4096;
            com.WriteBufferSize = 4096;
            com.ReadTimeout = 1000;
            com.WriteTimeout = 1000;
            try
            {
                // Opening only when closed lets Connect run on an already open port; an open
                // failure is reported through RadioState.FlagError and Connect returns false
                // without touching the radio.
                if (!com.IsOpen) com.Open();
            }
            catch (Exception ex)
            {
                RadioState.FlagError("Serial Port Fatal Exception -> " + ex.Message);
                return false;

            }

            // init state variables
            LoadRadioState();

            // handshake options
            bool HandShakeOk = false;
            // The saved settings have already been replayed by LoadRadioState above, so the radio
            // receives its configuration before this check. The handshake sends the same poll the
            // polling thread uses and accepts the radio only if the reply read up to the carriage
            // return starts with 0x58, the byte the poll itself starts with; a read timeout counts
            // as no answer.
            com.Send(new Byte[] { 0x58, 0x0D }); // "X" for poll s-meter
            com.WaitForDataToBecomeAvailable(1, 1000);
            int dataRead = 0;
            byte[] data = new byte[24];
            try
            {
                dataRead = com.ReadTo(data, '\r', 24, 1000);
                if (dataRead > 0)
                    HandShakeOk = (data[0] == 0x58);
            }
            catch (TimeoutException exTimeout)
            {

            }
            // One retry: after a short wait, bytes still buffered, such as late replies to the
            // setup commands, are read and discarded so the second reply is read from an empty
            // buffer.
            if (!HandShakeOk)
            {
                com.WaitForDataToBecomeAvailable(1, 100);
                com.ReadAllBytes();
                com.Send(new Byte[] { 0x58, 0x0D }); // "X" for poll s-meter
                com.WaitForDataToBecomeAvailable(1, 1000);
                dataRead = 0;
                data = new byte[24];
                try
                {
                    dataRead = com.ReadTo(data, '\r', 24, 1000);
                    if (dataRead > 0)
                        HandShakeOk = (data[0] == 0x58);
                }
                catch (TimeoutException exTimeout)
                {

                }
            }
            // On success dataRecvd is primed so the polling loop sends its first poll without
            // waiting for the receive event, and the receive handler is subscribed once with a
            // one-byte threshold so any arriving byte raises it.
            if (HandShakeOk)
            {
                dataRecvd = true;
                if (!eventsAttached)
                {
                    com.ReceivedBytesThreshold = 1;
                    com.DataReceived += new SerialDataReceivedEventHandler(com_DataReceived);
                    eventsAttached = true;
                }
              
                RadioState.isConnected = true;
                iPoll = 0;
                // iPoll was reset above so the new thread's first Poll flags the whole layout;
                // when both handshake attempts fail, Connect returns false and no polling thread
                // is started.
                pollRadio = new Thread(() => { PollingThread(); });
                pollRadio.IsBackground = true;
                pollRadio.Start();
                return true;
            }

            // new radio is off -- return as connection has failed
            return false;
        }

        /// <summary>
        /// Disconnect From Radio
        /// </summary>
        private void Disconnect()
        {
            // save radio state
            SaveRadioState();

            // Settings are saved on every call, but the teardown runs only while isRunning is
            // still set, so a second call, such as Dispose after a close request, does nothing
            // more.
            if (isRunning)
            {
                // Clearing isRunning first stops the watcher loop and, within one pass, the
                // polling loop; the 200 ms sleep below gives the polling thread time to leave its
                // loop before the port is closed and nulled.
                isRunning = false;

                if (com != null)
                {
                    if (eventsAttached)
                    {
                        eventsAttached = false;
                        // Removing a new delegate instance works because delegate equality
                        // compares target and method, not the instance.
                        com.DataReceived -= new SerialDataReceivedEventHandler(com_DataReceived);
                    }
                }

                // give poll thread time to end
                Thread.Sleep(200);

                if (com != null)
                {
                    try
                    {
                        if (com != null && com.IsOpen) com.Close();
                        // com is nulled even when Close throws, so the null checks in the polling
                        // loop, watcher and receive handler stop using the port.
                        com = null;
                    }
                    catch (Exception ex)
                    {
                        com = null;
                    }
                }

                // The reported connection state goes false last, after the port has been closed.
                if (RadioState != null) RadioState.isConnected = false;
            }
        }

        /// <summary>
        /// Load Radio State from last exit
        /// </summary>
        private void LoadRadioState(string file = "rx320_state.data")
        {
            // default settings
            if (File.Exists(file))
            {
                // Reads the comma-separated text written by SaveRadioState; the field order is
                // frequency, mode, AGC, filter width, passband, calibration, line out and speaker.
                // Fields past the eighth are ignored, and missing trailing fields leave those
                // settings as they were.
                try
                {
                    string settings = File.ReadAllText(file);
                    int i = 0;
                    string lastFreq = "";
                    string[] split = CommaSeparatedValues.Split(settings);
                    foreach (string s in split)
                    {
                        switch (i)
                        {
                            case 0: lastFreq = s; SetFrequency(s); break;
                            // SetMode also runs SetNorm, which resets filter, passband and
                            // calibration to that mode's defaults, so the saved filter, passband
                            // and calibration fields must come after it to take effect.
                            case 1: SetMode(s, false); break;
                            case 2: SetAGC(s); break;
                            // Passed false so the frequency is not resent after each tuning value;
                            // the final SetFrequency below sends it once with all of them in
                            // place.
                            case 3: SetFilter(s, false); break;
                            case 4: SetLowCut(s, false); break;
                            case 5: SetFreqCal(s, false); break;
                            case 6: SetLineOut(s); break;
                            case 7: SetSpkr(s); break;
                        }
                        ++i;
                    }
                    // Sent again last because the tuning bytes depend on mode, filter, passband
                    // and calibration, which were applied after the first send.
                    SetFrequency(lastFreq); // out of order is easier than this
                }
                catch (Exception ex)
                {
                    // Any exception while reading the file or applying its fields falls back to
                    // the built-in defaults.
                    NewRadioState();
                }
            }
            else
            {
                NewRadioState();
            }
        }

        /// <summary>
        /// Execute this if no previous state is saved or fails to load
        /// </summary>
        private void NewRadioState()
        {
            // Defaults follow the same order as LoadRadioState: frequency first so
            // RadioState.frequency holds a value, then mode (which also runs SetNorm), then tuning
            // values without resends, then frequency again so the tuning bytes include them.
            // Exceptions are swallowed, leaving whatever was applied so far.
            try
            {
                SetFrequency("3800000");
                SetMode("LSB", false);
                SetAGC("Slow");
                SetFilter("2700", false);
                SetLowCut("50", false);
                SetFreqCal("48", false); // may not use standard table for other radios
                SetFrequency("3800000");
                SetLineOut("75");
                SetSpkr("0");
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Save radio state to file on disk
        /// </summary>
        public void SaveRadioState(string file = "rx320_state.data")
        {
            // Writes the eight fields in the order LoadRadioState reads them. Line out comes from
            // GetLineOutLevelSetting, so an active Pre boost is not stored: Line Out 87 with Pre
            // on at level Normal (12 dB) is saved as 75. Write errors are swallowed.
            if (RadioState != null)
            {
                try
                {
                    string settings =
                        RadioState.frequency + "," + RadioState.dropdown["Mode"] + "," + RadioState.dropdown["AGC"] + "," +
                        RadioState.slider["Filter Width"] + "," + RadioState.slider["Passband"] + "," +
                        RadioState.slider["Freq Calibration"] + "," + GetLineOutLevelSetting() + "," + RadioState.slider["Speaker"];
                    File.WriteAllText(file, settings);
                }
                catch (Exception ex)
                {

                }
            }
        }

        /// <summary>
        /// Radio control -- only reads valid frequencies
        /// </summary>
        /// <param name="_value"></param>
        private void SetFrequency(string _value)
        {
            // The whole conversion and send run under the lock so the poll loop cannot interleave
            // a meter poll with this command. Input that does not parse as a double only raises a
            // warning and nothing is sent.
            lock (_sendPollLock)
            {
                double freq;
                if (double.TryParse(_value, out freq))
                {
                    // radio accepts 10 watts of RF yet can receive 30 Mhz -- so we accept it
                    if (freq > 30000000) freq = 30000000;
                    // The frequency is clamped to 100 kHz..30 MHz, then stored in both states as
                    // an integer string by cutting ToString's text at the first '.', e.g.
                    // 7100000.6 becomes "7100000".
                    if (freq < 100000) freq = 100000;
                    RadioState.frequency = freq.ToString().Split('.')[0];
                    RadioSetState.frequency = freq.ToString().Split('.')[0];

                    // Converts Hz to MHz while applying calibration: the divisor is 1,000,000 plus
                    // the slider value (0..128), so a larger calibration lowers the result
                    // slightly. Worked case for the steps below, LSB with 2700 Hz filter and
                    // passband 50: 3,800,000 Hz with calibration 48 gives 3,800,000 / 1,000,048 ≈
                    // 3.7998176.
                    freq = freq / (1000000 + Numeric.ToDouble(RadioState.slider["Freq Calibration"]));

                    // The filter offset is added for USB, subtracted for LSB and CW, and dropped
                    // (sign 0) for AM or any other mode string.
                    double sign = 0;
                    if (RadioState.dropdown["Mode"] == "USB" ||
                        RadioState.dropdown["Mode"] == "ECSS-U")
                        sign = 1;
                    else if (RadioState.dropdown["Mode"] == "LSB" ||
                            RadioState.dropdown["Mode"] == "ECSS-U")
                        sign = -1;
                    else if (RadioState.dropdown["Mode"] == "CW")
                        sign = -1;

                    int Filter = Numeric.ToInt(RadioState.slider["Filter Width"]);
                    // Offset is half the filter width, using integer division, plus a
                    // width-specific correction: 2700 gives 1350 + 200 = 1550, and 1650 gives 825
                    // + 215 = 1040. The passband shift is added on top except in AM, so the
                    // example gives FilterAdjust 1600.
                    double Offset = (Filter / 2) + AdjustedFilterCorrectionOffset(Filter); // 1/2 filter width + correction
                    double Passband = Numeric.ToDouble(RadioState.slider["Passband"]);
                    if (RadioState.dropdown["Mode"] == "AM")
                        Passband = 0;

                    double FilterAdjust = Offset + Passband;

                    // Continuing the example: 3.7998176 − 0.00125 − 1600/1e6 ≈ 3.7969676.
                    double FreqObj = (freq - 0.00125) + ((sign * FilterAdjust) / 1e6);

                    // The tuning value is split into whole steps of 0.0025 and a remainder scaled
                    // by 2500 × 5.46, both floored: 3.7969676 / 0.0025 ≈ 1518.787, so integerValue
                    // is 1518 and fractionalValue is floor(0.787 × 13650) = 10743; adding 18000
                    // then gives 19518.
                    int integerValue = Convert.ToInt32(Math.Floor(FreqObj / 0.0025));
                    int fractionalValue = Convert.ToInt32(Math.Floor(((FreqObj / 0.0025) - integerValue) * 2500.0 * 5.46));
                    integerValue += 18000;

                    // The third value depends only on FilterAdjust: floor((1600 + 8000) × 2.73) =
                    // 26208 in the example.
                    int fOffset = Convert.ToInt32(Math.Floor(((FilterAdjust) + 8000) * 2.73));

                    // Each value is sent as a high byte and a low byte: 19518 gives 76 and 62,
                    // 10743 gives 41 and 247, 26208 gives 102 and 96. Convert.ToByte needs every
                    // part within 0..255, so each value must stay within 0..65535.
                    int LowTen = GetLowHighByte(integerValue, false);
                    int HighTen = GetLowHighByte(integerValue, true);
                    int LowCarry = GetLowHighByte(fractionalValue, false);
                    int HighCarry = GetLowHighByte(fractionalValue, true);
                    int LowOffset = GetLowHighByte(fOffset, false);
                    int HighOffset = GetLowHighByte(fOffset, true);

                    Byte ten = Convert.ToByte(HighTen);
                    Byte one = Convert.ToByte(LowTen);
                    Byte carry = Convert.ToByte(HighCarry);
                    Byte lowCarry = Convert.ToByte(LowCarry);
                    Byte highOffset = Convert.ToByte(HighOffset);
                    Byte lowOffset = Convert.ToByte(LowOffset);

                    // The frame is the prefix byte, the six tuning bytes and a carriage return;
                    // the example frame is 0x4E, 76, 62, 41, 247, 102, 96, 0x0D.
                    Byte[] result = new Byte[] { 0x4E, ten, one, carry, lowCarry, highOffset, lowOffset, 0x0D };
                    com.Send(result);
                    RadioState.FlagDirty("frequency");
                    Thread.Sleep(200); // delay for response
                }
                else
                {
                    RadioState.FlagWarning("Invalid frequency (" + _value + ") ignored by radio driver.");
                }
            }
        }

        /// <summary>
        /// Returns the extra offset in Hz added to half the filter width; only the seven listed
        /// widths from 750 to 1650 get their own value, and every other width gets 200.
        /// </summary>
        private double AdjustedFilterCorrectionOffset(int filter)
        {
            switch (filter)
            {
                case 1650: return 215;
                case 1500: return 231;
                case 1350: return 250;
                case 1200: return 272;
                case 1050: return 297;
                case 900: return 326;
                case 750: return 360;
            }
            return 200; // for all other widths keep it the same
        }

        /// <summary>
        /// Splits an int into its quotient and remainder by 256, e.g. 19518 gives high 76 and low
        /// 62; a value of 65536 or more yields a high part above 255.
        /// </summary>
        private int GetLowHighByte(int value, bool high)
        {
            int quot = value / 256;

            if (high)
                return quot;
            else
                return value - (quot * 256);
        }

        /// <summary>
        /// Set Button Control (TX,Pre,Norm)
        /// </summary>
        /// <param name="_Name"></param>
        /// <param name="_Data"></param>
        private void SetButton(string _Name, string _Data)
        {
            // Dispatches a requested button: "TX" is accepted without sending anything, and "Norm"
            // ignores its value, so any request under that key runs SetNorm.
            switch (_Name)
            {
                case "TX":
                    break;
                case "Pre":
                    SetPre(_Data);
                    break;
                case "Norm":
                    SetNorm();
                    break;
                default:
                    RadioState.FlagWarning("Invalid button (" + _Name + ") ignored by radio driver.");
                    break;
            }
        }

        /// <summary>
        /// Set Dropdown Control (Mode,AGC,Pre Level)
        /// </summary>
        /// <param name="_Name"></param>
        /// <param name="_Data"></param>
        private void SetDropdown(string _Name, string _Data)
        {
            // Routes each dropdown name to its setter; unknown names only raise a warning.
            switch (_Name)
            {
                case "Mode":
                    SetMode(_Data);
                    break;
                case "AGC":
                    SetAGC(_Data);
                    break;
                case "Pre Level":
                    SetPreLevel(_Data);
                    break;
                default:
                    RadioState.FlagWarning("Invalid dropdown (" + _Name + ") ignored by radio driver.");
                    break;
            }
        }

        /// <summary>
        /// Set Slider Control (Filter Width,Freq Calibration,Passband,Line Out,Speaker)
        /// </summary>
        /// <param name="_Name"></param>
        /// <param name="_Data"></param>
        private void SetSlider(string _Name, string _Data)
        {
            // Routes each slider name to its setter, with "Passband" handled by SetLowCut. All but
            // Line Out and Speaker resend the frequency, because the tuning bytes depend on them.
            switch (_Name)
            {
                case "Filter Width":
                    SetFilter(_Data);
                    break;
                case "Freq Calibration":
                    SetFreqCal(_Data);
                    break;
                case "Passband":
                    SetLowCut(_Data);
                    break;
                case "Line Out":
                    SetLineOut(_Data);
                    break;
                case "Speaker":
                    SetSpkr(_Data);
                    break;
                default:
                    RadioState.FlagWarning("Invalid slider (" + _Name + ") ignored by radio driver.");
                    break;
            }
        }

        /// <summary>
        /// Set Message Control (No Radio Equiv)
        /// </summary>
        /// <param name="_Name"></param>
        /// <param name="_Data"></param>
        private void SetMessage(string _Name, string _Data)
        {
            // Each message is answered with a warning; nothing is sent to the radio.
            RadioState.FlagWarning("Invalid message (" + _Name + ") ignored by radio driver.");
        }

        /// <summary>
        /// Enable or disable Pre
        /// </summary>
        /// <param name="pre"></param>
        private void SetPre(string pre)
        {
            // Boost in dB per Pre Level: Lower 4, Low 7, Normal or anything else 12, High 17,
            // Higher 20. The lock covers only the read of the level; SetLineOut takes it again to
            // send.
            int db = 12;
            lock (_sendPollLock)
            {
                switch (RadioState.dropdown["Pre Level"])
                {
                    case "Lower": db = 4; break;
                    case "Low": db = 7; break;
                    case "High": db = 17; break;
                    case "Higher": db = 20; break;
                    default: db = 12; break;
                }
            }
            // Pre works by shifting the Line Out slider by the boost and sending it, e.g. Line Out
            // 75 at level High becomes 92 when turned on and back to 75 when turned off.
            if (Numeric.ToBool(pre)) SetLineOut((Numeric.ToInt(RadioState.slider["Line Out"]) + db).ToString());
            else SetLineOut((Numeric.ToInt(RadioState.slider["Line Out"]) - db).ToString());
        }

        /// <summary>
        /// Gets the actual value of the line out setting in case it has been toggled by PRE button
        /// </summary>
        /// <returns></returns>
        private string GetLineOutLevelSetting()
        {
            // When the Pre button is on, takes the boost back off the stored Line Out value using
            // the same dB table as SetPre, so the returned level is the one without the boost.
            if (Numeric.ToBool(RadioState.button["Pre"]))
            {
                int db = 12;
                lock (_sendPollLock)
                {
                    switch (RadioState.dropdown["Pre Level"])
                    {
                        case "Lower": db = 4; break;
                        case "Low": db = 7; break;
                        case "High": db = 17; break;
                        case "Higher": db = 20; break;
                        default: db = 12; break;
                    }
                }
                if (Numeric.ToBool(RadioState.button["Pre"]))
                {
                    return (Numeric.ToInt(RadioState.slider["Line Out"]) - db).ToString();
                }
                else
                {
                    return (Numeric.ToInt(RadioState.slider["Line Out"]) + db).ToString();
                }
            }
            else
            {
                return RadioState.slider["Line Out"];
            }
        }

        /// <summary>
        /// Set Radio In Normal Mode -- Factory Filter Settings
        /// </summary>
        private void SetNorm()
        {
            // Applies each mode's default passband and filter without resends: LSB and USB 50 and
            // 2700 Hz, CW 200 and 1800 Hz, AM 0 and 5700 Hz. Passband is set before the filter so
            // SetFilter's minimum check uses the new passband. Any other mode string leaves both
            // unchanged.
            switch (RadioState.dropdown["Mode"])
            {
                case "LSB":
                    SetLowCut("50", false);
                    SetFilter("2700", false);
                    break;
                case "USB":
                    SetLowCut("50", false);
                    SetFilter("2700", false);
                    break;
                case "CW":
                    SetLowCut("200", false);
                    SetFilter("1800", false);
                    break;
                case "AM":
                    SetLowCut("0", false);
                    SetFilter("5700", false);
                    break;
            }

            // Calibration returns to 48 without a resend; the single SetFrequency at the end sends
            // all of the new values.
            SetFreqCal("48", false);
            // Clears the requested Norm value so the request acts as a one-shot press.
            RadioSetState.button["Norm"] = "0";
            SetFrequency(RadioState.frequency); // setting a frequency updates the direction and frequency command
        }

        /// <summary>
        /// Set Operating Mode -- forces update on Frequency Offset
        /// </summary>
        /// <param name="sMode">LSB,USB,AM,CW</param>
        private void SetMode(string sMode, bool setFreq = true)
        {

            // Sends the mode byte under the lock; any string other than USB, LSB or CW is treated
            // as AM, and that substitution is also written back to RadioSetState.
            lock (_sendPollLock)
            {
                Byte bMode = 0x30;
                switch (sMode)
                {
                    case "USB":
                        bMode = 0x31;
                        RadioState.dropdown["Mode"] = sMode;
                        break;
                    case "LSB":
                        bMode = 0x32;
                        RadioState.dropdown["Mode"] = sMode;
                        break;
                    case "CW":
                        bMode = 0x33;
                        RadioState.dropdown["Mode"] = sMode;
                        break;
                    default:
                        bMode = 0x30;
                        RadioState.dropdown["Mode"] = "AM";
                        RadioSetState.dropdown["Mode"] = "AM";
                        break;
                }

                Byte[] result = new Byte[] { 0x4D, bMode, 0x0D };
                com.Send(result);
                RadioState.FlagDirtyDropdown("Mode");
                Thread.Sleep(200); // delay for response
            }
            // After the mode byte, the mode's default filter, passband and calibration are applied
            // through the Norm button path, and the frequency is resent with the new sign for the
            // offset.
            SetButton("Norm", "1"); // pick up button change also
            SetFrequency(RadioState.frequency); // setting a frequency updates the direction and frequency command
        }

        /// <summary>
        /// Set PRE Level
        /// </summary>
        /// <param name="level"></param>
        private void SetPreLevel(string level)
        {
            // With Pre on, the old boost is removed before the level changes and the new one added
            // afterwards: Line Out 87 at Normal (12) switched to High becomes 75 and then 92. An
            // unknown level falls back to "Normal" in both states.
            lock (_sendPollLock)
            {
                bool isPreActive = Numeric.ToBool(RadioState.button["Pre"]);
                if (isPreActive) SetPre("0");
                switch (level)
                {
                    case "Lower":
                        RadioState.dropdown["Pre Level"] = level;
                        RadioSetState.dropdown["Pre Level"] = level;
                        break;
                    case "Low":
                        RadioState.dropdown["Pre Level"] = level;
                        RadioSetState.dropdown["Pre Level"] = level;
                        break;
                    case "High":
                        RadioState.dropdown["Pre Level"] = level;
                        RadioSetState.dropdown["Pre Level"] = level;
                        break;
                    case "Higher":
                        RadioState.dropdown["Pre Level"] = level;
                        RadioSetState.dropdown["Pre Level"] = level;
                        break;
                    default:
                        RadioState.dropdown["Pre Level"] = "Normal";
                        RadioSetState.dropdown["Pre Level"] = "Normal";
                        break;
                }
                if (isPreActive) SetPre("1");
            }
        }

        /// <summary>
        /// Set AGC
        /// </summary>
        /// <param name="sAGC">Fast,Medium,Slow</param>
        private void SetAGC(string sAGC)
        {
            // AGC is sent as one byte per speed; an unknown string falls back to "Slow" in both
            // states.
            lock (_sendPollLock)
            {
                Byte bAGC = 0x31;
                switch (sAGC)
                {
                    case "Slow":
                        bAGC = 0x31;
                        RadioState.dropdown["AGC"] = sAGC;
                        break;
                    case "Medium":
                        bAGC = 0x32;
                        RadioState.dropdown["AGC"] = sAGC;
                        break;
                    case "Fast":
                        bAGC = 0x33;
                        RadioState.dropdown["AGC"] = sAGC;
                        break;
                    default:
                        bAGC = 0x31;
                        RadioState.dropdown["AGC"] = "Slow";
                        RadioSetState.dropdown["AGC"] = "Slow";
                        break;
                }

                Byte[] result = new Byte[] { 0x47, bAGC, 0x0D };
                com.Send(result);
                RadioState.FlagDirtyDropdown("AGC");
                Thread.Sleep(200); // delay for response
            }
        }

        /// <summary>
        /// Set Frequency calibration -- Calculates PPM 
        /// </summary>
        /// <param name="offset"></param>
        private void SetFreqCal(string offset, bool setFreq = true)
        {
            // Calibration is clamped to 0..128 and stored in both states; it has no command of its
            // own and reaches the radio only through the divisor in SetFrequency, hence the resend
            // when setFreq is true.
            int hz = Numeric.ToInt(offset);
            if (hz > 128) hz = 128;
            if (hz < 0) hz = 0;
            RadioState.slider["Freq Calibration"] = hz.ToString();
            RadioSetState.slider["Freq Calibration"] = hz.ToString();
            RadioState.FlagDirtySlider("Freq Calibration");
            if (setFreq) SetFrequency(RadioState.frequency);
        }

        /// <summary>
        /// Set Passband Low Cut (internal use only)
        /// </summary>
        private void SetLowCut(string shift, bool setFreq = true)
        {
            // The passband shift is clamped to 0..(filter width − 300) and forced to 0 in AM, e.g.
            // with a 2700 Hz filter a request of 3000 becomes 2400. It too reaches the radio only
            // through SetFrequency.
            int hz = Numeric.ToInt(shift);
            if (hz > (Numeric.ToInt(RadioState.slider["Filter Width"]) - 300)) hz = Numeric.ToInt(RadioState.slider["Filter Width"]) - 300;
            if (hz < 0) hz = 0; // 0 to 3000 goes from between USB from 300 Hz to 3300 Hz, LSB from 3300 Hz to 300 Hz
            if (RadioState.dropdown["Mode"] == "AM") hz = 0; // no passband for AM
            RadioState.slider["Passband"] = hz.ToString();
            RadioSetState.slider["Passband"] = hz.ToString();
            RadioState.FlagDirtySlider("Passband");
            if (setFreq) SetFrequency(RadioState.frequency);
        }

        /// <summary>
        /// Set Radio Filter Bandwidth
        /// </summary>
        /// <param name="filter">Filter width in Hz</param>
        private void SetFilter(string filter, bool setFreq = true)
        {
            // Snaps the requested width to the nearest allowed width, then, if it is below
            // passband + 300, snaps passband + 300 instead; with passband 50, a request of 300
            // becomes RoundToScale(350) = 330.
            lock (_sendPollLock)
            {
                // whitelist expected -- radio can only accept certain settings.
                int[] expected_filters = new int[] { 8000,6000,5700,5400,5100,4800,4500,4200,3900,3600,3300,3000,2850,2700,2550,2400,2250,2100,1950,1800,1650,1500,1350,1200,1050,900,750,675,600,525,450,375,330,300 };
                // RoundToScale expects ascending order, so the descending table is reversed first.
                Array.Reverse(expected_filters);
                int data = Numeric.ToInt(filter);
                data = RoundToScale(expected_filters, data);
                if (data < (Numeric.ToInt(RadioState.slider["Passband"]) + 300)) data = RoundToScale(expected_filters, Numeric.ToInt(RadioState.slider["Passband"]) + 300);
                RadioState.slider["Filter Width"] = data.ToString();
                RadioSetState.slider["Filter Width"] = data.ToString();

                Byte cmd = 0x00;
                switch (data)
                {
                    case 12000: cmd = 0x22; break; // custom widths (Not available to UI Controls) minimum 300
                    case 8000: cmd = 0x21; break;
                    case 5700: cmd = 0x01; break;
                    case 5400: cmd = 0x02; break;
                    case 5100: cmd = 0x03; break;
                    case 4800: cmd = 0x04; break;
                    case 4500: cmd = 0x05; break;
                    case 4200: cmd = 0x06; break;
                    case 3900: cmd = 0x07; break;
                    case 3600: cmd = 0x08; break;
                    case 3300: cmd = 0x09; break;
                    case 3000: cmd = 0x0A; break;
                    case 2850: cmd = 0x0B; break;
                    case 2700: cmd = 0x0C; break;
                    case 2550: cmd = 0x0D; break;
                    case 2400: cmd = 0x0E; break;
                    case 2250: cmd = 0x0F; break;
                    case 2100: cmd = 0x10; break;
                    case 1950: cmd = 0x11; break;
                    case 1800: cmd = 0x12; break;
                    case 1650: cmd = 0x13; break;
                    case 1500: cmd = 0x14; break;
                    case 1350: cmd = 0x15; break;
                    case 1200: cmd = 0x16; break;
                    case 1050: cmd = 0x17; break;
                    case 900: cmd = 0x18; break;
                    case 750: cmd = 0x19; break;
                    case 675: cmd = 0x1A; break;
                    case 600: cmd = 0x1B; break;
                    case 525: cmd = 0x1C; break;
                    case 450: cmd = 0x1D; break;
                    case 375: cmd = 0x1E; break;
                    case 330: cmd = 0x1F; break;
                    case 300: cmd = 0x20; break;
                }

                Byte[] result = new Byte[] { 0x57, cmd, 0x0D };
                com.Send(result);
                RadioState.FlagDirtySlider("Filter Width");
                Thread.Sleep(200); // delay for response
            }
            if (setFreq) SetFrequency(RadioState.frequency);
        }

        /// <summary>
        /// Set Line Out Level
        /// </summary>
        /// <param name="level">Level in percent</param>
        private void SetLineOut(string level)
        {
            // Converts a percentage into the radio's 0..63 scale, inverted: |63 × level/100 − 63|,
            // rounded by Convert.ToByte. 75 gives |47.25 − 63| = 15.75, sent as 16; 100 gives 0
            // and 0 gives 63. Input that does not parse is ignored without a warning.
            lock (_sendPollLock)
            {
                double fLevel;
                if (double.TryParse(level, out fLevel))
                {
                    fLevel = (fLevel / 100.0);
                    fLevel = 63.0 * fLevel;
                    fLevel = Math.Abs(fLevel - 63.0);
                    RadioState.slider["Line Out"] = level;
                    RadioSetState.slider["Line Out"] = level;
                    // Values outside 0..100 still produce a byte through the absolute value, e.g.
                    // 150 gives 31.5, rounded to even as 32; above about 505 the result exceeds
                    // 255 and Convert.ToByte throws OverflowException.
                    Byte bLevel = Convert.ToByte(fLevel);

                    Byte[] result = new Byte[] { 0x41, 0x00, bLevel, 0x0D };
                    com.Send(result);
                    RadioState.FlagDirtySlider("Line Out");
                    Thread.Sleep(200); // delay for response
                }
            }
        }

        /// <summary>
        /// Set Speaker Volume
        /// </summary>
        /// <param name="level">Level in percent</param>
        private void SetSpkr(string level)
        {
            // Same percentage-to-byte conversion and limits as SetLineOut, sent with the speaker
            // command prefix.
            lock (_sendPollLock)
            {
                double fLevel;
                if (double.TryParse(level, out fLevel))
                {
                    fLevel = (fLevel / 100.0);
                    fLevel = 63.0 * fLevel;
                    fLevel = Math.Abs(fLevel - 63.0);
                    RadioState.slider["Speaker"] = level;
                    RadioSetState.slider["Speaker"] = level;
					Byte bLevel = Convert.ToByte(fLevel);

					Byte[] result = new Byte[] { 0x56, 0x00, bLevel, 0x0D };
					com.Send(result);
                    RadioState.FlagDirtySlider("Speaker");
                    Thread.Sleep(200); // delay for response
                }
            }
        }

        /// <summary>
        /// Thread function for polling radio via background thread
        /// </summary>
        private void PollingThread()
        {
            // Runs until the port is nulled, the radio is marked disconnected or isRunning is
            // cleared. Each pass sleeps twice for 100 ms; when a reply has arrived since the last
            // poll it sends the next one, otherwise it counts a silent pass.
            int iStateSave = 0;
            int counterTimeout = 0;
            int powerOffCheck = 0;
            string tempFrequency = "";
            bool powerOffDetect = false;
            bool powerOffDetected = false;

            while (com != null &&
                   RadioState.isConnected &&
                   isRunning)
            {
                Thread.Sleep(100);
                if (dataRecvd)
                {
                    // Power Off Detect Here -- radio not polled after 4 or more loops (approx 1 second)
                    if (powerOffDetect)
                    {
                        // powerOffCheck counts forced resumes since the connect or since the last
                        // recovery from "PWROFF"; once it exceeds 3, the frequency is kept aside
                        // and replaced with "PWROFF" for the caller.
                        if (powerOffCheck > 3 && !powerOffDetected)
                        {
                            powerOffDetected = true;
                            tempFrequency = RadioState.frequency;
                            RadioState.frequency = "PWROFF";
                            RadioState.FlagDirty("frequency");
                        }
                        powerOffDetect = false;
                        ++powerOffCheck;
                    }
                    else if (tempFrequency.Length > 0)
                    {
                        // A normal reply while "PWROFF" is shown restores the kept frequency and
                        // resets the power-off counters.
                        powerOffCheck = 0;
                        powerOffDetected = false;
                        RadioState.frequency = tempFrequency;
                        tempFrequency = "";
                        RadioState.FlagDirty("frequency");
                    }

                    // Poll radio status -- do not change
                    lock (_sendPollLock)
                    {
                        // dataRecvd is cleared before the poll so only a reply arriving after it,
                        // through com_DataReceived, allows the next poll.
                        if (com != null)
                        {
                            dataRecvd = false;
                            Poll();
                        }
                    }
                }
                else
                {
                    // Time Out Detect and Resume Here -- nothing received after 5 or more seconds (approx 5.5 seconds)
                    if (counterTimeout > 5)
                    {
                        // After enough silent passes the loop acts as if a reply had come: it
                        // resumes polling and marks the next pass as a power-off check.
                        // counterTimeout is reset only here, so silent passes add up over the
                        // whole connection, and this fires on the pass where it has reached 6.
                        powerOffDetect = true;
                        dataRecvd = true;
                        counterTimeout = 0;
                        RadioState.FlagInfo("Receive Data Timeout, Resuming Polling...");
                    }
                    ++counterTimeout;
                }

                // Repeat polling loop
                Thread.Sleep(100);

                // mechanism to save settings periodically
                if (iStateSave > 5 && !powerOffDetected)
                {
                    // Settings are first saved on the seventh pass and then on every sixth, but
                    // not while "PWROFF" is shown, which keeps that text out of the saved
                    // frequency.
                    SaveRadioState();
                    iStateSave = 0;
                }
                ++iStateSave;
            }
        }

        /// <summary>
        /// Funtion called periodically to get radio state -- used in polling thread function
        /// </summary>
        private void Poll()
        {
            // The first Poll after Connect (iPoll 0) sends nothing and flags every layout, list,
            // range and value entry on RadioState; iPoll then becomes 1, and each later call takes
            // the default branch, sends the meter poll and ends with iPoll back at 1.
            switch (iPoll)
            {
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
                    RadioState.FlagDirtyList("Mode");
                    RadioState.FlagDirtyDropdown("Mode");
                    RadioState.FlagDirtyList("AGC");
                    RadioState.FlagDirtyDropdown("AGC");
                    RadioState.FlagDirtyRange("Passband");
                    RadioState.FlagDirtySlider("Passband");
                    RadioState.FlagDirtyRange("Filter Width");
                    RadioState.FlagDirtySlider("Filter Width");
                    RadioState.FlagDirtyRange("Freq Calibration");
                    RadioState.FlagDirtySlider("Freq Calibration");
                    RadioState.FlagDirtyRange("Line Out");
                    RadioState.FlagDirtySlider("Line Out");
                    RadioState.FlagDirtyRange("Speaker");
                    RadioState.FlagDirtySlider("Speaker");
                    break;
                default:
                    if (com != null) com.Send(new Byte[] { 0x58, 0x0D }); // "X" for poll s-meter
                    iPoll = 0;
                    break;
            }
            ++iPoll;
        }

        /// <summary>
        /// Load Calibration Table
        /// </summary>
        /// <param name="file">Calibration File</param>
        private void LoadCalibrationTable(string file = "rx320_calbration.data")
        {

        }

        /// <summary>
        /// Save Calibration Table
        /// </summary>
        /// <param name="file">Calibration File</param>
        private void SaveCalibrationTable(string file = "rx320_calbration.data")
        {

        }

        #endregion

        #region Serial Port Events

        /// <summary>
        /// Runs on the serial port's event thread. It reads replies ending in a carriage return, up
        /// to 24 bytes each, until the input buffer is empty, hands each to ParseCommand, then sets
        /// dataRecvd so the polling loop may send the next poll. A read timeout abandons only that
        /// read; any other exception skips setting dataRecvd.
        /// </summary>
        private void com_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (com != null)
            {
                try
                {
                    while (com != null && com.BytesToRead > 0)
                    {
                        if (com != null)
                        {
                            int dataRead = 0;
                            byte[] data = new byte[24];
                            try
                            {
                                dataRead = com.ReadTo(data, '\r', 24, 2000);
                                if (dataRead > 0)
                                    ParseCommand(data, dataRead);
                            }
                            catch (TimeoutException exTimeout)
                            {

                            }
                        }
                    }
                    dataRecvd = true;
                }
                catch (Exception ex)
                {
                }
            }
        }

        private void ParseCommand(byte[] data, int length)
        {
            string cmd = "";
            try
            {
                // Decodes the reply as ASCII and strips trailing carriage returns; on a decoding
                // error cmd stays empty and the reply is dropped.
                cmd = Encoding.ASCII.GetString(data, 0, length).TrimEnd('\r');
            }
            catch (Exception exString)
            {
                RadioState.FlagInfo("Problem converting radio data to ASCII string.");
            }

            // A reply containing "DSP START" in any letter case is taken as the radio powering up,
            // and the saved settings are replayed after a 200 ms pause, on the receive event
            // thread.
            if (cmd.ToUpper().Contains("DSP START"))
            {
                RadioState.FlagInfo("Radio Powered On");
                Thread.Sleep(200); // get errors when responding too quickly
                LoadRadioState();
            }
            else if (cmd.Length > 0)
            {
                try
                {
                    // Other replies are dispatched on their first character; only the meter reply
                    // changes state.
                    switch (cmd[0])
                    {
                        case 'Z':
                            RadioState.FlagInfo("Invalid Command Sent To Radio");
                            break;
                        case 'X':
                            string smeter;
                            // Meter replies go through ParseSmeter; when it returns false the
                            // previous meter value stays.
                            if (ParseSmeter(data, length, out smeter))
                            {
                                RadioState.smeter = smeter;
                                RadioState.FlagDirty("smeter");
                            }
                            break;
                        // Replies starting with 'V' are accepted and ignored.
                        case 'V':
                            break;

                        default:
                            RadioState.FlagInfo("Unknown Radio Command: " + cmd);
                            break;
                    }
                }
                catch (Exception exString)
                {
                    RadioState.FlagInfo("Problem parsing radio data.");
                }
            }
        }

        /// <summary>
        /// Translates S-Meter Data to 9 1/2 step S-Meter value (internal use only)
        /// </summary>
        /// <param name="buffer">Data from com port</param>
        /// <param name="count">Number of bytes to parse (should be 2 bytes --or-- 6 bytes)</param>
        /// <param name="smeter">S9=255</param>
        /// <returns></returns>
        private bool ParseSmeter(byte[] buffer, int count, out string smeter)
        {
            // Default value
            smeter = "S0,0,3200";

            // Requires the reply to start with 88 (0x58, the poll's own first byte) and to hold at
            // least three bytes; otherwise it returns false and only the default string is written
            // to the out parameter.
            if (buffer[0] == 88 && count > 2)
            {
                int S = buffer[1];
                int dB = buffer[2];
                // Bytes 1 and 2 form a big-endian 16-bit reading, e.g. 0x01, 0x90 gives 400.
                int val = ((buffer[1] << 8) | (buffer[2]));
                // The reading is mapped onto 0..255 by the first threshold it exceeds: 400 is not
                // above 400 but is above 350, so it becomes 140. Literals written with a leading
                // zero, such as 0850, are plain decimal in C#.
                if (val > 4000) val = 255;
                else if (val > 3200) val = 250;
                else if (val > 1500) val = 245;
                else if (val > 1050) val = 240;
                else if (val > 0850) val = 225;
                else if (val > 0700) val = 206;
                else if (val > 0625) val = 196;
                else if (val > 0550) val = 184;
                else if (val > 0400) val = 156;
                else if (val > 0350) val = 140;
                else if (val > 0300) val = 128;
                else if (val > 0250) val = 108;
                else if (val > 0200) val = 096;
                else if (val > 0175) val = 093;
                else if (val > 0150) val = 090;
                else if (val > 0125) val = 082;
                else if (val > 0100) val = 076;
                else if (val > 0090) val = 060;
                else if (val > 0074) val = 055;
                else if (val > 0055) val = 045;
                else if (val > 0035) val = 035;
                else if (val > 0010) val = 025;
                else if (val > 0005) val = 015;
                else val = 0;
                // The result is the text from Radio.SmeterRawToStr for the scaled value, then the
                // value itself and the fixed maximum 255, ending in ",140,255" in the example.
                smeter = Radio.SmeterRawToStr(val, 255) + "," + val + ",255";
                return true;
            }
            return false;
        }

        /// <summary>
        /// Moves any number to the nearest valid integer from a table of valid integers possible
        /// </summary>
        /// <param name="expected">Table Of Valid Numbers</param>
        /// <param name="data">Number to evaluate and round</param>
        /// <returns></returns>
        private int RoundToScale(int[] expected, int data)
        {
            // Expects the table in ascending order. The first loop returns an exact match at once
            // and otherwise leaves actual at the largest entry below data, or at the first entry
            // when none is below.
            int actual = expected[0];

            // find smallest data
            foreach (int i in expected)
            {
                if (i == data)
                {
                    return i; // cannot be more accurate
                }
                else if (i < data)
                {
                    actual = i; // smallest data in table so far
                }
            }

            // find next highest data
            int nexthigh = expected[expected.Length - 1];
            // Scanning from the top down, nexthigh ends at the smallest entry at or above data, or
            // stays at the last entry when data is above them all; an input below the table
            // therefore returns the first entry and one above it the last.
            for (int i = expected.Length - 1; i >= 0; --i)
            {

                if (expected[i] >= data)
                {
                    nexthigh = expected[i];
                }
            }

            // get distance between each number found

            double number1;
            // Distances are compared on a log scale, that is by ratio: for 2000 between 1950 and
            // 2100, ln(2000/1950) ≈ 0.025 is smaller than ln(2100/2000) ≈ 0.049, so 1950 wins.
            if (Math.Log(actual) < Math.Log(data))
                number1 = Math.Log(data) - Math.Log(actual);
            else
                number1 = Math.Log(actual) - Math.Log(data);

            double number2 = 0;
            if (Math.Log(nexthigh) < Math.Log(data))
                number2 = Math.Log(data) - Math.Log(nexthigh);
            else
                number2 = Math.Log(nexthigh) - Math.Log(data);

            // A tie goes to the higher entry. Zero or a negative value also ends at the first
            // entry, because both distances become infinite or NaN.
            if (Math.Min(number1, number2) == number2)
                return nexthigh;

            return actual;
        }

        #endregion

        #endregion

    }
}
