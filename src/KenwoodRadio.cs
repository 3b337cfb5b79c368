/*
 * Turns the radio's semicolon-terminated replies for the RM, SH, SL, SM, SQ, TN and VX commands
 * into the text the remote client displays, and routes client requests for frequency, button and
 * dropdown changes to the matching setter. The parsers read and sometimes change shared state: the
 * RadioState dictionaries, the meter full-scale fields txmeterMax and smeterMax, and the
 * manual-tuning timestamp _lastHighSwr. The SWR parser can also act on the radio, aborting
 * transmission or ending a manual tune. Each setter first checks IsPoweredOff, and only a request
 * for the PWR button gets through while the radio is off.
 */
using System;
using System.IO.Ports;
using System.Threading;
using System.Net.Sockets;

namespace IXVALIN
{
    public partial class Kenwood : IDisposable
    {
        // Parse functions convert the response from the radio into text string to send to remote client
        // Metered values are split with commas: "Value,Raw,Max". The meters need the raw and max values, but on the display they look big if spaces are inserted around ","
        // Value is shown as is to the client
        private bool ParseRM(string data, out string answer)
        {
            // A reply the radio flags as a protocol error yields "0" and false, so the caller
            // sends nothing.
            if (DetectProtocolError(data))
            {
                answer = "0";
                return false;
            }
            // TrimStart removes every leading R and M, not just one of each. What remains is one
            // selector digit followed by a four-digit reading, for example "10012" for selector 1
            // and reading 12.
            data = data.TrimStart('R').TrimStart('M').TrimEnd(';');
            // Replies that are too short or have a non-numeric reading are dropped with an empty
            // answer, before the Substring and Convert calls could throw.
            if ((data.Length < 5) || (!Numeric.IsNumeric(data.Substring(1, 4)))) { answer = ""; return false; }
            double result = Convert.ToDouble(data.Substring(1, 4));
            double swr = 0;
            // Selector 1 is the SWR meter. Its side effects run whichever Tx Meter the client has
            // chosen, because the abort and auto-stop logic must act even when SWR is not on
            // screen.
            if (data[0] == '1')
            {
                // Readings up to 70% of txmeterMax are scaled into an SWR figure. Anything above
                // that counts as high SWR.
                if (result <= txmeterMax * 0.7)      // some innacuracies at low power
                {
                    // The gain maps the 70% threshold to an SWR of 3.0. For example, with
                    // txmeterMax 30 the threshold is 21 and the gain is 30/21. A reading of 10
                    // gives 10*1.4286/10 = 1.43, which rounds to 1.4 and shows "SWR 1.4 to
                    // 1,10,30". A reading of 7 gives 1.0, which shows the "< 1.2" text.
                    double gain = 30 / (txmeterMax * 0.7);
                    swr = Math.Round(result * gain / 10.0, 1);
                    if (swr >= 1.3) answer = "SWR " + swr.ToString() + " to 1," + result.ToString() + "," + txmeterMax.ToString();
                    else answer = "SWR < 1.2 to 1," + result.ToString() + "," + txmeterMax.ToString();
                }
                else
                {
                    // Transmission is not aborted while the Tune or TXt button is on, because high
                    // readings are expected while tuning.
                    bool NoAbort = false;
                    if (RadioState.button.ContainsKey("Tune") && RadioState.button["Tune"] == "1") NoAbort = true;
                    if (RadioState.button.ContainsKey("TXt") && RadioState.button["TXt"] == "1") NoAbort = true;
                    // The abort happens only when the client keyed the transmitter and no manual
                    // tune is running. The answer below reports high SWR in every case.
                    if (!NoAbort && !_isManualTuning && TxFromClient)
                    {
                        TxError = true;
                        // The abort sends RX directly instead of going through SetButton, so the
                        // Split frequency swap there is not triggered.
                        myComSend("RX;", false);    // turns off PTT
                        FreqDisplayError = "HIGHSWR";
                        RadioState.FlagDirty("frequency");
                        RadioState.message["Faults"] = "HIGH SWR";
                        RadioState.FlagDirtyMessage("Faults");
                        RadioState.FlagInfo("TX aborted. High SWR.");
                        // The error display timer first fires 10 seconds from now and then every
                        // 10 seconds after that.
                        ErrDisplayTimer.Change(TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));
                    }
                    // Raw and max are rounded here, so the meter string keeps the same
                    // "text,raw,max" shape as the scaled branch.
                    answer = "HIGH SWR," + Math.Round(result).ToString() + "," + Math.Round(txmeterMax).ToString();
                }
                // During a manual tune, each reading above SWR 1.7 (or above the scale threshold)
                // pushes _lastHighSwr forward. Once readings have stayed at or below that level
                // for more than 3 seconds, the tune carrier is switched off and the TXt and M-Tune
                // buttons are cleared for the client.
                if (_isManualTuning)
                {
                    // swr keeps its initial 0 when the reading went through the high-SWR branch,
                    // so such readings refresh _lastHighSwr through the raw reading instead.
                    if (swr > 1.7 || result > txmeterMax * 0.7) _lastHighSwr = DateTime.Now;
                    else if (DateTime.Now - _lastHighSwr > TimeSpan.FromSeconds(3))
                    {
                        // BreakKeyLine is passed here, while SetButton passes false for TXt and
                        // true for M-Tune. This call site therefore chooses its own behaviour for
                        // the second argument.
                        SetButnTXt(false, BreakKeyLine);
                        RadioState.button["TXt"] = "0";
                        RadioState.FlagDirtyButton("TXt");
                        if (RadioState.button.ContainsKey("M-Tune"))
                        {
                            RadioState.button["M-Tune"] = "0";
                            RadioState.FlagDirtyButton("M-Tune");
                        }
                    }
                }
                // True only when the client is showing the SWR meter. Otherwise the computed
                // answer is discarded by returning false.
                if (RadioState.dropdown["Tx Meter"] == "SWR") return true;
                else return false;
            }
            else if (data[0] == '2' && RadioState.dropdown["Tx Meter"] == "Comp")
            {
                // Full scale maps to 20. For example, with txmeterMax 30 the gain is 20/30, so a
                // reading of 15 shows "Comp : 10dB".
                double CompGain = 20.0 / txmeterMax;
                // The raw reading is sent unrounded, but the max is rounded.
                answer = "Comp : " + Math.Round(result * CompGain).ToString() + "dB," + result.ToString() + "," + Math.Round(txmeterMax).ToString();
                return true;
            }
            else if (data[0] == '3' && RadioState.dropdown["Tx Meter"] == "ALC")
            {
                // ALC is shown as a percentage of half scale. For example, with txmeterMax 30 a
                // reading of 6 gives 6/15*100 = 40, which shows "ALC 40%,6,30". Readings at or
                // above half scale show "ALC HIGH".
                if (result < txmeterMax / 2.0) answer = "ALC " + Math.Round(result / (txmeterMax / 2.0) * 100).ToString() + "%," + Math.Round(result).ToString() + "," + Math.Round(txmeterMax).ToString();
                else answer = "ALC HIGH," + Math.Round(result).ToString() + "," + txmeterMax.ToString();
                return true;
            }
            // Reached when the selector is not 1, 2 or 3, or when the selector does not match the
            // meter chosen in the Tx Meter dropdown.
            answer = "";
            return false;
        }

        /// <summary>
        /// Converts the SH reply into the value shown for the high-cut control. The conversion
        /// depends on the model in RadioState.radio and, for the table-based models, on the current
        /// Mode dropdown.
        /// </summary>
        private bool ParseSH(string data, out string answer)
        {
            answer = data.TrimStart('S').TrimStart('H').TrimEnd(';');
            // Models not listed in this switch return false, and answer keeps the stripped code.
            switch (RadioState.radio)
            {
                case "TS-850":
                case "TS-950":
                    // For the first pair of models the reply is already the value. Leading zeros
                    // are removed, and an all-zero reply becomes "0" rather than an empty string.
                    answer = answer.TrimStart('0');
                    if (answer == "")
                        answer = "0";
                    return true;
                case "TS-480":
                case "TS-590":
                    // Sideband and any mode whose name contains FM share one table, and modes
                    // containing AM use a shorter one. A code not in the table passes through
                    // unchanged but still returns true. Modes that match neither table return
                    // false.
                    if (RadioState.dropdown["Mode"] == "LSB" || RadioState.dropdown["Mode"] == "USB" ||
                        RadioState.dropdown["Mode"].Contains("FM"))
                    {
                        switch (answer)
                        {
                            // Don't ask
                            case "00":
                                answer = "1000";
                                break;
                            case "01":
                                answer = "1200";
                                break;
                            case "02":
                                answer = "1400";
                                break;
                            case "03":
                                answer = "1600";
                                break;
                            case "04":
                                answer = "1800";
                                break;
                            case "05":
                                answer = "2000";
                                break;
                            case "06":
                                answer = "2200";
                                break;
                            case "07":
                                answer = "2400";
                                break;
                            case "08":
                                answer = "2600";
                                break;
                            case "09":
                                answer = "2800";
                                break;
                            case "10":
                                answer = "3000";
                                break;
                            case "11":
                                answer = "3400";
                                break;
                            case "12":
                                answer = "4000";
                                break;
                            case "13":
                                answer = "5000";
                                break;
                        }
                        return true;
                    }
                    else if (RadioState.dropdown["Mode"].Contains("AM"))
                    {
                        switch (answer)
                        {
                            // Don't ask
                            case "00":
                                answer = "2500";
                                break;
                            case "01":
                                answer = "3000";
                                break;
                            case "02":
                                answer = "4000";
                                break;
                            case "03":
                                answer = "5000";
                                break;
                        }
                        return true;
                    }
                    return false;

                // This model's sideband/FM table starts two steps higher and has twelve entries
                // instead of fourteen. Its AM table matches the one above.
                case "TS-2000":
                    if (RadioState.dropdown["Mode"] == "LSB" || RadioState.dropdown["Mode"] == "USB" ||
                        RadioState.dropdown["Mode"].Contains("FM"))
                    {
                        switch (answer)
                        {
                            // Don't ask
                            case "00":
                                answer = "1400";
                                break;
                            case "01":
                                answer = "1600";
                                break;
                            case "02":
                                answer = "1800";
                                break;
                            case "03":
                                answer = "2000";
                                break;
                            case "04":
                                answer = "2200";
                                break;
                            case "05":
                                answer = "2400";
                                break;
                            case "06":
                                answer = "2600";
                                break;
                            case "07":
                                answer = "2800";
                                break;
                            case "08":
                                answer = "3000";
                                break;
                            case "09":
                                answer = "3400";
                                break;
                            case "10":
                                answer = "4000";
                                break;
                            case "11":
                                answer = "5000";
                                break;

                        }
                        return true;
                    }
                    else if (RadioState.dropdown["Mode"].Contains("AM"))
                    {
                        switch (answer)
                        {
                            // Don't ask
                            case "00":
                                answer = "2500";
                                break;
                            case "01":
                                answer = "3000";
                                break;
                            case "02":
                                answer = "4000";
                                break;
                            case "03":
                                answer = "5000";
                                break;
                        }
                        return true;
                    }
                    return false;
            }
            return false;
        }

        /// <summary>
        /// Works like ParseSH, but for the low-cut control. Three models share one sideband/FM
        /// table and one AM table.
        /// </summary>
        private bool ParseSL(string data, out string answer)
        {
            answer = data.TrimStart('S').TrimStart('L').TrimEnd(';');
            switch (RadioState.radio)
            {
                // The same zero-stripping rule as in ParseSH: the reply is the value itself, and
                // an empty result becomes "0".
                case "TS-850":
                case "TS-950":
                    answer = answer.TrimStart('0');
                    if (answer == "")
                        answer = "0";
                    return true;
                case "TS-480":
                case "TS-590":
                case "TS-2000":
                    // As in ParseSH, a code outside the table is returned unchanged with true, and
                    // any other mode returns false.
                    if (RadioState.dropdown["Mode"] == "LSB" || RadioState.dropdown["Mode"] == "USB" ||
                        RadioState.dropdown["Mode"].Contains("FM"))
                    {
                        switch (answer)
                        {
                            // Don't ask
                            case "00":
                                answer = "0";
                                break;
                            case "01":
                                answer = "50";
                                break;
                            case "02":
                                answer = "100";
                                break;
                            case "03":
                                answer = "200";
                                break;
                            case "04":
                                answer = "300";
                                break;
                            case "05":
                                answer = "400";
                                break;
                            case "06":
                                answer = "500";
                                break;
                            case "07":
                                answer = "600";
                                break;
                            case "08":
                                answer = "700";
                                break;
                            case "09":
                                answer = "800";
                                break;
                            case "10":
                                answer = "900";
                                break;
                            case "11":
                                answer = "1000";
                                break;
                        }
                        return true;
                    }
                    else if (RadioState.dropdown["Mode"].Contains("AM"))
                    {
                        switch (answer)
                        {
                            // Don't ask
                            case "00":
                                answer = "0";
                                break;
                            case "01":
                                answer = "100";
                                break;
                            case "02":
                                answer = "200";
                                break;
                            case "03":
                                answer = "500";
                                break;
                        }
                        return true;
                    }
                    return false;
            }
            return false;
        }

        /// <summary>
        /// Builds the S-meter string while receiving and a power-percentage string while
        /// transmitting, in the form "text,raw,max". smeterMax is a field, so a full-scale value
        /// set by one reply carries over to later calls.
        /// </summary>
        private bool ParseSM(string data, out string smeter)
        {
            if (DetectProtocolError(data))
            {
                // The error string still carries a max value, so the client's meter keeps a valid
                // scale.
                smeter = "ERR,0," + smeterMax;
                return false;
            }
            try
            {
                // Strips the command letters and any leading '$' in addition to the trailing ';'.
                smeter = data.TrimStart('S').TrimStart('M').TrimStart('$').TrimEnd(';');
                // The TX button state decides whether the reading is treated as signal strength or
                // as output power.
                if (!Numeric.ToBool(RadioState.button["TX"]))
                {
                    switch (RadioState.radio)
                    {
                        case "TS-2000":
                            // For this model the first digit selects the meter, and selectors 0 to
                            // 3 set the full scale to 30 or 15. Any other selector leaves
                            // smeterMax at its previous value.
                            switch (smeter[0])
                            {
                                case '0': smeterMax = "30"; break;
                                case '1': smeterMax = "15"; break;
                                case '2': smeterMax = "30"; break;  // sub
                                case '3': smeterMax = "15"; break;  // sub
                            }
                            // This model needs the selector plus four digits. The four digits
                            // after the selector are kept without leading zeros.
                            if (smeter.Length > 4) smeter = smeter.Substring(1, 4).TrimStart('0');
                            else { smeter = "ERR,0," + smeterMax; return false; }
                            break;
                        default:
                            smeter = smeter.TrimStart('0');
                            break;
                    }
                    // A reading of all zeros has been trimmed to an empty string, so it is
                    // restored to "0" before conversion.
                    if (smeter.Length == 0) smeter = "0";

                    // Radio.SmeterRawToStr produces the display text, and the raw value and full
                    // scale are appended for the meter.
                    smeter = Radio.SmeterRawToStr(Numeric.ToInt(smeter), Numeric.ToInt(smeterMax))
                    + "," + smeter + "," + smeterMax;
                }
                else
                {
                    // Full power is 25 for this model and smeterMax minus 5 for the others. For
                    // example, with smeterMax 30, PowerMax is 25 and a reading of 10 shows "PWR 40
                    // %,10,30".
                    double PowerMax = 0;
                    if (RadioState.radio == "TS-2000") PowerMax = 25;
                    else PowerMax = Numeric.ToDouble(smeterMax) - 5;
                    // With the Test button on, the power meter is forced to zero.
                    if (!Numeric.ToBool(RadioState.button["Test"]))
                        smeter = "PWR " + Math.Round((Numeric.ToDouble(smeter) / PowerMax) * 100, 1).ToString() + " %,"
                            + smeter + "," + smeterMax;
                    else smeter = "PWR 0%,0,0";
                }
                return true;
            }
            catch (Exception)
            {
                // Any exception in the parsing above, such as indexing an empty reply or a button
                // key that is not present, produces the error string instead of propagating.
                smeter = "ERR,0," + smeterMax;
                return false;
            }
        }

        /// <summary>
        /// Returns the squelch level as a plain number without leading zeros. Empty results become
        /// "0", and non-numeric results are rejected.
        /// </summary>
        private bool ParseSQ(string data, out string answer)
        {
            answer = "0";
            if (DetectProtocolError(data))
            {
                answer = "0";
                return false;
            }
            data = data.TrimStart('S').TrimStart('Q').TrimEnd(';');
            switch (RadioState.radio)
            {
                case "TS-870":
                    if (data.Length == 3) data = data.Substring(0, 3);
                    break;
                default:
                    // When a reply starts with 1, the level is read from the three digits after
                    // that 1. A reply with no digits after the 1 is rejected. Any other reply is
                    // the level itself.
                    switch (data[0])
                    {
                        case '1':
                            if (data.Length > 3) data = data.Substring(1, 3).TrimStart('0');
                            else return false;
                            break;
                        default:
                            data = data.TrimStart('0');
                            break;
                    }
                    break;
            }

            if (data.Length == 0) data = "0";
            if (Numeric.IsNumeric(data))
            {
                answer = data;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Turns the tone code into the tone's text by looking it up in the comma-separated CTCSS
        /// list. It returns false with an empty result when no such list has been loaded.
        /// </summary>
        private bool ParseTN(string data, out string result)
        {
            if (RadioState.list.ContainsKey("CTCSS"))
            {
                result = data.TrimStart('C').TrimStart('T').TrimStart('N').TrimEnd(';');
                switch (RadioState.radio)
                {
                    // For these two models the code is used as a zero-based index into the list.
                    // All other models subtract 1 because their codes start at 1. For example,
                    // code "05" selects list entry 5 here and entry 4 for the others.
                    case "TS-590":
                    case "TS-480":
                        result = IXVALIN.CommaSeparatedValues.ElementAt(RadioState.list["CTCSS"], Numeric.ToInt(result.TrimStart('0')));
                        return true;
                    default:
                        result = IXVALIN.CommaSeparatedValues.ElementAt(RadioState.list["CTCSS"], Numeric.ToInt(result.TrimStart('0')) - 1);
                        return true;
                }
            }
            result = "";
            return false;
        }

        /// <summary>
        /// Returns the VOX reply's digits unchanged if they are numeric. Otherwise it returns false
        /// with answer left at "0".
        /// </summary>
        private bool ParseVX(string data, out string answer)
        {
            answer = "0";
            if (DetectProtocolError(data))
            {
                answer = "0";
                return false;
            }
            data = data.TrimStart('V').TrimStart('X').TrimEnd(';');
            if (Numeric.IsNumeric(data))
            {
                answer = data;
                return true;
            }
            return false;
        }

        /// <summary>
        /// True only when the radio has a PWR button and that button is off. A radio with no PWR
        /// button is therefore never treated as powered off.
        /// </summary>
        private bool IsPoweredOff
        {
            get
            {
                return RadioState.button.ContainsKey("PWR") && !Numeric.ToBool(RadioState.button["PWR"]);
            }
        }

        /// <summary>
        /// Sets VFO A only when the radio is on and not locked. Otherwise it explains the refusal
        /// to the client through the Faults message or the frequency display.
        /// </summary>
        private void SetFrequency(string _value)
        {
            if (IsPoweredOff)
            {
                RadioState.message["Faults"] = "PWR is OFF";
                RadioState.FlagDirtyMessage("Faults");
            }
            else if (RadioState.button.ContainsKey("Lock") && RadioState.button["Lock"] == "1")
            {
                // When locked, the requested frequency is overwritten with the radio's current one
                // and the display shows LOCKED. The error timer first fires after 4 seconds and
                // then every 4 seconds.
                RadioSetState.frequency = RadioState.frequency;
                FreqDisplayError = "LOCKED";
                ErrDisplayTimer.Change(4000, 4000);
                RadioState.FlagInfo("VFO Lock is on. Set frequency ignored by radio driver.");
            }
            else
            {
                SetFreqA(_value);
            }
        }

        /// <summary>
        /// Does the same for VFO B, using the B-side set state and error display.
        /// </summary>
        private void SetFrequencyB(string _value)
        {
            if (IsPoweredOff)
            {
                RadioState.message["Faults"] = "PWR is OFF";
                RadioState.FlagDirtyMessage("Faults");
            }
            else if (RadioState.button.ContainsKey("Lock") && RadioState.button["Lock"] == "1")
            {
                RadioSetState.frequencyB = RadioState.frequencyB;
                ErrDisplayTimer.Change(4000, 4000);
                FreqDisplayErrorB = "LOCKED";
                RadioState.FlagInfo("VFO Lock is on. Set frequency ignored by radio driver.");
            }
            else
            {
                SetFreqB(_value);
            }
        }

        /// <summary>
        /// Routes a client button change to its setter. Every button except PWR is refused while
        /// the radio is off, so PWR is the only control that can turn the radio back on.
        /// </summary>
        private void SetButton(string name, string data)
        {
            if (IsPoweredOff && name != "PWR")
            {
                RadioState.message["Faults"] = "PWR is OFF";
                RadioState.FlagDirtyMessage("Faults");
            }
            else
            {
                // While Split is on, switching on any button whose name starts with TX saves the
                // shown frequency and shows VFO B instead. The next button event of any other kind
                // restores the saved frequency once and clears _lastFreq.
                if (RadioState.button["Split"] == "1")
                {
                    if (name.StartsWith("TX") && Numeric.ToBool(data))
                    {
                        _lastFreq = RadioState.frequency;
                        RadioState.frequency = RadioState.frequencyB;
                        RadioState.FlagDirty("frequency");
                    }
                    else if (!string.IsNullOrEmpty(_lastFreq))
                    {
                        RadioState.frequency = _lastFreq;
                        RadioState.FlagDirty("frequency");
                        _lastFreq = "";
                    }
                }

                switch (name)
                {
                    case "TX":
                        // Most buttons convert the data to a bool and pass it to their setter. A=B
                        // and Test ignore the data.
                        SetButnTX(Numeric.ToBool(data));
                        break;
                    case "PA":
                        SetButnPA(Numeric.ToBool(data));
                        break;
                    case "BC":
                        SetButnBC(Numeric.ToBool(data));
                        break;
                    case "NB":
                        SetButnNB(Numeric.ToBool(data));
                        break;
                    case "NR":
                        SetButnNR(Numeric.ToBool(data));
                        break;
                    case "TXd":
                        SetButnTXd(Numeric.ToBool(data));
                        break;
                    case "TXs":
                        SetButnTXs(Numeric.ToBool(data));
                        break;
                    case "TXt":
                        // TXt and M-Tune share one setter. The second argument is false for TXt
                        // and true for M-Tune.
                        SetButnTXt(Numeric.ToBool(data), false);
                        break;
                    case "PWR":
                        SetButnPWR(Numeric.ToBool(data));
                        break;
                    case "A=B":
                        SetButnEqualVFO();
                        break;
                    case "Sub":
                        SetButnSub(Numeric.ToBool(data));
                        break;
                    case "ATT":
                        SetButnATT(Numeric.ToBool(data));
                        break;
                    case "Pre":
                        SetButnPreAmp(Numeric.ToBool(data));
                        break;
                    case "BC1":
                        SetButnBC1(Numeric.ToBool(data));
                        break;
                    case "BC2":
                        SetButnBC2(Numeric.ToBool(data));
                        break;
                    case "MNF":
                        SetButnManualNotch(Numeric.ToBool(data));
                        break;
                    case "NB1":
                        SetButnNB1(Numeric.ToBool(data));
                        break;
                    case "NB2":
                        SetButnNB2(Numeric.ToBool(data));
                        break;
                    case "NR1":
                        SetButnNR1(Numeric.ToBool(data));
                        break;
                    case "NR2":
                        SetButnNR2(Numeric.ToBool(data));
                        break;
                    case "TEN":
                        SetButnTEN(Numeric.ToBool(data));
                        break;
                    case "VOX":
                        SetButnVOX(Numeric.ToBool(data));
                        break;
                    case "AIP":
                        SetButnAIP(Numeric.ToBool(data));
                        break;
                    case "M-Tune":
                        SetButnTXt(Numeric.ToBool(data), true);
                        break;
                    case "RX Ant":
                        SetButnRXAnt(Numeric.ToBool(data));
                        break;
                    case "Tune":
                        SetButnTune(Numeric.ToBool(data));
                        break;
                    case "CW-T":
                        SetButnCwT(Numeric.ToBool(data));
                        break;
                    case "Main":
                        SetButnMain(Numeric.ToBool(data));
                        break;
                    case "DNL1":
                        SetButnDNL1(Numeric.ToBool(data));
                        break;
                    case "DNL2":
                        SetButnDNL2(Numeric.ToBool(data));
                        break;
                    case "DNL3":
                        SetButnDNL3(Numeric.ToBool(data));
                        break;
                    case "Lock":
                        SetButnLock(Numeric.ToBool(data));
                        break;
                    case "TSQL":
                        SetButnTSQL(Numeric.ToBool(data));
                        break;
                    case "Stop":
                        SetButnStop(Numeric.ToBool(data));
                        break;
                    case "Proc":
                        SetButnProc(Numeric.ToBool(data));
                        break;
                    case "Test":
                        SetButnTest();
                        break;
                    case "Data":
                        // Data has no setter of its own. It sends the DA command directly, for
                        // example "DA1;" to switch it on.
                        string d, b;
                        if (Numeric.ToBool(data)) d = "1"; else d = "0";
                        b = "DA";
                        myComSend(b + d + ";", false);
                        break;
                    case "A / B":
                        SetButnVFOAB(Numeric.ToBool(data));
                        break;
                    case "Notch":
                        SetButnNotch(Numeric.ToBool(data));
                        break;
                    case "Split":
                        SetButnSplit(Numeric.ToBool(data));
                        break;
                    default:
                        // An unknown button name changes nothing on the radio and only raises a
                        // warning to the client.
                        RadioState.FlagWarning("Invalid button (" + name + ") ignored by radio driver.");
                        break;
                }
            }
        }

        /// <summary>
        /// Routes a client dropdown change to its setter. All dropdowns are refused while the radio
        /// is off, and unknown names only raise a warning.
        /// </summary>
        private void SetDropdown(string Name, string Data)
        {
            if (IsPoweredOff)
            {
                RadioState.message["Faults"] = "PWR is OFF";
                RadioState.FlagDirtyMessage("Faults");
            }
            else
            {
                switch (Name)
                {
                    case "Mode":
                        SetDpdwMode(Data);
                        break;
                    case "Antenna":
                        SetDpdwAntenna(Data);
                        break;
                    case "Auto Tune":
                        SetDpdwAutoTune(Data);
                        break;
                    case "AGC":
                        SetDpdwAGC(Data);
                        break;
                    case "Tx Meter":
                        SetDpdwTxMeter(Data);
                        break;
                    case "Filter":
                        SetDpdwRxFilter(Data);
                        break;
                    case "Quick Memory":
                        SetDpdwQuickMemory(Data);
                        break;
                    case "Repeater Shift":
                        SetDpdwRepeaterShift(Data);
                        break;
                    // The CTCSS dropdown is handled by SetDpdwPLTone, whose name differs from the
                    // dropdown's.
                    case "CTCSS":
                        SetDpdwPLTone(Data);
                        break;
                    case "Rx EQ":
                        SetDpdwRxEQ(Data);
                        break;
                    case "Tx EQ":
                        SetDpdwTxEQ(Data);
                        break;
                    default:
                        RadioState.FlagWarning("Invalid dropdown (" + Name + ") ignored by radio driver.");
                        break;
                }
            }
        }
    }
}
