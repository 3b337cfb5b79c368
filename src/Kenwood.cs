/*
 * Drives a Kenwood transceiver over a serial port. The constructor starts a background thread that
 * watches a shared "set" data object for connect or close requests and for dirty values, sends
 * each change to the radio through the Set* methods, and copies it into the reported state object.
 * Connect configures and opens the port and walks a ladder of handshake and RTS settings until the
 * radio answers. It then identifies the model from its ID reply, attaches the receive handler and
 * starts a polling thread. Disconnect undoes these steps in reverse, and both Dispose and the
 * finalizer lead to it.
 */
using System;
using System.IO.Ports;
using System.Threading;
using System.Collections.Generic;
using System.Text;

namespace IXVALIN
{
    #region Main Class

    public partial class Kenwood : IDisposable
    {
        /// <summary>
        /// Checked and set first in Dispose(bool), so repeated Dispose calls run Disconnect at most
        /// once.
        /// </summary>
        private bool _disposed = false;
        /// <summary>
        /// Volatile because the set-request thread reads it while Disconnect or the finalizer
        /// clears it on another thread. It becomes true in the constructor, and clearing it ends
        /// the set-request loop.
        /// </summary>
        private volatile bool isRunning = false;

        /// <summary>
        /// Set to null by Disconnect, after which Connect returns false at its first check, so this
        /// instance cannot reconnect.
        /// </summary>
        private ComPort com;
        /// <summary>
        /// A new thread is created on each successful Connect. Disconnect waits up to 5000 ms for
        /// it to end.
        /// </summary>
        private Thread pollRadio;

        private volatile string FreqDisplayError = "";
        private volatile string FreqDisplayErrorB = "";

        private volatile bool TxError = false;
        private volatile bool TxFromClient = false;

        // Poll thread serialization
        private object _sendPollLock = new object();
        /// <summary>
        /// Becomes true only when the RTS/CTS step of the Connect ladder succeeds. It is reset to
        /// false at the start of every Connect.
        /// </summary>
        private bool _handshakingRequired = false;

        // TS-590 variant detection (SG vs non-SG)
        private bool is590SG = false;

        // Sync COM event hookup/unhook across Connect/Disconnect
        private bool _comEventAttached = false;

        #region - Property Setup -

        /// <summary>
        /// Holds the state reported outward. The set-request loop mirrors applied changes into it
        /// and flags them dirty.
        /// </summary>
        private RadioData RadioState { get; set; }
        /// <summary>
        /// Holds the changes requested from outside. The set-request loop reads its connect and
        /// close flags and its dirty lists.
        /// </summary>
        private RadioData RadioSetState { get; set; }
        private RadioConfig RadioConfig { get; set; }

        /// <summary>
        /// Reports whether the "TXt" button is on, and returns false when the radio state has no
        /// such button.
        /// </summary>
        private bool _isTuning
        {
            get
            {
                if (RadioState.button.ContainsKey("TXt"))
                    return Numeric.ToBool(RadioState.button["TXt"]);
                else
                    return false;
            }
        }

        #endregion

        /// <summary>
        /// Both timers are stopped and disposed in Disconnect. TimerTXtButn is only handled there
        /// when a "TXt" button exists.
        /// </summary>
        private System.Threading.Timer ErrDisplayTimer = null;
        private System.Threading.Timer TimerTXtButn = null;

        /// <summary>
        /// Connect resets this poll counter to 0 before it starts the polling thread.
        /// </summary>
        internal int iPoll = 0;
        /// <summary>
        /// Connect sets this to true so that the polling thread sends an initial poll.
        /// </summary>
        internal bool dataRecvd = false;
        internal int _pollWait = 0;
        internal bool _ignorePoll = false;

        internal string result;
        internal object resultLock = new object();

        // handle no connection
        private int _faultCount = 0;

        // frequency values
        internal string _currFR = "0";
        internal string _currFT = "0";

        // freq. range
        internal string _currSL = "300";
        internal string _currSH = "2800";

        /// <summary>
        /// Connect sets this back to true each time it starts a polling thread.
        /// </summary>
        internal bool _initialPoll = true;

        // meter levels
        private double txmeterMax = 15;
        private string smeterMax = "30";

        private string _lastFreq = "";

        private Thread _kyThread;

        private string _orgPower = "";
        private string _orgMode = "";
        private string _orgPa = "";
        private DateTime _lastHighSwr = System.DateTime.Now;

        private bool _isManualTuning = false; // Used to auto-center S-IXVALIN when the active tuner is changed via radio

        private bool BreakKeyLine = false;
        private bool _powerup = false;

        private object _powerLock = new object();
        /// <summary>
        /// DetectRadioModel sets at most one of these three TS-480 flags, and only in its TS-480
        /// branch.
        /// </summary>
        private bool highPowerHTX = false; // ts480 with HTX option mod
        private bool highPowerJAP = false; // ts480 JAP model set to 50W mode with ST/LO mod on TOP
        private bool lowPowerJAP = false; // ts480 JAP model set to 20W mode

        private volatile bool _kyRunThread = false;
        private volatile bool _kyEmpty = true;
        private string _kyToSend = "";
        private object _kyStringLock = new object();

        /// <summary>
        /// Marks the object disposed before doing any work, so re-entry returns at once. Disconnect
        /// runs only when called with disposing set to true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                _disposed = true;
                if (disposing)
                    Disconnect();
            }
        }

        /// <summary>
        /// Suppresses the finalizer, because the cleanup has already run through Dispose(true).
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #region - Constructor Setup -

        /// <summary>
        /// Constructor for the Kenwood class.  Initializes
        /// the various values for the radio object.
        /// </summary>
        public Kenwood(ComPort _port, RadioConfig _config, RadioData _RadioState, RadioData _RadioSetState)
        {
            // Only stores the collaborators here. The port stays closed until a connect flag set
            // on RadioSetState makes the monitor thread call Connect.
            RadioConfig = _config;
            RadioState = _RadioState;
            RadioSetState = _RadioSetState;
            com = _port;
            RadioState.id = "Kenwood";
            RadioState.version = "1.63";
            // Placeholder model name, which DetectRadioModel replaces once the radio answers the
            // ID query.
            RadioState.radio = "Generic";
            isRunning = true;
            // Must come after the state objects are assigned and isRunning is set, because the
            // monitor thread tests both on entry and would exit at once otherwise.
            MonitorForSetRequests();

            // Note: Event handler will be attached in Connect() after radio model detection
        }

        /// <summary>
        /// Clears isRunning before calling Dispose(true), and that cleared flag is what stops the
        /// set-request loop.
        /// </summary>
        ~Kenwood()
        {
            if (!_disposed)
            {
                if (isRunning)
                {
                    isRunning = false;
                    Dispose(true);
                }
            }
        }

        /// <summary>
        /// Create our monitoring thread for detecting any changes in the "Set"
        /// data.
        /// </summary>
        private void MonitorForSetRequests()
        {
            Thread radioThread = new Thread(() =>
            {
                // Only this first test also checks _disposed. The later re-evaluations check only
                // the running flag and the state objects.
                var endThread = (isRunning && RadioSetState != null && !_disposed);
                while (endThread)
                {
                    // When this is false the branch below does nothing, and the while condition
                    // ends the loop.
                    endThread = (isRunning && RadioSetState != null && RadioState != null);
                    if (!endThread) // Exit if thread termination is triggered accidentally
                    { }
                    else
                    {
                        try
                        {
                            // Each pass handles only one kind of request, in this order: connect,
                            // then close, then dirty values. The flag is cleared before Connect
                            // runs, so a failed Connect is not retried until the flag is set
                            // again.
                            if (RadioSetState.connect)
                            {
                                RadioSetState.connect = false;
                                Connect();
                            }
                            else if (RadioSetState.close)
                            {
                                // Disconnect clears isRunning, so after a close request this
                                // thread exits at the end of the pass and does not see later
                                // connect flags.
                                RadioSetState.close = false;
                                Disconnect();
                            }
                            else if (isRunning && com != null && com.IsOpen && !_disposed && RadioSetState.IsDirty)
                            {
                                // A lock is needed because SetFrequency() takes some time to complete. 
                                RadioSetState.Lock();

                                // Create our local list of things that need to be changed with the radio.
                                List<string> theList = RadioSetState.GetDirty();

                                // And also list of button, dropdowns, slider changes.
                                List<string> theButtonList = RadioSetState.GetDirtyButtons();
                                // All dirty lists are taken while the lock is held. They are
                                // cleared before unlocking, so changes that arrive later land in a
                                // fresh dirty set.
                                List<string> theDropdownList = RadioSetState.GetDirtyDropdowns();
                                List<string> theSliderList = RadioSetState.GetDirtySliders();
                                List<string> theMessageList = RadioSetState.GetDirtyMessages();

                                // Clear the list to indicate that we have dealt with the changes.
                                if (RadioSetState != null) RadioSetState.ClearDirty();

                                // Unlock safely.
                                RadioSetState.Unlock();

                                // Assign all changes to our radio as needed.
                                for (int i = 0; i < theList.Count; i++)
                                {
                                    // Check again for serial port being closed in case the thread is running!
                                    if (isRunning && com != null && com.IsOpen)
                                    {
                                        // Things have been marked as changed.
                                        if (theList[i] == "frequency")
                                        {
                                            // Sends the value that RadioSetState holds at this
                                            // moment, not a copy taken under the lock. RadioState
                                            // is then updated and flagged, so the new value is
                                            // reported without waiting for a poll.
                                            SetFrequency(RadioSetState.frequency);
                                            RadioState.frequency = RadioSetState.frequency;
                                            RadioState.FlagDirty("frequency");
                                        }
                                        else if (theList[i] == "frequencyB")
                                        {
                                            SetFrequencyB(RadioSetState.frequencyB);
                                            RadioState.frequencyB = RadioSetState.frequencyB;
                                            RadioState.FlagDirty("frequencyB");
                                        }
                                        else if (theList[i] == "button")
                                        {
                                            // The main list holds category names such as "button".
                                            // Each category's own list is walked when its name
                                            // appears, so every dirty button is sent once per
                                            // pass.
                                            foreach (string theButtonName in theButtonList)
                                            {
                                                SetButton(theButtonName, RadioSetState.button[theButtonName]);

                                                // Don't flag stop actions as these aren't persistent buttons. Instead, the PollRadio function will stop and flag if needed.
                                                if (!theButtonName.StartsWith("Stop") && !theButtonName.StartsWith("PWR") && !theButtonName.StartsWith("A=B")) // also no PWR or A=B flags. If these toggle, the user must not intend to toggle back
                                                {
                                                    // Only buttons outside the Stop, PWR and A=B
                                                    // prefixes are mirrored into RadioState. For
                                                    // example, a "StopScan" request is sent to the radio
                                                    // but is not copied.
                                                    RadioState.button[theButtonName] = RadioSetState.button[theButtonName];
                                                    RadioState.FlagDirtyButton(theButtonName);
                                                }
                                            }
                                        }
                                        else if (theList[i] == "dropdown")
                                        {
                                            foreach (string theDropdownName in theDropdownList)
                                            {
                                                SetDropdown(theDropdownName, RadioSetState.dropdown[theDropdownName]);
                                                RadioState.dropdown[theDropdownName] = RadioSetState.dropdown[theDropdownName];
                                                RadioState.FlagDirtyDropdown(theDropdownName);
                                            }
                                        }
                                        else if (theList[i] == "slider")
                                        {
                                            foreach (string theSliderName in theSliderList)
                                            {
                                                SetSlider(theSliderName, RadioSetState.slider[theSliderName]);
                                                RadioState.slider[theSliderName] = RadioSetState.slider[theSliderName];
                                                RadioState.FlagDirtySlider(theSliderName);
                                            }
                                        }
                                        else if (theList[i] == "message")
                                        {
                                            foreach (string theMessageName in theMessageList)
                                            {
                                                // Messages are only sent to the radio. Unlike the
                                                // other categories, they are not copied into
                                                // RadioState.
                                                SetMessage(theMessageName, RadioSetState.message[theMessageName]);
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Idle wait used when there is nothing to do or the port is not
                                // open.
                                Thread.Sleep(10);
                            }
                        }
                        catch (Exception) { }

                        // Any exception in a pass is swallowed by the empty catch above, and the
                        // loop then carries on with this test.
                        endThread = (isRunning && RadioSetState != null);
                    } //Prevent thread from running on accidentally
                }
            });
            // As a background thread it does not keep the process alive on exit.
            radioThread.IsBackground = true;
            radioThread.Priority = ThreadPriority.Normal;
            radioThread.Start();
        }

        /// <summary>
        /// Adds each item of the named RadioState list to addto with the value "0", and keeps the
        /// values of keys already present. For example, list items A and B with addto already
        /// holding B=5 gives A=0 and B=5.
        /// </summary>
        private void AddItemsToList(string list, SortedList<string, string> addto)
        {
            for (int i = 0; i < RadioState.GetListCount(list); i++)
            {
                if (!addto.ContainsKey(RadioState.GetItemByKey(list, i)))
                {
                    addto.Add(RadioState.GetItemByKey(list, i), "0");
                }
            }
        }

        /// <summary>
        /// Open serial port and make sure connection is okay.
        /// </summary>
        private bool Connect()
        {
            // Refuses when there is no port or the port is already open. Both cases return false
            // without touching the port settings.
            if (com == null || com.IsOpen)
                return false;

            _handshakingRequired = false;

            // Configure serial port
            com.PortName = RadioConfig.SerialPort;
            com.BaudRate = RadioConfig.SerialBaudRate;
            // DTR and RTS are set from the configuration only when those pins are not used for CW
            // or PTT keying.
            if (!RadioConfig.IsDTRpinUsedForCWorPTTonRadioComPort)
                com.DtrEnable = RadioConfig.SerialDTR;
            if (!RadioConfig.IsRTSpinUsedForCWorPTTonRadioComPort)
                com.RtsEnable = RadioConfig.SerialRTS;
            com.Parity = Parity.None;
            com.DataBits = 8;
            // The stop bits depend on the baud rate: 9600 baud gets one stop bit, while 4800 and
            // below get two.
            if (com.BaudRate > 4800)
                com.StopBits = StopBits.One;
            else
                com.StopBits = StopBits.Two;
            // Buffers are 8192 bytes, and reads and writes time out after 1000 ms.
            com.ReadBufferSize = 8192;
            com.WriteBufferSize = 8192;
            com.ReadTimeout = 1000;
            com.WriteTimeout = 1000;
            com.Encoding = System.Text.Encoding.ASCII;
            com.DiscardNull = false;
            Thread.Sleep(50);

            try
            {
                if (!com.IsOpen)
                    com.Open();
            }
            catch (Exception ex)
            {
                // When Open throws, the error is reported and Connect returns false with the port
                // left closed.
                RadioState.FlagError("Serial Port Fatal Exception -> " + ex.Message);
                return false;
            }

            // The fallback ladder has three steps: 0 uses RTS/CTS handshaking, 1 uses no
            // handshaking, and 2 uses no handshaking with RTS forced high. Any step after 2 gives
            // up. A configured RTS, or RTS used for keying, starts the ladder at step 1 and skips
            // the RTS/CTS step.
            bool firstConnectAttemptFailed = true;
            int fallbackStep = 0;
            if (RadioConfig.SerialRTS || RadioConfig.IsRTSpinUsedForCWorPTTonRadioComPort)
                fallbackStep = 1;

            while (firstConnectAttemptFailed)
            {
                switch (fallbackStep)
                {
                    case 0:
                        com.Handshake = Handshake.RequestToSend;
                        Thread.Sleep(100);
                        if (!AttemptConnectionToRadio())
                        {
                            // Each step calls AttemptConnectionToRadio up to twice before moving
                            // to the next step.
                            if (!AttemptConnectionToRadio()) // do again again !!!
                            {
                                 fallbackStep++;
                            }
                            else
                            {
                                _handshakingRequired = true;
                                firstConnectAttemptFailed = false;
                            }
                        }
                        else
                        {
                            _handshakingRequired = true;
                            firstConnectAttemptFailed = false;
                        }
                        break;
                    case 1:
                        com.Handshake = Handshake.None;
                        Thread.Sleep(100);
                        if (!AttemptConnectionToRadio())
                        {
                            if (!AttemptConnectionToRadio()) // do again again !!!
                            {
                                fallbackStep++;
                            }
                            else
                            {
                                _handshakingRequired = false;
                                firstConnectAttemptFailed = false;
                            }
                        }
                        else
                        {
                            _handshakingRequired = false;
                            firstConnectAttemptFailed = false;
                        }
                        break;
                    case 2:
                        // This step drives RTS high regardless of the configured SerialRTS value,
                        // unless RTS keys CW/PTT.
                        if (!RadioConfig.IsRTSpinUsedForCWorPTTonRadioComPort) com.RtsEnable = true;
                        com.Handshake = Handshake.None;
                        Thread.Sleep(100);
                        if (!AttemptConnectionToRadio())
                        {
                            if (!AttemptConnectionToRadio()) // do again again !!!
                            {
                                fallbackStep++;
                            }
                            else
                            {
                                _handshakingRequired = false;
                                firstConnectAttemptFailed = false;
                            }
                        }
                        else
                        {
                            _handshakingRequired = false;
                            firstConnectAttemptFailed = false;
                        }
                        break;
                    // Reached after step 2 fails. The port is closed, false is returned, and
                    // isConnected is left as it was.
                    default:
                        try { if (com.IsOpen) com.Close(); }
                        catch (Exception) { }
                        return false;
                }
            }

            // The message is derived from the handshake setting that finally worked.
            RadioState.FlagInfo("Connected " + (com.Handshake == Handshake.RequestToSend ? "using handshaking" : "without handshaking") + ".");

            // Model detection runs before InitDriverFeatures, so the radio name, the meter limits
            // and the TS-480 or TS-590 variant flags are already set when it runs.
            DetectRadioModel();

            InitDriverFeatures();

            Thread.Sleep(100);

            // Marked connected before the receive handler is attached and before polling starts.
            RadioState.isConnected = true;

            // Attach the event handler AFTER radio model detection and before polling starts
            com.ReceivedBytesThreshold = 1;
            com.DataReceived += new SerialDataReceivedEventHandler(com_DataReceived);
            // Recorded so that Disconnect removes the handler only once and only if it was
            // attached.
            _comEventAttached = true;

            // Turns on the radio's auto-information reporting after the handler is in place.
            // AttemptConnectionToRadio and Disconnect turn it off with AI0.
            myComSend("AI2;", false);

            // start our polling thread
            iPoll = 0;
            _initialPoll = true;
            dataRecvd = true; // send an initial poll
            // A fresh polling thread is created on each connect. As a background thread it is
            // joined by Disconnect.
            pollRadio = new Thread(() => { PollingThread(); });
            pollRadio.Priority = ThreadPriority.Normal;
            pollRadio.IsBackground = true;
            pollRadio.Start();

            return true;
        }

        /// <summary>
        /// Returns true when an FA query is answered with text containing "FA", or when the radio
        /// reports "PS1" after the power-on sequence. If the first PS query already contains "PS1",
        /// the power-on block is skipped and false is returned, because b is still false from the
        /// failed FA queries.
        /// </summary>
        private bool AttemptConnectionToRadio()
        {
            // Auto-information is switched off and the input is drained, so the FA reply is not
            // mixed with unsolicited data.
            myComSend("AI0;", false); // ensure there is no junk in the serial buffer
            Thread.Sleep(100);
            myComReadAllBytes();
            bool b = myComSendAndRead("FA;", 3, 300).Contains("FA");
            if (!b)
                b = myComSendAndRead("FA;", 3, 300).Contains("FA"); // try again, sometimes the radio needs some time w/ no serial comms before it will initialize
            if (!b)
            {
                // try turning RIG on?
                if (!myComSendAndRead("PS;", 3, 300).Contains("PS1"))
                {
                    RadioState.FlagInfo("Turning radio on.");
                    // The power-on bytes are written with handshaking off, and RTS/CTS is restored
                    // afterwards only if it was on before.
                    bool handshakeWasOn = com.Handshake != Handshake.None;
                    if (handshakeWasOn)
                        com.Handshake = Handshake.None;
                    Thread.Sleep(100);
                    myComSend(";;;", false);
                    Thread.Sleep(100);
                    myComSend("PS1;", false);
                    // Waits two seconds after PS1 before checking the power state again.
                    Thread.Sleep(2000);
                    if (handshakeWasOn)
                        com.Handshake = Handshake.RequestToSend;
                    Thread.Sleep(100);
                    b = myComSendAndRead("PS;", 3, 300).Contains("PS1");
                    if (!b)
                        b = myComSendAndRead("PS;", 3, 300).Contains("PS1");
                }
            }
            return b;
        }

        /// <summary>
        /// Drains the input twice, 100 ms apart, then sends an ID query and strips every leading
        /// 'I', 'D' and '0'. For example, "ID019" becomes "D019", then "019", then "19", which maps
        /// to TS-2000.
        /// </summary>
        private void DetectRadioModel()
        {
            myComReadAllBytes(); // First clear any junk in the buffer so we can get a fresh ID.
            Thread.Sleep(100);
            myComReadAllBytes();
            string junk = myComSendAndReadTo("ID;", ";", 300,false);
            string tsType = junk.TrimStart('I').TrimStart('D').TrimStart('0');
            // An empty reply leaves the radio name as "Generic" and the meter defaults unchanged.
            if (tsType.Length > 0)
            {
                switch (tsType)
                {
                    case "8":             
                        RadioState.radio = "TS-950";
                        smeterMax = "30";
                        txmeterMax = 30;
                        RadioState.FlagInfo("Detected TS-950");
                        break;
                    case "9":
                        RadioState.radio = "TS-850";
                        smeterMax = "30";
                        txmeterMax = 30;
                        RadioState.FlagInfo("Detected TS-850");
                        break;
                    case "10":
                    case "11":
                        RadioState.radio = "TS-450";
                        smeterMax = "30";
                        txmeterMax = 30;
                        RadioState.FlagInfo("Detected TS-450/690");
                        break;
                    case "15":
                        RadioState.radio = "TS-870";
                        smeterMax = "30";
                        txmeterMax = 30;
                        RadioState.FlagInfo("Detected TS-870");
                        break;
                    case "17":
                    case "18":
                    case "22":
                        RadioState.radio = "TS-570";
                        smeterMax = "15";
                        txmeterMax = 8;
                        RadioState.FlagInfo("Detected TS-570");
                        break;
                    case "19":
                        RadioState.radio = "TS-2000";
                        smeterMax = "30";
                        txmeterMax = 30;
                        RadioState.FlagInfo("Detected TS-2000");
                        break;
                    case "20":
                        RadioState.radio = "TS-480";
                        smeterMax = "20";
                        txmeterMax = 10;
                        // The TS-480 variant probes run in order and the first match wins. When
                        // none match, all three power flags are cleared.
                        if(Is480HTX_Model())
                        {
                            highPowerHTX = true;
                            RadioState.FlagInfo("Detected TS-480HTX");
                        }
                        else if (Is480JAP50W_Model())
                        {
                            highPowerJAP = true;
                            RadioState.FlagInfo("Detected TS-480 Japan (50w)");
                        }
                        else if (Is480JAP20W_Model())
                        {
                            lowPowerJAP = true;
                            RadioState.FlagInfo("Detected TS-480 Japan (20w)");
                        }
                        else
                        {
                            highPowerHTX = false;
                            highPowerJAP = false;
                            lowPowerJAP = false;
                            RadioState.FlagInfo("Detected TS-480SAT");
                        }
                        break;
                    case "21":
                        RadioState.radio = "TS-590";
                        smeterMax = "30";
                        txmeterMax = 30;
                        RadioState.FlagInfo("Detected TS-590");
                        // The two TS-590 IDs share one model name and differ only in this flag.
                        is590SG = false;
                        break;
                    case "23":
                        RadioState.radio = "TS-590";
                        smeterMax = "30";
                        txmeterMax = 30;
                        RadioState.FlagInfo("Detected TS-590SG");
                        is590SG = true;
                        break;
                    default:
                        // An unknown ID is kept as "ID" followed by the number. The meter limits
                        // keep their earlier values.
                        RadioState.radio = "ID" + tsType;
                        RadioState.FlagInfo("Unknown Radio ID " + tsType + ", running in generic mode.");
                        break;
                }
            }
        }

        /// <summary>
        /// Acts only while isRunning is true and clears it first. A second call does nothing, and
        /// the set-request loop also ends.
        /// </summary>
        private void Disconnect()
        {
            if (isRunning)
            {
                isRunning = false;
                // Detach the event handler FIRST to prevent new events from being processed
                if (com != null)
                {
                    if (_comEventAttached)
                    {
                        _comEventAttached = false;
                        // Removing a new delegate works because delegate equality compares the
                        // target and the method.
                        com.DataReceived -= new SerialDataReceivedEventHandler(com_DataReceived);
                    }
                }

                myComSend("AI0;", false); // ensure there is no junk in the serial buffer

                // Waits 200 ms before joining the poll thread. If the thread does not end within
                // 5000 ms it is aborted, and any exception from Join or Abort is swallowed with
                // the reference dropped.
                Thread.Sleep(200);
                try
                {
                    if (pollRadio != null && pollRadio.IsAlive)
                    {
                        if (!pollRadio.Join(5000))
                        {
                            if (pollRadio != null) pollRadio.Abort();
                        }
                    }
                }
                catch (Exception) { pollRadio = null; }

                // The null check is repeated inside the try, and any failure still leaves the
                // field null.
                if (ErrDisplayTimer != null)
                {
                    try
                    {
                        if (ErrDisplayTimer != null)
                        {
                            ErrDisplayTimer.Change(-1, -1);
                            ErrDisplayTimer.Dispose();
                            ErrDisplayTimer = null;
                        }
                    }
                    catch (Exception) { ErrDisplayTimer = null; }
                }

                // The TXt timer is stopped only when the radio state has a "TXt" button.
                if (RadioState.button.ContainsKey("TXt"))
                {
                    if (TimerTXtButn != null)
                    {
                        try
                        {
                            if (TimerTXtButn != null)
                            {
                                TimerTXtButn.Change(-1, -1);
                                TimerTXtButn.Dispose();
                                TimerTXtButn = null;
                            }
                        }
                        catch (Exception) { TimerTXtButn = null; }
                    }
                }

                if (com != null)
                {
                    // The field becomes null even when Close throws, so a later Connect on this
                    // instance returns false.
                    try { if (com != null && com.IsOpen) com.Close(); com = null; }
                    catch (Exception) { com = null; }
                }

                // Marked disconnected last, after the polling thread has stopped and the port has
                // closed.
                if (RadioState != null) RadioState.isConnected = false;
            }
        }
        #endregion

        
    }

    #endregion
}
