/*
 * Drives an Icom radio over a serial port by turning control requests into radio commands and
 * mirroring the results into a shared state object. The constructor starts a background thread
 * that watches one RadioData object (the request side) for connect, close and dirty flags. Dirty
 * items are handed to the Set functions, which write to the port and copy each accepted value into
 * the second RadioData (the reported side). InitDriver builds the model-specific catalogue of
 * buttons, statuses, dropdowns, sliders and messages, and creates two one-shot timers. The Set
 * functions and the tuner timer callback serialize their port access through one lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using System.Threading;

namespace IXVALIN
{
    public partial class ICOM : IDisposable
    {
        /// <summary>
        /// Guards Dispose(bool) so that Disconnect runs at most once, however many times Dispose is
        /// called.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Standard dispose pattern: only an explicit Dispose (disposing true) tears down the
        /// connection, and the flag is set even when disposing is false.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // Disconnect clears isRunning itself, so the monitor loop and timer callbacks
                    // stop acting on the port, and closes the port and timers.
                    Disconnect();
                }
                _disposed = true;
            }
        }

        /// <summary>
        /// Disposes managed resources through Dispose(true); the monitor thread stops once
        /// Disconnect clears isRunning.
        /// </summary>
        public void Dispose()
        {
            Dispose(disposing: true);
            // Tells the runtime not to run the finalizer, since cleanup has already been done
            // here.
            GC.SuppressFinalize(this);
        }

        // Local
        private volatile bool isRunning = false;
        /// <summary>
        /// Reported state: values the driver has applied or read, flagged dirty here so consumers
        /// see the change.
        /// </summary>
        private RadioData RadioState { get; set; }
        /// <summary>
        /// Request state: the monitor thread reads its connect, close and dirty flags and copies
        /// accepted values from it into RadioState.
        /// </summary>
        private RadioData RadioSetState { get; set; }
        private RadioData RadioSetStateCopy { get; set; }
        private RadioConfig RadioConfig { get; set; }
        private ComPort com;
        private volatile bool DualWatchOn = false;
        /// <summary>
        /// Tracks the selected VFO; SetFrequency switches to "A" and SetFrequencyB to "B" before
        /// sending a frequency whenever this differs.
        /// </summary>
        private volatile string CurrentVFO = "A";
        /// <summary>
        /// When false, frequencyB requests are dropped by the monitor loop without being sent or
        /// echoed back.
        /// </summary>
        private volatile bool SetVfoBOkay = true;
        private volatile byte RadioModel = 0x0;
        private volatile bool TxError = false;
        private volatile bool TxFromClient = false;
        private Thread pollRadio;
        private Thread pollTransitory;
        private volatile byte CiVAddress;
        /// <summary>
        /// Held by each Set function and by the tuner timer callback so their sleep, drain and
        /// command steps on the port never interleave.
        /// </summary>
        private volatile object _sendPollLock = new object();
        private volatile int myWait = 50;
        private volatile string Controls = "";
        private DateTime LastDataReceived = DateTime.Now;
        private long TxStartTime = 0;
        private Timer TimerFault;
        private Timer TimerExternalTune;
        private string FreqDisplayError = "";
        private volatile bool _isTuning = false;
        private volatile bool _isMTuning = false;
        /// <summary>
        /// Milliseconds a fault display ("LOCKED" frequency) stays up before TimerFaultCallback
        /// restores it; the default is 5000.
        /// </summary>
        private volatile int FaultTime = 5000;
        private volatile bool DTRPinUsePTT = false;
        private volatile bool RTSPinUsePTT = false;
        private volatile bool SerialPtt = false;
        private volatile int minFreq = 0;
        private volatile int maxFreq = 0;
        private bool comDataEventAttached = false;
        private int iPoll = 0;
        private int pollcount = 0;
        private string _orgMode = "";
        private bool dataRecvd = false;
        private byte[] readbuffer = new byte[2048];
        private string _origFrequency = "";
        private string _origFrequencyB = "";
        private bool _didSwapVFO = false;
        private volatile bool FrontMicDisabled = false;
        private object _powerLock = new object();
        private bool _ignorePoll = false;
        private string _orgTunePower = "";
        private string _orgTuneMode = "";
        private DateTime _lastHighSwr = DateTime.Now;
        private DateTime _HighSwrError = DateTime.MaxValue;
        private volatile bool _txPwrError = false;

        /// <summary>
        /// Stores the port, config and both state objects, sets isRunning before starting the
        /// monitor thread (its loop only runs while isRunning is true), and does not open the port;
        /// that happens when the request state's connect flag is set.
        /// </summary>
        public ICOM(ComPort _port, RadioConfig _config, RadioData _RadioState, RadioData _RadioSetState)
        {
            com = _port;
            RadioConfig = _config;
            RadioState = _RadioState;
            RadioSetState = _RadioSetState;
            isRunning = true;
            MonitorForSetRequests();
        }

        ~ICOM()
        {
           
        }

        /// <summary>
        /// Fills RadioState with the control catalogue for the current RadioModel, so RadioModel
        /// must be set before this runs. Each catalogue is a comma-separated name string plus a
        /// SortedList keyed by name; AddItemsToList creates the missing keys with "0" and the code
        /// then overwrites the defaults it cares about.
        /// </summary>
        private void InitDriver()
        {
            RadioState.FlagInfo("Initializing Driver for " + RadioState.radio + "  Written by Driver Author" +
                    "\nFurther Information at : https://forum.example/topic,402.0.html");

            RadioState.id = "Icom";
            RadioState.version = "3.00";
            // Splits radios into two families: the listed models get Main/Sub/M/S/M=S/DW buttons
            // and Main/Sub VFO statuses, and all others get VFO A/VFO B/A/B/A=B buttons and VFO
            // A/B statuses.
            switch (RadioModel)
            {
                case Model.Icom756:
                case Model.Icom756Pro:
                case Model.Icom756ProII:
                case Model.Icom7800:
                case Model.Icom756ProIII:
                case Model.Icom7600:
                case Model.Icom7850:
                case Model.Icom7610:
                    RadioState.buttons = "TX,TXd,Tune,ATU,NB,NR,ANF,MNF,Mon,PB Clr,DW,Split,Main,Sub,M/S,M=S,Scan,Comp,Tone,TSQL,Lock,Test,M-Tune,Stop,XFC";
                    // Only these three models in this family get a PWR button appended to the
                    // button list.
                    if ((RadioModel == Model.Icom7600) || (RadioModel == Model.Icom7850) || (RadioModel == Model.Icom7610))
                        RadioState.buttons += ",PWR";
                    if (RadioModel != Model.Icom7000)
                        RadioState.buttons += ",Data";
                    // Creates a "0" entry for each listed button; the explicit assignments after
                    // it then set the VFO-related defaults.
                    AddItemsToList(RadioState.buttons, RadioState.button);
                    RadioState.button["Main"] = "0";
                    RadioState.button["Sub"] = "0";
                    RadioState.button["M/S"] = "0";
                    RadioState.button["M=S"] = "0";
                    RadioState.button["DW"] = "0";
                    // Statuses
                    RadioState.statuses = "Dual Watch,Split,Main VFO,Sub VFO,Scanning";
                    AddItemsToList(RadioState.statuses, RadioState.status);
                    RadioState.status["Split"] = "False";
                    RadioState.status["Dual Watch"] = "False";
                    RadioState.status["Main VFO"] = "True";
                    RadioState.status["Sub VFO"] = "False";
                    RadioState.status["Scanning"] = "False";
                    break;
                default:
                    RadioState.buttons = "TX,TXd,Tune,ATU,NB,NR,ANF,MNF,Mon,PB Clr,Split,VFO A,VFO B,A=B,A/B,Scan,Comp,Tone,TSQL,Lock,Test,M-Tune,Stop,XFC";
                    if ((RadioModel == Model.Icom7100) || (RadioModel == Model.Icom7300) || (RadioModel == Model.Icom9700) || (RadioModel == Model.Icom7700))
                        RadioState.buttons += ",PWR";
                    if (RadioModel != Model.Icom7000)
                        RadioState.buttons += ",Data";
                    AddItemsToList(RadioState.buttons, RadioState.button);
                    RadioState.button["VFO A"] = "0";
                    RadioState.button["VFO B"] = "0";
                    RadioState.button["A/B"] = "0";
                    RadioState.button["A=B"] = "0";
                    // Statuses
                    RadioState.statuses = "Split,VFO A,VFO B,Scanning";
                    AddItemsToList(RadioState.statuses, RadioState.status);
                    RadioState.status["Split"] = "False";
                    RadioState.status["VFO A"] = "True";
                    RadioState.status["VFO B"] = "False";
                    RadioState.status["Scanning"] = "False";
                    break;
            }

            // PWR exists only for models that appended it, so it is checked first; when present it
            // starts as "1" while every other button starts at "0".
            if (RadioState.button.ContainsKey("PWR"))
            {
                RadioState.button["PWR"] = "1";
            }
            RadioState.button["TX"] = "0";
            RadioState.button["TXd"] = "0";
            RadioState.button["Tune"] = "0";
            RadioState.button["ATU"] = "0";
            RadioState.button["NB"] = "0";
            RadioState.button["NR"] = "0";
            RadioState.button["ANF"] = "0";
            RadioState.button["MNF"] = "0";
            RadioState.button["Mon"] = "0";
            RadioState.button["PB Clr"] = "0";
            RadioState.button["Split"] = "0";
            RadioState.button["Comp"] = "0";
            RadioState.button["Tone"] = "0";
            RadioState.button["TSQL"] = "0";
            RadioState.button["Lock"] = "0";

            // Dropdowns
            RadioState.dropdowns = "Mode,Filter,AGC,Pre Amp,ATT,Antenna,Break In,Tx BW,CTCSS,Repeater Shift,Tx Mtr";
            // Option lists are stored before AddItemsToList(dropdowns, list) runs, and because
            // that call never overwrites an existing key, these strings survive it.
            RadioState.list["Tx Mtr"] = "ALC,Power,SWR,Comp";
            RadioState.list["Mode"] = "LSB,USB,AM,CW,RTTY,FM,WFM,CW-R,RTTY-R,DV";
            RadioState.list["Tx BW"] = "Wide,Mid,Nar";
            RadioState.list["CTCSS"] = Radio.ListCTCSS;
            RadioState.list["Repeater Shift"] = "+,-,Simplex";
            RadioState.list["Break In"] = "Off,Semi,QSK";
            // Picks the attenuator steps by model; any model not named falls back to "Off,20 dB",
            // the same as the explicit group above it.
            switch (RadioModel)
            {
                case Model.Icom756:
                case Model.Icom756Pro:
                case Model.Icom756ProII:
                case Model.Icom756ProIII:
                case Model.Icom7700:
                case Model.Icom7600:
                    RadioState.list["ATT"] = "Off,6 dB,12 dB,18 dB";
                    break;
                case Model.Icom7610:
                    RadioState.list["ATT"] = "Off,3 dB,6 dB,9 dB,12 dB,15 dB,18 dB,21 dB,24 dB,27 dB,30 dB,33 dB,36 dB,39 dB,42 dB,45 dB";
                    break;
                case Model.Icom7000:
                case Model.Icom7100:
                    RadioState.list["ATT"] = "Off,12 dB"; 
                    break;
                case Model.Icom7800:
                case Model.Icom7850:
                    RadioState.list["ATT"] = "Off,3 dB,6 dB,9 dB,12 dB,15 dB,18 dB,21 dB";  
                    break;
                case Model.Icom910:
                    RadioState.list["ATT"] = "Off,10 dB,20 dB,30 dB";
                    break;
                case Model.Icom746:
                case Model.Icom706MkIIG:
                case Model.IcomR75:
                case Model.Icom718:
                case Model.Icom78:
                case Model.Icom746Pro:
                case Model.Icom703:
                case Model.Icom7200:
                case Model.Icom9100:
                case Model.Icom7410:
                case Model.Icom7300:
                    RadioState.list["ATT"] = "Off,20 dB";    
                    break;
                case Model.Icom9700:
                    RadioState.list["ATT"] = "Off,10 dB"; 
                    break;
                default:
                    RadioState.list["ATT"] = "Off,20 dB";
                    break;
            }
            switch (RadioModel)
            {
                case Model.Icom706MkIIG:
                case Model.Icom718:
                case Model.Icom910:
                case Model.Icom78:
                case Model.Icom703:
                case Model.Icom7000:
                case Model.Icom7200:
                case Model.Icom9700:
                    RadioState.list["Pre Amp"] = "Off,On";
                    break;
                default:
                    RadioState.list["Pre Amp"] = "Off,#1,#2";
                    break;
            }
            switch (RadioModel)
            {
                case Model.Icom756Pro:
                case Model.Icom756ProII:
                case Model.Icom756ProIII:
                case Model.Icom7600:
                case Model.Icom7610:
                    RadioState.list["Antenna"] = "One,One/RX,Two,Two/RX";
                    break;
                case Model.Icom7800:
                case Model.Icom7700:
                case Model.Icom7850:
                    RadioState.list["Antenna"] = "One,One/RX,Two,Two/RX,Three,Three/RX,Four,Four/RX";
                    break;
                default:
                    RadioState.list["Antenna"] = "One,Two";
                    break;
            }
            switch (RadioModel)
            {
                case Model.Icom746:
                case Model.Icom706MkIIG:
                case Model.Icom910:
                case Model.Icom703:
                case Model.Icom7200:
                    RadioState.list["AGC"] = "Fast,Slow";
                    break;
                case Model.IcomR75:
                    RadioState.list["AGC"] = "Off,S-Fast,Fast,Slow";
                    break;
                default:
                    RadioState.list["AGC"] = "Fast,Mid,Slow";
                    break;
            }
            switch (RadioModel)
            {
                case Model.Icom756Pro:
                case Model.Icom756ProII:
                case Model.Icom746Pro:
                case Model.Icom7800:
                case Model.Icom756ProIII:
                case Model.Icom7000:
                case Model.Icom7700:
                case Model.Icom7200:
                case Model.Icom7600:
                case Model.Icom9100:
                case Model.Icom7410:
                case Model.Icom7100:
                case Model.Icom7850:
                case Model.Icom7300:
                case Model.Icom7610:
                case Model.Icom9700:
                    RadioState.list["Filter"] = "Wide,Medium,Narrow";
                    break;
                default:
                    RadioState.list["Filter"] = "Wide,Narrow";
                    break;
            }
            // Optional dropdowns are appended to the dropdowns string with a leading comma so they
            // join the comma-separated list built above.
            if (RadioModel == Model.Icom7000 || RadioModel == Model.Icom7100)
            {
                // Memory Bank functionality
                RadioState.dropdowns += ",Memory Bank";
                RadioState.list["Memory Bank"] = "Bank A,Bank B,Bank C,Bank D,Bank E";
            }
            switch (RadioModel)
            {
                case Model.Icom7800:
                case Model.Icom7700:
                case Model.Icom7600:
                    RadioState.dropdowns += ",Roof Fltr";
                    RadioState.list["Roof Fltr"] = "15 kHz,6 kHz,3 kHz";
                    break;
                case Model.Icom7850:
                    RadioState.dropdowns += ",Roof Fltr";
                    RadioState.list["Roof Fltr"] = "15 kHz,6 kHz,3 kHz,1.2 kHz";
                    break;
            }
            // For a model matched by both this check and the earlier Memory Bank check, the name
            // appears twice in the string, but AddItemsToList skips keys that already exist, so
            // only one list and one dropdown entry result.
            if (RadioModel == Model.Icom7600 || RadioModel == Model.Icom7100)
            {
                RadioState.dropdowns += ",Memory Bank";
                RadioState.list["Memory Bank"] = "Bank A,Bank B,Bank C,Bank D,Bank E";
            }
            if ((RadioModel == Model.Icom7600) || (RadioModel == Model.Icom7850) || (RadioModel == Model.Icom7610))
            {
                RadioState.dropdowns += ",APF";
                RadioState.list["APF"] = "Off,Wide,Med,Nar";
            }

            // First call keeps the option strings set above; the second creates each dropdown's
            // current-value entry, which the lines below then set to a starting choice.
            AddItemsToList(RadioState.dropdowns, RadioState.list);
            AddItemsToList(RadioState.dropdowns, RadioState.dropdown);
            // Starting selections shown before the radio reports real values; optional dropdowns
            // are set only if their key was created above.
            RadioState.dropdown["Mode"] = "LSB";
            RadioState.dropdown["Filter"] = "Wide";
            RadioState.dropdown["AGC"] = "Slow";
            RadioState.dropdown["ATT"] = "Off";
            RadioState.dropdown["Pre Amp"] = "Off";
            RadioState.dropdown["Antenna"] = "One";
            RadioState.dropdown["Repeater Shift"] = "Simplex";
            RadioState.dropdown["Tx Mtr"] = "ALC";
            RadioState.dropdown["Tx BW"] = "Wide";
            RadioState.dropdown["CTCSS"] = "67.0 Hz";
            if (RadioState.dropdown.ContainsKey("Memory Bank")) RadioState.dropdown["Memory Bank"] = "A";
            if (RadioState.dropdown.ContainsKey("Roof Fltr")) RadioState.dropdown["Roof Fltr"] = "15 kHz";
            if (RadioState.dropdown.ContainsKey("APF")) RadioState.dropdown["APF"] = "Off";

            // Sliders
            RadioState.sliders = "NB Level,NR Level,Notch,PBT Outside,PBT Inside,AF Gain,RF Power,RF Gain,Bal,Mic Gain,SQL,Comp Level,BK-IN Delay,Sidetone";
            // Slider ranges are stored as comma-separated text before AddItemsToList, so they are
            // kept while each slider's current value is created as "0".
            RadioState.range["NB Level"] = "0,100,0 %";
            RadioState.range["NR Level"] = "0,100,0 %";
            RadioState.range["Notch"] = "0,100,0";
            RadioState.range["PBT Outside"] = "0,255,S128 ";
            RadioState.range["PBT Inside"] = "0,255,S128 ";
            RadioState.range["AF Gain"] = "0,100,0 %";
            RadioState.range["RF Power"] = "0,100,0 %";
            RadioState.range["RF Gain"] = "0,100,0 %";
            RadioState.range["Bal"] = "0,100,0";
            RadioState.range["Mic Gain"] = "0,100,0 %";
            RadioState.range["SQL"] = "0,100,0";
            RadioState.range["Comp Level"] = "0,100,0";
            RadioState.range["BK-IN Delay"] = "0,100,0";
            RadioState.range["Sidetone"] = "0,100,0 %";
            AddItemsToList(RadioState.sliders, RadioState.range);
            AddItemsToList(RadioState.sliders, RadioState.slider);

            // Messages
            RadioState.messages = "Faults";
            AddItemsToList(RadioState.messages, RadioState.message);
            RadioState.message["Faults"] = "";

            // Both timers are created disabled (infinite due time and period) and only fire after
            // a later Change call arms them.
            TimerFault = new Timer(TimerFaultCallback, null, Timeout.Infinite, Timeout.Infinite);
            TimerExternalTune = new Timer(TimerTuneCallback, null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Fires after an external tune period: if M-Tune is still on, it is cleared in RadioState
        /// and switched off on the radio.
        /// </summary>
        private void TimerTuneCallback(object t)
        {
            if (RadioState != null && RadioSetState != null && isRunning)
            {
                // Reset Tuner
                if (RadioState.button["M-Tune"] == "1")
                {
                    RadioState.button["M-Tune"] = "0";
                    RadioState.FlagDirtyButton("M-Tune");
                    // Takes the same lock as the Set functions; the 100 ms pause and the reads
                    // before and after SetButnMTune drain the port around the command.
                    lock (_sendPollLock)
                    {
                        Thread.Sleep(100);
                        com.ReadAllBytes();
                        SetButnMTune(false);
                        com.ReadAllBytes();
                    }
                }
            }
            // Disarms the timer on every exit, including when the driver is no longer running, so
            // the callback fires once per arming.
            TimerExternalTune.Change(Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Undoes a temporary fault display: clears the Faults message and, if a frequency error
        /// text was shown, restores both frequencies from the saved originals and flags them dirty.
        /// </summary>
        private void TimerFaultCallback(object t)
        {
            if (RadioState != null && RadioSetState != null && isRunning)
            {
                if (RadioState.message["Faults"] != "")
                {
                    RadioState.message["Faults"] = "";
                    RadioState.FlagDirtyMessage("Faults");
                }
                // FreqDisplayError is set by the lock handling in SetFrequency and SetFrequencyB,
                // which also replace the displayed frequency with "LOCKED"; this puts
                // _origFrequency and _origFrequencyB back.
                if (FreqDisplayError != "")
                {
                    FreqDisplayError = "";
                    RadioState.frequency = _origFrequency;
                    RadioState.frequencyB = _origFrequencyB;
                    RadioState.FlagDirty("frequency");
                    RadioState.FlagDirty("frequencyB");
                }
                // Both error flags are reset and the periodic timer stopped, so the next fault
                // must re-arm it with Change.
                FreqDisplayError = "";
                TxError = false;
                TimerFault.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Background loop that turns request-side changes into radio commands; it ends when
        /// isRunning goes false or either state object becomes null.
        /// </summary>
        private void MonitorForSetRequests()
        {
            Thread action = new Thread(() =>
                {
                    // The loop condition is a local copy refreshed from the volatile isRunning on
                    // each pass, so a Disconnect seen on any pass stops the thread.
                    bool isKeepRunning = isRunning;
                    while (isKeepRunning)
                    {
                        isKeepRunning = isRunning;
                        if (!isKeepRunning) { }
                        else
                        {
                            // A null state object ends the thread for good, since isKeepRunning is
                            // set to false in the else branch.
                            if (RadioState != null && RadioSetState != null && isRunning)
                            {
                                //
                                // Check Local Controls
                                //

                                if (RadioSetState.connect == true)
                                {
                                    // Each flag is cleared before acting on it so the same request
                                    // is not handled twice; connect wins over close when both are
                                    // set in one pass.
                                    RadioSetState.connect = false;
                                    Connect();
                                }
                                else if (RadioSetState.close == true)
                                {
                                    RadioSetState.close = false;
                                    Disconnect();
                                }
                                else
                                {
                                    //
                                    // Check Remote Controls
                                    //

                                    if (isRunning && com != null && com.IsOpen == true && RadioSetState.IsDirty == true)
                                    {
                                        // Any exception while applying requests is swallowed so
                                        // that one failing command does not end the monitor
                                        // thread.
                                        try
                                        {
                                            // The dirty lists are taken and cleared while the
                                            // request state is locked, then processed after
                                            // Unlock, so new requests can be queued while commands
                                            // are being sent.
                                            RadioSetState.Lock();
                                            List<string> _dirty = RadioSetState.GetDirty();
                                            List<string> _dirtyButtons = RadioSetState.GetDirtyButtons();
                                            List<string> _dirtyDropdowns = RadioSetState.GetDirtyDropdowns();
                                            List<string> _dirtySliders = RadioSetState.GetDirtySliders();
                                            List<string> _dirtyMessages = RadioSetState.GetDirtyMessages();
                                            // Clearing here means a value that fails to send is
                                            // not retried; only a later change to it marks it
                                            // dirty again.
                                            if (RadioSetState != null) RadioSetState.ClearDirty();
                                            RadioSetState.Unlock();

                                            // _dirty names categories ("frequency", "button",
                                            // "dropdown" and so on); the per-category lists
                                            // fetched above give which items within each category
                                            // changed.
                                            for (int i = 0; i < _dirty.Count; i++)
                                            {
                                                // Skip if the driver is stopping or the port has closed.
                                                if (isRunning && com != null && com.IsOpen)
                                                {
                                                    // Each category is sent to the radio first and then
                                                    // copied into RadioState and flagged dirty, so the
                                                    // reported side echoes the request.
                                                    if (_dirty[i] == "frequency")
                                                    {
                                                        SetFrequency(RadioSetState.frequency);
                                                        RadioState.frequency = RadioSetState.frequency;
                                                        RadioState.FlagDirty("frequency");
                                                    }
                                                    else if (_dirty[i] == "frequencyB")
                                                    {
                                                        // If SetVfoBOkay is false the frequencyB request is
                                                        // dropped without being sent or echoed.
                                                        if (SetVfoBOkay)
                                                        {
                                                            SetFrequencyB(RadioSetState.frequencyB);
                                                            RadioState.frequencyB = RadioSetState.frequencyB;
                                                            RadioState.FlagDirty("frequencyB");
                                                        }
                                                    }
                                                    else if (_dirty[i] == "button")
                                                    {
                                                        foreach (string item in _dirtyButtons)
                                                        {
                                                            SetButton(item, RadioSetState.button[item]);
                                                            if (!item.StartsWith("Stop")) // Never send back button state for Stop Button
                                                            {
                                                                RadioState.button[item] = RadioSetState.button[item];
                                                                RadioState.FlagDirtyButton(item);
                                                            }
                                                        }
                                                    }
                                                    else if (_dirty[i] == "dropdown")
                                                    {
                                                        foreach (string item in _dirtyDropdowns)
                                                        {
                                                            SetDropdown(item, RadioSetState.dropdown[item]);
                                                            RadioState.dropdown[item] = RadioSetState.dropdown[item];
                                                            RadioState.FlagDirtyDropdown(item);
                                                        }
                                                    }
                                                    else if (_dirty[i] == "slider")
                                                    {
                                                        foreach (string item in _dirtySliders)
                                                        {
                                                            SetSlider(item, RadioSetState.slider[item]);
                                                            RadioState.slider[item] = RadioSetState.slider[item];
                                                            RadioState.FlagDirtySlider(item);
                                                        }
                                                    }
                                                    else if (_dirty[i] == "message")
                                                    {
                                                        foreach (string item in _dirtyMessages)
                                                        {
                                                            // Messages are only sent to the radio; unlike the
                                                            // other categories nothing is copied back into
                                                            // RadioState.
                                                            SetMessage(item, RadioSetState.message[item]);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        catch
                                        {

                                        }
                                    }
                                    else
                                    {
                                        // Idle pause of 25 ms when the port is closed or nothing
                                        // is dirty; a pass that finds dirty work runs the next
                                        // pass without this pause.
                                        Thread.Sleep(25);
                                    }

                                }

                            }
                            else { isKeepRunning = false; }
                            // Re-reads isRunning at the end of the pass so a stop during command
                            // processing ends the loop before the next pass starts.
                            if(isKeepRunning)isKeepRunning = isRunning;
                        }

                    }
                }
        );
            // A background thread does not keep the process alive on exit.
            action.IsBackground = true;
            action.Start();
        }

        /// <summary>
        /// Adds each comma-separated item of list to addto with value "0", leaving existing keys
        /// untouched; for "A,B,A" only two keys are added.
        /// </summary>
        private void AddItemsToList(string list, SortedList<string, string> addto)
        {
            // GetListCount and GetItemByKey come from RadioState and are used to split the list
            // string item by item.
            for (int i = 0; i < RadioState.GetListCount(list); i++)
            {
                if (!addto.ContainsKey(RadioState.GetItemByKey(list, i)))
                {
                    addto.Add(RadioState.GetItemByKey(list, i), "0");
                }
            }
        }

        //
        // START SET FUNCTIONS
        //

        private void SetFrequency(string _value)
        {
            // The pause before each frame scales with baud rate: 2400 or lower waits 200 ms, up to
            // 4800 waits 100 ms, and anything faster such as 9600 waits 50 ms.
            lock (_sendPollLock)
            {
                // Allow pauses between frames for slower rates on older radios. Reduce waits for newer radios.
                if (com.BaudRate <= 2400) Thread.Sleep(200);
                else if (com.BaudRate <= 4800) Thread.Sleep(100);
                else Thread.Sleep(50);
                com.ReadExisting(); // blank the buffer to be safe.

                if (!Numeric.ToBool(RadioState.button["Lock"])) // Allow frequency changes
                {
                    if (CurrentVFO != "A")
                        SetButnMainVfo(true); // We must use VFO A to set the radios frequency.
                    SetFreq(_value);
                }
                else
                {
                    RadioSetState.frequency = RadioState.frequency; // Reset request.
                    RadioState.FlagInfo("VFO Lock is on. Set frequency ignored by radio driver.");
                    // The "LOCKED" text and the fault timer are set only on the first refused
                    // request; while the display already reads "LOCKED", repeat requests do not
                    // re-arm the timer.
                    if (RadioState.frequency != "LOCKED")
                    {
                        // Arms TimerFault for FaultTime (5000 ms by default), after which
                        // TimerFaultCallback puts the real frequency back.
                        TimerFault.Change(FaultTime, FaultTime);
                        FreqDisplayError = "LOCKED";
                        RadioState.frequency = "LOCKED";
                        RadioState.FlagDirty("frequency");
                    }
                }
            }
        }

        /// <summary>
        /// Same flow as SetFrequency but for VFO B, and it always pauses 50 ms whatever the baud
        /// rate.
        /// </summary>
        private void SetFrequencyB(string _value)
        {
            lock (_sendPollLock)
            {
                // Fixed 50 ms pause, unlike the baud-scaled wait in SetFrequency.
                Thread.Sleep(50);
                com.ReadExisting(); // blank the buffer to be safe.

                if (!Numeric.ToBool(RadioState.button["Lock"])) // Allow frequency changes
                {
                    if (CurrentVFO != "B")
                        SetButnSubVfo(true); // We must use VFO B to set the radios SUB frequency.
                    SetFreq(_value);
                }
                else
                {
                    RadioSetState.frequencyB = RadioState.frequencyB; // Reset request.
                    RadioState.FlagInfo("VFO Lock is on. Set frequency ignored by radio driver.");
                    if (RadioState.frequencyB != "LOCKED")
                    {
                        TimerFault.Change(FaultTime, FaultTime);
                        FreqDisplayError = "LOCKED";
                        RadioState.frequencyB = "LOCKED";
                        RadioState.FlagDirty("frequencyB");
                    }
                }
            }
        }

        /// <summary>
        /// Maps a button name from the request state to its radio command; val is the button's "0"
        /// or "1" text turned into a bool.
        /// </summary>
        private void SetButton(string name, string _value)
        {
            lock (_sendPollLock)
            {
                // The value is converted before the pause and drain so every case below receives
                // the same bool.
                bool val = Numeric.ToBool(_value);

                // Allow pauses between frames for slower rates on older radios. Reduce waits for newer radios.
                if (com.BaudRate <= 2400) Thread.Sleep(200);
                else if (com.BaudRate <= 4800) Thread.Sleep(100);
                else Thread.Sleep(50);
                com.ReadExisting(); // blank the buffer to be safe.

                // Several buttons share SetHex16Buttton, which takes the on/off state, a label and
                // a per-button code byte.
                switch (name)
                {
                    case "TX": SetButnTX(val); break;
                    case "NB": SetHex16Buttton(val, "Noise Blanker", 0x22); break;
                    case "NR": SetHex16Buttton(val, "Noise Reduction", 0x40); break;
                    case "DW": SetButnDW(val); break;
                    case "TXd": SetButnTXd(val); break;
                    case "ATU": SetButnATU(val); break;
                    case "ANF": SetHex16Buttton(val, "Auto Notch Filter", 0x41); break;
                    case "MNF": SetHex16Buttton(val, "Manual Notch Filter", 0x48); break;
                    case "Mon": SetHex16Buttton(val, "Monitor", 0x45); break;
                    // The main/sub names and the VFO A/B names for the same action map to one
                    // handler, so either family of radios works through this one switch.
                    case "M=S":
                    case "A=B": SetButnEqlVfo(val); break;
                    case "M/S":
                    case "A/B": SetButnExchVfo(val); break;
                    case "Tune": SetButnTune(val); break;
                    case "Tone": SetHex16Buttton(val, "Tone", 0x42); break;
                    case "TSQL": SetHex16Buttton(val, "TSQL", 0x43); break;
                    case "Lock": SetHex16Buttton(val, "Dial Lock", 0x50); break;
                    case "Test": SetButnTest(); break;
                    case "Scan": SetButnScan(val, "Scan"); break;
                    // Stop always sends TX off whatever its value, and the monitor loop never
                    // echoes Stop's state back into RadioState.
                    case "Stop": SetButnTX(false); break;
                    case "Data": SetButnData(val); break;
                    case "PB Clr": SetButnPBTClear(val); break;
                    case "M-Tune": SetButnMTune(val); break;
                    case "Comp": SetHex16Buttton(val, "Compressor", 0x44); break;
                    case "Split": SetButnSplit(val); break;
                    case "PWR": SetButnPWR(val); break;
                    case "XFC": SetButnXFC(val); break;
                    case "VFO A":
                    case "Main": SetButnMainVfo(val); break;
                    case "VFO B":
                    case "Sub": SetButnSubVfo(val); break;

                    // Unknown names produce a warning and no serial command, but the monitor loop
                    // still copies the value into RadioState.
                    default:
                        RadioState.FlagWarning("Invalid button (" + name + ") ignored by radio driver.");
                        break;
                }
            }
        }

        /// <summary>
        /// Maps a dropdown name to its radio command under the port lock, after the same
        /// baud-scaled pause and buffer drain used for buttons.
        /// </summary>
        private void SetDropdown(string Name, string Data)
        {
            lock (_sendPollLock)
            {
                // Allow pauses between frames for slower rates on older radios. Reduce waits for newer radios.
                if (com.BaudRate <= 2400) Thread.Sleep(200);
                else if (com.BaudRate <= 4800) Thread.Sleep(100);
                else Thread.Sleep(50);
                com.ReadExisting(); // blank the buffer to be safe.

                switch (Name)
                {
                    case "Mode": SetDpdwMode(Data);
                        // After a mode change away from FM, the tone is switched off on the radio
                        // and in RadioState, but only when the dial is unlocked, Controls includes
                        // "tonebutn" and Tone is not already "0". Contains("FM") treats both FM
                        // and WFM as FM.
                        if ((RadioState.button["Lock"] == "0") && (Data.Contains("FM") == false) && (Controls.Contains("tonebutn")) && (RadioState.button["Tone"] != "0"))
                        {
                            SetHex16Buttton(false, "Tone", 0x42);
                            RadioState.button["Tone"] = "0";
                            RadioState.FlagDirtyButton("Tone");
                        }
                        break;
                    case "Filter": SetDpdwFilter(Data); break;
                    case "AGC": SetDpdwAGC(Data); break;
                    case "ATT": SetDpdwATT(Data); break;
                    case "APF": SetDpdwAPF(Data); break;
                    case "Pre Amp": SetDpdwPreAmp(Data); break;
                    case "Antenna": SetDpdwAntenna(Data); break;
                    case "Break In": SetDpdwBreakIn(Data); break;
                    case "Roof Fltr": SetDpdwRoofFltr(Data); break;
                    case "Tx BW": SetDpdwTxWidth(Data); break;
                    case "CTCSS":
                        SetDpdwCTCSS(Data);
                        // Selecting a CTCSS tone while in an FM mode turns Tone on automatically
                        // if Controls lists "tonebutn" and Tone is not already "1".
                        if (Controls.Contains("tonebutn"))
                        {
                            if (RadioState.button["Tone"] != "1")
                            {
                                bool isFm = RadioState.dropdown["Mode"].Contains("FM");
                                if (isFm)
                                {
                                    // Turn the tone on automatically when in FM
                                    SetHex16Buttton(true, "Tone", 0x42);
                                    RadioState.button["Tone"] = "1";
                                    RadioState.FlagDirtyButton("Tone");
                                }
                            }
                        }
                        break;
                    case "Repeater Shift": SetDpdwRepeaterShift(Data); break;
                    case "Memory Bank": SetDpdwMemoryBank(Data); break;
                    // Tx Mtr sends nothing to the radio; the monitor loop still echoes the
                    // selection into RadioState.
                    case "Tx Mtr": // Client Side Now.

                        break;

                    default:
                        RadioState.FlagWarning("Invalid dropdown (" + Name + ") ignored by radio driver.");
                        break;
                }
            }
        }
    }
}
