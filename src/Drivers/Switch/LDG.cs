using System;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Collections.Generic;

namespace IXVALIN.Drivers.Switch
{
    public class LDG : IDisposable
    {
        // To detect redundant calls
        private bool _disposed;
        private volatile bool isRunning;
        //--
        private ComPort com;
        private volatile object comLock = new object();
        /// <summary>
        /// Set just before " M" is sent, so the "M" reply is read as the manual-mode change and not
        /// as a Tune OK result. It is cleared when that reply is handled or when a memory or full
        /// tune is sent.
        /// </summary>
        private volatile bool EnterManualTuneMode = false;
        private bool dataRXEventAttached = false;

        // This is the default list of device buttons/names. We need to map LDG into
        // our required list of names, else the list gets very long given that we are saying this is a 
        // generic switch - more than just an LDG tuner.
        // Names List
        // 0 Antenna 1
        // 1 Antenna 2
        // 2 Bypass
        // 3 Auto
        // 4 Manual Tune
        // 5 Memory Tune
        // 6 Full Tune
        // 7 Good Tune
        // 8 OK Tune
        // 9 Tune Fail
        private string defaultNames = "ANT1,ANT2,BYP,AUTO,Manual,Memory Tune,Full Tune,Good Tune,OK Tune,Tune Failed";
        /// <summary>
        /// Positional: element i replaces default name i. A shorter list leaves the remaining
        /// defaults in place, e.g. "A,B,C" renames ANT1, ANT2 and BYP but keeps "AUTO".
        /// </summary>
        string[] _customNames;

        //--
        #region " Dispose Code "

        protected virtual void Dispose(bool disposing)
        {
            if (!this._disposed)
            {
                if (disposing && RadioState.isConnected)
                {
                    this.Disconnect();
                }
                isRunning = false;

                this._disposed = true;
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        private RadioData RadioState { get; set; }
        private RadioData RadioSetState { get; set; }
        private RadioConfig RadioConfig { get; set; }
        #region " Public Methods "
        public LDG(RadioConfig _config, RadioData _RadioState, RadioData _RadioSetState)
        {
            RadioConfig = _config;
            this.RadioState = _RadioState;
            this.RadioSetState = _RadioSetState;
            _customNames = CommaSeparatedValues.Split(_config.GetValue("Names"));
            // Set component name and version numbers
            this.RadioState.id = "LDG";
            this.RadioState.version = "0.3";
            this.RadioState.radio = "LDG";
            isRunning = true;
            // The thread starts at once; the port opens only when RadioSetState.connect is set.
            MonitorForSetRequests();
        }

        ~LDG()
        {
            Dispose(true);
        }
        #endregion
        #region " Helper Methods "

        /// <summary>
        /// Returns the custom name if it exists, else the name defined in defaultList
        /// </summary>
        /// <param name="defaultList"></param>
        /// <param name="defaultName"></param>
        /// <returns></returns>
        private string GetCustomName(string defaultList, string defaultName)
        {
            // If no custom names exist, return the default name. IF a custom name exists for the list element,
            // Use it, else default to the default list.                
            if (_customNames.Length > 0 && _customNames.Length > CommaSeparatedValues.KeyFrom(defaultList, defaultName))
            {
                return _customNames[CommaSeparatedValues.KeyFrom(defaultList, defaultName)];
            }
            else
            {
                return defaultName;
            }
        }

        /// <summary>
        /// Returns name by key with custom name mapped over default names.
        /// </summary>
        /// <param name="defaultList"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        private string GetCustomNameFromKey(string defaultList, int key)
        {
            return GetCustomName(defaultList, CommaSeparatedValues.ElementAt(defaultList, key));
        }

        /// <summary>
        /// Given a custom name, find the associated element number
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        private int GetKeyFromCustomName(string name)
        {
            // key always equals x. With no match the result is the number of default names (10),
            // which matches no SetButton case, so nothing is sent. With duplicate custom names,
            // the first position wins.
            int key = 0;
            for (int x = 0, loopTo = CommaSeparatedValues.Count(defaultNames) - 1; x <= loopTo; x++)
            {
                if (GetCustomNameFromKey(defaultNames, x) == name)
                {
                    return key;
                }

                key += 1;
            }

            return key;
        }

        /// <summary>
        /// As we override names in our custom list, we update the button string
        /// to support custom built name lists.
        /// </summary>
        /// <returns></returns>
        private string BuildButtonsList()
        {
            // Default order is kept, so each name's position is its function key.
            StringBuilder sb = new StringBuilder();
            int key = 0;
            var strArray = CommaSeparatedValues.Split(defaultNames);
            foreach (var s in strArray)
            {
                sb.Append(GetCustomName(defaultNames, s) + ",");
                key += 1;
            }

            return sb.ToString().TrimEnd(',');
        }

        private void InitDriverFeatures()
        {
            RadioState.buttons = BuildButtonsList();
            // Only missing names are added with "0", so existing states survive a reconnect.
            AddItemsToList(RadioState.buttons, RadioState.button);
        }
        #endregion

        /// <summary>
        /// Thread to constantly scan for changes to data - if any is found, set
        /// the appropriate state using the associated LDG command
        /// </summary>
        private void MonitorForSetRequests()
        {
            // Connect and close requests are served before dirty items, one per pass. Requests
            // made while the port is closed stay dirty until it opens.
            Thread t = new Thread(delegate ()
                {
                    while (isRunning)
                    {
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
                        else if (isRunning && (com != null) && com.IsOpen && RadioSetState.IsDirty)
                        {
                            List<string> dirtyList = RadioSetState.GetDirty();
                            try
                            {
                                for (int i = 0; i <= dirtyList.Count - 1; i += 1)
                                {
                                    if (isRunning && (com != null) && com.IsOpen)
                                    {
                                        if (dirtyList[i] == "frequency")
                                        {
                                            if (Numeric.IsNumeric(RadioSetState.frequency))
                                            {
                                                lock (comLock)
                                                {
                                                    // The frequency is zero-padded to 11 digits, e.g.
                                                    // "14074000" becomes "FA00014074000;". It is sent
                                                    // only when numeric.
                                                    com.Send("FA" + RadioSetState.frequency.PadLeft(11, '0') + ";");
                                                }

                                                Thread.Sleep(100);
                                            }
                                        }
                                        else if (dirtyList[i] == "button")
                                        {
                                            var dirtyButtons = RadioSetState.GetDirtyButtons();
                                            for (int b = 0; b <= dirtyButtons.Count - 1; b += 1)
                                            {
                                                if (RadioState.button.ContainsKey(dirtyButtons[b]))
                                                {
                                                    lock (comLock)
                                                    {
                                                        // SetButton's own SendSync and WakeTuner take
                                                        // comLock again on this thread; C# lock is
                                                        // re-entrant, so this does not block.
                                                        SetButton(dirtyButtons[b], RadioSetState.button[dirtyButtons[b]]);
                                                    }
                                                    // Some functions cannot be cleared back to zero or off, and vice versa, so
                                                    // refresh the radio state buttons with the radio buttons - overwriting set buttons! 
                                                    // Get the nominal function key 
                                                    int buttonFunctionKey = GetKeyFromCustomName(dirtyButtons[b]);
                                                    // Keys above 5 are momentary and are turned off again, the others keep the requested state
                                                    if (buttonFunctionKey > 5)
                                                        RadioState.button[dirtyButtons[b]] = "0";
                                                    else
                                                        RadioState.button[dirtyButtons[b]] = RadioSetState.button[dirtyButtons[b]];

                                                    // Flagged after the overwrite, so the client
                                                    // receives the value actually kept, which may differ
                                                    // from the one requested. A name with no match
                                                    // returns key 10 and is also reset to "0".
                                                    RadioState.FlagDirtyButton(dirtyButtons[b]);
                                                }
                                            }
                                        }
                                    }
                                }

                                // Reached only if every item went through. An exception skips
                                // this, so the same dirty set is tried again on the next pass.
                                RadioSetState.ClearDirty();
                            }
                            catch
                            {
                            }
                        }
                        else
                        {
                            Thread.Sleep(100);
                        }
                    }
                }
            )
            { IsBackground = true, Priority = ThreadPriority.Normal };
            // A background thread does not keep the process alive.
            t.Start();
        }

        /// <summary>
        /// For each of our commands are tuplets (device,command) we add the name
        /// and a value to the dictionary we use to talk with the dyna client
        /// </summary>
        /// <param name="list"></param>
        /// <param name="addto"></param>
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
        /// This is the primary switch function - issue the command (as per switch type)
        /// and send it down the serial port to operate the relays.
        /// </summary>
        /// <param name="Name"></param>
        /// <param name="Data"></param>
        private void SetButton(string Name, string Data)
        {
            if ((com != null) && com.IsOpen)
            {
                if (SendSync())
                {
                    // 0 - ANT1
                    // 1 - ANT2
                    // 2 - BYP
                    // 3 - AUTO
                    int buttonKey = GetKeyFromCustomName(Name);
                    // Old results are cleared before every command, so only a reply to this
                    // command can set a result button.
                    ClearResultButtons();
                    WakeTuner();
                    switch (buttonKey)
                    {
                        // Both antenna keys send the same " A", so the command goes out only when
                        // the requested antenna is not already marked on. Any other request is
                        // written back into RadioSetState so the current antenna stays shown.
                        case 0:
                            {
                                // Antenna 1
                                if ((Data == "1") && !Numeric.ToBool(RadioState.button[GetCustomNameFromKey(defaultNames, 0)]))
                                {
                                    // Only write to port if required
                                    com.Send(" A");
                                }
                                else
                                {
                                    // If we want off, ensure we keep it on.
                                    RadioSetState.button[GetCustomNameFromKey(defaultNames, 0)] = RadioState.button[GetCustomNameFromKey(defaultNames, 0)];
                                }

                                break;
                            }

                        case 1:
                            {
                                // Antenna 2
                                if ((Data == "1") && !Numeric.ToBool(RadioState.button[GetCustomNameFromKey(defaultNames, 1)]))
                                {
                                    // Only write to port if required
                                    com.Send(" A");
                                }
                                else
                                {
                                    // If we want off, ensure we keep it on.
                                    RadioSetState.button[GetCustomNameFromKey(defaultNames, 1)] = RadioState.button[GetCustomNameFromKey(defaultNames, 1)];
                                }

                                break;
                            }

                        case 2:
                            {
                                // Bypass - we can always send it, because we cannot read the bypass button status (it is set implied when no others are)
                                com.Send(" P");
                                break;
                            }

                        case 3:
                            {
                                // Auto-Tune - we can always send it, as its not really a toggle function
                                com.Send(" C");
                                break;
                            }

                        case 4:
                            {
                                // Manual-Tune - we can always send it because we don't get action on the 
                                // receive buffer, and we cannot set the flag for manual mode ourselves
                                EnterManualTuneMode = true;
                                // The flag is set before sending because the reply is handled on
                                // the DataReceived thread, which must already see it.
                                com.Send(" M");
                                break;
                            }

                        case 5:
                            {
                                // Clearing the flag lets the following T, M or F reply be read as
                                // a tune result.
                                EnterManualTuneMode = false;
                                com.Send(" T");
                                break;
                            }

                        case 6:
                            {
                                EnterManualTuneMode = false;
                                com.Send(" F");
                                break;
                            }
                    }
                }
            }
        }

        private void ClearResultButtons()
        {
            // After pressing each button clear the previously set result button state
            RadioState.button[GetCustomNameFromKey(defaultNames, 7)] = "0";
            RadioState.FlagDirtyButton(GetCustomNameFromKey(defaultNames, 7));
            RadioState.button[GetCustomNameFromKey(defaultNames, 8)] = "0";
            RadioState.FlagDirtyButton(GetCustomNameFromKey(defaultNames, 8));
            RadioState.button[GetCustomNameFromKey(defaultNames, 9)] = "0";
            RadioState.FlagDirtyButton(GetCustomNameFromKey(defaultNames, 9));
        }

        /// <summary>
        /// Setup serial port.
        /// Send sync command and check for responses from ldg tuner to ensure we are conected. Once we are connected
        /// we will set up our receive buffer for data.
        /// </summary>
        /// <returns></returns>
        private bool Connect()
        {
            try
            {
                // Port settings are fixed here; the baud rate is not read from the config. A
                // failure building the port returns false with no message.
                com = new ComPort(RadioConfig.SerialPort);
                com.BaudRate = 38400;
                com.Handshake = Handshake.None;
                com.Parity = Parity.None;
                com.RtsEnable = false;
                com.DtrEnable = false;
                com.ReadTimeout = 1000;
                com.WriteTimeout = 1000;

            }
            catch (Exception)
            {
                return false;
            }

            // Open if not alreday open
            try
            {
                if (!com.IsOpen)
                    com.Open();
            }
            catch (Exception ex)
            {
                // com stays set but closed after a failed open.
                RadioState.FlagInfo("Serial Port Exeption: " + ex.Message);
                return false;
            }

            // Button names are created before the handshake, so they exist even when the
            // connection attempt fails.
            InitDriverFeatures();
            int connectRetries = 0;
            // Success means the reply contained "2", the same token ProcessData reads as antenna 2
            // selected. That is why antenna 2 is marked on below. SendAndReadLdg returns "" on a
            // failed sync, which counts as a miss.
            while ((SendAndReadLdg(" A").Contains("2") == false) && connectRetries < 5)
            {
                System.Threading.Thread.Sleep(300);
                com.ReadAllBytes();
                connectRetries += 1;
            }

            if (connectRetries >= 5)
            {
                RadioState.isConnected = false;
                RadioState.FlagInfo("Unable to Connect to LDG Switch");
                Disconnect();
                return false;
            }
            else
            {
                // Attach the handler AFTER the sync test, otherwise the events will be raised during
                // sync functions and the dataprocessor will be in the wrong state.
                com.DataReceived += com_DataReceived;
                // Lets Disconnect detach the handler only when it was attached.
                dataRXEventAttached = true;

                // The client re-reads identity and the button list after each connect.
                RadioState.FlagDirty("id");
                RadioState.FlagDirty("version");
                RadioState.FlagDirty("radio");
                RadioState.FlagDirty("buttons");

                RadioState.button[GetCustomNameFromKey(defaultNames, 0)] = "0";
                RadioState.button[GetCustomNameFromKey(defaultNames, 1)] = "1";
                RadioState.FlagDirtyButton(GetCustomNameFromKey(defaultNames, 0));
                RadioState.FlagDirtyButton(GetCustomNameFromKey(defaultNames, 1));
                // Resync after the handshake so the mode commands below start from a flushed
                // buffer.
                SendSync();

                // Check that the ldg switch is in manual mode, it might not be if user activated a different
                // bank preset. So we'll force the switch into manual tune by send the letter M, and then put it
                // back into Bypassed mode by sending P.
                WakeTuner();
                // Without the flag, the "M" reply would be taken as Tune OK instead of manual
                // mode.
                EnterManualTuneMode = true;
                com.Send(" M");
                System.Threading.Thread.Sleep(250);
                // The port is resynced after the mode change so the bypass command starts from a
                // known buffer.
                SendSync();
                WakeTuner();
                // The session ends in bypass; the "P" reply then marks Bypass on through
                // ProcessData.
                com.Send(" P");
                RadioState.isConnected = true;
                RadioState.FlagInfo("Connected LDG Switch");
                return true;
            }
        }

        /// <summary>
        /// Issue a command and return the result in the receive buffer.
        /// </summary>
        /// <param name="_data"></param>
        /// <returns></returns>
        private string SendAndReadLdg(string _data)
        {
            string result = "";

            // The lock spans sync, wake, send and read so that no other sender interleaves between
            // the command and its reply.
            lock (comLock)
            {
                if (SendSync())
                {
                    WakeTuner();
                    com.Send(_data);
                    System.Threading.Thread.Sleep(250);
                    // Only what arrived within the fixed 250 ms is returned; later bytes are
                    // flushed by the next sync.
                    result = com.ReadExisting();
                }
            }

            return result;
        }

        /// <summary>
        /// We need to wake up the LDG tuner by sending 10 spaces.
        /// </summary>
        private void WakeTuner()
        {
            // Ten spaces 5 ms apart take at least 50 ms. The lock is re-entrant when called from
            // SendSync or SendAndReadLdg.
            lock (comLock)
            {
                for (int i = 0; i < 10; i++)
                {
                    com.Send(" ");
                    System.Threading.Thread.Sleep(5);
                }
            }
        }

        /// <summary>
        /// Send the sync command to get the radio state. This ensures that the 
        /// switch is fully synced with our driver state.
        /// </summary>
        /// <returns></returns>
        private bool SendSync()
        {
            string dataResult = "";
            lock (comLock)
            {
                WakeTuner();
                // Stale bytes are flushed before " Z" so that they cannot join the text compared
                // below.
                com.ReadAllBytes();
                // syncronize values with the LDG tuner.
                com.Send(" Z");
                int syncRetries = 0;
                // Chunks are appended with spaces stripped, for at most 10 reads 25 ms apart
                // (about 250 ms). Sync succeeds only if the result equals the expected string
                // exactly, so any stray extra byte fails it.
                while (dataResult != "000000000000000AzAz" && syncRetries < 10)
                {
                    dataResult += com.ReadExisting().Trim(' ');
                    System.Threading.Thread.Sleep(25);
                    syncRetries += 1;
                }
            }

            // On failure callers skip their command; SetButton sends nothing.
            if (dataResult.Trim(' ') != "000000000000000AzAz")
            {
                RadioState.FlagInfo("\nFailed to Sync Serial Port buffer.");
                return false;
            }

            // A fixed 250 ms pause follows every successful sync before the next command.
            System.Threading.Thread.Sleep(250);
            return true;
        }

        private void Disconnect()
        {
            // Runs once, guarded by isRunning. Clearing it also ends the monitor thread and the
            // DataReceived loop, so no later connect request is served.
            if (isRunning)
            {
                isRunning = false;

                if ((com != null) && (dataRXEventAttached))
                {
                    dataRXEventAttached = false;
                    // The handler is detached before Close so no read runs against a closing port.
                    com.DataReceived -= com_DataReceived;
                }

                try
                {
                    if ((com != null) && (com.IsOpen))
                        com.Close();
                    com = null;
                }
                catch (Exception)
                {
                    com = null;
                }

                if ((RadioState != null))
                    RadioState.isConnected = false;
            }
        }


        /// <summary>
        /// Capture data as it comes in on the receive buffer, and check for switch change state. We
        /// then issue actions if appropriate.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void com_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // No point going any further if the driver is no longer running
            string data = "";
            // Drains chunk by chunk while bytes remain. The lock is taken per chunk so the monitor
            // thread can send between chunks. Exceptions are reported and the loop continues.
            while (isRunning && com.IsOpen && com.BytesToRead > 0)
            {
                lock (comLock)
                {
                    try
                    {
                        data = com.ReadExisting();
                        if (data != "")
                            ProcessData(data);
                    }
                    catch (Exception ex)
                    {
                        RadioState.FlagInfo("Exception reading data :" + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Take button activty on the receive buffer and modify the state of the
        /// radio state buttons so they match the device / panel states
        /// </summary>
        /// <param name="data"></param>
        private void ProcessData(string data)
        {
            // Only the first matching token in a chunk is acted on, tested in this fixed order.
            // For example, a chunk holding both "1" and "P" is read as antenna 1 only. "M" means
            // manual mode only while EnterManualTuneMode is set and means Tune OK otherwise; "T"
            // and "F" are ignored while the flag is set.
            if (data.Contains("1"))
            {
                RadioState.FlagInfo("Antenna 1 Selected.");
                RadioState.button[GetCustomNameFromKey(defaultNames, 0)] = "1";
                RadioState.FlagDirtyButton(GetCustomNameFromKey(defaultNames, 0));
                RadioState.button[GetCustomNameFromKey(defaultNames, 1)] = "0";
                RadioState.FlagDirtyButton(GetCustomNameFromKey(defaultNames, 1));
            }
            else if (data.Contains("2"))
            {
                RadioState.FlagInfo("Antenna 2 Selected.");
                RadioState.button[GetCustomNameFromKey(defaultNames, 1)] = "1";
                RadioState.FlagDirtyButton(GetCustomNameFromKey(defaultNames, 1));
                RadioState.button[GetCustomNameFromKey(defaultNames, 0)] = "0";
                RadioState.FlagDirtyButton(GetCustomNameFromKey(defaultNames, 0));
            }
            else if (data.Contains("P"))
            {
                RadioState.FlagInfo("LDG Tuner in Bypass.");
                RadioState.button[GetCustomNameFromKey(defaultNames, 2)] = "1";
                RadioState.FlagDirtyButton(GetCustomNameFromKey(defaultNames, 2));
                RadioState.button[GetCustomNameFromKey(defaultNames, 3)] = "0";
                RadioState.FlagDirtyButton(GetCustomNameFromKey(defaultNames, 3));
                RadioState.button[GetCustomNameFromKey(defaultNames, 4)] = "0";
                RadioState.FlagDirtyButton(GetCustomNameFromKey(defaultNames, 4));
            }
            else if (data.Contains("A"))
            {
                RadioState.FlagInfo("LDG Tuner in Auto Mode.");
                RadioState.button[GetCustomNameFromKey(defaultNames, 3)] = "1";
                RadioState.FlagDirtyButton(GetCustomNameFromKey(defaultNames, 3));
                RadioState.button[GetCustomNameFromKey(defaultNames, 2)] = "0";
                RadioState.FlagDirtyButton(GetCustomNameFromKey(defaultNames, 2));
                RadioState.button[GetCustomNameFromKey(defaultNames, 4)] = "0";
                RadioState.FlagDirtyButton(GetCustomNameFromKey(defaultNames, 4));
            }
            else if (data.Contains("M") & EnterManualTuneMode)
            {
                // Reached once per " M" sent; clearing the flag makes the next "M" read as Tune
                // OK.
                RadioState.FlagInfo("LDG Tuner in Manual Mode.");
                RadioState.button[GetCustomNameFromKey(defaultNames, 4)] = "1";
                RadioState.FlagDirtyButton(GetCustomNameFromKey(defaultNames, 4));
                RadioState.button[GetCustomNameFromKey(defaultNames, 2)] = "0";
                RadioState.FlagDirtyButton(GetCustomNameFromKey(defaultNames, 2));
                RadioState.button[GetCustomNameFromKey(defaultNames, 3)] = "0";
                RadioState.FlagDirtyButton(GetCustomNameFromKey(defaultNames, 3));
                EnterManualTuneMode = false;
            }
            else if (data.Contains("T") && EnterManualTuneMode==false)
            {
                // A finished tune also clears the Memory Tune and Full Tune buttons.
                RadioState.FlagInfo("LDG Tuner: Tune Good");
                RadioState.button[GetCustomNameFromKey(defaultNames, 7)] = "1";
                RadioState.FlagDirtyButton(GetCustomNameFromKey(defaultNames, 7));
                RadioState.button[GetCustomNameFromKey(defaultNames, 8)] = "0";
                RadioState.FlagDirtyButton(GetCustomNameFromKey(defaultNames, 8));
                RadioState.button[GetCustomNameFromKey(defaultNames, 9)] = "0";
                RadioState.FlagDirtyButton(GetCustomNameFromKey(defaultNames, 9));
                RadioState.button[GetCustomNameFromKey(defaultNames, 5)] = "0";
                RadioState.FlagDirtyButton(GetCustomNameFromKey(defaultNames, 5));
                RadioState.button[GetCustomNameFromKey(defaultNames, 6)] = "0";
                RadioState.FlagDirtyButton(GetCustomNameFromKey(defaultNames, 6));
            }
            else if (data.Contains("M") && EnterManualTuneMode == false)
            {
                RadioState.FlagInfo("LDG Tuner: Tune OK");
                RadioState.button[GetCustomNameFromKey(defaultNames, 7)] = "0";
                RadioState.FlagDirtyButton(GetCustomNameFromKey(defaultNames, 7));
                RadioState.button[GetCustomNameFromKey(defaultNames, 8)] = "1";
                RadioState.FlagDirtyButton(GetCustomNameFromKey(defaultNames, 8));
                RadioState.button[GetCustomNameFromKey(defaultNames, 9)] = "0";
                RadioState.FlagDirtyButton(GetCustomNameFromKey(defaultNames, 9));
                RadioState.button[GetCustomNameFromKey(defaultNames, 5)] = "0";
                RadioState.FlagDirtyButton(GetCustomNameFromKey(defaultNames, 5));
                RadioState.button[GetCustomNameFromKey(defaultNames, 6)] = "0";
                RadioState.FlagDirtyButton(GetCustomNameFromKey(defaultNames, 6));
            }
            else if (data.Contains("F") && EnterManualTuneMode == false)
            {
                RadioState.FlagInfo("LDG Tuner: Tune Failed");
                RadioState.button[GetCustomNameFromKey(defaultNames, 7)] = "0";
                RadioState.FlagDirtyButton(GetCustomNameFromKey(defaultNames, 7));
                RadioState.button[GetCustomNameFromKey(defaultNames, 8)] = "0";
                RadioState.FlagDirtyButton(GetCustomNameFromKey(defaultNames, 8));
                RadioState.button[GetCustomNameFromKey(defaultNames, 9)] = "1";
                RadioState.FlagDirtyButton(GetCustomNameFromKey(defaultNames, 9));
                RadioState.button[GetCustomNameFromKey(defaultNames, 5)] = "0";
                RadioState.FlagDirtyButton(GetCustomNameFromKey(defaultNames, 5));
                RadioState.button[GetCustomNameFromKey(defaultNames, 6)] = "0";
                RadioState.FlagDirtyButton(GetCustomNameFromKey(defaultNames, 6));

            }
        }
    }
}
