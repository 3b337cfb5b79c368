/*
 * Bridges a radio that talks over a serial port and two shared RadioData objects: RadioState holds
 * what the driver reports, and RadioSetState holds what the operator asks for. The constructor
 * fills RadioState with the control layout and starts a background thread. That thread watches
 * RadioSetState for connect, close and dirty requests, sends the matching serial commands, and
 * mirrors each accepted value back into RadioState. After a successful Connect, a second
 * background thread polls the radio in a fixed round of steps and flags RadioState entries dirty
 * when readings change. Both threads share the one ComPort. The stopPolling/isPolling pair lets a
 * set command pause the poller so that writes and poll reads do not overlap.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.IO.Ports;
using System.Threading;
using System.Collections.Generic;

namespace IXVALIN
{
    /// <summary>
    /// Driver for one radio on one ComPort. Construction starts the set-request thread at once, but
    /// the port is only opened when RadioSetState.connect is raised. Dispose ends both worker
    /// threads and releases the port.
    /// </summary>
    public class AOR8000 : IDisposable
    {
        /// <summary>
        /// Guards Dispose so that repeated calls release the port only once.
        /// </summary>
        private bool _disposed = false;
        /// <summary>
        /// True from construction until Dispose. Both the set-request loop and the polling loop
        /// exit once it is false, and Disconnect only disposes the port when it is false.
        /// </summary>
        private volatile bool isRunning;
        /// <summary>
        /// Used for both the serial read and write buffer sizes that Connect sets.
        /// </summary>
        private int MAX_BUFFER = 256;
        /// <summary>
        /// Set to MAX_BUFFER - 1, which is 255, in the constructor.
        /// </summary>
        private int MAX_SENDRECV_BUFFER;
        /// <summary>
        /// Written by StopPolling and StartPolling on the set-request thread and read by
        /// PollingThread. When true, the poller skips Poll and idles.
        /// </summary>
        private volatile bool stopPolling = false;
        /// <summary>
        /// Handshake from the poller back to StopPolling. It is set true while the poller is
        /// running Poll steps and false once the poller has seen stopPolling and gone idle. It
        /// starts true, so StopPolling waits even before any poll thread exists.
        /// </summary>
        private volatile bool isPolling = true;

        /// <summary>
        /// Shared by the set-request thread and the polling thread. Disconnect sets it to null only
        /// after Dispose has cleared isRunning.
        /// </summary>
        private ComPort com;
        /// <summary>
        /// Created by each successful Connect and joined by Disconnect. KillPolling sets it back to
        /// null.
        /// </summary>
        private Thread pollRadio;

        /// <summary>
        /// The driver's outgoing view of the radio. Every change here is paired with a FlagDirty
        /// call so that consumers know to re-read it.
        /// </summary>
        private RadioData RadioState { get; set; }
        /// <summary>
        /// Incoming requests from the operator. The monitor thread reads it, locking it during a
        /// dirty pass.
        /// </summary>
        private RadioData RadioSetState { get; set; }
        private RadioConfig RadioConfig { get; set; }
        public string SS { get; set; }

        /// <summary>
        /// Index of the next Poll step. Connect resets it to 0 so the one-time description step
        /// runs first after each connect.
        /// </summary>
        private int iPoll = 0;
        private string MS;

        /// <summary>
        /// Only the disposing path does work. Clearing isRunning first makes Disconnect dispose and
        /// null the port instead of just closing it, and also lets both loops end.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    isRunning = false;
                    // Runs on the caller's thread. Because isRunning is already false, the monitor
                    // thread stops at its next loop check.
                    Disconnect();
                }
                _disposed = true;
            }
        }

        /// <summary>
        /// Public dispose entry. It routes through Dispose(true), and the finalizer call is
        /// suppressed since the finalizer does nothing.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// AOR8000()
        /// </summary>
        /// <param name="_port"></param>
        /// <param name="_config"></param>
        public AOR8000(ComPort _port, RadioConfig _config, RadioData _RadioState, RadioData _RadioSetState)
        {
            // 256 - 1 gives 255.
            MAX_SENDRECV_BUFFER = MAX_BUFFER - 1;
            RadioConfig = _config;
            RadioState = _RadioState;
            RadioSetState = _RadioSetState;
            com = _port;
            // Must be true before MonitorForSetRequests starts, or that thread's loop would exit
            // immediately.
            isRunning = true;
            // The layout is filled in before the monitor thread starts, so any set request it
            // handles finds the button, dropdown and slider keys already present.
            InitDriver();
            // The port is not opened here. The radio connects only when a consumer sets
            // RadioSetState.connect.
            MonitorForSetRequests();
        }

        // Destructor
        ~AOR8000()
        {
        }

        /// <summary>
        /// InitDriver()
        /// </summary>
        private void InitDriver()
        {
            // Publishes the driver identity and the full control description that consumers use to
            // build their UI. Each comma-separated name string is expanded into keys of the
            // matching SortedList before the defaults are written.
            RadioState.id = "AR-8000";
            RadioState.FlagInfo("Initializing Driver for " + RadioState.id + "  Written by LORMERIX");
            RadioState.version = "0.8";
            RadioState.radio = "AOR";
            RadioState.context = "1";

            // Only TX, Scan, ATT and SQL are announced as buttons. Tune, A / B and VOX are still
            // created below, because a SortedList indexer assignment adds a missing key.
            RadioState.buttons = "TX,Scan,ATT,SQL";
            // Creates each announced button key with "0". The assignments that follow then
            // overwrite or add specific keys.
            AddItemsToList(RadioState.buttons, RadioState.button);
            RadioState.button["TX"] = "0";
            RadioState.button["Scan"] = "0";
            RadioState.button["SQL"] = "0";
            RadioState.button["Tune"] = "0";
            RadioState.button["ATT"] = "0";
            RadioState.button["A / B"] = "0";
            RadioState.button["VOX"] = "0";

            // Mode is the only announced dropdown. Antenna and Auto Tune get list and current
            // values below, which adds those keys as well.
            RadioState.dropdowns = "Mode";
            AddItemsToList(RadioState.dropdowns, RadioState.list);
            AddItemsToList(RadioState.dropdowns, RadioState.dropdown);
            // The list value is the comma-separated choice set, and the dropdown value must be one
            // of these choices, for example NFM from this Mode list.
            RadioState.list["Mode"] = "AM,CW,LSB,USB,NFM,WFM";
            RadioState.list["Antenna"] = "One,Two";
            RadioState.list["Auto Tune"] = "Both RX/TX,TX Only,Off";
            RadioState.dropdown["Mode"] = "NFM";
            RadioState.dropdown["Antenna"] = "One";
            RadioState.dropdown["Auto Tune"] = "TX Only";

            // Each slider needs a range entry and a current value entry under the same key.
            RadioState.sliders = "AF Gain,RF Gain,RF Power,Squelch";
            AddItemsToList(RadioState.sliders, RadioState.range);
            AddItemsToList(RadioState.sliders, RadioState.slider);
            // Range strings are kept as text, with the minimum and maximum as the first two comma
            // fields, for example 0 and 255 for AF Gain. SetSldrAfGain enforces the same 0..255
            // limit.
            RadioState.range["AF Gain"] = "0,255,0";
            RadioState.range["RF Gain"] = "0,100,0 %";
            RadioState.range["RF Power"] = "5,100,0 W";
            RadioState.range["Squelch"] = "0,255,0";
            RadioState.slider["AF Gain"] = "0";
            RadioState.slider["RF Gain"] = "0";
            RadioState.slider["RF Power"] = "0";
            RadioState.slider["Squelch"] = "0";

            // The Freq Scan message carries the scan request text that SetMsgCW parses.
            RadioState.messages = "Freq Scan";
            AddItemsToList(RadioState.messages, RadioState.message);
            RadioState.message["Freq Scan"] = "";

            // Status strings use "True"/"False" rather than "0"/"1". The radio starts in VFO mode
            // with neither scan running.
            RadioState.statuses = "Freq Scan,VFO,Mem Scan";
            RadioState.AddItemsToList(RadioState.statuses, RadioState.status);
            RadioState.status["Freq Scan"] = "False";
            RadioState.status["Mem Scan"] = "False";
            RadioState.status["VFO"] = "True";
        }

        /// <summary>
        /// Named command strings used by the poll and set methods. Each one ends in ';'.
        /// </summary>
        private class Commands
        {
            public static string getFreqA = "FA;";
            public static string getFreqB = "FB;";
            public static string getModeA = "MD;";
            public static string getSmeterA = "SM0;";
            public static string getRadioStatus = "IF;";

            public static string setButnATTOn = "RA01;";
            public static string setButnATTOff = "RA00;";
            public static string setButnTXOn = "TX;";
            public static string setButnTXOff = "RX;";
            public static string getButnVFO = "FR;";
            public static string setButnVFOA = "FR0;FT0;";
            public static string setButnVFOB = "FR1;FT1;";
            public static string setButnVFOMEM = "FR2;";
            public static string getButnBandUp = "BU;";
            public static string getButnBandDown = "BD;";
            public static string getButnAnt = "AN;";
            public static string setButnAntOne = "AN0;";
            public static string setButnAntTwo = "AN1;";
            public static string getButnFine = "FS;";
            public static string setButnFineOn = "FS1;";
            public static string setButnFineOff = "FS0;";
            public static string setButnLockOn = "LK11;";
            public static string setButnLockOff = "LK00;";
            public static string getButnSpeech = "PR;";
            public static string setButnSpeechOn = "PR1;";
            public static string setButnSpeechOff = "PR0;";
            public static string setButnTuneRXTX = "AC111;";
            public static string setButnTuneTXOnly = "AC011;";
            public static string setButnTuneOff = "AC000;";
            public static string getButnTone = "TO;";
            public static string setButnToneOn = "TO1;";
            public static string setButnToneOff = "TO0;";
            public static string getButnVOX = "VX;";
            public static string setButnVOXOn = "VX1;";
            public static string setButnVOXOff = "VX0;";
            public static string getButnRIT = "RT;";
            public static string setButnRITOn = "RT1;";
            public static string setButnRITOff = "RT0;";
            public static string getButnXIT = "XT;";
            public static string setButnXITOn = "XT1;";
            public static string setButnXITOff = "XT0;";

            public static string getDpdwMode = "MD;";
            public static string getDpdwAntenna = "AN;";
            public static string setDpdwAntennaOne = "AN1;";
            public static string setDpdwAntennaTwo = "AN2;";

            public static string setAIModeC = "AI3;";
            public static string setAIModeB = "AI2;";
            public static string setAIModeA = "AI1;";
            public static string setAIModeOff = "AI0;";

            public static string getAIMode = "AI;";

        }

        /// <summary>
        /// MonitorForSetRequests()
        /// </summary>
        private void MonitorForSetRequests()
        {
            // Background loop that serves RadioSetState. Connect takes priority over close, and
            // close over dirty values. Because Connect and Disconnect run on this same thread,
            // they never overlap a set pass. The loop only sleeps when there is nothing to do, so
            // it rechecks right after finishing a pass.
            Thread checkSet = new Thread(() =>
            {
                while (isRunning)
                {
                    // Each request flag is cleared before it is acted on, so the request runs once
                    // even if Connect or Disconnect fails.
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
                    else if (RadioSetState.IsDirty)
                    {
                        // The lock holds RadioSetState steady while its dirty groups and values
                        // are read and then cleared.
                        RadioSetState.Lock();
                        // Returns group names such as "frequency" or "button". Each group may then
                        // list several dirty keys through its own GetDirty... call.
                        List<string> al = RadioSetState.GetDirty();
                        // The com != null check stops the pass once Dispose has released the port.
                        // Group names that match no branch are skipped silently.
                        for (int i = 0; com != null && i < al.Count; i++)
                        {
                            if (al[i] == "frequency")
                            {
                                SetFrequency(RadioSetState.frequency);
                                // After sending, the requested value is copied into RadioState and
                                // flagged, so consumers see it as current before the poller reads
                                // it back from the radio.
                                RadioState.frequency = RadioSetState.frequency;
                                RadioState.FlagDirty("frequency");
                            }
                            else if (al[i] == "frequencyB")
                            {
                                SetFrequencyB(RadioSetState.frequencyB);
                                RadioState.frequencyB = RadioSetState.frequencyB;
                                RadioState.FlagDirty("frequencyB");
                            }
                            else if (al[i] == "button")
                            {
                                // Every dirty button is sent and mirrored in turn. SetButton warns
                                // about names it cannot handle, but the value is still copied into
                                // RadioState.
                                List<string> cl = RadioSetState.GetDirtyButtons();
                                for (int c = 0; c < cl.Count; c++)
                                {
                                    SetButton(cl[c], RadioSetState.button[cl[c]]);
                                    RadioState.button[cl[c]] = RadioSetState.button[cl[c]];
                                    RadioState.FlagDirtyButton(cl[c]);
                                }
                            }
                            else if (al[i] == "dropdown")
                            {
                                List<string> dl = RadioSetState.GetDirtyDropdowns();
                                for (int d = 0; d < dl.Count; d++)
                                {
                                    SetDropdown(dl[d], RadioSetState.dropdown[dl[d]]);
                                    RadioState.dropdown[dl[d]] = RadioSetState.dropdown[dl[d]];
                                    RadioState.FlagDirtyDropdown(dl[d]);
                                }
                            }
                            else if (al[i] == "slider")
                            {
                                List<string> sl = RadioSetState.GetDirtySliders();
                                for (int s = 0; s < sl.Count; s++)
                                {
                                    SetSlider(sl[s], RadioSetState.slider[sl[s]]);
                                    RadioState.slider[sl[s]] = RadioSetState.slider[sl[s]];
                                    RadioState.FlagDirtySlider(sl[s]);
                                }
                            }
                            else if (al[i] == "message")
                            {
                                // Messages are sent to the radio but not copied into RadioState.
                                // SetMsgCW updates the status entries itself.
                                List<string> ml = RadioSetState.GetDirtyMessages();
                                for (int s = 0; s < ml.Count; s++)
                                {
                                    SetMessage(ml[s], RadioSetState.message[ml[s]]);
                                }
                            }
                        }
                        // This runs once after every dirty group has been handled. RadioSetState
                        // stays locked for the pass, so a change made meanwhile waits for the
                        // next pass instead of being cleared here.
                        RadioSetState.ClearDirty();
                        RadioSetState.Unlock();
                    }
                    else
                    {
                        // With no request pending, the loop checks again after 100 ms.
                        Thread.Sleep(100);
                    }
                }
            });
            // As a background thread it does not keep the process alive.
            checkSet.IsBackground = true;
            checkSet.Start();
        }

        /// <summary>
        /// AddItemsToList()
        /// </summary>
        /// <param name="list"></param>
        /// <param name="addto"></param>
        private void AddItemsToList(string list, SortedList<string, string> addto)
        {
            // Expands a comma-separated name string through RadioState's list helpers and adds
            // each missing name with the value "0". Existing keys keep their values, and a name
            // repeated in the string is added once.
            for (int i = 0; i < RadioState.GetListCount(list); i++)
            {
                if (!addto.ContainsKey(RadioState.GetItemByKey(list, i)))
                {
                    addto.Add(RadioState.GetItemByKey(list, i), "0");
                }
            }
        }

        /// <summary>
        /// ReMoveItemsToList()
        /// </summary>
        /// <param name="list"></param>
        /// <param name="addto"></param>
        private void ReMoveItemsToList(string list, SortedList<string, string> addto)
        {
            for (int i = 0; i > RadioState.GetListCount(list); i--)
            {
                if (!addto.ContainsKey(RadioState.GetItemByKey(list, i)))
                {
                    addto.Add(RadioState.GetItemByKey(list, i), "0");
                }
            }
        }

        #region INCOMING AUDIOAO  EVENTS (FROM OPERATOR)

        /// <summary>
        /// SetFrequency()
        /// </summary>
        /// <param name="_value"></param>
        private void SetFrequency(string _value)
        {
            SetFreqA(_value);
        }

        /// <summary>
        /// SetFrequencyB()
        /// </summary>
        /// <param name="_value"></param>
        private void SetFrequencyB(string _value)
        {
            SetFreqB(_value);
        }

        /// <summary>
        /// SetButton()
        /// </summary>
        /// <param name="_name"></param>
        /// <param name="_value"></param>
        private void SetButton(string name, string _value)
        {
            // Converts the text value with Numeric.ToBool and dispatches by button name. VOX has
            // an entry in RadioState.button but no branch here, so a VOX request produces the
            // warning below.
            bool _onoff = Numeric.ToBool(_value);
            if (name == "TX")
            {
                SetButnTX(_onoff);
            }
            else if (name == "Scan")
            {
                SetScan(_onoff);
            }
            else if (name == "SQL")
            {
                SetSql(_onoff);
            }
            else if (name == "Tune")
            {
                SetButnTune(_onoff);
            }
            else if (name == "A / B")
            {
                SetButnVFOAB(_onoff);
            }
            else if (name == "ATT")
            {
                SetButnATT(_onoff);
            }
            else
            {
                // Unknown names are reported and not sent. The monitor loop still copies the value
                // into RadioState.
                RadioState.FlagWarning("Invalid button (" + name + ") ignored by radio driver."); 
            }
        }

        /// <summary>
        /// SetDropdown()
        /// </summary>
        /// <param name="Name"></param>
        /// <param name="Data"></param>
        private void SetDropdown(string Name, string Data)
        {
            // Routes by dropdown name. Unknown names only produce a warning.
            if (Name == "Mode")  //-- VFO-A Mode
            {
                SetDpdwMode(Data);
            }
            else if (Name == "Antenna")
            {
                SetDpdwAntenna(Data);
            }
            else if (Name == "Auto Tune")
            {
                SetDpdwAutoTune(Data);
            }
            else
            {
                RadioState.FlagWarning("Invalid dropdown (" + Name + ") ignored by radio driver.");
            }
        }

        /// <summary>
        /// SetSlider()
        /// </summary>
        /// <param name="Name"></param>
        /// <param name="Data"></param>
        private void SetSlider(string Name, string Data)
        {
            // The value must pass Numeric.IsNumeric before any name is checked. A non-numeric
            // value is rejected for every slider, and the range limits are applied later in each
            // SetSldr method.
            if (Numeric.IsNumeric(Data))
            {
                if (Name == "AF Gain")
                {
                    SetSldrAfGain(Numeric.ToInt(Data));
                }
                else if (Name == "RF Gain")
                {
                    SetSldrRfGain(Numeric.ToInt(Data));
                }
                else if (Name == "RF Power")
                {
                    SetSldrRfPower(Numeric.ToInt(Data));
                }
                else if (Name == "Squelch")
                {
                    SetSldrSquelch(Numeric.ToInt(Data));
                }
                else
                {
                    RadioState.FlagWarning("Invalid slider (" + Name + ") ignored by radio driver.");
                }
            }
            else
            {
                RadioState.FlagWarning("Invalid slider data (" + Data + ") ignored by radio driver.");
            }
        }

        /// <summary>
        /// SetMessage()
        /// </summary>
        /// <param name="Name"></param>
        /// <param name="Data"></param>
        private void SetMessage(string Name, string Data)
        {
            // Only the Freq Scan message has a handler, and it forwards the raw text to SetMsgCW.
            if (Name == "Freq Scan")
            {
                SetMsgCW(Data);
            }
            else
            {
                RadioState.FlagWarning("Invalid message (" + Name + ") ignored by radio driver.");
            }
        }

        #endregion


        #region CONNECTIONS
        /// <summary>
        /// Connect()
        /// </summary>
        /// <returns></returns>
        private bool Connect()
        {
            // Only a Dispose sets com to null; a close keeps it, so this instance can connect
            // again.
            if (com == null) return false;
            // An already-open port counts as a failed connect, and no second poll thread is
            // started.
            if (com.IsOpen) return false;

            // Port settings are applied from RadioConfig on every connect, so changes to the
            // configuration take effect at the next connect.
            com.PortName = RadioConfig.SerialPort;
            com.BaudRate = RadioConfig.SerialBaudRate;
            // When DTR is used for CW or PTT, the configured DTR state is left alone so that this
            // driver does not toggle it.
            if (!RadioConfig.IsDTRpinUsedForCWorPTTonRadioComPort)
                com.DtrEnable = RadioConfig.SerialDTR;
            com.Handshake = System.IO.Ports.Handshake.RequestToSend;
            com.Parity = System.IO.Ports.Parity.None;
            com.DataBits = 8;
            // Selects the stop bits from the speed. For example, 9600 baud uses one stop bit,
            // while 4800 and below use two.
            if (com.BaudRate > 4800)
                com.StopBits = System.IO.Ports.StopBits.One;
            else
                com.StopBits = System.IO.Ports.StopBits.Two;
            // Both buffers are set to 256 bytes.
            com.ReadBufferSize = MAX_BUFFER;
            com.WriteBufferSize = MAX_BUFFER;
            // Reads and writes give up after 200 ms, which keeps each poll step short when the
            // radio does not answer.
            com.ReadTimeout = 200;
            com.WriteTimeout = 200;
            com.Encoding = System.Text.Encoding.ASCII;
            com.DiscardNull = false;

            // Any open failure is reported as an error and the connect ends, with isConnected left
            // false.
            try { if (com.IsOpen == false) com.Open(); }
            catch (Exception ex)
            {
                RadioState.FlagError("Serial Port Fatal Exception -> " + ex.Message);
                return false;
            }

            // Auto information is turned off before the status reads begin, and Poll step 0 checks
            // it again.
            com.SendAndReadTo(Commands.setAIModeOff, ";");

            // The RX query is sent three times and only the last reply is kept and parsed.
            com.Send("RF\r\n");
            com.Send("AT0\r\n");
            string sData = com.SendAndReadTo("RX\r\n", "\r\n");
            sData = com.SendAndReadTo("RX\r\n", "\r\n");
            sData = com.SendAndReadTo("RX\r\n", "\r\n");

            string sFreq;
            // ParseFreq needs at least six space-separated fields in the reply, otherwise the
            // connect fails here.
            if (!ParseFreq(sData, out sFreq))
            {
                RadioState.FlagError("AOR8000()->Connect()->Unable to Parse Frequency");
                return false;
            }
            // The reading is stored before the checks that follow, so a rejected value still
            // remains in RadioState.frequency.
            RadioState.frequency = sFreq;
            if (RadioState.frequency == "")
            {
                RadioState.FlagError("AOR8000()->Connect()->Read Blank Frequency");
                return false;
            }
            else if (RadioState.frequency == "0")
            {
                RadioState.FlagError("AOR8000()->Connect()->Read Zero Frequency");
                return false;
            }
            else if (!Numeric.IsNumeric(RadioState.frequency))
            {
                RadioState.FlagError("AOR8000()->Connect()->Read Invalid Frequency (NotNumeric)");
                return false;
            }

            // isConnected must be true before the poll thread starts, because PollingThread exits
            // as soon as it sees false.
            RadioState.isConnected = true;
            // Restarts the round at step 0, so the full control description is flagged again after
            // every connect.
            iPoll = 0;
            pollRadio = new Thread(() => { PollingThread(); });
            pollRadio.IsBackground = true;
            pollRadio.Start();
            return true;
        }

        /// <summary>
        /// Disconnect()
        /// </summary>
        private void Disconnect()
        {
            // Clearing isConnected first ends PollingThread's loop. Join then waits for any Poll
            // step in progress to finish, so the final commands below are not mixed with poll
            // reads.
            RadioState.isConnected = false;
            // The join can take as long as one Poll step plus the poller's 50 ms sleep.
            if (pollRadio != null) pollRadio.Join();
            if (com != null)
            {
                // The closing commands are sent before the port is closed.
                com.Send("RF\r\n");
                com.Send("EX\r\n");
                // Close and Dispose errors are ignored. The port is disposed and set to null only
                // once the driver stops, so a close can be followed by a connect.
                try
                {
                    com.Close();
                    if (!isRunning)
                        com.Dispose();
                }
                catch (Exception)
                {
                }
                if (!isRunning)
                    com = null;
            }
        }

        /// <summary>
        /// StartPolling()
        /// </summary>
        private void StartPolling()
        {
            // Polling resumes on the poller's next wake-up, within about 50 ms. The poller sets
            // isPolling back to true itself.
            stopPolling = false;
        }

        /// <summary>
        /// StopPolling()
        /// </summary>
        private void StopPolling()
        {
            // Sets the flag, then waits until the poller reports it is idle. Because the poller
            // checks the flag only between Poll calls, a step that is already running is allowed
            // to finish before this returns.
            stopPolling = true;
            int count = 0;
            // With the poller already idle, this loop is skipped and the call returns at once.
            // That is what happens when a set method calls StopPolling a second time.
            while (isPolling == true)
            {
                // This gives up after 11 sleeps of 25 ms, about 275 ms, only when no poll thread
                // is running. While the poller is busy it keeps waiting.
                Thread poller = pollRadio;
                if (count > 10 && (poller == null || !poller.IsAlive))
                {
                    return;
                }
                Thread.Sleep(25);
                count++;
            }
        }

        /// <summary>
        /// KillPolling()
        /// </summary>
        private void KillPolling()
        {
            // Waits for the poller to go idle before aborting it. Any exception from Abort is
            // swallowed, and pollRadio is cleared in every case.
            StopPolling();

            if (pollRadio != null)
            {
                try { pollRadio.Abort(); }
                catch (Exception) { }
                pollRadio = null;
            }
        }

        #endregion 


        #region POLLING

        /// <summary>
        /// PollingThread()
        /// </summary>
        private void PollingThread()
        {
            // Runs until Dispose or Disconnect. One Poll step runs per loop, with a 50 ms sleep
            // after each, so the eight-call round spans at least 400 ms.
            while (isRunning && RadioState.isConnected)
            {
                // The flag is only checked between steps. isPolling changes here, which is the
                // signal StopPolling waits on.
                if (stopPolling == false)
                {
                    isPolling = true;
                    Poll();
                }
                else
                {
                    // Reports idle on every pass while stopped.
                    isPolling = false;
                }
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Poll()
        /// </summary>
        private void Poll()
        {
            string sResult;

            switch (iPoll)
            {
                // Step 0 runs once per connect. It marks every piece of the control description
                // dirty so consumers re-read the whole layout, then makes sure auto information is
                // off.
                case 0:
                    {
                        RadioState.FlagDirty("id");
                        RadioState.FlagDirty("version");
                        RadioState.FlagDirty("context");
                        RadioState.FlagDirty("radio");
                        RadioState.FlagDirty("buttons");
                        RadioState.FlagDirty("dropdowns");
                        RadioState.FlagDirty("sliders");

                        RadioState.FlagDirtyButton("TX");
                        RadioState.FlagDirtyButton("A / B");
                        RadioState.FlagDirtyButton("ATT");

                        RadioState.FlagDirtyList("Mode");
                        RadioState.FlagDirtyList("Antenna");
                        RadioState.FlagDirtyList("Auto Tune");
                        RadioState.FlagDirtyDropdown("Mode");
                        RadioState.FlagDirtyDropdown("Antenna");
                        RadioState.FlagDirtyDropdown("Auto Tune");

                        RadioState.FlagDirtyRange("AF Gain");
                        RadioState.FlagDirtyRange("RF Gain");
                        RadioState.FlagDirtyRange("RF Power");
                        RadioState.FlagDirtyRange("Squelch");
                        RadioState.FlagDirtySlider("AF Gain");
                        RadioState.FlagDirtySlider("RF Gain");
                        RadioState.FlagDirtySlider("RF Power");
                        RadioState.FlagDirtySlider("Squelch");

                        // Set AUTO INFORMATION OFF
                        sResult = com.SendAndReadTo(Commands.getAIMode, ";");
                        // A reply that already contains "AI0;" needs no change. A reply containing
                        // "?" is not retried.
                        if (sResult.Contains("AI0;") == false && sResult.Contains("?") == false)
                        {
                            sResult = com.SendAndReadTo(Commands.setAIModeOff, ";");
                        }
                    }
                    break;

                case 1:
                    {
                        // Check Radio Status
                        sResult = com.SendAndReadTo("RX\r\n", "\r\n");
                        // Sends the RX query and hands the reply to ParseRadioStatus, which
                        // updates RadioState.frequency directly. Its return value is ignored.
                        if (ParseRadioStatus(sResult)) { };


                        // Get VFO Frequently
                        if (Numeric.ToBool(RadioState.button["A / B"]) == true)
                        {
                            // Which query is sent depends on the A / B button. The parsed result
                            // goes to frequencyB only when it differs from the stored value.
                            sResult = com.SendAndReadTo(Commands.getFreqA, ";");
                            string freq;
                            if (ParseFreq(sResult, out freq))
                            {
                                if (freq != RadioState.frequencyB)
                                {
                                    RadioState.frequencyB = freq;
                                    RadioState.FlagDirty("frequencyB");
                                }
                            }
                        }
                        else
                        {
                            sResult = com.SendAndReadTo(Commands.getFreqB, ";");
                            string freq;
                            if (ParseFreq(sResult, out freq))
                            {
                                if (freq != RadioState.frequencyB)
                                {
                                    RadioState.frequencyB = freq;
                                    RadioState.FlagDirty("frequencyB");
                                }
                            }
                        }

                        // Get S-Meter
                        sResult = com.SendAndReadTo(Commands.getSmeterA, ";");
                        string smeter;
                        // As in the other steps, the value is stored and flagged only when it
                        // changes, so steady readings raise no dirty flags.
                        if (ParseSmeter(sResult, out smeter))
                        {
                            if (smeter != RadioState.smeter)
                            {
                                RadioState.smeter = smeter;                       
                                RadioState.FlagDirty("smeter");
                            }
                        };
                    }
                    break;

                case 2:
                    {
                        // Get Antenna
                        sResult = com.SendAndReadTo(Commands.getDpdwAntenna, ";");
                        string antenna;
                        // Only replies that map to One or Two update the Antenna dropdown.
                        if (ParseAntenna(sResult, out antenna))
                        {
                            if (antenna != RadioState.dropdown["Antenna"])
                            {
                                RadioState.dropdown["Antenna"] = antenna;
                                RadioState.FlagDirtyDropdown("Antenna");
                            }
                        };
                    }
                    break;

                case 3:
                    {
                        // Auto Tune
                        sResult = com.SendAndReadTo("AC;", ";");
                        string answer;
                        // ParseTune also updates the Auto Tune dropdown as a side effect, while
                        // the Tune button is updated here.
                        if (ParseTune(sResult, out answer))
                        {
                            if (answer != RadioState.button["Tune"])
                            {
                                RadioState.button["Tune"] = answer;
                                RadioState.FlagDirtyButton("Tune");
                            }
                        }
                    }
                    break;

                case 4:
                    {
                        // AF Gain Level
                        sResult = com.SendAndReadTo("AG0;", ";");
                        string answer;
                        // The AF Gain, RF Power, RF Gain and Squelch steps each read one value and
                        // update its slider only when it changes.
                        if (ParseAfGain(sResult, out answer))
                        {
                            if (answer != RadioState.slider["AF Gain"])
                            {
                                RadioState.slider["AF Gain"] = answer;
                                RadioState.FlagDirtySlider("AF Gain");
                            }
                        }
                    }
                    break;

                case 5:
                    {
                        // RF Output Power Level
                        sResult = com.SendAndReadTo("PC;", ";");
                        string answer;
                        if (ParseRfPower(sResult, out answer))
                        {
                            if (answer != RadioState.slider["RF Power"])
                            {
                                RadioState.slider["RF Power"] = answer;
                                RadioState.FlagDirtySlider("RF Power");
                            }
                        }
                    }
                    break;

                case 6:
                    {
                        // RF Gain Level
                        sResult = com.SendAndReadTo("RG;", ";");
                        string answer;
                        if (ParseRfGain(sResult, out answer))
                        {
                            if (answer != RadioState.slider["RF Gain"])
                            {
                                RadioState.slider["RF Gain"] = answer;
                                RadioState.FlagDirtySlider("RF Gain");
                            }
                        }
                    }
                    break;

                case 7:
                    {
                        // Squelch Level
                        sResult = com.SendAndReadTo("SQ0;", ";");
                        string answer;
                        if (ParseSquelch(sResult, out answer))
                        {
                            if (answer != RadioState.slider["Squelch"])
                            {
                                RadioState.slider["Squelch"] = answer;
                                RadioState.FlagDirtySlider("Squelch");
                            }
                        }
                    }
                    break;

                default:
                    // The round is 0 through 7, followed by one call that sends nothing. For
                    // example, with iPoll at 8, default sets it to 0 and the increment below makes
                    // it 1, so step 0 is not repeated until the next Connect resets iPoll.
                    iPoll = 0;
                    break;
            }
            // Moves on to the next step for the next call.
            iPoll++;
        }

        /// <summary>
        /// DetectProtocolError()
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private bool DetectProtocolError(string data)
        {
            // A reply that starts with "?;", "E;" or "O;" counts as a radio error. It is only
            // logged when more text follows the first two characters, so a bare "?;" returns true
            // without a message.
            if (data.StartsWith("?;") || data.StartsWith("E;") || data.StartsWith("O;"))
            {
                if (data.Length > 2)
                {
                    RadioState.FlagError(data);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// ParseFreq()
        /// </summary>
        /// <param name="data"></param>
        /// <param name="freq"></param>
        /// <returns></returns>
        private bool ParseFreq(string data, out string freq)
        {
            // On any failure the out value is "0" and the result is false. Callers check the bool,
            // not the text.
            if (DetectProtocolError(data))
            {
                freq = "0";
                return false;
            }

            try
            {
                // The reply must have at least six space-separated fields. Any shorter reply makes
                // an index throw, which the catch turns into a failure.
                string[] ar = data.Split(new[] { ' ' });
                string head = ar[0];
                string _freq = ar[1];
                string pre = ar[2];
                string _mod = ar[3];
                string post = ar[4];
                string postpost = ar[5];

                // The frequency is the second field with leading R, F and zero characters
                // stripped. For example, a field of "RF0145500000" yields "145500000", and an
                // all-zero field yields an empty string.
                freq = ar[1].TrimStart('R').TrimStart('F').TrimStart('0');
                return true;
            }
            catch (Exception)
            {
                freq = "0";
                return false;
            }
        }

        /// <summary>
        /// ParseSmeter()
        /// </summary>
        /// <param name="data"></param>
        /// <param name="smeter"></param>
        /// <returns></returns>
        private bool ParseSmeter(string data, out string smeter)
        {
            // The result is a comma-separated triple: a label, the raw reading, and 20.
            if (DetectProtocolError(data))
            {
                smeter = "S0,0,21";
                return false;
            }
            
            try
            {
                // Leading S, M and $ characters and a trailing ';' are removed. The remaining text
                // is kept as the raw part, leading zeros included.
                smeter = data.TrimStart('S').TrimStart('M').TrimStart('$').TrimEnd(';');
                // If Numeric.ToInt reads the text as 5, the result is "S3,05,20" for a raw "05".
                // Readings 0..20 map to labels, and anything else falls to default.
                switch (Numeric.ToInt(smeter))
                {
                    case 0: smeter = "S0," + smeter + ",20"; break;
                    case 1: smeter = "S 1/4," + smeter + ",20"; break;
                    case 2: smeter = "S 1/2," + smeter + ",20"; break;
                    case 3: smeter = "S1," + smeter + ",20"; break;
                    case 4: smeter = "S2," + smeter + ",20"; break;
                    case 5: smeter = "S3," + smeter + ",20"; break;
                    case 6: smeter = "S4," + smeter + ",20"; break;
                    case 7: smeter = "S5," + smeter + ",20"; break;
                    case 8: smeter = "S6," + smeter + ",20"; break;
                    case 9: smeter = "S7," + smeter + ",20"; break;
                    case 10: smeter = "S8," + smeter + ",20"; break;
                    case 11: smeter = "S9," + smeter + ",20"; break;
                    case 12: smeter = "S9+10," + smeter + ",20"; break;
                    case 13: smeter = "S9+15," + smeter + ",20"; break;
                    case 14: smeter = "S9+20," + smeter + ",20"; break;
                    case 15: smeter = "S9+25," + smeter + ",20"; break;
                    case 16: smeter = "S9+30," + smeter + ",20"; break;
                    case 17: smeter = "S9+40," + smeter + ",20"; break;
                    case 18: smeter = "S9+45," + smeter + ",20"; break;
                    case 19: smeter = "S9+50," + smeter + ",20"; break;
                    case 20: smeter = "S9+60," + smeter + ",20"; break;
                    // An out-of-range reading is still returned as a success, with the raw text
                    // inside the label and 0 as the value field.
                    default: smeter = "S0(" + smeter + "),0,20"; break;
                }
                return true;
            }
            catch(Exception)
            {
                smeter = "S0,0,20";
                return false;
            }
        }

        /// <summary>
        /// ParseMode()
        /// </summary>
        /// <param name="data"></param>
        /// <param name="mode"></param>
        /// <returns></returns>
        private bool ParseMode(string data, out string mode)
        {
            // Falls back to LSB on an error reply, on fewer than six space-separated fields, or on
            // an unmapped number.
            if (DetectProtocolError(data))
            {
                mode = "LSB";
                return false;
            }

            try
            {
                string[] ar = data.Split(new[] { ' ' });
                string head = ar[0];
                string _freq = ar[1];
                string pre = ar[2];
                string _mod = ar[3];
                string post = ar[4];
                string postpost = ar[5];

                // The mode number is read from the whole reply after stripping leading M and
                // trailing D characters. It is not taken from the split fields.
                mode = data.TrimStart('M').TrimEnd('D');
                switch (Numeric.ToInt(mode))
                {
                    case 1: mode = "LSB"; break;
                    case 2: mode = "USB"; break;
                    case 3: mode = "CW"; break;
                    case 4: mode = "NFM"; break;
                    case 5: mode = "AM"; break;
                    case 6: mode = "RTTY"; break;
                    case 7: mode = "CW Reverse"; break;
                    case 9: mode = "RTTY Reverse"; break;
                    default: mode = "LSB"; break;
                }
                return true;
            }
            catch (Exception)
            {
                mode = "LSB";
                return false;
            }
        }

        /// <summary>
        /// ParseRadioStatus()
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private bool ParseRadioStatus(string data)
        {
            // Updates RadioState.frequency from the reply and returns true only for a 38-character
            // reply. Poll ignores the result.
            if (DetectProtocolError(data))
            {
                return false;
            }

            string freq;
            // A first field of MS means the frequency is taken from the fourth field. SS means it
            // is taken from the second field. Both strip leading R, F and zeros.
            string[] st = data.Split(new[] { ' ' });
            // No bounds check is made here. An MS reply must have at least four fields.
            if (st[0] == "MS")
            {
                string _freq = st[3];
                string r = _freq.TrimStart('R').TrimStart('F').TrimStart('0');
                RadioState.frequency = r;
                RadioState.FlagDirty("frequency");
            }

            // Unlike the other steps, the MS and SS branches flag frequency dirty on every read,
            // even when the value is unchanged.
            if (st[0] == "SS")
            {
                RadioState.frequency = st[1].TrimStart('R').TrimStart('F').TrimStart('0');
                RadioState.FlagDirty("frequency");
            }

            // Only the first 12 characters go through ParseFreq. The frequency changes only if
            // that parse succeeds and gives a new value.
            if (data.Length == 38)
            {
                if (ParseFreq(data.Substring(0, 12), out freq))
                {
                    if (RadioState.frequency != freq)
                    {
                        RadioState.frequency = freq;
                        RadioState.FlagDirty("frequency");
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// ParseAntenna()
        /// </summary>
        /// <param name="data"></param>
        /// <param name="antenna"></param>
        /// <returns></returns>
        private bool ParseAntenna(string data, out string antenna)
        {
            if (DetectProtocolError(data))
            {
                 antenna = "One";
                return false;
            }

            try
            {
                // For example, "AN2;" becomes "2" and maps to Two. Any other number, or text
                // Numeric.ToInt rejects, falls through to One with false.
                data = data.TrimStart('A').TrimStart('N').TrimEnd(';');
                switch (Numeric.ToInt(data))
                {
                    case 1:  antenna = "One"; return true;
                    case 2:  antenna = "Two"; return true;
                }
            }
            catch(Exception)
            {
            }
            antenna = "One";
            return false;
        }

        /// <summary>
        /// ParseTune()
        /// </summary>
        /// <param name="data"></param>
        /// <param name="answer"></param>
        /// <returns></returns>
        private bool ParseTune(string data, out string answer)
        {
            // answer becomes "1" when any of the three digits is 1, and otherwise stays "0".
            answer = "0";
            if (DetectProtocolError(data))
            {
                answer = "0";
                return false;
            }

            // Only a three-digit body is accepted. For example, "AC110;" becomes "110".
            data = data.TrimStart('A').TrimStart('C').TrimEnd(';');
            // Anything other than exactly three characters returns false with answer "0", and the
            // Auto Tune dropdown is left unchanged.
            if (data.Length == 3)
            {
                bool ATX = false;
                bool TX = false;
                // The first digit decides ATX and the second decides TX. The third digit only
                // affects answer.
                if (data[0] == '1') { answer = "1"; ATX = true; }
                if (data[1] == '1') { answer = "1"; TX = true; }
                if (data[2] == '1') answer = "1";
                // For example, "110" sets Both RX/TX, "010" sets TX Only, and "001" sets Off while
                // still returning answer "1".
                if (ATX && TX)
                {
                    if (RadioState.dropdown["Auto Tune"] != "Both RX/TX")
                    {
                        RadioState.dropdown["Auto Tune"] = "Both RX/TX";
                        RadioState.FlagDirtyDropdown("Auto Tune");
                    }
                }
                else if (TX)
                {
                    if (RadioState.dropdown["Auto Tune"] != "TX Only")
                    {
                        RadioState.dropdown["Auto Tune"] = "TX Only";
                        RadioState.FlagDirtyDropdown("Auto Tune");
                    }
                }
                else
                {
                    if (RadioState.dropdown["Auto Tune"] != "Off")
                    {
                        RadioState.dropdown["Auto Tune"] = "Off";
                        RadioState.FlagDirtyDropdown("Auto Tune");
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// ParseAfGain()
        /// </summary>
        /// <param name="data"></param>
        /// <param name="answer"></param>
        /// <returns></returns>
        private bool ParseAfGain(string data, out string answer)
        {
            answer = "0";
            if (DetectProtocolError(data))
            {
                answer = "0";
                return false;
            }

            // For example, "AG0128;" becomes "128". Leading zeros are stripped, so an all-zero
            // reply becomes empty, and the next line turns that into "0".
            data = data.TrimStart('A').TrimStart('G').TrimStart('0').TrimEnd(';');
            // This keeps a zero reading numeric instead of rejected.
            if (data.Length == 0) data = "0";
            if (Numeric.IsNumeric(data))
            {
                answer = data;
                return true;
            }
            return false;
        }

        /// <summary>
        /// ParseRfPower()
        /// </summary>
        /// <param name="data"></param>
        /// <param name="answer"></param>
        /// <returns></returns>
        private bool ParseRfPower(string data, out string answer)
        {
            answer = "0";
            if (DetectProtocolError(data))
            {
                answer = "0";
                return false;
            }

            // For example, "PC050;" gives "50".
            data = data.TrimStart('P').TrimStart('C').TrimStart('0').TrimEnd(';');
            if (data.Length == 0) data = "0"; 
            if (Numeric.IsNumeric(data))
            {
                answer = data;
                return true;
            }
            return false;
        }

        /// <summary>
        /// ParseRfGain()
        /// </summary>
        /// <param name="data"></param>
        /// <param name="answer"></param>
        /// <returns></returns>
        private bool ParseRfGain(string data, out string answer)
        {
            // Starts at "100", which is what a non-numeric reply leaves behind. An error reply
            // gives "0".
            answer = "100";
            if (DetectProtocolError(data))
            {
                answer = "0";
                return false;
            }

            // For example, "RG000;" trims to an empty string, which is then read as "0".
            data = data.TrimStart('R').TrimStart('G').TrimStart('0').TrimEnd(';');
            if (data.Length == 0) data = "0"; 
            if (Numeric.IsNumeric(data))
            {
                answer = data;
                return true;
            }
            return false;
        }

        /// <summary>
        /// ParseSquelch()
        /// </summary>
        /// <param name="data"></param>
        /// <param name="answer"></param>
        private bool ParseSquelch(string data, out string answer)
        {
            answer = "0";
            if (DetectProtocolError(data))
            {
                answer = "0";
                return false;
            }

            // For example, "SQ0010;" gives "10".
            data = data.TrimStart('S').TrimStart('Q').TrimStart('0').TrimEnd(';');
            if (data.Length == 0) data = "0"; 
            if (Numeric.IsNumeric(data))
            {
                answer = data;
                return true;
            }
            return false;
        }
        #endregion 


        #region OUTGOING RADIO COMMANDS

        /// <summary>
        /// IsSafeFrequency()
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private bool IsSafeFrequency(string data)
        {
            // A value is accepted only when it is numeric and lies strictly between 3000 and
            // 1299000000. For example, 468800000 is accepted, while 3000 itself is rejected.
            int freq = Numeric.ToInt(data);
            if ((Numeric.IsNumeric(data)) && (freq < 1299000000) && (freq > 3000))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// SetFreqA()
        /// </summary>
        /// <param name="data"></param>
        private void SetFreqA(string data)
        {
            // Rejected values are only warned about, and nothing is sent.
            if (IsSafeFrequency(data))
            {
                // After Numeric.Round, the value is padded on the left to 10 digits. For example,
                // "145500000" becomes "0145500000", and "RF0145500000" is sent with CR LF.
                data = Numeric.Round(data);
                while (data.Length < 10)
                {
                    data = "0" + data;
                }
                // Pausing the poller keeps its RX reads from mixing with this write on the shared
                // port.
                StopPolling();
                com.Send("RF" + data + "\r\n");
                // A direct frequency set puts the state back in VFO mode with both scans cleared
                // and the Scan button off.
                RadioState.FlagDirtyStatus("Freq Scan");
                RadioState.status["Freq Scan"] = "False";
                RadioState.FlagDirtyStatus("VFO");
                RadioState.status["VFO"] = "True";
                RadioState.FlagDirtyStatus("Mem Scan");
                RadioState.status["Mem Scan"] = "False";
                RadioState.FlagDirtyButton("Scan");
                RadioState.button["Scan"] = "False";
                StartPolling();
            }
            else
            {
                RadioState.FlagWarning("Invalid frequency (" + data + ") ignored by radio driver.");
            }
        }

        /// <summary>
        /// SetFreqB()
        /// </summary>
        /// <param name="data"></param>
        private void SetFreqB(string data)
        {
            // Same check and rounding as SetFreqA, but padded to 11 digits and sent as an FB
            // command ending in ';'. For example, 145500000 becomes "FB00145500000;".
            if (IsSafeFrequency(data))
            {
                data = Numeric.Round(data);
                while (data.Length < 11)
                {
                    data = "0" + data;
                }
                StopPolling();
                com.Send("FB" + data + ";");
                StartPolling();
            }
            else
            {
                RadioState.FlagWarning("Invalid frequency (" + data + ") ignored by radio driver.");
            }
        }

        /// <summary>
        /// SetButnTX()
        /// </summary>
        /// <param name="data"></param>
        private void SetButnTX(bool data)
        {
            // No command is sent. The call only pauses the poller and lets it resume.
            StopPolling();
            StartPolling();
        }

        private void SetScan(bool _value)
        {
            // Turning scan on switches to memory scan, shows SCANNING as the frequency, and does
            // not pause the poller.
            if (_value == true)
            {
                com.Send("MD1\r\n");
                com.Send("MS\r\n");
                RadioState.FlagDirtyStatus("Mem Scan");
                RadioState.status["Mem Scan"] = "True";
                RadioState.FlagDirtyStatus("VFO");
                RadioState.status["VFO"] = "False";
                RadioState.frequency = "SCANNING";
                RadioState.FlagDirty("frequency");
            }
            else
            {
                // Turning scan off returns to VFO mode, then tunes 468800000 in NFM through the
                // usual set paths. Those paths pause and resume polling themselves.
                com.Send("RF\r\n");
                RadioState.FlagDirtyStatus("Mem Scan");
                RadioState.status["Mem Scan"] = "False";
                RadioState.FlagDirtyStatus("VFO");
                RadioState.status["VFO"] = "True";
                SetFrequency("468800000");
                SetDpdwMode("NFM");
                RadioState.frequency = "468800000";
                RadioState.FlagDirty("frequency");
            }

        }

        private void SetSql(bool _value)
        {
            // SQL on sends MC2 and off sends MC0.
            if (_value == true)
            {
                com.Send("MC2\r\n");
            }
            else
            {
                com.Send("MC0\r\n");
            }
        }
        
        /// <summary>
        /// SetButnTune()
        /// </summary>
        /// <param name="data"></param>
        private void SetButnTune(bool data)
        {
            // Turning Tune on reuses the current Auto Tune choice, or TX Only when that choice is
            // Off. SetDpdwAutoTune pauses and resumes polling itself, so polling is already
            // running again before the StartPolling below.
            StopPolling();

            if (data == true)
            {
                if (RadioState.dropdown["Auto Tune"] != "Off")
                {
                    SetDpdwAutoTune(RadioState.dropdown["Auto Tune"]);
                }
                else
                {
                    SetDpdwAutoTune("TX Only");
                }
            }
            else
            {
                // Off sends the AC000 command.
                com.Send(Commands.setButnTuneOff);
            }


            StartPolling();
        }

        /// <summary>
        /// SetButnVFOAB()
        /// </summary>
        /// <param name="data"></param>
        private void SetButnVFOAB(bool data)
        {
            StopPolling();
            // On selects the B receive/transmit pair and off selects A, both sent as one string.
            if (data == true)
                com.Send(Commands.setButnVFOB);
            else
                com.Send(Commands.setButnVFOA);
            StartPolling();
        }


        /// <summary>
        /// SetButnATT()
        /// </summary>
        /// <param name="data"></param>
        private void SetButnATT(bool data)
        {
            StopPolling();
            // ATT on sends AT1 and off sends AT0, each with CR LF.
            if (data == true)
                com.Send("AT1\r\n");
            else
                com.Send("AT0\r\n");
            StartPolling();
        }

        /// <summary>
        /// SetButnVOX()
        /// </summary>
        /// <param name="data"></param>
        private void SetButnVOX(bool data)
        {
            // Sends the VX on or off command between a poller pause and resume.
            StopPolling();
            if (data == true)
                com.Send(Commands.setButnVOXOn);
            else
                com.Send(Commands.setButnVOXOff);
            StartPolling();
        }

        /// <summary>
        /// SetDpdwMode()
        /// </summary>
        /// <param name="sMode"></param>
        private void SetDpdwMode(string sMode)
        {
            // Maps the mode name to a single digit: WFM 0, NFM 1, AM 2, USB 3, LSB 4, CW 5. The
            // digit starts at 1, and an unknown name only adds a warning.
            byte mode = 1;

            if (String.Compare(sMode, "AM") == 0)
            {
                mode = 2;
            }
            else if (String.Compare (sMode, "CW") == 0)
            {
                mode = 5;
            }
            else if (String.Compare (sMode, "LSB") == 0)
            {
                mode = 4;
            }
            else if (String.Compare (sMode, "USB") == 0)
            {
                mode = 3;
            }
            else if (String.Compare(sMode, "NFM") == 0)
            {
                mode = 1;
            }
            else if (String.Compare(sMode, "WFM") == 0)
            {
                mode = 0;
            }
            else
            {
                RadioState.FlagWarning("Invalid mode data (" + sMode + ") ignored by radio driver.");
            }

            // Sends the digit, for example "MD2" for AM, followed by CR LF.
            StopPolling();
            com.Send("MD" + mode.ToString() + "\r\n");
            RadioState.button[sMode] = "0";
            RadioState.FlagDirtyButton(sMode);
            StartPolling();

        }

        private void SetDpdwAntenna(string data)
        {
            // One sends AN1 and Two sends AN2. Any other value is warned about and not sent.
            if (data == "One")
            {
                StopPolling();
                com.Send(Commands.setDpdwAntennaOne);
                StartPolling();
            }
            else if (data == "Two")
            {
                StopPolling();
                com.Send(Commands.setDpdwAntennaTwo);
                StartPolling();
            }
            else
            {
                RadioState.FlagWarning("Invalid set antenna (" + data + ") ignored by radio driver.");
            }
        }

        private void SetDpdwAutoTune(string data)
        {
            // Each tuned choice sends an EX setting, waits 200 ms, then sends the AC command. The
            // poller stays paused for the whole sequence, so nothing else reaches the port in
            // between.
            if (data == "Both RX/TX")
            {
                StopPolling();
                com.Send("EX02600001;"); // Set Auto Tune to Both RX & TX
                // Spaces the two commands 200 ms apart.
                Thread.Sleep(200);
                com.Send(Commands.setButnTuneRXTX);
                StartPolling();
            }
            else if (data == "TX Only")
            {
                StopPolling();
                com.Send("EX02600000;"); // Set Auto Tune to Tx Only
                Thread.Sleep(200);
                com.Send(Commands.setButnTuneTXOnly);
                StartPolling();
            }
            else if (data == "Off")
            {
                StopPolling();
                com.Send(Commands.setButnTuneOff);
                StartPolling();
            }
            else
            {
                RadioState.FlagWarning("Invalid set antenna (" + data + ") ignored by radio driver.");
            }
        }

        private void SetSldrAfGain(int data)
        {
            // Values outside 0..255 are dropped without a warning.
            if (data >= 0 && data <= 255)
            {
                string dat = data.ToString();
                // Pads to three digits. For example, 7 becomes "007", and "AG0007;" is sent.
                while (dat.Length < 3)
                {
                    dat = "0" + dat;
                }

                StopPolling();
                com.Send("AG0" + dat + ";");
                StartPolling();
            }
        }

        private void SetSldrRfGain(int data)
        {
            // Accepts 0..100. For example, 50 is sent as "RG050;".
            if (data >= 0 && data <= 100)
            {
                string dat = data.ToString();
                while (dat.Length < 3)
                {
                    dat = "0" + dat;
                }

                StopPolling();
                com.Send("RG" + dat + ";");
                StartPolling();
            }
        }

        private void SetSldrRfPower(int data)
        {
            // Out-of-range values are replaced by the mode's maximum rather than clamped. For
            // example, 30 in AM sends "PC025;", and 3 in any other mode sends "PC100;".
            string dat = data.ToString();
            // AM uses a 5..25 limit, and every other mode uses 5..100.
            if (RadioState.dropdown["Mode"] == "AM")
            {
                if (data < 5 || data > 25)
                {
                    dat = "25";
                }
            }
            else
            {
                if (data < 5 || data > 100)
                {
                    dat = "100";
                }
            }
            while (dat.Length < 3)
            {
                dat = "0" + dat;
            }

            StopPolling();
            com.Send("PC" + dat + ";");
            StartPolling();
        }

        private void SetSldrSquelch(int data)
        {
            // Accepts 0..255. For example, 12 is sent as "SQ0012;".
            if (data >= 0 && data <= 255)
            {
                string dat = data.ToString();
                while (dat.Length < 3)
                {
                    dat = "0" + dat;
                }

                StopPolling();
                com.Send("SQ0" + dat + ";");
                StartPolling();
            }
        }
        private void SetMsgCW(string data)
        {
            // Splitting on spaces and dots means "144 146 25 1" gives four fields, while "144.5
            // 146 25 1" gives five, with "5" as the stop field.
            string[] ar = data.Split(new[] { ' ', '.' });
            // At least four fields, with integer start, stop and interval, are needed. Otherwise
            // only the final SG is sent and the text is logged.
            if (ar.Length > 3 && IsInteger(ar[0]) && IsInteger(ar[1]) && IsInteger(ar[2])) 
            {
                string StartFreq = ar[0];
                string StopFreq = ar[1];
                string Interval = ar[2];
                string Mode = ar[3];
                // Start, stop and interval have been checked as integers above. A start or stop
                // above 2147483 wraps when multiplied by 1000.
                int sl = Convert.ToInt32(StartFreq);
                // Start and stop are multiplied by 1000 and the interval by 100. For example, "144
                // 146 25 1" gives sl 144000, su 146000 and st 2500.
                sl = sl * 1000;
                int su = Convert.ToInt32(StopFreq);
                su = su * 1000;
                int st = Convert.ToInt32(Interval);
                st = st * 100;
                RadioState.FlagInfo("SL" + sl.ToString());
                RadioState.FlagInfo("SU" + su.ToString());
                RadioState.FlagInfo("ST" + st.ToString());

                com.Send("SG\r\n");
                // For that example this sends "SE SL0144000 SU0146000 ST0002500 MD1" with CR LF,
                // and then marks the state as a frequency scan.
                com.Send("SE SL0" + sl.ToString() + " SU0" + su.ToString() + " ST000" + st.ToString() + " MD" + Mode + "\r\n");
                RadioState.FlagDirtyStatus("Freq Scan");
                RadioState.status["Freq Scan"] = "True";
                RadioState.FlagDirtyStatus("VFO");
                RadioState.status["VFO"] = "False";
                RadioState.frequency = "SCANNING";
                RadioState.FlagDirty("frequency");
                RadioState.FlagDirtyStatus("Mem Scan");
                RadioState.status["Mem Scan"] = "False";
            }

            // Runs whether or not the text was valid. The request text is logged, and the poller
            // is allowed to run even though this method never paused it.
            com.Send("SG\r\n");
            RadioState.FlagInfo(data);
            StartPolling();
        }

        private static bool IsInteger(string s)
        {
            int n;
            // Uses int.TryParse with its default rules, so a sign such as "-5" also counts as an
            // integer.
            return int.TryParse(s, out n);
        }


        #endregion

    }

}
