/*
 * Wraps one configured radio. Connect replaces both RadioData objects, builds the driver that the
 * config's Type number selects and starts a background monitor thread. The driver reads requests
 * from RadioSetState and writes what it learns into RadioState. The monitor polls RadioState and
 * raises Connected or Disconnected when isConnected flips; when the state is dirty, it copies and
 * clears the dirty lists under the state's lock and raises one event per changed item. The getters
 * read RadioState and give "" for unknown names. The setters check their input, write
 * RadioSetState and flag the item dirty. Close asks the driver to stop, then releases the driver,
 * the port and the thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace IXVALIN
{
    /// <summary>
    /// One radio as the program sees it: builds the driver that the config's Type names, hands it
    /// a RadioData pair (RadioState is what the driver reads from the radio, RadioSetState what
    /// is asked of it), and serves that pair as an IRadio. Events are raised from the dirty lists
    /// of RadioState.
    /// </summary>
    public class Radio : IRadio, IDisposable
    {
        /// <summary>
        /// The driver a config's Type number selects. Dummy is -1, as RadioConfig.NewDummy writes.
        /// </summary>
        public enum Type : int
        {
            /// <summary>
            /// A config stores the number, so renumbering a member changes which driver that config
            /// selects. A number without a member falls to the error at the end of CreateDriver.
            /// </summary>
            Dummy = -1,
            ICOM = 0, Kenwood = 1, TS990 = 2, YAESU_NEW = 3, FT840 = 4, FT890 = 5,
            FT900 = 6, FT990 = 7, FRG8800 = 8, AOR8000 = 9, AOR8600 = 10, RX320 = 11,
            EK890 = 12, XK852 = 13, XK853 = 14, XK854 = 15, XK857 = 16, XK858 = 17,
            FLEX = 18, SMARTSDR = 19, RCForb = 20, SDRRadio = 21, Expert2K = 22, Alpha87 = 23,
            Acom2000 = 24, ADR2200 = 25, ADR2200Independent = 26, COMSWITCH = 27, COMSWITCH3 = 28, EDCSC2R = 29,
            KAT500 = 30, KMTRONIC = 31, KMTRONICIndependent = 32, LDG = 33, NUMATO2 = 34, NUMATO4 = 35,
            BELTANIX = 36, DENKOVI = 37, DENKOVI42 = 38, DENKOVI42Exclusive = 39, COMPTT = 40, CTSDETECT = 41
        }

        /// <summary>
        /// The order matters: ConvertFreq indexes its scale array by these values (0, 1, 2).
        /// </summary>
        public enum FreqFormat { Hertz, KHz, MHz }

        public event EventHandler Connected;
        public event EventHandler Disconnected;
        public event ItemDataEventHandler Error;
        public event ItemDataEventHandler Info;
        public event ItemDataEventHandler Warning;
        /// <summary>
        /// The list events (Buttons, Dropdowns and so on) carry the whole comma list as data. The
        /// single-item events (Button, Dropdown and so on) carry the item's name and its current
        /// value.
        /// </summary>
        public event ItemDataEventHandler Buttons;
        public event ItemDataEventHandler Dropdowns;
        public event ItemDataEventHandler Sliders;
        public event ItemDataEventHandler Messages;
        public event ItemDataEventHandler Statuses;
        public event ItemDataEventHandler Frequency;
        public event ItemDataEventHandler FrequencyB;
        public event ItemDataEventHandler Band;
        public event ItemDataEventHandler Smeter;
        public event ItemDataEventHandler SmeterB;
        public event ItemDataEventHandler Button;
        public event ItemDataEventHandler Dropdown;
        public event ItemDataEventHandler Slider;
        public event ItemDataEventHandler List;
        public event ItemDataEventHandler Range;
        public event ItemDataEventHandler Message;
        public event ItemDataEventHandler Status;

        private readonly RadioConfig config;
        /// <summary>
        /// Held as object because the drivers share no common type here; null when no driver is
        /// running.
        /// </summary>
        private object driver;
        /// <summary>
        /// Set only for drivers that CreateDriver gives a ComPort, so that Close can close it.
        /// </summary>
        private ComPort port;
        private Thread monitor;
        /// <summary>
        /// Both flags are volatile because the monitor thread and Close read and write them from
        /// different threads.
        /// </summary>
        private volatile bool monitoring;
        private volatile bool wasConnected;

        /// <summary>
        /// Connect, or a Dummy driver, replaces this object, so other threads should read it once
        /// and keep the reference.
        /// </summary>
        public RadioData RadioState { get; set; } = new RadioData();
        public RadioData RadioSetState { get; set; } = new RadioData();
        public RadioConfig Config { get { return config; } }
        public Type RadioType { get { return (Type)config.GetInt("Type"); } }
        public bool IsConnected { get { return RadioState.isConnected; } }

        public Radio(RadioConfig config)
        {
            this.config = config;
        }

        /// <summary>
        /// Builds a new driver (drivers can't reconnect once closed) and asks it to connect.
        /// Connected is raised once the driver reports the radio connected.
        /// </summary>
        public bool Connect()
        {
            // Stops any earlier driver and thread before the new pair is made; on the first call
            // there is no driver, so Close does nothing.
            Close();
            // A fresh pair is made before the driver, because drivers are constructed with these
            // objects.
            RadioState = new RadioData();
            RadioSetState = new RadioData();
            // An exception from a driver constructor is reported as an Error event with item
            // "error", and Connect returns false.
            try { driver = CreateDriver(RadioType); }
            catch (Exception e) { OnItem(Error, "error", e.Message); return false; }
            if (driver == null) return false;
            // The driver reads this flag and opens its link.
            RadioSetState.connect = true;
            // the driver logs in once connected (only RCForb has a user)
            RadioSetState.login = RadioState.user != "";
            monitoring = true;
            // A background thread does not keep the process alive once Main returns.
            monitor = new Thread(MonitorThread) { IsBackground = true };
            monitor.Start();
            return true;
        }

        private object CreateDriver(Type type)
        {
            switch (type)
            {
                // The dummy brings its own pair, so Radio's properties are pointed at it. The
                // flags Connect sets afterwards then land on the dummy's RadioSetState.
                case Type.Dummy:
                    Dummy dummy = new Dummy(config);
                    RadioState = dummy.RadioState;
                    RadioSetState = dummy.RadioSetState;
                    return dummy;
                case Type.SDRRadio:
                    return new Drivers.Basic.SDRRadio(port = new ComPort(), config, RadioState, RadioSetState);
                case Type.FT840:
                case Type.FT890:
                case Type.FT900:
                case Type.FT990:
                    return new FT900(port = new ComPort(), config, RadioState, RadioSetState, type);
                case Type.FRG8800:
                    return new FRG8800(config, RadioState, RadioSetState);
                case Type.COMPTT:
                    return new COMPTT(port = new ComPort(), config, RadioState, RadioSetState);
                case Type.CTSDETECT:
                    return new CTSDETECT(port = new ComPort(), config, RadioState, RadioSetState);
                // RCForb's messages are forwarded straight to Radio's events instead of going
                // through the dirty lists. Its login details are placed in RadioState from the
                // config.
                case Type.RCForb:
                    RCForb rcforb = new RCForb(config, RadioState, RadioSetState);
                    rcforb.Info += (s, e) => OnItem(Info, e.Item, e.Data);
                    rcforb.Warning += (s, e) => OnItem(Warning, e.Item, e.Data);
                    rcforb.Error += (s, e) => OnItem(Error, e.Item, e.Data);
                    RadioState.user = config.GetValue("ORBUser");
                    RadioState.pass = config.GetValue("ORBPassword");
                    return rcforb;
                case Type.FLEX:
                    return new FLEX(port = new ComPort(), config, RadioState, RadioSetState);
                case Type.SMARTSDR:
                    return new SMARTSDR(config, RadioState, RadioSetState);
                // switches: each opens and closes its own port (or USB board)
                case Type.ADR2200:
                case Type.ADR2200Independent:
                    return new Drivers.Switch.ADR2200(config, RadioState, RadioSetState, type == Type.ADR2200Independent);
                case Type.COMSWITCH:
                case Type.COMSWITCH3:
                    return new Drivers.Switch.COMSWITCH(config, RadioState, RadioSetState, type == Type.COMSWITCH3);
                case Type.EDCSC2R:
                    return new Drivers.Switch.EDCSC2R(config, RadioState, RadioSetState);
                case Type.KAT500:
                    return new Drivers.Switch.KAT500(config, RadioState, RadioSetState);
                case Type.KMTRONIC:
                case Type.KMTRONICIndependent:
                    return new Drivers.Switch.KMTRONIC(config, RadioState, RadioSetState, type == Type.KMTRONICIndependent);
                case Type.LDG:
                    return new Drivers.Switch.LDG(config, RadioState, RadioSetState);
                case Type.NUMATO2:
                case Type.NUMATO4:
                    // The same driver serves both boards and is given the relay count, 2 or 4.
                    return new Drivers.Switch.NUMATO(config, RadioState, RadioSetState, type == Type.NUMATO2 ? 2 : 4);
                case Type.BELTANIX:
                    return new Drivers.Switch.BELTANIX(config, RadioState, RadioSetState);
                case Type.DENKOVI:
                    return new Drivers.Switch.DENKOVI(config, RadioState, RadioSetState);
                case Type.DENKOVI42:
                case Type.DENKOVI42Exclusive:
                    // Here the flag is true for the plain DENKOVI42 and false for the Exclusive
                    // type.
                    return new Drivers.Switch.DENKOVI42(config, RadioState, RadioSetState, type == Type.DENKOVI42);
                case Type.AOR8000:
                    return new AOR8000(port = new ComPort(), config, RadioState, RadioSetState);
                case Type.AOR8600:
                    return new AOR8600(port = new ComPort(), config, RadioState, RadioSetState);
                case Type.RX320:
                    return new Drivers.TenTec.RX320(port = new ComPort(), config, RadioState, RadioSetState);
                case Type.EK890:
                case Type.XK852:
                case Type.XK853:
                case Type.XK854:
                case Type.XK857:
                case Type.XK858:
                    // One driver serves the whole EK890/XK85x family and is told which member it
                    // is.
                    return new Drivers.RohdeSchwarz.EK890(config, RadioState, RadioSetState, type);
                case Type.ICOM:
                    return new ICOM(port = new ComPort(), config, RadioState, RadioSetState);
                case Type.Kenwood:
                    return new Kenwood(port = new ComPort(), config, RadioState, RadioSetState);
                case Type.TS990:
                    return new TS990(port = new ComPort(), config, RadioState, RadioSetState);
                case Type.YAESU_NEW:
                    return new YAESU_NEW(port = new ComPort(), config, RadioState, RadioSetState);
                case Type.Expert2K:
                    return new Drivers.Amp.Expert2K(config, RadioState, RadioSetState);
                case Type.Alpha87:
                    return new Drivers.Amp.Alpha87(config, RadioState, RadioSetState);
                case Type.Acom2000:
                    return new Drivers.Amp.Acom2000(config, RadioState, RadioSetState);
            }
            // A type with no case is reported and gives null, which makes Connect return false.
            OnItem(Error, "error", "No driver for radio type " + type);
            return null;
        }

        /// <summary>
        /// Asks the driver to close, waits up to two seconds for it, then releases it and its port.
        /// </summary>
        public void Close()
        {
            if (driver == null) return;
            // Waits at most 20 x 100 ms = 2 s and stops early once the driver clears isConnected.
            RadioSetState.close = true;
            for (int i = 0; i < 20 && RadioState.isConnected; i++)
                Thread.Sleep(100);
            // Dispose and port errors are swallowed so the rest of the cleanup still runs.
            if (driver is IDisposable)
                try { ((IDisposable)driver).Dispose(); } catch (Exception) { }
            if (port != null)
                try { port.Close(); } catch (Exception) { }
            // Forced to false so IsConnected reports disconnected even when the driver did not
            // clear it in time.
            RadioState.isConnected = false;
            driver = null;
            port = null;
            monitoring = false;
            // The join is bounded to one second and is skipped when Close runs on the monitor
            // thread itself, for example from one of its event handlers.
            if (monitor != null && monitor != Thread.CurrentThread)
                monitor.Join(1000);
            monitor = null;
            // Disconnected is raised here only if the monitor thread has not already reported the
            // disconnect.
            if (wasConnected) { wasConnected = false; Disconnected?.Invoke(this, EventArgs.Empty); }
        }

        public void Dispose()
        {
            Close();
        }

        private void MonitorThread()
        {
            while (monitoring)
            {
                // Takes one reference for the whole pass, since Connect can replace RadioState at
                // any time.
                RadioData state = RadioState;
                if (state.isConnected != wasConnected)
                {
                    wasConnected = state.isConnected;
                    (wasConnected ? Connected : Disconnected)?.Invoke(this, EventArgs.Empty);
                }
                // While the state stays dirty the loop runs without pausing; when idle it checks
                // every 50 ms.
                if (state.IsDirty)
                    RaiseDirty(state);
                else
                    Thread.Sleep(50);
            }
        }

        private void RaiseDirty(RadioData state)
        {
            List<string> dirty, buttons, dropdowns, sliders, lists, ranges, messages, statuses;
            string error, warning, info;
            // Everything is copied and the dirty marks cleared under the lock. The events are
            // raised only after Unlock, so handlers that call the getters or setters do not run
            // while the lock is held.
            state.Lock();
            try
            {
                // ClearDirty empties these texts too
                error = state.error;
                warning = state.warning;
                info = state.info;
                dirty = state.GetDirty();
                buttons = state.GetDirtyButtons();
                dropdowns = state.GetDirtyDropdowns();
                sliders = state.GetDirtySliders();
                lists = state.GetDirtyLists();
                ranges = state.GetDirtyRanges();
                messages = state.GetDirtyMessages();
                statuses = state.GetDirtyStatuses();
                state.ClearDirty();
            }
            finally { state.Unlock(); }

            // Names not in the switch are ignored. The list values are read from the state after
            // Unlock, so a handler sees the newest list, not necessarily the one that was flagged.
            foreach (string item in dirty)
            {
                switch (item)
                {
                    case "error": OnItem(Error, item, error); break;
                    case "warning": OnItem(Warning, item, warning); break;
                    case "info": OnItem(Info, item, info); break;
                    case "buttons": OnItem(Buttons, item, state.buttons); break;
                    case "dropdowns": OnItem(Dropdowns, item, state.dropdowns); break;
                    case "sliders": OnItem(Sliders, item, state.sliders); break;
                    case "messages": OnItem(Messages, item, state.messages); break;
                    case "statuses": OnItem(Statuses, item, state.statuses); break;
                    case "frequency": OnItem(Frequency, item, state.frequency); break;
                    case "frequencyB": OnItem(FrequencyB, item, state.frequencyB); break;
                    case "band": OnItem(Band, item, state.band); break;
                    case "smeter": OnItem(Smeter, item, state.smeter); break;
                    case "smeterB": OnItem(SmeterB, item, state.smeterB); break;
                }
            }
            // Each value comes from the getters, which read the current RadioState, so a name no
            // longer present gives "".
            foreach (string name in buttons) OnItem(Button, name, GetButton(name));
            foreach (string name in dropdowns) OnItem(Dropdown, name, GetDropdown(name));
            foreach (string name in sliders) OnItem(Slider, name, GetSlider(name));
            foreach (string name in lists) OnItem(List, name, GetList(name));
            foreach (string name in ranges) OnItem(Range, name, GetRange(name));
            foreach (string name in messages) OnItem(Message, name, GetMessage(name));
            foreach (string name in statuses) OnItem(Status, name, GetStatus(name));
        }

        private void OnItem(ItemDataEventHandler handler, string item, string data)
        {
            handler?.Invoke(this, new ItemDataEventArgs(item, data));
        }

        /// <summary>
        /// Returns "" for a null name or a name that is not in the list, never null.
        /// </summary>
        private static string Lookup(SortedList<string, string> items, string name)
        {
            string value;
            return (name != null && items.TryGetValue(name, out value)) ? value : "";
        }

        #region IRadio
        public string GetRadio() { return RadioState.radio; }
        public string GetBand() { return RadioState.band; }
        public string GetFrequency() { return RadioState.frequency; }
        public string GetFrequencyB() { return RadioState.frequencyB; }
        public string GetSmeter() { return RadioState.smeter; }
        public string GetSmeterB() { return RadioState.smeterB; }
        public string GetButtons() { return RadioState.buttons; }
        public string GetDropdowns() { return RadioState.dropdowns; }
        public string GetSliders() { return RadioState.sliders; }
        public string GetMessages() { return RadioState.messages; }
        public string GetStatuses() { return RadioState.statuses; }
        public string GetButton(string name) { return Lookup(RadioState.button, name); }
        public string GetDropdown(string name) { return Lookup(RadioState.dropdown, name); }
        public string GetList(string name) { return Lookup(RadioState.list, name); }
        public string GetSlider(string name) { return Lookup(RadioState.slider, name); }
        public string GetRange(string name) { return Lookup(RadioState.range, name); }
        public string GetMessage(string name) { return Lookup(RadioState.message, name); }
        public string GetStatus(string name) { return Lookup(RadioState.status, name); }

        /// <summary>
        /// No check is made on the band; it is always queued and the method returns true.
        /// </summary>
        public bool SetBand(string band)
        {
            RadioSetState.band = band;
            RadioSetState.FlagDirty("band");
            return true;
        }

        public bool SetFrequency(string freq)
        {
            // Only whole hertz pass, e.g. "14074000"; "14.074" is rejected and nothing is queued.
            if (!isValidFreq(freq)) return false;
            RadioSetState.frequency = freq;
            RadioSetState.FlagDirty("frequency");
            return true;
        }

        public bool SetFrequencyB(string freq)
        {
            if (!isValidFreq(freq)) return false;
            RadioSetState.frequencyB = freq;
            RadioSetState.FlagDirty("frequencyB");
            return true;
        }

        public bool SetButton(string name, string data)
        {
            // Only names the radio has published in RadioState are accepted; an unknown name
            // returns false and queues nothing.
            if (!RadioState.HasButton(name)) return false;
            RadioSetState.button[name] = data;
            RadioSetState.FlagDirtyButton(name);
            return true;
        }

        public bool SetDropdown(string name, string data)
        {
            if (!RadioState.HasDropdown(name)) return false;
            RadioSetState.dropdown[name] = data;
            RadioSetState.FlagDirtyDropdown(name);
            return true;
        }

        public bool SetSlider(string name, string data)
        {
            if (!RadioState.HasSlider(name)) return false;
            RadioSetState.slider[name] = data;
            RadioSetState.FlagDirtySlider(name);
            return true;
        }

        public bool SetMessage(string name, string data)
        {
            if (!RadioState.HasMessage(name)) return false;
            RadioSetState.message[name] = data;
            RadioSetState.FlagDirtyMessage(name);
            return true;
        }
        #endregion

        #region Statics
        /// <summary>
        /// Keys or unkeys PTT on the chosen lines of a serial port: each is set to on, or to the
        /// opposite when the line works reversed.
        /// </summary>
        public static void PTTviaSerial(ComPort port, bool on, bool useDTR, bool useRTS, bool reversed)
        {
            if (port == null || !port.IsOpen) return;
            // The line is set to on XOR reversed, e.g. keying (on = true) a reversed line drops it
            // (false).
            if (useDTR) port.DtrEnable = on != reversed;
            if (useRTS) port.RtsEnable = on != reversed;
        }

        /// <summary>
        /// Plays the DTMF tone of each character in turn (0-9, A-D, * and #) and returns when all
        /// have played; other characters are skipped.
        /// </summary>
        public static void PlayDTMFTones(string tones)
        {
            foreach (char c in (tones ?? "").ToUpperInvariant())
            {
                // Maps "#" and "*" to named resources and any other character to "DTMF" plus the
                // character. Characters with no such resource give null and are skipped.
                string name = c == '#' ? "DTMFPOUND" : c == '*' ? "DTMFSTAR" : "DTMF" + c;
                System.IO.Stream sound = Properties.Resources.ResourceManager.GetStream(name, Properties.Resources.Culture);
                if (sound == null) continue;
                // PlaySync blocks until the tone ends, so the tones play one after another and the
                // call waits for all of them.
                using (System.Media.SoundPlayer player = new System.Media.SoundPlayer(sound))
                    player.PlaySync();
            }
        }

        /// <summary>
        /// The 50 standard CTCSS tones, in the order radios number them.
        /// </summary>
        public static string ListCTCSS
        {
            get
            {
                // A comma list in the form CommaSeparatedValues reads, so KeyFrom gives a tone's
                // position in the list.
                return "67.0 Hz,69.3 Hz,71.9 Hz,74.4 Hz,77.0 Hz,79.7 Hz,82.5 Hz,85.4 Hz,88.5 Hz,91.5 Hz," +
                    "94.8 Hz,97.4 Hz,100.0 Hz,103.5 Hz,107.2 Hz,110.9 Hz,114.8 Hz,118.8 Hz,123.0 Hz,127.3 Hz," +
                    "131.8 Hz,136.5 Hz,141.3 Hz,146.2 Hz,151.4 Hz,156.7 Hz,159.8 Hz,162.2 Hz,165.5 Hz,167.9 Hz," +
                    "171.3 Hz,173.8 Hz,177.3 Hz,179.9 Hz,183.5 Hz,186.2 Hz,189.9 Hz,192.8 Hz,196.6 Hz,199.5 Hz," +
                    "203.5 Hz,206.5 Hz,210.7 Hz,218.1 Hz,225.7 Hz,229.1 Hz,233.6 Hz,241.8 Hz,250.3 Hz,254.1 Hz";
            }
        }

        /// <summary>
        /// The 104 standard DCS codes.
        /// </summary>
        public static string ListDCS
        {
            get
            {
                return "023,025,026,031,032,036,043,047,051,053,054,065,071,072,073,074,114,115,116,122," +
                    "125,131,132,134,143,145,152,155,156,162,165,172,174,205,212,223,225,226,243,244," +
                    "245,246,251,252,255,261,263,265,266,271,274,306,311,315,325,331,332,343,346,351," +
                    "356,364,365,371,411,412,413,423,431,432,445,446,452,454,455,462,464,465,466,503," +
                    "506,516,523,526,532,546,565,606,612,624,627,631,632,654,662,664,703,712,723,731," +
                    "732,734,743,754";
            }
        }

        /// <summary>
        /// S-unit text for a raw meter reading: the lower half of the scale is S0 to S9, the upper
        /// half S9+10 to S9+60 in 10 dB steps.
        /// </summary>
        public static string SmeterRawToStr(int raw, int max)
        {
            // A scale of zero or less would divide by zero, so it returns "S0".
            if (max <= 0) return "S0";
            double half = max / 2.0;
            raw = Math.Max(0, Math.Min(raw, max));
            if (raw <= half)
                return "S" + (int)Math.Round(9 * raw / half);
            // Steps are rounded before the x10, e.g. raw 255 gives 6 x 127.5 / 127.5 = 6, so
            // "S9+60". Raw 130 gives 0.12, which rounds to 0 and shows plain "S9".
            int db = (int)Math.Round(6 * (raw - half) / half) * 10;
            return db == 0 ? "S9" : "S9+" + db;
        }

        public static string ConvertFreq(FreqFormat from, FreqFormat to, string value)
        {
            double[] hertz = { 1, 1e3, 1e6 };
            // Converts through hertz, e.g. KHz to Hertz with "14074" gives 14074 x 1e3 / 1 =
            // "14074000". The output uses the invariant culture, so the decimal point is always
            // ".".
            double hz = Numeric.ToDouble(value) * hertz[(int)from];
            return (hz / hertz[(int)to]).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A frequency is a whole number of Hertz above zero.
        /// </summary>
        public static bool isValidFreq(string freq)
        {
            // At most 12 digits keeps long.Parse in range. Digits only rules out signs, spaces and
            // decimal points, and the > 0 test rejects "0" and "000".
            if (string.IsNullOrEmpty(freq) || freq.Length > 12) return false;
            foreach (char c in freq)
                if (c < '0' || c > '9') return false;
            return long.Parse(freq) > 0;
        }
        #endregion
    }
}
