/*
 * Runs the serial CAT link to a radio. Connect configures and opens the port, turns
 * auto-information off, powers the radio on if needed, checks the VFO A frequency and reads the ID
 * to choose a model and its model-specific settings. It then calls InitDriver, turns
 * auto-information on, attaches com_DataReceived and starts PollingThread. From then on,
 * com_DataReceived reads semicolon-terminated replies and passes them to ParseCommand, while
 * PollingThread either watches for power-on or calls Poll. SetSlider turns named sliders into
 * setter calls or raw commands under _sendPollLock, the same lock the receive handler holds.
 * Disconnect clears isRunning first, then stops the threads and timers and closes the port.
 */
using System;
using System.Text;
using System.Threading;
using System.IO.Ports;


namespace IXVALIN{
    public partial class YAESU_NEW : IDisposable {

        //------------------------------------------------------------------------------------------------------
        // Slider Update
        //------------------------------------------------------------------------------------------------------
        #region Sliders
        private void SetSlider(string Name, string Data) {
            // Takes _sendPollLock, the lock com_DataReceived holds while it drains and parses
            // replies, so a slider command is never sent while a reply is being read.
            lock (_sendPollLock) {
                // A plain name and its "(s)" form call the same setter; the plain name passes "0"
                // as the second argument and the "(s)" form passes "1".
                switch (Name) {
                    case "Notch": SetSldrNotch(Data, "0"); break;
                    case "SQL": SetSldrSQL(Data, "0"); break;
                    case "IF-Shift": SetSldrIfShift(Data, "0"); break;
                    case "Proc": SetSldrProc(Data); break;
                    case "Mic Gain": SetSldrMicGain(Data); break;
                    case "RF Power": SetSldrPower(Data); break;
                    // CW Speed is accepted but sends nothing, so it does not fall through to the
                    // invalid-slider warning.
                    case "CW Speed": break;
                    case "APF Freq": SetSldrApfFreq(Data, "0"); break;
                    case "NB Level": SetSldrNB(Data, "0"); break;
                    case "BK-IN Dly": SetSldrBKINDly(Data); break;
                    case "SS Level": {
                        // The slider value is offset by 30. For example, Data "35" gives level 5,
                        // which becomes "+" plus "05", so the command is "SS04+05.0;". Data "25"
                        // gives -5, and the command is "SS04-5.0;".
                        int level = Numeric.ToInt(Data) - 30;
                        string a = "+";
                        // A negative level gets no prefix because ToString already supplies its
                        // minus sign; zero takes the "+" branch and is sent as "+00".
                        if (level < 0) a = "";
                        com.Send("SS04" + a + level.ToString().PadLeft(2, '0') + ".0;");
                        break;
                    }
                    case "Contr Lvl": SetSldrContrLvl(Data, "0"); break;
                    case "DNR Level": SetSldrNR(Data, "0"); break;

                    case "Notch(s)": SetSldrNotch(Data, "1"); break;
                    case "SQL(s)": SetSldrSQL(Data, "1"); break;
                    case "IF-Shift(s)": SetSldrIfShift(Data, "1"); break;
                    case "APF Freq(s)": SetSldrApfFreq(Data, "1"); break;
                    case "NB(s) Level": SetSldrNB(Data, "1"); break;

                    case "SS Level(s)": {
                        // Same formula as SS Level, with the SS14 prefix instead of SS04.
                        int level = Numeric.ToInt(Data) - 30;
                        string a = "+";
                        if (level < 0) a = "";
                        com.Send("SS14" + a + level.ToString().PadLeft(2, '0') + ".0;");
                        break;
                    }
                    case "Contr Lvl(s)": SetSldrContrLvl(Data, "1"); break;
                    case "DNR(s) Level": SetSldrNR(Data, "1"); break;

                    case "RF Gain": SetSldrRFGain(Data, "0"); break;
                    case "AF Gain": SetSldrAFGain(Data, "0"); break;
                    case "Monitor": SetSldrMonitor(Data); break;
                    case "VC-Tune": {
                        string Sign = "+";
                        // The offset here is 9, and the sign is added separately from Math.Abs
                        // with no padding. For example, Data "5" gives -4, and the command is
                        // "VT0", then the VCT button value, then "-4;". Data "9" gives "+0".
                        int level = Numeric.ToInt(Data) - 9;

                        if (level < 0) Sign = "-";
                        com.Send("VT0" + RadioState.button["VCT"] + Sign + Math.Abs(level) + ";");
                        break;
                    }
                    case "Rotator": SetSldrRotator(Data); break;
                    case "RF Gain(s)": SetSldrRFGain(Data, "1"); break;
                    case "AF Gain(s)": SetSldrAFGain(Data, "1"); break;
                    case "Contr Freq": SetSldrContrFreq(Data, "0"); break;
                    case "Fltr Width": SetSldrFilterWidth(Data, "0"); break;
                    case "Contr Freq(s)": SetSldrContrFreq(Data, "1"); break;
                    case "Fltr Width(s)": SetSldrFilterWidth(Data, "1"); break;


                    default:
                        // An unknown name only raises a warning; nothing is sent to the radio.
                        RadioState.FlagWarning("Invalid slider (" + Name + ") ignored by radio driver.");
                        break;
                }
            }
        }

        #endregion

        //------------------------------------------------------------------------------------------------------
        // Message bar Update
        //------------------------------------------------------------------------------------------------------
        /// <summary>
        /// Message area of the Parameters tab
        /// </summary>
        /// <param name="Name"></param>
        /// <param name="_Data"></param>
        private void SetMessage(string Name, string _Data) {
        }

    
        //------------------------------------------------------------------------------------------------------
        // CAT Control Connect / Disconnect / identify
        //------------------------------------------------------------------------------------------------------
        #region Connect / Disconnect
        private bool Connect() {
            // Returns false without flagging anything when there is no port object or it is
            // already open.
            if (com == null) return false;
            if (com.IsOpen) return false;

            com.PortName = RadioConfig.SerialPort;
            com.BaudRate = RadioConfig.SerialBaudRate;
            // RTS is set from the configuration only when that pin is not being used for CW or
            // PTT; otherwise its current state is left unchanged.
            if (!RadioConfig.IsRTSpinUsedForCWorPTTonRadioComPort) {
                com.RtsEnable = RadioConfig.SerialRTS;
            }
            com.Handshake = Handshake.None;
            com.Parity = Parity.None;
            com.DataBits = 8;
            // 4800 baud uses two stop bits; every other rate uses one.
            com.StopBits = (com.BaudRate == 4800) ? StopBits.Two : StopBits.One;
            com.ReadBufferSize = 2048;
            com.WriteBufferSize = 2048;
            // The 1000 ms read timeout limits how long a blocking ReadTo, such as the one in
            // com_DataReceived, waits for a terminating ';'.
            com.ReadTimeout = 1000;
            com.WriteTimeout = 1000;
            com.Encoding = Encoding.ASCII;
            com.DiscardNull = false; // Don't discard nulls!

            // If Open throws, the error is flagged and Connect returns false before any command is
            // sent.
            try {
                if (!com.IsOpen) {
                    com.Open();
                }
            }
            catch (Exception ex) {
                RadioState.FlagError("Serial Port Fatal Exception -> " + ex.Message);
                return false;
            }

            com.ReadAllBytes();  // Wipe out any trash

             // AI0 is sent twice. The 100 ms pause lets any pending output arrive, so the
             // following ReadAllBytes discards it before the first query.
             com.Send("AI0;AI0;"); // Ensure AI is NOT on
            Thread.Sleep(100);
            com.ReadAllBytes();     // Wipe out any trash

            // Check if radio is powered on, if not CAT turn it on
            string resp = "";
            // Waits up to 400 ms for a ';'-terminated reply. A reply holding neither "PS1" nor "?"
            // counts as powered off. The power-on sequence then takes about 6 seconds: two rounds
            // of ";;" and "PS1;PS1;" with 1.5 s pauses, then 3 s.
            resp = com.SendAndReadTo("PS;", ";", 400);
            if (!resp.Contains("PS1") && !resp.Contains("?")){  // Radio turned on?
                RadioState.FlagInfo("Turning radio on...");
                com.Send(";;");
                Thread.Sleep(1500);
                com.Send("PS1;PS1;");
                com.Send(";;");
                Thread.Sleep(1500);
                com.Send("PS1;PS1;");
                Thread.Sleep(3000); // Allow 3 seconds for Radio to power up
            }
            // The flush and the repeated AI0 clear anything the radio sent while powering up or
            // answering PS, so the frequency query reads only its own reply.
            com.ReadAllBytes();     // Wipe out any trash
            com.Send("AI0;");
            Thread.Sleep(50);

            com.Send("AI0;");
            com.ReadAllBytes();     // Wipe out any trash
            Thread.Sleep(50);
            com.ReadAllBytes();

            string outs;
            // Get frequency
            if (!ParseFreqA(mySendAndReadTo(YAESU_NEW.Commands.getFreqA), out outs)) {
                RadioState.FlagError("Yaesu()->Connect()->Unable to Parse Frequency" + Environment.NewLine);
                RadioState.FlagInfo(Environment.NewLine + ".Check VFO A is Not in Memory Mode" + Environment.NewLine);
                RadioState.FlagInfo("Check 'RTS Enable' is 'Off' on the radio" + Environment.NewLine);
                RadioState.FlagInfo("Check 'CAT TOT' is at least 100ms" + Environment.NewLine);
                return false;
            }
            RadioState.frequency = outs;
            // Three further checks reject a frequency that is blank, exactly "0", or not numeric.
            if (RadioState.frequency == "") {
                RadioState.FlagError("Yaesu()->Connect()->Read Blank Frequency");
                return false;
            }

            if (RadioState.frequency == "0") {
                RadioState.FlagError("Yaesu()->Connect()->Read Zero Frequency");
                return false;
            }

            if (!Numeric.IsNumeric(RadioState.frequency)) {
                RadioState.FlagError("Yaesu()->Connect()->Read Invalid Frequency (NotNumeric)");
                return false;
            }

            // get ID
            string resp2 = mySendAndReadTo("ID;");
            try
            {
                // The reply is expected as "ID" followed by a four-character code. For example,
                // "ID0362" gives Substring(2, 4) == "0362", which selects FTDX-5000 and RadioModel
                // "FT5000". A reply shorter than six characters makes Substring throw, and the
                // catch below returns false.
                if (resp2.Substring(0, 2) == "ID")
                {
            		string id = "";
                    switch (resp2.Substring(2, 4))
                    {
                        case "0362":
                            RadioState.radio = "FTDX-5000";
                            // RadioModel is the command-set key, and several IDs share one; for
                            // example, FT-450 and FT-450D both use "FT450".
                            RadioModel = "FT5000";
                            // Get Extended ID to get rotator start position
                            id = mySendAndReadTo("EX014;");
                            // The extended reply must be exactly six characters; its sixth
                            // character times 90 gives the start position in degrees. For example,
                            // a last character of 2 gives "180". Any other length leaves
                            // RotatorStartPostion unchanged.
                            if (id.Length == 6) RotatorStartPostion = (Numeric.ToInt(id.Substring(5,1)) * 90).ToString();
                            break;
                        case "0251":
                            RadioState.radio = "FT-2000";
                            RadioModel = "FT2000";
                            // Get Extended ID to get rotator start position
                            id = mySendAndReadTo("EX012;");
                            if (id.Length == 6) RotatorStartPostion = (Numeric.ToInt(id.Substring(5,1)) * 90).ToString();
                            break;
                        case "0252":
                            RadioState.radio = "FT-2000D";
                            RadioModel = "FT2000D";
                            // Get Extended ID to get rotator start position
                            id = mySendAndReadTo("EX012;");
                            if (id.Length == 6) RotatorStartPostion = (Numeric.ToInt(id.Substring(5, 1)) * 90).ToString();
                            break;
                        case "0310":
                            RadioState.radio = "FT-950";
                            RadioModel = "FT950";
                            // Get Extended ID to get rotator start position
                            id = mySendAndReadTo("EX011;");
                            if (id.Length == 6) RotatorStartPostion = (Numeric.ToInt(id.Substring(5, 1)) * 90).ToString();
                            break;
                        // The FT-450 variants, FTDX-10, FTDX-101 and FT-710 cases query no
                        // extended setting, so RotatorStartPostion keeps whatever value it already
                        // had.
                        case "0241":
                            RadioState.radio = "FT-450";
                            RadioModel = "FT450";
                            break;
                        case "0244":
                            RadioState.radio = "FT-450D";
                            RadioModel = "FT450";
                            break;
                        // we can use the same commands as the FTdx9000, compatible
                        case "0101":
                            RadioState.radio = "FTDX-9000D";
                            RadioModel = "FT9000";
                            // Get Extended ID to get rotator start position
                            id = mySendAndReadTo("EX017;");
                            if (id.Length == 6) RotatorStartPostion = (Numeric.ToInt(id.Substring(5, 1)) * 90).ToString();
                            break;
                        case "0102":
                            RadioState.radio = "FTDX-9000C";
                            RadioModel = "FT9000";
                            // Get Extended ID to get rotator start position
                            id = mySendAndReadTo("EX017;");
                            if (id.Length == 6) RotatorStartPostion = (Numeric.ToInt(id.Substring(5, 1)) * 90).ToString();
                            break;
                        case "0103":
                            RadioState.radio = "FTDX-9000MP";
                            RadioModel = "FT9000";
                            // Get Extended ID to get rotator start position
                            id = mySendAndReadTo("EX017;");
                            if (id.Length == 6) RotatorStartPostion = (Numeric.ToInt(id.Substring(5, 1)) * 90).ToString();
                            break;
                        case "0105":
                            RadioState.radio = "FTDX-9000 Contest";
                            RadioModel = "FT9000";
                            // Get Extended ID to get rotator start position
                            id = mySendAndReadTo("EX017;");
                            if (id.Length == 6) RotatorStartPostion = (Numeric.ToInt(id.Substring(5, 1)) * 90).ToString();
                            break;
                        case "0460":
                            RadioState.radio = "FTDX-3000";
                            RadioModel = "FT3000";
                            // Get Extended ID to get rotator start position
                            id = mySendAndReadTo("EX013;");
                            if (id.Length == 6) RotatorStartPostion = (Numeric.ToInt(id.Substring(5, 1)) * 90).ToString();
                            break;
                        // Codes 0460 and 0462 give the same name, model and extended query.
                        case "0462":    // same command structure with 3000
                            RadioState.radio = "FTDX-3000";
                            RadioModel = "FT3000";
                            // Get Extended ID to get rotator start position
                            id = mySendAndReadTo("EX013;");
                            if (id.Length == 6) RotatorStartPostion = (Numeric.ToInt(id.Substring(5, 1)) * 90).ToString();
                            break;
                        // 0582 falls through to the 0583 case, so both codes are handled
                        // identically.
                        case "0582":    // compatible with 1200 commands
                        case "0583":
                            RadioState.radio = "FTDX-1200";
                            RadioModel = "FT1200";
                            // Get Extended ID to get rotator start position
                            id = mySendAndReadTo("EX014;");
                            if (id.Length == 6) RotatorStartPostion = (Numeric.ToInt(id.Substring(5, 1)) * 90).ToString();
                            break;
                        case "0570":
                        case "0670":
                            // Both codes share the FT991 command set; only the displayed name
                            // depends on which code was read.
                            RadioState.radio = (resp2.Substring(2, 4) == "0670") ? "FT-991A" : "FT-991";
                            RadioModel = "FT991";
                            // Clears leftover input so the EX153 reply is not mixed with older
                            // data.
                            com.ReadAllBytes();

                            // Each TrimStart removes every leading copy of one character in turn.
                            // For example, "EX153100" becomes "X153100", then "153100", "53100",
                            // "3100", and finally "100".
                            string ret2 = mySendAndReadTo("EX153;")
                                .TrimStart(new[] { 'E' }).TrimStart(new[] { 'X' }).TrimStart(new[] { '1' }).TrimStart(new[] { '5' }).TrimStart(new[] { '3' });

                            // The new-firmware flag is set only when the trimmed reply has no "?"
                            // and exactly three characters remain; nothing here clears it.
                            if (!ret2.Contains("?") && ret2.Length == 3)
                            {
                                isNew991Firmware = true;
                                RadioState.FlagInfo("Detected new Firmware >= Ver 3");
                            }

                            break;
                        case "0650":
                            RadioState.radio = "FT-891";
                            RadioModel = "FT891";

                            // save original BFO settings
                            OriginalCwBfo = mySendAndReadTo("EX0707;") + ";";
                            OriginalRttyBfo = mySendAndReadTo("EX0812;") + ";";
                            OriginalDataBfo = mySendAndReadTo("EX1011;") + ";";
                            OriginalSsbBfo = mySendAndReadTo("EX1107;") + ";";
                            break;
                        case "0761":
                            RadioState.radio = "FTDX-10";
                            RadioModel = "FT10";
                            break;
                        case "0681":
                            RadioState.radio = "FTDX-101D";
                            RadioModel = "FT101";
                            break;
                        case "0682":
                            RadioState.radio = "FTDX-101MP";
                            RadioModel = "FT101";
                            break;
                        case "0800":
                            RadioState.radio = "FT-710";
                            RadioModel = "FT710";
                            break;
                        // An unrecognised ID still connects: it uses the FT950 command set and
                        // shows the raw code as the radio name.
                        default:  // trap pre-cat radios that may have non unique ID's , set up as FT-950
                            RadioState.FlagInfo("Unable to determine radio model. Model Number returned: " + resp2.Substring(2, 4));
                            RadioState.radio = "ID: " + resp2.Substring(2, 4);
                            RadioModel = "FT950";
                            Thread.Sleep(50);
                            RadioState.FlagInfo("Using FT-950 Commands / Controls");
                            break;

                    }
                }
                else
                {
                    // If the reply does not start with "ID", Connect returns false; a short reply
                    // throws in Substring instead and reaches the catch.
                    RadioState.FlagInfo("Unable to determine radio model. Model Number returned: " + resp2.Substring(2, 4) );
                    return false;
                }
            }
            catch
            {
                RadioState.FlagInfo("Unable to determine radio model");
                return false;
            }
            // The start position is reported only when it is non-empty.
            if (RotatorStartPostion != "") RadioState.FlagInfo("Read rotator start position: " + RotatorStartPostion + " degrees");

            com.ReadAllBytes();	//wipe out any trash
            // isConnected is set before InitDriver and before the thread starts, because the
            // PollingThread loop runs only while it is true.
            RadioState.isConnected = true;

            InitDriver();
            // The receive handler is attached after both AI1 sends, so anything arriving before it
            // is attached is not passed to ParseCommand by com_DataReceived.
            com.Send("AI1;");	//turn AI mode on last
            Thread.Sleep(10);
            com.Send("AI1;");

            // A threshold of 1 raises the event as soon as any byte arrives; the handler then
            // drains every complete reply in the buffer.
            com.ReceivedBytesThreshold = 1; // trigger event after this many bytes
            com.DataReceived += new SerialDataReceivedEventHandler(com_DataReceived);
            // Records the subscription so Disconnect detaches the handler only once.
            _comEventAttached = true;
            // iPoll restarts at 0 for each connection; PollingThread includes it in its
            // poll-failure message.
            iPoll = 0;
            pollRadio = new Thread(() => { PollingThread(); });
            // As a background thread, the poller does not keep the process alive on exit.
            pollRadio.IsBackground = true;
            pollRadio.Start();

            return true;
        }

        private void Disconnect() {
            // The whole teardown runs only while isRunning is true; otherwise Disconnect does
            // nothing.
            if (isRunning) {
                // For the FT-891, the BFO values saved during Connect are written back while the
                // port is still open.
                if (RadioModel == "FT891"){ // restore BFO Values
                    MyComSend(OriginalCwBfo);
                    MyComSend(OriginalRttyBfo);
                    MyComSend(OriginalDataBfo);
                    MyComSend(OriginalSsbBfo);
                }

                // Clearing isRunning first makes the PollingThread loop condition false, so the
                // thread leaves at its next check.
                isRunning = false;

                try {
                    if (com != null) {
                        if (_comEventAttached) {
                            _comEventAttached = false; // We shouldn't throw any data events now, but to be safe...
                            com.DataReceived -= new SerialDataReceivedEventHandler(com_DataReceived);
                        }
                    }
                } catch { }

                // The 200 ms pause lets a handler or poll already in progress finish before the
                // threads are joined.
                Thread.Sleep(200);

                try {
                    if (pollRadio != null && pollRadio.IsAlive) {
                        // Each thread gets up to 200 ms to end by itself before Abort is called;
                        // if anything throws, the field is set to null.
                        if (pollRadio != null && !pollRadio.Join(200)) if (pollRadio != null) pollRadio.Abort();
                    }
                } catch (Exception) {
                    pollRadio = null;
                }

                try {
                    if (pollTransitory != null && pollTransitory.IsAlive) {
                        if (!pollTransitory.Join(200)) if (pollTransitory != null) pollTransitory.Abort();
                    }
                }
                catch (Exception)
                {
                    pollTransitory = null;
                }

                try {
                    // Each timer is disposed and then set to null; the catch also sets all three
                    // to null, so none are kept even if a Dispose throws.
                    if (TimerDisplayMessage != null) TimerDisplayMessage.Dispose();
                    if (TimerFault != null) TimerFault.Dispose();
                    if (TimerExternalTune != null) TimerExternalTune.Dispose();
                    TimerFault = null;
                    TimerExternalTune = null;
                    TimerDisplayMessage = null;
                } catch (Exception) {
                    TimerFault = null;
                    TimerExternalTune = null;
                    TimerDisplayMessage = null;
                }

                if (com != null)
                {
                    try
                    {
                        // com ends up null whether or not Close succeeds, and the com != null
                        // checks in com_DataReceived and PollingThread rely on that.
                        if (com != null && com.IsOpen) com.Close();
                        com = null;
                    }
                    catch (Exception)
                    {
                        com = null;
                    }
                }

                // isConnected is cleared last, after the threads, timers and port have been dealt
                // with.
                if (RadioState != null) RadioState.isConnected = false;
            }
        }
        /// <summary>
        /// Stops only the main poller: it does not join the thread or change isRunning, ignores any
        /// exception from Abort, and always sets the field to null.
        /// </summary>
        private void KillPolling() {
            if (pollRadio != null) {
                try {
                    pollRadio.Abort(); // ensure no threads left open
                }
                catch (Exception) {     // if the thread wasnt open, it will have already been discarded, catch that and do nothing
                }
                pollRadio = null;
            }
        }
        #endregion

        //------------------------------------------------------------------------------------------------------
        // Threads
        //------------------------------------------------------------------------------------------------------
        #region Threads

        private void PollingThread() {
            // The loop continues while isRunning is true, RadioState exists and it reports
            // connected; localIsRunning is refreshed from isRunning on every pass.
            bool localIsRunning = isRunning;
            while (isRunning && RadioState != null && RadioState.isConnected) {

                localIsRunning = isRunning;
                if (!localIsRunning) break;

                // When the PWR button state is "0", the loop only checks for power-on, about once
                // a second; otherwise it polls normally.
                if (RadioState.button.ContainsKey("PWR") && RadioState.button["PWR"] == "0") {   // Watching for power up - very slow rate
                    if (isRunning && RadioState != null && RadioSetState != null && com != null && com.IsOpen) {
                        // Only poll for power on
                        lock (_powerlock) {
                            com.ReadAllBytes();
                            if (com.SendAndReadTo("PS;", ";", 900).Contains("PS1")) {  // Radio turned on?
                                _lastPwrButn = DateTime.Now - TimeSpan.FromSeconds(31); // Overcome stale data on radio.
                                RadioState.FlagInfo("Detected radio being turned on...");
                                SetButnPWR(true);
                            }
                            else {
                                // Radio still off
                                if (RadioState.frequency != "PWROFF" && _ignorePoll) {
                                    RadioState.frequency = "PWROFF";
                                    RadioState.FlagDirty("frequency");
                                }
                            }
                        }
                    }
                    else {
                        // A missing state object or a closed port skips the one-second wait; the
                        // loop still continues for as long as its own condition holds.
                        localIsRunning = false;
                    }
                    // Waits up to 10 × 100 ms = 1 s between power checks, and stops early as soon
                    // as isRunning clears.
                    for (int i = 0; localIsRunning && isRunning && i < 10; i++) {
                        Thread.Sleep(100);
                    }
                }
                else {
                    // While _ignorePoll is set, no poll is sent, and the loop only sleeps 50 ms
                    // per pass.
                    if (!_ignorePoll) {
                        if (RadioState != null && RadioSetState != null && com != null && com.IsOpen) {
                            try {
                                // After 5 s with no successfully parsed reply, a warning is
                                // raised. Resetting LastDataReceived means the warning repeats at
                                // most once every 5 s.
                                if (DateTime.Now - LastDataReceived > TimeSpan.FromSeconds(5)) {
                                    RadioState.FlagWarning("Radio not responding. Check radio connection.");
                                    LastDataReceived = DateTime.Now;
                                }
                                Poll();
                            }
                            catch (Exception ex) {
                                // An exception from Poll is logged with iPoll, and the loop keeps
                                // running.
                                RadioState.FlagError("Unable to Poll Radio, iPoll: " + iPoll.ToString() + " | Exception: " + ex.Message);
                                // Do not give up!
                            }
                        }
                        else {
                            localIsRunning = false;
                        }
                    }
                }
                if (localIsRunning) localIsRunning = isRunning;
                // The 50 ms sleep on every pass limits normal polling to about 20 Poll calls a
                // second, plus the time each Poll takes.
                System.Threading.Thread.Sleep(50);
            }
            // The field is cleared when the loop ends, whether it ended through Disconnect or lost
            // connection state.
            pollRadio = null;
        }



        /// <summary>
        /// SerialPort raises this event on a secondary thread. _sendPollLock keeps parsing from
        /// running at the same time as SetSlider sends.
        /// </summary>
        private void com_DataReceived(object sender, SerialDataReceivedEventArgs e) {

            if (com != null) {
                lock (_sendPollLock) {
                    try {
                        // Each ReadTo returns one reply without its ';'. For example, buffered
                        // "PS1;ID0362;" gives "PS1" and then "ID0362", and each is parsed in turn.
                        while (com != null && com.BytesToRead > 0) {  // Whatever the responses are, read them all
                                                                      // Some radio respond conditionally.
                            if (com != null) {
                                string s;
                                s = com.ReadTo(";");

                                // Replies containing "?" or two characters or fewer are dropped
                                // without updating LastDataReceived; "PS1", at three characters,
                                // passes.
                                if (!s.Contains("?") && s.Length > 2) {

                                    try {
                                        ParseCommand(s);
                                        LastDataReceived = DateTime.Now;
                                    }
                                    catch (Exception ex) {
                                        // A parse failure is logged together with the reply that
                                        // caused it, and draining continues with the next reply.
                                        RadioState.FlagInfo("Exception :" + ex.Message + " | Command -->" + s);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception) {     // if com port, it will have already been discarded, catch that and do nothing
                        // A read failure, such as a timeout or a closed port, abandons the
                        // remaining bytes but still sets dataRecvd.
                        dataRecvd = true;
                    }

                    dataRecvd = true;   // Each thread must observe this boolean before sending another poll request
                }
            }
        }

        #endregion
    }
}
