/*
 * Drives a serial amplifier with short text commands, using two AmpState objects as its interface:
 * the UI writes requests into the write state, and the driver reports device values into the read
 * state. A background thread started by the constructor turns write-state requests into serial
 * commands and mirrors accepted values into the read state. Connect checks the device, then starts
 * a polling thread that sends rotating queries. Replies arrive through DataReceived and are parsed
 * up to each ';' into meters, buttons and fault text. Poll and the setters share one monitor for
 * port access, and the setters also pause polling while they send.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.IO.Ports;

namespace IXVALIN.Drivers.Amps.Elecraft
{
    public class KPA500
    {
        private ComPort _com;
        /// <summary>
        /// Values the driver reports. Parsers, setters and the polling thread change it under its
        /// multiThreadLock.
        /// </summary>
        private AmpState readState;
        /// <summary>
        /// Requests from the UI. MonitorForWriteRequestsThread drains them and clears their dirty
        /// flags.
        /// </summary>
        private AmpState writeState;
        private Thread _pollingThread = null;
        private Thread _monitorWriteRequestsThread = null;
        private int _bytesRead;
        public AmpState AmpState { get { return readState; } }
        /// <summary>
        /// Cleared by Disconnect and by the finalizer. Both background loops end once they see it
        /// false.
        /// </summary>
        private bool isRunning = false;
        /// <summary>
        /// The polling thread's answer to pausePolling: it sets this false while paused, and
        /// TogglePolling waits for that.
        /// </summary>
        private bool isPolling = false;
        private bool pausePolling = false;
        /// <summary>
        /// Step of Poll's query rotation: 0 reads firmware and serial, 1 to 5 repeat in a cycle, 6
        /// is the fault-only query and 7 the powered-off probe.
        /// </summary>
        private int iPoll = 0;
        /// <summary>
        /// Held by Poll while it sends a query sequence and by each setter, so their commands do
        /// not interleave on the port.
        /// </summary>
        private object _sendReadThreadLock = new object();
        /// <summary>
        /// Records whether _com_DataReceived is subscribed, so it is never attached or detached
        /// twice; Poll detaches it while power is off and reattaches it otherwise.
        /// </summary>
        private bool dataReceivedEventAttached = false;
        /// <summary>
        /// Milliseconds passed to SendAndRead waits; Poll also sleeps twice this value in the off
        /// and faulted modes.
        /// </summary>
        private int responseWaitTimeout = 100;
        /// <summary>
        /// Handshake between the reply handler and the polling thread: set when replies are handled
        /// or a read gives up, cleared when a Poll starts, and polling waits until it is set again.
        /// </summary>
        private bool dataRecvd = false;
        /// <summary>
        /// Holds one ';'-terminated segment at a time; 256 is also the limit passed to ReadTo.
        /// </summary>
        private byte[] _readBuffer = new byte[256];
        /// <summary>
        /// Counts unanswered powered-off probes in Poll step 7; once it passes 3, the fault text
        /// becomes "COM ERR".
        /// </summary>
        private int _comErrCount = 0;
        /// <summary>
        /// Power meter peak hold: the number of equal or lower readings that keep the held value
        /// before it drops; set through the "PWR Meter Hold" slider.
        /// </summary>
        private int tmpPwrMeterHoldMax = 4;
        /// <summary>
        /// Readings since the held power value last changed.
        /// </summary>
        private int tmpPwrMeterHoldCount = 0;
        /// <summary>
        /// Power value currently shown on the meter.
        /// </summary>
        private string tmpPwrMeterHold = "";
        /// <summary>
        /// Set by ParseFaults from a fault code. While it is set, Poll only reads the fault latch
        /// and the buttons are forced to standby.
        /// </summary>
        private bool _ampFaulted = false;
        /// <summary>
        /// Last fault text sent to the read state, so FlagDirtyFault runs only when the text
        /// changes.
        /// </summary>
        private string _lastFault = "";

        /// <summary>
        /// Sets the line to 8 data bits, no parity, one stop bit, no handshake, ASCII text and 10 s
        /// read and write timeouts, but does not open the port. isRunning is set before the monitor
        /// thread starts because that loop ends after one pass if it finds it false.
        /// </summary>
        public KPA500(ComPort port, AmpState read, AmpState write, int responseTimeout = 500)
        {
            this.responseWaitTimeout = responseTimeout;
            this._com = port;
            this.readState = read;
            this.writeState = write;

            this._com.RtsEnable = false;
            this._com.DtrEnable = false;
            this._com.Handshake = Handshake.None;
            this._com.Parity = Parity.None;
            this._com.DataBits = 8;
            this._com.StopBits = StopBits.One;
            this._com.Encoding = Encoding.ASCII;
            this._com.ReadTimeout = 10 * 1000;
            this._com.WriteTimeout = 10 * 1000;

            this.isRunning = true;
            this.InitDriverAmpState();
            this.StartMonitoringForWriteRequests();
        }

        /// <summary>
        /// Only clears isRunning, so the loops end at their next check.
        /// </summary>
        ~KPA500()
        {
            this.isRunning = false;
        }

        /// <summary>
        /// Publishes the driver identity and comma-separated control names, then builds the
        /// per-kind collections from them: the "Band" name feeds both dropdown and list, and the
        /// slider names feed both slider and range, before values are reset.
        /// </summary>
        private void InitDriverAmpState()
        {
            this.readState.id = "Elecraft";
            this.readState.model = "KPA500";
            this.readState.version = "0.91";

            this.readState.buttons = "OPER,STBY,CLEAR,SPKR,PWR";
            this.readState.dropdowns = "Band";
            this.readState.meters = "Current,Power,SWR,Temp,Voltage";
            this.readState.sliders = "Fan Speed,PWR Meter Hold";

            this.readState.AddItemsToList(this.readState.buttons, this.readState.button);
            this.readState.AddItemsToList(this.readState.dropdowns, this.readState.dropdown);
            this.readState.AddItemsToList(this.readState.dropdowns, this.readState.list);
            this.readState.AddItemsToList(this.readState.messages, this.readState.message);
            this.readState.AddItemsToList(this.readState.meters, this.readState.meter);
            this.readState.AddItemsToList(this.readState.sliders, this.readState.slider);
            this.readState.AddItemsToList(this.readState.sliders, this.readState.range);

            //Initial Amp State
            this.ClearAmpState();
        }

        /// <summary>
        /// Resets the read state to a powered-off, standby baseline with zero meters. It runs at
        /// start-up and again from the polling thread each time power is seen to go off.
        /// </summary>
        private void ClearAmpState()
        {
            //Reset Variables
            _comErrCount = 0;
            _ampFaulted = false;
            _lastFault = "";

            //Reset UI
            this.readState.button["OPER"] = "0";
            this.readState.button["STBY"] = "1";
            this.readState.button["CLEAR"] = "0";
            this.readState.button["SPKR"] = "0";
            this.readState.button["PWR"] = "0";

            // The order matches the two-digit band codes used by ParseBand and SetDropdown; for
            // example, code 05 is the sixth entry, "20m". A band already chosen is kept, and only
            // an empty one is set to "160m".
            this.readState.list["Band"] = "160m,80m,60m,40m,30m,20m,17m,15m,12m,10m,6m";
            if (this.readState.dropdown["Band"].Length < 1)
                this.readState.dropdown["Band"] = "160m";

            this.readState.meter["Current"] = "0";
            this.readState.meter["Power"] = "0";
            this.readState.meter["SWR"] = "0";
            this.readState.meter["Temp"] = "0";
            this.readState.meter["Voltage"] = "0";

            this.readState.slider["Fan Speed"] = "0";
            this.readState.range["Fan Speed"] = "0,6,0";

            this.readState.slider["PWR Meter Hold"] = "0";
            this.readState.range["PWR Meter Hold"] = "0,10,0";
        }

        /// <summary>
        /// A background thread of below-normal priority, so it does not keep the process alive.
        /// </summary>
        private void StartMonitoringForWriteRequests()
        {
            this._monitorWriteRequestsThread = new Thread(new ThreadStart(this.MonitorForWriteRequestsThread));
            this._monitorWriteRequestsThread.Priority = ThreadPriority.BelowNormal;
            this._monitorWriteRequestsThread.IsBackground = true;
            this._monitorWriteRequestsThread.Start();
        }

        /// <summary>
        /// Checks the write state about every 10 ms until isRunning is false. A dirty batch is
        /// handled entirely under the write state's lock, and then all dirty flags are cleared, so
        /// a request whose setter returned false is dropped and not retried. For each accepted
        /// button, dropdown or slider, the written value is copied into the read state and flagged,
        /// so the UI sees it before any device reply confirms it.
        /// </summary>
        private void MonitorForWriteRequestsThread()
        {
            bool threadRunning = true;

            while (threadRunning) {

                if(this.writeState.IsDirty) {
                    lock (this.writeState.multiThreadLock) {
                        List<String> items = this.writeState.Dirty;

                        for(int i = 0; i < items.Count; i++) {

                            switch (items[i]) {

                                // Connect runs on this thread. Its handshake, which includes timed
                                // waits and a boot pause of at least 1.5 s, delays every other
                                // request in the batch.
                                case "connect":
                                    if (this.Connect())
                                        this.readState.FlagDirty("connected");

                                    break;

                                case "disconnect":
                                    // Disconnect clears isRunning, which also ends this loop after
                                    // the current batch.
                                    this.Disconnect();

                                    this.readState.FlagDirty("disconnected");

                                    break;

                                case "button":
                                    List<string> buttons = writeState.DirtyButtons;

                                    for (int j = 0; j < buttons.Count; j++) {
                                        if (this.SetButton(buttons[j], writeState.button[buttons[j]])) {
                                            this.readState.button[buttons[j]] = writeState.button[buttons[j]];
                                            this.readState.FlagDirtyButton(buttons[j]);
                                        }
                                    }

                                    break;

                                case "dropdown":
                                    List<string> dropdowns = writeState.DirtyDropdowns;

                                    for (int j = 0; j < dropdowns.Count; j++) {
                                        if (this.SetDropdown(dropdowns[j], writeState.dropdown[dropdowns[j]])) {
                                            this.readState.dropdown[dropdowns[j]] = writeState.dropdown[dropdowns[j]];
                                            this.readState.FlagDirtyDropdown(dropdowns[j]);
                                        }
                                    }

                                    break;

                                case "slider":
                                    List<string> sliders = writeState.DirtySliders;

                                    for (int j = 0; j < sliders.Count; j++) {
                                        if (this.SetSlider(sliders[j], writeState.slider[sliders[j]])) {
                                            this.readState.slider[sliders[j]] = writeState.slider[sliders[j]];
                                            this.readState.FlagDirtySlider(sliders[j]);
                                        }
                                    }

                                    break;
                            }
                        }

                        this.writeState.ClearDirty();
                    }
                }

                Thread.Sleep(10);

                if (!this.isRunning)
                    threadRunning = false;
            }
        }

        //Communication
        public bool Connect()
        {
            //set connecting state
            this.readState.connecting = true;

            //check for a COM handle
            if (this._com == null) {
                // Without a port object, the attempt ends with connecting and isConnected both
                // false.
                this.readState.connecting = false;
                this.readState.isConnected = false;
                return false;
            }

            //Open the port if not already open
            try {
                // An open port is reused. Any exception from Open ends the attempt with both flags
                // false.
                if (!this._com.IsOpen)
                    this._com.Open();
            }
            catch (Exception) {
                this.readState.connecting = false;
                this.readState.isConnected = false;
                return false;
            }

            //Validate a known response
            if (this.CheckCommunication()) {
                //Hook up communictions event
                this.readState.button["PWR"] = "1";
                // Passing the check means the device answered "^ON1", so PWR is shown as on before
                // polling starts; otherwise the polling thread would run its power-off reset on
                // its first pass.
                this.readState.FlagDirtyButton("PWR");

                // The handler is attached only after CheckCommunication, whose SendAndRead calls
                // collect their replies directly. The flag keeps a later Connect from subscribing
                // a second time.
                if (!this.dataReceivedEventAttached) {
                    this._com.DataReceived += new SerialDataReceivedEventHandler(_com_DataReceived);
                    this.dataReceivedEventAttached = true;
                }

                //set connecting state
                this.readState.connecting = false;
                // Lets the first Poll run at once instead of waiting for a reply.
                this.dataRecvd = true;
                this.StartPolling();

                //connection flag
                this.readState.isConnected = true;
                // Returns isRunning. Once Disconnect has cleared it, the result is false, and the
                // new polling thread leaves its loop after one pass.
                return this.isRunning;

            } else {
                //set connecting state
                this.readState.connecting = false;
                this.readState.isConnected = false;
                // A port that opened but failed the check is closed again.
                this._com.Close();
                return false;
            }
        }

        /// <summary>
        /// Synchronous handshake. It flushes input and pings with ';'. Only if the reply contains
        /// ';' does it send "I", and only a reply containing the model name leads to "P" and a boot
        /// wait. In every case it then pings once more, reads firmware and serial, and returns true
        /// only if the "^ON;" reply contains "^ON1". A closed port returns false without sending
        /// anything.
        /// </summary>
        public bool CheckCommunication()
        {
            if(this._com.IsOpen) {
                //Read from stream to clear all pending bytes
                this._com.ReadAllBytes();

                //Send / State ping
                string data = this._com.SendAndRead(";", this.responseWaitTimeout);

                //if the amp answered the ping
                if (data.Contains(";")) {

                    //Send prompt
                    data = this._com.SendAndRead("I", this.responseWaitTimeout);

                    //If the prompt identifies the amp
                    if (data.Contains("KPA500")) {
                        //Send power toggle, wait until amp boots up
                        if(this._com.Send("P")) {
                            // Waits twice the response timeout, but at least 1500 ms: a 500 ms
                            // timeout gives 1500 ms, and a 1000 ms timeout gives 2000 ms.
                            Thread.Sleep((this.responseWaitTimeout * 2) < 1500 ? 1500 : (this.responseWaitTimeout * 2));
                        }
                    }
                }

                //Reset prompt by sending ping status
                this._com.SendAndRead(";", this.responseWaitTimeout);

                //Basic identification (in case of a mismatched baud rate)
                if (this.ParseFirmwareVer(this._com.SendAndReadTo("^RVM;", ";", this.responseWaitTimeout))) {
                    // The serial number is read only if the firmware reply parsed; a failed
                    // firmware parse also flags the read-state bug message.
                    this.ParseSerialNum(this._com.SendAndReadTo("^SN;", ";", this.responseWaitTimeout));
                }

                data = this._com.SendAndReadTo("^ON;", ";", this.responseWaitTimeout);
                if (data.Contains("^ON1"))
                    return true;
                else
                    return false;
            }
            else
                return false;
        }

        /// <summary>
        /// Clears isRunning first so the polling loop leaves at its next check, then waits up to
        /// 1.5 s for it before aborting it. The write-request monitor also stops, because it
        /// watches the same flag.
        /// </summary>
        public void Disconnect()
        {
            this.isRunning = false;

            //Wait for polling thread to exit
            if(this._pollingThread != null)
                if(this._pollingThread.IsAlive)
                    if (!this._pollingThread.Join(1500))
                        this._pollingThread.Abort();

            // Errors from closing are ignored, so the connection flags below are still reset.
            try
            {
                if (this._com != null && this._com.IsOpen)
                    this._com.Close();
            }
            catch (Exception)
            {
            }

            // The connection flags are reset even when closing the port failed.
            if(this.readState!=null) {
                this.readState.connecting = false;
                this.readState.isConnected = false;
            }
        }

        //Process Data
        private void _com_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            //Fail Safe / Sanity Check
            if (this._com == null) {
                // With no port object, dataRecvd is still set so the polling thread is not left
                // waiting.
                this.dataRecvd = true;
                return;
            }

            //Read Data off the serial port until there's nothing left
            try {
                // Runs on the serial port's event thread. The read-state lock is held for the
                // whole drain, so a batch of parses cannot interleave with the polling thread's
                // power-off reset. The Parse methods take the same lock again, which a Monitor
                // allows on the same thread. Each pass reads one segment up to ';' into
                // _readBuffer, at most 256 bytes.
                lock (this.readState.multiThreadLock) {
                    while (this._com.BytesToRead > 0) {
                        //Find first segment of buffer that ends with ";"
                        try {
                            this._bytesRead = this._com.ReadTo(this._readBuffer, ';', 256);
                        }
                        catch (Exception) {
                            //Error, just empty the read buffer
                            this._bytesRead = 0;
                        }

                        // A zero count, from an exception or an empty read, ends the drain.
                        // dataRecvd is set on this path and after each parsed segment, which lets
                        // the polling thread send its next query.
                        if (this._bytesRead > 0) {
                            //Valid read
                            this.ParseCommand(this._readBuffer, this._bytesRead);
                            this.dataRecvd = true;
                        } else {
                            this.dataRecvd = true;
                            //Either there are no ';' or the buffer is full, stop reading
                            break;
                        }
                    }
                }
            } catch (System.IO.IOException) {
                // Port I/O errors, or a port that is no longer usable, also release the polling
                // thread before returning.
                this.dataRecvd = true;
                return;
            } catch (System.InvalidOperationException) {
                this.dataRecvd = true;
                return;
            }
        }

        //Process Command
        private void ParseCommand(byte[] data, int length)
        {
            // Decodes the segment as ASCII and dispatches on its first three characters; for
            // example, "^WS050 120" goes to ParsePower. Listed prefixes without a handler are
            // accepted and ignored. Segments shorter than three characters are dropped, and any
            // other prefix is written to the console.
            string cmd = Encoding.ASCII.GetString(data, 0, length);

            //Too Short
            if (cmd.Length < 3)
                return;

            //Find Identified Commands
            switch (cmd.Substring(0, 3)) {

                case "^AL": //ALC Voltage
                    break;

                case "^AR": //Antenna Selected
                    break;

                case "^BC": //Band Switch Info
                    break;
                
                case "^BN": //Band Value
                    this.ParseBand(cmd);
                    break;

                case "^DM": //Peak Power Detect Info
                    break;

                case "^FC": //Fan Control (Temperature)
                    break;

                case "^FL": //Amplifier Fault Latch Value
                    this.ParseFaults(cmd);
                    break;

                case "^NH": //Power-On-Power Output Setting (Ack)
                    break;

                // Power state is read directly through SendAndRead in CheckCommunication,
                // SetButton and Poll step 7, not here.
                case "^ON": //The ON/OFF Status which will return '1' or '0'.
                    break;

                case "^OS": //Operate / Stand by Mode (Ack)
                    this.ParseOperateMode(cmd);
                    break;

                case "^PJ": //Power Calibration Level
                    break;

                case "^RV": //Firmware Version
                    this.ParseFirmwareVer(cmd);
                    break;

                case "^SN": //Serial Number
                    this.ParseSerialNum(cmd);
                    break;

                case "^SP": //Speaker Status
                    this.ParseSpeaker(cmd);
                    break;

                case "^TM": //Temperature Reading
                    this.ParseTemp(cmd);
                    break;

                case "^TR": //Reset Test Status
                    break;

                case "^VI": //Amp Voltage and Port Current Values
                    this.ParseCurrent(cmd);
                    break;

                case "^WS": //Applied Power and SWR Readings (100 * SWR)
                    this.ParsePower(cmd);
                    break;

                case "^XI": //Current Reset Value
                    break;

                default:
                    Console.WriteLine("Unknown Command Response: " + cmd);
                    break;
            }
        }

        //Polling
        //Listens to serial port connection
        private void StartPolling()
        {
            this.readState.FlagAllDirty(false);

            // Set before the thread starts, so a TogglePolling(false) that arrives first still
            // waits for the thread's own answer.
            this.isPolling = true;
            this._pollingThread = new Thread(new ThreadStart(this.PollingThread));
            this._pollingThread.Priority = ThreadPriority.BelowNormal;
            this._pollingThread.IsBackground = true;
            this._pollingThread.Start();
        }

        //Polling Pausing
        private void TogglePolling(bool pollingState)
        {
            // Resuming only clears pausePolling. Pausing waits for the polling thread to report
            // isPolling false, checking every 10 ms and giving up after 25 sleeps (about 250 ms).
            // That limit lets a caller continue when the thread cannot answer, for example while
            // it waits in Poll for the monitor the caller holds.
            this.pausePolling = !pollingState;

            if(this.pausePolling) {
                int k = 0;

                while (this.isPolling) {
                    if (k > 24) {
                        break;
                    }

                    Thread.Sleep(10);
                    k++;
                }
            }
        }

        //Polling Thread Method
        private void PollingThread()
        {
            // Loops every 50 ms until isRunning is false. It polls only after dataRecvd shows the
            // last query was handled. Otherwise it counts loops: the counter passes 100 after 101
            // unanswered loops, so about 102 loops (about 5.1 s) pass before dataRecvd is forced
            // true and the next loop polls.
            int dataRecieveWaitIndex = 0;
            bool threadRunning = true;
            bool powerOffHandled = false;

            while (threadRunning) {

                //Polling others
                if (!this.pausePolling) {

                    //Polling for others
                    this.isPolling = true;

                    //No data respons and also not waiting
                    if (this.dataRecvd) {
                        dataRecieveWaitIndex = 0;
                        this.dataRecvd = false;
                        this.Poll();
                    } else {

                        if (dataRecieveWaitIndex > 100) {
                            dataRecieveWaitIndex = 0;
                            this.dataRecvd = true; //give up and poll again
                        } else {
                            dataRecieveWaitIndex++;
                        }
                    }
                } else {
                    // The answer that TogglePolling waits for while polling is paused.
                    this.isPolling = false;
                }

                // powerOffHandled makes the powered-off reset happen once per change to off instead of on
                // every loop.
                if (!Numeric.ToBool(this.readState.button["PWR"])) {
                    if (!powerOffHandled) {
                        // The reset runs under the read-state lock, so no reply handler writes
                        // between ClearAmpState and the "PWR OFF" text. ClearAmpState sets PWR to
                        // "0" itself, and powerOffHandled keeps the reset from repeating until PWR
                        // is seen on again.
                        lock (this.readState.multiThreadLock) {
                            powerOffHandled = true;
                            this.ClearAmpState();
                            this.AmpState.FlagAllDirty(false);
                            this.ParseFaults("PWR OFF");
                        }
                    }
                } else {
                    powerOffHandled = false;
                }

                if (!this.isRunning)
                    threadRunning = false;

                Thread.Sleep(50);
            }
        }

        //Polling Locks
        private void Lock()
        {
            // Explicit Enter and Exit let Poll hold the monitor across its whole switch while
            // UnlockSleepLock releases and retakes it between commands, which a lock block cannot
            // express.
            System.Threading.Monitor.Enter(_sendReadThreadLock);
        }

        private void Unlock()
        {
            System.Threading.Monitor.Exit(_sendReadThreadLock);
        }

        /// <summary>
        /// Gives up the monitor during the pause between two commands, so a setter waiting to lock
        /// _sendReadThreadLock can send in between. Re-entering blocks until that setter has
        /// finished, so the rest of the sequence comes after its command.
        /// </summary>
        private void UnlockSleepLock(int sleepMillisec)
        {
            System.Threading.Monitor.Exit(_sendReadThreadLock);
            System.Threading.Thread.Sleep(sleepMillisec);
            System.Threading.Monitor.Enter(_sendReadThreadLock);
        }

        //Polling Process
        private void Poll()
        {
            //if amp power off, skip queries
            if (!Numeric.ToBool(this.readState.button["PWR"])) {

                //not powered on/off state, just poll once to see if its off (non-blocking)
                if (this.dataReceivedEventAttached) {
                    // While power is off, the handler is detached so that step 7's SendAndRead
                    // reads the replies itself.
                    this.dataReceivedEventAttached = false;
                    this._com.DataReceived -= new SerialDataReceivedEventHandler(this._com_DataReceived);
                }

                this.dataRecvd = true;
                // Forces the powered-off probe. The sleep of twice the response timeout (1 s at
                // 500 ms) slows probing while the device is off.
                iPoll = 7;
                Thread.Sleep(this.responseWaitTimeout * 2);

            } else if (this._ampFaulted) {

                //if faulted, skip queries since they echo the faults
                if (!this.dataReceivedEventAttached) {
                    this._com.DataReceived += new SerialDataReceivedEventHandler(this._com_DataReceived);
                    this.dataReceivedEventAttached = true;
                }

                // Forces the fault-latch query. The handler is attached because that reply is
                // parsed by _com_DataReceived.
                iPoll = 6;
                Thread.Sleep(this.responseWaitTimeout * 2);

            } else if (this.iPoll > 5) {

                //reset the polling state because the poll was skipped
                if (!this.dataReceivedEventAttached) {
                    this._com.DataReceived += new SerialDataReceivedEventHandler(this._com_DataReceived);
                    this.dataReceivedEventAttached = true;
                }

                // After step 6 or 7, polling resumes at step 1 and skips the firmware and serial
                // step 0.
                this.iPoll = 1;
            }

            // Steps 1 to 5 each send two or three queries with 50 ms unlocked gaps. Each step
            // includes ^WS, so power and SWR update on every poll, and steps 1, 3 and 5 also read
            // the fault latch; for example, step 3 sends ^FL, ^WS and ^TM. Replies are parsed by
            // _com_DataReceived, and iPoll advances by one after the switch.
            this.Lock();

            switch (this.iPoll) {
                case 0:
                    this._com.Send("^RVM;");
                    this.UnlockSleepLock(50);

                    this._com.Send("^SN;");
                    break;


                case 1:
                    if (!this._ampFaulted) {
                        this._com.Send("^FL;");
                        this.UnlockSleepLock(50);

                        this._com.Send("^WS;");
                        this.UnlockSleepLock(50);

                        this._com.Send("^Vi;");
                    } else {
                        // A fault latched after the mode check, so nothing is sent. dataRecvd is
                        // set so the next loop polls instead of waiting about 5 s for a reply.
                        this.dataRecvd = true;
                    }
                    break;

                case 2:
                    if (!this._ampFaulted) {
                        this._com.Send("^WS;");
                        this.UnlockSleepLock(50);

                        this._com.Send("^OS;");
                    } else {
                        this.dataRecvd = true;
                    }
                    break;

                case 3:
                    if (!this._ampFaulted) {
                        this._com.Send("^FL;");
                        this.UnlockSleepLock(50);

                        this._com.Send("^WS;");
                        this.UnlockSleepLock(50);

                        this._com.Send("^TM;");
                    } else {
                        this.dataRecvd = true;
                    }
                    break;

                case 4:
                    if (!this._ampFaulted) {
                        this._com.Send("^WS;");
                        this.UnlockSleepLock(50);

                        this._com.Send("^BN;");
                    } else {
                        this.dataRecvd = true;
                    }
                    break;

                case 5:
                    if (!this._ampFaulted) {
                        this._com.Send("^FL;");
                        this.UnlockSleepLock(50);

                        this._com.Send("^WS;");
                        this.UnlockSleepLock(50);

                        this._com.Send("^Sp;");
                    } else {
                        this.dataRecvd = true;
                    }

                    //reset the command cycle
                    this.iPoll = 0;
                    break;

                // Step 6 only reads the fault latch. A "^FL00" reply clears _ampFaulted in
                // ParseFaults, and the next Poll then moves from step 7 back to step 1.
                case 6: //Faulted, simple query to verify its still there (https://groups.io/g/ElecraftAmplifiers/message/1051)

                    if (!this.dataReceivedEventAttached) {
                        this._com.DataReceived += new SerialDataReceivedEventHandler(this._com_DataReceived);
                        this.dataReceivedEventAttached = true;
                    }

                    this._com.Send("^FL;");
                    break;

                case 7:
                    //Powered off, simple query
                    if(!Numeric.ToBool(this.readState.button["PWR"])) {

                        // While power is off, the handler stays detached so the replies reach
                        // SendAndRead. The ';' ping comes first, and "^ON;" is sent only if it was
                        // answered; otherwise whatever is buffered is read.
                        if (this.dataReceivedEventAttached) {
                            this.dataReceivedEventAttached = false;
                            this._com.DataReceived -= new SerialDataReceivedEventHandler(this._com_DataReceived);
                        }

                        //Response Pattern Matching
                        string response = this._com.SendAndRead(";", this.responseWaitTimeout);

                        if (response.Contains(";"))
                            response = this._com.SendAndRead("^ON;", this.responseWaitTimeout);
                        else
                            response = this._com.ReadExisting();

                        // "^ON1" turns PWR on, which takes the polling thread out of the
                        // powered-off mode. Any other "^ON" reply shows "PWR OFF". Both reset the
                        // error count.
                        if (response.Contains("^ON")) {
                            if (response.Contains("^ON1")) {
                                //Turns On
                                if (this.readState.button["PWR"] != "1") {
                                    this._comErrCount = 0;
                                    this.readState.button["PWR"] = "1";
                                    this.readState.FlagDirtyButton("PWR");
                                }
                            } else {
                                //Turns Off
                                this.ParseFaults("PWR OFF");
                            }

                            _comErrCount = 0;

                        } else if (response.Length > 0 || this._com.BytesToRead > 0) {
                            //unknown response, abandon read
                            this.ParseFaults("Synchronizing");
                            // Other bytes mean the stream is out of step, so the rest of the input
                            // is discarded before the next probe.
                            this._com.ReadAllBytes();
                        } else {
                            // Silence counts toward COM ERR: starting from 0, the first four
                            // silent probes show "Powering On" and the fifth shows "COM ERR".
                            if (this._comErrCount > 3) {
                                this.ParseFaults("COM ERR");
                            } else {
                                this.ParseFaults("Powering On");
                                this._comErrCount++;
                            }
                        }
                    } else {
                        // PWR came on between the mode check and here, so only the handler is
                        // reattached.
                        if (!this.dataReceivedEventAttached) {
                            this._com.DataReceived += new SerialDataReceivedEventHandler(this._com_DataReceived);
                            this.dataReceivedEventAttached = true;
                        }
                    }
                    break;

                default:
                    // Restarts the cycle: the increment below makes the next step 1, and dataRecvd
                    // lets it run at once.
                    this.dataRecvd = true;
                    this.iPoll = 0;
                    break;
            }

            this.Unlock();
            this.iPoll++;
        }

        //Process - Firmware Version
        private bool ParseFirmwareVer(string data)
        {
            // Handles both the direct reply in CheckCommunication and "^RV" segments from the
            // handler. It strips leading runs of '^', 'R', 'V' and 'M' in that order, so "^RVM1.5"
            // becomes "1.5". The value is flagged only on change. Any other input, including an
            // empty string, flags the bug message and returns false.
            lock (this.readState.multiThreadLock) {
                //Valid
                if (data.Length > 0 && data.StartsWith("^RVM")) {

                    data = data.TrimStart('^').TrimStart('R').TrimStart('V').TrimStart('M');

                    if (this.readState.firmware != data) {
                        this.readState.firmware = data;
                        this.readState.FlagDirty("firmware");
                    }

                    return true;
                }

                this.readState.FlagDirtyBug("Problem reading from KPA500.");
            }

            return false;
        }

        //Process - Serial Number
        private bool ParseSerialNum(string data)
        {
            lock (this.readState.multiThreadLock) {
                //Valid
                if (data.Length > 0 && data.StartsWith("^SN")) {
                    
                    // Also strips leading zeros, so "^SN00123" is stored as "123".
                    data = data.TrimStart('^').TrimStart('S').TrimStart('N').TrimStart('0');

                    if (this.readState.serial != data) {
                        this.readState.serial = data;
                        this.readState.FlagDirty("serial");
                    }

                    return true;
                }

                this.readState.FlagDirtyBug("Problem reading from KPA500.");
            }
            return false;
        }

        //Process - Power Reading
        string[] tmpA;
        /// <summary>
        /// Shared scratch fields used by ParsePower, ParseCurrent and ParseFaults. Each use is
        /// inside readState.multiThreadLock, so parses do not overwrite each other's values.
        /// </summary>
        string tmpB;
        string tmpC;

        private bool ParsePower(string data)
        {
            // After the prefix is trimmed, the reply is split on spaces: the first field is watts
            // and the second is SWR, which defaults to "000" when missing. Leading zeros are
            // trimmed except from "000", because trimming would leave an empty string.
            lock (this.readState.multiThreadLock) {
                //Valid
                if (data.Length > 0 && data.StartsWith("^WS")) {
                    //^WS 000 200; -> Watts and SWR
                    tmpA = data.TrimStart('^').TrimStart('W').TrimStart('S').Split(' ');

                    this.tmpB = tmpA[0];
                    this.tmpC = "000";
                    if(tmpA.Length > 1)
                        this.tmpC = tmpA[1];

                    if(tmpB != "000")
                        tmpB = tmpB.TrimStart('0');

                    // Peak hold, traced when holding "250" with a maximum of 4: equal or lower
                    // non-zero readings only raise the count, and the sixth such reading in a row
                    // (count 5 > 4) replaces the held value. With a maximum of 0, the second one
                    // does. A higher reading replaces it at once, and zero or less drops it to
                    // "000".
                    if (Numeric.ToInt(tmpB) > Numeric.ToInt(this.tmpPwrMeterHold)) { //Always allow increases in Power
                        this.tmpPwrMeterHold = tmpB;
                        this.tmpPwrMeterHoldCount = 0;
                    } else if (Numeric.ToInt(tmpB) <= 0) {
                        this.tmpPwrMeterHold = "000";
                        this.tmpPwrMeterHoldCount = 0;
                    } else if (this.tmpPwrMeterHoldCount > this.tmpPwrMeterHoldMax) { //After Count Max, decrement
                        this.tmpPwrMeterHold = tmpB;
                        this.tmpPwrMeterHoldCount = 0;
                    } else {
                        this.tmpPwrMeterHoldCount++;
                    }

                    if (this.readState.meter["Power"] != this.tmpPwrMeterHold) {
                        this.readState.meter["Power"] = this.tmpPwrMeterHold;
                        this.readState.FlagDirtyMeter("Power");
                    }

                    if (tmpC != "000")
                        tmpC = tmpC.TrimStart('0');


                    if (this.readState.meter["SWR"] != tmpC) {
                        this.readState.meter["SWR"] = tmpC;
                        this.readState.FlagDirtyMeter("SWR");
                    }

                    // Echoes the hold limit into the slider on each reading, so a value set
                    // through SetSlider shows up here.
                    if(this.readState.slider["PWR Meter Hold"] != this.tmpPwrMeterHoldMax.ToString()) {
                        this.readState.slider["PWR Meter Hold"] = this.tmpPwrMeterHoldMax.ToString();
                        this.readState.FlagDirtySlider("PWR Meter Hold");
                    }

                    return true;
                }

                this.readState.FlagDirtyBug("Problem reading from KPA500.");
            }
            return false;
        }

        //Process - Temperature
        private bool ParseTemp(string data)
        {
            lock (this.readState.multiThreadLock) {
                //Valid
                if (data.Length > 0 && data.StartsWith("^TM")) {

                    // Whatever follows the prefix is stored as the temperature meter text.
                    data = data.TrimStart('^').TrimStart('T').TrimStart('M');

                    if (this.readState.meter["Temp"] != data) {
                        this.readState.meter["Temp"] = data;
                        this.readState.FlagDirtyMeter("Temp");
                    }

                    return true;
                }

                this.readState.FlagDirtyBug("Problem reading from KPA500.");
            }
            return false;
        }

        //Process - Band
        private bool ParseBand(string data)
        {
            lock (this.readState.multiThreadLock) {
                //Valid
                if (data.Length > 0 && data.StartsWith("^BN")) {

                    data = data.TrimStart('^').TrimStart('B').TrimStart('N');

                    // Codes follow the band list order. A code outside 00 to 10 falls through
                    // unchanged, and its text becomes the dropdown value.
                    switch (data) {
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
                    }

                    if (this.readState.dropdown["Band"] != data) {
                        this.readState.dropdown["Band"] = data;
                        this.readState.FlagDirtyDropdown("Band");
                    }

                    return true;
                }

                this.readState.FlagDirtyBug("Problem reading from KPA500.");
            }
            return false;
        }

        //Process - Current
        private bool ParseCurrent(string data)
        {
            lock (this.readState.multiThreadLock) {
                //Valid
                if (data.Length > 0 && data.StartsWith("^VI")) {
                    // Same field layout and zero trimming as ParsePower, without a hold: the first
                    // field goes to Voltage and the second to Current.
                    tmpA = data.TrimStart('^').TrimStart('V').TrimStart('I').Split(' ');

                    this.tmpB = tmpA[0];
                    this.tmpC = "000";
                    if (tmpA.Length > 1)
                        this.tmpC = tmpA[1];

                    if (this.tmpB != "000")
                        this.tmpB = this.tmpB.TrimStart('0');

                    if (this.readState.meter["Voltage"] != this.tmpB) {
                        this.readState.meter["Voltage"] = this.tmpB;
                        this.readState.FlagDirtyMeter("Voltage");
                    }

                    if (this.tmpC != "000")
                        this.tmpC = this.tmpC.TrimStart('0');

                    if (this.readState.meter["Current"] != this.tmpC) {
                        this.readState.meter["Current"] = this.tmpC;
                        this.readState.FlagDirtyMeter("Current");
                    }

                    return true;
                }

                this.readState.FlagDirtyBug("Problem reading from KPA500.");
            }
            return false;
        }

        //Process - Faults
        private void ParseFaults(string data)
        {
            // Takes either a "^FL" reply or a status label from this class, such as "PWR OFF" or
            // "Powering On". A label skips the switch, leaves _ampFaulted as it is and is shown as
            // fault text. For a reply, "00" clears the fault and the error count, and the listed
            // codes set the fault.
            lock (this.readState.multiThreadLock) {
                //Valid
                if (data.Length > 0 && data.StartsWith("^FL")) {
                    // Keeps the raw reply for the default branch below.
                    this.tmpB = data;
                    data = data.TrimStart('^').TrimStart('F').TrimStart('L');

                    switch (data) {

                        case "00": //None
                            data = "AMP ON";
                            _ampFaulted = false;
                            _comErrCount = 0;
                            break;

                        case "02":
                            data = "HI CURR";
                            _ampFaulted = true;
                            break;

                        case "04":
                            data = "HI TEMP";
                            _ampFaulted = true;
                            break;

                        case "06":
                            data = "PWRIN HI";
                            _ampFaulted = true;
                            break;

                        case "08":
                            data = "60V HIGH";
                            _ampFaulted = true;
                            break;

                        case "09":
                            data = "REFL HI (HIGH SWR)";
                            _ampFaulted = true;
                            break;

                        case "11":
                            data = "PA DISS";
                            _ampFaulted = true;
                            break;

                        case "12":
                            data = "POUT HI";
                            _ampFaulted = true;
                            break;

                        case "13":
                            data = "60V FAIL";
                            _ampFaulted = true;
                            break;

                        case "14":
                            data = "270V ERR";
                            _ampFaulted = true;
                            break;

                        case "15":
                            data = "GAIN ERR";
                            _ampFaulted = true;
                            break;

						default:
                            // With PWR on, a bare "^FL" with no code is taken to mean power went
                            // off. Any other unlisted code is shown as "ERR: " plus the raw reply
                            // and marks the amplifier faulted. With PWR already off, power is only
                            // kept off.
                            if(Numeric.ToBool(this.readState.button["PWR"])) { 
                                if (this.tmpB == "^FL") {
                                    if (this.readState.button["PWR"] != "0") {
                                        this.readState.button["PWR"] = "0";
                                        this._ampFaulted = false;
                                        this.readState.FlagDirtyButton("PWR");
                                    }
                                } else {
                                    data = "ERR: " + this.tmpB;
                                    this._ampFaulted = true;
                                }
                            } else {
                                if (readState.button["PWR"] != "0") {
                                    this.readState.button["PWR"] = "0";
                                    this._ampFaulted = false;
                                    this.readState.FlagDirtyButton("PWR");
                                }
                            }
                            break;
                   }
                }

                // Runs on every call while faulted, labels included, so the UI stays in standby
                // until a "^FL00" reply arrives.
                if (_ampFaulted) {
                    this.readState.button["OPER"] = "0";
                    this.readState.button["STBY"] = "1";
                    this.readState.FlagDirtyButton("OPER");
                    this.readState.FlagDirtyButton("STBY");
                }

                // Fault text is flagged only when it changes; for example, repeated "^FL00"
                // replies flag "AMP ON" once.
                if(this._lastFault != data) {
                    this._lastFault = data;
                    this.readState.FlagDirtyFault(data);
                }
            }
        }

        //Process - Standby / Operate
        private bool ParseOperateMode(string data)
        {
            lock (this.readState.multiThreadLock) {
                //Valid
                if (data.Length > 0 && data.StartsWith("^OS")) {
                    // "1" means operate and "0" means standby. Any other value flags the bug
                    // message, but a reply without the "^OS" prefix returns false without
                    // flagging.
                    data = data.TrimStart('^').TrimStart('O').TrimStart('S');

                    if (data == "1") { //OPERATE = 1
                        if (this.readState.button["OPER"] != "1" || this.readState.button["STBY"] != "0") {
                            this.readState.button["OPER"] = "1";
                            this.readState.button["STBY"] = "0";
                            this.readState.FlagDirtyButton("OPER");
                            this.readState.FlagDirtyButton("STBY");
                        }
                        return true;

                    } else if (data == "0") { //STANDBY = 0
                        if (this.readState.button["OPER"] != "0" || this.readState.button["STBY"] != "1") {
                            this.readState.button["OPER"] = "0";
                            this.readState.button["STBY"] = "1";
                            this.readState.FlagDirtyButton("OPER");
                            this.readState.FlagDirtyButton("STBY");
                        }
                        return true;

                    } else {
                        this.readState.FlagDirtyBug("Problem reading from KPA500.");
                    }
                }

            }
            return false;
        }

        //Process - Speaker
        private bool ParseSpeaker(string data)
        {
            lock (this.readState.multiThreadLock) {
                //Valid
                if (data.Length > 0 && data.StartsWith("^SP")) {

                    // Whatever follows the prefix is stored as the SPKR button value.
                    data = data.TrimStart('^').TrimStart('S').TrimStart('P');

                    if (this.readState.button["SPKR"] != data) {
                        this.readState.button["SPKR"] = data;
                        this.readState.FlagDirtyButton("SPKR");
                    }

                    return true;
                }

                this.readState.FlagDirtyBug("Problem reading from KPA500.");
            }
            return false;
        }

        //Users Actions
        private bool SetButton(string name, string value)
        {
            //Wait for other Poll actions to complete
            lock (this._sendReadThreadLock) {
                // Runs on the monitor thread holding _sendReadThreadLock, so no Poll sequence is
                // between commands. Polling is also paused, and it is resumed on every exit,
                // including exceptions. The read state is updated before the device confirms;
                // later "^OS" replies from Poll step 2 correct it.
                try {
                    //Disable Polling so it does not conflict with  serial port communications
                    this.TogglePolling(false);

                    switch (name) {

                        case "OPER":
                            if (value == "1")
                                this._com.Send("^OS1;");
                            else
                                this._com.Send("^OS0;");

                            lock (this.readState.multiThreadLock) {
                                this.readState.button["OPER"] = value;
                                // STBY is set to the opposite of OPER; for example, OPER "1" gives
                                // STBY "0".
                                this.readState.button["STBY"] = Numeric.FromBool(!Numeric.ToBool(value)).ToString();
                                this.readState.FlagDirtyButton("OPER");
                                this.readState.FlagDirtyButton("STBY");
                            }
                            break;

                        case "STBY":
                            // STBY "1" sends standby (^OS0), and any other value sends operate
                            // (^OS1).
                            if (value == "1")
                                this._com.Send("^OS0;");
                            else
                                this._com.Send("^OS1;");

                            lock (this.readState.multiThreadLock) {
                                this.readState.button["OPER"] = Numeric.FromBool(!Numeric.ToBool(value)).ToString();
                                this.readState.button["STBY"] = value;
                                this.readState.FlagDirtyButton("OPER");
                                this.readState.FlagDirtyButton("STBY");
                            }
                            break;

                        case "CLEAR":
                            // The fault stays latched after this command. The "Clearing..." label
                            // leaves _ampFaulted unchanged, so Poll keeps reading only the fault
                            // latch until a "^FL00" reply clears it.
                            this._com.Send("^FLC;");
                            this.ParseFaults("Clearing...");
                            lock (this.readState.multiThreadLock) {
                                this.readState.button["OPER"] = "0";
                                this.readState.button["STBY"] = "1";
                                this.readState.FlagDirtyButton("OPER");
                                this.readState.FlagDirtyButton("STBY");
                            }
                            break;

                        case "SPKR":
                            // Sends the speaker state as ^SP followed by the converted value of
                            // the requested boolean.
                            this._com.Send("^SP" + Numeric.FromBool(Numeric.ToBool(value)) + ";");
                            break;

                        case "PWR":
                            // Power on blocks this thread for about 2.5 s: the 1 s boot wait, up
                            // to 1 s for the "^ON;" reply, and 0.5 s after. PWR is set from that
                            // reply.
                            if (value == "1") {
                                this._com.Send("P");
                                this.ParseFaults("Powering On");
                                Thread.Sleep(1000);

                                lock (this.readState.multiThreadLock) {
                                    if (this._com.SendAndRead("^ON;", 1000).Contains("^ON1"))
                                        this.readState.button["PWR"] = "1";
                                    else
                                        this.readState.button["PWR"] = "0";

                                    this.readState.FlagDirtyButton("PWR");
                                }
                                Thread.Sleep(500);
                            } else {
                                // Power off is shown at once, without waiting for a reply.
                                this._com.Send("^ON0;");
                                lock (this.readState.multiThreadLock) {
                                    this.readState.button["PWR"] = "0";
                                    this.readState.FlagDirtyButton("PWR");
                                    this.ParseFaults("PWR OFF");
                                }
                                Thread.Sleep(100);
                            }
                            break;

                        // Unknown names send nothing and return false, so the monitor thread
                        // leaves the read state unchanged.
                        default:
                            this.TogglePolling(true);
                            return false;
                    }

                    this.TogglePolling(true);
                    return true;
                }
                catch (Exception) {
                    this.TogglePolling(true);
                    return false;
                }
            }
        }

        private bool SetDropdown(string name, string value)
        {
            // Maps band names to codes in list order, from 160m as ^BN00 to 6m as ^BN10. The band
            // shown is corrected by later ^BN replies from Poll step 4.
            lock (this._sendReadThreadLock) {
                this.TogglePolling(false);

                switch (name) {
                    
                    case "Band":
                        switch (value) {

                            case "160m":
                                this._com.Send("^BN00;");
                                break;

                            case "80m":
                                this._com.Send("^BN01;");
                                break;

                            case "60m":
                                this._com.Send("^BN02;");
                                break;

                            case "40m":
                                this._com.Send("^BN03;");
                                break;

                            case "30m":
                                this._com.Send("^BN04;");
                                break;

                            case "20m":
                                this._com.Send("^BN05;");
                                break;

                            case "17m":
                                this._com.Send("^BN06;");
                                break;

                            case "15m":
                                this._com.Send("^BN07;");
                                break;

                            case "12m":
                                this._com.Send("^BN08;");
                                break;

                            case "10m":
                                this._com.Send("^BN09;");
                                break;

                            case "6m":
                                this._com.Send("^BN10;");
                                break;

                        }
                        break;

                    default:
                        this.TogglePolling(true);
                        return false;
                }

                this.TogglePolling(true);
                return true;
            }
        }

        private bool SetSlider(string name, string value)
        {
            lock (this._sendReadThreadLock) {
                this.TogglePolling(false);

                switch(name) {
                    case "Fan Speed":
                        // Only the first character of the value is sent; for example, "4" becomes
                        // "^FC4;".
                        this._com.Send("^FC" + value.ToString().Substring(0,1) + ";");
                        break;

                    case "PWR Meter Hold":
                        // Changes only this driver's power peak hold and sends nothing. Negative
                        // values are clamped to 0.
                        this.tmpPwrMeterHoldMax = Numeric.ToInt(value) <= 0 ? 0 : Numeric.ToInt(value);
                        break;

                    default:
                        this.TogglePolling(true);
                        return false;
                }

                this.TogglePolling(true);
                return true;
            }
        }
    }
}
