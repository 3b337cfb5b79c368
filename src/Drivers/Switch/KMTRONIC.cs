/*
 * Drives an eight-relay KMTronic USB board over a serial port and exposes each relay as a named
 * button. Each command is three bytes: 0xFF, the relay number 1 to 8, and 0x00 for off or 0x01 for
 * on. No replies are read, so RadioState reflects the commands sent. A background thread watches
 * RadioSetState for connect, close and button requests. Connect switches all eight relays off and
 * then relay 1 on. Unless switches are independent, the first MutuallyExclusiveNumber relays form
 * a group in which switching one on switches the others off, and switching the active one off is
 * refused.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace IXVALIN.Drivers.Switch
{
    /// <summary>
    /// Switch 'driver'
    /// </summary>
    public class KMTRONIC : IDisposable
    {
        private bool _disposed = false;
        /// <summary>
        /// Cleared by Disconnect or Dispose, which ends the monitor thread; only the constructor
        /// sets it true.
        /// </summary>
        private volatile bool isRunning;
        private ComPort com;

        /// <summary>
        /// Repeated calls do nothing after the first. The port is closed only on an explicit
        /// dispose while connected.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this._disposed)
            {
                if (disposing && RadioState.isConnected)
                {
                    this.Disconnect();
                }
                isRunning = false;
                _disposed = true;
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        private RadioData RadioState { get; set; }
        private RadioData RadioSetState { get; set; }
        private RadioConfig RadioConfig { get; set; }

        /////////////////////////////////////////////////////////////////////////////////
        /////////////////////////////////////////////////////////////////////////////////
        //////                       Constructor Functions                     //////////
        /////////////////////////////////////////////////////////////////////////////////
        /////////////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Constructor for interfacing with KMTronic USB Switch
        /// </summary>
        /// <param name="_config">The configuration holding the COM port, baud rate and custom names</param>
        /// <param name="_RadioState">The current state of the device</param>
        /// <param name="_RadioSetState">The requested state of the device</param>
        /// <param name="_independentSwitches">True if the relays switch independently of each other</param>
        /// <param name="_mutuallyExclusiveNumber">The number of leading relays that are mutually exclusive</param>
        public KMTRONIC(RadioConfig _config, RadioData _RadioState, RadioData _RadioSetState, bool _independentSwitches, int _mutuallyExclusiveNumber = 4)
        {
            RadioConfig = _config;

            RadioState = _RadioState;
            RadioSetState = _RadioSetState;

            // The configured "Names" list renames the relays by position, as resolved in
            // GetCustomName.
            _customNames = CommaSeparatedValues.Split(_config.GetValue("Names"));
            IndependentSwitches = _independentSwitches;
            MutuallyExclusiveNumber = _mutuallyExclusiveNumber;

            // Initialise the State and device information  
            // Properties : 
            // State - name, version, connect status
            RadioState.id = "Switch";
            RadioState.version = "1.01";
            // The reported device name tells the two switching modes apart.
            if (!IndependentSwitches)
                RadioState.radio = "KMTronic USB Switch";
            else
                RadioState.radio = "KMTronic USB Switch (Independent Switches)";

            isRunning = true;

            // Connecting waits until a caller sets RadioSetState.connect.
            MonitorForSetRequests();
        }


        ~KMTRONIC()
        {
            Disconnect();
        }

        private string[] _customNames;

        /// <summary>
        /// Uses the value KeyFrom gives for defaultName as an index into _customNames. The custom
        /// name is returned only when enough names were configured to reach it; otherwise the
        /// default name is returned.
        /// </summary>
        private string GetCustomName(string defaultList, string defaultName)
        {
            if (_customNames.Length > 0 && _customNames.Length > CommaSeparatedValues.KeyFrom(defaultList, defaultName)) return _customNames[CommaSeparatedValues.KeyFrom(defaultList, defaultName)];

            return defaultName;
        }

        private string GetCustomNameFromKey(string defaultList, int key)
        {
            return GetCustomName(defaultList, CommaSeparatedValues.ElementAt(defaultList, key));
        }

        /// <summary>
        /// Returns the position of the first relay whose display name equals name, or the count of
        /// default names (8) when none matches.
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
        /// Produces the comma-separated display names in relay order, with the trailing comma
        /// trimmed.
        /// </summary>
        private string BuildButtonsList()
        {
            StringBuilder builder = new StringBuilder();
            string[] strings = CommaSeparatedValues.Split(defaultNames);
            int i = 0;
            foreach (string s in strings)
            {
                builder.Append(GetCustomName(defaultNames, s) + ",");
                i++;
            }

            return builder.ToString().TrimEnd(new char[] { ',' });
        }

        private volatile bool IndependentSwitches = false;
        /// <summary>
        /// With the default of 4, relays 1 to 4 form the mutually exclusive group and relays 5 to 8
        /// switch freely.
        /// </summary>
        private volatile int MutuallyExclusiveNumber = 4;
        /// <summary>
        /// Position 0 to 7 in this list is relay 1 to 8 on the board.
        /// </summary>
        private string defaultNames = "SW 1,SW 2,SW 3,SW 4,SW 5,SW 6,SW 7,SW 8";


        private void MonitorForSetRequests()
        {
            Thread MonitorForSetRequestsThread = new Thread(() =>
            {
                while (isRunning)
                {
                    // Connect and close requests take priority over button changes; each flag is
                    // cleared before acting, so a request is handled once.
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

                        for (int i = 0; i < dirty.Count; i++)
                        {
                            if (isRunning && com != null && com.IsOpen)
                            {
                                if (dirty[i] == "button")
                                {
                                    List<string> dirtyButtons = RadioSetState.GetDirtyButtons();
                                    for (int db = 0; db < dirtyButtons.Count; db++)
                                    {
                                        if (RadioState.button.ContainsKey(dirtyButtons[db]))
                                        {
                                            // Only a requested value that differs from the current
                                            // one reaches the board, so repeating the same request
                                            // sends nothing.
                                            if(RadioState.button[dirtyButtons[db]] != RadioSetState.button[dirtyButtons[db]])
                                            {
                                                SetButton(dirtyButtons[db], RadioSetState.button[dirtyButtons[db]]);
                                                // Copies the requested value after SetButton, which
                                                // may have rewritten it. For example, a request to
                                                // switch off the active relay in the group is turned
                                                // back into "1", so "1" is copied and the relay
                                                // stays on.
                                                RadioState.button[dirtyButtons[db]] = RadioSetState.button[dirtyButtons[db]];
                                                RadioState.FlagDirtyButton(dirtyButtons[db]);
                                                
                                            }
                                            
                                        }
                                    }
                                }
                            }
                        }

                        // All flags are cleared, including changes skipped because the port closed
                        // mid-loop.
                        RadioSetState.ClearDirty();
                    }
                    else
                        Thread.Sleep(100);
                }
            });
            MonitorForSetRequestsThread.IsBackground = true;
            MonitorForSetRequestsThread.Priority = ThreadPriority.Normal;
            MonitorForSetRequestsThread.Start();
        }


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


        /////////////////////////////////////////////////////////////////////////////////
        /////////////////////////////////////////////////////////////////////////////////
        //////                           Radio State Functions                 //////////
        /////////////////////////////////////////////////////////////////////////////////
        /////////////////////////////////////////////////////////////////////////////////

        // Set State :
        private void SetButton(string Name, string Data)
        {
            // Relay number is the button's position plus one: "SW 3" is position 2, so relay 3.
            Byte sValue = Convert.ToByte(GetKeyFromCustomName(Name) + 1);
            com.ReadAllBytes();
            if (Numeric.ToBool(Data))
            {
                if (!IndependentSwitches)
                {
                    // With the default of 4, switching on relay 3 sends an off command to each of
                    // relays 1, 2 and 4 that is marked "1" and marks it "0" before relay 3 is
                    // switched on.
                    if (sValue >= 1 && sValue <= MutuallyExclusiveNumber)
                    {
                        for (int iButton = 0; iButton < MutuallyExclusiveNumber; iButton++)
                        {
                            string name = GetCustomNameFromKey(defaultNames, iButton);
                            if (RadioState.button[name] == "1" && name != Name)
                            {
                                com.Send(new Byte[] { 0xFF, Convert.ToByte(iButton + 1), 0x00 });
                                RadioState.button[name] = "0";
                                RadioState.FlagDirtyButton(name);
                            }
                        }
                    }
                }
                com.Send(new Byte[] { 0xFF, sValue, 0x01 });
                RadioState.FlagInfo("Setting relay : " + GetCustomNameFromKey(defaultNames, (sValue - 1)) + " on");
            }
            else
            {
                // Relays above the mutually exclusive group, or any relay in independent mode,
                // switch off directly. Other relays are handled below.
                if (IndependentSwitches || sValue > MutuallyExclusiveNumber)
                {
                    com.Send(new Byte[] { 0xFF, sValue, 0x00 });
                    RadioState.FlagInfo("Setting relay : " + GetCustomNameFromKey(defaultNames, (sValue - 1)) + " off");
                }
                else
                {
                    // A mutually exclusive relay stays on until another one is switched on
                    string name = GetCustomNameFromKey(defaultNames, (sValue - 1));
                    if (name == Name)
                    {
                        // Writing "1" back into the requested state makes the monitor loop copy
                        // "1" into RadioState, so the refused change is reported as still on.
                        RadioSetState.button[name] = "1";
                        RadioState.FlagInfo("Ignoring set to off. Relay : " + GetCustomNameFromKey(defaultNames, (sValue - 1)));
                    }
                }
            }
        }

        /// <summary> 
        /// Connect to the device
        /// </summary>
        private bool Connect()
        {
            // Configured as 8 data bits, no parity, one stop bit, ASCII, with 1 s timeouts. Unlike
            // KAT500, no identification check follows the open.
            com = new ComPort();
            com.PortName = RadioConfig.SerialPort;
            com.BaudRate = RadioConfig.SerialBaudRate;

            com.Handshake = Handshake.None;
            com.Parity = Parity.None;
            com.DataBits = 8;
            com.StopBits = StopBits.One;
            com.ReadBufferSize = 1024;
            com.WriteBufferSize = 1024;
            com.ReadTimeout = 1000;
            com.WriteTimeout = 1000;
            com.Encoding = Encoding.ASCII;
            com.DiscardNull = false;

            // An open failure is reported through FlagError and Connect returns false.
            try
            {
                if (!com.IsOpen) com.Open();
            }
            catch (Exception e)
            {
                // Something really bad happened
                RadioState.FlagError("Serial Port Fatal Exception -> " + e.Message);
                return false;
            }

            com.ReadAllBytes();

            RadioState.FlagInfo("Connected KMTronics Switch");

            // Must run before the loops below index RadioState.button by name.
            InitDriverFeatures();


            RadioState.isConnected = true;


            com.ReceivedBytesThreshold = 1;
            // Sends an off command to relays 1 to 8 in turn, with 50 ms between commands, so the
            // board starts from a known all-off state.
            for (Byte i = 0x01; i < 0x09; i++)
            {
                com.ReadAllBytes();
                com.Send(new Byte[] { 0xFF, i, 0x00 });
                Thread.Sleep(50);
            }

            RadioState.FlagDirty("id");
            RadioState.FlagDirty("version");
            RadioState.FlagDirty("radio");
            RadioState.FlagDirty("buttons");

            // Mirrors the all-off state in RadioState and flags every relay so listeners see it.
            for (int i = 0; i < 8; i++)
            {
                RadioState.button[GetCustomNameFromKey(defaultNames, i)] = "0";
                RadioState.FlagDirtyButton(GetCustomNameFromKey(defaultNames, i));
            }

            Thread.Sleep(50);
            // Switches relay 1 on so that the mutually exclusive group starts with exactly one
            // relay active.
            com.Send(new Byte[] { 0xFF, 0x01, 0x01 });
            RadioState.button[GetCustomNameFromKey(defaultNames, 0)] = "1";
            RadioState.FlagDirtyButton(GetCustomNameFromKey(defaultNames, 0));

            return true;

        }

        /// <summary>
        /// Disconnect the KMTRONIC
        /// </summary>
        private void Disconnect()
        {
            // Guarded by isRunning, so only the first call acts. Clearing it also stops the
            // monitor thread.
            if (isRunning)
            {
                isRunning = false;

                try
                {
                    if (com != null && com.IsOpen)
                    {
                        com.Close();
                    }
                    // com ends up null whether or not Close throws.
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
        /// Publishes the button names and adds each relay to RadioState.button with "0" if absent,
        /// leaving existing values untouched.
        /// </summary>
        private void InitDriverFeatures()
        {
            RadioState.buttons = BuildButtonsList();

            AddItemsToList(RadioState.buttons, RadioState.button);
        }
    }
}
