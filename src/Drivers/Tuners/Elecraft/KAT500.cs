/*
 * Drives an Elecraft KAT500 antenna tuner over a serial port by keeping two TunerState objects in
 * step with the device. A background loop watches the write state for dirty keys, turns each
 * change into a short serial command through SetButton or SetDropdown, and copies accepted values
 * into the read state. After Connect identifies the tuner, a polling thread sends queries one at a
 * time. The port's DataReceived handler splits replies at ';' and routes them by prefix to Parse
 * methods, which update the read state and flag the items that changed. Poll sends and set
 * commands share one lock, and set requests pause polling first so their commands are not mixed
 * with poll traffic.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Threading;

namespace IXVALIN.Drivers.Tuners.Elecraft
{
    /// <summary>
    /// Owns the serial port settings, the write-request loop and the polling loop. The constructor
    /// writes into the read state at once and starts a thread that reads the write state, so both
    /// TunerState arguments are needed up front.
    /// </summary>
    public class KAT500
    {
        #region Declarations


        /// <summary>
        /// Used by the write-request thread, the polling thread and the DataReceived handler;
        /// Connect checks it for null, but the send methods call it directly.
        /// </summary>
        private ComPort _com = null;
        /// <summary>
        /// Updated by the Parse methods and the write loop; consumers read it through the
        /// TunerState property and learn of changes through flags such as FlagDirty and
        /// FlagDirtyButton.
        /// </summary>
        private TunerState readState = null;
        /// <summary>
        /// Filled by outside code; the write loop reads its dirty keys and values, acts on them,
        /// then clears all of them.
        /// </summary>
        private TunerState writeState = null;

        /// <summary>
        /// Created by StartPolling on each successful Connect; Disconnect waits up to 500 ms for it
        /// and then aborts it.
        /// </summary>
        private Thread _pollingThread = null;
        private Thread _monitorWriteRequestsThread = null;

        /// <summary>
        /// Exposes only the read state; write requests go through the writeState object passed to
        /// the constructor.
        /// </summary>
        public TunerState TunerState
        {
            get
            {
                return readState;
            }
        }

        /// <summary>
        /// Shared stop flag for both loops. Disconnect and the finalizer clear it, which ends the
        /// polling loop and the write-request loop alike, and Connect returns its value.
        /// </summary>
        bool isRunning = false;
        /// <summary>
        /// Written by the polling thread (true while active, false while paused) and read by
        /// TogglePolling to learn when a pause has taken hold.
        /// </summary>
        bool isPolling = false;
        /// <summary>
        /// Set through TogglePolling; while it is true the polling thread sends nothing and loops
        /// without sleeping.
        /// </summary>
        bool pausePolling = false;
        /// <summary>
        /// Position in the query cycle run by Poll; only Poll changes it, so it keeps its value
        /// across a disconnect and reconnect.
        /// </summary>
        int iPoll = 0;
        /// <summary>
        /// Held for every command sent by Poll and by the Set methods, so a poll query and a set
        /// command never go out interleaved.
        /// </summary>
        object _sendPollLock = new Object();
        /// <summary>
        /// Byte count of the last ReadTo into _readBuffer; touched only inside the DataReceived
        /// handler while the read-state lock is held.
        /// </summary>
        int _bytesRead = 0;

        /// <summary>
        /// The constructor overwrites this with its responseTimeout argument, which is 500 ms
        /// unless the caller passes another value.
        /// </summary>
        int responseWaitTimeout = 100;                  // in ms, we can wait this long for a response from the tuner after sending a command

        /// <summary>
        /// Prevents subscribing the DataReceived handler twice across repeated Connect calls;
        /// Disconnect clears it when it unsubscribes.
        /// </summary>
        private bool comDataEventAttached = false;
        /// <summary>
        /// Handshake between reader and poller: the DataReceived handler sets it after each batch
        /// of replies, and the polling thread clears it just before sending the next query, so
        /// normally only one query is in flight at a time.
        /// </summary>
        private bool dataRecvd = false;

        // This is the buffer used to read data from the COM port
		byte[] _readBuffer = new byte[256];

        #endregion

        #region Constructor

        /// <summary>
        /// Applies fixed framing (8 data bits, no parity, one stop bit, no handshake, ASCII text)
        /// but does not set the baud rate or open the port. It fills the read state with the
        /// driver's controls and starts the write-request thread, which later acts on a "connect"
        /// request.
        /// </summary>
        public KAT500(ComPort port, TunerState read, TunerState write, int responseTimeout = 500)
        {
            _com = port;
            responseWaitTimeout = responseTimeout;
            Console.WriteLine("Timeout: " + responseWaitTimeout.ToString());

            readState = read;                   // This is a non-synchronized tuner state representation
            writeState = write;                 // This is a synchronized tuner state representation we send to for getting data written to the tuner

            _com.RtsEnable = false;
            _com.DtrEnable = false;
            _com.Handshake = Handshake.None;
            _com.Parity = Parity.None;
            _com.DataBits = 8;
            _com.StopBits = StopBits.One;
            _com.Encoding = Encoding.ASCII;
            _com.DiscardNull = true;
            _com.ReadBufferSize = 4096;
            _com.WriteBufferSize = 4096;
            // These 10 s limits are separate from responseWaitTimeout, which is passed explicitly
            // to the send-and-read calls in CheckCommunication and Connect.
            _com.ReadTimeout = 10000;
            _com.WriteTimeout = 10000;

            isRunning = true;                                           // This helps kill all running threads on a controlled exit


            // Runs before the write thread starts, so the read state already holds every control
            // and its default before any request is copied into it.
            InitDriverTunerState();

            // The thread processes the connect, disconnect, button and dropdown requests flagged
            // in writeState until isRunning is cleared.
            StartMonitoringForWriteRequests();
        }

        /// <summary>
        /// Clearing the flag lets both loops exit at their next check if the object is ever
        /// finalized; the port is not closed here.
        /// </summary>
        ~KAT500()
        {
            isRunning = false;
        }

        #endregion

        #region State and Monitoring / Producing Methods

        /// <summary>
        /// The names set here must match the strings the rest of the class compares against: the
        /// button and meter keys used by the parsers, the Antenna and Mode values produced by
        /// ParseAntenna and ParseMode and matched by SetDropdown, and the Band list in the same
        /// order as the BN codes handled by ParseBN.
        /// </summary>
        private void InitDriverTunerState()
        {
            // Init State

            readState.id = "Elecraft";
            readState.model = "KAT500";
            readState.version = "0.9";

            // Buttons
            readState.buttons = "Power,Tune,AMPI,ATTN,BYP,Clear";

            // Dropdowns
            readState.dropdowns = "Antenna,Mode,Band";

            // Meters
            readState.meters = "VSWR,VSWRB,VFWD,VRFL,Frequency";

            // Translate the CSV lists into the associated state lists [] and init them
            readState.AddItemsToList(readState.buttons, readState.button);             // Pass the internal list[] as the readState.button[]
            readState.AddItemsToList(readState.dropdowns, readState.dropdown);
            readState.AddItemsToList(readState.dropdowns, readState.list);             // a dropdown needs a button[] and a list[] as well, this passes the internal list[] as the readState.list[]
            // messages and sliders are not assigned in this method, so these calls use whatever
            // CSV strings the TunerState already holds.
            readState.AddItemsToList(readState.messages, readState.message);
            readState.AddItemsToList(readState.meters, readState.meter);
            readState.AddItemsToList(readState.sliders, readState.slider);
            readState.AddItemsToList(readState.sliders, readState.range);             // A slider needs a slider[] and a range[] as well, this passes the internal range[] as the readState.range[]

            // Button values are strings, with "0" for off and "1" as the value SetButton tests for
            // to switch a function on.
            readState.button["Power"] = "0";
            readState.button["Tune"] = "0";
            readState.button["AMPI"] = "0";
            readState.button["ATTN"] = "0";
            readState.button["BYP"] = "0";
            readState.button["Clear"] = "0";

            readState.dropdown["Antenna"] = "One";
            readState.list["Antenna"] = "One,Two,Three";
            readState.dropdown["Mode"] = "Auto";
            readState.list["Mode"] = "Bypass,Manual,Auto";
            readState.dropdown["Band"] = "160m";
            // Order matters: ParseBN maps code "00" to 160m through code "10" to 6m, the same
            // order as this list.
            readState.list["Band"] = "160m,80m,60m,40m,30m,20m,17m,15m,12m,10m,6m";

            // Meters hold the reply text exactly as the tuner sends it, not parsed numbers; these
            // are only initial values until the first poll replies arrive.
            readState.meter["VSWR"] = "1.0";
            readState.meter["VSWRB"] = "1.0";
            readState.meter["VFWD"] = "0";
            readState.meter["VRFL"] = "0";
            readState.meter["Frequency"] = "0.00";
        }

        //
        // This is the write request monitoring thread method
        // 
        // It will just watch for if the any one state has been "flagged dirty" for updating the COM connected tuner's internal state.
        // The write-requests will only be sent for those state items which are flagged as dirty.  This cuts down on serial bandwidth
        // used to maintain state - we will only update what we need, and only when we need to if we are using it.
        //
        private void StartMonitoringForWriteRequests()
        {
            // BelowNormal priority, and as a background thread it does not keep the process alive
            // on exit.
            _monitorWriteRequestsThread = new Thread(new ThreadStart(MonitorForWriteRequestsThread));
            _monitorWriteRequestsThread.Priority = ThreadPriority.BelowNormal;
            _monitorWriteRequestsThread.IsBackground = true;
            _monitorWriteRequestsThread.Start();
        }

        /// <summary>
        /// Checks writeState every 10 ms until isRunning is cleared. A pass that finds it dirty
        /// holds writeState.multiThreadLock for the whole batch, so other writers wait while
        /// commands go out, each taking a 200 ms sleep plus any polling pause. Keys are handled in
        /// the order writeState.Dirty lists them, then all flags are cleared at once, so a button
        /// whose SetButton call returned false is not retried.
        /// </summary>
        private void MonitorForWriteRequestsThread()
        {
            // Copy of isRunning checked at the end of each pass, so a pass in progress always
            // finishes its batch and clears the flags before the loop exits.
            bool localIsRunning = true;
            int i = 0;
            List<string> dirtyKeys;
            List<string> dirtyButtons;
            List<string> dirtyDropdowns;

            while (localIsRunning)
            {
                if (writeState.IsDirty)                                         // Write State is Synchronized for Multi-Thread Writing
                {
                    lock (writeState.multiThreadLock)
                    {
                        // First Connect and Disconnect
                        dirtyKeys = writeState.Dirty;
                        for (i = 0; i < dirtyKeys.Count; ++i)
                        {
                            switch (dirtyKeys[i])
                            {
                                case "connect":
                                    // A successful connect is announced through the read state's
                                    // "connected" flag; a failed one is not retried because the
                                    // request is cleared with the rest.
                                    if (this.Connect())
                                        readState.FlagDirty("connected");
                                    break;
                                case "disconnect":
                                    // Disconnect also clears isRunning, so this loop ends after
                                    // the current pass.
                                    this.Disconnect();
                                    break;
                                case "button":
                                    // Buttons Now
                                    dirtyButtons = writeState.DirtyButtons;
                                    for (int b = 0; b < dirtyButtons.Count; ++b)
                                    {
                                        // The read state changes only when SetButton recognised
                                        // the name; the tuner's reply is not checked here.
                                        if (SetButton(dirtyButtons[b], writeState.button[dirtyButtons[b]]))
                                        {
                                            // Clear and Tune are momentary: once the command is
                                            // sent the read state shows them as "0" again, and
                                            // ParseTP and ParseFT then set Tune from later
                                            // replies.
                                            if (dirtyButtons[b] != "Clear" && dirtyButtons[b] != "Tune")
                                                readState.button[dirtyButtons[b]] = writeState.button[dirtyButtons[b]];
                                            else
                                                readState.button[dirtyButtons[b]] = "0";
                                            readState.FlagDirtyButton(dirtyButtons[b]);
                                        }
                                    }
                                    break;
                                case "dropdown":
                                    dirtyDropdowns = writeState.DirtyDropdowns;
                                    for (int b = 0; b < dirtyDropdowns.Count; ++b)
                                    {
                                        // SetDropdown handles only Antenna and Mode, so a Band
                                        // request returns false and the read state keeps the band
                                        // reported by the tuner.
                                        if (SetDropdown(dirtyDropdowns[b], writeState.dropdown[dirtyDropdowns[b]]))
                                        {
                                            readState.dropdown[dirtyDropdowns[b]] = writeState.dropdown[dirtyDropdowns[b]];
                                            readState.FlagDirtyDropdown(dirtyDropdowns[b]);
                                        }
                                    }
                                    break;
                            }
                        }
                        // Clears every dirty key, including any key this switch has no case for.
                        writeState.ClearDirty();
                    }
                }

                Thread.Sleep(10);		// just do a dumb 10ms sleep or so each loop
                if (!isRunning) localIsRunning = false;
            }
        }

        /// <summary>
        /// Called from the write loop on a "connect" request, or directly. The connecting flag
        /// stays set while it runs and is cleared on every exit. The port is opened only if it is
        /// closed, the device must pass CheckCommunication, and then firmware and serial number are
        /// read with blocking request/reply calls before the DataReceived handler is attached, when
        /// it is not already.
        /// </summary>
        public bool Connect()
        {
            readState.connecting = true;
            if (_com == null)
            {
                readState.connecting = false;
                return false;
            }

            try
            {
                // Any exception from Open becomes a false result instead of reaching the caller.
                if (!_com.IsOpen)
                    _com.Open();
            }
            catch (Exception)
            {
                readState.connecting = false;
                return false;
            }

            // The port is closed again when the tuner does not identify itself.
            if (CheckCommunication())
            {
                // Both replies are read up to the ';' terminator within responseWaitTimeout, with
                // a 100 ms pause between the two requests.
                ParseFirmwareVer(_com.SendAndReadTo("RV;", ";", responseWaitTimeout));
                Thread.Sleep(100);
                ParseSerialNumber(_com.SendAndReadTo("SN;", ";", responseWaitTimeout));

                // Attach the event handler so we can receive unsolicited messages, no point in doing this until the port is open
                if (!comDataEventAttached)
                {
                    _com.ReceivedBytesThreshold = 1;                                                    // we want to read as soon as there is anything in the buffer
                    _com.DataReceived += new SerialDataReceivedEventHandler(_com_DataReceived);
                    comDataEventAttached = true;
                }

                // Marks a reply as received so the polling thread sends its first query at once
                // instead of waiting out its miss counter.
                dataRecvd = true;
                // This goes last because the state polling thread will start getting data and flagging itself dirty
                // We want to read the tuner's programmed state before we start monitoring it for dirty settings to send back to it!
                StartPolling();

                readState.isConnected = true;
                readState.connecting = false;
                // Returns isRunning rather than true, so after a Disconnect has cleared that flag
                // a later successful Connect reports false, and the new polling thread exits at
                // its first check.
                return isRunning;
            }
            else
            {
                readState.connecting = false;
                // The port is closed here only when it opened but the device did not identify
                // itself as a KAT500.
                _com.Close();
            }

            return false;
        }

        /// <summary>
        /// Empties the input buffer first so stale bytes are not taken as a reply. Five bare ";"
        /// requests are sent and only the last reply is kept; if it contains ';' the device is
        /// asked for its identity with "I;", and the check passes when that reply contains "KAT500"
        /// in any letter case. A closed port gives false without sending anything.
        /// </summary>
        public bool CheckCommunication()
        {
            string tryPing = String.Empty;

            if (_com.IsOpen)
            {
                _com.ReadAllBytes();
                tryPing = _com.SendAndRead(";", responseWaitTimeout);
                tryPing = _com.SendAndRead(";", responseWaitTimeout);
                tryPing = _com.SendAndRead(";", responseWaitTimeout);
                tryPing = _com.SendAndRead(";", responseWaitTimeout);
                tryPing = _com.SendAndRead(";", responseWaitTimeout);

                if (tryPing.Contains(";"))
                {
                    tryPing = _com.SendAndRead("I;", responseWaitTimeout);
                    return (tryPing.ToUpper().Contains("KAT500"));
                }
            }

            return false;
        }

        /// <summary>
        /// Clears isRunning to stop both loops, gives the polling thread 500 ms to finish before
        /// aborting it, detaches the reader, closes the port and marks the read state disconnected.
        /// Errors from Close are ignored so the state flags are still reset.
        /// </summary>
        public void Disconnect()
        {
            // Disable device polling
            isRunning = false;

            // make sure the polling thread is ended
            if (_pollingThread != null)
                if (_pollingThread.IsAlive)
                    if (!_pollingThread.Join(500))
                        _pollingThread.Abort();

            // Close the COM port
            if (comDataEventAttached)
            {
                comDataEventAttached = false;
                // A new delegate for the same instance method compares equal to the one added in
                // Connect, so this removes the subscription.
                _com.DataReceived -= new SerialDataReceivedEventHandler(_com_DataReceived);
            }

            try
            {
                if (_com != null && _com.IsOpen)
                    _com.Close();
            }
            catch (Exception)
            {
            }

            if (this.TunerState != null)
            {
                this.TunerState.connecting = false;
                this.TunerState.isConnected = false;
            }
        }

        /// <summary>
        /// Runs on the serial port's event thread whenever bytes arrive, since the threshold is 1.
        /// It holds the read state's lock while draining, reads one ';'-terminated reply at a time
        /// into the shared 256-byte buffer and passes it to ParseCommand; a zero count or a read
        /// exception ends the drain. Each call that gets past the null check sets dataRecvd at the
        /// end, even after a swallowed port-closing exception, which lets the polling thread send
        /// its next query.
        /// </summary>
        void _com_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (_com == null) return;

            try
            {
                lock (readState.multiThreadLock)
                {
                    while (_com != null && _com.IsOpen && _com.BytesToRead > 0)
                    {
                        try
                        {
                            // At most 256 bytes per reply, the size of the buffer.
                            _bytesRead = _com.ReadTo(_readBuffer, ';', 256);
                        }
                        catch (Exception)
                        {
                            _bytesRead = 0;
                        }

                        if (_bytesRead > 0)		// Filter out buffer reads of 0 length
                        {
                            ParseCommand(_readBuffer, _bytesRead);
                        }
                        else
                        {
                            break;
                        }
                    }
                }
            }
            catch (System.IO.IOException)
            {
                // Early close-down of the device / application
            }
            catch (InvalidOperationException)
            {
            }
            dataRecvd = true;
        }

        /// <summary>
        /// Dispatches on the first two characters of a reply. Prefixes that share letters are kept
        /// apart by the cases: "F " with a space goes to ParseFrequency, while "FL" and "FT" go to
        /// ParseFault and ParseFT. Replies shorter than two characters are dropped, and unknown
        /// prefixes are only written to the console.
        /// </summary>
        private void ParseCommand(byte[] data, int length)
        {
            string strData = Encoding.ASCII.GetString(data, 0, length);

            if (strData.Length < 2) return;
            switch(strData.Substring(0, 2))
            {
                case "AN":
                    ParseAntenna(strData);
                    break;
                case "AM":
                    ParseAMPI(strData);
                    break;
                case "AT":
                    ParseATTN(strData);
                    break;
                case "BN":
                    ParseBN(strData);
                    break;
                case "BY":
                    ParseBYP(strData);
                    break;
                case "F ":
                    ParseFrequency(strData);
                    break;
                case "FL":
                    ParseFault(strData);
                    break;
                case "FT":
                    ParseFT(strData);
                    break;
                case "MD":
                    ParseMode(strData);
                    break;
                case "PS":
                    ParsePower(strData);
                    break;
                case "TP":
                    ParseTP(strData);
                    break;
                case "VF":
                    ParseVFWD(strData);
                    break;
                case "VR":
                    ParseVRFL(strData);
                    break;
                case "VS":
                    // VSWRB is tested first because every VSWRB reply also starts with VSWR.
                    if(strData.StartsWith("VSWRB"))
                        ParseVSWRB(strData);
                    else if(strData.StartsWith("VSWR"))
                        ParseVSWR(strData);
                    break;
                default:
                    Console.WriteLine("Unknown Command Response: " + strData);
                    break;

            }
        }

        #endregion

        #region Device Polling Control

        /// <summary>
        /// dataRecvd is set before Start so the first pass polls immediately. Each Connect creates
        /// a new thread, and the field keeps only the latest one for Disconnect to stop.
        /// </summary>
        private void StartPolling()
        {
            isPolling = true;
            _pollingThread = new Thread(new ThreadStart(PollingThread));
            _pollingThread.Priority = ThreadPriority.Normal;
            _pollingThread.IsBackground = true;
            dataRecvd = true;
            _pollingThread.Start();
        }

        // Used to stop polling when set buttons therefore ensures a solid response to a set-command / request
        private void TogglePolling(bool pollingState)
        {
            // Pausing (false) sets pausePolling, then waits in 25 ms steps for the polling thread
            // to report isPolling false, giving up once the step counter passes 10. Resuming
            // (true) only clears the flag and returns at once. If polling has never started, the
            // field is still false and the wait ends immediately.
            int wTime = 0;
            pausePolling = !pollingState;
            if (pausePolling)
            {
                while (isPolling)                                   // Wait until the polling is actually done
                {
                    if (wTime > 10)     // No more than 250ms waiting
                    {
                        break;
                    }
                    Thread.Sleep(25);
                    ++wTime;
                }
            }
        }

        /// <summary>
        /// The local isPolling shadows the field of the same name: the local controls this loop,
        /// while this.isPolling reports activity to TogglePolling. A query goes out only after a
        /// reply batch has set dataRecvd. Without one, each pass sleeps 10 ms, and after about 100
        /// passes (roughly one second) dataRecvd is forced true so polling continues after a lost
        /// query or reply.
        /// </summary>
        private void PollingThread()
        {
            int missCount = 0;

            bool isPolling = true;
            while (isPolling)
            {
                if (!pausePolling)
                {
                    this.isPolling = true;              // We can only actually set this for short periods if the workstation is ultra fast

                    if (dataRecvd)
                    {
                        missCount = 0;
                        dataRecvd = false;
                        if (_com != null && _com.IsOpen)
                            Poll();
                    }
                    else
                    {
                        if (missCount > 100)
                        {
                            missCount = 0;
                            // we blew thru a poll command or response, continuel
                            dataRecvd = true;
                        }
                        else
                        {
                            ++missCount;
                            Thread.Sleep(10);
                        }
                    }
                }
                else
                {
                    this.isPolling = false;
                }
                if (!isRunning) isPolling = false;
            }
        }

        /// <summary>
        /// Sends one query per call and advances iPoll; the lock covers only the send, and replies
        /// arrive in the DataReceived handler. The default case sends the fault query and resets
        /// iPoll to 0, and the increment below then makes it 1, so case 0 (which also flags the
        /// whole read state dirty) runs only while iPoll starts at zero. Each later round is 15
        /// queries, with VFWD and VRFL each asked twice.
        /// </summary>
        private void Poll()
        {
            lock (_sendPollLock)
            {
                switch (iPoll)
                {
                    case 0:
                        _com.Send("PS;");
                        readState.FlagAllDirty(true);               // After Powering on we want to grab the complete state, this may or may not matter to have done by now
                        break;
                    case 1:
                        _com.Send("VFWD;");
                        break;
                    case 2:
                        _com.Send("BYP;");
                        break;
                    case 3:
                        _com.Send("AMPI;");
                        break;
                    case 4:
                        _com.Send("VRFL;");
                        break;
                    case 5:
                        _com.Send("ATTN;");
                        break;
                    case 6:
                        _com.Send("VSWR;");
                        break;
                    case 7:
                        _com.Send("AN;");
                        break;
                    case 8:
                        _com.Send("VSWRB;");
                        break;
                    case 9:
                        _com.Send("MD;");
                        break;
                    case 10:
                        _com.Send("VFWD;");
                        break;
                    case 11:
                        _com.Send("F;");
                        break;
                    case 12:
                        _com.Send("VRFL;");
                        break;
                    case 13:
                        _com.Send("TP;");
                        break;
                    case 14:
                        _com.Send("BN;");
                        break;
                    default:
                        _com.Send("FLT;");              // Default to a show faults query
                        iPoll = 0;
                        break;
                }
            }

            // Poll is called only from PollingThread, so this increment happens on that thread.
            ++iPoll;
        }

        #endregion

        #region Serial Communication Data Parsing Methods

        /// <summary>
        /// TrimStart removes every leading 'A' and then every leading 'N', so "AN2" becomes "2" and
        /// maps to "Two". A value outside 1 to 3 is stored as it arrived. The dropdown is flagged
        /// only when the value changes, so repeated poll replies raise no updates.
        /// </summary>
        private void ParseAntenna(String data)
        {
            lock(readState.multiThreadLock)
            {
                if (data.StartsWith("AN"))
                {
                    data = data.TrimStart('A').TrimStart('N');
                    if (data.Length > 0)
                    {
                        switch (data)
                        {
                            case "1":
                                data = "One";
                                break;
                            case "2":
                                data = "Two";
                                break;
                            case "3":
                                data = "Three";
                                break;
                        }
                        if (data != readState.dropdown["Antenna"])
                        {
                            readState.dropdown["Antenna"] = data;
                            readState.FlagDirtyDropdown("Antenna");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A reply such as "FLT3" leaves "3", which is flagged only when the faults collection does
        /// not already contain it; an empty remainder flags nothing.
        /// </summary>
        private void ParseFault(String data)
        {
            lock(readState.multiThreadLock)
            {
                if (data.StartsWith("FLT"))
                {
                    data = data.TrimStart('F').TrimStart('L').TrimStart('T');
                    if (data.Length > 0 && !readState.faults.Contains(data))
                    {
                        readState.FlagDirtyFault(data);
                    }
                }
            }
        }

        /// <summary>
        /// Any reply with the FT prefix resets the Tune button to "0"; the rest of the reply is not
        /// read.
        /// </summary>
        private void ParseFT(String data)
        {
            lock(readState.multiThreadLock)
            {
                if (data.StartsWith("FT"))
                {
                    if (readState.button["Tune"] != "0")
                    {
                        readState.button["Tune"] = "0";
                        readState.FlagDirtyButton("Tune");
                    }
                }
            }
        }

        /// <summary>
        /// Leading B, N and spaces are trimmed to leave a two-digit code, so "BN03" gives "03" and
        /// then "40m". Codes outside 00 to 10 become empty and are ignored, which leaves the band
        /// unchanged.
        /// </summary>
        private void ParseBN(String data)
        {
            data = data.TrimStart('B').TrimStart('N').TrimStart(' ');
            switch (data)
            {
                case "00":
                    data = "160m";
                    break;
                case "01":
                    data = "80m";
                    break;
                case "02":
                    data = "60m";
                    break;
                case "03":
                    data = "40m";
                    break;
                case "04":
                    data = "30m";
                    break;
                case "05":
                    data = "20m";
                    break;
                case "06":
                    data = "17m";
                    break;
                case "07":
                    data = "15m";
                    break;
                case "08":
                    data = "12m";
                    break;
                case "09":
                    data = "10m";
                    break;
                case "10":
                    data = "6m";
                    break;
                default:
                    data = "";
                    break;
            }
            
            if(data.Length > 0 && readState.dropdown["Band"] != data)
            {
                readState.dropdown["Band"] = data;
                readState.FlagDirtyDropdown("Band");
            }
            
        }

        /// <summary>
        /// Contains is used, so "BYPB" anywhere in the reply sets BYP to "1" and "BYPN" sets it to
        /// "0"; a reply with neither leaves it alone.
        /// </summary>
        private void ParseBYP(String data)
        {
            if (data.Contains("BYPB"))
            {
                if (readState.button["BYP"] != "1")
                {
                    readState.button["BYP"] = "1";
                    readState.FlagDirtyButton("BYP");
                }
            }
            else if (data.Contains("BYPN"))
            {
                if (readState.button["BYP"] != "0")
                {
                    readState.button["BYP"] = "0";
                    readState.FlagDirtyButton("BYP");
                }
            }
                
        }

        /// <summary>
        /// Removes "ATTN" and stores the rest only when Numeric.IsNumeric accepts it, so "ATTN1"
        /// stores "1" and a non-numeric remainder is ignored.
        /// </summary>
        private void ParseATTN(String data)
        {
            lock(readState.multiThreadLock)
            {
                data = data.Replace("ATTN", "");
                if (Numeric.IsNumeric(data))
                {
                    if (readState.button["ATTN"] != data)
                    {
                        readState.button["ATTN"] = data;
                        readState.FlagDirtyButton("ATTN");
                    }
                }
            }
        }

        /// <summary>
        /// Same pattern as ATTN: "AMPI0" stores "0" in the AMPI button.
        /// </summary>
        private void ParseAMPI(String data)
        {
            lock(readState.multiThreadLock)
            {
                data = data.Replace("AMPI", "");
                if (Numeric.IsNumeric(data))
                {
                    if (readState.button["AMPI"] != data)
                    {
                        readState.button["AMPI"] = data;
                        readState.FlagDirtyButton("AMPI");
                    }
                }
            }
        }

        /// <summary>
        /// Called once per Connect with the reply to "RV;"; a reply that is empty after trimming
        /// leaves the stored firmware text unchanged.
        /// </summary>
        private void ParseFirmwareVer(String data)
        {
            lock (readState.multiThreadLock)
            {
                data = data.TrimStart('R').TrimStart('V');
                if (data.Length > 0)
                {
                    if (readState.firmware != data)
                    {
                        readState.firmware = data;
                        readState.FlagDirty("firmware");
                    }
                }
            }
        }

        /// <summary>
        /// Handles the "SN;" reply the same way: leading S and N are removed, and the value is
        /// flagged only when it changes.
        /// </summary>
        private void ParseSerialNumber(String data)
        {
            lock(readState.multiThreadLock)
            {
                data = data.TrimStart('S').TrimStart('N');
                if (data.Length > 0)
                {
                    if (readState.serial != data)
                    {
                        readState.serial = data;
                        readState.FlagDirty("serial");
                    }
                }
            }
        }

        /// <summary>
        /// ParseCommand routes only replies starting with "F " here, so trimming F, C and spaces
        /// turns "F 14050" into "14050", which is stored as text in the Frequency meter.
        /// </summary>
        private void ParseFrequency(String data)
        {
            lock(readState.multiThreadLock)
            {
                if (data.StartsWith("F"))
                {
                    data = data.TrimStart('F').TrimStart('C').TrimStart(' ');
                    if (data.Length > 0)
                    {
                        if (readState.meter["Frequency"] != data)
                        {
                            readState.meter["Frequency"] = data;
                            readState.FlagDirtyMeter("Frequency");
                        }
                    }
                }
            }
        }

        // A "Bypass" mode also turns on the BYP button, so the correct bypass state shows as soon as the mode is sent to us
        private void ParseMode(String data)
        {
            // "MDA", "MDB" and "MDM" map to Auto, Bypass and Manual; any other letter is stored as
            // it arrived. Entering Bypass turns BYP on, but this method never turns it off; only
            // ParseBYP clears it.
            lock(readState.multiThreadLock)
            {
                if (data.StartsWith("MD"))
                {
                    data = data.TrimStart('M').TrimStart('D');
                    if (data.Length > 0)
                    {
                        switch (data)
                        {
                            case "A":
                                data = "Auto";
                                break;
                            case "B":
                                data = "Bypass";
                                if (readState.button["BYP"] != "1")
                                {
                                    readState.button["BYP"] = "1";
                                    readState.FlagDirtyButton("BYP");
                                }
                                break;
                            case "M":
                                data = "Manual";
                                break;
                        }

                        if (data != readState.dropdown["Mode"])
                        {
                            readState.dropdown["Mode"] = data;
                            readState.FlagDirtyDropdown("Mode");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// "PS1" or "PS0", with optional spaces after PS, become "1" or "0" in the Power button.
        /// </summary>
        private void ParsePower(String data)
        {
            lock(readState.multiThreadLock)
            {
                if (data.StartsWith("PS"))
                {
                    data = data.TrimStart('P').TrimStart('S').TrimStart(' ');
                    if (data.Length > 0)
                    {
                        if (readState.button["Power"] != data)
                        {
                            readState.button["Power"] = data;
                            readState.FlagDirtyButton("Power");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stores whatever follows "TP" in the Tune button, so a TP reply replaces the "0" the
        /// write loop sets after a Tune request.
        /// </summary>
        private void ParseTP(String data)
        {
            lock(readState.multiThreadLock)
            {
                if (data.StartsWith("TP"))
                {
                    data = data.TrimStart('T').TrimStart('P').TrimStart(' ');
                    if (data.Length > 0)
                    {
                        if (readState.button["Tune"] != data)
                        {
                            readState.button["Tune"] = data;
                            readState.FlagDirtyButton("Tune");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The trim chain strips V, S, W, R, B and spaces in that order: "VSWRB 1.50" becomes "SWRB
        /// 1.50", then "WRB 1.50", "RB 1.50", "B 1.50", " 1.50" and finally "1.50".
        /// </summary>
        private void ParseVSWRB(String data)
        {
            lock(readState.multiThreadLock)
            {
                if (data.StartsWith("VSWRB"))
                {
                    data = data.TrimStart('V').TrimStart('S').TrimStart('W').TrimStart('R').TrimStart('B').TrimStart(' ');
                    if (data.Length > 0)
                    {
                        if (readState.meter["VSWRB"] != data)
                        {
                            readState.meter["VSWRB"] = data;
                            readState.FlagDirtyMeter("VSWRB");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same chain without the B step; ParseCommand sends VSWRB replies to ParseVSWRB, so they
        /// never reach here.
        /// </summary>
        private void ParseVSWR(String data)
        {
            lock(readState.multiThreadLock)
            {
                if (data.StartsWith("VSWR"))
                {
                    data = data.TrimStart('V').TrimStart('S').TrimStart('W').TrimStart('R').TrimStart(' ');
                    if (data.Length > 0)
                    {
                        if (readState.meter["VSWR"] != data)
                        {
                            readState.meter["VSWR"] = data;
                            readState.FlagDirtyMeter("VSWR");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Strips the letters of "VFWD" and leading spaces, leaving the reading, which is stored
        /// only when it changes.
        /// </summary>
        private void ParseVFWD(String data)
        {
            lock(readState.multiThreadLock)
            {
                if (data.StartsWith("VFWD"))
                {
                    data = data.TrimStart('V').TrimStart('F').TrimStart('W').TrimStart('D').TrimStart(' ');
                    if (data.Length > 0)
                    {
                        if (readState.meter["VFWD"] != data)
                        {
                            readState.meter["VFWD"] = data;
                            readState.FlagDirtyMeter("VFWD");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same pattern for VRFL, stored in the VRFL meter only when it changes.
        /// </summary>
        private void ParseVRFL(String data)
        {
            lock(readState.multiThreadLock)
            {
                if (data.StartsWith("VRFL"))
                {
                    data = data.TrimStart('V').TrimStart('R').TrimStart('F').TrimStart('L').TrimStart(' ');
                    if (data.Length > 0)
                    {
                        if (readState.meter["VRFL"] != data)
                        {
                            readState.meter["VRFL"] = data;
                            readState.FlagDirtyMeter("VRFL");
                        }
                    }
                }
            }
        }

        #endregion

        #region Serial Communication Data Send Methods

        /// <summary>
        /// Called from the write loop while that loop holds writeState's lock. Polling is paused
        /// first and resumed on every return path. Each command is sent under _sendPollLock and
        /// followed by a 200 ms sleep before the lock is released. Returns true once a known
        /// button's command is sent and false for an unknown name; the tuner's reply is not
        /// checked.
        /// </summary>
        private bool SetButton(String name, String value)
        {
            Console.WriteLine("SetButton(" + name + ", " + value + ");");
            TogglePolling(false);
            switch (name)
            {
                case "Tune":
                    lock (_sendPollLock)
                    {
                        // Value "1" sends FT; any other value sends CT.
                        if (value == "1")
                        {
                            _com.Send("FT;");
                        }
                        else
                        {
                            _com.Send("CT;");
                        }
                        Thread.Sleep(200);
                    }
                    break;
                case "Power":
                    lock (_sendPollLock)
                    {
                        if (value == "1")
                            _com.Send("PS1;");
                        else
                            _com.Send("PS0;");
                        Thread.Sleep(200);
                    }
                    break;
                case "BYP":
                    lock (_sendPollLock)
                    {
                        if (value == "1")
                            _com.Send("BYPB;");
                        else
                        {
                            // Special Provision here is if Mode is set to auto or manual and we have previously put the device into bypass
                            // we need to take it out of bypass AND restore the prev mode
                            // The exception is if the mode state is showing "Bypass", in which case we need to revert to Auto mode
                            if("Bypass" != readState.dropdown["Mode"])
                                _com.Send("BYPN;");
                            else
                                _com.Send("MDA;");
                        }
                        Thread.Sleep(200);
                    }
                    break;
                case "AMPI":
                    lock (_sendPollLock)
                    {
                        if (value == "1")
                            _com.Send("AMPI1;");
                        else
                            _com.Send("AMPI0;");
                        Thread.Sleep(200);
                    }
                    break;
                case "ATTN":
                    lock (_sendPollLock)
                    {
                        if (value == "1")
                            _com.Send("ATTN1;");
                        else
                            _com.Send("ATTN0;");
                        Thread.Sleep(200);
                    }
                    break;
                case "Clear":
                    lock(_sendPollLock)
                    {
                        // Clear sends FLTC whatever value was requested.
                        _com.Send("FLTC;");
                        Thread.Sleep(200);
                    }
                    break;
                default:
                    // Polling is resumed before returning false, so an unknown name does not leave
                    // it paused.
                    TogglePolling(true);
                    return false;
            }
            TogglePolling(true);
            return true;
        }

        /// <summary>
        /// Handles only Antenna and Mode, using the same pause, lock and 200 ms sleep as SetButton.
        /// A value outside the listed strings sends nothing, yet the method still returns true and
        /// the write loop copies that value into the read state; a Band request or any other name
        /// returns false.
        /// </summary>
        private bool SetDropdown(String name, String value)
        {
            Console.WriteLine("SetDropdown(" + name + ", " + value + ");");
            TogglePolling(false);
            switch (name)
            {
                case "Antenna":
                    lock (_sendPollLock)
                    {
                        switch (value)
                        {
                            case "One":
                                _com.Send("AN1;");
                                break;
                            case "Two":
                                _com.Send("AN2;");
                                break;
                            case "Three":
                                _com.Send("AN3;");
                                break;
                        }
                        Thread.Sleep(200);
                    }
                    break;
                case "Mode":
                    lock (_sendPollLock)
                    {
                        switch (value)
                        {
                            // Sending MDB only changes the mode; ParseMode turns BYP on when an
                            // MDB reply arrives.
                            case "Bypass":
                                _com.Send("MDB;");
                                break;
                            case "Manual":
                                _com.Send("MDM;");
                                break;
                            case "Auto":
                                _com.Send("MDA;");
                                break;
                        }
                        Thread.Sleep(200);
                    }
                    break;
                default:
                    TogglePolling(true);
                    return false;
            }
            TogglePolling(true);
            return true;
        }

        #endregion
    }
}
