/*
 * Drives a Yaesu FRG-8800 receiver over a serial port by polling two shared state objects. The
 * constructor fills RadioState with the controls the host may show, then starts a background
 * thread that looks at RadioSetState every 100 ms. A connect or close flag opens or shuts the
 * port; otherwise each dirty frequency, button or dropdown request becomes a five-byte frame
 * written to the port, and its value is copied into RadioState with a dirty flag so the host sees
 * the result. Mode and filter share one frame, so a filter choice waits in _prevFilter until the
 * next mode frame is built. Disconnect stops the thread for good, so after it this instance
 * handles no further requests.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace IXVALIN
{
    public class FRG8800: IDisposable
    {
        #region Dispose...
        /// <summary>
        /// Calls Disconnect directly; because Disconnect does nothing once isRunning is false, this
        /// acts only if neither Dispose nor a close request has already run.
        /// </summary>
        ~FRG8800()
        {
            Disconnect();
        }

        private ComPort com;
        private bool _disposed=false;

        /// <summary>
        /// Only the explicit Dispose path (disposing true) disconnects here, and _disposed makes
        /// repeated calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    Disconnect();
                }

                _disposed = true;
            }
        }
        public void Dispose()
        {
            Dispose(true);
            // Suppressing finalization keeps the finalizer from calling Disconnect a second time.
            GC.SuppressFinalize(this);
        }
        #endregion

        /// <summary>
        /// State reported to the host: the driver writes values here and flags each change dirty so
        /// the host picks it up.
        /// </summary>
        private RadioData RadioState
        {
            get;
            set;
        }

        /// <summary>
        /// Requests from the host: the polling thread reads the connect and close flags and the
        /// dirty entries here, and clears them after each batch.
        /// </summary>
        private RadioData RadioSetState
        {
            get;
            set;
        }

        private RadioConfig RadioConfig
        {
            get;
            set;
        }

        /// <summary>
        /// Written by Disconnect and read by the polling thread, hence volatile; once false, the
        /// thread leaves its loop and is never restarted.
        /// </summary>
        private volatile bool isRunning = false;
        /// <summary>
        /// Filter choice waiting to be applied by the next AM, CW or FM frame; an empty string
        /// means nothing is pending.
        /// </summary>
        private string _prevFilter = "";

        /// <summary>
        /// RadioState must be assigned before InitDriver fills it, and isRunning must be true
        /// before the thread starts, or its loop would exit at once.
        /// </summary>
        public FRG8800(RadioConfig _config, RadioData _radioState, RadioData _radioSetState)
        {
            isRunning = true;
            RadioConfig = _config;
            RadioState = _radioState;
            RadioSetState = _radioSetState;
            InitDriver();
            CheckForDirtySetState();
        }

        /// <summary>
        /// Only fills RadioState with control names and choices; nothing is sent to the radio here,
        /// and Connect flags these fields dirty later.
        /// </summary>
        private void InitDriver()
        {
            RadioState.id = "Yaesu FRG-8800";
            RadioState.version = "0.9.6";
            RadioState.radio = "FRG-8800";

            // Buttons...
            RadioState.buttons = "Cat,Power,TX";
            RadioState.AddItemsToList(RadioState.buttons, RadioState.button);
            RadioState.button["Cat"] = "0";
            RadioState.button["Power"] = "0";
            RadioState.button["TX"] = "0";

            // Dropdowns...
            RadioState.dropdowns = "Mode,Filter";
            RadioState.AddItemsToList(RadioState.dropdowns, RadioState.list);
            // Mode and Filter each get an entry in list, which holds the allowed choices, and in
            // dropdown, which holds the current choice.
            RadioState.AddItemsToList(RadioState.dropdowns, RadioState.dropdown);
            RadioState.list["Mode"] = "AM,CW,LSB,USB,FM";
            RadioState.dropdown["Mode"] = "AM";
            RadioState.list["Filter"] = "Narrow,Wide";
            RadioState.dropdown["Filter"] = "Wide";
        }

        /// <summary>
        /// Each 100 ms pass handles at most one of three things, checked in this order: a connect
        /// request, a close request, or the whole batch of dirty requests.
        /// </summary>
        private void CheckForDirtySetState()
        {
            Thread driver_thread = new Thread(() => {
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
                        RadioSetState.Lock();
                        List<string> DirtyKeys = RadioSetState.GetDirty();
                        for (int x = 0; x < DirtyKeys.Count; x++)
                        {
                            // Re-checked before every key because Disconnect can close the port
                            // from another thread partway through the batch.
                            if (isRunning && com != null && com.IsOpen)
                            {
                                if (DirtyKeys[x] == "frequency")
                                {
                                    // The requested value is copied into RadioState after sending,
                                    // so the reported frequency follows what the host asked for.
                                    SetFrequency(RadioSetState.frequency);
                                    RadioState.frequency = RadioSetState.frequency;
                                    RadioState.FlagDirty("frequency");
                                }
                                else if (DirtyKeys[x] == "button")
                                {
                                    List<string> DirtyButtons = RadioSetState.GetDirtyButtons();
                                    for (int i = 0; i < DirtyButtons.Count; i++)
                                    {
                                        // TX reaches SetButton but sends nothing, while its
                                        // requested value is still copied into RadioState.
                                        SetButton(DirtyButtons[i], RadioSetState.button[DirtyButtons[i]]);
                                        RadioState.button[DirtyButtons[i]] = RadioSetState.button[DirtyButtons[i]];
                                        RadioState.FlagDirtyButton(DirtyButtons[i]);
                                    }
                                }
                                else if (DirtyKeys[x] == "dropdown")
                                {
                                    List<string> DirtyDropdowns = RadioSetState.GetDirtyDropdowns();
                                    for (int i = 0; i < DirtyDropdowns.Count; i++)
                                    {
                                        // Filter requests are handled apart because LSB and USB
                                        // allow only Narrow.
                                        if (DirtyDropdowns[i] != "Filter")
                                        {
                                            SetDropdown(DirtyDropdowns[i], RadioSetState.dropdown[DirtyDropdowns[i]]);
                                            RadioState.dropdown[DirtyDropdowns[i]] = RadioSetState.dropdown[DirtyDropdowns[i]];
                                            RadioState.FlagDirtyDropdown(DirtyDropdowns[i]);
                                        }
                                        else
                                        {
                                            // In LSB or USB no frame is sent; the reported Filter
                                            // is forced back to Narrow and flagged, so a request
                                            // for Wide is undone on the host.
                                            if (RadioState.dropdown["Mode"] == "USB" || RadioState.dropdown["Mode"] == "LSB")
                                            {
                                                RadioState.dropdown["Filter"] = "Narrow";
                                                RadioState.FlagDirtyDropdown("Filter");
                                            }
                                            else
                                            {
                                                // In AM, CW or FM the choice goes through SetFilter,
                                                // which re-sends the current mode so the narrow or
                                                // wide code takes effect.
                                                SetDropdown(DirtyDropdowns[i], RadioSetState.dropdown[DirtyDropdowns[i]]);
                                                RadioState.dropdown[DirtyDropdowns[i]] = RadioSetState.dropdown[DirtyDropdowns[i]];
                                                RadioState.FlagDirtyDropdown(DirtyDropdowns[i]);
                                            }
                                        }
                                    }
                                }
                                else if (DirtyKeys[x] == "slider")
                                {
                                    List<string> DirtySliders = RadioSetState.GetDirtySliders();
                                    for (int i = 0; i < DirtySliders.Count; i++)
                                    {
                                        // SetSlider only warns because this driver defines no
                                        // sliders; the value is still copied into RadioState.
                                        SetSlider(DirtySliders[i], RadioSetState.slider[DirtySliders[i]]);
                                        RadioState.slider[DirtySliders[i]] = RadioSetState.slider[DirtySliders[i]];
                                        RadioState.FlagDirtySlider(DirtySliders[i]);
                                    }
                                }
                                else if (DirtyKeys[x] == "message")
                                {
                                    List<string> DirtyMessages = RadioSetState.GetDirtyMessages();
                                    for (int i = 0; i < DirtyMessages.Count; i++)
                                    {
                                        // Messages only produce a warning and are not copied into
                                        // RadioState.
                                        SetMessage(DirtyMessages[i], RadioSetState.message[DirtyMessages[i]]);
                                    }
                                }
                            }
                        }
                        // Clears every request, including any skipped because the port closed
                        // partway through the loop. RadioSetState stays locked for the pass, so a
                        // change the host flags meanwhile waits for the next pass instead of being
                        // cleared here.
                        RadioSetState.ClearDirty();
                        RadioSetState.Unlock();
                    }
                    // Disconnect waits 200 ms, longer than this pause, so a thread idle here wakes
                    // and sees isRunning cleared.
                    Thread.Sleep(100);
                }
            });
            // Marked as a background thread, so it does not keep the process alive if Disconnect
            // is never called.
            driver_thread.IsBackground = true;
            driver_thread.Start();
        }

        /// <summary>
        /// On an open failure it flags an error and returns false, leaving isConnected unchanged;
        /// com then holds an unopened port, so the polling loop's IsOpen checks skip all requests.
        /// The polling loop ignores the return value.
        /// </summary>
        private bool Connect()
        {
            com = new ComPort();
            com.PortName = RadioConfig.GetValue("SerialPort");
            com.BaudRate = 4800;
            // DTR and RTS follow the config only when that pin is not flagged as used for CW or
            // PTT on this port; otherwise the port's own setting stays.
            if (!RadioConfig.IsDTRpinUsedForCWorPTTonRadioComPort) com.DtrEnable = RadioConfig.SerialDTR;
            if (!RadioConfig.IsRTSpinUsedForCWorPTTonRadioComPort) com.RtsEnable = RadioConfig.SerialRTS;
            com.Handshake = Handshake.None;
            com.Parity = Parity.None;
            com.DataBits = 8;
            com.StopBits = StopBits.Two;
            com.ReadBufferSize = 256;
            com.ReadTimeout = 100;
            com.WriteBufferSize = 128;
            com.WriteTimeout = 1000;
            com.Encoding = Encoding.Default;
            com.DiscardNull = false;

            try
            {
                if (!com.IsOpen) com.Open();
            }
            catch (Exception ex)
            {
                RadioState.FlagError("Serial Port Fatal Exception -> " + ex.Message);
                return false;
            }
            // Flags the descriptive fields filled by InitDriver, so the host reads them again now
            // that the port is open.
            RadioState.FlagDirty("id");
            RadioState.FlagDirty("version");
            RadioState.FlagDirty("context");
            RadioState.FlagDirty("radio");
            RadioState.FlagDirty("buttons");
            RadioState.FlagDirty("dropdowns");
            RadioState.FlagDirtyList("Mode");


            // Frames go out in this order: external control on, power on, then the defaults below,
            // each copied into RadioState after sending.
            SetCat(true);
            RadioState.button["Cat"] = "1";
            RadioState.FlagDirtyButton("Cat");
            SetPower(true);
            RadioState.button["Power"] = "1";
            RadioState.FlagDirtyButton("Power");

            // Set defaults...
            SetFrequency("10000000");
            // SetFrequency pads the default to 010000000 and sends bytes 00 00 00 01 followed by
            // 1.
            RadioState.frequency = "10000000";
            RadioState.FlagDirty("frequency");
            // InitDriver left Filter at Wide and no filter is pending, so on first connect this
            // sends the wide AM code 0x00.
            SetMode("AM");
            RadioState.dropdown["Mode"] = "AM";
            RadioState.FlagDirtyDropdown("Mode");
            // Set only after every startup frame has been written.
            RadioState.isConnected = true;
            return true;
        }

        /// <summary>
        /// Clearing isRunning stops the polling thread and makes later calls do nothing. Any
        /// exception while switching external control off or closing the port still drops com.
        /// </summary>
        private void Disconnect()
        {
            if (isRunning)
            {
                isRunning = false;
                Thread.Sleep(200);
                if (com != null)
                {
                    try
                    {
                        if (com != null && com.IsOpen)
                        {
                            // Sends the same frame SetCat(false) sends, then closes the port.
                            com.Write(Commands.ExtControlOff, 0, 5);
                            com.Close();
                        }
                        com = null;
                    }
                    catch (Exception)
                    {
                        com = null;
                    }
                }
                // isConnected is cleared even when com was never created.
                if(RadioState!=null)RadioState.isConnected = false;                
            }
        }

        /// <summary>
        /// Encodes the first eight of nine zero-padded digits as packed BCD: each digit pair parsed
        /// as hex gives a byte holding two decimal digits. Example with a rounded value of
        /// 14250000: it becomes 014250000, with pairs 01 42 50 00, and is sent lowest pair first as
        /// 00 50 42 01 followed by 1. The ninth digit is never sent. Non-numeric input only warns;
        /// any exception from parsing or writing is flagged as an error.
        /// </summary>
        private void SetFrequency(string _value)
        {
            try
            {
                if (Numeric.IsNumeric(_value))
                {
                    _value = Numeric.Round(_value);
                    // Leading zeros bring shorter values up to nine digits, so the fixed substring
                    // offsets below line up.
                    for (int x = _value.Length; x < 9; x++)
                    {
                        _value = "0" + _value;
                    }
                    string _1 = _value.Substring(0, 2);
                    string _2 = _value.Substring(2, 2);
                    string _3 = _value.Substring(4, 2);
                    string _4 = _value.Substring(6, 2);
                    byte a = Convert.ToByte(Convert.ToInt16(_1, 16));
                    byte b = Convert.ToByte(Convert.ToInt16(_2, 16));
                    byte c = Convert.ToByte(Convert.ToInt16(_3, 16));
                    byte d = Convert.ToByte(Convert.ToInt16(_4, 16));

                    byte[] frequency = { d, c, b, a, 1 };
                    com.Write(frequency, 0, 5);
                }
                else
                {
                    RadioState.FlagWarning("Invalid frequency (" + _value + ") ignored by radio driver.");
                }
            }
            catch(Exception ex)
            {
                RadioState.FlagError("FRG8800()->SetFrequency(" + _value + ")->" + ex.Message);
            }
        }

        /// <summary>
        /// Numeric.ToBool turns the data string into a bool; TX is accepted but sends nothing, and
        /// unknown names only warn.
        /// </summary>
        private void SetButton(string _Name, string _Data)
        {
            bool _value = Numeric.ToBool(_Data);

            if (_Name == "Cat")
            {
                SetCat(_value);
            }
            else if (_Name == "Power")
            {
                SetPower(_value);
            }
            else if (_Name == "TX")
            {
                return;
            }
            else
            {
                RadioState.FlagWarning("Invalid button (" + _Name + ") ignored by radio driver.");
            }
        }
        /// <summary>
        /// Filter goes through SetFilter, which in turn sends a mode frame rather than a filter
        /// frame.
        /// </summary>
        private void SetDropdown(string _Name, string _Data)
        {
            if (_Name == "Mode")
            {
                SetMode(_Data);
            }
            else if (_Name == "Filter")
            {
                SetFilter(_Data);
            }
            else
            {
                RadioState.FlagWarning("Invalid dropdown (" + _Name + ") ignored by radio driver.");
            }
        }
        /// <summary>
        /// This driver has no sliders, so every name is reported as invalid.
        /// </summary>
        private void SetSlider(string _Name, string _Data)
        {
            RadioState.FlagWarning("Invalid slider (" + _Name + ") ignored by radio driver.");
        }
        private void SetMessage(string _Name, string _Data)
        {
            RadioState.FlagWarning("Invalid message (" + _Name + ") ignored by radio driver.");
        }
        /// <summary>
        /// There is no try/catch here, so any exception from com.Send propagates to the caller.
        /// </summary>
        private void SetCat(bool _value)
        {
            if (_value)
            {
                com.Send(Commands.ExtControlOn, 0, 5);
            }
            else
            {
                com.Send(Commands.ExtControlOff, 0, 5);
            }
        }

        /// <summary>
        /// The power on and power off frames differ only in their fourth byte, 0xfe versus 0xff.
        /// </summary>
        private void SetPower(bool _value)
        {
            if (_value)
            {
                com.Send(Commands.butnPowerOn, 0, 5);
            }
            else
            {
                com.Send(Commands.butnPowerOff, 0, 5);
            }
        }

        /// <summary>
        /// Stores the choice as pending and re-sends the current mode; IsNarrowFilter then applies
        /// it to RadioState while the frame is built. Invalid values warn and leave the pending
        /// filter untouched.
        /// </summary>
        private void SetFilter(string _value)
        {
            if (_value != "Narrow" && _value != "Wide")
            {
                RadioState.FlagWarning("Invalid filter data (" + _value + ") ignored by radio driver.");
                return;
            }
            _prevFilter = _value;
            SetMode(RadioState.dropdown["Mode"]);
        }

        /// <summary>
        /// Applies any pending filter to RadioState, flagging it only if it changed, clears the
        /// pending value, and reports whether the result is Narrow. Example: after AM to USB saved
        /// Wide as pending, switching back to AM restores Wide and returns false, which gives code
        /// 0x00.
        /// </summary>
        private bool IsNarrowFilter()
        {
            if (_prevFilter.Length > 0)
            {
                if (_prevFilter != RadioState.dropdown["Filter"])
                {
                    RadioState.dropdown["Filter"] = _prevFilter;
                    RadioState.FlagDirtyDropdown("Filter");
                }
                _prevFilter = "";
            }
            return RadioState.dropdown["Filter"] == "Narrow";
        }
        /// <summary>
        /// Fixed five-byte frames for external control and power; SetMode builds its own frame of
        /// the same length.
        /// </summary>
        private struct Commands
        {
            public static byte[] ExtControlOn = new byte[] { 0, 0, 0, 0x00, 0x00 };
            public static byte[] ExtControlOff = new byte[] { 0x00, 0x00, 0x00, 0x80, 0x00 };
            public static byte[] butnPowerOn = new byte[] { 0x00, 0x00, 0x00, 0xfe, 0x80 };
            public static byte[] butnPowerOff = new byte[] { 0x00, 0x00, 0x00, 0xff, 0x80 };

        }
        /// <summary>
        /// For AM, CW and FM, each narrow code is the wide code plus 0x08 (AM 0x00 or 0x08, CW 0x03
        /// or 0x0B, FM 0x04 or 0x0C). Only these three modes call IsNarrowFilter, so a pending
        /// filter is never applied by LSB or USB. Unknown modes warn, send nothing and return
        /// false; every caller ignores the result.
        /// </summary>
        private bool SetMode(string sMode)
        {
            byte Command = 0;
            if (String.Compare(sMode, "AM") == 0)
            {
                if (IsNarrowFilter())
                {
                    Command = 0x08;
                }
                else
                {
                    Command = 0x00;
                }
            }
            else if (String.Compare(sMode, "CW") == 0)
            {
                if (IsNarrowFilter())
                {
                    Command = 0x0B;
                }
                else
                {
                    Command = 0x03;
                }
            }
            else if (String.Compare(sMode, "FM") == 0)
            {
                if (IsNarrowFilter())
                {
                    Command = 0x0C;
                }
                else
                {
                    Command = 0x04;
                }
            }
            else if (String.Compare(sMode, "LSB") == 0)
            {
                Command = 0x01;
                // LSB and USB always report Narrow. The filter in use before the first switch is kept
                // as pending, so the next AM, CW or FM command restores it through IsNarrowFilter.
                if (_prevFilter.Length == 0) _prevFilter = RadioState.dropdown["Filter"];
                RadioState.dropdown["Filter"] = "Narrow";
                RadioState.FlagDirtyDropdown("Filter");
            }
            else if (String.Compare(sMode, "USB") == 0)
            {
                Command = 0x02;
                // As with LSB, a filter already pending is kept: going from LSB to USB leaves the
                // saved Wide in place instead of saving the forced Narrow.
                if (_prevFilter.Length == 0) _prevFilter = RadioState.dropdown["Filter"];
                RadioState.dropdown["Filter"] = "Narrow";
                RadioState.FlagDirtyDropdown("Filter");
            }
            else
            {
                RadioState.FlagWarning("Invalid mode data (" + sMode + ") ignored by radio driver.");
                return false;
            }

            // The mode code takes the fourth byte, the place where the power frames carry 0xfe or
            // 0xff.
            byte[] buffer = new byte[] { 0x00, 0x00, 0x00, Command, 0x80 };
            com.Send(buffer, 0, 5);
            return true;
        }
    }
}
