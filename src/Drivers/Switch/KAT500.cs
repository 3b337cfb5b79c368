/*
 * Drives a KAT500 antenna tuner over a serial port and exposes it as a set of named buttons. The
 * constructor fills the identity fields and starts a background thread that watches RadioSetState.
 * A connect request opens the port and checks that the device answers "I;" with text containing
 * "kat500", trying up to three times. It then attaches the receive handler and starts a polling
 * thread that sends query commands. Replies are read up to each ";" and passed to ProcessData,
 * which writes button values into RadioState and flags the ones that changed. Requested button
 * changes become commands in SetButton. comLock serializes port access across threads, and
 * clearing isRunning ends every loop.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;

namespace IXVALIN.Drivers.Switch
{
    /// <summary>
    /// Switch 'driver'
    /// </summary>
    public class KAT500 : IDisposable
    {
        /* Flag: Has Dispose already been called? */
        private bool _disposed = false;
        /// <summary>
        /// Read by the monitor thread, the polling thread and the receive handler. Only the
        /// constructor sets it true, so once Disconnect or Dispose clears it, this instance stops
        /// watching for connect requests.
        /// </summary>
        private volatile bool isRunning;
        /// <summary>
        /// Null until Connect runs and set back to null by Disconnect; every use checks for null
        /// and IsOpen because several threads share it.
        /// </summary>
        private ComPort com;

        private object comLock = new Object();    /* Object used as a lock. 'lock()' on this object whenever you use data that cannot be accessed simulatenously */
        /// <summary>
        /// Step counter for Poll; Poll itself traces how it advances.
        /// </summary>
        private int iPoll = 0;    /* Used to cycle which data item to request from the tuner - see per cycle actions */

        /// <summary>
        /// Each name's position is the button key used by SetButton and ProcessData: 0 Tune, 1 to 3
        /// the modes Auto, Manual and Bypass, 4 to 6 the antennas, 7 the fault flag and 8 power.
        /// </summary>
        private string defaultNames = "Tune,AUTO,MAN,BYP,Ant1,Ant2,Ant3,Fault,PWR";
        /// <summary>
        /// Records whether com_DataReceived is subscribed, so Disconnect removes the handler only
        /// once.
        /// </summary>
        private bool dataRXEventAttached = false;

        // Implement IDisposable.
        protected virtual void Dispose(bool disposing)
        {
            // Later calls do nothing once the first call has set _disposed.
            if (!this._disposed)
            {
                // The port is closed only on an explicit dispose and only when the device reported
                // itself connected.
                if (disposing && RadioState.isConnected)
                {
                    this.Disconnect();
                }
                // Cleared even when never connected, so the monitor thread started by the
                // constructor also ends.
                isRunning = false;
                _disposed = true;
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// RadioState is what the driver reports and RadioSetState is what callers request. The
        /// driver reads and clears the flags on RadioSetState, and writes and flags values on
        /// RadioState.
        /// </summary>
        private RadioData RadioState { get; set; }
        private RadioData RadioSetState { get; set; }
        private RadioConfig RadioConfig { get; set; }

        /// <summary>
        /// Constructor for interfacing with KAT500 ATU
        /// </summary>
        /// <param name="_config">The configuration holding the COM port, baud rate and custom names</param>
        /// <param name="_RadioState">The current state of the device</param>
        /// <param name="_RadioSetState">The requested state of the device</param>
        public KAT500(RadioConfig _config, RadioData _RadioState, RadioData _RadioSetState)
        {
            RadioConfig = _config;

            RadioState = _RadioState;
            RadioSetState = _RadioSetState;

            // The configured "Names" list renames the default buttons by position; see
            // GetCustomName.
            _customNames = CommaSeparatedValues.Split(_config.GetValue("Names"));


            // Initialise the State and device information  
            // Properties : 
            // State - name, version, connect status
            RadioState.id = "KAT500";
            RadioState.version = "0.3";
            RadioState.radio = "KAT500";

            // Must be set before the monitor thread starts, or its loop would exit at once.
            isRunning = true;

            // No port is opened here; connecting waits until a caller sets RadioSetState.connect.
            MonitorForSetRequests();
        }


        ~KAT500()
        {
            Dispose(true);
        }

        private string[] _customNames;

        /// <summary>
        /// Takes the value KeyFrom gives for defaultName within defaultList and uses it as an index
        /// into _customNames. The custom name is returned only when the config supplied enough
        /// names to reach that index; otherwise the default name stands.
        /// </summary>
        private string GetCustomName(string defaultList, string defaultName)
        {
            if (_customNames.Length > 0 && _customNames.Length > CommaSeparatedValues.KeyFrom(defaultList, defaultName)) return _customNames[CommaSeparatedValues.KeyFrom(defaultList, defaultName)];

            return defaultName;
        }

        /// <summary>
        /// Turns a button position into its display name by taking the key-th default name and
        /// passing it through GetCustomName. This lets ProcessData and Poll address buttons by
        /// position even after renaming.
        /// </summary>
        private string GetCustomNameFromKey(string defaultList, int key)
        {
            return GetCustomName(defaultList, CommaSeparatedValues.ElementAt(defaultList, key));
        }

        /// <summary>
        /// Reverse lookup that compares each position's display name with name and returns the
        /// first match. When nothing matches it returns the count of default names (9 here), which
        /// matches no case in SetButton, so no command is sent.
        /// </summary>
        private int GetKeyFromCustomName(string name)
        {
            int i = 0;
            for (int iList = 0; iList < CommaSeparatedValues.Count(defaultNames); iList++)
            {
                if (GetCustomNameFromKey(defaultNames, iList) == name) return i;

                i++;
            }

            return i;
        }

        /// <summary>
        /// Produces the comma-separated display names in default order, with the trailing comma
        /// trimmed.
        /// </summary>
        private string BuildButtonsList()
        {
            StringBuilder builder = new StringBuilder();
            string[] strings = CommaSeparatedValues.Split(defaultNames);
            int i = 0;
            foreach(string s in strings)
            {
                builder.Append(GetCustomName(defaultNames, s) + ",");
                i++;
            }

            return builder.ToString().TrimEnd(new char[] { ',' });
        }

        /// <summary>
        /// Must run on connect before anything reads RadioState.button by name. The SortedList
        /// indexer throws for a missing key, and ProcessData and Poll index it directly.
        /// </summary>
        private void InitDriverFeatures()
        {
            RadioState.buttons = BuildButtonsList();

            // Adds each button with value "0" only if it is absent, so existing values are kept.
            AddItemsToList(RadioState.buttons, RadioState.button);
        }

        private void MonitorForSetRequests()
        {
            // Connect and close requests take priority over pending changes. Each request flag is
            // cleared before acting, so it is handled once even if the action fails.
            Thread MonitorForSetRequestsThread = new Thread(() =>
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
                    else if (isRunning && com != null && com.IsOpen && RadioSetState.IsDirty)
                    {
                        List<string> dirty = RadioSetState.GetDirty();

                        try
                        {
                            for (int i = 0; i < dirty.Count; i++)
                            {
                                // Checked again for each item because Dispose on another thread
                                // can close the port while the list is being worked through.
                                if (isRunning && com != null && com.IsOpen)
                                {
                                    if (dirty[i] == "frequency")
                                    {
                                        // The frequency is sent zero-padded to 11 digits, for
                                        // example "7100000" becomes "FA00007100000;". Non-numeric
                                        // values are skipped.
                                        if (Numeric.IsNumeric(RadioSetState.frequency))
                                        {
                                            lock (comLock)
                                            {
                                                com.Send("FA" + RadioSetState.frequency.PadLeft(11, '0') + ";");
                                            }
                                            // Spaces consecutive commands to the device by 100 ms.
                                            Thread.Sleep(100);
                                        }
                                    }
                                    else if (dirty[i] == "button")
                                    {
                                        // Buttons missing from RadioState.button are skipped, but
                                        // ClearDirty below still drops them.
                                        List<string> dirtyButtons = RadioSetState.GetDirtyButtons();
                                        for (int db = 0; db < dirtyButtons.Count; db++)
                                        {
                                            if (RadioState.button.ContainsKey(dirtyButtons[db]))
                                            {
                                                lock (comLock)
                                                {
                                                    // Held under comLock so the command cannot
                                                    // interleave with polling sends or with reads in the
                                                    // receive handler.
                                                    SetButton(dirtyButtons[db], RadioSetState.button[dirtyButtons[db]]);
                                                }
                                                // RadioState takes the requested value at once; a
                                                // later reply handled by ProcessData overwrites it
                                                // with what the device reports.
                                                RadioState.button[dirtyButtons[db]] = RadioSetState.button[dirtyButtons[db]];
                                                RadioState.FlagDirtyButton(dirtyButtons[db]);
                                            }
                                        }
                                    }
                                }
                            }

                            // Skipped if anything above throws, because the empty catch swallows
                            // it. The changes then stay dirty and are retried on the next pass.
                            RadioSetState.ClearDirty();
                        }
                        catch { }
                    }
                    else
                    {
                        Thread.Sleep(100);
                    }
                }
            });
            // As a background thread it does not keep the process alive.
            MonitorForSetRequestsThread.IsBackground = true;
            MonitorForSetRequestsThread.Priority = ThreadPriority.Normal;
            MonitorForSetRequestsThread.Start();
        }

        // Helper Functions

        private void AddItemsToList(string list, SortedList<string, string> addto)
        {
            // Adds each item of list to addto with value "0", leaving existing keys and values
            // untouched.
            for (int i = 0; i < RadioState.GetListCount(list); i++)
            {
                if (!addto.ContainsKey(RadioState.GetItemByKey(list, i)))
                {
                    addto.Add(RadioState.GetItemByKey(list, i), "0");
                }
            }
        }

        // Set State :

        private void SetButton(string Name, string Data)
        {
            if (com != null && com.IsOpen)
            {
                // Maps the button's position to its command; the comments on the defaultNames
                // field give the position meanings.
                int ibutton = GetKeyFromCustomName(Name);
                switch (ibutton)
                {
                    case 0:
                        com.Send("FT;");    // start tuning
                        break;

                    case 1:
                        com.Send("MDA;");   // set mode = Auto
                        break;
                    case 2:
                        com.Send("MDM;");   // set mode = Manual
                        break;
                    case 3:
                        com.Send("MDB;");   // set mode = Bypass
                        break;

                    case 4:
                        com.Send("AN1;");   // switch to antenna 1
                        break;
                    case 5:
                        com.Send("AN2;");   // switch to antenna 2
                        break;
                    case 6:
                        com.Send("AN3;");   // switch to antenna 3
                        break;

                    case 7:
                        com.Send("FLTC;");   // clear fault
                        break;

                    // Data is inserted verbatim, so a value of "1" sends "PS1;".
                    case 8:
                        {
                            // Power is 0,1,2 for Low, Medium, High
                            com.Send("PS" + Data + ";");
                        }
                        break;
                }
            }
        }


        /// <summary> 
        /// Connect to the device
        /// </summary>
        private bool Connect()
        {

            // If the port object cannot be configured, Connect returns false without flagging an
            // error.
            try
            {
                // Start Serial Connections
                com = new ComPort(RadioConfig.SerialPort);
                com.BaudRate = RadioConfig.SerialBaudRate;
                com.Handshake = Handshake.None;
                com.Parity = Parity.None;
                com.RtsEnable = false;
                com.DtrEnable = false;
                // The 1000 ms read timeout bounds each ReadTo in the receive handler.
                com.ReadTimeout = 1000;
                com.WriteTimeout = 1000;
            }
            catch (Exception e)
            {
                return false;
            }

            #region Open Serial Port

            try
            {
                // An open failure is reported through FlagError and the connection is abandoned.
                if (!com.IsOpen) com.Open();
            }
            catch (Exception e)
            {
                // Something really bad happened
                RadioState.FlagError("Serial Port Fatal Exception -> " + e.Message);
                return false;
            }


            #endregion

            // Init all the custom device aware items
            InitDriverFeatures();

            // Send a few delimiters to get rid of a potential garbage start in the ATU's command buffer
            com.Send(";");
            Thread.Sleep(50);   // but don't immediately come back with commands after the delimiter character
            com.Send(";");
            Thread.Sleep(50);   // but don't immediately come back with commands after the delimiter character
            com.Send(";");
            Thread.Sleep(50);   // but don't immediately come back with commands after the delimiter character
            com.Send(";");
            Thread.Sleep(50);   // but don't immediately come back with commands after the delimiter character
            // Called before each identification query so that output provoked by the delimiters is
            // not mixed into the reply being checked.
            com.ReadAllBytes();
            // Expect to find KAT500 Here
            if (!com.SendAndReadTo("I;", ";", 500).ToLower().Contains("kat500"))
            {
                // Second of three identification attempts. Each sends "I;" and waits up to 500 ms
                // for a reply ending in ";", matched case-insensitively.
                Thread.Sleep(50);   // but don't immediately come back with commands after the delimiter character
                com.ReadAllBytes();
                // Expect to find KAT500 Here
                if (!com.SendAndReadTo("I;", ";", 500).ToLower().Contains("kat500"))
                {
                    Thread.Sleep(50);   // but don't immediately come back with commands after the delimiter character
                    com.ReadAllBytes();
                    // Expect to find KAT500 Here
                    if (!com.SendAndReadTo("I;", ";", 500).ToLower().Contains("kat500"))
                    {
                        // Disconnect and post a connection failed against the radio
                        Disconnect();
                        // Disconnect clears isRunning, so after a failed identification the
                        // monitor thread also stops.
                        return false;
                    }
                }
            }


            // Attached only after identification, so the synchronous SendAndReadTo reads do not
            // compete with the handler for the same bytes.
            com.DataReceived += new SerialDataReceivedEventHandler(com_DataReceived);

            dataRXEventAttached = true;	// trying to mitigate a potential exception on comm port 'OnEvent' shutdown.

            #region Transceiver Online : Initialise State and Settings

            // Must be true before the polling thread starts, because its loop exits as soon as
            // isConnected is false.
            RadioState.isConnected = true;

            RadioState.FlagInfo("Connected KAT500 Switch");

            #endregion

            // Background polling thread; it ends when the connection state or isRunning changes,
            // not by being joined.
            Thread t = new Thread(new ThreadStart(PollingThread));
            t.Name = "KAT500_Polling_Thread";
            t.Priority = ThreadPriority.Normal;
            t.IsBackground = true;
            t.Start();

            return true;
        }

        /// <summary>
        /// Disconnect the KAT500
        /// </summary>
        private void Disconnect()
        {
            // Guarded by isRunning, so a second call does nothing. Clearing it ends the monitor,
            // polling and receive loops.
            if (isRunning)
            {
                isRunning = false;

                if (com != null)
                {
                    if (dataRXEventAttached)
                    {
                        dataRXEventAttached = false;
                        // Removal works with a new delegate instance because delegates compare
                        // equal on target and method.
                        com.DataReceived -= new SerialDataReceivedEventHandler(com_DataReceived);
                    }
                }

                try
                {
                    // com ends up null whether or not Close throws.
                    if (com != null && com.IsOpen) com.Close();
                    com = null;
                }
                catch (Exception e)
                {
                    com = null;
                }

                if (RadioState != null) RadioState.isConnected = false;
            }
        }

        /// <summary>
        /// Runs on the serial port's event thread. While bytes remain it reads one reply up to ";"
        /// (the delimiter is stripped, so "AN2;" arrives as "AN2") and processes it under comLock.
        /// A timeout on a partial reply is ignored; other exceptions are reported as info and the
        /// loop continues.
        /// </summary>
        private void com_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            String strRx = "";

            while (isRunning && com.IsOpen && com.BytesToRead > 0)
            {
                lock (comLock)
                {
                    try
                    {
                        strRx = com.ReadTo(";"); // ";" delimiter type for Kenwood

                        ProcessData(strRx);
                    }
                    catch (TimeoutException) { }
                    catch (Exception ex)
                    {
                        RadioState.FlagInfo("Exception reading data :" + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Updates button values from one reply. Only values that actually change are written and
        /// flagged, so repeated poll replies raise no change events.
        /// </summary>
        private void ProcessData(string data)
        {
            if (data.StartsWith("FLT"))
            {
                // Any fourth character other than '0' counts as a fault: "FLT0" sets the fault
                // button to "0", "FLT3" sets it to "1".
                if (data[3] != '0')
                {
                    if (RadioState.button[GetCustomNameFromKey(defaultNames, 7)] != "1")
                    {
                        RadioState.button[GetCustomNameFromKey(defaultNames, 7)] = "1";
                        RadioState.FlagDirtyButton(GetCustomNameFromKey(defaultNames, 7));
                    }
                }
                else
                {
                    if (RadioState.button[GetCustomNameFromKey(defaultNames, 7)] != "0")
                    {
                        RadioState.button[GetCustomNameFromKey(defaultNames, 7)] = "0";
                        RadioState.FlagDirtyButton(GetCustomNameFromKey(defaultNames, 7));
                    }
                }

            }
            else if (data.StartsWith("FT"))
            {
                // Hot tuning

                if (RadioState.button[GetCustomNameFromKey(defaultNames, 0)] != "0")
                {
                    // Any reply starting with "FT" resets the Tune button to "0".
                    RadioState.button[GetCustomNameFromKey(defaultNames, 0)] = "0";
                    RadioState.FlagDirtyButton(GetCustomNameFromKey(defaultNames, 0));
                }
            }
            else if (data.StartsWith("AN"))
            {
                // The antenna digit plus 3 gives the button position, for example "AN2" gives 2 +
                // 3 = 5, which is Ant2.
                int index = Numeric.ToInt(data[2].ToString()) + 3; // 4
                // Antenna buttons act as a group: every position from 4 to 6 other than the
                // reported one is set to "0", and the reported one is set to "1".
                for (int i = 4; i <= 6; i++)
                {
                    if (i != index)
                    {
                        if (RadioState.button[GetCustomNameFromKey(defaultNames, i)] != "0")
                        {
                            RadioState.button[GetCustomNameFromKey(defaultNames, i)] = "0";
                            RadioState.FlagDirtyButton(GetCustomNameFromKey(defaultNames, i));
                        }
                    }
                }

                if (RadioState.button[GetCustomNameFromKey(defaultNames, index)] != "1")
                {
                    RadioState.button[GetCustomNameFromKey(defaultNames, index)] = "1";
                    RadioState.FlagDirtyButton(GetCustomNameFromKey(defaultNames, index));
                }
            }
            else if (data.StartsWith("MD"))
            {
                // The mode letters A, M and B map to positions 1, 2 and 3. Any other letter leaves
                // imode at 0, so all three mode buttons are cleared and position 0 (Tune) is set
                // to "1".
                int imode = 0;
                if (data.Substring(2, 1) == "A")
                    imode = 1;
                else if (data.Substring(2, 1) == "M")
                    imode = 2;
                else if (data.Substring(2, 1) == "B")
                    imode = 3;

                for (int i = 1; i <= 3; i++)
                {
                    if (i != imode)
                    {
                        if (RadioState.button[GetCustomNameFromKey(defaultNames, i)] != "0")
                        {
                            RadioState.button[GetCustomNameFromKey(defaultNames, i)] = "0";
                            RadioState.FlagDirtyButton(GetCustomNameFromKey(defaultNames, i));
                        }
                    }
                }

                if (RadioState.button[GetCustomNameFromKey(defaultNames, imode)] != "1")
                {
                    RadioState.button[GetCustomNameFromKey(defaultNames, imode)] = "1";
                    RadioState.FlagDirtyButton(GetCustomNameFromKey(defaultNames, imode));
                }
            }
            else if (data.StartsWith("PS") && data.Length > 2)
            {
                // Stores the third character as the power value, for example "PS1" stores "1".
                // Poll treats "1" as on.
                if (RadioState.button[GetCustomNameFromKey(defaultNames, 8)] != data.Substring(2, 1))
                {
                    RadioState.button[GetCustomNameFromKey(defaultNames, 8)] = data.Substring(2, 1);
                    RadioState.FlagDirtyButton(GetCustomNameFromKey(defaultNames, 8));
                }
            }
        }

        /// <summary>
        /// This thread polls the ATU for antenna, fault, mode and power state
        /// </summary>
        private void PollingThread()
        {
            // The loop condition is evaluated before, inside and after each pass. The thread exits
            // once the driver is disposed, stopped or no longer connected. Exceptions from Poll
            // are reported and polling continues after the 200 ms pause.
            bool repeat = !_disposed && isRunning && RadioState != null && RadioState.isConnected;

            while (repeat)
            {
                repeat = !_disposed && isRunning && RadioState != null && RadioState.isConnected;

                if (!repeat)
                    return;

                try
                {
                    if (com != null && com.IsOpen) Poll();
                }
                catch (Exception ex)
                {
                    RadioState.FlagInfo("Polling Exception Message: " + ex.Message);
                }

                Thread.Sleep(200);

                repeat = !_disposed && isRunning && RadioState != null && RadioState.isConnected;
            }
        }


        /// <summary>
        /// Performs one step of the poll cycle selected by iPoll.
        /// </summary>
        private void Poll()
        {
            switch (iPoll)
            {
                case 0:
                    RadioState.FlagDirty("id");
                    RadioState.FlagDirty("version");
                    RadioState.FlagDirty("radio");
                    RadioState.FlagDirty("buttons");
                    break;
                case 1:
                    // So poll for useful things when on, and once off poll for power, which allows you to turn back on.
                    if (RadioState.button[GetCustomNameFromKey(defaultNames, 8)] == "1")
                    {
                        // Each myComSend adds 100 ms, so this step takes about 400 ms while
                        // powered on, plus the polling thread's 200 ms pause.
                        myComSend("AN;");   // gets the antenna

                        myComSend("FLT;");  // gets the current fault

                        myComSend("MD;");  // gets the mode
                    }
                    myComSend("PS;");
                    break;
                default:
                    // Traced from 0: step 0 flags the identity fields and sets iPoll to 1, step 1
                    // queries and sets it to 2, and step 2 lands here, resetting to 0, which the
                    // increment turns into 1. After the first pass, query steps therefore
                    // alternate with idle steps, and the identity flags are raised only once.
                    iPoll = 0;
                    break;
            }
            iPoll++;
        }

        /// <summary>
        /// Sends one poll command when the port is open. The lock covers only the send; the 100 ms
        /// sleep happens outside it so the receive handler can read replies during the gap.
        /// </summary>
        private void myComSend(string data)
        {
            if (isRunning && com != null && com.IsOpen)
            {
                lock (comLock)
                {
                    com.Send(data);
                }
                Thread.Sleep(100);

            }
        }
    }
}
