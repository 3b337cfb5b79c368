/*
 * Drives an AR-8600 receiver over a serial port by mirroring two shared RadioData objects:
 * RadioSetState holds requests from elsewhere, and RadioState holds what the driver reports back.
 * The constructor fills RadioState with the controls the driver offers. It then starts a
 * background thread that polls RadioSetState every 100 ms, opens or closes the port on request,
 * and turns each dirty frequency, button, dropdown, slider or message into text commands ending in
 * CRLF. For most handled items, the requested value is then copied into RadioState and flagged
 * dirty so readers see the change. Disposal or finalization clears isRunning, which ends the
 * polling loop and lets Disconnect dispose of the port.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;

namespace IXVALIN
{
    /// <summary>
    /// The instance takes over the ComPort passed to its constructor and disposes of it once the
    /// driver stops running.
    /// </summary>
    public class AOR8600 : System.IDisposable
    {
        #region IDisposable Support
        /// <summary>
        /// Set after the first Dispose call whether or not disposing was true, so later calls skip
        /// the cleanup.
        /// </summary>
        private bool _disposed = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // Just in case
                    isRunning = false;
                    // Disconnect now sees isRunning as false, so it disposes of the port and sets
                    // com to null. The polling thread leaves its loop at its next check.
                    Disconnect();
                }
            }
            _disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            // The cleanup has already run, so the finalizer, which would repeat it, is skipped.
            GC.SuppressFinalize(this);
        }
        #endregion

        /// <summary>
        /// MAX_SENDRECV_BUFFER is derived as one less than this, giving 255.
        /// </summary>
        private int MAX_BUFFER = 256;               // Half-Duplex so we can use a small buffer
        private int MAX_SENDRECV_BUFFER;
        private ComPort com;
        /// <summary>
        /// Volatile because the polling thread reads it while Dispose or the finalizer clears it on
        /// another thread. While it is true, Disconnect keeps the port for a later Connect.
        /// </summary>
        private volatile bool isRunning = false;

        private RadioData RadioState { get; set; }
        private RadioData RadioSetState { get; set; }
        private RadioConfig RadioConfig { get; set; }
        private volatile bool MemScanOn = false;

        public AOR8600(ComPort _port,
                       RadioConfig _config,
                       RadioData _radioState,
                       RadioData _radioSetState)
        {
            // Must be true before the polling thread starts, or its loop would exit at once.
            isRunning = true;
            MAX_SENDRECV_BUFFER = MAX_BUFFER - 1;
            RadioConfig = _config;
            RadioState = _radioState;
            RadioSetState = _radioSetState;
            com = _port;

            // RadioState is filled before the thread starts reading it. No connection is opened
            // here; only a connect request in RadioSetState does that.
            InitDriver();
            CheckForDirtySetState();
        }

        // Finalize (destructor overload)
        ~AOR8600()
        {
            // Runs the same stop sequence as Dispose(true) when the object was never disposed.
            isRunning = false;
            Disconnect();
        }

        /// <summary>
        /// Declares the controls this driver exposes as comma-separated name lists and gives each
        /// one a starting value. Mode lists the nine names SetMode accepts, with AM and Wide
        /// selected until Connect pushes NFM.
        /// </summary>
        private void InitDriver()
        {
            RadioState.id = "AR-8600";
            RadioState.FlagInfo("Initializing Driver for " + RadioState.id + "  Written by N0CALL");
            RadioState.version = "0.4";
            RadioState.radio = "AOR";
            RadioState.buttons = "ATT,TX,Scan,Sql";

            RadioState.AddItemsToList(RadioState.buttons, RadioState.button);
            RadioState.button["TX"] = "0";
            RadioState.button["ATT"] = "0";
            RadioState.button["Sql"] = "0";

            RadioState.dropdowns = "Mode,Filter";
            RadioState.AddItemsToList(RadioState.dropdowns, RadioState.list);
            RadioState.AddItemsToList(RadioState.dropdowns, RadioState.dropdown);
            RadioState.list["Mode"] = "AM,CW,LSB,USB,NFM,WFM,SFM,WAM,NAM";
            RadioState.dropdown["Mode"] = "AM";

            RadioState.list["Filter"] = "Narrow,Wide";
            RadioState.dropdown["Filter"] = "Wide";

            RadioState.statuses = "MSCAN On,MSCAN Off,VFO";
            RadioState.AddItemsToList(RadioState.statuses, RadioState.status);
            RadioState.status["MSCAN Off"] = "False";
            RadioState.status["MSCAN On"] = "False";
        }

        private void CheckForDirtySetState()
        {
            // Each pass handles only one of connect, close or dirty changes, in that priority
            // order, then sleeps 100 ms. A pending change therefore waits one pass while a connect
            // or close request is served.
            System.Threading.Thread t = new System.Threading.Thread(() =>
            {
                while (isRunning)
                {
                    if (RadioSetState.connect)
                    {
                        // The request flag is cleared before acting, so one request leads to one
                        // attempt; a failed Connect is not retried.
                        RadioSetState.connect = false;
                        Connect();
                    }
                    else if (RadioSetState.close)
                    {
                        RadioSetState.close = false;
                        Disconnect();
                    }
                    else if (RadioSetState.IsDirty)
                    {
                        RadioSetState.Lock();
                        List<string> dirty = RadioSetState.GetDirty();
                        // The com != null check ends the pass early once the driver has released
                        // the port, and the dirty flags are still cleared afterwards.
                        for (int i = 0; com != null && i < dirty.Count; i++)
                        {
                            if (dirty[i] == "frequency")
                            {
                                // The value is sent first, then copied into RadioState and
                                // flagged, so readers see the requested value even if the send
                                // only produced a warning.
                                SetFrequency(RadioSetState.frequency);
                                RadioState.frequency = RadioSetState.frequency;
                                RadioState.FlagDirty("frequency");
                            }
                            else if (dirty[i] == "button")
                            {
                                List<string> dirtyButtons = RadioSetState.GetDirtyButtons();
                                for (int j = 0; j < dirtyButtons.Count; j++)
                                {
                                    SetButton(dirtyButtons[j], RadioSetState.button[dirtyButtons[j]]);
                                    RadioState.button[dirtyButtons[j]] = RadioSetState.button[dirtyButtons[j]];
                                    RadioState.FlagDirtyButton(dirtyButtons[j]);
                                }
                            }
                            else if (dirty[i] == "dropdown")
                            {
                                List<string> dirtyDropdowns = RadioSetState.GetDirtyDropdowns();
                                for (int j = 0; j < dirtyDropdowns.Count; j++)
                                {
                                    if (dirtyDropdowns[j] != "Filter")
                                    {
                                        SetDropdown(dirtyDropdowns[j], RadioSetState.dropdown[dirtyDropdowns[j]]);
                                        RadioState.dropdown[dirtyDropdowns[j]] = RadioSetState.dropdown[dirtyDropdowns[j]];
                                        RadioState.FlagDirtyDropdown(dirtyDropdowns[j]);
                                    }
                                    else
                                    {
                                        // In USB or LSB the requested filter is not sent; the
                                        // reported filter is forced to Narrow instead. For
                                        // example, a Wide request while Mode is LSB shows Narrow.
                                        if ((RadioState.dropdown["Mode"] == ("USB") || (RadioState.dropdown["Mode"] == "LSB")))
                                        {
                                            RadioState.dropdown["Filter"] = "Narrow";
                                            RadioState.FlagDirtyDropdown("Filter");
                                        }
                                        else
                                        {
                                            SetDropdown(dirtyDropdowns[j], RadioSetState.dropdown[dirtyDropdowns[j]]);
                                            RadioState.dropdown[dirtyDropdowns[j]] = RadioSetState.dropdown[dirtyDropdowns[j]];
                                            RadioState.FlagDirtyDropdown(dirtyDropdowns[j]);
                                        }
                                    }
                                }
                            }
                            else if (dirty[i] == "slider")
                            {
                                List<string> dirtySliders = RadioSetState.GetDirtySliders();
                                for (int j = 0; j < dirtySliders.Count; j++)
                                {
                                    SetSlider(dirtySliders[j], RadioSetState.slider[dirtySliders[j]]);
                                    RadioState.slider[dirtySliders[j]] = RadioSetState.slider[dirtySliders[j]];
                                    RadioState.FlagDirtySlider(dirtySliders[j]);
                                }
                            }
                            else if (dirty[i] == "message")
                            {
                                List<string> dirtyMessages = RadioSetState.GetDirtyMessages();
                                for (int j = 0; j < dirtyMessages.Count; j++)
                                {
                                    // Messages are passed on but not mirrored into RadioState;
                                    // SetMessage only warns.
                                    SetMessage(dirtyMessages[j], RadioSetState.message[dirtyMessages[j]]);
                                }
                            }
                        }
                        // Dirty flags are cleared only after every dirty category in this pass has
                        // been handled. RadioSetState stays locked for the pass, so a change made
                        // meanwhile waits for the next pass instead of being cleared here.
                        RadioSetState.ClearDirty();
                        RadioSetState.Unlock();
                    }
                    System.Threading.Thread.Sleep(100);
                }
            });
            t.IsBackground = true;
            t.Start();
        }

        private bool Connect()
        {
            // Returns false when the port is missing or already open. A close keeps the port, so
            // this instance can connect again; only once the driver stops is it released.
            if (com == null || com.IsOpen)
            {
                return false;
            }
            com.PortName = RadioConfig.GetValue("SerialPort");
            // Line settings are the port name from config, 9600 baud, 8 data bits, no parity, two
            // stop bits, no handshake, ASCII text and 2-second read and write timeouts.
            com.BaudRate = 9600;
            // DTR and RTS are left alone when the DTR pin carries CW or PTT on this port.
            if (!RadioConfig.IsDTRpinUsedForCWorPTTonRadioComPort)
                com.DtrEnable = RadioConfig.SerialDTR;
            if (!RadioConfig.IsDTRpinUsedForCWorPTTonRadioComPort)
                com.RtsEnable = RadioConfig.SerialRTS;
            com.Handshake = Handshake.None;
            com.Parity = Parity.None;
            com.DataBits = 8;
            com.StopBits = StopBits.Two;
            com.ReadBufferSize = 256;
            com.ReadTimeout = 2000;
            com.WriteBufferSize = 128;
            com.WriteTimeout = 2000;
            com.Encoding = Encoding.ASCII;
            com.DiscardNull = false;

            /* Try to Connect */
            try
            {
                // A failed open flags the error and returns false, and isConnected stays
                // unchanged.
                if (!com.IsOpen)
                    com.Open();
            }
            catch (Exception ex)
            {
                RadioState.FlagError("Serial Port Fatal Exception -> " + ex.Message);
                return false;
            }

            string msg;
            string freq;

            /* Try to Read Frequency */
            msg = com.SendAndReadTo(Commands.getFreqA + "\r\n", "\r\n");
            if (!ParseFreq(msg, out freq))
            {
               
            }
            // The parsed value must be non-empty and numeric before the connection counts as made.
            // The early returns below leave the port open with isConnected false.
            RadioState.frequency = freq;
            if (RadioState.frequency == "")
            {
                RadioState.FlagError("TS480()->Connect()->Read Blank Frequency");
                return false;
            }
            if (!IXVALIN.Numeric.IsNumeric(RadioState.frequency))
            {
                RadioState.FlagError("TS480()->Connect()->Read Invalid Frequency (NotNumeric)");
                return false;
            }

            // DTR and RTS are applied again from the boolean config values after the first
            // exchange, again only when the DTR pin is free.
            if (!RadioConfig.IsDTRpinUsedForCWorPTTonRadioComPort)
                com.DtrEnable = RadioConfig.GetBool("SerialDTR");
            if (!RadioConfig.IsDTRpinUsedForCWorPTTonRadioComPort)
                com.RtsEnable = RadioConfig.GetBool("SerialRTS");

            // Flags the driver description dirty so readers reload the id, version, controls and
            // mode list.
            RadioState.FlagDirty("id");
            RadioState.FlagDirty("version");
            RadioState.FlagDirty("context");
            RadioState.FlagDirty("radio");
            RadioState.FlagDirty("buttons");
            RadioState.FlagDirty("dropdowns");
            RadioState.FlagDirtyList("Mode");

            // Pushes a fixed start-up state: attenuator, scan and squelch off, then the VFO at
            // 468800000 in NFM. The reported state matches what is sent.
            SetTX(true);
            RadioState.button["TX"] = "0"; RadioState.FlagDirtyButton("TX");

            SetCat(false);
            RadioState.button["ATT"] = "0"; RadioState.FlagDirtyButton("ATT");

            SetScan(false);
            RadioState.button["Scan"] = "0"; RadioState.FlagDirtyButton("Scan");
            RadioState.FlagDirtyStatus("MSCAN On");
            RadioState.FlagDirtyStatus("MSCAN Off");
            RadioState.status["MSCAN On"] = "False";
            RadioState.status["MSCAN Off"] = "True";

            SetSql(false);
            RadioState.button["Sql"] = "0"; RadioState.FlagDirtyButton("Sql");

            SetFrequency("468800000");
            RadioState.frequency = "468800000";
            RadioState.FlagDirty("frequency");

            SetMode("NFM");
            RadioState.dropdown["Mode"] = "NFM";
            RadioState.FlagDirtyDropdown("Mode");

            // Set only after the start-up commands, so readers see a connected state that matches
            // what was sent.
            RadioState.isConnected = true;
            return true;
        }

        /// <summary>
        /// Replies beginning with "?;", "E;" or "O;" count as errors. The text is flagged only when
        /// something follows the two-character prefix, so a bare "?;" returns true without a
        /// message.
        /// </summary>
        private bool DetectProtocolError(string data)
        {
            if (data.StartsWith("?;") || data.StartsWith("E;") || data.StartsWith("O;"))
            {
                if (data.Length > 2) { RadioState.FlagError(data); }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Takes the second space-separated token and strips leading R, F and 0 characters, so "X
        /// RF0468800000" gives "468800000". A reply with no space throws on items[1]; that is
        /// caught and reported as "0" with false.
        /// </summary>
        private bool ParseFreq(string data, out string freq)
        {
            if (DetectProtocolError(data))
            {
                freq = "0";
                return false;
            }
            try
            {
                string[] items = data.Split(' ');
                string sFreq = items[1].TrimStart('R').TrimStart('F').TrimStart('0');
                freq = sFreq;
                return true;
            }
            catch (Exception)
            {
                freq = "0";
                return false;
            }
        }

        private void Disconnect()
        {
            if (com != null)
            {
                try
                {
                    if (com.IsOpen)
                    {
                        // Sends the 5-byte external-control-off block before closing. Exceptions
                        // are swallowed, so the port is still released once the driver stops.
                        com.Write(Commands.ExtControlOff, 0, 5);
                        com.Close();    // Don't fail if port is not open
                    }
                }
                catch (Exception) {     /* Don't Whine */ }
                // Disposal happens only on the stop path. Once com is null, later dirty passes
                // send nothing and Connect returns false.
                if (!isRunning)
                {
                    com.Dispose();
                    com = null;
                }
            }
            // Reported as disconnected even when the port was already closed or missing.
            RadioState.isConnected = false;
        }
        private bool IsSafeFrequency(string data)
        {
            // Accepts only numeric strings strictly between 3000 and 1299000000. For example,
            // "468800000" passes and "3000" fails.
            int intFreqCheck = Numeric.ToInt(data);

            if ((Numeric.IsNumeric(data) == true) && (intFreqCheck < 1299000000) && (intFreqCheck > 3000))
            {
                return true;
            }
            else
                return false;
            }

        private void GetFrequency(string data)
        {
            com.Write("RX" + "\r\n");

            string[] items = data.Split(' ');
            items[0] = "DD";
            items[1] = "RF";
            items[2] = "ST";
            items[3] = "AU";
            items[4] = "MD";
            items[5] = "AT";
        }

        private void SetFrequency(string data)
        {
            try
            {
                if (IsSafeFrequency(data))
                {
                    // The rounded value is left-padded with zeros to ten digits. If rounding
                    // yields "468800000", the radio receives "RF0468800000" followed by CRLF.
                    data = IXVALIN.Numeric.Round(data);

                    while (data.Length < 10)
                    {
                        data = ("0" + data);
                    }

                    com.Write("RF" + data + "\r\n");
                }
                else
                {
                    // Out-of-range or non-numeric input sends nothing and only warns.
                    RadioState.FlagWarning("Invalid frequency (" + data + ") ignored by radio driver.");
                }
            }
            catch (Exception ex)
            {
                // Any exception from rounding or writing is flagged as an error instead of
                // reaching the polling thread.
                RadioState.FlagError("AR8K()->SetFrequency(" + data + ")->" + ex.Message);
            }
        }
        /// <summary>
        /// Maps a button name to its setter, with Numeric.ToBool turning the stored string into on
        /// or off. Power is handled here although InitDriver's button list does not include it;
        /// unknown names only warn.
        /// </summary>
        private void SetButton(string _Name, string _Data)
        {
            bool bEnabled = Numeric.ToBool(_Data);

            if (_Name == "TX")
            {
                SetTX(bEnabled);
            }
            else if (_Name == "ATT")
            {
                SetCat(bEnabled);
            }
            else if (_Name == "Scan")
            {
                SetScan(bEnabled);
            }
            else if (_Name == "Sql")
            {
                SetSql(bEnabled);
            }
            else if (_Name == "Power")
            {
                SetPower(bEnabled);
            }
            else
            {
                RadioState.FlagWarning("Invalid button (" + _Name + ") ignored by radio driver.");
            }
        }

        /// <summary>
        /// Routes Mode straight to SetMode. Filter goes through SetFilter, which ends up resending
        /// the current mode.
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
        /// No sliders are declared, so every slider request only produces a warning. SetMessage
        /// below does the same for messages.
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
        /// Command constants shared by all instances. The byte arrays are written raw, five bytes
        /// at a time, by Disconnect and SetPower, and getFreqA is the text query Connect sends.
        /// </summary>
        private struct Commands
        {
            static public string getFreqA = "RF";
            static public byte[] ExtControlOn = new byte[5];
            static public byte[] ExtControlOff = new byte[5] { 0x00, 0x00, 0x00, 0x80, 0x00 };
            static public byte[] butnPowerOn = new byte[5] { 0x00, 0x00, 0x00, 0xFE, 0x80};     // Byte 3 is 0xFE for powerOn and 0xFF for powerOff
            static public byte[] butnPowerOff = new byte[5] { 0x00, 0x00, 0x00, 0xFF, 0x80 };
        }

        private void SetTX(bool _value)
        {
        }

        /// <summary>
        /// Handles the ATT button: sends AT1 when on and AT0 when off.
        /// </summary>
        private void SetCat(bool _value)
        {
            if (_value)
                com.Send("AT1" + "\r\n");
            else
                com.Send("AT0" + "\r\n");
        }
        /// <summary>
        /// Turning scan on sends MG, marks MSCAN On and VFO off, and replaces the reported
        /// frequency with the text "Scanning". Turning it off sends RF, restores MSCAN Off and VFO,
        /// and retunes to 468800000. Each status is flagged dirty alongside its value so readers
        /// refresh both.
        /// </summary>
        private void SetScan(bool _value)
        {
            if (_value)
            {
                com.Send("MG" + "\r\n");
                RadioState.FlagDirtyStatus("MSCAN On");
                RadioState.FlagDirtyStatus("MSCAN Off");
                RadioState.status["MSCAN On"] = "True";
                RadioState.status["MSCAN Off"] = "False";
                RadioState.FlagDirtyStatus("VFO");
                RadioState.status["VFO"] = "False";
                RadioState.frequency = "Scanning";
                RadioState.FlagDirty("frequency");
            }
            else
            {
                com.Send("RF" + "\r\n");
                RadioState.FlagDirtyStatus("MSCAN On");
                RadioState.FlagDirtyStatus("MSCAN Off");
                RadioState.status["MSCAN On"] = "False";
                RadioState.status["MSCAN Off"] = "True";
                RadioState.FlagDirtyStatus("VFO");
                RadioState.status["VFO"] = "True";

                SetFrequency("468800000");
                RadioState.frequency = "468800000";
                RadioState.FlagDirty("frequency");
            }
        }

        /// <summary>
        /// Sends MC2 for on and MC1 for off; no reply is read.
        /// </summary>
        private void SetSql(bool _value)
        {
            if (_value)
            {
                com.Send("MC2" + "\r\n");
            }
            else
            {
               com.Send("MC1" + "\r\n");
            }
        }

        /// <summary>
        /// Writes the five-byte power block chosen by the flag; no reply is read.
        /// </summary>
        private void SetPower(bool _value)
        {
            if (_value)
            {
                com.Write(Commands.butnPowerOn, 0, 5);
            }
            else
            {
                com.Write(Commands.butnPowerOff, 0, 5);
            }
        }

        private string _prevFilter = "";    // Used to "re-submit" a setFilter

        /// <summary>
        /// Only Narrow and Wide are accepted. The choice is parked in _prevFilter and the current
        /// mode is resent, so SetMode's AM branch can pick it up through IsNarrowFilter.
        /// </summary>
        private void SetFilter(string _value)
        {
            if (_value !=  "Narrow" &&  _value != "Wide" )
            {
                RadioState.FlagWarning("Invalid filter data (" + _value + ") ignored by radio driver.");
                return;
            }
            _prevFilter = _value;
            SetMode(RadioState.dropdown["Mode"]);
        }

        /// <summary>
        /// Consumes the pending filter once. If it differs from the reported one, RadioState is
        /// updated and flagged, then _prevFilter is emptied so later calls use the reported value.
        /// Only the AM branch of SetMode calls this, so under another mode the pending choice waits
        /// until AM is next selected.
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
            return (RadioState.dropdown["Filter"] == "Narrow");
        }

        /// <summary>
        /// Maps a mode name to a digit and sends MD followed by it. For example, USB sends MD3, and
        /// AM sends MD8 when the filter is Narrow (the digit NAM also gets) and MD2 otherwise.
        /// Unknown names warn and return false without sending anything.
        /// </summary>
        private bool SetMode(string sMode)
        {
            // This default is overwritten in every accepted branch below.
            byte byFmMode = 1;

            if (String.Compare(sMode, "AM") == 0)
            {
                byFmMode = (byte)(IsNarrowFilter() ? 8 : 2);
            }
            else if (String.Compare(sMode, "CW") == 0)
            {
                byFmMode = 5;
            }
            else if (String.Compare(sMode, "LSB") == 0)
            {
                byFmMode = 4;
            }
            else if (String.Compare(sMode, "USB") == 0)
            {
                byFmMode = 3;
            }
            else if (String.Compare(sMode, "NFM") == 0)
            {
                byFmMode = 1;
            }
            else if (String.Compare(sMode, "WFM") == 0)
            {
                byFmMode = 0;
            }
            else if (String.Compare(sMode, "SFM") == 0)
            {
                byFmMode = 6;
            }
            else if (String.Compare(sMode, "WAM") == 0)
            {
                byFmMode = 7;
            }
            else if (String.Compare(sMode, "NAM") == 0)
            {
                byFmMode = 8;
            }
            else
            {
                RadioState.FlagWarning("Invalid mode data (" + sMode + ") ignored by radio driver.");
                return false;
            }
            com.Send("MD" + byFmMode.ToString() + "\r\n");
            RadioState.button[sMode] = "0";
            RadioState.FlagDirtyButton(sMode);
            return true;
        }   
    }
}
