/*
 * Drives a serial-port radio that uses semicolon-terminated ZZ text commands, keeping two
 * RadioData objects in step: RadioSetState holds changes requested by clients, and RadioState
 * mirrors what the radio reports. A background loop started by the constructor watches
 * RadioSetState for connect and close requests and for dirty items. It turns each item into
 * commands through the Set methods, then copies the value into RadioState and flags it dirty. Once
 * Connect succeeds, a polling thread sends rotating groups of queries about every 50 ms, and
 * com_DataReceived splits replies at ';' and hands them to ParseCommand, which writes RadioState
 * only when a value changes. Most port traffic from these threads, the Tune timer and the CW
 * sender thread is serialised on _sendPollLock, and clearing isRunning stops every loop.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace IXVALIN
{
    public class FLEX : IDisposable
    {
        /// <summary>
        /// Stores the shared state objects and the port, then starts the request-monitor thread;
        /// the port is not opened here, only after a client sets RadioSetState.connect. isRunning
        /// must be true before MonitorForSetRequests runs, because that thread's loop exits as soon
        /// as it sees isRunning false.
        /// </summary>
        public FLEX(ComPort _port, RadioConfig _config, RadioData _RadioState, RadioData _RadioSetState)
        {
            RadioConfig = _config;
            RadioState = _RadioState;
            RadioSetState = _RadioSetState;

            com = _port;
            isRunning = true;
            MonitorForSetRequests();
        }

        /// <summary>
        /// Empty: Dispose calls GC.SuppressFinalize, and all cleanup runs only through
        /// Dispose(true).
        /// </summary>
        ~FLEX()
        {

        }

        /// <summary>
        /// Fixed command strings used by Connect, Poll, SetButnTX and SetButnStop; most other
        /// commands in this class are written inline where they are sent.
        /// </summary>
        private class Commands
        {
            public Commands() { }
            public static string getFreqA = "ZZFA;";
            public static string getFreqB = "ZZFB;";
            public static string getSmeterA = "ZZSM0;";
            public static string setButnTXOn = "ZZTX1;";
            public static string setButnTXOff = "ZZTX0;";
            public static string getButnTX = "ZZTX;";
            public static string getButnATU = "ZZOV;";
            public static string setButnTune = "ZZOV1";
            public static string setATUOff = "ZZOV0;";
            public static string getButnByp = "ZZOW;";
        }

        private bool _disposed = false;
        /// <summary>
        /// Standard dispose pattern: _disposed makes repeated calls do nothing. Only the disposing
        /// path stops work, first by clearing isRunning, which ends the monitor, polling and CW
        /// loops, and then by releasing the port through Disconnect.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    isRunning = false;
                    Disconnect();
                }
                _disposed = true;
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);// suppress finalization
        }

        /// <summary>
        /// Run flag read by every background loop, the Tune timer, mySend and mySendAndReadTo;
        /// volatile so a change made on one thread is seen by the others without locking. Once it
        /// is false, sends are skipped and the loops end.
        /// </summary>
        private volatile bool isRunning = false;

        /// <summary>
        /// Mirror of the radio as last reported or last set; ParseCommand and the monitor loop
        /// write it and flag changed items dirty for clients.
        /// </summary>
        private RadioData RadioState { get; set; }
        /// <summary>
        /// Client requests: the connect and close flags plus dirty frequency, button, dropdown,
        /// slider and message items, consumed by MonitorForSetRequests.
        /// </summary>
        private RadioData RadioSetState { get; set; }
        /// <summary>
        /// Supplies the port name, baud rate and SerialCW flag that Connect reads.
        /// </summary>
        private RadioConfig RadioConfig { get; set; }
        /// <summary>
        /// Last transmit-VFO digit from a ZZSW reply; it starts empty, so the first reply always
        /// rebuilds the Tx-A and Tx-B buttons.
        /// </summary>
        private volatile string TxVFO = "";
        /// <summary>
        /// True while the radio reports transmit and MonitorTx is on; SetButnTX checks it to skip
        /// ZZMO1; when transmit is already known to be on.
        /// </summary>
        private volatile bool LocalTx = false;
        /// <summary>
        /// Set only from the "Monitor TX" dropdown and never sent to the radio; when true,
        /// SetButnTX switches ZZMO on and off together with transmit, and ParseCommand keeps
        /// LocalTx in step.
        /// </summary>
        private volatile bool MonitorTx = true;
        /// <summary>
        /// Guard for the Tune button: armed for 15 s when Tune is switched on and disarmed when it
        /// is switched off; created in InitDriver and disposed in Disconnect.
        /// </summary>
        private System.Threading.Timer TuneTimer;

        /// <summary>
        /// Port wrapper shared by all threads; Disconnect sets it to null, so code that can run
        /// afterwards tests it for null first.
        /// </summary>
        ComPort com;
        /// <summary>
        /// Copied from RadioConfig.SerialCW in Connect; while true, ZZKS replies are ignored, so
        /// the CW Speed slider is not overwritten from the radio.
        /// </summary>
        private volatile bool CwSerial = false;
        /// <summary>
        /// Polling thread started by Connect; PollingThread sets it back to null when its loop
        /// ends.
        /// </summary>
        private Thread pollRadio;
        /// <summary>
        /// CW sender thread; SetMsgCW starts one only while this is null, and
        /// ProcessKYCommandThread and SetButnStop reset it to null.
        /// </summary>
        private Thread _kyThread;
        /// <summary>
        /// Serialises port writes and reads across the monitor thread, polling thread, DataReceived
        /// handler, Tune timer and CW thread. C# locks are re-entrant, so nested Set calls that
        /// lock again on the same thread do not block.
        /// </summary>
        private object _sendPollLock = new object();
        /// <summary>
        /// Index of the next query group in Poll: 0 is the one-time full sync, and 1 to 6 are the
        /// rotating groups.
        /// </summary>
        private int iPoll = 0;
        /// <summary>
        /// Updated whenever ParseCommand returns without throwing; PollingThread warns when this is
        /// more than 5 s old.
        /// </summary>
        private DateTime LastDataReceived = DateTime.Now;

        /// <summary>
        /// Publishes the radio's feature lists to RadioState, sets their starting values and
        /// creates the disarmed Tune timer. Connect runs it after detecting the model, because the
        /// Pre Amp choices depend on RadioState.radio. It also runs before polling starts, because
        /// Poll and ParseCommand index button and dropdown entries that only exist after this.
        /// </summary>
        private void InitDriver()
        {
            RadioState.FlagInfo("Initializing Flex Radio Driver. Written by ELMERIX");

            RadioState.id = "Flex SDR 2.x";
            RadioState.version = "1.23";

            // Buttons, dropdowns, sliders and messages are published as comma-separated name
            // lists; AddItemsToList then creates one dictionary entry per name with value "0".
            RadioState.buttons = "TX,ATU,BYP,Tune,NB,NB2,ANF,NR,Split,Tx-A,Tx-B,A>B,A<B,A<>B,MultiRx,Sync,Lock,DX,CPDR,DEXP,BND+,BND-,PWR,Mon,SQL,Test,Stop,CTCSS,BK-IN";
            AddItemsToList(RadioState.buttons, RadioState.button);
            // Walks the button list by position through RadioState so every button starts off;
            // this also overwrites values kept from an earlier connection.
            for (int i = 0; i < RadioState.GetListCount(RadioState.buttons); i++)
            {
                string key = RadioState.GetButtonByKey(i);
                RadioState.button[key] = "0";
            }

            RadioState.dropdowns = "Mode,Monitor TX,Tx Meter,AGC,Pre Amp,CTCSS,Repeater Shift";
            AddItemsToList(RadioState.dropdowns, RadioState.list);

            // Option lists for each dropdown, also comma-separated. The CTCSS options come from
            // FlexListCTCSS, so the index mapping in ParseDrpDwnCTCSS and SetDpdwCTCSS matches the
            // list shown to clients.
            RadioState.list["Mode"] = "LSB,USB,DSB,CWL,CW,FM,AM,DIGU,SPEC,DIGL,SAM,DRM";
            RadioState.list["Monitor TX"] = "Off,On";
            RadioState.list["AGC"] = "Fixed,Long,Slow,Med,Fast,Custom";
            RadioState.list["Tx Meter"] = "ALC,Power";
            RadioState.list["CTCSS"] = FlexListCTCSS;
            RadioState.list["Repeater Shift"] = "Simplex,Plus,Minus";
            RadioState.dropdown["Mode"] = "LSB";
            RadioState.dropdown["Monitor TX"] = "On";
            RadioState.dropdown["AGC"] = "Med";
            RadioState.dropdown["Tx Meter"] = "ALC";
            RadioState.dropdown["CTCSS"] = "67.0";
            RadioState.dropdown["Repeater Shift"] = "Simplex";

            // The Pre Amp choices vary by the model label set in Connect. ParseDrpDwnPreAmp and
            // SetDpdwPreAmp switch on the same labels, so a change here must be made in all three
            // places with the options in the same order.
            switch (RadioState.radio)
            {
                case "Flex 1500":
                    RadioState.list["Pre Amp"] = "-10 dB,0 dB,+10 dB,+20 dB,+30 dB";
                    RadioState.dropdown["Pre Amp"] = "0";
                    break;
                case "Flex 3000":
                    RadioState.list["Pre Amp"] = "Attn,Off,Pre 1,Pre 2";
                    RadioState.dropdown["Pre Amp"] = "Off";
                    break;
                case "Flex 5000":
                    RadioState.list["Pre Amp"] = "Off,On";
                    RadioState.dropdown["Pre Amp"] = "Off";
                    break;
                default:
                    RadioState.list["Pre Amp"] = "Off,Low,Med,High";
                    RadioState.dropdown["Pre Amp"] = "Off";
                    break;
            }

            // Each slider gets a three-field range string. The first two fields match the limits
            // that the Set and Parse conversions assume; for example, AGC-T from 0 to 140 maps to
            // -20 to +120 on the radio.
            RadioState.sliders = "AF Gain,AGC-T,Drive,Mic Gain,DX Level,CPDR Level,DEXP Level,Rx Filter,Tx Low Cut,Tx High Cut,Squelch,CW Speed,CW Pitch,Repeater Offset,FM Deviation,BK-IN Dly";
            AddItemsToList(RadioState.sliders, RadioState.range);
            AddItemsToList(RadioState.sliders, RadioState.slider);

            // AGC-T and DEXP Level use offset scales: SetSlider subtracts 20 or 160 before sending
            // and the parsers add it back, so the slider itself never holds a negative number.
            RadioState.range["AF Gain"] = "0,100,0";
            RadioState.range["AGC-T"] = "0,140,S20 ";
            RadioState.range["Drive"] = "0,100,0";
            RadioState.range["Mic Gain"] = "0,70,0";
            RadioState.range["DX Level"] = "0,10,0";
            RadioState.range["CPDR Level"] = "0,10,0";
            RadioState.range["DEXP Level"] = "0,160,S160 ";
            RadioState.range["Rx Filter"] = "0,10000,D1000 kHz";
            RadioState.range["Tx Low Cut"] = "0,2000,0 Hz";
            RadioState.range["Tx High Cut"] = "500,20000,0 Hz";
            RadioState.range["Squelch"] = "0,100,0";
            RadioState.range["CW Speed"] = "8,50,0 WPM";
            RadioState.range["CW Pitch"] = "200,1200,600 Hz";
            RadioState.range["Repeater Offset"] = "0,1000,D1000 MHz";
            RadioState.range["FM Deviation"] = "25,50,D10 KHz";
            RadioState.range["BK-IN Dly"] = "150,5000, ms";

            // Starting slider values; FM Deviation and BK-IN Dly keep the "0" from AddItemsToList
            // until the first poll replies arrive.
            RadioState.slider["AF Gain"] = "0";
            RadioState.slider["AGC-T"] = "0";
            RadioState.slider["Drive"] = "0";
            RadioState.slider["Mic Gain"] = "0";
            RadioState.slider["DX Level"] = "0";
            RadioState.slider["CPDR Level"] = "0";
            RadioState.slider["DEXP Level"] = "0";
            RadioState.slider["Rx Filter"] = "0";
            RadioState.slider["Tx Low Cut"] = "0";
            RadioState.slider["Tx High Cut"] = "500";
            RadioState.slider["Squelch"] = "0";
            RadioState.slider["CW Speed"] = "24";
            RadioState.slider["CW Pitch"] = "200";
            RadioState.slider["Repeater Offset"] = "100";

            // A single CW message slot; ProcessKYCommandThread also writes an "Elements" entry
            // into RadioState.message that is not in this list.
            RadioState.messages = "CW";
            AddItemsToList(RadioState.messages, RadioState.message);
            RadioState.message["CW"] = "";

            // Created with both due time and period infinite, so it never fires until
            // SetButton("Tune", "1") arms it.
            TuneTimer = new System.Threading.Timer(TuneTimerCallback, null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Runs on a timer thread 15 s after Tune was switched on. If RadioState still shows Tune
        /// as 1, it clears the button, flags it and sends the off command through SetButton.
        /// Whenever the outer guard passes it also disarms the timer, because Change gave it a 15 s
        /// repeat period.
        /// </summary>
        private void TuneTimerCallback(Object t)
        {
            if (RadioState != null && RadioSetState != null && isRunning)
            {
                if (RadioState.button["Tune"] == "1")
                {
                    RadioState.button["Tune"] = "0";
                    RadioState.FlagDirtyButton("Tune");
                    // Holding the lock keeps polls and other sends from interleaving; SetButton
                    // locks the same object again, which is allowed because the lock is re-entrant
                    // on this thread.
                    lock (_sendPollLock)
                    {
                        // The 100 ms wait and both ReadAllBytes calls happen inside the lock, so
                        // com_DataReceived cannot process replies in between.
                        System.Threading.Thread.Sleep(100);
                        com.ReadAllBytes();
                        SetButton("Tune", "0");
                        com.ReadAllBytes();
                    }
                }
                TuneTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Starts the background thread that turns client requests into radio commands. Each pass
        /// handles one thing: a connect request, else a close request, else every dirty item at
        /// once while the port is open; with nothing to do it sleeps 25 ms. The loop ends when
        /// isRunning is false, and Disconnect clears it, so this thread also stops after a close
        /// request.
        /// </summary>
        private void MonitorForSetRequests()
        {
            Thread ty = new Thread(delegate ()
            {
                while (isRunning)
                {
                    // The connect and close flags are cleared before acting, so each request is
                    // handled once even if Connect fails.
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
                        try
                        {
                            // The dirty list is read once. Each feature is sent to the radio and
                            // then copied into RadioState and flagged there, so clients see the
                            // new value before the next poll reply confirms it.
                            List<string> dirtyFeatures = RadioSetState.GetDirty();
                            for (int i = 0; i < dirtyFeatures.Count; i++)
                            {
                                // Checked again for each item because the port can be closed from
                                // another thread partway through the list.
                                if (isRunning && com != null && com.IsOpen)
                                {
                                    if (dirtyFeatures[i] == "frequency")
                                    {
                                        SetFrequency(RadioSetState.frequency);
                                        RadioState.frequency = RadioSetState.frequency;
                                        RadioState.FlagDirty("frequency");
                                    }
                                    else if (dirtyFeatures[i] == "frequencyB")
                                    {
                                        SetFrequencyB(RadioSetState.frequencyB);
                                        RadioState.frequencyB = RadioSetState.frequencyB;
                                        RadioState.FlagDirty("frequencyB");
                                    }

                                    else if (dirtyFeatures[i] == "button")
                                    {
                                        List<string> dirtyButtons = RadioSetState.GetDirtyButtons();
                                        for (int j = 0; j < dirtyButtons.Count; j++)
                                        {
                                            SetButton(dirtyButtons[j], RadioSetState.button[dirtyButtons[j]]);

                                            // Names starting with "Stop" are sent but not
                                            // mirrored, so RadioState keeps no Stop state for
                                            // clients; every other button is mirrored with the
                                            // requested value.
                                            if (!dirtyButtons[j].StartsWith("Stop"))
                                            {
                                                RadioState.button[dirtyButtons[j]] = RadioSetState.button[dirtyButtons[j]];
                                                RadioState.FlagDirtyButton(dirtyButtons[j]);
                                            }
                                        }
                                    }
                                    else if (dirtyFeatures[i] == "dropdown")
                                    {
                                        List<string> dirtyDropdowns = RadioSetState.GetDirtyDropdowns();
                                        for (int j = 0; j < dirtyDropdowns.Count; j++)
                                        {
                                            SetDropdown(dirtyDropdowns[j], RadioSetState.dropdown[dirtyDropdowns[j]]);
                                            RadioState.dropdown[dirtyDropdowns[j]] = RadioSetState.dropdown[dirtyDropdowns[j]];
                                            RadioState.FlagDirtyDropdown(dirtyDropdowns[j]);
                                        }
                                    }
                                    else if (dirtyFeatures[i] == "slider")
                                    {
                                        List<string> dirtySliders = RadioSetState.GetDirtySliders();
                                        for (int j = 0; j < dirtySliders.Count; j++)
                                        {
                                            SetSlider(dirtySliders[j], RadioSetState.slider[dirtySliders[j]]);
                                            RadioState.slider[dirtySliders[j]] = RadioSetState.slider[dirtySliders[j]];
                                            RadioState.FlagDirtySlider(dirtySliders[j]);
                                        }
                                    }
                                    else if (dirtyFeatures[i] == "message")
                                    {
                                        List<string> dirtyMessages = RadioSetState.GetDirtyMessages();
                                        // Messages are only sent; RadioState.message is updated by
                                        // ProcessKYCommandThread as each chunk goes out.
                                        for (int j = 0; j < dirtyMessages.Count; j++)
                                            SetMessage(dirtyMessages[j], RadioSetState.message[dirtyMessages[j]]);
                                    }
                                }
                            }
                            // Clears every dirty flag after the pass, including items skipped
                            // because the port closed mid-list. An exception from a Set call jumps
                            // past this to the empty catch and leaves the flags set, so the same
                            // items are tried again on the next pass.
                            RadioSetState?.ClearDirty();
                        }
                        catch { }
                    }
                    else { Thread.Sleep(25); }
                }
            });
            // Background thread, so it does not keep the process alive on exit.
            ty.IsBackground = true;
            ty.Start();
        }

        //***********************************************************
        // Helper Functions
        private void AddItemsToList(string list, SortedList<string, string> addto)
        {
            // Adds each name from the comma list with value "0" and skips names already present,
            // so a second call after a reconnect, or a repeated name, does not make SortedList.Add
            // throw.
            for (int key = 0; key < RadioState.GetListCount(list); key++)
            {
                if (!addto.ContainsKey(RadioState.GetItemByKey(list, key)))
                {
                    addto.Add(RadioState.GetItemByKey(list, key), "0");
                }
            }
        }

        //***********************************************************
        // Set functions - using when attempting to set radio data
        private void SetFrequency(string _value)
        {
            // Both frequency setters lock _sendPollLock, so the ZZFA or ZZFB write cannot
            // interleave with poll queries.
            lock (_sendPollLock)
            {
                SetFreqA(_value);
            }
        }

        private void SetFrequencyB(string _value)
        {
            lock (_sendPollLock)
            {
                SetFreqB(_value);
            }
        }

        /// <summary>
        /// Maps a button name and its requested state to one command, with Data turned into a bool
        /// by Numeric.ToBool. Toggles send their 1 or 0 form. Tx-A, Tx-B, A&gt;B, A&lt;B and
        /// A&lt;&gt;B send only when set, while BND+ and BND- send on either state. Unknown names
        /// raise a warning instead of a command.
        /// </summary>
        private void SetButton(string Name, string Data)
        {
            bool _set = Numeric.ToBool(Data);

            lock (_sendPollLock)
            {
                switch (Name)
                {
                    case "TX":
                        SetButnTX(_set);
                        break;
                    case "ATU":
                        if (_set) com.Send("ZZOV1;");
                        else com.Send("ZZOV0;");
                        break;
                    case "BYP":
                        if (_set) com.Send("ZZOW1;");
                        else com.Send("ZZOW0;");
                        break;
                    // Turning Tune on arms TuneTimer for 15 s, after which TuneTimerCallback
                    // switches Tune off if it is still on; turning it off disarms the timer.
                    case "Tune":
                        if (_set)
                        {
                            com.Send("ZZTU1;");
                            TuneTimer.Change(15000, 15000);
                        }
                        else
                        {
                            com.Send("ZZTU0;");
                            TuneTimer.Change(Timeout.Infinite, Timeout.Infinite);
                        }
                        break;
                    case "NB":
                        if (_set) com.Send("ZZNA1;");
                        else com.Send("ZZNA0;");
                        break;
                    case "NB2":
                        if (_set) com.Send("ZZNB1;");
                        else com.Send("ZZNB0;");
                        break;
                    case "NR":
                        if (_set) com.Send("ZZNR1;");
                        else com.Send("ZZNR0;");
                        break;
                    case "ANF":
                        if (_set) com.Send("ZZNT1;");
                        else com.Send("ZZNT0;");
                        break;
                    case "SQL":
                        if (_set) com.Send("ZZSO1;");
                        else com.Send("ZZSO0;");
                        break;
                    case "Split":
                        if (_set) com.Send("ZZSP1;");
                        else com.Send("ZZSP0;");
                        break;
                    // Tx-A and Tx-B select the transmit VFO with ZZSW0 or ZZSW1, and clearing
                    // either sends nothing; ParseCommand rebuilds the pair from the next ZZSW
                    // reply.
                    case "Tx-A":
                        if (_set) com.Send("ZZSW0;");
                        break;
                    case "Tx-B":
                        if (_set) com.Send("ZZSW1;");
                        break;
                    // The copy and swap actions run only on a set request; Poll case 1 then resets
                    // these buttons to 0 in RadioState.
                    case "A>B":
                        if (_set) com.Send("ZZVS0;");
                        break;
                    case "A<B":
                        if (_set) com.Send("ZZVS1;");
                        break;
                    case "A<>B":
                        if (_set) com.Send("ZZVS2;");
                        break;
                    case "MultiRx":
                        if (_set) com.Send("ZZMU1;");
                        else com.Send("ZZMU0;");
                        break;
                    case "Sync":
                        if (_set) com.Send("ZZSY1;");
                        else com.Send("ZZSY0;");
                        break;
                    case "Lock":
                        if (_set) com.Send("ZZVL1;");
                        else com.Send("ZZVL0;");
                        break;
                    case "DX":
                        if (_set) com.Send("ZZDX1;");
                        else com.Send("ZZDX0;");
                        break;
                    case "CPDR":
                        if (_set) com.Send("ZZCP1;");
                        else com.Send("ZZCP0;");
                        break;
                    case "DEXP":
                        if (_set) com.Send("ZZGE1;");
                        else com.Send("ZZGE0;");
                        break;
                    case "PWR":
                        if (_set) com.Send("ZZPS1;");
                        else com.Send("ZZPS0;");
                        break;
                    case "Mon":
                        if (_set) com.Send("ZZMO1;");
                        else com.Send("ZZMO0;");
                        break;
                    case "BND+":
                        com.Send("ZZBU;");
                        break;
                    case "BND-":
                        com.Send("ZZBD;");
                        break;
                    case "CTCSS":
                        if (_set) com.Send("ZZTA1;");
                        else com.Send("ZZTA0;");
                        break;
                    // Test forces transmit off and clears TX in RadioState right away, without
                    // waiting for the next ZZTX reply.
                    case "Test":
                        com.Send("ZZTX0;");
                        if (RadioState.button["TX"] != "0") { RadioState.button["TX"] = "0"; RadioState.FlagDirtyButton("TX"); }
                        break;
                    case "BK-IN":
                        if (_set) com.Send("ZZCB1;");
                        else com.Send("ZZCB0;");
                        break;
                    // Stop cancels any queued CW and also forces transmit off, through
                    // SetButnStop.
                    case "Stop":
                        SetButnStop(_set);
                        break;
                    default:
                        RadioState.FlagWarning("Invalid button (" + Name + ") ignored by radio driver.");
                        break;
                }
            }
        }

        /// <summary>
        /// Applies one dropdown change while holding _sendPollLock. Mode, AGC, Pre Amp, Repeater
        /// Shift and CTCSS go to the radio through the SetDpdw helpers; Monitor TX and Tx Meter
        /// stay local.
        /// </summary>
        private void SetDropdown(string Name, string Data)
        {
            lock (_sendPollLock)
            {
                switch (Name)
                {
                    case "Mode":
                        SetDpdwMode(Data, "0");
                        break;
                    // Any value other than "Off" turns MonitorTx on.
                    case "Monitor TX":
                        if (Data == "Off") MonitorTx = false; else MonitorTx = true;
                        break;
                    case "AGC":
                        SetDpdwAGC(Data);
                        break;
                    case "Pre Amp":
                        SetDpdwPreAmp(Data);
                        break;
                    case "Repeater Shift":
                        SetDpdwRepeaterShift(Data);
                        break;
                    case "CTCSS":
                        SetDpdwCTCSS(Data);
                        break;
                    // Nothing is sent. The monitor loop still copies the value into RadioState,
                    // where Poll reads it while transmitting to choose ZZRM5 for "Power" or ZZRM4
                    // for anything else.
                    case "Tx Meter":
                        break;
                    default:
                        RadioState.FlagWarning("Invalid dropdown (" + Name + ") ignored by radio driver.");
                        break;
                }
            }
        }

        /// <summary>
        /// Converts a slider value to its radio command while holding _sendPollLock. Most sliders
        /// go out as zero-padded fixed-width numbers. AGC-T, DEXP Level and non-FM Squelch are
        /// shifted first, and Repeater Offset and FM Deviation are snapped to allowed steps.
        /// </summary>
        private void SetSlider(string Name, string Data)
        {
            lock (_sendPollLock)
            {
                int _data = 0;
                switch (Name)
                {
                    case "AF Gain":
                        // Fixed width matters: "75" becomes ZZAG075; and, below, an Rx Filter of
                        // "2400" becomes ZZIS02400;. PadLeft never shortens, so a value longer
                        // than the width goes out as is.
                        com.Send("ZZAG" + Data.PadLeft(3, '0') + ";");
                        break;
                    // The slider starts at 0 and the radio value at -20, so 20 is subtracted and a
                    // sign is always written: slider "50" gives ZZAR+030; and slider "10" gives
                    // ZZAR-010;. Convert.ToInt32 throws on non-numeric text, and the monitor
                    // loop's catch swallows it.
                    case "AGC-T":
                        _data = Convert.ToInt32(Data);
                        _data = _data - 20;
                        string sign = "+";
                        if (_data < 0) sign = "-";
                        com.Send("ZZAR" + sign + Math.Abs(_data).ToString().PadLeft(3, '0') + ";");
                        break;
                    case "Drive":
                        com.Send("ZZPC" + Data.PadLeft(3, '0') + ";");
                        break;
                    // In FM the gain goes out as two digits on ZZYC, otherwise as three digits on
                    // ZZMG; ParseCommand accepts only the reply that matches the current mode.
                    case "Mic Gain":
                        if (RadioState.dropdown["Mode"] == "FM")
                            com.Send("ZZYC" + Data.PadLeft(2, '0') + ";");
                        else
                            com.Send("ZZMG" + Data.PadLeft(3, '0') + ";");
                        break;
                    case "DX Level":
                        com.Send("ZZDY" + Data.PadLeft(2, '0') + ";");
                        break;
                    case "CPDR Level":
                        com.Send("ZZCT" + Data.PadLeft(2, '0') + ";");
                        break;
                    // The radio value is the slider minus 160 and always goes out with a minus
                    // sign: slider "100" gives -60 and ZZGL-060;, which fits the 0 to 160 range
                    // set in InitDriver.
                    case "DEXP Level":
                        _data = Convert.ToInt32(Data);
                        _data = _data - 160;
                        Data = Math.Abs(_data).ToString();
                        com.Send("ZZGL-" + Data.PadLeft(3, '0') + ";");
                        break;

                    case "Rx Filter":
                        com.Send("ZZIS" + Data.PadLeft(5, '0') + ";");
                        break;
                    case "Tx Low Cut":
                        com.Send("ZZTL" + Data.PadLeft(4, '0') + ";");
                        break;
                    case "Tx High Cut":
                        com.Send("ZZTH" + Data.PadLeft(5, '0') + ";");
                        break;
                    // Outside FM the slider is inverted against 160: slider "40" sends |40-160| =
                    // 120 as ZZSQ120;. In FM the value goes out unchanged, which matches the 0 to
                    // 100 range that SetDpdwMode installs for FM.
                    case "Squelch":
                        if (RadioState.dropdown["Mode"] != "FM")
                        {
                            _data = Math.Abs(Numeric.ToInt(Data) - 160);
                            Data = _data.ToString();
                        }
                        com.Send("ZZSQ" + Data.PadLeft(3, '0') + ";");
                        break;
                    case "CW Speed":
                        com.Send("ZZKS" + Data.PadLeft(3, '0') + ";");
                        break;
                    case "CW Pitch":
                        com.Send("ZZCL" + Data.PadLeft(4, '0') + ";");
                        break;
                    // Both values are snapped to fixed steps with RoundToScale before sending, in
                    // SetSldrRepeaterOffset and SetSldrFMDeviation.
                    case "Repeater Offset":
                        SetSldrRepeaterOffset(Numeric.ToInt(Data));
                        break;
                    case "FM Deviation":
                        SetSldrFMDeviation(Numeric.ToInt(Data));
                        break;
                    case "BK-IN Dly":
                        com.Send("ZZCD" + Data.PadLeft(4, '0') + ";");
                        break;
                    default:
                        RadioState.FlagWarning("Invalid slider (" + Name + ") ignored by radio driver.");
                        break;
                }
            }
        }

        /// <summary>
        /// Only the CW message is handled. No lock is taken here, because SetMsgCW locks around its
        /// own sends and the CW thread sends through mySend.
        /// </summary>
        private void SetMessage(string Name, string _Data)
        {
            switch (Name)
            {
                case "CW":
                    SetMsgCW(_Data);
                    break;
                default:
                    RadioState.FlagWarning("Invalid message (" + Name + ") ignored by radio driver.");
                    break;
            }
        }

        //***********************************************************
        // Connect / Disconnect functions
        private bool Connect()
        {
            // Configures and opens the port only when it is not already open, then probes the
            // radio. It returns false if opening fails or the first ZZFA reply gives no usable
            // frequency. On success it records the model, sends ZZAI1;, attaches the DataReceived
            // handler, builds the feature lists and starts polling.
            if (com != null && !com.IsOpen)
            {
                // Port name, speed and CW mode come from RadioConfig; the framing is fixed at 8
                // data bits, no parity, one stop bit and no handshake.
                CwSerial = this.RadioConfig.SerialCW;
                com.PortName = this.RadioConfig.SerialPort;
                com.BaudRate = this.RadioConfig.SerialBaudRate;
                com.Handshake = Handshake.None;
                com.Parity = Parity.None;
                com.DataBits = 8;
                com.StopBits = StopBits.One;

                com.ReadBufferSize = 2048;
                com.WriteBufferSize = 2048;

                // Reads and writes give up after 1000 ms; a ReadTo in com_DataReceived that times
                // out on a partial reply throws and ends that run of the handler.
                com.ReadTimeout = 1000;
                com.WriteTimeout = 1000;

                com.Encoding = Encoding.ASCII;
                com.DiscardNull = false;

                try
                {
                    if (!com.IsOpen) com.Open();
                }
                catch (Exception e)
                {
                    RadioState.FlagError("Serial Port Fatal Exception -> " + e.Message);
                    return false;
                }

                //so far so good... lets try to read something
                string freq = "";
                // Synchronous probe: these reads run before com_DataReceived is attached, so the
                // handler cannot consume their replies. mySendAndReadTo returns an empty string
                // when isRunning is false, and ParseFreq rejects that.
                if (!ParseFreq(mySendAndReadTo(FLEX.Commands.getFreqA), out freq))
                {
                    RadioState.FlagError("Flex()->Connect()->Unable to Parse Frequency");
                    return false;
                }
                else
                {
                    // A parsed frequency is checked again: an empty result (every digit was a
                    // trimmed zero), "0" or non-numeric text each fail the connect with its own
                    // error.
                    RadioState.frequency = freq;
                    if (RadioState.frequency == "")
                    {
                        RadioState.FlagError("Flex()->Connect()->Read Blank Frequency");
                        return false;
                    }
                    else if (RadioState.frequency == "0")
                    {
                        RadioState.FlagError("Flex()->Connect()->Read Zero Frequency");
                        return false;
                    }
                    else if (!Numeric.IsNumeric(RadioState.frequency))
                    {
                        RadioState.FlagError("Flex()->Connect()->Read Invalid Frequency (NotNumeric)");
                        return false;
                    }
                    else
                    {
                        // The fifth character of the ZZFM reply selects the model label. 0 to 3
                        // map to fixed names, any other character gives "ID:" plus that character,
                        // and a reply shorter than five characters throws into the catch and gives
                        // "Unknown".
                        string fullModel = com.SendAndReadTo("ZZFM;", ";"); // Extended Model Number (includes FLEX-6000)
                        try
                        {
                            switch (fullModel.Substring(4, 1))
                            {
                                case "0": RadioState.radio = "SDR 1000"; break;
                                case "1": RadioState.radio = "Flex 5000"; break;
                                case "2": RadioState.radio = "Flex 3000"; break;
                                case "3": RadioState.radio = "Flex 1500"; break;
                                default: RadioState.radio = "ID:" + fullModel.Substring(4, 1); break;
                            }
                        }
                        catch
                        {
                            RadioState.radio = "Unknown";
                        }

                        // Only an Unknown model gets the second probe with ID;. A reply containing
                        // "900" sets a fixed label; otherwise the model stays Unknown and Pre Amp
                        // uses the default option set.
                        if (RadioState.radio == "Unknown")
                        {
                            if (com.SendAndReadTo("ID;", ";").Contains("900")) RadioState.radio = "Anan 7000";
                        }

                        // From here the order matters. ZZAI1; is sent and the handler attached
                        // before InitDriver, and polling starts last, so Poll never reads a button
                        // or dropdown entry before InitDriver creates it.
                        RadioState.isConnected = true;

                        com.Send("ZZAI1;");
                        // With a threshold of 1, DataReceived fires as soon as any byte arrives;
                        // the handler then reads whole replies up to each ';'.
                        com.ReceivedBytesThreshold = 1;
                        com.DataReceived += new SerialDataReceivedEventHandler(com_DataReceived);
                        InitDriver();
                        //Start the Polling
                        iPoll = 0;
                        // iPoll was just reset, so the new polling thread begins with the
                        // full-sync group.
                        pollRadio = new Thread(() => { PollingThread(); });
                        pollRadio.IsBackground = true;
                        pollRadio.Start();
                    }
                }

                return true;
            }
            else return false;
        }

        /// <summary>
        /// Stops work and releases the port. isRunning is cleared first so the polling, monitor and
        /// CW loops wind down. After 125 ms, the polling thread gets 200 ms to end on its own
        /// before it is aborted. Then the Tune timer is disposed, the handler detached, the port
        /// closed and disposed, com set to null and RadioState marked disconnected.
        /// </summary>
        private void Disconnect()
        {
            isRunning = false;
            System.Threading.Thread.Sleep(125);

            if (pollRadio != null && pollRadio.IsAlive)
            {
                if (!pollRadio.Join(200)) if (pollRadio != null) pollRadio.Abort();
            }
            try
            {
                // Wrapped in try because TuneTimer is still null when Connect never reached
                // InitDriver.
                TuneTimer.Dispose();
            }
            catch { }
            TuneTimer = null;

            if (com != null)
            {
                try
                {
                    // Removing a newly created delegate works because delegates compare equal by
                    // target object and method, so this detaches the handler added in Connect.
                    com.DataReceived -= new SerialDataReceivedEventHandler(com_DataReceived);
                    com.Close();
                    com.Dispose();
                }
                catch (Exception) { }
                com = null;
            }

            // A false isConnected also ends PollingThread's loop if it is still running.
            if (RadioState != null) RadioState.isConnected = false;
        }

        //***********************************************************
        // Polling
        private void PollingThread()
        {
            // Body of the polling thread: while running and connected, it sends one query group
            // through Poll on each pass. An exception is reported with the current iPoll, and the
            // loop carries on.
            bool keepRunning = isRunning;

            while (isRunning && RadioState != null && RadioState.isConnected)
            {
                keepRunning = isRunning;
                if (!keepRunning) break;
                if (com != null && com.IsOpen)
                {
                    try
                    {
                        // LastDataReceived is reset after the warning, so while the radio stays
                        // silent the warning repeats about every 5 s rather than on every pass.
                        if (DateTime.Now - LastDataReceived > TimeSpan.FromSeconds(5))
                        {
                            RadioState.FlagWarning("Radio not responding. Check radio connection.");
                            LastDataReceived = DateTime.Now;
                        }
                        Poll();
                    }
                    catch (Exception e)
                    {
                        RadioState.FlagError("Unable to Poll Radio, iPoll: " + iPoll.ToString() + " | Exception: " + e.Message);
                    }
                }
                else
                {
                    keepRunning = false;
                }

                if (keepRunning) keepRunning = isRunning;
                // Each pass costs this 50 ms sleep plus 10 ms per mySend, so a group of eight
                // queries takes roughly 130 ms.
                Thread.Sleep(50);
            }
            // Cleared so Disconnect finds no polling thread to join.
            pollRadio = null;
        }

        /// <summary>
        /// Sends one group of queries per call, chosen by iPoll, then advances iPoll. Replies are
        /// not read here; they arrive through com_DataReceived and ParseCommand. Case 0 runs once
        /// per connection. After that the order is 1 to 6, then one pass through default that sends
        /// nothing, after which the cycle restarts at 1.
        /// </summary>
        private void Poll()
        {
            switch (iPoll)
            {
                // Sends nothing to the radio: it only flags every published list and entry dirty
                // so a client receives the full state, then reports readiness.
                case 0: //Startup, sets all to dirty so client is completed synchronized
                    RadioState.FlagDirty("id");
                    RadioState.FlagDirty("version");
                    RadioState.FlagDirty("context");
                    RadioState.FlagDirty("radio");
                    RadioState.FlagDirty("buttons");
                    RadioState.FlagDirty("dropdowns");
                    RadioState.FlagDirty("messages");
                    RadioState.FlagDirty("sliders");
                    for (int i = 0; i < RadioState.GetListCount(RadioState.buttons); i++)
                    {
                        string key = RadioState.GetButtonByKey(i);
                        RadioState.FlagDirtyButton(key);
                    }
                    for (int i = 0; i < RadioState.GetListCount(RadioState.statuses); i++)
                    {
                        string key = RadioState.GetStatusByKey(i);
                        RadioState.FlagDirtyStatus(key);
                    }
                    for (int i = 0; i < RadioState.GetListCount(RadioState.sliders); i++)
                    {
                        string key = RadioState.GetSliderByKey(i);
                        RadioState.FlagDirtySlider(key);
                        RadioState.FlagDirtyRange(key);
                    }
                    for (int i = 0; i < RadioState.GetListCount(RadioState.dropdowns); i++)
                    {
                        string key = RadioState.GetDropdownByKey(i);
                        RadioState.FlagDirtyDropdown(key);
                    }
                    RadioState.FlagInfo("Radio is Ready");
                    break;
                // Momentary buttons set by clients go back to 0 here, so clients see them as
                // presses rather than held states.
                case 1: //Rapid Items
                    if (RadioState.button["A>B"] != "0") { RadioState.button["A>B"] = "0"; RadioState.FlagDirtyButton("A>B"); }
                    if (RadioState.button["A<B"] != "0") { RadioState.button["A<B"] = "0"; RadioState.FlagDirtyButton("A<B"); }
                    if (RadioState.button["A<>B"] != "0") { RadioState.button["A<>B"] = "0"; RadioState.FlagDirtyButton("A<>B"); }
                    if (RadioState.button["BND-"] != "0") { RadioState.button["BND-"] = "0"; RadioState.FlagDirtyButton("BND-"); }
                    if (RadioState.button["BND+"] != "0") { RadioState.button["BND+"] = "0"; RadioState.FlagDirtyButton("BND+"); }
                    mySend(FLEX.Commands.getFreqA);
                    mySend(FLEX.Commands.getFreqB);
                    mySend(FLEX.Commands.getButnTX);
                    // While receiving, the S-meter is queried; while transmitting, ZZRM5 or ZZRM4
                    // is queried according to the Tx Meter dropdown. Cases 1 to 5 repeat this, so
                    // TX state and the meter refresh on five of every seven passes.
                    if (RadioState.button["TX"] == "0") mySend(FLEX.Commands.getSmeterA);
                    else
                    {
                        if (RadioState.dropdown["Tx Meter"] == "Power") mySend("ZZRM5;");
                        else mySend("ZZRM4;");
                    }
                    mySend(FLEX.Commands.getButnATU);
                    mySend("ZZOW;");    //Newer radio has bypass button
                    mySend("ZZAG;"); //AF Gain
                    mySend("ZZTU;"); //Tune
                    mySend("ZZPC;"); //Drive
                    break;
                case 2: //Normal Updating
                    mySend(FLEX.Commands.getButnTX);
                    if (RadioState.button["TX"] == "0") mySend(FLEX.Commands.getSmeterA);
                    else
                    {
                        if (RadioState.dropdown["Tx Meter"] == "Power") mySend("ZZRM5;");
                        else mySend("ZZRM4;");
                    }

                    mySend("ZZGT;"); //AGC
                    mySend("ZZPA;"); //Preamp
                    mySend("ZZMD;"); //Mode - when VS button pressed it doesnt send
                    mySend("ZZSQ;"); //Squelch
                    mySend("ZZSO;"); //sql button
                    mySend("ZZAR;"); //AGC-T
                    break;
                case 3: //Normal 2
                    mySend(FLEX.Commands.getButnTX);
                    if (RadioState.button["TX"] == "0") mySend(FLEX.Commands.getSmeterA);
                    else
                    {
                        if (RadioState.dropdown["Tx Meter"] == "Power") mySend("ZZRM5;");
                        else mySend("ZZRM4;");
                    }

                    mySend("ZZNA;"); //NB Button
                    mySend("ZZNB;"); //NB2 Button
                    mySend("ZZNR;"); //NR Button
                    mySend("ZZNT;"); //ANF Button
                    mySend("ZZSP;"); //Split Button
                    mySend("ZZSW;"); //Tx A B Button
                    mySend("ZZMU;"); //MultiRx
                    mySend("ZZSY;"); //Sync
                    break;
                case 4: //Normal 3
                    mySend(FLEX.Commands.getButnTX);
                    if (RadioState.button["TX"] == "0") mySend(FLEX.Commands.getSmeterA);
                    else
                    {
                        if (RadioState.dropdown["Tx Meter"] == "Power") mySend("ZZRM5;");
                        else mySend("ZZRM4;");
                    }

                    mySend("ZZVL;"); //Lock
                    mySend("ZZYC;"); //Mic Gain - Menu Gain
                    mySend("ZZMG;"); //Mic Gain
                    mySend("ZZDX;"); //DX
                    mySend("ZZDY;"); //DX Level
                    mySend("ZZCP;"); //CPDR Button
                    mySend("ZZCT;"); //CPDR Level
                    mySend("ZZGE;"); //DEXP Button
                    mySend("ZZGL;"); //DEXP Level
                    break;
                case 5: //Normal 4
                    mySend(FLEX.Commands.getButnTX);
                    if (RadioState.button["TX"] == "0") mySend(FLEX.Commands.getSmeterA);
                    else
                    {
                        if (RadioState.dropdown["Tx Meter"] == "Power") mySend("ZZRM5;");
                        else mySend("ZZRM4;");
                    }
                    mySend("ZZPS;"); //Power
                    mySend("ZZMO;"); //Monitor
                    mySend("ZZIS;"); //Filter Width
                    mySend("ZZTH;"); //Tx High Cut
                    mySend("ZZTL;"); //Tx Low Cut
                    mySend("ZZKS;"); //CW Speed
                    mySend("ZZCL;"); //CW Pitch
                    break;
                // The only rotating group without the TX and meter queries.
                case 6: //Normal 5
                    mySend("ZZTA;"); //CTCSS Button
                    mySend("ZZTB;"); //CTCSS
                    mySend("ZZOS;"); //Repeater Shift
                    mySend("ZZOT;"); //Repeater Offset
                    mySend("ZZFD;"); //FM Deviation
                    mySend("ZZCB;"); //Bk-In
                    mySend("ZZCD;"); //Dly
                    break;
                // Reached after case 6 with iPoll at 7. Resetting to 0 before the increment below
                // makes the next call run case 1, not the full sync.
                default:
                    iPoll = 0;
                    break;
            }
            iPoll++;
        }

        //**************************************************
        // Processing Received Data
        private void com_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Runs on the serial port's event thread. Under _sendPollLock it reads complete
            // replies up to ';' until the input buffer is empty, skips replies containing '?' and
            // those of four characters or fewer, and hands the rest to ParseCommand. Holding the
            // lock keeps other threads from writing commands while replies are parsed.
            if (com != null)
            {
                lock (_sendPollLock)
                {
                    //Wrapped in a try loop to ensure it ends processing at the end of the buffer
                    try
                    {
                        while (com != null && com.BytesToRead > 0)
                        {
                            if (com != null)
                            {
                                // ReadTo strips the ';' from the returned text, so ParseCommand
                                // sees, for example, ZZNA1 rather than ZZNA1;.
                                string data_in = com.ReadTo(";");

                                if (!data_in.Contains("?"))
                                {
                                    // Every reply passed on has at least five characters, so the
                                    // four-character command and one value character always exist.
                                    if (data_in.Length > 4)
                                    {
                                        try
                                        {
                                            ParseCommand(data_in);
                                            // Set only after ParseCommand returns without
                                            // throwing; an exception is reported as info with the
                                            // raw reply, and the loop moves on to the next reply.
                                            LastDataReceived = DateTime.Now;
                                        }
                                        catch (Exception ex)
                                        {
                                            RadioState.FlagInfo("Exception :" + ex.Message + " | Command -->" + data_in);
                                        }
                                    }
                                }
                            }
                            else
                                break;
                        }
                    }
                    catch (Exception)
                    { }
                }
            }
        }


        /// <summary>
        /// Dispatches one reply, without its ';', on its first four characters. Each branch parses
        /// the value and compares it with RadioState, writing and flagging it only when it changed,
        /// so unchanged poll replies cause no client traffic. Unknown commands are ignored. It runs
        /// under _sendPollLock, called from com_DataReceived.
        /// </summary>
        private void ParseCommand(string data_in)
        {
            string answer = "";
            int len;
            string s, s1;
            string command = data_in.Substring(0, 4);
            switch (command)
            {
                // While PWR reads 0 the frequency is replaced by the marker "SDROFF" instead of
                // being parsed, so even ZZFA00014074000 yields SDROFF with power off.
                case "ZZFA":
                    if (RadioState.button["PWR"] == "0")
                    {
                        if (RadioState.frequency != "SDROFF")
                        {
                            RadioState.frequency = "SDROFF";
                            RadioState.FlagDirty("frequency");
                        }
                    }
                    else
                    {
                        if (ParseFreq(data_in, out answer))
                        {
                            if (answer != RadioState.frequency)
                            {
                                RadioState.frequency = answer;
                                RadioState.FlagDirty("frequency");
                            }
                        }
                    }
                    break;
                case "ZZFB":
                    if (ParseFreq(data_in, out answer))
                    {
                        if (answer != RadioState.frequencyB)
                        {
                            RadioState.frequencyB = answer;
                            RadioState.FlagDirty("frequencyB");
                        }
                    }
                    break;

                case "ZZTX":
                    //If it's in test mode (receive noise, test tone, etc) it doesnt change 
                    if (RadioState.button["Test"] != "1")
                    {
                        if (ParseButnSimple(data_in, out answer))
                        {
                            if (answer != RadioState.button["TX"])
                            {
                                // LocalTx follows the reported state only while MonitorTx is on;
                                // SetButnTX uses it to decide whether to send ZZMO1;.
                                if (MonitorTx)
                                {
                                    if (answer == "1") LocalTx = true;
                                    else LocalTx = false;
                                }
                                RadioState.button["TX"] = answer;
                                RadioState.FlagDirtyButton("TX");
                            }
                        }
                    }
                    break;

                // The meter updates only with power on and while receiving; with power off, a
                // fixed "Radio Off" reading with maximum 255 is set once.
                case "ZZSM":
                    if (data_in.Length < 5) break;
                    if (RadioState.button["PWR"] == "1")
                    {
                        if (RadioState.button["TX"] == "0")
                        {
                            if (ParseSmeter(data_in, out answer))
                            {
                                if (answer != RadioState.smeter)
                                {
                                    RadioState.smeter = answer;
                                    RadioState.FlagDirty("smeter");
                                }
                            }
                        }
                    }
                    else
                    {
                        if (RadioState.smeter != "Radio Off,0,255")
                        {
                            RadioState.smeter = "Radio Off,0,255";
                            RadioState.FlagDirty("smeter");
                        }
                    }
                    break;
                // Transmit-meter replies are ignored while TX reads 0, so a late reply cannot
                // overwrite the receive S-meter. The fifth character selects power (5) or ALC (4);
                // any other character is dropped.
                case "ZZRM":
                    if (RadioState.button["TX"] == "0") break;
                    len = 0;
                    s1 = "";
                    switch (data_in.Substring(4, 1))
                    {
                        case "5": //power - RF power output
                            len = data_in.Length - 5;
                            answer = data_in.Substring(5, len);
                            // Keeps the characters Numeric.IsNumeric accepts as the bar value and
                            // reports them against a maximum of 100; a remainder such as "050W"
                            // gives "050W,050,100".
                            for (int i = 0; i < answer.Length; i++)
                            {
                                if (Numeric.IsNumeric(answer.Substring(i, 1)))
                                {
                                    s1 = s1 + answer.Substring(i, 1);
                                }
                            }
                            answer = answer + "," + s1 + ",100";
                            if (answer != RadioState.smeter)
                            {
                                RadioState.smeter = answer;
                                RadioState.FlagDirty("smeter");
                            }
                            break;
                        case "4": //alc - Alc with TX Meter Gain Parameters applied (note: 0 dB or 14 dB gain), -30 =0, 0=30
                            len = data_in.Length - 5;
                            answer = data_in.Substring(5, len);
                            s = "";
                            // Keeps numeric characters and '-', then shifts the reading so the bar
                            // starts at zero: s = "-12" gives -12+30 = 18 against a maximum of 33,
                            // and anything above 30 changes the label to "ALC High". When the
                            // model label contains the tested substring, the offset is 20 and the
                            // maximum 23 instead, and s is read as a double.
                            for (int i = 0; i < answer.Length; i++)
                            {
                                if (Numeric.IsNumeric(answer.Substring(i, 1)) || answer.Substring(i, 1) == "-")
                                {
                                    s = s + answer.Substring(i, 1);
                                }
                            }
                            int Temp = 0;
                            if (!RadioState.radio.Contains("Anan"))
                            {
                                Temp = Convert.ToInt32(s) + 30;
                                if (Temp > 30) answer = "ALC High";
                                answer = answer + "," + Temp.ToString() + ",33";
                            }
                            else
                            {
                                Temp = Convert.ToInt32(Convert.ToDouble(s) + 20);
                                if (Temp > 20) answer = "ALC High";
                                answer = answer + "," + Temp.ToString() + ",23";
                            }
                            if (answer != RadioState.smeter)
                            {
                                RadioState.smeter = answer;
                                RadioState.FlagDirty("smeter");
                            }
                            break;
                    }
                    break;

                //*****************
                //Buttons
                //*****************
                case "ZZOV":
                    if (ParseButnSimple(data_in, out answer))
                    {
                        if (answer != RadioState.button["ATU"])
                        {
                            RadioState.button["ATU"] = answer;
                            RadioState.FlagDirtyButton("ATU");
                        }
                    }
                    break;
                case "ZZOW":
                    if (ParseButnSimple(data_in, out answer))
                    {
                        if (answer != RadioState.button["BYP"])
                        {
                            RadioState.button["BYP"] = answer;
                            RadioState.FlagDirtyButton("BYP");
                        }
                    }
                    break;
                case "ZZTU":
                    if (ParseButnSimple(data_in, out answer))
                    {
                        if (answer != RadioState.button["Tune"])
                        {
                            RadioState.button["Tune"] = answer;
                            RadioState.FlagDirtyButton("Tune");
                        }
                    }
                    break;
                case "ZZNA":
                    if (ParseButnSimple(data_in, out answer))
                    {
                        if (answer != RadioState.button["NB"])
                        {
                            RadioState.button["NB"] = answer;
                            RadioState.FlagDirtyButton("NB");
                        }
                    }
                    break;
                case "ZZNB":
                    if (ParseButnSimple(data_in, out answer))
                    {
                        if (answer != RadioState.button["NB2"])
                        {
                            RadioState.button["NB2"] = answer;
                            RadioState.FlagDirtyButton("NB2");
                        }
                    }
                    break;
                case "ZZNR":
                    if (ParseButnSimple(data_in, out answer))
                    {
                        if (answer != RadioState.button["NR"])
                        {
                            RadioState.button["NR"] = answer;
                            RadioState.FlagDirtyButton("NR");
                        }
                    }
                    break;
                case "ZZNT":
                    if (ParseButnSimple(data_in, out answer))
                    {
                        if (answer != RadioState.button["ANF"])
                        {
                            RadioState.button["ANF"] = answer;
                            RadioState.FlagDirtyButton("ANF");
                        }
                    }
                    break;
                case "ZZSP":
                    if (ParseButnSimple(data_in, out answer))
                    {
                        if (answer != RadioState.button["Split"])
                        {
                            RadioState.button["Split"] = answer;
                            RadioState.FlagDirtyButton("Split");
                        }
                    }
                    break;

                // One reply keeps the two transmit-VFO buttons mutually exclusive: 0 sets Tx-A and
                // clears Tx-B, and any other value does the reverse. Each button is flagged only
                // if it actually changed.
                case "ZZSW":
                    if (ParseButnSimple(data_in, out answer))
                    {
                        if (answer != TxVFO)
                        {
                            TxVFO = answer;
                            if (TxVFO == "0")
                            {
                                if (RadioState.button["Tx-A"] != "1") { RadioState.button["Tx-A"] = "1"; RadioState.FlagDirtyButton("Tx-A"); }
                                if (RadioState.button["Tx-B"] != "0") { RadioState.button["Tx-B"] = "0"; RadioState.FlagDirtyButton("Tx-B"); }
                            }
                            else
                            {
                                if (RadioState.button["Tx-A"] != "0") { RadioState.button["Tx-A"] = "0"; RadioState.FlagDirtyButton("Tx-A"); }
                                if (RadioState.button["Tx-B"] != "1") { RadioState.button["Tx-B"] = "1"; RadioState.FlagDirtyButton("Tx-B"); }
                            }
                        }
                    }
                    break;

                case "ZZMU":
                    if (ParseButnSimple(data_in, out answer))
                    {
                        if (answer != RadioState.button["MultiRx"])
                        {
                            RadioState.button["MultiRx"] = answer;
                            RadioState.FlagDirtyButton("MultiRx");
                        }
                    }
                    break;
                case "ZZSY":
                    if (ParseButnSimple(data_in, out answer))
                    {
                        if (answer != RadioState.button["Sync"])
                        {
                            RadioState.button["Sync"] = answer;
                            RadioState.FlagDirtyButton("Sync");
                        }
                    }
                    break;
                case "ZZVL":
                    if (ParseButnSimple(data_in, out answer))
                    {
                        if (answer != RadioState.button["Lock"])
                        {
                            RadioState.button["Lock"] = answer;
                            RadioState.FlagDirtyButton("Lock");
                        }
                    }
                    break;
                case "ZZDX":
                    if (ParseButnSimple(data_in, out answer))
                    {
                        if (answer != RadioState.button["DX"])
                        {
                            RadioState.button["DX"] = answer;
                            RadioState.FlagDirtyButton("DX");
                        }
                    }
                    break;
                case "ZZCP":
                    if (ParseButnSimple(data_in, out answer))
                    {
                        if (answer != RadioState.button["CPDR"])
                        {
                            RadioState.button["CPDR"] = answer;
                            RadioState.FlagDirtyButton("CPDR");
                        }
                    }
                    break;
                case "ZZGE":
                    if (ParseButnSimple(data_in, out answer))
                    {
                        if (answer != RadioState.button["DEXP"])
                        {
                            RadioState.button["DEXP"] = answer;
                            RadioState.FlagDirtyButton("DEXP");
                        }
                    }
                    break;
                case "ZZPS":
                    if (ParseButnSimple(data_in, out answer))
                    {
                        if (answer != RadioState.button["PWR"])
                        {
                            RadioState.button["PWR"] = answer;
                            RadioState.FlagDirtyButton("PWR");
                        }
                    }
                    break;
                case "ZZMO":
                    if (ParseButnSimple(data_in, out answer))
                    {
                        if (answer != RadioState.button["Mon"])
                        {
                            RadioState.button["Mon"] = answer;
                            RadioState.FlagDirtyButton("Mon");
                        }
                    }
                    break;
                case "ZZSO":
                    if (ParseButnSimple(data_in, out answer))
                    {
                        if (answer != RadioState.button["SQL"])
                        {
                            RadioState.button["SQL"] = answer;
                            RadioState.FlagDirtyButton("SQL");
                        }
                    }
                    break;
                case "ZZTA":
                    if (ParseButnSimple(data_in, out answer))
                    {
                        if (answer != RadioState.button["CTCSS"])
                        {
                            RadioState.button["CTCSS"] = answer;
                            RadioState.FlagDirtyButton("CTCSS");
                        }
                    }
                    break;
                case "ZZCB":
                    if (ParseButnSimple(data_in, out answer))
                    {
                        if (answer != RadioState.button["BK-IN"])
                        {
                            RadioState.button["BK-IN"] = answer;
                            RadioState.FlagDirtyButton("BK-IN");
                        }
                    }
                    break;

                //*****************
                //Sliders
                //*****************
                case "ZZMG":
                    // Both mic-gain replies feed the same slider. ZZMG counts only outside FM and
                    // ZZYC only in FM, matching what SetSlider sends, so the reply for the
                    // inactive mode is ignored.
                    if (ParseSldrSimple(3, data_in, out answer))
                    {
                        if (answer != RadioState.slider["Mic Gain"] && RadioState.dropdown["Mode"] != "FM")
                        {
                            RadioState.slider["Mic Gain"] = answer;
                            RadioState.FlagDirtySlider("Mic Gain");
                        }
                    }
                    break;
                case "ZZYC":
                    if (ParseSldrSimple(2, data_in, out answer))
                    {
                        if (answer != RadioState.slider["Mic Gain"] && RadioState.dropdown["Mode"] == "FM")
                        {
                            RadioState.slider["Mic Gain"] = answer;
                            RadioState.FlagDirtySlider("Mic Gain");
                        }
                    }
                    break;
                case "ZZAG":
                    if (ParseSldrSimple(3, data_in, out answer))
                    {
                        if (answer != RadioState.slider["AF Gain"])
                        {
                            RadioState.slider["AF Gain"] = answer;
                            RadioState.FlagDirtySlider("AF Gain");
                        }
                    }
                    break;
                // ParseSldrAGC_T adds 20 back to the signed radio value, so ZZAR+030 becomes
                // slider "50".
                case "ZZAR":
                    if (ParseSldrAGC_T(data_in, out answer))
                    {
                        if (answer != RadioState.slider["AGC-T"])
                        {
                            RadioState.slider["AGC-T"] = answer;
                            RadioState.FlagDirtySlider("AGC-T");
                        }
                    }
                    break;
                case "ZZPC":
                    if (ParseSldrSimple(3, data_in, out answer))
                    {
                        if (answer != RadioState.slider["Drive"])
                        {
                            RadioState.slider["Drive"] = answer;
                            RadioState.FlagDirtySlider("Drive");
                        }
                    }
                    break;
                case "ZZDY":
                    if (ParseSldrSimple(2, data_in, out answer))
                    {
                        if (answer != RadioState.slider["DX Level"])
                        {
                            RadioState.slider["DX Level"] = answer;
                            RadioState.FlagDirtySlider("DX Level");
                        }
                    }
                    break;
                case "ZZCT":
                    if (ParseSldrSimple(2, data_in, out answer))
                    {
                        if (answer != RadioState.slider["CPDR Level"])
                        {
                            RadioState.slider["CPDR Level"] = answer;
                            RadioState.FlagDirtySlider("CPDR Level");
                        }
                    }
                    break;
                // ParseSldrDEXP adds 160 back, so ZZGL-060 becomes slider "100", padded to three
                // digits.
                case "ZZGL":
                    if (ParseSldrDEXP(data_in, out answer))
                    {
                        if (answer != RadioState.slider["DEXP Level"])
                        {
                            RadioState.slider["DEXP Level"] = answer;
                            RadioState.FlagDirtySlider("DEXP Level");
                        }
                    }
                    break;
                case "ZZIS":
                    if (ParseSldrSimple(5, data_in, out answer))
                    {
                        if (answer != RadioState.slider["Rx Filter"])
                        {
                            RadioState.slider["Rx Filter"] = answer;
                            RadioState.FlagDirtySlider("Rx Filter");
                        }
                    }
                    break;
                case "ZZTH":
                    if (ParseSldrSimple(5, data_in, out answer))
                    {
                        if (answer != RadioState.slider["Tx High Cut"])
                        {
                            RadioState.slider["Tx High Cut"] = answer;
                            RadioState.FlagDirtySlider("Tx High Cut");
                        }
                    }
                    break;
                case "ZZTL":
                    if (ParseSldrSimple(4, data_in, out answer))
                    {
                        if (answer != RadioState.slider["Tx Low Cut"])
                        {
                            RadioState.slider["Tx Low Cut"] = answer;
                            RadioState.FlagDirtySlider("Tx Low Cut");
                        }
                    }
                    break;
                // Outside FM the radio value is inverted against 160, undoing SetSlider: reply
                // ZZSQ120 gives 160-120 = 40. In FM the three-digit text is stored as received,
                // for example "025".
                case "ZZSQ":
                    if (ParseSldrSimple(3, data_in, out answer))
                    {
                        if (RadioState.dropdown["Mode"] != "FM")
                        {
                            int i = 0 - Numeric.ToInt(answer) + 160;
                            answer = i.ToString();
                        }
                        if (answer != RadioState.slider["Squelch"])
                        {
                            RadioState.slider["Squelch"] = answer;
                            RadioState.FlagDirtySlider("Squelch");
                        }
                    }
                    break;
                // Skipped when CwSerial is on, so the CW Speed slider is not changed from the
                // radio.
                case "ZZKS":
                    if (!CwSerial && ParseSldrSimple(3, data_in, out answer))
                    {
                        if (answer != RadioState.slider["CW Speed"])
                        {
                            RadioState.slider["CW Speed"] = answer;
                            RadioState.FlagDirtySlider("CW Speed");
                        }
                    }
                    break;
                case "ZZCL":
                    if (ParseSldrSimple(4, data_in, out answer))
                    {
                        if (answer != RadioState.slider["CW Pitch"])
                        {
                            RadioState.slider["CW Pitch"] = answer;
                            RadioState.FlagDirtySlider("CW Pitch");
                        }
                    }
                    break;
                // ParseSldrRepeaterOffset also writes the snapped offset back to the radio, so a
                // value off the allowed steps is corrected after the next ZZOT poll.
                case "ZZOT":
                    if (ParseSldrRepeaterOffset(data_in, out answer))
                    {
                        if (answer != RadioState.slider["Repeater Offset"])
                        {
                            RadioState.slider["Repeater Offset"] = answer;
                            RadioState.FlagDirtySlider("Repeater Offset");
                        }
                    }
                    break;
                // A single digit: 0 means 25 and any other digit means 50, matching
                // SetSldrFMDeviation.
                case "ZZFD":
                    if (ParseSldrSimple(1, data_in, out answer))
                    {
                        if (answer == "0") answer = "25"; else answer = "50";
                        if (answer != RadioState.slider["FM Deviation"])
                        {
                            RadioState.slider["FM Deviation"] = answer;
                            RadioState.FlagDirtySlider("FM Deviation");
                        }
                    }
                    break;
                case "ZZCD":
                    if (ParseSldrSimple(4, data_in, out answer))
                    {
                        if (answer != RadioState.slider["BK-IN Dly"])
                        {
                            RadioState.slider["BK-IN Dly"] = answer;
                            RadioState.FlagDirtySlider("BK-IN Dly");
                        }
                    }
                    break;

                //*****************
                //Drop Downs
                //*****************
                case "ZZMD":
                    // A mode change also resets the Squelch slider, because its scale depends on
                    // the mode: FM gets a 0 to 100 range, and other modes get the inverted 0 to
                    // 160 scale. FM always republishes; other modes republish only when the range
                    // is not already the non-FM one, so switching between two non-FM modes leaves
                    // Squelch alone.
                    if (ParseMode(data_in, out answer))
                    {
                        if (answer != RadioState.dropdown["Mode"])
                        {
                            RadioState.dropdown["Mode"] = answer;
                            RadioState.FlagDirtyDropdown("Mode");
                            if (answer == "FM")
                            {
                                RadioState.range["Squelch"] = "0,100,0 ";
                                RadioState.FlagDirtyRange("Squelch");
                                RadioState.slider["Squelch"] = "0";
                                RadioState.FlagDirtySlider("Squelch");
                            } else
                            {
                                if (RadioState.range["Squelch"] != "0,160,S160 ")
                                {
                                    RadioState.range["Squelch"] = "0,160,S160 ";
                                    RadioState.FlagDirtyRange("Squelch");
                                    RadioState.slider["Squelch"] = "0";
                                    RadioState.FlagDirtySlider("Squelch");
                                }
                             }
                        }
                    }
                    break;
                case "ZZGT":
                    if (ParseDrpDwnAGC(data_in, out answer))
                    {
                        if (answer != RadioState.dropdown["AGC"])
                        {
                            RadioState.dropdown["AGC"] = answer;
                            RadioState.FlagDirtyDropdown("AGC");
                        }
                    }
                    break;
                case "ZZPA":
                    if (ParseDrpDwnPreAmp(data_in, out answer))
                    {
                        if (answer != RadioState.dropdown["Pre Amp"])
                        {
                            RadioState.dropdown["Pre Amp"] = answer;
                            RadioState.FlagDirtyDropdown("Pre Amp");
                        }
                    }
                    break;
                case "ZZOS":
                    if (ParseDrpDwnRepeaterShift(data_in, out answer))
                    {
                        if (answer != RadioState.dropdown["Repeater Shift"])
                        {
                            RadioState.dropdown["Repeater Shift"] = answer;
                            RadioState.FlagDirtyDropdown("Repeater Shift");
                        }
                    }
                    break;
                case "ZZTB":
                    if (ParseDrpDwnCTCSS(data_in, out answer))
                    {
                        if (answer != RadioState.dropdown["CTCSS"])
                        {
                            RadioState.dropdown["CTCSS"] = answer;
                            RadioState.FlagDirtyDropdown("CTCSS");
                        }
                    }
                    break;

                //*****************
                //Misc
                //*****************
                case "ZZKY":
                    // Only ZZKY2 and ZZKY0 set _kyEmpty, which lets ProcessKYCommandThread send
                    // its next 24-character chunk; any other ZZKY reply leaves it unchanged.
                    if (data_in == "ZZKY2" || data_in == "ZZKY0") _kyEmpty = true;
                    break;
            }
        }



        //***********************************************************
        // Messaging Helper Functions
        private string mySendAndReadTo(string command)
        {
            // Sends a command and waits for text up to ';' under _sendPollLock. It returns an
            // empty string when isRunning is false or com is null. Connect uses it before the
            // DataReceived handler exists.
            if (isRunning)
            {
                string result = "";
                lock (_sendPollLock)
                {
                    if (com != null && isRunning) result = com.SendAndReadTo(command, ";", 0);
                }
                return result;
            }
            else return "";
        }

        /// <summary>
        /// Fire-and-forget send used by polling and the CW thread. Port exceptions are swallowed,
        /// and any reply is picked up later by com_DataReceived.
        /// </summary>
        private void mySend(string command)
        {
            if (isRunning)
            {
                lock (_sendPollLock)
                {
                    try
                    {
                        if (com != null && com.IsOpen) com.Send(command);
                    }
                    catch
                    {
                        //this happens in the polling thread occasionally.
                    }
                }
                // Sleeps 10 ms after releasing the lock. This spaces commands out and gives
                // com_DataReceived, which needs the same lock, a chance to process replies between
                // sends.
                Thread.Sleep(10);
            }
        }

        //**************************************************
        // Supporting Routines
        private int RoundToScale(int[] expected, int data)
        {
            // Returns the entry of expected that is closest to data on a logarithmic scale;
            // expected must be sorted ascending, and an exact match returns at once. With {100,
            // 600, 1000} and 300, low is 100 and high is 600; ln 300 - ln 100 ≈ 1.10 and ln 600 -
            // ln 300 ≈ 0.69, so 600 wins. With 200 the distances swap and 100 wins. A tie returns
            // high.
            int low = expected[0], high = expected[expected.Length - 1];
            foreach (int ex in expected)
            {
                if (ex == data) { return ex; }

                if (ex <= data) { low = ex; }
            }
            // Scanning downward leaves high at the smallest entry at or above data. Above the
            // largest entry, low and high are both that entry; below the first entry, including
            // zero and negatives, both are the first entry. The result therefore always comes from
            // the list.
            for (int i = expected.Length - 1; i >= 0; i--)
            {
                if (expected[i] >= data) { high = expected[i]; }
            }

            double dlow = Math.Log(low) < Math.Log(data) ? Math.Log(data) - Math.Log(low) : Math.Log(low) - Math.Log(data);
            double dhigh = 0f;
            dhigh = Math.Log(high) < Math.Log(data) ? Math.Log(data) - Math.Log(high) : Math.Log(high) - Math.Log(data);
            if (Math.Min(dlow, dhigh) == dhigh) return high;
            else return low;
        }


        //**************************************************
        // Parsing functions
        private bool ParseFreq(string data, out string freq)
        {
            // Takes the 11 characters after the command and drops leading zeros, so
            // ZZFA00014074000 gives "14074000". A reply too short for 11 characters throws and
            // returns "0" with false, and an all-zero field yields an empty string, which Connect
            // rejects separately.
            try
            {
                freq = data.Substring(4, 11).TrimStart(new Char[] { '0' });
                if (Numeric.IsNumeric(freq))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception)
            {
                freq = "0";
                return false;
            }
        }
        /// <summary>
        /// Reads the three digits after the receiver digit and converts them to dBm as raw/2 - 140,
        /// with Math.Round's default rounding to even. ZZSM0123 gives 123/2 - 140 = -78.5, rounded
        /// to -78, and the meter string "-78 dBm,123,260", where 260 is the bar maximum.
        /// </summary>
        private bool ParseSmeter(string data, out string smeter)
        {
            try
            {
                double answer = Convert.ToDouble(data.Substring(5, 3));
                answer = answer / 2 - 140;
                answer = Math.Round(answer);
                smeter = answer.ToString() + " dBm," + data.Substring(5, 3) + ",260";
                return true;
            }
            catch
            {
                smeter = "No Meter,0,260";
                return false;
            }
        }
        /// <summary>
        /// The two digits after the command index the modes in the same order as SetDpdwMode and
        /// the Mode option list. An unknown code still returns true with "LSB"; only a reply too
        /// short for two digits returns false.
        /// </summary>
        private bool ParseMode(string data, out string mode)
        {
            try
            {
                switch (data.Substring(4, 2))
                {
                    case "00": mode = "LSB"; break;
                    case "01": mode = "USB"; break;
                    case "02": mode = "DSB"; break;
                    case "03": mode = "CWL"; break;
                    case "04": mode = "CW"; break;
                    case "05": mode = "FM"; break;
                    case "06": mode = "AM"; break;
                    case "07": mode = "DIGU"; break;
                    case "08": mode = "SPEC"; break;
                    case "09": mode = "DIGL"; break;
                    case "10": mode = "SAM"; break;
                    case "11": mode = "DRM"; break;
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
        /// A digit from 0 to 5 maps to the AGC option order; any other character returns false with
        /// "Fixed", so RadioState is left unchanged.
        /// </summary>
        private bool ParseDrpDwnAGC(string data, out string agc)
        {
            try
            {
                switch (data.Substring(4, 1))
                {
                    case "0": agc = "Fixed"; break;
                    case "1": agc = "Long"; break;
                    case "2": agc = "Slow"; break;
                    case "3": agc = "Med"; break;
                    case "4": agc = "Fast"; break;
                    case "5": agc = "Custom"; break;
                    default: agc = "Fixed"; return false;
                }
                return true;
            }
            catch
            {
                agc = "Fixed";
                return false;
            }
        }
        /// <summary>
        /// Decodes the fifth character with the option set for the current model label, the same
        /// sets InitDriver publishes. A code outside that set returns false, so RadioState keeps
        /// its value.
        /// </summary>
        private bool ParseDrpDwnPreAmp(string data, out string preamp)
        {
            preamp = "";
            if (data.Length < 5) return false;

            switch (RadioState.radio)
            {
                case "Flex 1500":
                    switch (data.Substring(4, 1))
                    {
                        case "0": preamp = "-10 dB"; break;
                        case "1": preamp = "0 dB"; break;
                        case "2": preamp = "+10 dB"; break;
                        case "3": preamp = "+20 dB"; break;
                        case "4": preamp = "+30 dB"; break;
                        default: preamp = ""; return false;
                    }
                    break;
                case "Flex 3000":
                    switch (data.Substring(4, 1))
                    {
                        case "0": preamp = "Attn"; break;
                        case "1": preamp = "Off"; break;
                        case "2": preamp = "Pre 1"; break;
                        case "3": preamp = "Pre 2"; break;
                        default: preamp = ""; return false;
                    }
                    break;
                case "Flex 5000":
                    switch (data.Substring(4, 1))
                    {
                        case "0": preamp = "Off"; break;
                        case "1": preamp = "On"; break;
                        default: preamp = ""; return false;
                    }
                    break;
                default:
                    switch (data.Substring(4, 1))
                    {
                        case "0": preamp = "Off"; break;
                        case "1": preamp = "Low"; break;
                        case "2": preamp = "Med"; break;
                        case "3": preamp = "High"; break;
                        default: preamp = ""; return false;
                    }
                    break;
            }
            return true;
        }

        /// <summary>
        /// Returns the single character after the command, for example "1" from ZZNA1. Only a reply
        /// of four characters or fewer fails, and com_DataReceived already filters those out.
        /// </summary>
        private bool ParseButnSimple(string data, out string answer)
        {
            try
            {
                answer = data.Substring(4, 1);
                return true;
            }
            catch
            {
                answer = "0";
                return false;
            }
        }
        /// <summary>
        /// Returns exactly length characters after the command and keeps leading zeros, so length 3
        /// on ZZAG075 gives "075". A reply with fewer characters throws and yields false with "0".
        /// </summary>
        private bool ParseSldrSimple(int length, string data, out string answer)
        {
            try
            {
                answer = data.Substring(4, length);
                return true;
            }
            catch
            {
                answer = "0";
                return false;
            }
        }
        /// <summary>
        /// Reads a signed four-character value such as "-060" and adds 160, giving "100"; results
        /// under 100 are zero-padded to three digits, so -155 gives "005".
        /// </summary>
        private bool ParseSldrDEXP(string data, out string answer)
        {
            try
            {
                int i = Convert.ToInt32(data.Substring(4, 4));
                i = i + 160;
                answer = i.ToString().PadLeft(3, '0');
                return true;
            }
            catch
            {
                answer = "0";
                return false;
            }
        }
        /// <summary>
        /// Reads a signed four-character value such as "+030" and adds 20, giving "50";
        /// Convert.ToInt32 accepts the leading sign.
        /// </summary>
        private bool ParseSldrAGC_T(string data, out string answer)
        {
            try
            {
                answer = data.Substring(4, 4);
                int i = Convert.ToInt32(answer);
                i = i + 20;
                answer = i.ToString();
                return true;
            }
            catch
            {
                answer = "0";
                return false;
            }
        }
        /// <summary>
        /// Reads nine digits, divides by 1000 and snaps the result to 100, 600 or 1000 with
        /// RoundToScale: ZZOT000650000 gives 650, which snaps to 600. All zeros trim to an empty
        /// string, which Convert.ToInt32 rejects, so the result is "0" with false.
        /// </summary>
        private bool ParseSldrRepeaterOffset(string data, out string answer)
        {
            try
            {
                answer = data.Substring(4, 9).TrimStart(new Char[] { '0' });
                int i = Convert.ToInt32(answer);
                i = i / 1000;
                i = RoundToScale(new int[] { 100, 600, 1000 }, i);
                answer = i.ToString();
                // Writes the snapped value straight back so the radio moves onto the step; this
                // send happens inside com_DataReceived while it holds _sendPollLock.
                com.Send("ZZOT" + (i = i * 1000).ToString().PadLeft(9, '0') + ";");
                return true;
            }
            catch
            {
                answer = "0";
                return false;
            }
        }
        /// <summary>
        /// 0, 1 and 2 map to Simplex, Plus and Minus; any other digit returns false with an empty
        /// answer.
        /// </summary>
        private bool ParseDrpDwnRepeaterShift(string data, out string answer)
        {
            answer = "";
            try
            {
                switch (data.Substring(4, 1))
                {
                    case "0": answer = "Simplex"; break;
                    case "1": answer = "Plus"; break;
                    case "2": answer = "Minus"; break;
                    default: return false;
                }
                return true;
            }
            catch
            {
                answer = "0";
                return false;
            }
        }
        /// <summary>
        /// The two digits after the command, with leading zeros dropped, give a tone code that
        /// starts at 1. The code minus one is the key passed to RadioState.GetItemByKey on
        /// FlexListCTCSS, which undoes the +1 in SetDpdwCTCSS.
        /// </summary>
        private bool ParseDrpDwnCTCSS(string data, out string answer)
        {
            answer = "";
            try
            {
                data = data.Substring(4, 2).TrimStart(new Char[] { '0' });
                answer = RadioState.GetItemByKey(FlexListCTCSS, Numeric.ToInt(data) - 1);
                return true;
            }
            catch
            {
                answer = "0";
                return false;
            }
        }

        
        /// <summary>
        /// Accepts only numeric text strictly between 30000 and 450000000, so both bounds are
        /// rejected; SetFreqA and SetFreqB flag a warning instead of sending anything else.
        /// </summary>
        private bool IsSafeFrequency(string data)
        {
            int iData = Numeric.ToInt(data);
            if (Numeric.IsNumeric(data) && iData < 450000000 && iData > 30000)
            {
                return true;

            }
            else
                return false;
        }
        /// <summary>
        /// Pads to 11 digits to match the reply width that ParseFreq reads: "14074000" goes out as
        /// ZZFA00014074000;.
        /// </summary>
        private void SetFreqA(string data)
        {
            if (IsSafeFrequency(data))
            {
                data = data.PadLeft(11, '0');
                com.Send("ZZFA" + data + ";");
            }
            else
            {
                RadioState.FlagWarning("Invalid frequency (" + data + ") ignored by radio driver.");
            }
        }
        private void SetFreqB(string data)
        {
            if (IsSafeFrequency(data))
            {
                data = data.PadLeft(11, '0');
                com.Send("ZZFB" + data + ";");
            }
            else
            {
                RadioState.FlagWarning("Invalid frequency (" + data + ") ignored by radio driver.");
            }
        }

        /// <summary>
        /// Cancels CW sending. It clears _kyRunThread so ProcessKYCommandThread stops, gives that
        /// thread 100 ms to exit before aborting it, empties the queue under _kyStringLock and
        /// marks _kyEmpty true. It then sends ZZSS; and the transmit-off command.
        /// </summary>
        private void SetButnStop(bool data)
        {
            _kyRunThread = false;
            if (_kyThread != null)
            {
                if (_kyThread.IsAlive)
                {
                    if (!_kyThread.Join(100)) _kyThread.Abort();
                }
            }
            _kyThread = null;
            _kyEmpty = true;
            lock (_kyStringLock)
            {
                _kyToSend = "";
            }
            com.Send("ZZSS;");
            com.Send(FLEX.Commands.setButnTXOff);
        }
        /// <summary>
        /// A set request turns transmit on only while Test reads 0; any other call takes the off
        /// path. With MonitorTx on, ZZMO1; is sent first unless LocalTx shows that transmit is
        /// already on.
        /// </summary>
        private void SetButnTX(bool data)
        {
            if (data && RadioState.button["Test"] == "0")
            {
                if (MonitorTx)
                {
                    if (!LocalTx)
                    {
                        com.Send("ZZMO1;");
                    }
                }
                com.Send(FLEX.Commands.setButnTXOn);
            }
            else
            {
                // The off path waits 500 ms before dropping transmit, inside SetButton's lock, so
                // polls and reply handling also wait. TX is cleared in RadioState immediately, and
                // with MonitorTx on, ZZMO0; follows and LocalTx is reset.
                System.Threading.Thread.Sleep(500);
                RadioState.button["TX"] = "0";
                RadioState.FlagDirtyButton("TX");
                com.Send(FLEX.Commands.setButnTXOff);
                if (MonitorTx)
                {
                    com.Send("ZZMO0;");
                    LocalTx = false;
                }
            }
        }


        /// <summary>
        /// Resets the Squelch scale for the new mode using the same rule as the ZZMD branch of
        /// ParseCommand, then sends the two-digit mode code. A vfo of "0" uses ZZMD and anything
        /// else uses ZZME; SetDropdown always passes "0". Unknown mode names fall back to code 00.
        /// </summary>
        private void SetDpdwMode(string data, string vfo)
        {
            if (data == "FM")
            {
                RadioState.range["Squelch"] = "0,100,0 ";
                RadioState.FlagDirtyRange("Squelch");
                RadioState.slider["Squelch"] = "0";
                RadioState.FlagDirtySlider("Squelch");
            }
            else
            {
                if (RadioState.range["Squelch"] != "0,160,S160 ")
                {
                    RadioState.range["Squelch"] = "0,160,S160 ";
                    RadioState.FlagDirtyRange("Squelch");
                    RadioState.slider["Squelch"] = "0";
                    RadioState.FlagDirtySlider("Squelch");
                }
            }

            string s = "";
            switch (data)
            {
                case "LSB": s = "00"; break;
                case "USB": s = "01"; break;
                case "DSB": s = "02"; break;
                case "CWL": s = "03"; break;
                case "CW": s = "04"; break;
                case "FM": s = "05"; break;
                case "AM": s = "06"; break;
                case "DIGU": s = "07"; break;
                case "SPEC": s = "08"; break;
                case "DIGL": s = "09"; break;
                case "SAM": s = "10"; break;
                case "DRM": s = "11"; break;
                default: s = "00"; break;
            }
            if (s != "")
            {
                if (vfo == "0") com.Send("ZZMD" + s + ";");
                else com.Send("ZZME" + s + ";");
            }
            else
            {
                RadioState.FlagWarning("Invalid mode (" + data + ") ignored by radio driver.");
            }
        }
        /// <summary>
        /// Inverse of ParseDrpDwnAGC; a name outside the six options sends nothing and flags a
        /// warning.
        /// </summary>
        private void SetDpdwAGC(string data)
        {
            string s = "";
            switch (data)
            {
                case "Fixed": s = "0"; break;
                case "Long": s = "1"; break;
                case "Slow": s = "2"; break;
                case "Med": s = "3"; break;
                case "Fast": s = "4"; break;
                case "Custom": s = "5"; break;
                default: s = ""; break;
            }
            if (s != "") com.Send("ZZGT" + s + ";");
            else RadioState.FlagWarning("Invalid AGC (" + data + ") ignored by radio driver."); ;
        }
        /// <summary>
        /// Inverse of ParseDrpDwnPreAmp for the current model label. A name that is not in that
        /// model's set sends nothing and flags a warning, for example "Low" for the model whose set
        /// is Off and On.
        /// </summary>
        private void SetDpdwPreAmp(string data)
        {
            string s = "";
            switch (RadioState.radio)
            {
                case "Flex 1500":
                    switch (data)
                    {
                        case "-10 dB": s = "0"; break;
                        case "0 dB": s = "1"; break;
                        case "+10 dB": s = "2"; break;
                        case "+20 dB": s = "3"; break;
                        case "+30 dB": s = "4"; break;
                        default: s = ""; break;
                    }
                    break;
                case "Flex 3000":
                    switch (data)
                    {
                        case "Attn": s = "0"; break;
                        case "Off": s = "1"; break;
                        case "Pre 1": s = "2"; break;
                        case "Pre 2": s = "3"; break;
                        default: s = ""; break;
                    }
                    break;
                case "Flex 5000":
                    switch (data)
                    {
                        case "Off": s = "0"; break;
                        case "On": s = "1"; break;
                        default: s = ""; break;
                    }
                    break;
                default:
                    switch (data)
                    {
                        case "Off": s = "0"; break;
                        case "Low": s = "1"; break;
                        case "Med": s = "2"; break;
                        case "High": s = "3"; break;
                        default: s = ""; break;
                    }
                    break;
            }

            if (s != "") com.Send("ZZPA" + s + ";");
            else RadioState.FlagWarning("Invalid Pre Amp (" + data + ") ignored by radio driver."); ;
        }
        /// <summary>
        /// Inverse of ParseDrpDwnRepeaterShift; unknown names send nothing and flag a warning.
        /// </summary>
        private void SetDpdwRepeaterShift(string data)
        {
            string s = "";
            switch (data)
            {
                case "Simplex": s = "0"; break;
                case "Plus": s = "1"; break;
                case "Minus": s = "2"; break;
                default: s = ""; break;
            }
            if (s != "") com.Send("ZZOS" + s + ";");
            else RadioState.FlagWarning("Invalid Repeater Shift (" + data + ") ignored by radio driver."); ;
        }
        /// <summary>
        /// Sends the tone as a two-digit code one higher than the key GetKeyByDropdownList returns.
        /// It then makes sure the CTCSS button is on, sending it through SetButton (which re-enters
        /// _sendPollLock) and mirroring it in RadioState.
        /// </summary>
        private void SetDpdwCTCSS(string data)
        {
            int i = 0;
            try
            {
                i = RadioState.GetKeyByDropdownList("CTCSS", data) + 1;
            }
            catch
            {
                RadioState.FlagWarning("Invalid CTCSS (" + data + ") ignored by radio driver.");
            }
            com.Send("ZZTB" + i.ToString().PadLeft(2, '0') + ";");
            if (RadioState.button["CTCSS"] != "1")
            {
                SetButton("CTCSS", "1");
                RadioState.button["CTCSS"] = "1";
                RadioState.FlagDirtyButton("CTCSS");
            }
        }
        /// <summary>
        /// Snaps to 100, 600 or 1000 and sends the result times 1000 as nine digits: 300 snaps to
        /// 600 and goes out as ZZOT000600000;.
        /// </summary>
        private void SetSldrRepeaterOffset(int data)
        {
            data = RoundToScale(new int[] { 100, 600, 1000 }, data);
            com.Send("ZZOT" + (data = data * 1000).ToString().PadLeft(9, '0') + ";");
        }
        /// <summary>
        /// Snaps to 25 or 50 and sends digit 0 for 25 and 1 for 50. For example, 40 is nearer 50 on
        /// the log scale (ln 50 - ln 40 ≈ 0.22 against ln 40 - ln 25 ≈ 0.47), so ZZFD1; is sent.
        /// </summary>
        private void SetSldrFMDeviation(int data)
        {
            data = RoundToScale(new int[] { 25, 50 }, data);
            if (data == 25) com.Send("ZZFD0;"); else com.Send("ZZFD1;");
        }
        /// <summary>
        /// Queues CW text for ProcessKYCommandThread. If the mode name lacks "CW", mode code 03
        /// (CWL in the mode table) and ZZCM1 are sent first, and RadioState is set to CWL. Text is
        /// appended under _kyStringLock, so calls made during a send just extend the queue, and a
        /// sender thread is started only when none exists.
        /// </summary>
        private void SetMsgCW(string data)
        {
            if (!RadioState.dropdown["Mode"].Contains("CW")) // Not in CW mode - so do it
            {
                lock (_sendPollLock)
                {
                    com.Send("ZZMD03;");
                    RadioState.dropdown["Mode"] = "CWL";
                    RadioState.FlagDirtyDropdown("Mode");
                    com.Send("ZZCM1;");  //1 CW Transmit
                }
            }

            lock (_kyStringLock)
            {
                _kyToSend += data;
            }

            if (_kyThread == null)
            {
                _kyRunThread = true;
                _kyThread = new Thread(ProcessKYCommandThread);
                _kyThread.IsBackground = true;
                _kyThread.Priority = ThreadPriority.Normal;
                _kyThread.Start();
            }
        }

        /// <summary>
        /// Cuts str into pieces of maxLength characters, with a shorter last piece: 30 characters
        /// with 24 give pieces of 24 and 6. An empty string yields nothing, and maxLength must be
        /// above zero.
        /// </summary>
        public IEnumerable<string> SplitByLength(string str, int maxLength)
        {
            for (int index = 0; index < str.Length; index += maxLength)
            {
                yield return str.Substring(index, Math.Min(maxLength, str.Length - index));
            }
        }

        /// <summary>
        /// Tone list used as the CTCSS dropdown options; a tone's position in this list plus one is
        /// its radio code.
        /// </summary>
        private static string FlexListCTCSS = "67.0 Hz,69.3 Hz,71.9 Hz,74.4 Hz,77.0 Hz,79.7 Hz,82.5 Hz,85.4 Hz,88.5 Hz,91.5 Hz,94.8 Hz,97.4 Hz,100.0 Hz,103.5 Hz,107.2 Hz,110.9 Hz,114.8 Hz,118.8 Hz,123.0 Hz,127.3 Hz,131.8 Hz,136.5 Hz,141.3 Hz,146.2 Hz,151.4 Hz,156.7 Hz,159.8 Hz,162.2 Hz,165.5 Hz,167.9 Hz,171.3 Hz,173.8 Hz,177.3 Hz,179.9 Hz,183.5 Hz,186.2 Hz,189.9 Hz,192.8 Hz,199.5 Hz,203.5 Hz,206.5 Hz,210.7 Hz,218.1 Hz,225.7 Hz,229.1 Hz,233.6 Hz,241.8 Hz,250.3 Hz,254.1 Hz";
        /// <summary>
        /// Body of the CW sender thread. It takes the whole queue under _kyStringLock and cuts it
        /// into 24-character chunks. For each chunk it waits until _kyEmpty is true, sends "ZZKY "
        /// plus the chunk padded to 24 with spaces, and sets _kyEmpty false until a ZZKY2 or ZZKY0
        /// reply frees it. It exits after one second with nothing queued, or when stopped.
        /// </summary>
        private void ProcessKYCommandThread()
        {
            int iSent = 0;
            string thisToSend;
            string kyString = "";
            DateTime lastString = DateTime.Now;
            bool keepGoing = _kyRunThread && isRunning;
            while (keepGoing)
            {
                lock (_kyStringLock)
                {
                    kyString = "";
                    if (_kyToSend.Length > 0)
                    {
                        kyString = _kyToSend;
                        _kyToSend = "";
                    }
                }

                if (kyString.Length > 0)
                {
                    foreach (string s in SplitByLength(kyString, 24))
                    {
                        // While it waits, a ZZKY; query goes out about every 41 sleeps of 3 ms, so
                        // a reply that can set _kyEmpty keeps being requested; only ParseCommand
                        // and SetButnStop set it true.
                        while (!_kyEmpty && _kyRunThread && isRunning)
                        {
                            Thread.Sleep(3);
                            if (iSent > 40)
                            {
                                iSent = 0;
                                mySend("ZZKY;");
                            }
                            iSent++;
                        }
                        if (_kyRunThread && isRunning)
                        {
                            // Each chunk is padded to exactly 24 characters. RadioState.message
                            // gets the trimmed text plus one space if the chunk ended in a space,
                            // and "Elements" gets CWKeying.TranslateCW of the trimmed text.
                            thisToSend = s.PadRight(24, ' ');
                            if (thisToSend.Trim().Length > 0)
                            {
                                RadioState.message["CW"] = thisToSend.TrimEnd(' ') + (s.EndsWith(" ") ? " " : "");
                                RadioState.FlagDirtyMessage("CW");
                                RadioState.message["Elements"] = CWKeying.TranslateCW(thisToSend.TrimEnd(' ')) + " " + (s.EndsWith(" ") ? " " : "");
                                RadioState.FlagDirtyMessage("Elements");
                                mySend("ZZKY " + thisToSend + ";");
                                _kyEmpty = false;
                            }
                            else
                            {
                                // A chunk of only spaces is not sent; only the display is blanked.
                                RadioState.message["CW"] = " ";
                                RadioState.FlagDirtyMessage("CW");
                                RadioState.message["Elements"] = "  ";
                                RadioState.FlagDirtyMessage("Elements");
                            }
                        }
                    }
                    // Recorded after the batch is sent, so the one-second idle limit below counts
                    // from the end of the last batch.
                    lastString = DateTime.Now;
                }
                Thread.Sleep(3);
                keepGoing = _kyRunThread && isRunning;
                if ((DateTime.Now - lastString).TotalSeconds > 1) keepGoing = false;

            }
            // Blanks the CW and Elements messages, clears the run flag and sets _kyThread to null
            // whether the loop ended by idling or by Stop, so SetMsgCW can start a fresh thread.
            RadioState.message["CW"] = " ";
            RadioState.FlagDirtyMessage("CW");
            RadioState.message["Elements"] = " ";
            RadioState.FlagDirtyMessage("Elements");
            _kyRunThread = false;
            _kyThread = null;
        }
        /// <summary>
        /// Set by SetMsgCW when it starts a sender thread; cleared by SetButnStop to stop it, and
        /// by the thread itself on exit.
        /// </summary>
        private bool _kyRunThread = false;
        /// <summary>
        /// True when another chunk may be sent: set by ParseCommand on ZZKY2 or ZZKY0 and by
        /// SetButnStop, and cleared after each chunk is sent.
        /// </summary>
        private bool _kyEmpty = true;
        /// <summary>
        /// Pending CW text, appended by SetMsgCW and drained whole by the sender thread; every
        /// access is under _kyStringLock.
        /// </summary>
        private string _kyToSend = "";
        private object _kyStringLock = new object();
    }
}
