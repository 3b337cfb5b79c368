using IXVALIN.Drivers.Amps.Elecraft;
using System;
using System.Collections.Generic;
using System.Threading;

namespace IXVALIN.Drivers.Amps.Elecraft
{
    public class DualKPA500
    {
        private KPA500 _amp1 = null;
        private KPA500 _amp2 = null;

        private RadioData readState;            //  shared between driver and application
        private RadioData writeState;           //  shared between driver and application

        private RadioData readAmp1;           //  amp serial port state
        private RadioData writeAmp1;          //  amp serial port state
        private RadioData readAmp2;           //  amp serial port state
        private RadioData writeAmp2;          //  amp serial port state

        private Thread _monitorWriteRequestsThread = null;      // monitor writeState and pass any write requests down to the amp serial port
        private Thread _monitorAmpChangesThread = null;

        public RadioData AmpState { get => this.readState; }
        private volatile bool isRunning = false;                // write driver terminates if window closes

        /// <summary>
        /// Connect a pair of amplifiers to IXVALIN on their serial ports
        /// </summary>
        /// <param name="config"></param>
        /// <param name="read"></param>
        /// <param name="write"></param>
        public DualKPA500(RadioConfig config, RadioData read, RadioData write)
        {
            this.readState = read;          //  application always polls, sends KPA update events
            this.writeState = write;        //  application writes updated data, only when actually modified

            // Must run before any thread starts, since both monitor threads read and write
            // readState.
            InitDriverAmpState();
            isRunning = true;

            readAmp1 = new RadioData();         //  private communicator to the driver
            writeAmp1 = new RadioData();         //  private communicator to the driver
            readAmp2 = new RadioData();
            writeAmp2 = new RadioData();

            // Both amps use fixed serial ports and 38400 baud; the config passed to the
            // constructor is not used for them.
            _amp1 = new KPA500(RadioConfig.NewRadio(0, "COM3", 38400, false, false), readAmp1, writeAmp1);
            _amp2 = new KPA500(RadioConfig.NewRadio(0, "COM12", 38400, false, false), readAmp2, writeAmp2);

            // Only the write monitor starts here; amp changes are monitored only after a connect
            // request is processed.
            StartMonitoringForWriteRequests();
        }


        ~DualKPA500()
        {
            if (isRunning)
                Disconnect();
        }
        /// <summary>
        /// in either connected or disconnected states
        /// </summary>
        private void InitDriverAmpState()
        {
            readState.id = "Elecraft";
            readState.radio = "Dual KPA500";
            readState.version = "0.6";

            // These comma lists are what AddItemsToList uses to create the control entries, so a
            // name used elsewhere in this file must also appear here.
            readState.buttons = "OPER,STBY,CLEAR,SPKR,PWR";
            readState.dropdowns = "Band";
            readState.sliders = "Fan Speed,PWR Meter Hold,PowerOut,VSWR,Current,Voltage";
            readState.messages = "Faults";

            readState.AddItemsToList(readState.buttons, readState.button);
            readState.AddItemsToList(readState.dropdowns, readState.dropdown);
            readState.AddItemsToList(readState.dropdowns, readState.list);
            readState.AddItemsToList(readState.messages, readState.message);
            readState.AddItemsToList(readState.sliders, readState.slider);
            readState.AddItemsToList(readState.sliders, readState.range);
            readState.AddItemsToList(readState.messages, readState.message);

            readState.slider["Fan Speed"] = "0";
            // Range strings hold minimum, maximum and a third field, optionally followed by a
            // unit.
            readState.range["Fan Speed"] = "0,6,0";

            readState.slider["PWR Meter Hold"] = "0";
            readState.range["PWR Meter Hold"] = "0,10,0";

            // Allows for the summed output of both amps.
            readState.range["PowerOut"] = "0,1200,0 W";
            readState.range["VSWR"] = "0,99,0";
            readState.range["Voltage"] = "0,99,0 V";
            // Allows for the summed current of both amps.
            readState.range["Current"] = "0,40,0 A";
        }

        private void StartMonitoringForWriteRequests()
        {
            _monitorWriteRequestsThread = new Thread(new ThreadStart(MonitorForWriteRequestsThread));
            _monitorWriteRequestsThread.Priority = ThreadPriority.BelowNormal;
            _monitorWriteRequestsThread.IsBackground = true;
            _monitorWriteRequestsThread.Start();
        }

        private void StartMonitoringForAmpChanges()
        {
            _monitorAmpChangesThread = new Thread(new ThreadStart(MonitorForAmpChangesThread));
            _monitorAmpChangesThread.Priority = ThreadPriority.BelowNormal;
            _monitorAmpChangesThread.IsBackground = true;
            _monitorAmpChangesThread.Start();
        }
        // monitor readag for Radio changes, and raise events when they happen
        private void MonitorForAmpChangesThread()
        {
            List<string> items;     // no need to locking these two list structures, since thread-local
            List<string> names;

            while (true == isRunning)
            {
                try
                {
                    // Amp 1 is checked first, so while it keeps changing, amp 2's changes wait;
                    // the else branch means at most one amp is drained per pass. An amp that is
                    // not connected is never drained, so its dirty flags stay set until it
                    // connects.
                    if (readAmp1.IsDirty && readAmp1.isConnected)      // some readAmp1 state has changed, copy to readAg
                    {
                        items = readAmp1.GetDirty();

                        for (int i = 0; i < items.Count; i++)      // for each changed category (button, dropdown, etc)
                        {
                            switch (items[i])                           // look at each type of KPA data
                            {
                                case "button":
                                    names = readAmp1.GetDirtyButtons();
                                    for (int t = 0; t < names.Count; t++)       // for each changed item in that category
                                    {
                                        switch (names[t])                           // look at each possible button
                                        {
                                            case "OPER":                                // this one has to be synchronized
                                                readState.button[names[t]] = readAmp1.button[names[t]];
                                                readState.FlagDirtyButton(names[t]);
                                                // When amp 1 drops out of operate while amp 2 is
                                                // still in operate, amp 2 is sent the same value so
                                                // the pair never runs with only one amp keying.
                                                // Going into operate is not mirrored here; that only
                                                // comes from operator commands through SetButton.
                                                if ( !Numeric.ToBool(readAmp1.button[names[t]]) && Numeric.ToBool(readAmp2.button[names[t]]))
                                                {
                                                    writeAmp2.button[names[t]] = readAmp1.button[names[t]];      // readAg -> writeState for both amp units
                                                    writeAmp2.FlagDirtyButton(names[t]);
                                                }
                                                break;
                                            default:
                                                readState.button[names[t]] = readAmp1.button[names[t]];
                                                readState.FlagDirtyButton(names[t]);
                                                break;

                                        }
                                    }
                                    break;

                                case "slider":
                                    names = readAmp1.GetDirtySliders();
                                    for (int t = 0; t < names.Count; t++)   // for each changed item in that category
                                    {
                                        switch (names[t])                           // look at each possible slider
                                        {
                                            // add net power from both amps
                                            case "PowerOut":
                                            case "Current":
                                                // The reported value is the sum of both amps,
                                                // rounded to whole units, e.g. 498.4 W + 501.3 W
                                                // gives "1000". The other amp's last read value is
                                                // used, so until both have reported once the total
                                                // reflects only one amp.
                                                readState.slider[names[t]] = Math.Round(Numeric.ToDouble(readAmp1.slider[names[t]]) + Numeric.ToDouble(readAmp2.slider[names[t]]),0).ToString();
                                                readState.FlagDirtySlider(names[t]);
                                                break;
                                            // Fan speed, meter hold, VSWR and voltage are taken
                                            // from whichever amp changed last, so the shown value
                                            // can switch between the two amps.
                                            default:                           // these two amps should always be close to each other                                          
                                                readState.slider[names[t]] = readAmp1.slider[names[t]];
                                                readState.FlagDirtySlider(names[t]);
                                                break;
                                        }
                                    }
                                    break;

                                // Faults is only thing here - the first amp wins
                                case "message":
                                    names = readAmp1.GetDirtyMessages();
                                    for (int t = 0; t < names.Count; t++)       // for each changed item in that category
                                    {
                                        switch (names[t])                           // look at each possible message
                                        {
                                            case "Faults":
                                                // Any Faults text without "AMP ON" puts the other
                                                // amp in standby, covering both a fault and
                                                // power-off. This fires on every change of the
                                                // message, not only on the transition.
                                                if (!readAmp1.message[names[t]].Contains("AMP ON"))     // amp may have been turned off
                                                {
                                                    writeAmp2.button["OPER"] = "0";
                                                    writeAmp2.FlagDirtyButton("OPER");
                                                }
                                                readState.message[names[t]] = readAmp1.message[names[t]];
                                                readState.FlagDirtyMessage(names[t]);
                                                break;
                                        }
                                    }
                                    break;
                            }
                        }
                        // Cleared only after every dirty category has been copied; if an exception
                        // is thrown partway, the remaining changes of that pass are dropped.
                        readAmp1.ClearDirty();
                    }
                    else if (readAmp2.IsDirty && readAmp2.isConnected)      // some readAmp2 state has changed, copy to readAg
                    {
                        items = readAmp2.GetDirty();

                        for (int i = 0; i < items.Count; i++)      // for each changed category (button, dropdown, etc)
                        {
                            switch (items[i])                           // look at each type of KPA data
                            {
                                case "button":
                                    names = readAmp2.GetDirtyButtons();
                                    for (int t = 0; t < names.Count; t++)       // for each changed item in that category
                                    {
                                        switch (names[t])                           // look at each possible button
                                        {
                                            case "OPER":                                // this one has to be synchronized
                                                readState.button[names[t]] = readAmp2.button[names[t]];
                                                readState.FlagDirtyButton(names[t]);
                                                // Mirror of the amp 1 rule: amp 2 leaving operate
                                                // pulls amp 1 out of operate too.
                                                if (!Numeric.ToBool(readAmp2.button[names[t]]) && Numeric.ToBool(readAmp1.button[names[t]]))
                                                {
                                                    writeAmp1.button[names[t]] = readAmp2.button[names[t]];      // readAg -> writeState for both amp units
                                                    writeAmp1.FlagDirtyButton(names[t]);
                                                }
                                                break;
                                            default:
                                                readState.button[names[t]] = readAmp2.button[names[t]];
                                                readState.FlagDirtyButton(names[t]);
                                                break;

                                        }
                                    }
                                    break;

                                case "slider":
                                    names = readAmp2.GetDirtySliders();
                                    for (int t = 0; t < names.Count; t++)   // for each changed item in that category
                                    {
                                        switch (names[t])                           // look at each possible slider
                                        {
                                            // add net power from both amps
                                            case "PowerOut":
                                            case "Current":
                                                readState.slider[names[t]] = Math.Round(Numeric.ToDouble(readAmp1.slider[names[t]]) + Numeric.ToDouble(readAmp2.slider[names[t]]), 0).ToString();
                                                readState.FlagDirtySlider(names[t]);
                                                break;

                                            default:                           // these two amps should always be close to each other                                          
                                                readState.slider[names[t]] = readAmp2.slider[names[t]];
                                                readState.FlagDirtySlider(names[t]);
                                                break;
                                        }
                                    }
                                    break;

                                // Faults is only thing here - the first amp wins
                                case "message":
                                    names = readAmp2.GetDirtyMessages();
                                    for (int t = 0; t < names.Count; t++)       // for each changed item in that category
                                    {
                                        switch (names[t])                           // look at each possible message
                                        {
                                            case "Faults":
                                                // Same rule as for amp 1: amp 2 faulting or turning
                                                // off puts amp 1 in standby.
                                                if (!readAmp2.message[names[t]].Contains("AMP ON"))     // amp may have been turned off
                                                {
                                                    writeAmp1.button["OPER"] = "0";
                                                    writeAmp1.FlagDirtyButton("OPER");
                                                }
                                                readState.message[names[t]] = readAmp2.message[names[t]];
                                                readState.FlagDirtyMessage(names[t]);
                                                break;
                                        }
                                    }
                                    break;
                            }
                        }
                        readAmp2.ClearDirty();
                    }
                    else
                        // no changes, so nap a little to give up a timeslice
                        Thread.Sleep(10);
                }
                catch (Exception)
                {
                    // drop the pass that failed and give up a timeslice before trying again
                    if (readAmp1.IsDirty && readAmp1.isConnected)
                        readAmp1.ClearDirty();
                    else if (readAmp2.IsDirty && readAmp2.isConnected)
                        readAmp2.ClearDirty();
                    Thread.Sleep(10);
                }
            }
        }

        // monitor writeGKState for write requests, and pass any request to amp
        private void MonitorForWriteRequestsThread()
        {
            List<string> items;             // no need to locking these two list structures, since thread-local
            List<string> names;

            // This loop keeps running while disconnected so a later connect request can still be
            // handled; it only exits from the else branch once isRunning is false.
            while (true)
            {
                // update device with changes sent using Write...()
                if (writeState.connect)                                 // driver Connect() request, processed here
                {
                    // Cleared before Connect() runs so a request is handled once even if
                    // connecting throws or fails.
                    writeState.connect = false;

                    if (Connect())       // no need to lock connect/close flags, since Thread.Write() is atomic
                    {

                        readState.FlagDirty("connected");
                    }
                }
                else if (writeState.close)                  // driver Disconnect() request, processed here
                {
                    // Disconnect sets isRunning false, so after the next plain pass this thread
                    // and the amp monitor both end; the driver cannot be reconnected afterwards.
                    writeState.close = false;

                    Disconnect();
                    readState.FlagDirty("disconnected");
                }
                else
                {
                    if (writeState.IsDirty)                // some other write request queued, so pass to amp
                    {
                        writeState.Lock();
                        items = writeState.GetDirty();    // [frequency, button]

                        for (int i = 0; i < items.Count; i++)   // for each changed category
                        {
                            switch (items[i])
                            {
                                case "frequency":       // no associated list
                                    SetFrequency(writeState.frequency);
                                    break;

                                case "button":
                                    names = writeState.GetDirtyButtons();
                                    for (int t = 0; t < names.Count; t++)
                                    {
                                        // Only buttons the amps were told about are echoed back to
                                        // readState, so the application sees the commanded state
                                        // before the amps report it.
                                        if (SetButton(names[t], writeState.button[names[t]]))
                                        {
                                            readState.button[names[t]] = writeState.button[names[t]];
                                            readState.FlagDirtyButton(names[t]);
                                        }
                                    }
                                    break;
                                case "dropdown":
                                    names = writeState.GetDirtyDropdowns();
                                    for (int t = 0; t < names.Count; t++)
                                    {
                                        if (SetDropdown(names[t], writeState.dropdown[names[t]]))
                                        {
                                            readState.dropdown[names[t]] = writeState.dropdown[names[t]];
                                            readState.FlagDirtyDropdown(names[t]);
                                        }
                                    }
                                    break;
                                case "slider":
                                    names = writeState.GetDirtySliders();
                                    for (int t = 0; t < names.Count; t++)
                                    {
                                        if (SetSlider(names[t], writeState.slider[names[t]]))
                                        {
                                            readState.slider[names[t]] = writeState.slider[names[t]];
                                            readState.FlagDirtySlider(names[t]);
                                        }
                                    }
                                    break;
                            }
                        }
                        // writeState stays locked for the pass, so a change the application
                        // flags meanwhile waits for the next pass instead of being cleared here.
                        writeState.ClearDirty();
                        writeState.Unlock();
                    }

                    Thread.Sleep(10);   

                    // leave this loop once the driver has stopped running
                    if (!isRunning) break;
                }
            }
        }

        /// <summary>
        /// Connect both amplifiers and start monitoring them for changes.
        /// </summary>
        /// <returns>true if both amplifiers were present</returns>
        public bool Connect()
        {
            // Both amps are created in the constructor, so this is true for a constructed driver.
            // Each call starts another amp monitor thread, so Connect should be requested only
            // once.
            if (_amp1 != null && _amp2 != null)
            {
                _amp1.Connect();
                _amp2.Connect();

                // Amp change monitoring starts only after both serial connections were asked to
                // open; before this, amp state is never copied to readState.
                StartMonitoringForAmpChanges();

                readState.isConnected = true;       // read/write props to communicate with main driver loop - no need to lock these
 
                return true;
            }
            return false;
        }

        /// <summary>
        /// Close both KPA500 serial connections
        /// </summary>
        /// <returns></returns>
        public void Disconnect()
        {
            // The guard makes Disconnect run once, whether it comes from a close request or the
            // finalizer.
            if (this.isRunning)
            {
                isRunning = false;
                _amp1.Disconnect();
                _amp2.Disconnect();

                readState.isConnected = false;
            }
        }

        /// <summary>
        /// Check that the frequency is a valid number of Hertz
        /// </summary>
        /// <param name="hertz"></param>
        /// <returns></returns>
        private bool SetFrequency(string hertz)
        {
            // Only checks that the value parses as an int; nothing is sent to the amps.
            if (int.TryParse(hertz, out int Hz))
            {
                return true;
            }
            return false;
        }
        
        /// <summary>
        /// Button controls, radio.state.button[] contains current state, updated after the 500B is read:
        ///    "OPER", "STBY", "CLEAR", "SPKR", "PWR",
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value">0/1</param>
        /// <returns></returns>
        private bool SetButton(string name, string value)
        {
            // Every operator button is sent to both amps with the same value, which keeps the pair
            // in the same mode.
            writeAmp1.button[name] = value;
            writeAmp1.FlagDirtyButton(name);
            writeAmp2.button[name] = value;
            writeAmp2.FlagDirtyButton(name);

            writeState.FlagInfo("SetButton: " + name + " " + value);

            return true;
        }

        /// <summary>
        /// Dropdown controls, DropItem.list contains values, and current index value
        /// there is only one dropdown, and it allows you to set the the amplifier band
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        private bool SetDropdown(string name, string value)
        {
            return true;
        }

     
        /// <summary>
        /// emulate sliders here, when we need to set any value
        /// </summary>
        /// <param name="name">names of the settable "Slider" controls</param>
        /// <param name="value">the actual control when Value is get/set</param>
        /// <returns></returns>
        private bool SetSlider(string name, string value)
        {
            return true;
        }
      
    }
}
