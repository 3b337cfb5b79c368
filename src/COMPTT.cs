 /*
  * Keys a radio's transmit line by driving either the DTR or RTS pin of a serial port, optionally
  * inverted, and publishes a fixed radio description into RadioState. The constructor reads the
  * pin settings, fills RadioState with static buttons, dropdowns, messages, a TX status and
  * frequencies, then starts a background thread. That thread polls RadioSetState for one-shot
  * connect and close requests and for dirty keys, routing TX button changes to SetPTT, Test button
  * changes into RadioState, and DTMF messages to SendDTMF. RadioState and RadioSetState are
  * supplied by the caller and shared with that thread; every change meant for listeners is
  * announced through a FlagDirty call.
  */
 using System;
using System.IO.Ports;
using System.Threading;
using System.Collections.Generic;
using System.Collections;
using System.Net.Sockets;


namespace IXVALIN
{
    public class COMPTT
    {

        #region "variables -> controller"

        /// <summary>
        /// Set by CheckForDirtySetState; a previous instance that is still alive is aborted before
        /// it is replaced.
        /// </summary>
        Thread pollingSetChangesThread;

        private ComPort _serialPort;
        RadioConfig config;

        public RadioData RadioState
        {
            get
            {
                return _radioState;
            }
        }

        public RadioData RadioSetState
        {
            get
            {
                return _radioSetState;
            }
        }

        /// <summary>
        /// Loop condition of the polling thread: Close clears it, so the thread exits after its
        /// current pass; Connect sets it again, but only CheckForDirtySetState starts a thread.
        /// </summary>
        private volatile Boolean isRunning = false;
        private volatile RadioData _radioState = new RadioData();
        private volatile RadioData _radioSetState = new RadioData();

        /// <summary>
        /// Pin choice made once in the constructor and passed unchanged to every PTTviaSerial call.
        /// </summary>
        private Boolean _useDTR = false;
        private Boolean _useRTS = false;
        private Boolean _reversed = false;

        #endregion

        public COMPTT(ComPort com, RadioConfig _config, RadioData radioState, RadioData radioSetState)
        {
            config = _config;

            _serialPort = com;
            _radioState = radioState;
            _radioSetState = radioSetState;

            // Any SerialPTTPin value other than exactly "DTR", including an empty one, selects
            // RTS, so exactly one of the two flags ends up true.
            if (config.GetValue("SerialPTTPin") == "DTR") { _useDTR = true; _useRTS = false; } else { _useDTR = false; _useRTS = true; }
            _reversed = config.GetBool("SerialPTTPinReversed");

            if ((!_useRTS) & (!_useDTR)) _useRTS = true;

            isRunning = true;
            
            // InitDriver must fill RadioState before the polling thread starts reading its button
            // and message tables.
            InitDriver(config);
            CheckForDirtySetState();
        }

        private void InitDriver(RadioConfig config)
        {
            RadioState.id = "Serial PTT";
            RadioState.version = "1.0";
            RadioState.radio = "SerialPTT";
            // Here and below, a config value of "NULL" or an empty string both mean not
            // configured, and the built-in default stays.
            if ((config.GetValue("StaticRadioModel") != "NULL") && (config.GetValue("StaticRadioModel").Length > 0)) RadioState.radio = config.GetValue("StaticRadioModel");
            RadioState.buttons = "TX,Test";
            // Registers each button name with an empty value before the defaults of "0" are set.
            AddItemsToList(RadioState.buttons, RadioState.button);
            RadioState.button["TX"] = "0";
            RadioState.button["Test"] = "0";

            RadioState.dropdowns = "";
            // Dropdowns are built as a comma list with a trailing comma per entry, trimmed below;
            // with both StaticMode and StaticTone set, "Mode,Tone," becomes "Mode,Tone", and with
            // only StaticTone it is "Tone". The second AddItemsToList pass skips Mode because it
            // is already present.
            if ((config.GetValue("StaticMode") != "NULL") && (config.GetValue("StaticMode").Length > 0))
            {
                RadioState.dropdowns = RadioState.dropdowns + "Mode,";
                AddItemsToList(RadioState.dropdowns, RadioState.dropdown);
                AddItemsToList(RadioState.dropdowns, RadioState.list);
                RadioState.dropdown["Mode"] = config.GetValue("StaticMode");
                RadioState.list["Mode"] = config.GetValue("StaticMode");
            }
            if ((config.GetValue("StaticTone") != "NULL") && (config.GetValue("StaticTone").Length > 0))
            {
                RadioState.dropdowns = RadioState.dropdowns + "Tone,";
                AddItemsToList(RadioState.dropdowns, RadioState.dropdown);
                AddItemsToList(RadioState.dropdowns, RadioState.list);
                RadioState.dropdown["Tone"] = config.GetValue("StaticTone");
                RadioState.list["Tone"] = config.GetValue("StaticTone");
            }
            RadioState.dropdowns = RadioState.dropdowns.TrimEnd(',');

            RadioState.sliders = "";
            AddItemsToList(RadioState.sliders, RadioState.slider);
            AddItemsToList(RadioState.sliders, RadioState.range);

            RadioState.messages = "DTMF";
            AddItemsToList(RadioState.messages, RadioState.message);
            RadioState.message["DTMF"] = "";

            RadioState.statuses = "TX";
            AddItemsToList(RadioState.statuses, RadioState.status);
            RadioState.status["TX"] = "False";

            // frequency holds the receive frequency and frequencyB the transmit one; both default
            // to 146520000 unless StaticFreqRX or StaticFreqTX overrides them.
            RadioState.frequency = "146520000";
            RadioState.frequencyB = "146520000";

            if ((config.GetValue("StaticFreqRX") != "NULL") && (config.GetValue("StaticFreqRX").Length > 0)) RadioState.frequency = config.GetValue("StaticFreqRX");
            if ((config.GetValue("StaticFreqTX") != "NULL") && (config.GetValue("StaticFreqTX").Length > 0)) RadioState.frequencyB = config.GetValue("StaticFreqTX");

            // The middle field of each meter string becomes 1 while keyed, as set in
            // UpdateDisplayOnPTT.
            RadioState.smeter = "RX,0,1";
            RadioState.smeterB = "TX,0,1";
        }

        private void CheckForDirtySetState()
        {
            if (pollingSetChangesThread != null)
            {
                if (pollingSetChangesThread.IsAlive) {
                    pollingSetChangesThread.Abort();
                }
            }
            pollingSetChangesThread = new Thread(() =>
            {
                while (isRunning)
                {
                    // Connect and close are one-shot flags cleared before acting; each pass
                    // handles only one of connect, close or dirty data, so anything else waits for
                    // the next pass.
                    if (RadioSetState.connect) {
                        RadioSetState.connect = false;
                        Connect();
                    } else if (RadioSetState.close) {
                        RadioSetState.close = false;
                        Close();
                    } else if (RadioSetState.IsDirty) {
                        // Dirty frequency, dropdown and slider keys are accepted but cause no
                        // action; they are still cleared below.
                        var dirtydatakeys = RadioSetState.GetDirty();
                        for (int i = 0; i < dirtydatakeys.Count; i++) {
                            if (dirtydatakeys[i] == "frequency") {
                            } else if (dirtydatakeys[i] == "button") {
                                var dirtydatabutons = RadioSetState.GetDirtyButtons();
                                for (int x = 0; x < dirtydatabutons.Count; x++) {
                                    if (dirtydatabutons[x] == "TX") {
                                        // The requested TX value goes through SetPTT, which also
                                        // updates the displayed state.
                                        SetPTT(Numeric.ToBool(RadioSetState.button[dirtydatabutons[x]]));
                                    } else if (dirtydatabutons[x] == "Test") {
                                        // Test only mirrors the requested value into RadioState
                                        // and flags it on a real change; SetPTT reads it later to
                                        // decide whether the pin is driven.
                                        if (RadioState.button["Test"] != RadioSetState.button[dirtydatabutons[x]]) {
                                            RadioState.button["Test"] = RadioSetState.button[dirtydatabutons[x]];
                                            RadioState.FlagDirtyButton("Test");
                                        }
                                    }
                                }
                            } else if (dirtydatakeys[i] == "dropdown") {
                            } else if (dirtydatakeys[i] == "slider") {
                            } else if (dirtydatakeys[i] == "message") {
                                var dirtydatamessage = RadioSetState.GetDirtyMessages();
                                for (int x = 0; x < dirtydatamessage.Count; x++)
                                {
                                    if (dirtydatamessage[x] == "DTMF") SendDTMF(RadioSetState.message[dirtydatamessage[x]]);
                                }
                            }
                        }
                        // Cleared only after every dirty key has been handled; the loop sleeps
                        // only when nothing is pending, so queued requests run back to back.
                        RadioSetState.ClearDirty();
                    } else Thread.Sleep(100);
                }
            });
            pollingSetChangesThread.IsBackground = true;
            pollingSetChangesThread.Start();
        }

        /// <summary>
        /// Walks the items of the list string through RadioState.GetListCount and GetItemByKey and
        /// adds each missing one with an empty value; names already present keep their values, so a
        /// list can be re-applied after it grows.
        /// </summary>
        private void AddItemsToList(string list, SortedList<string, string> addto)
        {
            for (int i = 0; i < RadioState.GetListCount(list); i++)
            {
                if (!addto.ContainsKey(RadioState.GetItemByKey(list, i))) {
                    addto.Add(RadioState.GetItemByKey(list, i), "");
                }
            }
        }
        
        public void Connect()
        {
            isRunning = true;

            // Does nothing when there is no port or no configured port name; RadioState stays
            // disconnected.
            if ((_serialPort != null) && (config.SerialPort != null) && (config.SerialPort.Length > 0))
            {
                _serialPort.PortName = config.SerialPort;
                _serialPort.BaudRate = config.SerialBaudRate;
                _serialPort.Handshake = Handshake.None;
                _serialPort.Parity = Parity.None;

                try
                {
                    // A port that is already open is reused as is; a failed open flags the error
                    // and returns before isConnected is set.
                    if (!_serialPort.IsOpen) _serialPort.Open();
                }
                catch (Exception ex)
                {
                    RadioState.FlagError("Serial Port Fatal Exception -> " + ex.Message);
                    return;
                }

                // The PTT line starts at its unkeyed level.
                Radio.PTTviaSerial(_serialPort, false, _useDTR, _useRTS, _reversed);

                // Flags the static description and frequencies so listeners pick them up once the
                // port is open.
                RadioState.isConnected = true;
                RadioState.FlagDirty("id");
                RadioState.FlagDirty("version");
                RadioState.FlagDirty("radio");

                RadioState.FlagDirty("buttons");

                RadioState.FlagDirty("messages");

                RadioState.FlagDirty("statuses");

                RadioState.FlagDirty("frequency");
                RadioState.FlagDirty("frequencyB");

                RadioState.FlagDirtyButton("TX");
            }
        }
        
        /// <summary>
        /// The port is disposed and dropped, so a later Connect finds no port and returns without
        /// doing anything.
        /// </summary>
        public void Close()
        {
            isRunning = false;
            if (_serialPort != null)
            {
                if (_serialPort.IsOpen) _serialPort.Close();
                _serialPort.Dispose();
            }
            _serialPort = null;
            RadioState.isConnected = false;
        }

        /// <summary>
        /// While Test reads as true the pin is left alone but the display still follows, so
        /// transmit can be shown without keying the radio.
        /// </summary>
        private void SetPTT(Boolean _value)
        {
            if (!(Numeric.ToBool(RadioState.button["Test"]))) Radio.PTTviaSerial(_serialPort, _value, _useDTR, _useRTS, _reversed);
            UpdateDisplayOnPTT(_value);
        }

        /// <summary>
        /// Acts only when the value differs from the current TX button, so a repeated request
        /// raises no flags and does not swap frequencies. Each real change swaps frequency and
        /// frequencyB: with RX 146520000 and TX 147000000, keying shows 147000000 as frequency and
        /// unkeying swaps it back to 146520000.
        /// </summary>
        private void UpdateDisplayOnPTT(Boolean _value)
        {
            if (Numeric.ToBool(RadioState.button["TX"]) != _value)
            {
                RadioState.button["TX"] = Numeric.FromBool(_value);
                if (_value)
                {
                    RadioState.smeter = "TX,1,1";
                    RadioState.smeterB = "TX,1,1";
                    RadioState.status["TX"] = "True";
                    RadioState.FlagDirty("smeter");
                    RadioState.FlagDirty("smeterB"); 
                    RadioState.FlagDirtyStatus("TX");

                    var swpfreqs = RadioState.frequencyB;
                    RadioState.frequencyB = RadioState.frequency;
                    RadioState.frequency = swpfreqs;
                } else
                {
                    RadioState.smeter = "RX,0,1";
                    RadioState.smeterB = "TX,0,1";
                    RadioState.status["TX"] = "False";
                    RadioState.FlagDirty("smeter");
                    RadioState.FlagDirty("smeterB");
                    RadioState.FlagDirtyStatus("TX");

                    var swpfreqs = RadioState.frequencyB;
                    RadioState.frequencyB = RadioState.frequency;
                    RadioState.frequency = swpfreqs;
                }
                RadioState.FlagDirtyButton("TX");
                RadioState.FlagDirty("frequency");
                RadioState.FlagDirty("frequencyB");
            }
        }

        /// <summary>
        /// Keys the line, plays the tones, unkeys, then empties the message and flags it so
        /// listeners see it was used.
        /// </summary>
        private void SendDTMF(string _dtmf)
        {
            SetPTT(true);
            Radio.PlayDTMFTones(_dtmf);
            SetPTT(false);
            RadioState.message["DTMF"] = "";
            RadioState.FlagDirtyMessage("DTMF");
        }
    }
}
