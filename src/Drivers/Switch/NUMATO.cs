using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace IXVALIN.Drivers.Switch
{
    /// <summary>
    /// Drives a relay board in one of two modes. With 2 switches, each relay is independent. With
    /// 4, exactly one relay is on at a time.
    /// </summary>
    public class NUMATO : IDisposable
    {
        // To detect redundant calls
        private bool _disposed;
        private volatile bool isRunning;
        private ComPort com;
        /// <summary>
        /// Only 2 selects the independent mode; any other value behaves as 4 switches.
        /// </summary>
        private int NumberOfSwitches;

        // This is the default list of device buttons/names. We need to map switch into
        // our required list of names, else the list gets very long given that we are saying this is a 
        // generic switch - more than just a relay card.
        string[] _customNames;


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


        private RadioData RadioState { get; set; }
        private RadioData RadioSetState { get; set; }
        private RadioConfig RadioConfig { get; set; }

        public NUMATO(RadioConfig _config, RadioData _RadioState, RadioData _RadioSetState, int _numSwitches)
        {
            RadioConfig = _config;
            this.RadioState = _RadioState;
            this.RadioSetState = _RadioSetState;
            NumberOfSwitches = _numSwitches;
            // The default names are set here, replacing the field initializer. Custom names map
            // onto them by position.
            if (NumberOfSwitches == 2)
                defaultNames = "SW 1,SW 2";
            else
                defaultNames = "SW 1,SW 2,SW 3,SW 4";

            // Split our custom name list and use it in preference to the component naming scheme
            _customNames = CommaSeparatedValues.Split(_config.GetValue("Names"));
            // Set component name and version numbers
            this.RadioState.id = "Switch";
            this.RadioState.version = "1.0";
            this.RadioState.radio = "Numato USB Switch";
            isRunning = true;
            MonitorForSetRequests();
        }

        /// <summary>
        /// Clean up
        /// </summary>
        ~NUMATO()
        {
            Disconnect();
        }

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
        /// Name list
        /// 
        /// </summary>
        private string defaultNames = "SW 1,SW 2";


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
            // With no match, the result is the switch count (2 or 4). SetButton passes it on as a
            // relay number.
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
        #endregion

        private void MonitorForSetRequests()
        {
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
                        else if (isRunning & (com != null) && com.IsOpen && RadioSetState.IsDirty)
                        {
                            var dirtyList = RadioSetState.GetDirty();
                            for (int i = 0; i <= dirtyList.Count - 1; i += 1)
                            {
                                if (isRunning && (com != null) && com.IsOpen)
                                {
                                    if (dirtyList[i] == "button")
                                    {
                                        var dirtyButtons = RadioSetState.GetDirtyButtons();
                                        for (int b = 0; b <= dirtyButtons.Count - 1; b += 1)
                                        {
                                            if (RadioState.button.ContainsKey(dirtyButtons[b]))
                                            {
                                                // Sends only when the requested value differs from
                                                // the current one, so repeated requests cause no
                                                // serial traffic.
                                                if (RadioState.button[dirtyButtons[b]] != RadioSetState.button[dirtyButtons[b]])
                                                {
                                                    SetButton(dirtyButtons[b], RadioSetState.button[dirtyButtons[b]]);
                                                    // In 4-switch mode SetButton has already set the
                                                    // state to the relays it left on.
                                                    if (NumberOfSwitches == 2)
                                                        RadioState.button[dirtyButtons[b]] = RadioSetState.button[dirtyButtons[b]];
                                                    RadioState.FlagDirtyButton(dirtyButtons[b]);
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // Cleared after all items, whether or not they were sent.
                            RadioSetState.ClearDirty();
                        }
                        else
                        {
                            Thread.Sleep(100);
                        }
                    }
                }
            )
            { IsBackground = true, Priority = ThreadPriority.Normal };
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

        private void SetButton(string Name, string Data)
        {
            int buttonKey = GetKeyFromCustomName(Name);
            // Pending board output is flushed so it does not build up in front of later reads.
            com.ReadAllBytes();
            if (NumberOfSwitches == 2)
            {
                if (Numeric.ToBool(Data))
                {
                    // E.g. key 1 with Data "1" sends "relay on 1\r". The relay number is the
                    // name's position, not its text.
                    com.Send("relay on " + buttonKey.ToString() + "\r");
                    RadioState.FlagInfo("Setting relay : " + GetCustomNameFromKey(defaultNames, buttonKey) + " on");
                }
                else
                {
                    com.Send("relay off " + buttonKey.ToString() + "\r");
                    RadioState.FlagInfo("Setting relay : " + GetCustomNameFromKey(defaultNames, buttonKey) + " off");
                }
            }
            else
            {
                // clear states
                for (int i = 0; i < 4; i++)
                {
                    com.Send("relay off " + i.ToString() + "\r");
                    RadioState.button[GetCustomNameFromKey(defaultNames, i)] = "0";
                    RadioState.FlagDirtyButton(GetCustomNameFromKey(defaultNames, i));
                }

                // Set state of this button
                com.Send("relay on " + buttonKey.ToString() + "\r");
                RadioState.FlagInfo("Setting relay : " + GetCustomNameFromKey(defaultNames, buttonKey) + " on");
                RadioState.button[GetCustomNameFromKey(defaultNames, buttonKey)] = "1";
                RadioState.FlagDirtyButton(GetCustomNameFromKey(defaultNames, buttonKey));
            }
        }

        private bool Connect()
        {
            com = new ComPort();
            com.PortName = RadioConfig.SerialPort;
            // Unlike the fixed settings, the baud rate comes from the config.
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

            try
            {
                if (!com.IsOpen)
                    com.Open();
            }
            catch (Exception eax)
            {
                // Open failure is reported as an error and the driver stays disconnected.
                RadioState.FlagError("Serial Port Fatal Exception -> " + eax.Message);
                return false;
            }

            com.ReadAllBytes();
            RadioState.FlagInfo("Connected Numato Switch");
            // Initialise driver features.
            InitDriverFeatures();
            // isConnected is set before the relays are initialised.
            RadioState.isConnected = true;
            com.ReceivedBytesThreshold = 1;  // there is known delay after sending commands to board - we need to clear the buffer or we can mis-sync the output
            // Each of the board's relays is switched off here, each with a 50 ms gap. In 4-switch
            // mode relay 0 is then turned on, so the board starts with the first switch selected.
            for (byte id = 0; id < NumberOfSwitches; id++)
            {
                com.ReadAllBytes();
                com.Send("relay off " + id.ToString() + "\r");
                System.Threading.Thread.Sleep(50);  // we need a delay to allow buffer to clear.
            }

            if (NumberOfSwitches == 4)
            {
                com.Send("relay on 0\r");
                RadioState.button[GetCustomNameFromKey(defaultNames, 0)] = "1";
                RadioState.FlagDirtyButton(GetCustomNameFromKey(defaultNames, 0));
            }

            // set up our state names
            RadioState.FlagDirty("id");
            RadioState.FlagDirty("version");
            RadioState.FlagDirty("radio");
            return true;
        }

        private void Disconnect()
        {
            // Runs once. Clearing isRunning also ends the monitor thread, so later connect
            // requests are not served.
            if (isRunning)
            {
                isRunning = false;
                try
                {
                    if ((com != null) && (com.IsOpen))
                    {
                        com.Close();
                    }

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

        private void InitDriverFeatures()
        {
            // Only missing names are added with "0"; existing states are kept across reconnects.
            RadioState.buttons = BuildButtonsList();
            AddItemsToList(RadioState.buttons, RadioState.button);
        }
    }
}
