// Stand-in for FlexLib (namespace Flex.Smoothlake.FlexLib), FlexRadio's library for the FLEX-6000
// radios on the LAN, which is not on NuGet, and for the radio behind it. It has only the members
// SMARTSDR (src/SMARTSDR.cs) calls, written from those calls. The radio keeps its state: API.Init
// finds one radio (a FLEX-6600 with one SmartSDR GUI client, two slices on two panadapters);
// setting a property changes that state and raises PropertyChanged when the value changed, as the
// library does when the radio confirms it; slices report S-meter data and the meters MIC, FWDPWR,
// SWR and COMPPEAK report while connected, from what the radio is doing (transmitting or not, the
// power set) and from its surroundings (StandIn.SignalDbm, MicDbfs, Swr). Every change and call is
// reported as a line (StandIn.Lines, and on stdout unless StandIn.Echo is off), e.g.
// "SET slice A Freq 14.074" or "CALL CWX Send CQ".
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace Flex.Smoothlake.FlexLib
{
    /// <summary>
    /// Shared settings and the report log live in the static StandIn class, and StandIn.Reset swaps
    /// in a fresh Radio. Each observable object has two setters: Set records a SET report line and
    /// raises PropertyChanged, while Change raises the event for radio-side updates and records no
    /// line. The Radio owns the slices, panadapters and meters, and a background thread feeds the
    /// meters while it is connected. When a slice is made active or made the transmit slice, it
    /// calls back into the Radio, which clears that flag on the other slices. Slices and
    /// panadapters that are requested appear a moment later through events raised from short-lived
    /// threads.
    /// </summary>
    public enum AGCMode { None, Off, Slow, Medium, Fast }
    public enum FMToneMode { Off, CTCSS_TX }
    public enum FMTXOffsetDirection { Down, Simplex, Up }
    public enum ATUTuneStatus { None, StartReceived, TuneInProgres, Successful, BypassReceived, InvalidSwr }
    public enum InterlockState { None, Transmitting }

    /// <summary>
    /// Not part of FlexLib: the stand-in's surroundings and its report, as the serial stand-ins take
    /// stdin lines and print RX lines.
    /// </summary>
    public static class StandIn
    {
        /// <summary>The SmartSDR version the radio runs.</summary>
        public static string Version = "2.6.2.9";
        /// <summary>The signal on the antenna, read by every slice's S-meter.</summary>
        public static float SignalDbm = -73;
        /// <summary>The microphone level while transmitting.</summary>
        public static float MicDbfs = -20;
        /// <summary>The antenna's SWR, read while transmitting.</summary>
        public static float Swr = 1.3f;
        /// <summary>How long the radio takes to announce a slice it opened (SliceAdded).</summary>
        public static int SliceAddedMs = 50;
        /// <summary>How long CWX.Send takes to hand a text to the radio.</summary>
        public static int CwxSendMs = 0;
        /// <summary>Prints each report line on stdout.</summary>
        public static bool Echo = true;

        private static readonly List<string> lines = new List<string>();

        public static Radio Radio { get; private set; } = new Radio(true);

        /// <summary>
        /// A radio as switched on: two slices (A active, on panadapters unless told otherwise).
        /// </summary>
        public static void Reset(bool slicesOnPanadapters = true)
        {
            Radio old = Radio;
            Radio = new Radio(slicesOnPanadapters);
            old.Disconnect();
            lock (lines) lines.Clear();
        }

        public static List<string> Lines
        {
            get { lock (lines) return new List<string>(lines); }
        }

        internal static void Report(string line)
        {
            lock (lines) lines.Add(line);
            if (Echo) Console.WriteLine("flexlib: " + line);
        }

        internal static string Text(object value)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Raises PropertyChanged for the properties the radio changed.
    /// </summary>
    public abstract class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        internal abstract string Who { get; }

        /// <summary>
        /// Changes a property as asked from the program: reported and raised when it changed.
        /// </summary>
        protected bool Set<T>(ref T field, T value, string name)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            StandIn.Report("SET " + Who + " " + name + " " + StandIn.Text(value));
            RaisePropertyChanged(name);
            return true;
        }

        /// <summary>
        /// Changes a property from the radio's side: raised when it changed.
        /// </summary>
        internal bool Change<T>(ref T field, T value, string name)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            RaisePropertyChanged(name);
            return true;
        }

        internal void RaisePropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>
    /// Discovery and the session with the radios on the LAN.
    /// </summary>
    public static class API
    {
        public delegate void RadioAddedEventHandler(Radio radio);
        public delegate void RadioRemovedEventHandler(Radio radio);
        public static event RadioAddedEventHandler RadioAdded;
        public static event RadioRemovedEventHandler RadioRemoved;

        public static string ProgramName { get; set; }
        public static bool IsGUI { get; set; }

        /// <summary>
        /// Starts discovery: the radio's announcement arrives a moment later as RadioAdded.
        /// </summary>
        public static void Init()
        {
            StandIn.Report("CALL API Init " + ProgramName);
            Radio radio = StandIn.Radio;
            new Thread(() => { Thread.Sleep(50); RadioAdded?.Invoke(radio); }) { IsBackground = true }.Start();
        }

        public static void CloseSession()
        {
            StandIn.Report("CALL API CloseSession");
        }
    }

    public class GUIClient
    {
        public string ClientID { get; internal set; }
        public string Program { get; internal set; }
    }

    public class TxBandSettings
    {
    }

    public class Radio : ObservableObject
    {
        public delegate void SliceAddedEventHandler(Slice slc);
        public delegate void SliceRemovedEventHandler(Slice slc);
        public delegate void PanadapterAddedEventHandler(Panadapter pan, object fall);
        public delegate void PanadapterRemovedEventHandler(Panadapter pan);
        public event SliceAddedEventHandler SliceAdded;
        public event SliceRemovedEventHandler SliceRemoved;
        public event PanadapterAddedEventHandler PanadapterAdded;
        public event PanadapterRemovedEventHandler PanadapterRemoved;

        private readonly object listLock = new object();
        private readonly List<Slice> slices = new List<Slice>();
        private readonly List<Panadapter> pans = new List<Panadapter>();
        private readonly List<Meter> meters = new List<Meter>();
        private readonly bool slicesOnPanadapters;
        private readonly CWX cwx = new CWX();
        private uint nextStreamId = 0x40000000;
        private Thread reporter;

        internal Radio(bool slicesOnPanadapters)
        {
            this.slicesOnPanadapters = slicesOnPanadapters;
            GuiClients = new List<GUIClient> { new GUIClient { ClientID = Guid.NewGuid().ToString().ToUpper(), Program = "SmartSDR-Win" } };
            AddSlice(14.074, "USB", slicesOnPanadapters ? NewPanadapter() : null);
            AddSlice(7.074, "LSB", slicesOnPanadapters ? NewPanadapter() : null);
            activeSlice = slices[0];
            slices[0].SetActive(true);
            slices[0].SetTransmit(true);
            meters.Add(new Meter("MIC", -40, 10));
            meters.Add(new Meter("FWDPWR", 0, 60));
            meters.Add(new Meter("SWR", 1, 10));
            meters.Add(new Meter("COMPPEAK", 0, 25));
        }

        internal override string Who { get { return "radio"; } }

        /// <summary>
        /// This stub always returns the fixed text "FLEX-6600", whereas FlexLib reports the model
        /// of the radio that was discovered.
        /// </summary>
        public string Model { get { return "FLEX-6600"; } }
        public string Versions { get; private set; }
        public List<GUIClient> GuiClients { get; private set; }
        /// <summary>
        /// This stub always returns a fixed list of five antenna names, whereas FlexLib builds the
        /// list from what the connected radio reports.
        /// </summary>
        public string[] RXAntList { get { return new[] { "ANT1", "ANT2", "RX_A", "RX_B", "XVTA" }; } }
        public List<Slice> SliceList { get { lock (listLock) return new List<Slice>(slices); } }
        public List<Panadapter> PanadapterList { get { lock (listLock) return new List<Panadapter>(pans); } }
        /// <summary>
        /// This stub always returns true, whereas FlexLib reports whether the connected radio
        /// actually has a tuner.
        /// </summary>
        public bool ATUPresent { get { return true; } }
        /// <summary>
        /// This stub always returns 10, whereas FlexLib returns the tune power the radio reports.
        /// </summary>
        public int TunePower { get { return 10; } }

        private bool connected;
        public bool Connected { get { return connected; } }

        private string boundClientId;
        public string BoundClientID { get { return boundClientId; } set { Set(ref boundClientId, value, "BoundClientID"); } }

        private Slice activeSlice;
        public Slice ActiveSlice { get { return activeSlice; } }

        private bool daxOn, mox, txTune, tx1Enabled = true, speechProcessorEnable, cwBreakIn, companderOn;
        private int speechProcessorLevel, companderLevel = 50, cwSpeed = 25, cwDelay = 300, rfPower = 100, txFilterLow = 100, txFilterHigh = 2900;
        private ATUTuneStatus atuTuneStatus = ATUTuneStatus.None;
        private InterlockState interlockState = InterlockState.None;

        public bool DAXOn { get { return daxOn; } set { Set(ref daxOn, value, "DAXOn"); } }
        public bool Mox { get { return mox; } set { if (Set(ref mox, value, "Mox")) UpdateInterlock(); } }
        public bool TXTune { get { return txTune; } set { if (Set(ref txTune, value, "TXTune")) UpdateInterlock(); } }
        /// <summary>The TX1 key line (an amplifier's PTT).</summary>
        public bool TX1Enabled { get { return tx1Enabled; } set { Set(ref tx1Enabled, value, "TX1Enabled"); } }
        public bool SpeechProcessorEnable { get { return speechProcessorEnable; } set { Set(ref speechProcessorEnable, value, "SpeechProcessorEnable"); } }
        public int SpeechProcessorLevel { get { return speechProcessorLevel; } set { Set(ref speechProcessorLevel, value, "SpeechProcessorLevel"); } }
        public bool CWBreakIn { get { return cwBreakIn; } set { Set(ref cwBreakIn, value, "CWBreakIn"); } }
        public bool CompanderOn { get { return companderOn; } set { Set(ref companderOn, value, "CompanderOn"); } }
        public int CompanderLevel { get { return companderLevel; } set { Set(ref companderLevel, Clamp(value, 0, 100), "CompanderLevel"); } }
        public int CWSpeed { get { return cwSpeed; } set { Set(ref cwSpeed, Clamp(value, 5, 100), "CWSpeed"); } }
        public int CWDelay { get { return cwDelay; } set { Set(ref cwDelay, Clamp(value, 0, 2000), "CWDelay"); } }
        public int RFPower { get { return rfPower; } set { Set(ref rfPower, Clamp(value, 0, 100), "RFPower"); } }
        public int TXFilterLow { get { return txFilterLow; } set { Set(ref txFilterLow, Clamp(value, 0, 10000), "TXFilterLow"); } }
        public int TXFilterHigh { get { return txFilterHigh; } set { Set(ref txFilterHigh, Clamp(value, 0, 10000), "TXFilterHigh"); } }
        public ATUTuneStatus ATUTuneStatus { get { return atuTuneStatus; } }
        public InterlockState InterlockState { get { return interlockState; } }

        internal static int Clamp(int value, int low, int high)
        {
            return Math.Max(low, Math.Min(high, value));
        }

        private void UpdateInterlock()
        {
            Change(ref interlockState, mox || txTune ? InterlockState.Transmitting : InterlockState.None, "InterlockState");
        }

        /// <summary>
        /// Connects to the radio (no options: SMARTSDR passes null); the versions arrive with it
        /// and the radio starts reporting its meters.
        /// </summary>
        public bool Connect(object options)
        {
            StandIn.Report("CALL radio Connect");
            Versions = "SmartSDR-MB=" + StandIn.Version + "#PSoC-MBTRX=3.0.0.4";
            Change(ref connected, true, "Connected");
            if (reporter == null)
            {
                reporter = new Thread(ReportMeters) { IsBackground = true };
                reporter.Start();
            }
            return true;
        }

        public void Disconnect()
        {
            StandIn.Report("CALL radio Disconnect");
            Change(ref connected, false, "Connected");
            Thread running = reporter;
            reporter = null;
            if (running != null && running != Thread.CurrentThread) running.Join(1000);
        }

        /// <summary>
        /// Every 100 ms while connected: each slice's S-meter, and the transmit meters.
        /// </summary>
        private void ReportMeters()
        {
            while (connected)
            {
                bool transmitting = mox || txTune;
                foreach (Slice slice in SliceList)
                    slice.ReportSMeter(StandIn.SignalDbm);
                double watts = transmitting ? (txTune ? TunePower : rfPower) : 0.001;
                FindMeterByName("MIC").Report(transmitting ? StandIn.MicDbfs : -40);
                FindMeterByName("FWDPWR").Report((float)(10 * Math.Log10(watts * 1000)));
                FindMeterByName("SWR").Report(transmitting ? StandIn.Swr : 1);
                FindMeterByName("COMPPEAK").Report(transmitting && speechProcessorEnable ? 5 + 5 * speechProcessorLevel : 0);
                Thread.Sleep(100);
            }
        }

        public Meter FindMeterByName(string name)
        {
            return meters.FirstOrDefault(m => m.Name == name);
        }

        public CWX GetCWX()
        {
            return cwx;
        }

        /// <summary>
        /// The radio opens a slice at the lowest free index, on the given panadapter or on a new
        /// one, and announces it (SliceAdded) a moment later.
        /// </summary>
        public void RequestSlice(Panadapter pan, string demodMode, double freq, string rxAnt, bool loopA)
        {
            StandIn.Report("CALL radio RequestSlice " + demodMode + " " + StandIn.Text(freq));
            bool newPan = pan == null && slicesOnPanadapters;
            if (newPan) pan = NewPanadapter();
            Slice slice = AddSlice(freq, demodMode, pan);
            if (activeSlice == null) { activeSlice = slice; slice.SetActive(true); }
            new Thread(() =>
            {
                Thread.Sleep(StandIn.SliceAddedMs);
                if (newPan) PanadapterAdded?.Invoke(pan, null);
                SliceAdded?.Invoke(slice);
            }) { IsBackground = true }.Start();
        }

        public void RequestPanafall()
        {
            StandIn.Report("CALL radio RequestPanafall");
            Panadapter pan = NewPanadapter();
            new Thread(() => { Thread.Sleep(50); PanadapterAdded?.Invoke(pan, null); }) { IsBackground = true }.Start();
        }

        public void ATUTuneStart()
        {
            StandIn.Report("CALL radio ATUTuneStart");
            Change(ref atuTuneStatus, ATUTuneStatus.StartReceived, "ATUTuneStatus");
            Change(ref atuTuneStatus, ATUTuneStatus.TuneInProgres, "ATUTuneStatus");
            new Thread(() =>
            {
                Thread.Sleep(500);
                Change(ref atuTuneStatus, StandIn.Swr > 3 ? ATUTuneStatus.InvalidSwr : ATUTuneStatus.Successful, "ATUTuneStatus");
            }) { IsBackground = true }.Start();
        }

        public void ATUTuneBypass()
        {
            StandIn.Report("CALL radio ATUTuneBypass");
            Change(ref atuTuneStatus, ATUTuneStatus.BypassReceived, "ATUTuneStatus");
        }

        private Slice AddSlice(double freq, string mode, Panadapter pan)
        {
            lock (listLock)
            {
                int index = 0;
                while (slices.Any(s => s.Index == index)) index++;
                Slice slice = new Slice(this, index, pan, freq, mode);
                slices.Add(slice);
                return slice;
            }
        }

        private Panadapter NewPanadapter()
        {
            Panadapter pan = new Panadapter(nextStreamId++);
            lock (listLock) pans.Add(pan);
            return pan;
        }

        /// <summary>A slice made active makes the others inactive.</summary>
        internal void Activated(Slice slice)
        {
            foreach (Slice other in SliceList)
                if (other != slice) other.SetActive(false);
            if (activeSlice != slice) { activeSlice = slice; RaisePropertyChanged("ActiveSlice"); }
        }

        /// <summary>One slice transmits at a time.</summary>
        internal void TransmitOn(Slice slice)
        {
            foreach (Slice other in SliceList)
                if (other != slice) other.SetTransmit(false);
        }

        internal void Closed(Slice slice)
        {
            lock (listLock)
                if (!slices.Remove(slice)) return;
            if (activeSlice == slice)
            {
                activeSlice = SliceList.FirstOrDefault();
                if (activeSlice != null) activeSlice.SetActive(true);
                RaisePropertyChanged("ActiveSlice");
            }
            SliceRemoved?.Invoke(slice);
        }
    }

    public class Slice : ObservableObject
    {
        public delegate void SMeterDataReadyEventHandler(float data);
        public event SMeterDataReadyEventHandler SMeterDataReady;

        private readonly Radio radio;

        internal Slice(Radio radio, int index, Panadapter pan, double freq, string mode)
        {
            this.radio = radio;
            Index = index;
            Panadapter = pan;
            this.freq = freq;
            demodMode = mode;
            ModeList = new List<string> { "USB", "LSB", "CW", "AM", "SAM", "FM", "NFM", "DFM", "DIGU", "DIGL", "RTTY" };
            DefaultFilter();
        }

        internal override string Who { get { return "slice " + Letter; } }

        public int Index { get; private set; }
        public string Letter { get { return ((char)('A' + Index)).ToString(); } }
        public Panadapter Panadapter { get; private set; }
        public uint PanadapterStreamID { get { return Panadapter != null ? Panadapter.StreamID : 0; } }
        public List<string> ModeList { get; private set; }

        private double freq, fmRepeaterOffsetFreq;
        private string demodMode, rxAnt = "ANT1", txAnt = "ANT1", fmToneValue = "67.0";
        private bool active, isTransmitSlice, anfOn, apfOn, nbOn, nrOn, locked, squelchOn, wnbOn;
        private int daxChannel, filterLow, filterHigh, apfLevel, anfLevel, squelchLevel = 20, agcThreshold = 65, nbLevel = 50, nrLevel = 50, wnbLevel = 50;
        private FMToneMode toneMode = FMToneMode.Off;
        private AGCMode agcMode = AGCMode.Slow;
        private FMTXOffsetDirection repeaterOffsetDirection = FMTXOffsetDirection.Simplex;

        /// <summary>In MHz. A locked slice does not tune.</summary>
        public double Freq { get { return freq; } set { if (!locked) Set(ref freq, value, "Freq"); } }

        /// <summary>Only the modes of ModeList; a new mode brings that mode's filter.</summary>
        public string DemodMode
        {
            get { return demodMode; }
            set { if (ModeList.Contains(value) && Set(ref demodMode, value, "DemodMode")) DefaultFilter(); }
        }

        public bool Active { get { return active; } set { if (Set(ref active, value, "Active") && value) radio.Activated(this); } }
        public bool IsTransmitSlice { get { return isTransmitSlice; } set { if (Set(ref isTransmitSlice, value, "IsTransmitSlice") && value) radio.TransmitOn(this); } }
        public int DAXChannel { get { return daxChannel; } set { Set(ref daxChannel, value, "DAXChannel"); } }
        public string RXAnt { get { return rxAnt; } set { if (radio.RXAntList.Contains(value)) Set(ref rxAnt, value, "RXAnt"); } }
        public string TXAnt { get { return txAnt; } set { Set(ref txAnt, value, "TXAnt"); } }
        public bool ANFOn { get { return anfOn; } set { Set(ref anfOn, value, "ANFOn"); } }
        public bool APFOn { get { return apfOn; } set { Set(ref apfOn, value, "APFOn"); } }
        public bool NBOn { get { return nbOn; } set { Set(ref nbOn, value, "NBOn"); } }
        public bool NROn { get { return nrOn; } set { Set(ref nrOn, value, "NROn"); } }
        public bool Lock { get { return locked; } set { Set(ref locked, value, "Lock"); } }
        public bool SquelchOn { get { return squelchOn; } set { Set(ref squelchOn, value, "SquelchOn"); } }
        public bool WNBOn { get { return wnbOn; } set { Set(ref wnbOn, value, "WNBOn"); } }
        public FMToneMode ToneMode { get { return toneMode; } set { Set(ref toneMode, value, "ToneMode"); } }
        public AGCMode AGCMode { get { return agcMode; } set { Set(ref agcMode, value, "AGCMode"); } }
        public FMTXOffsetDirection RepeaterOffsetDirection { get { return repeaterOffsetDirection; } set { Set(ref repeaterOffsetDirection, value, "RepeaterOffsetDirection"); } }
        public string FMToneValue { get { return fmToneValue; } set { Set(ref fmToneValue, value, "FMToneValue"); } }
        public double FMRepeaterOffsetFreq { get { return fmRepeaterOffsetFreq; } set { Set(ref fmRepeaterOffsetFreq, value, "FMRepeaterOffsetFreq"); } }
        public int FilterLow { get { return filterLow; } set { Set(ref filterLow, value, "FilterLow"); } }
        public int FilterHigh { get { return filterHigh; } set { Set(ref filterHigh, value, "FilterHigh"); } }
        public int APFLevel { get { return apfLevel; } set { Set(ref apfLevel, Radio.Clamp(value, 0, 100), "APFLevel"); } }
        public int ANFLevel { get { return anfLevel; } set { Set(ref anfLevel, Radio.Clamp(value, 0, 100), "ANFLevel"); } }
        public int SquelchLevel { get { return squelchLevel; } set { Set(ref squelchLevel, Radio.Clamp(value, 0, 100), "SquelchLevel"); } }
        public int AGCThreshold { get { return agcThreshold; } set { Set(ref agcThreshold, Radio.Clamp(value, 0, 100), "AGCThreshold"); } }
        public int NBLevel { get { return nbLevel; } set { Set(ref nbLevel, Radio.Clamp(value, 0, 100), "NBLevel"); } }
        public int NRLevel { get { return nrLevel; } set { Set(ref nrLevel, Radio.Clamp(value, 0, 100), "NRLevel"); } }
        public int WNBLevel { get { return wnbLevel; } set { Set(ref wnbLevel, Radio.Clamp(value, 0, 100), "WNBLevel"); } }

        public void UpdateFilter(int low, int high)
        {
            FilterLow = low;
            FilterHigh = high;
        }

        /// <summary>The filter the radio gives a mode.</summary>
        private void DefaultFilter()
        {
            int width = demodMode == "CW" ? 400 : demodMode.Contains("AM") || demodMode.Contains("FM") ? 10000 : 2700;
            int low = demodMode == "USB" || demodMode == "DIGU" ? 100 : demodMode == "LSB" || demodMode == "DIGL" ? -100 - width : -width / 2;
            Change(ref filterLow, low, "FilterLow");
            Change(ref filterHigh, low + width, "FilterHigh");
        }

        public void Close()
        {
            StandIn.Report("CALL slice " + Letter + " Close");
            radio.Closed(this);
        }

        internal void SetActive(bool value) { Change(ref active, value, "Active"); }
        internal void SetTransmit(bool value) { Change(ref isTransmitSlice, value, "IsTransmitSlice"); }
        internal void ReportSMeter(float dbm) { SMeterDataReady?.Invoke(dbm); }
    }

    public class Panadapter : ObservableObject
    {
        internal Panadapter(uint streamId)
        {
            StreamID = streamId;
        }

        internal override string Who { get { return "pan 0x" + StreamID.ToString("X8"); } }

        public uint StreamID { get; private set; }

        private int rfGain;
        private bool wnbOn;
        private int wnbLevel = 50;

        /// <summary>The preamp's gain in dB, in the FLEX-6600's steps.</summary>
        public int RFGain { get { return rfGain; } set { if (new[] { -8, 0, 8, 16, 24, 32 }.Contains(value)) Set(ref rfGain, value, "RFGain"); } }
        public bool WNBOn { get { return wnbOn; } set { Set(ref wnbOn, value, "WNBOn"); } }
        public int WNBLevel { get { return wnbLevel; } set { Set(ref wnbLevel, Radio.Clamp(value, 0, 100), "WNBLevel"); } }
    }

    public class Meter
    {
        public delegate void DataReadyEventHandler(Meter meter, float data);
        public event DataReadyEventHandler DataReady;

        internal Meter(string name, double low, double high)
        {
            Name = name;
            Low = low;
            High = high;
        }

        public string Name { get; private set; }
        public double Low { get; private set; }
        public double High { get; private set; }

        internal void Report(float data)
        {
            DataReady?.Invoke(this, data);
        }
    }

    /// <summary>
    /// The radio's CW keyer for text.
    /// </summary>
    public class CWX
    {
        public void Send(string text)
        {
            StandIn.Report("CALL CWX Send " + text);
            Thread.Sleep(StandIn.CwxSendMs);
        }

        public void ClearBuffer()
        {
            StandIn.Report("CALL CWX ClearBuffer");
        }
    }
}
