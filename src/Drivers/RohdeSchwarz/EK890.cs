/*
 * Controls a radio over a serial link by reconciling two shared RadioData objects: RadioSetState
 * carries requested values, and RadioState holds what the radio reports plus the control layout.
 * The constructor builds that layout for the chosen Radio.Type and starts a background thread that
 * watches RadioSetState. That thread connects, disconnects or turns dirty requests into commands.
 * Connect opens and probes the port, then hooks the DataReceived handler and starts a polling
 * thread. Every command is framed by CreateCommand and written under comLock, and replies come
 * back either through SendCommandAndRead or the handler. The XK852 branch uses star-prefixed
 * commands and one long status reply; the other models use short query/set pairs parsed by
 * ParseResponse.
 */
using IXVALIN.Drivers;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace IXVALIN.Drivers.RohdeSchwarz
{
    /// <summary>
    /// One instance drives one radio. The monitor thread starts in the constructor and keeps
    /// running until Dispose stops it, even while no port is open.
    /// </summary>
    public class EK890 : IDisposable
    {
        #region Private Constants

        /// <summary>
        /// Pause after each single query in the non-XK852 polling loop. One pass therefore takes a
        /// full round trip plus 50 ms.
        /// </summary>
        private const int RADIO_POLLING_INTERVAL_MS = 50;
        /// <summary>
        /// Idle sleep of the set-request monitor when nothing is pending. Both Stop methods also
        /// wait this long before aborting a thread that is still alive.
        /// </summary>
        private const int MONITOR_SET_REQUESTS_INTERVAL_MS = 10;

        private const string REQUEST_MONITOR_THREAD_NAME = "MonitorForSetRequestsThread";
        private const string RADIO_POLLING_THREAD_NAME = "RadioPollingThread";

        #endregion

        #region Private Fields

        /// <summary>
        /// Loop conditions for the two worker threads. The Stop methods clear them first so a loop
        /// can end on its own before it is aborted.
        /// </summary>
        private bool isMonitoringForRequests = false;
        private bool isPollingRadio = false;
        private Thread radioPollingThread = null;
        private Thread requestMonitorThread = null;
        /// <summary>
        /// Null until Connect creates it, and set back to null by Disconnect. The monitor loop and
        /// the receive handler test it before each use.
        /// </summary>
        private ComPort com = null;

        /// <summary>
        /// Chooses the command dialect. XK852 takes its own branch in nearly every method below,
        /// and XK853/854/857/858 get different code tables in Commands.
        /// </summary>
        private Radio.Type radioType;

        /// <summary>
        /// Serializes port access between the polling thread, the monitor thread (through the Set
        /// methods) and the DataReceived handler.
        /// </summary>
        private object comLock = new object();

        #endregion

        #region Private Properties

        /// <summary>
        /// RadioState is what the radio reports plus the control layout, and it is written by the
        /// parsers and the monitor. RadioSetState is what was requested and is read and cleared by
        /// the monitor. RadioConfig supplies the serial settings used by Connect.
        /// </summary>
        private RadioData RadioState { get; set; }
        private RadioData RadioSetState { get; set; }
        private RadioConfig RadioConfig { get; set; }

        #endregion

        #region Public Constructors

        /// <summary>
        /// The constructor does not open the port. A connection is made only when the monitor
        /// thread sees RadioSetState.connect set.
        /// </summary>
        public EK890(RadioConfig config, RadioData radioState, RadioData radioSetState, Radio.Type type)
        {
            RadioConfig = config;
            RadioState = radioState;
            RadioSetState = radioSetState;
            radioType = type;

            // The layout has to be filled before the monitor starts, because the monitor and the
            // Set methods index RadioState's dictionaries by name.
            InitDriver(type);

            StartMonitoringForSetRequests();
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Mode and power saved when M-Tune is pressed and restored when it is released. Both stay
        /// empty until the first press.
        /// </summary>
        private string tmpMTuneMemA = "";
        private string tmpMTuneMemB = "";
        /// <summary>
        /// Time of the last TX button request. PollRadio uses it for XK852 to drop power to RX Only
        /// once 30 minutes pass without one.
        /// </summary>
        private DateTime LastTxTime = DateTime.Now;

        /// <summary>
        /// Fills RadioState's comma-separated control name strings. It registers each name in the
        /// matching dictionaries with "0" and then writes the real choices and defaults over those
        /// entries. Names in RadioState.buttons, dropdowns and sliders decide which controls exist,
        /// while list and range hold the choices and the slider/dropdown entries hold current
        /// values.
        /// </summary>
        private void InitDriver(Radio.Type type)
        {
            RadioState.id = "Rohde & Schwarz";
            RadioState.version = "03.21";
            RadioState.radio = type.ToString();
            if (type != Radio.Type.XK852)
            {
                RadioState.buttons = "";
                RadioState.dropdowns = "Mode,Gain,Filter";
                RadioState.sliders = "BFO,PBT";
                // Only XK854/857/858 get the transmit controls: TX, tuning, split and the Power
                // and Tx Meter dropdowns, plus RF Gain and Notch sliders.
                switch (type)
                {
                    case Radio.Type.XK854:
                    case Radio.Type.XK857:
                    case Radio.Type.XK858:
                        RadioState.buttons = "TX,A / B,A > B,Split,Tune,M-Tune,RX Ant,Notch,Pre,NB,SQL,VCMP,VOX";
                        RadioState.dropdowns += ",Power,Tx Meter";
                        RadioState.sliders += ",RF Gain,Notch";
                        break;
                }

                // Dropdown names go into both list (choices) and dropdown (selection), and slider
                // names into both range and slider. AddItemsToList skips keys that already exist,
                // so running it again keeps the entries.
                AddItemsToList(RadioState.buttons, RadioState.button);
                AddItemsToList(RadioState.dropdowns, RadioState.list);
                AddItemsToList(RadioState.dropdowns, RadioState.dropdown);
                AddItemsToList(RadioState.sliders, RadioState.range);
                AddItemsToList(RadioState.sliders, RadioState.slider);

                // Defaults for the remaining models. The switch below replaces them with the
                // FM-inclusive mode list and the two-value gain list for XK853 and up.
                RadioState.list["Mode"] = "AM,USB,LSB,FAX1,CW";
                RadioState.list["Filter"] = "0.2kHz,0.3kHz,0.4kHz,0.6kHz,0.8kHz,1.0kHz,1.5kHz,1.8kHz,2.1kHz,2.4kHz,2.7kHz,2.8kHz,3.1kHz,3.7kHz,4.5kHz,6.0kHz,8.0kHz";
                RadioState.list["Gain"] = "AGC,AGC+FAST,MGC,AGC+MGC,AGC+MGC+FAST";

                // For XK853 these assignments create Power, Tx Meter, Notch and RF Gain entries
                // through the indexer, although those names are not in its dropdowns or sliders
                // strings.
                switch (type)
                {
                    case Radio.Type.XK853:
                    case Radio.Type.XK854:
                    case Radio.Type.XK857:
                    case Radio.Type.XK858:
                        RadioState.list["Mode"] = "AM,FM,USB,LSB,FAX1,CW";
                        RadioState.list["Gain"] = "AGC,MGC";
                        RadioState.list["Filter"] = "0.2kHz,0.3kHz,0.4kHz,0.6kHz,0.8kHz,1.0kHz,1.5kHz,1.8kHz,2.1kHz,2.4kHz,2.7kHz,2.8kHz,3.1kHz,3.7kHz,4.5kHz,6.0kHz,8.0kHz";
                        RadioState.list["Power"] = "RX Only,100 W,500 W,1 kW";
                        RadioState.list["Tx Meter"] = "MOD,PWR,SWR";
                        RadioState.range["Notch"] = "0,5000,0 Hz";
                        RadioState.range["RF Gain"] = "0,120,0 dBuV";
                        RadioState.dropdown["Power"] = "RX Only";
                        RadioState.dropdown["Tx Meter"] = "PWR";
                        RadioState.slider["Notch"] = "0";
                        RadioState.slider["RF Gain"] = "0";
                        break;
                }

                // Initial selections shown until the first poll reports the radio's real state.
                RadioState.dropdown["Mode"] = "USB";
                RadioState.dropdown["Gain"] = "AGC";
                RadioState.dropdown["Filter"] = "2.8kHz";

                RadioState.range["BFO"] = "-9990,9990,0 Hz";
                RadioState.range["PBT"] = "-4000,4000,0 Hz";

                RadioState.slider["BFO"] = "0";
                RadioState.slider["PBT"] = "0";
            }
            else
            {
                // XK852 layout: TX, Tune and Split buttons, a Mode and Power dropdown, one BFO
                // slider and a Modulation status. Its lists and range are assigned before
                // AddItemsToList, which then leaves those keys as they are.
                RadioState.buttons = "TX,Tune,Split";
                RadioState.dropdowns = "Mode,Power";
                RadioState.list["Mode"] = "AME,USB,LSB,CW,ISB,FSK 1,FSK 2,FSK 3";
                RadioState.list["Power"] = "RX Only,100 W,500 W,1 kW";
                RadioState.sliders = "BFO";
                // The XK852 BFO slider runs 0..5800, and 2900 stands for zero offset. SetSlider
                // subtracts 2900 and ParseResponseXK852 adds it back.
                RadioState.range["BFO"] = "0,5800,S2900 Hz";
                RadioState.statuses = "Modulation";

                AddItemsToList(RadioState.buttons, RadioState.button);
                AddItemsToList(RadioState.dropdowns, RadioState.list);
                AddItemsToList(RadioState.dropdowns, RadioState.dropdown);
                AddItemsToList(RadioState.sliders, RadioState.range);
                AddItemsToList(RadioState.sliders, RadioState.slider);
                AddItemsToList(RadioState.statuses, RadioState.status);

                RadioState.dropdown["Mode"] = "USB";
                RadioState.dropdown["Power"] = "RX Only";
                RadioState.slider["BFO"] = "0";
                RadioState.status["Modulation"] = "0";
            }
        }

        /// <summary>
        /// Walks the i-th names of the comma-separated string as RadioData returns them and adds
        /// each missing one with value "0". Existing keys keep their value, and duplicate names are
        /// added once.
        /// </summary>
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
        /// Opens the port with 7 data bits, even parity, one stop bit, RTS handshake and ASCII
        /// encoding, using RadioConfig for name and baud. It probes the radio and, on success,
        /// hooks the receive handler and starts polling. The return value is
        /// RadioState.isConnected.
        /// </summary>
        private bool Connect()
        {
            com = new ComPort();

            com.PortName = RadioConfig.SerialPort;
            com.BaudRate = RadioConfig.SerialBaudRate;
            // DTR is set from config only when the config does not reserve that pin for CW or PTT
            // keying. Otherwise the port's own default is left in place.
            if (!RadioConfig.IsDTRpinUsedForCWorPTTonRadioComPort)
                com.DtrEnable = RadioConfig.SerialDTR;
            com.Handshake = Handshake.RequestToSend;
            com.Parity = Parity.Even;
            com.StopBits = StopBits.One;
            com.DataBits = 7;
            com.ReadBufferSize = 1024;
            com.WriteBufferSize = 1024;
            com.ReadTimeout = 1000;
            com.WriteTimeout = 1000;
            com.Encoding = Encoding.ASCII;
            com.DiscardNull = false;

            // A failed open is flagged and returns false. com stays assigned but closed, so the
            // monitor's IsOpen checks keep sends from happening.
            try
            {
                if (!com.IsOpen)
                {
                    com.Open();
                }
            }
            catch (Exception ex)
            {
                RadioState.FlagError("Exception while trying to connect to COM: " + ex.Message);

                return false;
            }

            // Other models probe with an F? query. XK852 cannot, because its replies are one long
            // status string.
            if (radioType != Radio.Type.XK852)
            {
                RadioState.isConnected = IsConnected();
            }
            else
            {
                // flush first stray response
                com.ReadTimeout = 1500;
                // The longer XK852 timeouts stay in force for the rest of the session.
                com.WriteTimeout = 1500;
                com.ReadAllBytes();
                Thread.Sleep(100);
                // This first *O1 exchange only drains whatever the radio sent first. Its reply is
                // overwritten by the second exchange below. The LF/CR trimming removes the frame
                // characters added by CreateCommand's format.
                string response = SendCommandAndRead(CreateCommand("*O1")).TrimStart('\n').TrimEnd('\r');
                Thread.Sleep(100);
                com.ReadAllBytes();
                // hopefully the basic command in the second response
                response = SendCommandAndRead(CreateCommand("*O1")).TrimStart('\n').TrimEnd('\r');

                // The second *O1 reply must look like a status string, starting "*F" and holding a
                // B and an H field. Otherwise isConnected is not set here.
                if (response.StartsWith("*F") && response.Contains('B') && response.Contains('H'))
                    RadioState.isConnected = true;
            }

            // The handler is hooked only after the probe, so probe replies are read synchronously
            // by SendCommandAndRead instead of being consumed by OnComDataReceived. A threshold of
            // 1 raises the event for every incoming byte.
            if (RadioState.isConnected)
            {
                com.ReceivedBytesThreshold = 1;
                com.DataReceived += OnComDataReceived;

                StartRadioPolling();                
            }

            return RadioState.isConnected;
        }

        /// <summary>
        /// Connection test for non-XK852 models. It sends F?, and both the framed payload and the
        /// digits after F must parse. A good reply also seeds RadioState.frequency, and each
        /// failure stage flags its own error.
        /// </summary>
        private bool IsConnected()
        {
            // Test connection by attempting to read frequency
            string response = SendCommandAndRead(CreateCommand(Commands.GetFrequency));
            string responseData;            
            if (!ParseResponseData(response, out responseData))
            {
                RadioState.FlagError("Test connection -> Unable to generally parse response from device");
                return false;
            }
            else
            {
                string frequency;
                if (ParseFrequency(responseData, out frequency))
                {
                    RadioState.frequency = frequency;
                    return true;
                }
                else
                {
                    RadioState.FlagError("Test connection -> Unable to parse RX frequency received from device");
                    return false;
                }
            }
        }

        /// <summary>
        /// Polling is stopped before the port is closed, so the poll thread is no longer using com.
        /// Close/dispose errors are flagged, but com is still nulled and isConnected cleared. When
        /// com is already null only the flags are updated.
        /// </summary>
        private void Disconnect()
        {
            StopRadioPolling();

            if (com != null)
            {
                try
                {
                    com.Close();
                    com.Dispose();
                }
                catch (Exception ex)
                {
                    RadioState.FlagError("Exception while trying to disconnect from COM: " + ex.Message);
                }
                com = null;
            }

            if (RadioState != null)
                RadioState.isConnected = false;
        }

        /// <summary>
        /// Runs on the serial event thread. Under comLock it keeps reading CR-terminated chunks
        /// while bytes remain and hands each to the model's parser. Replies read by
        /// SendCommandAndRead, which holds the same lock, never reach this handler. Any exception,
        /// such as a read that ends without a terminator, is flagged as an error.
        /// </summary>
        private void OnComDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            lock (comLock)
            {
                try
                {
                    while ((com != null) && (com.BytesToRead > 0))
                    {
                        // Disconnect does not take comLock, so com can become null between the
                        // loop test and the read. Hence the second check.
                        if (com != null)
                        {
                            if (radioType != Radio.Type.XK852)
                                ParseResponse(com.ReadTo(Commands.EndOfCommand));
                            else ParseResponseXK852(com.ReadTo(Commands.EndOfCommand));
                        }
                    }
                }
                catch (Exception ex)
                {
                    RadioState.FlagError("Exception while receiving from COM: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// The flag is set before Start so the loop condition is already true when the thread
        /// begins.
        /// </summary>
        private void StartMonitoringForSetRequests()
        {
            isMonitoringForRequests = true;

            requestMonitorThread = new Thread(new ThreadStart(MonitorForSetRequests));
            requestMonitorThread.IsBackground = true;
            requestMonitorThread.Name = REQUEST_MONITOR_THREAD_NAME;
            requestMonitorThread.Start();

            RadioState.FlagInfo("Set requests monitoring thread started.");
        }

        /// <summary>
        /// Clears the flag and waits one monitor interval so the loop can see it, then aborts and
        /// joins the thread if it is still running.
        /// </summary>
        private void StopMonitoringForSetRequests()
        {
            isMonitoringForRequests = false;
            Thread.Sleep(MONITOR_SET_REQUESTS_INTERVAL_MS);

            if (requestMonitorThread.IsAlive)
                KillThread(requestMonitorThread);

            RadioState.FlagInfo("Set requests monitoring thread stopped.");
        }

        /// <summary>
        /// One action per pass, in priority order: connect, close, then sending dirty requests. The
        /// loop sleeps only when none applies, so a burst of requests is sent back to back.
        /// </summary>
        private void MonitorForSetRequests()
        {
            while (isMonitoringForRequests)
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
                else if ((com != null) && (com.IsOpen) && (RadioSetState.IsDirty))
                {
                    // Dirty names are copied and cleared inside Lock/Unlock, and commands go out
                    // after Unlock. New requests made while commands are being sent collect for
                    // the next pass.
                    RadioSetState.Lock();
                    List<string> dirty = RadioSetState.GetDirty();
                    List<string> buttons = RadioSetState.GetDirtyButtons();
                    List<string> dropdowns = RadioSetState.GetDirtyDropdowns();
                    List<string> sliders = RadioSetState.GetDirtySliders();
                    List<string> messages = RadioSetState.GetDirtyMessages();
                    if (RadioSetState != null)
                        RadioSetState.ClearDirty();
                    RadioSetState.Unlock();

                    // Each entry in dirty is a category ("frequency", "button", ...). The
                    // per-category lists name the individual controls. The port is checked again
                    // before each category.
                    for (int i = 0; i < dirty.Count; i++)
                    {
                        if ((com != null) && (com.IsOpen))
                        {
                            if (dirty[i] == "frequency")
                            {
                                // XK852 mirrors the new frequency only if SetFrequency accepted
                                // it. Other models copy the requested value whatever SetFrequency
                                // returns, and the next F? poll replaces it with the radio's
                                // value.
                                if (radioType == Radio.Type.XK852)
                                {
                                    if (SetFrequency(RadioSetState.frequency))
                                    {
                                        RadioState.frequency = RadioSetState.frequency;
                                        RadioState.FlagDirty("frequency");
                                    }                                    
                                }
                                else
                                {
                                    SetFrequency(RadioSetState.frequency);
                                    RadioState.frequency = RadioSetState.frequency;
                                    RadioState.FlagDirty("frequency");
                                }
                            }
                            else if (dirty[i] == "frequencyB")
                            {                                
                                // SetFrequencyB sends nothing for XK852, but the requested B value
                                // is still copied into RadioState.
                                SetFrequencyB(RadioSetState.frequencyB);
                                RadioState.frequencyB = RadioSetState.frequencyB;
                                RadioState.FlagDirty("frequencyB");
                            }
                            else if (dirty[i] == "button")
                            {
                                foreach (string button in buttons)
                                {
                                    SetButton(button, RadioSetState.button[button]);
                                    // Not mirrored: names starting Stop, A / B or A > B, and Tune
                                    // on XK852. SetButton updates the frequencies for A / B and A
                                    // > B itself, and the polls report the rest. Other buttons are
                                    // copied right away so the reported state follows the request
                                    // before a poll confirms it.
                                    if (!button.StartsWith("Stop") && !button.StartsWith("A / B") && !button.StartsWith("A > B") && (!button.StartsWith("Tune") || radioType != Radio.Type.XK852))
                                    {
                                        // Stop button is only for restoring state if radio resets and switches back to RX
                                        RadioState.button[button] = RadioSetState.button[button];
                                        RadioState.FlagDirtyButton(button);
                                    }
                                }
                            }
                            else if (dirty[i] == "dropdown")
                            {
                                // Dropdowns and sliders are mirrored right after sending, without
                                // checking whether a command was built.
                                foreach (string dropdown in dropdowns)
                                {
                                    SetDropdown(dropdown, RadioSetState.dropdown[dropdown]);
                                    RadioState.dropdown[dropdown] = RadioSetState.dropdown[dropdown];
                                    RadioState.FlagDirtyDropdown(dropdown);
                                }
                            }
                            else if (dirty[i] == "slider")
                            {
                                foreach (string slider in sliders)
                                {
                                    SetSlider(slider, RadioSetState.slider[slider]);
                                    RadioState.slider[slider] = RadioSetState.slider[slider];
                                    RadioState.FlagDirtySlider(slider);
                                }
                            }
                        }
                    }
                }
                else
                {
                    Thread.Sleep(MONITOR_SET_REQUESTS_INTERVAL_MS);
                }
            }
        }

        /// <summary>
        /// Rejects values outside 300 Hz..30 MHz with a warning and false. Otherwise it rounds to
        /// whole Hz and sends one frequency command. With Split on, B is resent with it, for
        /// example "F7074000,7080000"; without Split it is just "F7074000".
        /// </summary>
        private bool SetFrequency(string rxFrequency)
        {
            if (!FrequencyIsValid(rxFrequency))
            {
                RadioState.FlagWarning(string.Format("Invalid frequency (RX={0}) ignored by radio driver.",
                    rxFrequency));
                return false;
            }

            rxFrequency = Numeric.Round(rxFrequency); // Hz

            string command;

            if (radioType != Radio.Type.XK852 && RadioState.button.ContainsKey("Split"))
            {
                if (Numeric.ToBool(RadioState.button["Split"]))
                {
                    command = CreateCommand("F" + rxFrequency + "," + RadioState.frequencyB);
                }
                else
                {
                    command = CreateCommand("F" + rxFrequency);
                }
            }
            else
            {
                // XK852 takes tens of Hz padded to seven digits: 14200000 becomes "*F1420000" and
                // 3500000 becomes "*F0350000". When not split, B is kept equal to A, rebuilt from
                // the truncated value.
                if (radioType != Radio.Type.XK852)
                    command = CreateCommand("F" + rxFrequency);
                else
                {
                    rxFrequency = (Numeric.ToInt(rxFrequency) / 10).ToString();
                    command = CreateCommand("*F" + rxFrequency.PadLeft(7, '0'));
                    if (!Numeric.ToBool(RadioState.button["Split"]))
                    {
                        RadioState.frequencyB = (Numeric.ToInt(rxFrequency) * 10).ToString();
                        RadioState.FlagDirty("frequencyB");
                    }
                }
            }

            // SendCommand also waits 75 ms after writing, which spaces out consecutive set
            // commands.
            SendCommand(command);

            return true;
        }

        /// <summary>
        /// On non-XK852 models B can only be set together with A, so the current A is resent:
        /// B=7080000 with A=7074000 gives "F7074000,7080000". XK852 handles split at TX time
        /// instead, so nothing is sent here.
        /// </summary>
        private void SetFrequencyB(string txFrequency)
        {
            if (radioType != Radio.Type.XK852)
            {
                if (!FrequencyIsValid(txFrequency))
                {
                    RadioState.FlagWarning(string.Format("Invalid frequency (RX={0}) ignored by radio driver.",
                        txFrequency));
                    return;
                }

                txFrequency = Numeric.Round(txFrequency); // Hz

                string command = CreateCommand("F" + RadioState.frequency + "," + txFrequency);

                SendCommand(command);
            }
        }

        /// <summary>
        /// Maps a button name and its "1"/"0" value to one command, usually a short code followed
        /// by 1 or 0. Branches that send several commands themselves leave command empty. Whatever
        /// is left in command is logged as SET and sent at the end.
        /// </summary>
        private void SetButton(string name, string value)
        {
            bool flag = Numeric.ToBool(value);

            string command = string.Empty;
            string component = "";

            switch (name)
            {
                case "TX":
                    if (radioType != Radio.Type.XK852)
                        command = CreateCommand("X" + (Numeric.ToBool(value) ? "1" : "0"));
                    else
                    {
                        // make sure keying stays enabled while TX button down
                        LastTxTime = DateTime.Now;
                        // XK852 has a single frequency, so split is done by retuning around
                        // keying. With A=7000000 and B=7100000, pressing TX sends "*F0710000",
                        // stores 7000000 in frequencyB and then sends "*X1". The next status poll
                        // reports 7100000 as frequency. Releasing sends "*X2" and retunes to the
                        // stored value, swapping the two back.
                        if (Numeric.ToBool(value))
                        {
                            if (Numeric.ToBool(RadioState.button["Split"]))
                            {
                                int rxFreq = Numeric.ToInt(RadioState.frequencyB) / 10;
                                string rxFrequency = rxFreq.ToString().PadLeft(7, '0');
                                RadioState.frequencyB = RadioState.frequency;
                                RadioState.FlagDirty("frequencyB");
                                SendCommand(CreateCommand("*F" + rxFrequency));
                            }
                            SendCommand(CreateCommand("*X1"));
                        }
                        else
                        {
                            SendCommand(CreateCommand("*X2"));
                            if (Numeric.ToBool(RadioState.button["Split"]))
                            {
                                int rxFreq = Numeric.ToInt(RadioState.frequencyB) / 10;
                                string rxFrequency = rxFreq.ToString().PadLeft(7, '0');
                                RadioState.frequencyB = RadioState.frequency;
                                RadioState.FlagDirty("frequencyB");
                                SendCommand(CreateCommand("*F" + rxFrequency));
                            }
                        }
                    }
                    break;
                case "Tune":
                    // Tune sends "Y1" (or "*Y " for XK852) whatever the value. Tune ending is
                    // reported by Y? polls on the other models.
                    if (radioType != Radio.Type.XK852)
                        command = CreateCommand("Y1");
                    else
                    {
                        command = CreateCommand("*Y ");
                    }
                    break;
                case "M-Tune":
                    // On press, the current mode and power are saved and CW and 100 W are set if
                    // not already active, then "X1" keys the radio. On release, "X0" is sent first
                    // and the saved mode and power are restored. A release before any press
                    // restores empty strings, which SetDropdown only reports as warnings. These
                    // SetDropdown calls send at once but do not change RadioState.dropdown;
                    // polling picks the change up.
                    if (Numeric.ToBool(value))
                    {
                        component = RadioState.dropdown["Mode"];
                        if (!component.Contains("CW"))
                            SetDropdown("Mode", "CW");
                        tmpMTuneMemA = component;

                        component = RadioState.dropdown["Power"];
                        if (!component.Contains("100 W"))
                            SetDropdown("Power", "100 W");
                        tmpMTuneMemB = component;
                    }
                    command = CreateCommand("X" + (Numeric.ToBool(value) ? "1" : "0"));                    
                    SendCommand(command);

                    if (!Numeric.ToBool(value))
                    {
                        SetDropdown("Mode", tmpMTuneMemA);
                        SetDropdown("Power", tmpMTuneMemB);
                    }
                    // Cleared because this case already sent its command. Otherwise the shared
                    // send below would repeat it.
                    command = string.Empty;
                    break;
                case "RX Ant":
                    command = CreateCommand("CFGA" + (Numeric.ToBool(value) ? "1" : "0"));
                    break;
                // Reuses the current notch slider value, so toggling keeps the notch frequency:
                // slider 1200 switched on gives "NF-1200,1".
                case "Notch":
                    command = CreateCommand(
                        "NF-" +
                        RadioState.slider["Notch"] +
                        "," + (Numeric.ToBool(value) ? "1" : "0"));
                    break;

                case "A / B":
                    // With Split on, the pair is sent swapped ("F<B>,<A>") and the F? poll updates
                    // both fields. With Split off, A and B are swapped locally, both are flagged,
                    // and the radio is tuned to the new A.
                    if (RadioState.button.ContainsKey("Split"))
                    {
                        if (Numeric.ToBool(RadioState.button["Split"]))
                        {
                            command = CreateCommand("F" + RadioState.frequencyB + "," + RadioState.frequency);
                        }
                        else
                        {
                            string temp = RadioState.frequency;
                            RadioState.frequency = RadioState.frequencyB;
                            RadioState.frequencyB = temp;
                            RadioState.FlagDirty("frequency");
                            RadioState.FlagDirty("frequencyB");
                            command = CreateCommand("F" + RadioState.frequency);
                        }
                    }
                    else
                    {
                        command = CreateCommand("F" + RadioState.frequencyB + "," + RadioState.frequency);
                    }
                    break;
                case "A > B":
                    // Sends A as both frequencies and copies A into B locally only when they
                    // differ, so no needless dirty flag is raised.
                    command = CreateCommand("F" + RadioState.frequency + "," + RadioState.frequency);
                    if (RadioState.frequency != RadioState.frequencyB)
                    {
                        // Copy A to B
                        RadioState.frequencyB = RadioState.frequency;
                        RadioState.FlagDirty("frequencyB");
                    }
                    break;
                case "Split":
                    if (radioType != Radio.Type.XK852)
                    {
                        // Turning split on while A equals B moves B up 5 kHz so the pair really
                        // differs: A=14200000 sends "F14200000,14205000". Turning it off sends A
                        // twice. XK852 returns with nothing sent, because its split happens in the
                        // TX case.
                        if (Numeric.ToBool(value))
                        {
                            if (RadioState.frequency == RadioState.frequencyB)
                            {
                                // Prevent B from equalling A essentially turning Split off
                                command = CreateCommand("F" + RadioState.frequency +
                                    "," +
                                    (Numeric.ToDouble(RadioState.frequency) + (5 * 1000)).ToString());
                            }
                            else
                            {
                                command = CreateCommand("F" + RadioState.frequency + "," + RadioState.frequencyB);
                            }
                        }
                        else
                        {
                            // This doesn't seem necessary, but radio was showing different numbers in A and B fields when unsplit (even if subsequent polling showed correct number)
                            command = CreateCommand("F" + RadioState.frequency + "," + RadioState.frequency);
                        }
                    }
                    else return;
                    break;
                case "NB":
                    command = CreateCommand("NB" + (Numeric.ToBool(value) ? "1" : "0"));
                    break;
                case "Pre":
                    command = CreateCommand("PA" + (Numeric.ToBool(value) ? "1" : "0"));
                    break;
                case "SQL":
                    command = CreateCommand("SQ" + (Numeric.ToBool(value) ? "1" : "0"));
                    break;
                case "VCMP":
                    command = CreateCommand("VC" + (Numeric.ToBool(value) ? "1" : "0"));
                    break;
                case "VOX":
                    command = CreateCommand("VO" + (Numeric.ToBool(value) ? "1" : "0"));
                    break;

                // Unknown names leave command empty, so nothing is sent beyond the warning.
                default:
                    RadioState.FlagWarning("Invalid button (" + name + ") ignored by radio driver.");
                    break;
            }

            if (!String.IsNullOrEmpty(command))
            {
                RadioState.FlagInfo("SET: " + command.Trim('\r','\n'));
                SendCommand(command);
            }
        }

        /// <summary>
        /// Turns a dropdown choice into a command. Modes, gains and filters go through the Commands
        /// tables, and XK852 uses its own star codes. An empty command ends in a "Could not parse"
        /// warning, so an unknown name produces two warnings.
        /// </summary>
        private void SetDropdown(string name, string value)
        {
            string command = string.Empty;

            switch (name)
            {
                case "Mode":
                    if (radioType != Radio.Type.XK852)
                    {
                        string modeComponent;
                        if (Commands.TryGetModeCommandValue(value, out modeComponent))
                            command = CreateCommand(string.Format(Commands.SetMode, modeComponent));
                    }
                    else
                    {
                        // Any other XK852 mode yields a frame with an empty payload. That string
                        // is still non-empty, so it is logged and sent.
                        if (value == "AME")
                            command = CreateCommand("*I1");
                        else if (value == "USB")
                            command = CreateCommand("*I2");
                        else if (value == "LSB")
                            command = CreateCommand("*I3");
                        else if (value == "CW")
                            command = CreateCommand("*I5");
                        else if (value == "ISB")
                            command = CreateCommand("*I6");
                        else if (value == "FSK 1")
                            command = CreateCommand("*I7");
                        else if (value == "FSK 2")
                            command = CreateCommand("*I8");
                        else if (value == "FSK 3")
                            command = CreateCommand("*I9");
                        else command = CreateCommand("");

                    }
                    break;

                // Gain codes depend on the model: "MGC" becomes "R1" on XK853/854/857/858 and "R5"
                // on the others.
                case "Gain":
                    string gainComponent;
                    if (Commands.TryGetGainCommandValue(radioType, value, out gainComponent))
                        command = CreateCommand(string.Format(Commands.SetGain, gainComponent));
                    break;

                // "2.8kHz" becomes "W2800" on XK853 and up (Hz) and "W28" on the others (tenths of
                // kHz).
                case "Filter":
                    string bandwidthComponent;
                    if (Commands.TryGetBandwidthCommandValue(radioType, value, out bandwidthComponent))
                    {
                        command = CreateCommand(string.Format(Commands.SetBandwidth, bandwidthComponent));
                    }
                    break;

                case "Power":
                    // Power steps map to PW0..PW3, or *S1..*S4 on XK852. Any other value leaves
                    // command empty and only warns.
                    if (radioType != Radio.Type.XK852)
                    {
                        if (value == "RX Only")
                            command = CreateCommand("PW0");
                        else if (value == "100 W")
                            command = CreateCommand("PW1");
                        else if (value == "500 W")
                            command = CreateCommand("PW2");
                        else if (value == "1 kW")
                            command = CreateCommand("PW3");
                    }
                    else
                    {
                        if (value == "RX Only")
                            command = CreateCommand("*S1");
                        else if (value == "100 W")
                            command = CreateCommand("*S2");
                        else if (value == "500 W")
                            command = CreateCommand("*S3");
                        else if (value == "1 kW")
                            command = CreateCommand("*S4");
                    }
                    break;

                case "Tx Meter":
                    // Tx Meter returns before the warning and sends nothing. Its choice only
                    // exists in RadioState.
                    return;

                default:
                    RadioState.FlagWarning("Invalid dropdown (" + name + ") ignored by radio driver.");
                    break;
            }

            if (String.IsNullOrEmpty(command))
            {
                RadioState.FlagWarning(string.Format("Could not parse value '{0}' for dropdown '{1}'", value, name));
            }
            else
            {
                RadioState.FlagInfo("SET: " + command.Trim('\r','\n'));
                SendCommand(command);
            }
        }

        /// <summary>
        /// Turns a slider value into a command. As in SetDropdown, an unknown name or unparsable
        /// value ends with a warning and nothing sent.
        /// </summary>
        private void SetSlider(string name, string value)
        {
            string command = string.Empty;

            switch (name)
            {
                case "BFO":
                    // The value is parsed as a float and written back out, so "-150" is sent as
                    // "B-150".
                    if (radioType != Radio.Type.XK852)
                    {
                        string bfoComponent;
                        if (Commands.TryGetBFOCommandValue(value, out bfoComponent))
                            command = CreateCommand(string.Format(Commands.SetBFO, bfoComponent));
                    }
                    else
                    {
                        // XK852 steps the BFO by 100 Hz around 2900, and integer division
                        // truncates toward zero. 3450 gives "*B05+", 2300 gives "*B06-" and 2850
                        // gives "*B00+".
                        int b = Numeric.ToInt(value) - 2900;
                        int bfo = b / 100;
                        if (bfo < 0)
                            command = CreateCommand("*B" + Math.Abs(bfo).ToString().PadLeft(2, '0') + "-");
                        else
                            command = CreateCommand("*B" + Math.Abs(bfo).ToString().PadLeft(2, '0') + "+");
                    }
                    break;

                case "PBT":
                    // PBT is sent as received, with no parsing, so any string becomes "PB<value>".
                    command = CreateCommand(string.Format(Commands.SetPassbandTuning, value));
                    break;

                case "Notch":
                    string notchComponent;
                    if (Commands.TryGetNotchCommandValue(value, out notchComponent))
                        command = CreateCommand(string.Format(Commands.SetNotch, "-" + notchComponent) + ",1");
                    break;

                case "RF Gain":
                    int rfgain;
                    if (int.TryParse(value, out rfgain))
                    {
                        // Clamped to 0..126 before sending, so 130 gives "R1,126". A non-integer
                        // value builds no command.
                        rfgain = Math.Max(Math.Min(rfgain, 126), 0);
                        command = CreateCommand("R1," + rfgain.ToString());
                    }
                    break;

                default:
                    RadioState.FlagWarning("Invalid slider (" + name + ") ignored by radio driver.");
                    break;
            }

            if (String.IsNullOrEmpty(command))
            {
                RadioState.FlagWarning(string.Format("Could not parse value '{0}' for slider '{1}'", value, name));
            }
            else
            {
                RadioState.FlagInfo("SET: " + command.Trim('\r','\n'));
                SendCommand(command);
            }
        }

        /// <summary>
        /// After the thread starts, every layout field is flagged dirty so consumers reread the
        /// whole control set for the new connection.
        /// </summary>
        private void StartRadioPolling()
        {
            isPollingRadio = true;

            radioPollingThread = new Thread(new ThreadStart(PollRadio));
            radioPollingThread.IsBackground = true;
            radioPollingThread.Name = RADIO_POLLING_THREAD_NAME;
            radioPollingThread.Start();

            RadioState.FlagDirty("id");
            RadioState.FlagDirty("version");
            RadioState.FlagDirty("radio");
            RadioState.FlagDirty("buttons");
            RadioState.FlagDirty("dropdowns");
            RadioState.FlagDirty("messages");
            RadioState.FlagDirty("sliders");
            RadioState.FlagDirty("statuses");

            RadioState.FlagInfo("Radio polling thread started.");
        }

        /// <summary>
        /// Null checks are needed because Disconnect can run before polling ever started, or after
        /// RadioState is gone.
        /// </summary>
        private void StopRadioPolling()
        {
            isPollingRadio = false;
            Thread.Sleep(MONITOR_SET_REQUESTS_INTERVAL_MS);

            if (radioPollingThread != null && radioPollingThread.IsAlive)
                KillThread(radioPollingThread);

            if (RadioState != null)
                RadioState.FlagInfo("Radio polling thread stopped.");
        }        

        /// <summary>
        /// XK852 only sends status requests, and its replies arrive through OnComDataReceived. The
        /// other models run a synchronous query loop: one full sweep of the idle list first, then
        /// one query per pass taken from the idle or in-TX list.
        /// </summary>
        private void PollRadio()
        {
            if (radioType == Radio.Type.XK852)
            {
                while (isPollingRadio)
                {
                    // Two status requests every 200 ms. With SendCommand's own 75 ms waits a cycle
                    // lasts about 550 ms.
                    SendCommand(CreateCommand("*O1"));
                    Thread.Sleep(200);
                    SendCommand(CreateCommand("*O4"));
                    Thread.Sleep(200);

                    // needs to be over 30min to expire in radio too.
                    if (DateTime.Now - LastTxTime > TimeSpan.FromMinutes(30))
                    {
                        // Runs only when more than 30 minutes have passed since the last TX
                        // request and TX is up. It sends the command on every cycle until a status
                        // reply shows RX Only, because SetDropdown does not change RadioState
                        // itself.
                        if (RadioState.button["TX"] == "0")
                        {
                            if (RadioState.dropdown["Power"] != "RX Only")
                                SetDropdown("Power", "RX Only");
                        }
                    }
                }
            }
            else
            {

                // Catches the abort raised by KillThread. Other exceptions are not caught here.
                try
                {
                    // this list, at the beginning and each loop while idle, is to be processed completely
                    List<string> commandsIdle;
                    // The 16-entry list for XK854/857/858 repeats X? and F? four times each, so TX
                    // state and frequency refresh four times per sweep while the other values
                    // refresh once.
                    switch (radioType)
                    {
                        case Radio.Type.XK854:
                        case Radio.Type.XK857:
                        case Radio.Type.XK858:
                            commandsIdle = new List<string>
                            {
                                "X?",
                                Commands.GetFrequency,
                                Commands.GetBandwidth,
                                Commands.GetBFO,
                                Commands.GetFrequency,
                                "X?",
                                Commands.GetFrequency,
                                Commands.GetGain,
                                Commands.GetMode,
                                Commands.GetSMeter,
                                "X?",
                                Commands.GetFrequency,
                                Commands.GetPassbandTuning,
                                Commands.GetNotch,
                                "PW?",
                                "X?"
                            };
                            break;

                        default:
                            commandsIdle = new List<string>
                            {
                                Commands.GetBandwidth,
                                Commands.GetBFO,
                                Commands.GetFrequency,
                                Commands.GetGain,
                                Commands.GetMode,
                                Commands.GetSMeter,
                                Commands.GetPassbandTuning
                            };
                            break;
                    }

                    // this list, at the beginning and each loop while in TX, is to be processed completely
                    List<string> commandsInTx;
                    // While transmitting, the transmit models poll only tune state, output
                    // power/SWR, TX state and frequency. Other models keep using the idle list.
                    switch (radioType)
                    {
                        case Radio.Type.XK854:
                        case Radio.Type.XK857:
                        case Radio.Type.XK858:
                            commandsInTx = new List<string>
                            {
                                "Y?",
                                "PV?",
                                "X?",
                                Commands.GetFrequency
                            };
                            break;

                        default:
                            commandsInTx = commandsIdle;
                            break;
                    }

                    // in the following code, there's no point in ever checking BytesToRead,
                    // since the response to one query might've wrapped the loop around and snagged a different query's response

                    // this is tied to commandsIdle
                    int idleIndex = 0;
                    // foreach through idle list first to get some data each at the beginning
                    foreach (string command in commandsIdle)
                        PollSingleCommand(CreateCommand(command));

                    // One index serves both lists. After a switch between idle and TX it may point
                    // past the shorter list and wraps to 0. It is incremented before use, so the
                    // first pass after the initial sweep starts at entry 1.
                    while (isPollingRadio)
                    {
                        idleIndex++;

                        if (!IsInTX)
                        {
                            if (idleIndex >= commandsIdle.Count)
                                idleIndex = 0; // wrap around and continue through idle list
                            PollSingleCommand(CreateCommand(commandsIdle[idleIndex]));
                        }
                        else
                        {
                            if (idleIndex >= commandsInTx.Count)
                                idleIndex = 0; // wrap around and go through list, since don't care about idle response, and need to quickly get back to processing in-TX responses, if required

                            PollSingleCommand(CreateCommand(commandsInTx[idleIndex]));
                        }

                        Thread.Sleep(RADIO_POLLING_INTERVAL_MS);
                    }
                }
                catch (ThreadAbortException)
                {
                    // Do nothing, let thread die
                }
            }
        }

        /// <summary>
        /// True when TX, Tune or M-Tune reads "1" in RadioState. ContainsKey skips buttons the
        /// model lacks. M-Tune is copied there only by the monitor thread, since no poll reports
        /// it.
        /// </summary>
        private bool IsInTX
        {
            get
            {
                if (RadioState.button.ContainsKey("TX")
                    &&
                    RadioState.button["TX"] == "1")
                    return true;
                else if (RadioState.button.ContainsKey("Tune")
                    &&
                    RadioState.button["Tune"] == "1")
                    return true;
                else if (RadioState.button.ContainsKey("M-Tune")
                    &&
                    RadioState.button["M-Tune"] == "1")
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        /// Sends one query and reads its reply under comLock, then strips the frame and parses the
        /// payload. On failure both strings are logged without their CR/LF.
        /// </summary>
        private void PollSingleCommand(string readCommand)
        {
            string response = SendCommandAndRead(readCommand);
            string responseData;
            if (ParseResponseData(response, out responseData))
                ParseResponse(responseData);
            else
                RadioState.FlagError(string.Format("Could not parse radio response data '{0}' from command '{1}'",
                    response.Trim('\r','\n'), readCommand.Trim('\r','\n')));
        }

        /// <summary>
        /// A reply of 32 or more characters is a full XK852 status string. Each field is found by
        /// the first occurrence of its letter and read at a fixed width. Shorter replies containing
        /// X only update the Modulation status. Any parse exception is logged as info, and fields
        /// already updated before it stay updated.
        /// </summary>
        private void ParseResponseXK852(string data)
        {
            if (data.Length >= 32)
            {
                try
                {
                    // FrequencyA
                    string rx = data.Substring(data.IndexOf('F') + 1, 7);
                    rx = (Numeric.ToInt(rx) * 10).ToString().PadLeft(7, '0');
                    if (FrequencyIsValid(rx))
                    {
                        if (RadioState.frequency != rx)
                        {
                            RadioState.frequency = rx;
                            RadioState.FlagDirty("frequency");
                        }
                        if (!Numeric.ToBool(RadioState.button["Split"]) && RadioState.frequencyB != rx)
                        {
                            RadioState.frequencyB = rx;
                            RadioState.FlagDirty("frequencyB");
                        }
                    }

                    // Power
                    string response = data.Substring(data.IndexOf('S') + 1, 1);
                    // A power digit of 0 leaves the dropdown unchanged. 1..4 update it (1 is
                    // "RX Only", as *S1 sets it), and anything else above 4 falls back to "RX Only".
                    if (Numeric.ToInt(response) > 0)
                    {
                        string power = "RX Only";
                        if (response == "2") power = "100 W";
                        else if (response == "3") power = "500 W";
                        else if (response == "4") power = "1 kW";
                        if (RadioState.dropdown["Power"] != power)
                        {
                            RadioState.dropdown["Power"] = power;
                            RadioState.FlagDirtyDropdown("Power");
                        }
                    }

                    // Mode
                    string mode = data.Substring(data.IndexOf('I') + 1, 1);
                    // Digit 4 and unknown digits fall back to USB.
                    if (mode == "1") mode = "AME";
                    else if (mode == "2") mode = "USB";
                    else if (mode == "3") mode = "LSB";
                    else if (mode == "5") mode = "CW";
                    else if (mode == "6") mode = "ISB";
                    else if (mode == "7") mode = "FSK 1";
                    else if (mode == "8") mode = "FSK 2";
                    else if (mode == "9") mode = "FSK 3";
                    else mode = "USB";

                    if (RadioState.dropdown["Mode"] != mode)
                    {
                        RadioState.dropdown["Mode"] = mode;
                        RadioState.FlagDirtyDropdown("Mode");
                    }

                    // BFOs
                    string off = data.Substring(data.IndexOf('B') + 1, 2);
                    // Blank digits count as 0 and a blank sign as +. "12-" gives -1200 + 2900 =
                    // 1700 and "05+" gives 3400, the inverse of SetSlider's mapping.
                    if (string.IsNullOrWhiteSpace(off))
                    {
                        off = "0";
                    }

                    string mult = data.Substring(data.IndexOf('B') + 3, 1);
                    if (string.IsNullOrWhiteSpace(mult))
                    {
                        mult = "+";
                    }

                    // The sign follows the two digits: "12-" is -12, "05+" is +5.
                    int offset = (mult == "-" ? -1 : 1) * Numeric.ToInt(off) * 100 + 2900;

                    if (RadioState.slider["BFO"] != offset.ToString())
                    {
                        RadioState.slider["BFO"] = offset.ToString();
                        RadioState.FlagDirtySlider("BFO");
                    }

                }
                catch (Exception e)
                {
                    RadioState.FlagInfo("Error parsing data: " + e.Message);
                }
            }
            else if (data.Contains("X"))
            {
                // Modulation follows whether the short reply contains "X1", stored through
                // Numeric.FromBool and flagged only when it changes.
                string r = Numeric.FromBool(data.Contains("X1"));
                if (RadioState.status["Modulation"] != r)
                {
                    RadioState.status["Modulation"] = r;
                    RadioState.FlagDirtyStatus("Modulation");
                }
            }
        }

        /// <summary>
        /// Called with raw handler chunks and with payloads already extracted by PollSingleCommand.
        /// The payload is extracted again here either way. The first matching prefix picks the
        /// handler. Each value is written and flagged dirty only when it differs. Unknown prefixes
        /// are logged as info.
        /// </summary>
        private void ParseResponse(string data)
        {
            string responseData;
            if (!ParseResponseData(data, out responseData))
                return;

            if (responseData.StartsWith(Commands.FrequencyIdentifier))
            {
                string rxFrequency;
                // "F7074000" or "F7074000,7080000". The first field is the RX frequency.
                if (ParseFrequency(responseData.Split(',')[0], out rxFrequency))
                {
                    if (rxFrequency != RadioState.frequency)
                    {
                        RadioState.frequency = rxFrequency;
                        RadioState.FlagDirty("frequency");
                    }
                }

                // A second field means the radio is split. Split is turned on and B is taken
                // verbatim after trimming CR/LF, with no numeric check. A single field turns Split
                // off, and B is filled from A only while it is empty.
                if (RadioState.button.ContainsKey("Split"))
                {
                    string txFrequency;
                    string[] splitted = responseData.Split(',');
                    if (splitted.Length > 1)
                    {
                        if (!Numeric.ToBool(RadioState.button["Split"]))
                        {
                            RadioState.button["Split"] = "1";
                            RadioState.FlagDirtyButton("Split");
                        }
                        txFrequency = splitted[1].Trim('\r', '\n');
                        if (txFrequency != RadioState.frequencyB)
                        {
                            RadioState.frequencyB = txFrequency;
                            RadioState.FlagDirty("frequencyB");
                        }
                    }
                    else
                    {
                        if (Numeric.ToBool(RadioState.button["Split"]))
                        {
                            RadioState.button["Split"] = "0";
                            RadioState.FlagDirtyButton("Split");
                        }
                        if (RadioState.frequencyB.Length <= 0)
                        {
                            RadioState.frequencyB = rxFrequency;
                            RadioState.FlagDirty("frequencyB");
                        }
                    }
                }
            }
            else if (responseData.StartsWith(Commands.SMeterIdentifier))
            {
                string sMeter;
                // "L35" becomes "S9,35,120": S-unit label, raw reading, scale maximum.
                if (ParseSMeter(responseData, out sMeter))
                {
                    if (sMeter != RadioState.smeter)
                    {
                        RadioState.smeter = sMeter;
                        RadioState.FlagDirty("smeter");
                    }
                }
            }
            else if (responseData.StartsWith(Commands.BFOIdentifier))
            {
                string bfo;
                // "B-150" gives "-150" and a bare "B" gives "0".
                if (ParseBFO(responseData, out bfo))
                {
                    if (bfo != RadioState.slider["BFO"])
                    {
                        RadioState.slider["BFO"] = bfo;
                        RadioState.FlagDirtySlider("BFO");
                    }
                }
            }
            else if (responseData.StartsWith(Commands.NotchIdentifier))
            {
                string notch;
                // "NF-1200,1" sets the slider to 1200 and the Notch button on. The button update
                // needs the optional second field.
                if (ParseNotch(responseData, out notch))
                {
                    string[] splitted = responseData.Split(',');
                    if (splitted.Length > 1)
                    {
                        if (RadioState.button["Notch"] != Numeric.FromBool(Numeric.ToBool(splitted[1])))
                        {
                            RadioState.button["Notch"] = Numeric.FromBool(Numeric.ToBool(splitted[1]));
                            RadioState.FlagDirtyButton("Notch");
                        }
                    }

                    if (notch != RadioState.slider["Notch"])
                    {
                        RadioState.slider["Notch"] = notch;
                        RadioState.FlagDirtySlider("Notch");
                    }
                }
            }
            else if (responseData.StartsWith(Commands.PassbandTuningIdentifier))
            {
                string passbandTuning;
                if (ParsePassbandTuning(responseData, out passbandTuning))
                {
                    if (passbandTuning != RadioState.slider["PBT"])
                    {
                        RadioState.slider["PBT"] = passbandTuning;
                        RadioState.FlagDirtySlider("PBT");
                    }
                }
            }
            else if (responseData.StartsWith(Commands.BandwidthIdentifier))
            {
                string bandwidthComponent;
                // The raw width is converted back to a list label: "W2800" on XK853 and up, or
                // "W28" on the others, both give "2.8kHz".
                if (ParseBandwidth(responseData, out bandwidthComponent))
                {
                    string bandwidth;
                    if (Commands.TryGetBandwidthComponentValue(radioType, bandwidthComponent, out bandwidth))
                    {
                        if (bandwidth != RadioState.dropdown["Filter"])
                        {
                            RadioState.dropdown["Filter"] = bandwidth;
                            RadioState.FlagDirtyDropdown("Filter");
                        }
                    }
                    else
                    {
                        RadioState.FlagWarning(string.Format(
                            "Bandwidth could be parsed, but value '{0}' could not be converted.", bandwidthComponent));
                    }
                }
            }
            else if (responseData.StartsWith(Commands.GainIdentifier))
            {
                string gainComponent;
                // "R1" is MGC on XK853 and up, but on the others 1 is not a known code and only
                // warns.
                if (ParseGain(responseData, out gainComponent))
                {
                    string gain;
                    if (Commands.TryGetGainComponentValue(radioType, gainComponent, out gain))
                    {
                        if (gain != RadioState.dropdown["Gain"])
                        {
                            RadioState.dropdown["Gain"] = gain;
                            RadioState.FlagDirtyDropdown("Gain");
                        }
                    }
                    else
                    {
                        RadioState.FlagWarning(string.Format(
                            "Gain could be parsed, but value '{0}' could not be converted.", gainComponent));
                    }
                }
            }
            else if (responseData.StartsWith(Commands.ModeIdentifier))
            {
                string modeComponent;
                // "I2" becomes USB. Codes outside the table warn and leave Mode as it was.
                if (ParseMode(responseData, out modeComponent))
                {
                    string mode;
                    if (Commands.TryGetModeComponentValue(modeComponent, out mode))
                    {
                        if (mode != RadioState.dropdown["Mode"])
                        {
                            RadioState.dropdown["Mode"] = mode;
                            RadioState.FlagDirtyDropdown("Mode");
                        }
                    }
                    else
                    {
                        RadioState.FlagWarning(string.Format(
                            "Mode could be parsed, but value '{0}' could not be converted.", modeComponent));
                    }
                }
            }
            else if (responseData.StartsWith("PW"))
            {
                string powerComponent;
                // PW0..PW3 map to RX Only, 100 W, 500 W and 1 kW. Other codes warn.
                if (ParsePower(responseData, out powerComponent))
                {
                    string power;
                    if (Commands.TryGetPowerComponentValue(powerComponent, out power))
                    {
                        if (power != RadioState.dropdown["Power"])
                        {
                            RadioState.dropdown["Power"] = power;
                            RadioState.FlagDirtyDropdown("Power");
                        }
                    }
                    else
                    {
                        RadioState.FlagWarning(string.Format(
                            "Power could be parsed, but value '{0}' could not be converted.", powerComponent));
                    }
                }
            }
            else if (responseData.StartsWith("PV"))
            {
                // "PV4,1" sets smeter to "100 W,4,15" and smeterB to "SWR < 2.0,0,1". A second
                // value of 0 or less gives "SWR > 2.0". Unknown power codes leave both meters
                // unchanged, but the info line still logs the fallback "0 W,0,15".
                string details = responseData.Substring(2);
                string[] parts = details.Split(',');
                if (parts.Length == 2)
                {
                    string power;
                    string swr = (Numeric.ToInt(parts[1]) > 0)?"SWR < 2.0":"SWR > 2.0";
                    if (Commands.TryGetPowerOutComponentValue(parts[0], out power))
                    {
                        RadioState.smeter = power;
                        RadioState.FlagDirty("smeter");
                        RadioState.smeterB = swr + ",0,1";
                        RadioState.FlagDirty("smeterB");
                    }
                    RadioState.FlagInfo("A: " + power + " B: " + swr);
                    
                }
            }
            else if (responseData.StartsWith("X"))
            {
                // Only X0 and X1 change TX, and Y0/Y1 do the same for Tune. Other replies with
                // these prefixes are ignored.
                if (responseData.StartsWith("X0"))
                {
                    if (RadioState.button["TX"] != "0")
                    {
                        RadioState.button["TX"] = "0";
                        RadioState.FlagDirtyButton("TX");
                    }
                }
                else if (responseData.StartsWith("X1"))
                {
                    if (RadioState.button["TX"] != "1")
                    {
                        RadioState.button["TX"] = "1";
                        RadioState.FlagDirtyButton("TX");
                    }
                }
            }
            else if (responseData.StartsWith("Y"))
            {
                if (responseData.StartsWith("Y0"))
                {
                    if (RadioState.button["Tune"] != "0")
                    {
                        RadioState.button["Tune"] = "0";
                        RadioState.FlagDirtyButton("Tune");
                    }
                }
                else if (responseData.StartsWith("Y1"))
                {
                    if (RadioState.button["Tune"] != "1")
                    {
                        RadioState.button["Tune"] = "1";
                        RadioState.FlagDirtyButton("Tune");
                    }
                }
            }
            else
            {
                // Payloads that match no prefix are logged as info instead of an error.
                RadioState.FlagInfo("UNKNOWN: " + responseData);
            }
        }

        /// <summary>
        /// Extracts the payload from a framed reply: an optional leading LF, an optional a/A, up to
        /// two digits, then a run of letters, digits, commas, whitespace and hyphens. The match is
        /// not anchored. Because the whitespace class also matches CR and LF, the captured payload
        /// can keep a trailing CR, which is why later code trims it. For example "\nF7074000\r"
        /// yields "F7074000" plus that CR.
        /// </summary>
        private bool ParseResponseData(string response, out string responseData)
        {
            responseData = string.Empty;

            Match match = Regex.Match(response, RESPONSE_REGEX);
            if (!match.Success || match.Groups.Count < 2)
                return false;
            else
            {
                responseData = match.Groups[1].Value;
                return true;
            }
        }

        /// <summary>
        /// Takes the digits after the first F. Values that do not fit an int fail the numeric
        /// check.
        /// </summary>
        private bool ParseFrequency(string rawFrequency, out string rxFrequency)
        {
            rxFrequency = string.Empty;

            Match match = Regex.Match(rawFrequency, FREQUENCY_REGEX);
            if (!match.Success || match.Groups.Count < 2)
            {
                return false;
            }
            else
            {
                rxFrequency = match.Groups[1].Value.Trim();
                if (!StringIsNumeric(rxFrequency))
                    return false;

                return true;
            }
        }

        /// <summary>
        /// Digits after the first W, for example "W2800" gives "2800".
        /// </summary>
        private bool ParseBandwidth(string rawBandwidth, out string bandwidth)
        {
            bandwidth = string.Empty;

            Match match = Regex.Match(rawBandwidth, BANDWIDTH_REGEX);
            if (!match.Success || match.Groups.Count < 2)
            {
                return false;
            }
            else
            {
                bandwidth = match.Groups[1].Value.Trim();
                if (!StringIsNumeric(bandwidth))
                    return false;

                return true;
            }
        }

        /// <summary>
        /// The digits are optional, so "B" gives "0". A lone "B-" gives "-", which fails the
        /// numeric check.
        /// </summary>
        private bool ParseBFO(string rawBfo, out string bfo)
        {
            bfo = string.Empty;

            Match match = Regex.Match(rawBfo, BFO_REGEX);
            if (!match.Success || match.Groups.Count < 2)
                return false;
            else
            {
                if (string.IsNullOrWhiteSpace(match.Groups[1].Value))
                    bfo = "0";
                else
                    bfo = match.Groups[1].Value.Trim();

                if (!StringIsNumeric(bfo))
                    return false;

                return true;
            }
        }

        /// <summary>
        /// Digits after the first R.
        /// </summary>
        private bool ParseGain(string rawGain, out string gain)
        {
            gain = string.Empty;

            Match match = Regex.Match(rawGain, GAIN_REGEX);
            if (!match.Success || match.Groups.Count < 2)
            {
                return false;
            }
            else
            {
                gain = match.Groups[1].Value.Trim();
                if (!StringIsNumeric(gain))
                    return false;

                return true;
            }
        }

        /// <summary>
        /// Digits after the first I.
        /// </summary>
        private bool ParseMode(string rawMode, out string mode)
        {
            mode = string.Empty;

            Match match = Regex.Match(rawMode, MODE_REGEX);
            if (!match.Success || match.Groups.Count < 2)
            {
                return false;
            }
            else
            {
                mode = match.Groups[1].Value.Trim();
                if (!StringIsNumeric(mode))
                    return false;

                return true;
            }
        }

        /// <summary>
        /// Digits after "PW". A bare "PW" fails the match.
        /// </summary>
        private bool ParsePower(string rawMode, out string mode)
        {
            mode = string.Empty;

            Match match = Regex.Match(rawMode, POWER_REGEX);
            if (!match.Success || match.Groups.Count < 2)
            {
                return false;
            }
            else
            {
                mode = match.Groups[1].Value.Trim();
                if (!StringIsNumeric(mode))
                    return false;

                return true;
            }
        }

        /// <summary>
        /// The raw reading is packed as label, value and SMETER_MAX: "L35" gives "S9,35,120".
        /// </summary>
        private bool ParseSMeter(string rawSMeter, out string sMeter)
        {
            sMeter = string.Empty;

            Match match = Regex.Match(rawSMeter, SMETER_REGEX);
            if (!match.Success || match.Groups.Count < 2)
            {
                return false;
            }
            else
            {
                sMeter = match.Groups[1].Value.Trim();
                if (!StringIsNumeric(sMeter))
                {
                    return false;
                }

                int midValue;
                if (!int.TryParse(sMeter, out midValue))
                {
                    return false;
                }
                
                sMeter = string.Format("{0},{1},{2}", ConvertToSMeterValue(midValue), midValue, SMETER_MAX);
                return true;
            }
        }

        /// <summary>
        /// Signed digits after "NF", reduced to magnitude and clamped to 0..5000. "NF-1200" gives
        /// "1200" and "NF-7000" gives "5000".
        /// </summary>
        private bool ParseNotch(string rawPassbandTuning, out string notch)
        {
            notch = string.Empty;

            Match match = Regex.Match(rawPassbandTuning, NOTCH_REGEX);
            if (!match.Success || match.Groups.Count < 2)
                return false;
            else
            {
                int value;
                if (int.TryParse(match.Groups[1].Value.Trim(), out value))
                {
                    notch = Math.Max(0, Math.Min(5000, Math.Abs(value))).ToString();
                    return true;
                }
                else return false;
            }
        }

        /// <summary>
        /// Keeps the sign: "PB-300" gives "-300".
        /// </summary>
        private bool ParsePassbandTuning(string rawPassbandTuning, out string passbandTuning)
        {
            passbandTuning = string.Empty;

            Match match = Regex.Match(rawPassbandTuning, PASSBAND_TUNING_REGEX);
            if (!match.Success || match.Groups.Count < 2)
                return false;
            else
            {
                passbandTuning = match.Groups[1].Value.Trim();
                if (!StringIsNumeric(passbandTuning))
                    return false;

                return true;
            }
        }

        /// <summary>
        /// Accepts only whole-number strings from 300 Hz to 30 MHz inclusive. "29999999" passes,
        /// while "30000001" and "7.5" fail.
        /// </summary>
        public bool FrequencyIsValid(string rxFrequency)
        {
            var f = Numeric.ToInt(rxFrequency);
            return
                (StringIsNumeric(rxFrequency))
                &&
                ((f >= RX_FREQUENCY_MIN) && (f <= RX_FREQUENCY_MAX));
        }

        /// <summary>
        /// Used by ParseResponseData. It is built from Commands' frame characters, so a change to
        /// the framing changes what the parser accepts.
        /// </summary>
        private static string RESPONSE_REGEX = Commands.StartOfCommand + "{0,1}[aA]{0,1}\\d{0,2}" + "([0-9a-zA-Z,\\s-]+)" + Commands.EndOfCommand + "{0,1}";
        private static string FREQUENCY_REGEX = "F(\\d+)";
        private static string BANDWIDTH_REGEX = "W(\\d+)";
        private static string BFO_REGEX = "B([-]{0,1}\\d*)";
        private static string GAIN_REGEX = "R(\\d+)";
        private static string MODE_REGEX = "I(\\d+)";
        private static string POWER_REGEX = "PW(\\d+)";

        private static string SMETER_REGEX = "L(\\d+)";

        /// <summary>
        /// Upper end of the raw S-meter scale, sent as the third field of the smeter string.
        /// </summary>
        private static int SMETER_MAX = 120;

        private static string NOTCH_REGEX = "NF([-]{0,1}\\d+)";
        private static string PASSBAND_TUNING_REGEX = "PB([-]{0,1}\\d+)";

        /// <summary>
        /// Inclusive limits in Hz used by FrequencyIsValid.
        /// </summary>
        private static int RX_FREQUENCY_MIN = 300;
        private static int RX_FREQUENCY_MAX = 30000000;

        /// <summary>
        /// Code tables and command strings. Each TryGet...CommandValue turns a displayed choice
        /// into a code, and the matching TryGet...ComponentValue turns a reply code back into the
        /// choice. Both return false for values not in the table.
        /// </summary>
        private static class Commands
        {
            #region Private Constants

            public const string ModeAM = "1";
            public const string ModeUSB = "2";
            public const string ModeLSB = "3";
            public const string ModeFAX1 = "4";
            public const string ModeCW = "5";
            public const string ModeFM = "9";

            /// <summary>
            /// GainAGC and GainAGC_XK share "0". The XK-series models use 0/1 for AGC/MGC, while
            /// the other models use 0, 3, 5, 6 and 7.
            /// </summary>
            public const string GainAGC = "0";
            public const string GainAGC_XK = "0";
            public const string GainMGC_XK = "1";
            public const string GainAGC_FAST = "3";
            public const string GainMGC = "5";
            public const string GainAGC_MGC = "6";
            public const string GainAGC_MGC_FAST = "7";

            public static bool TryGetModeCommandValue(string value, out string cmdValue)
            {
                switch (value)
                {
                    case "AM":
                        cmdValue = ModeAM;
                        break;
                    case "FM":
                        cmdValue = ModeFM;
                        break;
                    case "USB":
                        cmdValue = ModeUSB;
                        break;
                    case "LSB":
                        cmdValue = ModeLSB;
                        break;
                    case "FAX1":
                        cmdValue = ModeFAX1;
                        break;
                    case "CW":
                        cmdValue = ModeCW;
                        break;
                    default:
                        cmdValue = null;
                        return false;
                }

                return true;
            }

            public static bool TryGetModeComponentValue(string value, out string componentValue)
            {
                switch (value)
                {
                    case ModeAM:
                        componentValue = "AM";
                        break;
                    case ModeFM:
                        componentValue = "FM";
                        break;
                    case ModeUSB:
                        componentValue = "USB";
                        break;
                    case ModeLSB:
                        componentValue = "LSB";
                        break;
                    case ModeFAX1:
                        componentValue = "FAX1";
                        break;
                    case ModeCW:
                        componentValue = "CW";
                        break;
                    default:
                        componentValue = null;
                        return false;
                }

                return true;
            }

            /// <summary>
            /// Unknown codes still produce "RX Only" but return false, so ParseResponse only warns
            /// and keeps the current value.
            /// </summary>
            public static bool TryGetPowerComponentValue(string value, out string componentValue)
            {
                switch (value)
                {
                    case "0":
                        componentValue = "RX Only";
                        break;
                    case "1":
                        componentValue = "100 W";
                        break;
                    case "2":
                        componentValue = "500 W";
                        break;
                    case "3":
                        componentValue = "1 kW";
                        break;
                    default:
                        componentValue = "RX Only"; // unknown
                        return false;
                }
                return true;
            }

            /// <summary>
            /// Output power steps 1..15 become "label,step,15", a meter string whose last field is
            /// the scale maximum. Unknown codes give "0 W,0,15" and false.
            /// </summary>
            public static bool TryGetPowerOutComponentValue(string value, out string componentValue)
            {
                switch (value)
                {
                    case "1":
                        componentValue = "10 W,1,15";
                        break;
                    case "2":
                        componentValue = "30 W,2,15";
                        break;
                    case "3":
                        componentValue = "75 W,3,15";
                        break;
                    case "4":
                        componentValue = "100 W,4,15";
                        break;
                    case "5":
                        componentValue = "200 W,5,15";
                        break;
                    case "6":
                        componentValue = "250 W,6,15";
                        break;
                    case "7":
                        componentValue = "300 W,7,15";
                        break;
                    case "8":
                        componentValue = "400 W,8,15";
                        break;
                    case "9":
                        componentValue = "500 W,9,15";
                        break;
                    case "10":
                        componentValue = "600 W,10,15";
                        break;
                    case "11":
                        componentValue = "700 W,11,15";
                        break;
                    case "12":
                        componentValue = "800 W,12,15";
                        break;
                    case "13":
                        componentValue = "900 W,13,15";
                        break;
                    case "14":
                        componentValue = "1000 W,14,15";
                        break;
                    case "15":
                        componentValue = "1100 W,15,15";
                        break;
                    default:
                        componentValue = "0 W,0,15";
                        return false;
                }
                return true;
            }

            /// <summary>
            /// The two-value table applies to XK853/854/857/858 and the five-value table to every
            /// other type.
            /// </summary>
            public static bool TryGetGainCommandValue(Radio.Type radioType, string value, out string cmdValue)
            {
                switch (radioType)
                {
                    case Radio.Type.XK853:
                    case Radio.Type.XK854:
                    case Radio.Type.XK857:
                    case Radio.Type.XK858:
                        switch (value)
                        {
                            case "AGC":
                                cmdValue = GainAGC_XK;
                                break;
                            case "MGC":
                                cmdValue = GainMGC_XK;
                                break;
                            default:
                                cmdValue = null;
                                return false;
                        }
                        break;
                    default:
                        switch (value)
                        {
                            case "AGC":
                                cmdValue = GainAGC;
                                break;
                            case "AGC+FAST":
                                cmdValue = GainAGC_FAST;
                                break;
                            case "MGC":
                                cmdValue = GainMGC;
                                break;
                            case "AGC+MGC":
                                cmdValue = GainAGC_MGC;
                                break;
                            case "AGC+MGC+FAST":
                                cmdValue = GainAGC_MGC_FAST;
                                break;
                            default:
                                cmdValue = null;
                                return false;
                        }
                        break;
                }
                return true;
            }

            public static bool TryGetGainComponentValue(Radio.Type radioType, string value, out string componentValue)
            {
                switch (radioType)
                {
                    case Radio.Type.XK853:
                    case Radio.Type.XK854:
                    case Radio.Type.XK857:
                    case Radio.Type.XK858:
                        switch (value)
                        {
                            case GainAGC_XK:
                                componentValue = "AGC";
                                break;
                            case GainMGC_XK:
                                componentValue = "MGC";
                                break;
                            default:
                                componentValue = null;
                                return false;
                        }
                        break;
                    default:
                        switch (value)
                        {
                            case GainAGC:
                                componentValue = "AGC";
                                break;
                            case GainAGC_FAST:
                                componentValue = "AGC+FAST";
                                break;
                            case GainMGC:
                                componentValue = "MGC";
                                break;
                            case GainAGC_MGC:
                                componentValue = "AGC+MGC";
                                break;
                            case GainAGC_MGC_FAST:
                                componentValue = "AGC+MGC+FAST";
                                break;
                            default:
                                componentValue = null;
                                return false;
                        }
                        break;
                }
                return true;
            }

            /// <summary>
            /// Needs a "kHz" suffix and parses with invariant culture. Values are scaled to Hz
            /// (×1000) for XK853 and up, or to tenths of kHz (×10) for the others, then rounded.
            /// "0.2kHz" gives "200" or "2". Convert.ToInt32 rounds halves to even.
            /// </summary>
            public static bool TryGetBandwidthCommandValue(Radio.Type radioType, string value, out string cmdValue)
            {
                cmdValue = null;

                if (!value.EndsWith("kHz"))
                    return false;

                value = value.Replace("kHz", string.Empty).Trim();

                double hz;
                if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out hz))
                    return false;

                switch (radioType)
                {
                    case Radio.Type.XK853:
                    case Radio.Type.XK854:
                    case Radio.Type.XK857:
                    case Radio.Type.XK858:
                        hz = Math.Round(hz * 1000, 1);
                        break;
                    default:
                        hz = Math.Round(hz * 10, 1);
                        break;
                }

                cmdValue = Convert.ToInt32(hz).ToString();
                return true;
            }

            /// <summary>
            /// Scales back to kHz and always writes one decimal with invariant culture, matching
            /// labels such as "2.8kHz". A width not in the Filter list, such as 2500 giving
            /// "2.5kHz", is still returned as valid.
            /// </summary>
            public static bool TryGetBandwidthComponentValue(Radio.Type radioType, string value, out string componentValue)
            {
                float khz;
                if (!float.TryParse(value, out khz))
                {
                    componentValue = null;
                    return false;
                }

                switch (radioType)
                {
                    case Radio.Type.XK853:
                    case Radio.Type.XK854:
                    case Radio.Type.XK857:
                    case Radio.Type.XK858:
                        khz = khz / 1000;
                        break;
                    default:
                        khz = khz / 10;
                        break;
                }

                khz = (float)Math.Round(khz, 1);
                componentValue = string.Format("{0}kHz", khz.ToString("F1", CultureInfo.InvariantCulture));
                return true;
            }

            /// <summary>
            /// Any float-parsable string is accepted and written back with the current culture's
            /// format.
            /// </summary>
            public static bool TryGetNotchCommandValue(string value, out string cmdValue)
            {
                cmdValue = null;

                float f;
                if (!float.TryParse(value, out f))
                    return false;

                cmdValue = f.ToString();
                return true;
            }

            public static bool TryGetBFOCommandValue(string value, out string cmdValue)
            {
                cmdValue = null;
                float f;
                if (!float.TryParse(value, out f))
                    return false;

                cmdValue = f.ToString();
                return true;
            }

            #endregion

            #region Public Constants

            /// <summary>
            /// Every frame is LF, the empty device address, the command and CR. "F?" is sent as
            /// "\nF?\r", and replies are read up to the CR.
            /// </summary>
            public static string StartOfCommand = "\n";
            public static string AddressOfDevice = "";
            public static string EndOfCommand = "\r";

            public static string FrequencyIdentifier = "F";
            public static string ModeIdentifier = "I";
            public static string GainIdentifier = "R";
            public static string BandwidthIdentifier = "W";
            public static string BFOIdentifier = "B";
            public static string SMeterIdentifier = "L";
            public static string PassbandTuningIdentifier = "PB";
            public static string NotchIdentifier = "NF";

            /// <summary>
            /// Query strings end in "?", and set strings are format templates filled by
            /// string.Format, for example SetMode "I{0}" with "2" giving "I2".
            /// </summary>
            public static string GetFrequency = FrequencyIdentifier + "?";
            public static string SetFrequency = FrequencyIdentifier + "{0}";
            public static string GetMode = ModeIdentifier + "?";
            public static string SetMode = ModeIdentifier + "{0}";
            public static string GetGain = GainIdentifier + "?";
            public static string SetGain = GainIdentifier + "{0}";
            public static string GetBandwidth = BandwidthIdentifier + "?";
            public static string SetBandwidth = BandwidthIdentifier + "{0}";
            public static string GetBFO = BFOIdentifier + "?";
            public static string SetBFO = BFOIdentifier + "{0}";
            public static string GetSMeter = SMeterIdentifier + "?";
            public static string GetPassbandTuning = PassbandTuningIdentifier + "?";
            public static string SetPassbandTuning = PassbandTuningIdentifier + "{0}";
            public static string GetNotch = NotchIdentifier + "?";
            public static string SetNotch = NotchIdentifier + "{0}";

            #endregion
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Wraps a bare command in the frame. An empty command still gives the two-character
        /// "\n\r".
        /// </summary>
        private string CreateCommand(string specificCommand)
        {
            return string.Format(
                "{0}{1}{2}{3}",
                Commands.StartOfCommand,
                Commands.AddressOfDevice,
                specificCommand,
                Commands.EndOfCommand);
        }

        /// <summary>
        /// The lock covers both the write and the read, so the DataReceived handler cannot take the
        /// reply. With com null this throws.
        /// </summary>
        private string SendCommandAndRead(string command)
        {
            lock (comLock)
            {
                return com.SendAndReadTo(command, Commands.EndOfCommand);
            }
        }

        /// <summary>
        /// Only the write is locked. The 75 ms pause that follows lets other threads use the port
        /// while it spaces out consecutive commands.
        /// </summary>
        private void SendCommand(string command)
        {
            lock (comLock)
            {
                com.Send(command);
            }

            Thread.Sleep(75);
        }

        /// <summary>
        /// True for anything int.TryParse accepts, including a sign and surrounding whitespace:
        /// "-150" and " 42" pass, while "7.5" and "" fail.
        /// </summary>
        private bool StringIsNumeric(string numericString)
        {
            int value;
            return int.TryParse(numericString, out value);
        }

        /// <summary>
        /// Join waits until the aborted thread has actually ended before the caller continues.
        /// </summary>
        private void KillThread(Thread threadToKill)
        {
            threadToKill.Abort();
            threadToKill.Join();
        }

        #endregion

        #region IDisposable Region
        /// <summary>
        /// The monitor is stopped first so it cannot act on a pending connect request while
        /// Disconnect closes the port.
        /// </summary>
        public void Dispose()
        {
            StopMonitoringForSetRequests();
            Disconnect();
        }
        #endregion

        /// <summary>
        /// Maps the raw 0..120 reading to a label in steps of 5. Up to 5 gives S4, 35 gives S9,
        /// 36..40 gives S9+5, and above 120 gives "S?".
        /// </summary>
        private static string ConvertToSMeterValue(int signalStrength)
        {
            if (signalStrength <= 5) return "S4";
            if (signalStrength <= 10) return "S5";
            if (signalStrength <= 15) return "S6";
            if (signalStrength <= 20) return "S7";
            if (signalStrength <= 25) return "S7.5";
            if (signalStrength <= 30) return "S8.5";
            if (signalStrength <= 35) return "S9";
            if (signalStrength <= 40) return "S9+5";
            if (signalStrength <= 45) return "S9+10";
            if (signalStrength <= 50) return "S9+15";
            if (signalStrength <= 55) return "S9+20";
            if (signalStrength <= 60) return "S9+25";
            if (signalStrength <= 65) return "S9+30";
            if (signalStrength <= 70) return "S9+35";
            if (signalStrength <= 75) return "S9+40";
            if (signalStrength <= 80) return "S9+45";
            if (signalStrength <= 85) return "S9+50";
            if (signalStrength <= 90) return "S9+55";
            if (signalStrength <= 95) return "S9+60";
            if (signalStrength <= 100) return "S9+65";
            if (signalStrength <= 105) return "S9+70";
            if (signalStrength <= 110) return "S9+75";
            if (signalStrength <= 115) return "S9+80";
            if (signalStrength <= 120) return "S9+85";
            return "S?";
        }
    }
}
