/*
 * Turns client control changes (sliders, messages, buttons and dropdowns) into Kenwood-style CAT
 * command strings sent through myComSend. It reads and updates the shared RadioState dictionaries
 * and flags entries dirty so the changes reach clients. Many setters branch on RadioState.radio to
 * pick a model-specific command. Toggle setters often follow the write with a 100 ms pause and a
 * query, so the radio reports the value it took. The transmit, tune, power and keyer handlers
 * share fields such as TxFromClient, _orgPa/_orgPower/_orgMode, _currFR/_currFT, _powerup,
 * _ignorePoll and the _ky fields. Several of them refuse to send while the Test button is set.
 */
using System;
using System.IO.Ports;
using System.Threading;

namespace IXVALIN
{
    public partial class Kenwood : IDisposable
    {
        /// <summary>
        /// Applies a slider change from a client. While the radio is powered off, no command goes
        /// out; instead the "Faults" message is set and flagged so clients show it. Data must pass
        /// Numeric.IsNumeric before any dispatch. Each known slider name then maps to its own
        /// setter, which receives the integer value.
        /// </summary>
        private void SetSlider(string Name, string Data)
        {
            if (this.IsPoweredOff == true)
            {
                RadioState.message["Faults"] = "PWR is OFF";
                RadioState.FlagDirtyMessage("Faults");
                return;
            }

            if (Numeric.IsNumeric(Data))
            {
                switch (Name)
                {
                    case "AF Gain": SetSldrAfGain(Numeric.ToInt(Data)); break;
                    case "CW Filter Width": SetSldrFilterWidth(Numeric.ToInt(Data)); break;
                    case "CW Speed": SetSldrCWSpeed(Numeric.ToInt(Data)); break;
                    case "DSP Low Cut-Off": SetSldrDSPLow(Numeric.ToInt(Data)); break;
                    case "DSP High Cut-Off": SetSldrDSPHigh(Numeric.ToInt(Data)); break;
                    case "Fltr Width": SetSldrFltrWidth(Numeric.ToInt(Data)); break;
                    case "FC Shift": SetSldrFCShift(Numeric.ToInt(Data)); break;
                    case "High Cut": SetSldrHighCut(Numeric.ToInt(Data)); break;
                    case "IF Shift": SetSldrIfShift(Numeric.ToInt(Data)); break;
                    case "Low Cut": SetSldrLowCut(Numeric.ToInt(Data)); break;
                    // Mic Gain skips the integer setter and sends the raw text left-padded to
                    // three characters. For example, "5" becomes "MG005;", while "120" goes out
                    // unchanged as "MG120;".
                    case "Mic Gain": myComSend("MG" + Data.PadLeft(3, '0') + ";"); break;
                    case "Monitor Level": SetSldrMonitorLevel(Numeric.ToInt(Data)); break;
                    case "MNF Freq": SetSldrManualNotch(Numeric.ToInt(Data)); break;
                    case "NR Level": SetSldrNRLevel(Numeric.ToInt(Data)); break;
                    case "Proc Out": SetSldrProcOut(Numeric.ToInt(Data)); break;
                    case "RF Gain": SetSldrRfGain(Numeric.ToInt(Data)); break;
                    case "RF Power": SetSldrRfPower(Numeric.ToInt(Data)); break;
                    case "Slope High": SetSldrSlopeHigh(Numeric.ToInt(Data)); break;
                    case "Slope Low": SetSldrSlopeLow(Numeric.ToInt(Data)); break;
                    case "Squelch": SetSldrSquelch(Numeric.ToInt(Data)); break;
                    case "Sub Squelch": SetSldrSubSquelch(Numeric.ToInt(Data)); break;
                    case "Proc In": SetSldrProcIn(Numeric.ToInt(Data)); break;

                    // An unlisted name produces a warning only; nothing is sent to the radio.
                    default:
                        RadioState.FlagWarning("Invalid slider (" + Name + ") ignored by radio driver.");
                        break;
                }
            }
            else
            {
                // Non-numeric data for any slider name, known or not, ends here with a warning and
                // no command.
                RadioState.FlagWarning("Invalid slider data (" + Data + ") ignored by radio driver.");
            }
        }

        /// <summary>
        /// Routes a text message by name, behind the same power-off guard as SetSlider. "CW" text
        /// goes to SetMsgCW, "Decoder" is accepted with no action and no warning, and any other
        /// name only raises a warning.
        /// </summary>
        private void SetMessage(string Name, string Data)
        {
            if (this.IsPoweredOff == true)
            {
                RadioState.message["Faults"] = "PWR is OFF";
                RadioState.FlagDirtyMessage("Faults");
                return;
            }

            switch (Name)
            {
                case "CW": SetMsgCW(Data); break;
                case "Decoder": break;

                default:
                    RadioState.FlagWarning("Invalid message (" + Name + ") ignored by radio driver.");
                    break;
            }
        }


        /// <summary>
        /// Accepts data only if it is numeric and strictly between 30000 and 1300000000. So 30000
        /// itself is rejected, 30001 passes, and 1300000000 is rejected.
        /// </summary>
        private bool IsSafeFrequency(string data)
        {
            //make sure the frequency is in allowable amounts
            int iFreq = Numeric.ToInt(data);
            if (Numeric.IsNumeric(data) && (iFreq < 1300000000 && iFreq > 30000))
                return true;
            else return false;
        }

        /// <summary>
        /// Writes a frequency to whichever VFO the client treats as "A". When the "A / B" button
        /// reads "1", the roles are swapped and the value goes out with FB instead of FA. Without
        /// that button, FA is always used.
        /// </summary>
        private void SetFreqA(string data)
        {
            if (IsSafeFrequency(data)) 
            {

                // Left-pads to the 11 digits the FA/FB commands carry. For example, "14074000" (8
                // characters) gains three zeros and becomes "00014074000". Input of 11 or more
                // characters is left as it is.
                for (int i = data.Length; i < 11; i++) data = "0" + data;
                if (RadioState.button.ContainsKey("A / B"))
                {
                    if (RadioState.button["A / B"] == "1")
                    {
                        myComSend("FB" + data + ";");
                    }
                    else
                    {
                        myComSend("FA" + data + ";");
                    }
                }
                else
                {
                    myComSend("FA" + data + ";");
                }
            }
            else
                RadioState.FlagWarning("Invalid frequency (" + data + ") ignored by radio driver.");
        }

        /// <summary>
        /// Mirror image of SetFreqA: it normally uses FB but switches to FA when "A / B" is "1".
        /// For the same button state, the two setters therefore always address opposite VFOs.
        /// </summary>
        private void SetFreqB(string data)
        {
            if (IsSafeFrequency(data))
            {
                for (int i = data.Length; i < 11; i++) data = "0" + data;
                if (RadioState.button.ContainsKey("A / B"))
                {
                    if (RadioState.button["A / B"] == "1")
                    {

                        myComSend("FA" + data + ";");
                    }
                    else
                    {

                        myComSend("FB" + data + ";");
                    }
                }
                else
                {
                    myComSend("FB" + data + ";");
                }

            }
            else
                RadioState.FlagWarning("Invalid frequency (" + data + ") ignored by radio driver.");
        }


        /// <summary>
        /// Keys with TX; or unkeys with RX; only while the Test button is "0". TxFromClient records
        /// the client's request before the command goes out. Unlike SetButnTXd and SetButnTXs, this
        /// method does not touch the stored "TX" button state.
        /// </summary>
        private void SetButnTX(bool data)
        {
            if (RadioState.button["Test"] == "0")
            {
                if (data)
                {
                    TxFromClient = true;
                    myComSend("TX;");
                }
                else
                {
                    TxFromClient = false;
                    myComSend("RX;");
                }
            }
        }
        /// <summary>.</summary>
        /// <remarks>TX using Data Sub-Jack function is to be used where Voice TX is not allowed by band plan, but CW and DATA modes are allowed (for example 30m band)
        /// When this command is used to TX the Radio remains in its original VFO, Mode and Filter  and provides a audio signal from the mix/av out port.
        /// The radio mode does not have to be set to DATA USB because the data module internally changes the mode to USB and changes filtering to a wider bandpass and changes DSP to allow TX and RX of wider bandwidth digital signal.
        /// Data should come into the radio via the DATA Audio input jack on the rear of the radio. </remarks>
        private void SetButnTXd(bool data)
        {
            // Keeps the stored "TX" button in step with the request. It is flagged dirty only when
            // the value actually changes, so a repeated request sends no update to clients. This
            // sync happens even in Test mode, where the radio command below is skipped.
            if (RadioState.button["TX"] != Numeric.FromBool(data).ToString())
            {
                RadioState.button["TX"] = Numeric.FromBool(data).ToString();
                RadioState.FlagDirtyButton("TX");
            }
            if (RadioState.button["Test"] == "0")
            {
                // TX1; selects the data-jack transmit described in the remarks, and RX; ends it
                // the same way the other transmit buttons do.
                if (data)
                {
                    TxFromClient = true;
                    myComSend("TX1;");
                }
                else
                {
                    TxFromClient = false;
                    myComSend("RX;");
                }
            }
        }
        /// <summary>.</summary>
        /// <remarks>TX using Front Microphone input Jack
        /// This function is only for CW Keying.</remarks>
        private void SetButnTXs(bool data)
        {
            // Performs the same "TX" button sync as SetButnTXd, but keys with TX2; and leaves
            // TxFromClient unchanged.
            if (RadioState.button["TX"] != Numeric.FromBool(data).ToString())
            {
                RadioState.button["TX"] = Numeric.FromBool(data).ToString();
                RadioState.FlagDirtyButton("TX");
            }
            if (RadioState.button["Test"] == "0")
            {
                if (data) myComSend("TX2;");
                else myComSend("RX;");
            }
        }

        /// <summary>
        /// Start a tune transmission, then stop it upon request.
        /// </summary>
        /// <param name="data">TRUE to turn on, FALSE to turnoff</param>
        /// <param name="_breakKeyLine"> TRUE will also switch the PA off while tuning and restore it afterwards</param>
        private void SetButnTXt(bool data, bool _breakKeyLine)
        {
            // A start request while Test is anything other than "0" does not start tuning; it
            // falls through to the stop branch below and behaves as a stop.
            if (data && RadioState.button["Test"] == "0")
            {
                switch (RadioState.radio)
                {
                    case "TS-590":
                    case "TS-480":
                        // On TS-590 and TS-480, the PA setting is saved in _orgPa and switched off
                        // before keying, but only when a "PA" button exists and _breakKeyLine is
                        // true. The stored PA state is also set to "0" locally and flagged, so
                        // clients see the change at once.
                        BreakKeyLine = _breakKeyLine;
                        if (RadioState.button.ContainsKey("PA") & _breakKeyLine)
                        {
                            _orgPa = RadioState.button["PA"];
                            SetButnPA(false);
                            RadioState.button["PA"] = "0";
                            RadioState.FlagDirtyButton("PA");
                        }
                        myComSend("TX2;");
                        break;
                    case "TS-2000":
                    case "TS-870":
                    case "TS-570":
                        // On these models, the current RF Power slider and Mode dropdown are saved
                        // for the stop branch to restore. Power and mode are then set by command
                        // and read back with PC;MD;, and only after that is TX; sent. The 50 ms
                        // pauses space out the commands, so keying starts about 150 ms after the
                        // first one.
                        _orgPower = RadioState.slider["RF Power"];
                        _orgMode = RadioState.dropdown["Mode"];
                        // Set
                        myComSend("PC020;");
                        Thread.Sleep(50);
                        myComSend("MD6;");
                        Thread.Sleep(50);
                        myComSend("PC;MD;");
                        Thread.Sleep(50);
                        myComSend("TX;");
                        break;
                    default:

                        break;
                }
                // For every model, including those with no command in the switch, the method
                // resets _lastHighSwr to now, marks manual tuning, and arms TimerTXtButn. The
                // timer fires 30 seconds from now and every 30 seconds after that.
                _lastHighSwr = DateTime.Now;
                _isManualTuning = true;
                TimerTXtButn.Change(TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
            }
            else
            {
                switch (RadioState.radio)
                {
                    case "TS-590":
                    case "TS-480":
                        myComSend("RX;");
                        // The PA restore tests the _breakKeyLine passed to this stop call, not the
                        // one from the start call, so _orgPa is put back only when the stop also
                        // passes true.
                        if (RadioState.button.ContainsKey("PA") & _breakKeyLine)
                        {
                            SetButnPA(Numeric.ToBool(_orgPa));
                            RadioState.button["PA"] = _orgPa;
                            RadioState.FlagDirtyButton("PA");
                        }
                        break;
                    case "TS-2000":
                    case "TS-870":
                    case "TS-570":
                        myComSend("RX;");
                        // The restore uses the _orgPower and _orgMode saved when tuning started.
                        // SetDpdwMode refuses to act while Lock is "1", in which case the mode
                        // stays as it was set for tuning.
                        if (!Numeric.ToBool(RadioState.button["Test"])) // If this is in TEST mode do not change power and mode
                        {
                            Thread.Sleep(50); // Allow Power supply to complete the TX cycle.
                            // Set 
                            SetSldrRfPower(Numeric.ToInt(_orgPower));
                            Thread.Sleep(50);
                            SetDpdwMode(_orgMode);
                            myComSend("PC;MD;");// Force an update
                            Thread.Sleep(50);
                        }
                        break;
                    default:
                        break;
                }
                // Clears the tuning flag and disarms TimerTXtButn by giving Timeout.Infinite for
                // both the due time and the period.
                _isManualTuning = false;
                TimerTXtButn.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            }
        }

        /// <summary>
        /// Starts or stops the antenna tuner unless Test is "1". When an "Auto Tune" dropdown
        /// exists, its setting decides the command, with "Off" replaced by "TX Only" so that
        /// pressing Tune still starts a tune. Without the dropdown, AC111; is sent directly.
        /// Releasing the button always sends AC000;.
        /// </summary>
        private void SetButnTune(bool data)
        {
            if (RadioState.button["Test"] != "1")
            {
                if (data)
                {
                    if (RadioState.dropdown.ContainsKey("Auto Tune"))
                    {
                        if (RadioState.dropdown["Auto Tune"] != "Off")
                            SetDpdwAutoTune(RadioState.dropdown["Auto Tune"]);
                        else
                            SetDpdwAutoTune("TX Only");
                    }
                    else
                    {
                        myComSend("AC111;");
                    }
                }
                else
                {
                    myComSend("AC000;");
                }
            }
        }

        /// <summary>
        /// Powers the radio on or off. The _powerup check sits outside the lock, so a call made
        /// while a power-up is running returns at once instead of waiting. _powerLock serializes
        /// everything else. Nothing happens when RadioState has no "PWR" button.
        /// </summary>
        private void SetButnPWR(bool data)
        {
            if (_powerup)
                return;

            lock (_powerLock)
            {
                if (RadioState.button.ContainsKey("PWR"))
                {
                    if (data && RadioState.button["PWR"] == "0")
                    {
                        // Power-on path. _ignorePoll is raised and the DataReceived handler
                        // detached, so the synchronous reads below receive the radio's replies
                        // directly. _comEventAttached tracks the handler, so it is never removed
                        // or added twice.
                        _ignorePoll = true;
                        _powerup = true;

                        if (_comEventAttached == true)
                        {
                            _comEventAttached = false;
                            com.DataReceived -= new SerialDataReceivedEventHandler(com_DataReceived);
                        }

                        RadioState.frequency = "PWR ON";
                        RadioState.FlagDirty("frequency");
                        RadioState.FlagInfo("Turning Radio On");

                        // Handshaking is switched off while the radio is woken, and three bare ";"
                        // with short gaps come before PS1;. Adding up the sleeps, about 6.7
                        // seconds pass before the first read, or 6.9 seconds when RTS handshaking
                        // has to be restored.
                        com.Handshake = System.IO.Ports.Handshake.None;                        
                        Thread.Sleep(100);
                        myComSend(";");
                        Thread.Sleep(50);
                        myComSend(";");
                        Thread.Sleep(50); 
                        myComSend(";");

                        Thread.Sleep(500);
                        myComSend("PS1;");

                        RadioState.FlagInfo("Waiting 6 seconds for radio to power on...");
                        Thread.Sleep(6000);
                        if (_handshakingRequired == true)
                        {
                            com.Handshake = System.IO.Ports.Handshake.RequestToSend;
                            Thread.Sleep(200);
                        }

                        // The input buffer is drained and FA; is asked twice; only the second
                        // trimmed reply is kept. Any non-empty reply counts as the radio being on,
                        // even if ParseFA rejects it. In that case the frequency display keeps
                        // showing "PWR ON".
                        myComReadAllBytes();
                        string FA = myComSendAndReadTo("FA;", ";").Trim();

                        myComReadAllBytes();
                        FA = myComSendAndReadTo("FA;", ";").Trim();

                        if (FA.Length > 0)
                        {
                            string Freq;
                            if (ParseFA(FA, out Freq))
                            {
                                RadioState.frequency = Freq;
                                RadioState.FlagDirty("frequency");

                            }

                            // On success, the handler is reattached, polling resumes, PWR is set
                            // to "1" and _powerup is cleared, so the button accepts the next
                            // request.
                            if (_comEventAttached == false)
                            {
                                com.DataReceived += new SerialDataReceivedEventHandler(com_DataReceived);
                                _comEventAttached = true;
                            }

                            _ignorePoll = false;

                            RadioState.FlagInfo("Done.");
                            RadioState.button["PWR"] = "1";
                            RadioState.FlagDirtyButton("PWR");
                            _powerup = false;
                        }
                        else
                        {
                            // On failure, handshaking returns to none, PWR stays "0" and a fault
                            // message is posted. In this path the handler stays detached and
                            // _ignorePoll stays true. _powerup is still cleared, so another
                            // attempt can start.
                            com.Handshake = System.IO.Ports.Handshake.None;

                            RadioState.FlagInfo("Radio failed to turn on.");
                            RadioState.frequency = "PWROFF";
                            RadioState.FlagDirty("frequency");

                            RadioState.button["PWR"] = "0";
                            RadioState.FlagDirtyButton("PWR");

                            RadioState.message["Faults"] = "Failed to PWR On.";
                            RadioState.FlagDirtyMessage("Faults");

                            _powerup = false;
                        }
                    }
                    else if (!data && RadioState.button["PWR"] == "1")
                    {
                        // Power-off path. Polling is suppressed and the handler detached before
                        // the PS command, for the reason in the comment below.
                        _ignorePoll = true;

                        // De-Attach this or after PS0, it will be flooded by outstanding data in the buffer, and just hang there for a long time.
                        if (_comEventAttached == true)
                        {
                            _comEventAttached = false;
                            com.DataReceived -= new SerialDataReceivedEventHandler(com_DataReceived);
                        }

                        RadioState.FlagInfo("Turning Radio Off");

                        myComReadAllBytes();
                        // TS-590 and TS-480 get PS9;, and every other model gets PS0;. The input
                        // buffer is drained before and after the command. A one-second pause then
                        // precedes marking PWR "0" and the display "PWROFF". _ignorePoll is left
                        // true afterwards.
                        switch (RadioState.radio)
                        {
                            case "TS-590":
                            case "TS-480":
                                myComSend("PS9;");
                                break;
                            default:
                                myComSend("PS0;");
                                break;
                        }
                        myComReadAllBytes();

                        System.Threading.Thread.Sleep(1000);
                        


                        RadioState.button["PWR"] = "0";
                        RadioState.FlagDirtyButton("PWR");
                        RadioState.frequency = "PWROFF";
                        RadioState.FlagDirty("frequency");
                    }
                    else
                    {
                        // Reached when the request matches the current state (on while "1", off
                        // while "0"), or when PWR holds any other value.
                        RadioState.message["Faults"] = "PWR button ignored, radio not ready.";
                        RadioState.FlagDirtyMessage("Faults");
                    }
                }
            }
        }

        /// <summary>
        /// Selects VFO A or B. With Split on, data is ignored and both the receive (FR) and
        /// transmit (FT) selections flip from their cached values, which keeps split working across
        /// the swap. For example, FR "0" and FT "1" send "FR1;FT0;" and those values are cached.
        /// With Split off, both selections follow data.
        /// </summary>
        private void SetButnVFOAB(bool data)
        {
            if (RadioState.button.ContainsKey("Split"))
            {
                if (RadioState.button["Split"] == "1")
                {
                    myComSend("FR" + Numeric.FromBool(!Numeric.ToBool(_currFR)) + ";" +
                        "FT" + Numeric.FromBool(!Numeric.ToBool(_currFT)) + ";");
                    _currFR = Numeric.FromBool(!Numeric.ToBool(_currFR));
                    _currFT = Numeric.FromBool(!Numeric.ToBool(_currFT));
                }
                else
                {
                    // The TS-590 branch and the default branch send the same commands and cache
                    // the same values here.
                    switch (RadioState.radio)
                    {
                        case "TS-590":
                            if (data)
                            {
                                myComSend("FR1;FT1;");
                                _currFR = "1";
                                _currFT = "1";
                            }
                            else
                            {
                                myComSend("FR0;FT0;");
                                _currFR = "0";
                                _currFT = "0";
                            }
                            break;
                        default:
                            if (data == false)
                            {
                                myComSend("FR0;FT0;");
                                _currFR = "0";
                                _currFT = "0";
                            }
                            else
                            {
                                myComSend("FR1;FT1;");
                                _currFR = "1";
                                _currFT = "1";
                            }
                            break;
                    }
                }
            }
            else
            {
                // Without a "Split" button, TS-590 sends only FR but caches both FR and FT as the
                // same value; other models set both.
                switch (RadioState.radio)
                {
                    case "TS-590":
                        if (data == true)
                        {
                            myComSend("FR1;");
                            _currFR = "1";
                            _currFT = "1";
                        }
                        else
                        {
                            myComSend("FR0;");
                            _currFR = "0";
                            _currFT = "0";
                        }
                        break;
                    default:
                        if (data == false)
                        {
                            myComSend("FR0;FT0;");
                            _currFR = "0";
                            _currFT = "0";
                        }
                        else
                        {
                            myComSend("FR1;FT1;");
                            _currFR = "1";
                            _currFT = "1";
                        }
                        break;
                }
            }
            // Poll
            Thread.Sleep(100);
            // After a 100 ms pause, the method queries both frequencies and both selections so the
            // radio reports them back.
            myComSend("FA;FB;FR;FT;");
        }

        /// <summary>
        /// One button to make both vfo's the same
        /// </summary>
        private void SetButnEqualVFO()
        {
            // "VV" makes A=B
            switch (RadioState.radio)
            {
                case "TS-480":
                case "TS-590":
                    myComSend("VV;");
                    break;
                // Models other than TS-480 and TS-590 copy the stored RadioState.frequency into
                // VFO B with FB, padded to 11 digits. The result is therefore only as current as
                // that stored value.
                default:
                    myComSend("FB" + RadioState.frequency.PadLeft(11,'0') + ";");
                    break;
            }
            // Both frequencies are queried afterwards, whichever branch ran.
            myComSend("FA;FB;");
        }

        /// <summary>
        /// Sends CA followed by whatever Numeric.FromBool returns for data, with no model check and
        /// no read-back query.
        /// </summary>
        private void SetButnCwT(bool data)
        {
            myComSend("CA" + Numeric.FromBool(data) + ";");
        }

        /// <summary>
        /// Switches the power amplifier through a model-specific EX menu command. The TS-590 uses a
        /// different menu command when is590SG is true. Models not listed receive no command.
        /// SetButnTXt calls this method to drop and restore the PA around tuning.
        /// </summary>
        private void SetButnPA(bool data)
        {
            switch (RadioState.radio)
            {
                case "TS-2000":
                    if (data)
                        myComSend("EX02801002;");
                    else
                        myComSend("EX02801000;");
                    break;
                case "TS-480":
                    if (data)
                        myComSend("EX02800002;");
                    else
                        myComSend("EX02800000;");
                    break;
                case "TS-590":
                    if (is590SG == false)
                    {
                        if (data)
                            myComSend("EX05300002;"); // set PA on
                        else
                            myComSend("EX05300000;"); // set PA off
                    }
                    else
                    {
                        if (data)
                            myComSend("EX05900002;");
                        else
                            myComSend("EX05900000;");
                    }
                    break;
            }
        }

        /// <summary>
        /// Sets the receive antenna: TS-2000 uses an EX menu command and TS-590 uses AN. Other
        /// models receive nothing.
        /// </summary>
        private void SetButnRXAnt(bool data)
        {
            switch (RadioState.radio)
            {
                case "TS-2000":
                    if (data)
                        myComSend("EX01800001;");
                    else
                        myComSend("EX01800000;");
                    break;
                case "TS-590":
                    if (data)
                        myComSend("AN919;");
                    else
                        myComSend("AN909;");
                    break;
            }
        }
        /// <summary>
        /// Sends RX0; and also feeds the same string to ParseCommand, so local state is updated at
        /// once rather than from a reply. The data argument is ignored.
        /// </summary>
        private void SetButnMain(bool data)
        {
            myComSend("RX0;");
            ParseCommand("RX0;");
        }
        /// <summary>
        /// Same as SetButnMain, but for RX1;. The data argument is ignored here too.
        /// </summary>
        private void SetButnSub(bool data)
        {
            myComSend("RX1;");
            ParseCommand("RX1;");
        }
        /// <summary>
        /// Sends RA01; or RA00;, with no pause or query afterwards, unlike the toggles further
        /// down.
        /// </summary>
        private void SetButnATT(bool data)
        {
            if (data)
            {
                myComSend("RA01;");
            }
            else
            {
                myComSend("RA00;");
            }
        }
        private void SetButnPreAmp(bool data)
        {
            if (data)
            {
                myComSend("PA1;");
            }
            else
            {
                myComSend("PA0;");
            }
        }
        private void SetButnAIP(bool data)
        {
            if (data)
            {
                myComSend("MX1;");// Xmit auto ip on
            }
            else
            {
                myComSend("MX0;");
            }
        }
        /// <summary>
        /// Sets the value, waits 100 ms, then queries BC; so the radio reports the setting it took.
        /// SetButnBC and SetButnBC1 send identical commands.
        /// </summary>
        private void SetButnBC(bool data)
        {
            if (data)
            {
                myComSend("BC1;");
            }
            else
            {
                myComSend("BC0;");
            }
            Thread.Sleep(100);
            myComSend("BC;");
        }
        private void SetButnBC1(bool data)
        {
            if (data)
            {
                myComSend("BC1;");
            }
            else
            {
                myComSend("BC0;");
            }
            Thread.Sleep(100);
            myComSend("BC;");

        }
        /// <summary>
        /// The on state sends BC2; instead of BC1;. Off is BC0; for all three beat-cancel buttons.
        /// </summary>
        private void SetButnBC2(bool data)
        {
            if (data)
            {
                myComSend("BC2;");
            }
            else
            {
                myComSend("BC0;");
            }
            Thread.Sleep(100);
            myComSend("BC;");
        }

        /// <summary>
        /// DNL1, DNL2 and DNL3 send DL1 followed by 00, 01 or 02. Off is DL000; for all three,
        /// followed by the usual 100 ms pause and a DL; query.
        /// </summary>
        private void SetButnDNL1(bool data)
        {
            if (data)
            {
                myComSend("DL100;");
            }
            else
            {
                myComSend("DL000;");
            }
            Thread.Sleep(100);
            myComSend("DL;");
        }
        private void SetButnDNL2(bool data)
        {
            if (data)
            {
                myComSend("DL101;");
            }
            else
            {
                myComSend("DL000;");
            }
            Thread.Sleep(100);
            myComSend("DL;");
        }
        private void SetButnDNL3(bool data)
        {
            if (data)
            {
                myComSend("DL102;");
            }
            else
            {
                myComSend("DL000;");
            }
            Thread.Sleep(100);
            myComSend("DL;");
        }
        /// <summary>
        /// TS-590, TS-480 and TS-2000 take the two-digit LK form (LK10;/LK00;); other models take
        /// one digit. Every model gets the LK; read-back query.
        /// </summary>
        private void SetButnLock(bool data)
        {
            switch (RadioState.radio)
            {
                case "TS-590":
                case "TS-480":
                case "TS-2000":
                    if (data)
                    {
                        myComSend("LK10;");
                    }
                    else
                    {
                        myComSend("LK00;");
                    }
                    break;
                default:
                    if (data)
                    {
                        myComSend("LK1;");
                    }
                    else
                    {
                        myComSend("LK0;");
                    }
                    break;
            }
            Thread.Sleep(100);
            myComSend("LK;");
        }
        /// <summary>
        /// SetButnNB and SetButnNB1 are identical. SetButnNB2 differs only in sending NB2; when on.
        /// </summary>
        private void SetButnNB(bool data)
        {
            if (data)
            {
                myComSend("NB1;");
            }
            else
            {
                myComSend("NB0;");
            }
            Thread.Sleep(100);
            myComSend("NB;");
        }
        private void SetButnNB1(bool data)
        {
            if (data)
            {
                myComSend("NB1;");
            }
            else
            {
                myComSend("NB0;");
            }
            Thread.Sleep(100);
            myComSend("NB;");
        }
        private void SetButnNB2(bool data)
        {
            if (data)
            {
                myComSend("NB2;");
            }
            else
            {
                myComSend("NB0;");
            }
            Thread.Sleep(100);
            myComSend("NB;");
        }

        /// <summary>
        /// On TS-590, the auto notch sends NT10; and the manual notch NT20;, with NT00; turning
        /// either off. On other models both buttons send NT1;/NT0;, so there the two give the same
        /// result.
        /// </summary>
        private void SetButnNotch(bool data)
        {
            switch (RadioState.radio)
            {
                case "TS-590":
                    if (data)
                    {
                        myComSend("NT10;");
                    }
                    else
                    {
                        myComSend("NT00;");
                    }
                    break;
                default:
                    if (data)
                    {
                        myComSend("NT1;");
                    }
                    else
                    {
                        myComSend("NT0;");
                    }
                    break;
            }
            Thread.Sleep(100);
            myComSend("NT;");
        }
        private void SetButnManualNotch(bool data)
        {
            switch (RadioState.radio)
            {
                case "TS-590":
                    if (data)
                    {
                        myComSend("NT20;");
                    }
                    else
                    {
                        myComSend("NT00;");
                    }
                    break;
                default:
                    if (data)
                    {
                        myComSend("NT1;");
                    }
                    else
                    {
                        myComSend("NT0;");
                    }
                    break;
            }
            Thread.Sleep(100);
            myComSend("NT;");
        }

        /// <summary>
        /// SetButnNR only toggles NR1;/NR0; and queries NR;. The numbered variants below also query
        /// the level.
        /// </summary>
        private void SetButnNR(bool data)
        {
            if (data)
            {
                myComSend("NR1;");
            }
            else
            {
                myComSend("NR0;");
            }
            Thread.Sleep(100);
            myComSend("NR;");
        }
        /// <summary>
        /// Like SetButnNR, but when "NR Level" is in RadioState.sliders it also sends RL; so the
        /// level is read back along with the new mode.
        /// </summary>
        private void SetButnNR1(bool data)
        {
            if (data)
            {
                myComSend("NR1;");
            }
            else
            {
                myComSend("NR0;");
            }
            Thread.Sleep(100);
            myComSend("NR;");
            if (RadioState.sliders.Contains("NR Level"))
                myComSend("RL;");
        }
        /// <summary>
        /// Same as SetButnNR1 but turns on with NR2;.
        /// </summary>
        private void SetButnNR2(bool data)
        {
            if (data)
            {
                myComSend("NR2;");
            }
            else
            {
                myComSend("NR0;");
            }
            Thread.Sleep(100);
            myComSend("NR;");
            if (RadioState.sliders.Contains("NR Level"))
                myComSend("RL;");
        }
        /// <summary>
        /// When "A / B" is "1" (B selected), split means receive on B and transmit on A (FR1;FT0;),
        /// and turning split off puts both on B. Otherwise split receives on A and transmits on B,
        /// and off puts both on A. A missing "A / B" button behaves as if A were selected.
        /// </summary>
        private void SetButnSplit(bool data)
        {
            if (RadioState.button.ContainsKey("A / B"))
            {
                if ("1" == RadioState.button["A / B"])
                {
                    if (data)
                    {
                        myComSend("FR1;FT0;");
                    }
                    else
                    {
                        myComSend("FR1;FT1;");
                    }
                }
                else
                {
                    if (data)
                    {
                        myComSend("FR0;FT1;");
                    }
                    else
                    {
                        myComSend("FR0;FT0;");
                    }
                }
            }
            else
            {
                if (data)
                {
                    myComSend("FR0;FT1;");
                }
                else
                {
                    myComSend("FR0;FT0;");
                }
            }
        }

        /// <summary>
        /// Acts only when the mode name contains "FM". TEN sends TO1;CT0; and TSQL sends TO1;CT1;.
        /// Turning either one off sends TO0;CT0;, which clears both. In any other mode, a fault
        /// message naming that mode is posted instead.
        /// </summary>
        private void SetButnTEN(bool data)
        {
            if (RadioState.dropdown["Mode"].Contains("FM"))
            {
                if (data)
                    myComSend("TO1;CT0;");
                else
                    myComSend("TO0;CT0;");
            }
            else
            {
                RadioState.message["Faults"] = "TEN N/A in " + RadioState.dropdown["Mode"];
                RadioState.FlagDirtyMessage("Faults");
            }
        }

        /// <summary>
        /// Forces receive and clears the stored TX, TXd and TXt buttons, flagging only those that
        /// changed. "TX" is read without a key check, so that entry must exist; "TXd" and "TXt" are
        /// optional. The Test button's own state is not set here.
        /// </summary>
        private void SetButnTest()
        {
            myComSend("RX;");
            //don't allow the following buttons be pushed in for test mode if not TX
            if (RadioState.button["TX"] != "0")
            {
                RadioState.button["TX"] = "0";
                RadioState.FlagDirtyButton("TX");
            }                    
            if (RadioState.button.ContainsKey("TXd") && RadioState.button["TXd"] != "0")
            {
                RadioState.button["TXd"] = "0";
                RadioState.FlagDirtyButton("TXd");
            }
            if (RadioState.button.ContainsKey("TXt") && RadioState.button["TXt"] != "0")
            {
                RadioState.button["TXt"] = "0";
                RadioState.FlagDirtyButton("TXt");
            }
        }

        /// <summary>
        /// Shares the FM-only rule and the off command with SetButnTEN. Only the on command
        /// differs, with CT1 in place of CT0.
        /// </summary>
        private void SetButnTSQL(bool data)
        {
            if (RadioState.dropdown["Mode"].Contains("FM"))
            {
                if (data)
                    myComSend("TO1;CT1;");
                else
                    myComSend("TO0;CT0;");
            }
            else
            {
                RadioState.message["Faults"] = "TSQL N/A in " + RadioState.dropdown["Mode"];
                RadioState.FlagDirtyMessage("Faults");
            }
        }
        private void SetButnVOX(bool data)
        {
            if (data)
                myComSend("VX1;");
            else
                myComSend("VX0;");
        }
        /// <summary>
        /// Stops the keyer and ends any transmit. _kyRunThread is cleared first. A live thread then
        /// gets up to one second to finish through Join, and Abort is used only if Join times out.
        /// The reference is dropped either way.
        /// </summary>
        private void SetButnStop(bool data)
        {
            _kyRunThread = false;
            if (_kyThread != null)
            {
                if (_kyThread.IsAlive == true)
                {
                    if (_kyThread.Join(1000) == false)
                        _kyThread.Abort();
                }
            }
            _kyThread = null;
            _kyEmpty = true;
            // The pending text is emptied under _kyStringLock, so the clearing cannot interleave
            // with other code that holds that lock. _kyEmpty is set beforehand.
            lock (_kyStringLock)
            {
                _kyToSend = "";
            }
            switch (RadioState.radio)
            {
                // Only TS-590 receives KY0;; other models get no keyer command.
                case "TS-590":
                    myComSend("KY0;");
                  break;
            }

            // The tuner state depends on the Auto Tune setting: AC010; for "TX Only" and AC110;
            // for "Both RX/TX". "Off", any other value or a missing dropdown sends nothing before
            // the final RX;.
            if (RadioState.dropdown.ContainsKey("Auto Tune"))
            {
                if (RadioState.dropdown["Auto Tune"] == "TX Only")
                    myComSend("AC010;");
                else if (RadioState.dropdown["Auto Tune"] == "Both RX/TX")
                    myComSend("AC110;");
            }
            myComSend("RX;");
        }
        private void SetButnProc(bool data)
        {
            if (data)
                myComSend("PR1;");
            else
                myComSend("PR0;");
        }

        /// <summary>
        /// Sets the mode unless Lock is "1"; the "Lock" entry is read without a key check. On
        /// TS-870, the sliders are reset for the new mode before the MD command. Mode names map to
        /// MD digits 1 to 7 and 9, so "CW-R" sends "MD7;". Any unknown name leaves iMode at 0 and
        /// produces only a warning.
        /// </summary>
        private void SetDpdwMode(string data)
        {
            if (RadioState.button["Lock"] != "1")
            {
                if (RadioState.radio == "TS-870")
                    ResetTS870Sliders(data);
                
                int iMode = 0;
                if (data == "LSB")
                {
                    iMode = 1;
                }
                else if (data == "USB")
                {
                    iMode = 2;
                }
                else if (data == "CW")
                {
                    iMode = 3;
                }
                else if (data == "FM")
                {
                    iMode = 4;
                }
                else if (data == "AM")
                {
                    iMode = 5;
                }
                else if (data == "FSK")
                {
                    iMode = 6;
                }
                else if (data == "CW-R")
                {
                    iMode = 7;
                }
                else if (data == "FSK-R") //These are not valid with all radios 
                {
                    iMode = 9;
                }

                if (iMode > 0)
                {
                    myComSend("MD" + Convert.ToString(iMode) + ";");
                }
                else
                    RadioState.FlagWarning("Invalid mode (" + data + ") ignored by radio driver.");
            }
            else
            {
                // When locked, "LOCKED" is placed in FreqDisplayError, and ErrDisplayTimer is set
                // to fire after 4000 ms and every 4000 ms after that.
                FreqDisplayError = "LOCKED";
                ErrDisplayTimer.Change(4000, 4000);
                RadioState.FlagInfo("Lock is on. Set Mode ignored by radio driver.");
            }
        }
        /// <summary>
        /// Any value other than "Two", including null or an empty string, selects antenna 1. TS-590
        /// uses a longer AN form than the other models.
        /// </summary>
        private void SetDpdwAntenna(string data)
        {
            switch (RadioState.radio)
            {
                case "TS-590":
                    if (data == "Two")
                    {
                        myComSend("AN299;");
                    }
                    else
                    {
                        myComSend("AN199;");
                    }
                    break;
                default:
                    if (data == "Two")
                    {
                        myComSend("AN2;");
                    }
                    else
                    {
                        myComSend("AN1;");
                    }
                    break;
            }
        }

        /// <summary>
        /// In Test mode nothing is sent; the "Auto Tune" dropdown is only flagged dirty, so clients
        /// are sent the stored value again.
        /// </summary>
        private void SetDpdwAutoTune(string data)
        {
            if (RadioState.button["Test"] != "1")
            {
                switch (RadioState.radio)
                {
                    // TS-480 sets an EX menu item first, waits 200 ms, then sends AC. "TX Only"
                    // and "Both RX/TX" differ in both the EX and the AC command.
                    case "TS-480":
                        if (data == "Both RX/TX")
                        {
                            // Set TX and RX
                            myComSend("EX02600001;");
                            Thread.Sleep(200);
                            myComSend("AC111;");
                        }
                        else if (data == "TX Only")
                        {
                            // Set TX only
                            myComSend("EX02600000;");
                            Thread.Sleep(200);
                            myComSend("AC011;");
                        }
                        else if (data == "Off")
                        {
                            myComSend("AC000;");
                        }
                        else
                            RadioState.FlagWarning("Invalid set antenna (" + data + ") ignored by radio driver.");
                        break;
                    // Other models send the same AC111; for both "Both RX/TX" and "TX Only". Only
                    // "Off" sends something different.
                    default:
                        if (data == "Both RX/TX")
                        {
                            myComSend("AC111;");
                        }
                        else if (data == "TX Only")
                        {
                            myComSend("AC111;");
                        }
                        else if (data == "Off")
                        {
                            myComSend("AC000;");
                        }
                        else
                            RadioState.FlagWarning("Invalid set antenna (" + data + ") ignored by radio driver.");
                        break;
                }
            }
            else
            {
                RadioState.FlagDirtyDropdown("Auto Tune");
            }
        }
    }
}
