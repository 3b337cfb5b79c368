/*
 * Decodes one reply from the radio, picked by its two-letter prefix, and copies it into the shared
 * RadioState dictionaries (button, slider, dropdown, status, list) and into fields of the
 * YAESU_NEW partial class such as TxVFO, RxVFO, SerialPTTState, FreqDisplayedMessage and ProcOn.
 * Most cases pass the string to a ParseXxx helper, which returns success and a value in tmp. That
 * value is compared with the stored entry, and only a real change is written and flagged through
 * the matching RadioState.FlagDirty* call, so repeated identical replies flag nothing. Several
 * cases read state that other replies left behind: the meter, frequency and AGC handling read the
 * "TX" button, FA and FB read "Tx-s" and the label that MC sets, and the FT450 branch of FT reads
 * RxVFO from VS. A few replies cause actions as well, such as sending AI1; or a KC command through
 * com, turning on the front microphone, or calling SetButnPWR(false).
 */
using System;
using System.Linq;
using System.Threading;

namespace IXVALIN
{
    public partial class YAESU_NEW : IDisposable
    {
        /// <summary>
        /// data_in must hold at least two characters, because the prefix is cut with Substring(0,
        /// 2) and a shorter string makes it throw ArgumentOutOfRangeException. A prefix with no
        /// case leaves all state untouched, and so do the empty BY, VX, VF and VD cases. Inside the
        /// outer switch, return and break have the same effect, because nothing follows the switch.
        /// </summary>
        private void ParseCommand(string data_in)
        {
            // tmp receives each parser's output and is reused by every case. _trx_d is used only
            // as the swap buffer when the TX case exchanges frequency and frequencyB.
            string tmp = "", _trx_d;
            // Many cases switch again on the third character. There, 0 addresses the first set of
            // keys, and 1 addresses the second set, such as "Ant(s)", "NBs", "DNRs" or
            // "Filter(s)".
            switch (data_in.Substring(0, 2))
            {
                case "AI": // depends on [SX]
                    // Any AI reply that does not contain AI1 makes the handler send AI1; and post
                    // an info message. An AI1 reply does nothing. Contains searches the whole
                    // reply, not just the third character.
                    if (!data_in.Contains("AI1"))
                    {
                        com.Send("AI1;");
                        RadioState.FlagInfo("Detected AI mode off. Turning AI mode on.");

                    }
                    break;
                case "KC":
                    // Acted on only when RadioModel is FT5000, and only when at least six
                    // characters arrived, so the Substring(0, 6) below stays inside the string.
                    if (RadioModel == "FT5000")
                    {
                        if (data_in.Length >= 6)
                        {
                            string disc = data_in.Substring(0, 6);
                            // Only KC5020 and KC5120 cause a send, of KC5021; and KC5121;
                            // respectively. Any other six-character prefix, including the replies
                            // that already end in 1, changes nothing. For example, a KC5120 reply
                            // sends KC5121; and flags an info message.
                            if (disc == "KC5020")
                            {
                                com.Send("KC5021;");
                                RadioState.FlagInfo("Detected VFO A Width off. Turning on VFO A Width control.");
                            }
                            else if (disc == "KC5120")
                            {
                                com.Send("KC5121;");
                                RadioState.FlagInfo("Detected VFO B Width off. Turning on VFO B Width control.");
                            }

                        }
                    }
                    break;
                case "TX":
                    // While the "Test" button is "1", TX replies are dropped entirely. Neither the
                    // TX button nor the frequency exchange below reacts to them.
                    if (RadioState.button["Test"] == "1") break;
                    if (TxError) break; //don't let Dropdown VFO sub assignment with TX active mess up the display
                    // ParseTxButn puts the transmit state into tmp. The code below tests it
                    // against "1" and "0".
                    if (ParseTxButn(data_in, out tmp))
                    {
                        // The frequency exchange runs only when serial PTT or serial PTT via VOX
                        // is enabled, the "Tx-s" button exists and is on, and the new state
                        // differs from SerialPTTState. A repeated TX1 or TX0 reply therefore swaps
                        // nothing.
                        if ((RadioConfig.SerialPTT || RadioConfig.SerialPTTviaVOX) && RadioState.button.ContainsKey("Tx-s") && Numeric.ToBool(RadioState.button["Tx-s"]) && SerialPTTState != tmp)
                        {
                            // SerialPTTState is updated before the swap. That is what stops the
                            // next identical reply from swapping the pair again.
                            SerialPTTState = tmp;
                            // Both branches exchange frequency and frequencyB, only in a different
                            // order through the buffer, so each change of SerialPTTState swaps the
                            // pair once. Example: frequency "7.074" and frequencyB "7.076" become
                            // "7.076"/"7.074" on TX1, and the next TX0 puts them back.
                            if (tmp == "1")
                            {
                                _trx_d = RadioState.frequency;
                                RadioState.frequency = RadioState.frequencyB;
                                RadioState.frequencyB = _trx_d;
                            }
                            else
                            {
                                _trx_d = RadioState.frequencyB;
                                RadioState.frequencyB = RadioState.frequency;
                                RadioState.frequency = _trx_d;
                            }
                            // Both keys are flagged dirty after every exchange, even when the two
                            // strings were equal.
                            RadioState.FlagDirty("frequency");
                            RadioState.FlagDirty("frequencyB");
                        }
                        // The TX button is compared with tmp on its own, separately from
                        // SerialPTTState. It is rewritten and flagged only when the reported state
                        // actually differs from what the display holds.
                        if (tmp != RadioState.button["TX"])
                        {
                            RadioState.button["TX"] = tmp;
                            RadioState.FlagDirtyButton("TX");
                            // avoid infinite loop:
                            if (RadioState.button.ContainsKey("TXd") &&
                                RadioState.button["TXd"] != tmp)
                            {
                                // TXd is mirrored from TX only when the key exists and still
                                // differs. A reply that finds TXd already matching therefore
                                // neither re-flags it nor touches the microphone.
                                RadioState.button["TXd"] = tmp;
                                RadioState.FlagDirtyButton("TXd");
                                // On the transition to receive, SetFrontMicrophone is called when
                                // FrontMicDisabled is set. This happens only on the same pass that
                                // changes TXd.
                                if (tmp == "0" && FrontMicDisabled)
                                    SetFrontMicrophone();
                            }
                            // Clearing _isTuning is tied to a real change of the TX button to "0".
                            // A tune cycle therefore ends on the first TX0 reply after transmit
                            // was shown.
                            if (tmp == "0" && _isTuning) _isTuning = false;
                        }
                    }
                    break;
                case "SM":
                    // S-meter replies are used only while the TX button is "0", and the RM case
                    // returns unless TX is "1". The two cases share smeter and smeterB, but they
                    // never write them in the same TX state.
                    if (RadioState.button["TX"] == "0")
                    {
                        if (ParseSmeter(data_in, out tmp))
                        {
                            // The third character picks the target: SM0 updates smeter and SM1
                            // updates smeterB. Replies with any other digit are parsed and then
                            // discarded.
                            if (data_in.Substring(2, 1) == "0")
                            {
                                if (tmp != RadioState.smeter)
                                {
                                    RadioState.smeter = tmp;
                                    RadioState.FlagDirty("smeter");
                                }
                            }
                            else if (data_in.Substring(2, 1) == "1")
                            {
                                if ((tmp != RadioState.smeterB))
                                {
                                    RadioState.smeterB = tmp;
                                    RadioState.FlagDirty("smeterB");
                                }
                            }
                        }
                    }
                    break;
                case "RM":

                    // RM replies need at least four characters, because the non-FT101 branch reads
                    // Substring(0, 4). They are used only while transmitting; otherwise the method
                    // returns here.
                    if (data_in.Length < 4 || RadioState.button["TX"] == "0") return;
                    // Every model except FT101 feeds the single smeter. Each reading is accepted
                    // in a three-character form (RM3 to RM6) and in a four-character form (RM06 to
                    // RM09), and the "Tx Meter" dropdown decides which kind is shown.
                    if (RadioModel != "FT101")
                    {
                        // For ALC and Comp the dropdown is checked before parsing; for Power and
                        // SWR it is checked after parsing. Either way, only the selected meter
                        // kind reaches smeter, so a reading of another kind never overwrites it.
                        if ((data_in.Substring(0, 3) == "RM4" || data_in.Substring(0, 4) == "RM07")
                            && RadioState.dropdown["Tx Meter"] == "ALC") // ALC
                        {
                            if (ParseMeterALC(data_in, out tmp))
                                if (tmp != RadioState.smeter)
                                {
                                    RadioState.smeter = tmp;
                                    RadioState.FlagDirty("smeter");
                                }
                        }
                        if ((data_in.Substring(0, 3) == "RM5" || data_in.Substring(0, 4) == "RM08"))
                        {
                            if (ParseMeterPower(data_in, out tmp))
                                if (tmp != RadioState.smeter && RadioState.dropdown["Tx Meter"] == "Power")
                                {
                                    RadioState.smeter = tmp;
                                    RadioState.FlagDirty("smeter");
                                }
                        }
                        if ((data_in.Substring(0, 3) == "RM6" || data_in.Substring(0, 4) == "RM09"))
                        {
                            if (ParseMeterSWR(data_in, out tmp))
                                if (tmp != RadioState.smeter && RadioState.dropdown["Tx Meter"] == "SWR")
                                {
                                    RadioState.smeter = tmp;
                                    RadioState.FlagDirty("smeter");
                                }
                        }
                        if ((data_in.Substring(0, 3) == "RM3" || data_in.Substring(0, 4) == "RM06")
                            && RadioState.dropdown["Tx Meter"] == "Comp")
                        {
                            if (ParseMeterComp(data_in, out tmp))
                                if (tmp != RadioState.smeter)
                                {
                                    RadioState.smeter = tmp;
                                    RadioState.FlagDirty("smeter");
                                }
                        }
                    }
                    else // FT-101
                    {
                        // FT101 drives two meters. smeterB shows ALC or SWR according to "Tx
                        // Meter(R)", and smeter shows Power or Comp according to "Tx Meter(L)",
                        // both set by the MS case. Only the three-character forms RM3 to RM6 are
                        // recognised here.
                        if (data_in.Substring(0, 3) == "RM4")
                        {
                            if (RadioState.dropdown["Tx Meter(R)"] == "ALC")
                            { // ALC
                                if (ParseMeterALC(data_in, out tmp))
                                    if (tmp != RadioState.smeterB)
                                    {
                                        RadioState.smeterB = tmp;
                                        RadioState.FlagDirty("smeterB");
                                    }
                            }
                        }
                        if (data_in.Substring(0, 3) == "RM5")
                        {
                            // only for rotating knobs, using SWR and Power
                            if (ParseMeterPower(data_in, out tmp))
                                if (tmp != RadioState.smeter && RadioState.dropdown["Tx Meter(L)"] == "Power")
                                {
                                    RadioState.smeter = tmp;
                                    RadioState.FlagDirty("smeter");
                                }
                        }
                        if (data_in.Substring(0, 3) == "RM6")
                        {
                            // only for rotating knobs, using SWR and Power
                            if (ParseMeterSWR(data_in, out tmp))
                                if (tmp != RadioState.smeterB && RadioState.dropdown["Tx Meter(R)"] == "SWR")
                                {
                                    RadioState.smeterB = tmp;
                                    RadioState.FlagDirty("smeterB");
                                }
                        }
                        // Comp has two exclusive paths keyed on the "Proc" slider. A nonzero
                        // slider shows the parsed reading, and "0" takes the fixed-string path
                        // below.
                        if (data_in.Substring(0, 3) == "RM3" &&
                             RadioState.dropdown["Tx Meter(L)"] == "Comp" && RadioState.slider["Proc"] != "0")
                        {
                            // Fixed Display Comp to True 0 not display until prco is on
                            if (ParseMeterComp(data_in, out tmp))
                                if (tmp != RadioState.smeter)
                                {
                                    RadioState.smeter = tmp;
                                    RadioState.FlagDirty("smeter");
                                }
                        }
                        // With Proc at "0" the reply is not parsed. The constant "Proc Off,0,255"
                        // is written to smeter, and it is flagged only once, because later
                        // identical writes fail the inequality check.
                        if (data_in.Substring(0, 3) == "RM3" && RadioState.dropdown["Tx Meter(L)"] == "Comp" && RadioState.slider["Proc"] == "0")
                        {
                            // display Comp set to zero when Proc is off
                            tmp = "Proc Off,0,255";

                            if (tmp != RadioState.smeter)
                            {
                                RadioState.smeter = tmp;
                                RadioState.FlagDirty("smeter");
                            }
                        }
                    }
                    break;
                case "FA":
                    // A non-empty FreqDisplayedMessage overrides the reply: the message text is
                    // written into frequency and the FA payload is not parsed. The MC case sets
                    // this to "60 MTR" and clears it only when the "V/M" button is "0", so the
                    // label stays until then.
                    if (FreqDisplayedMessage != "")
                    {
                        if (RadioState.frequency != FreqDisplayedMessage)
                        {
                            RadioState.frequency = FreqDisplayedMessage;
                            RadioState.FlagDirty("frequency");  // Must work from within High-Priority Thread  will still include LCD test elements.
                        }
                    }
                    else if (ParseFreqA(data_in, out tmp))
                    {
                        // In receive, or on FT450 at any time, FA goes to frequency. While
                        // transmitting on other models, the "Tx-s" button decides the target: with
                        // it on, the FA value is written into frequencyB instead, and with it off,
                        // it is written into frequency as usual.
                        if (!Numeric.ToBool(RadioState.button["TX"]) || RadioModel == "FT450")
                        {
                            if (tmp != RadioState.frequency)
                            {
                                RadioState.frequency = tmp;
                                RadioState.FlagDirty("frequency");
                            }

                        }
                        else
                        {
                            if (RadioState.button.ContainsKey("Tx-s") && Numeric.ToBool(RadioState.button["Tx-s"]))
                            {
                                if (tmp != RadioState.frequencyB)
                                {
                                    RadioState.frequencyB = tmp;
                                    RadioState.FlagDirty("frequencyB");
                                }
                            }
                            else
                            {
                                if (tmp != RadioState.frequency)
                                {
                                    RadioState.frequency = tmp;
                                    RadioState.FlagDirty("frequency");
                                }
                            }

                        }


                    }
                    break;
                case "FB":
                    // FB is the mirror of FA. FreqDisplayedMessageB overrides the reply, and while
                    // transmitting with "Tx-s" on (on any model but FT450), the FB value is
                    // written into frequency rather than frequencyB.
                    if (FreqDisplayedMessageB != "")
                    {
                        if (RadioState.frequencyB != FreqDisplayedMessageB)
                        {
                            RadioState.frequencyB = FreqDisplayedMessageB;
                            RadioState.FlagDirty("frequencyB");  // Must work from within High-Priority Thread  will still include LCD test elements.
                        }
                    }
                    else if (ParseFreqB(data_in, out tmp))
                    {
                        if (!Numeric.ToBool(RadioState.button["TX"]) || RadioModel == "FT450")
                        {
                            if (tmp != RadioState.frequencyB)
                            {
                                RadioState.frequencyB = tmp;
                                RadioState.FlagDirty("frequencyB");
                            }
                        }
                        else
                        {
                            if (RadioState.button.ContainsKey("Tx-s") && Numeric.ToBool(RadioState.button["Tx-s"]))
                            {
                                if (tmp != RadioState.frequency)
                                {
                                    RadioState.frequency = tmp;
                                    RadioState.FlagDirty("frequency");
                                }
                            }
                            else
                            {
                                if (tmp != RadioState.frequencyB)
                                {
                                    RadioState.frequencyB = tmp;
                                    RadioState.FlagDirty("frequencyB");
                                }
                            }
                        }
                   }
                    break;
                case "IF":
                    // IF replies shorter than 26 characters, or arriving while no "V/M" button
                    // exists, are ignored. The flag character sits at index 22 for FT991, FT891,
                    // FT101, FT10 and FT710, and at index 21 for every other model. It is stored
                    // as is.
                    if (data_in.Length >= 26 && RadioState.button.ContainsKey("V/M"))
                        if (RadioModel == "FT991" || RadioModel == "FT891" || RadioModel == "FT101" || RadioModel == "FT10" || RadioModel == "FT710")
                        {
                            if (RadioState.button["V/M"] != data_in.Substring(22, 1))
                            {
                                RadioState.button["V/M"] = data_in.Substring(22, 1);
                                RadioState.FlagDirtyButton("V/M");
                            }
                        }
                        else
                        {
                            if (RadioState.button["V/M"] != data_in.Substring(21, 1))
                            {
                                RadioState.button["V/M"] = data_in.Substring(21, 1);
                                RadioState.FlagDirtyButton("V/M");
                            }
                        }

                    break;
                case "SC":
                    // Only a three-character SC reply is used, and its third character becomes the
                    // "Scan" button value; SC1, for example, stores "1".
                    if (data_in.Length == 3 && RadioState.button.ContainsKey("Scan"))
                        if (RadioState.button["Scan"] != data_in.Substring(2, 1))
                        {
                            RadioState.button["Scan"] = data_in.Substring(2, 1);
                            RadioState.FlagDirtyButton("Scan");
                        }
                    break;
                case "AN":
                    // The third character selects AN0 or AN1. AN0 fills "Ant" and "RxAnt", and AN1
                    // fills "Ant(s)" and "RxAnt(s)", each dropdown only when its key exists.
                    if (data_in.Length < 3) return;
                    switch (data_in.Substring(0, 3))
                    {
                        case "AN0":
                            if (RadioState.dropdown.ContainsKey("Ant"))
                                if (ParseDrpdwnAntenna(data_in, out tmp))
                                    if (tmp != RadioState.dropdown["Ant"])
                                    {
                                        RadioState.dropdown["Ant"] = tmp;
                                        RadioState.FlagDirtyDropdown("Ant");
                                    }
                            // On FT5000 and FT9000 the character at index 4 is copied straight
                            // into the RxAnt button, so the reply has to reach at least five
                            // characters on those models.
                            if (RadioModel == "FT5000" || RadioModel == "FT9000")
                                if (RadioState.button["RxAnt"] != data_in.Substring(4, 1))
                                {
                                    RadioState.button["RxAnt"] = data_in.Substring(4, 1);
                                    RadioState.FlagDirtyButton("RxAnt");
                                }
                            break;
                        case "AN1":
                            if (RadioState.dropdown.ContainsKey("Ant(s)"))
                                if (ParseDrpdwnAntenna(data_in, out tmp))
                                    if (tmp != RadioState.dropdown["Ant(s)"])
                                    {
                                        RadioState.dropdown["Ant(s)"] = tmp;
                                        RadioState.FlagDirtyDropdown("Ant(s)");
                                    }
                            if (RadioModel == "FT5000" || RadioModel == "FT9000")
                                if (RadioState.button["RxAnt(s)"] != data_in.Substring(4, 1))
                                {
                                    RadioState.button["RxAnt(s)"] = data_in.Substring(4, 1);
                                    RadioState.FlagDirtyButton("RxAnt(s)");
                                }
                            break;
                    }
                    break;
                case "MC":
                    // Memory-channel replies are handled only for FT10, FT101 and FT710, and only
                    // with exactly five characters.
                    if ((RadioModel == "FT10" || RadioModel == "FT101" || RadioModel == "FT710") && data_in.Length == 5)
                    {
                        // _memNumber starts as "Off". Any reply that is not a "5" followed by two
                        // digits therefore ends with the "60 Mtr TX" status at "0".
                        string _memNumber = "Off";
                        // FreqDisplayedMessage is cleared only when the "V/M" button is "0".
                        // Otherwise a label from an earlier reply stays in place until the next
                        // matching channel or a V/M change.
                        if (RadioState.button["V/M"] == "0")
                            FreqDisplayedMessage = "";
                        // A third character of "5" followed by two numeric digits selects, by
                        // zero-based index, an entry of the comma-separated "60 Mtr" list.
                        // Example: MC507 gives index 7, so the eighth entry becomes the "60 Mtr"
                        // dropdown and the FA display switches to the "60 MTR" label.
                        if (data_in.Length == 5 && data_in.Substring(2, 1) == "5" && Numeric.IsNumeric(data_in.Substring(3, 2)))
                        {
                            int _mem = Numeric.ToInt(data_in.Substring(3, 2));
                            _memNumber = RadioState.list["60 Mtr"].Split(',')[_mem];
                            FreqDisplayedMessage = "60 MTR";
                            if (RadioState.dropdown["60 Mtr"] != _memNumber)
                            {
                                RadioState.dropdown["60 Mtr"] = _memNumber;
                                RadioState.FlagDirtyDropdown("60 Mtr");
                            }
                        }
                        // Numeric.FromBool turns the Off test into the status string. The status
                        // is written and flagged only when it changes.
                        string _isMemOn = Numeric.FromBool(_memNumber != "Off");
                        if (RadioState.status["60 Mtr TX"] != _isMemOn)
                        {
                            RadioState.status["60 Mtr TX"] = _isMemOn;
                            RadioState.FlagDirtyStatus("60 Mtr TX");
                        }

                    }
                    break;
                case "MS":
                    // On FT101, a four-character MS reply sets both meter dropdowns. Index 2 picks
                    // the left meter (0 for Power, 1 for Comp), and index 3 picks the right meter
                    // (1 for ALC, 3 for SWR). Other digits leave a dropdown as it was, and these
                    // choices steer the FT101 branch of RM.
                    if (data_in.Length == 4 && RadioModel == "FT101")
                    {
                        if (data_in.Substring(2, 1) == "0" && RadioState.dropdown["Tx Meter(L)"] != "Power")
                        {
                            RadioState.dropdown["Tx Meter(L)"] = "Power";
                            RadioState.FlagDirtyDropdown("Tx Meter(L)");
                        }
                        else if (data_in.Substring(2, 1) == "1" && RadioState.dropdown["Tx Meter(L)"] != "Comp")
                        {
                            RadioState.dropdown["Tx Meter(L)"] = "Comp";
                            RadioState.FlagDirtyDropdown("Tx Meter(L)");
                        }
                        if (data_in.Substring(3, 1) == "1" && RadioState.dropdown["Tx Meter(R)"] != "ALC")
                        {
                            RadioState.dropdown["Tx Meter(R)"] = "ALC";
                            RadioState.FlagDirtyDropdown("Tx Meter(R)");
                        }
                        else if (data_in.Substring(3, 1) == "3" && RadioState.dropdown["Tx Meter(R)"] != "SWR")
                        {
                            RadioState.dropdown["Tx Meter(R)"] = "SWR";
                            RadioState.FlagDirtyDropdown("Tx Meter(R)");
                        }
                    }
                    break;
                case "RF":
                    // RF0 and RF1 update "Roof Fltr" and "Roof Fltr(s)" respectively, each only
                    // when that dropdown key exists. Any other third character falls through with
                    // no change.
                    if (data_in.Length < 3) return;
                    switch (data_in.Substring(0, 3))
                    {
                        case "RF0":
                            if (RadioState.dropdown.ContainsKey("Roof Fltr"))
                                if (ParseDrpdwnRoofFltr(data_in, out tmp))
                                    if (tmp != RadioState.dropdown["Roof Fltr"])
                                    {
                                        RadioState.dropdown["Roof Fltr"] = tmp;
                                        RadioState.FlagDirtyDropdown("Roof Fltr");
                                    }
                            break;
                        case "RF1":
                            if (RadioState.dropdown.ContainsKey("Roof Fltr(s)"))
                                if (ParseDrpdwnRoofFltr(data_in, out tmp))
                                    if (tmp != RadioState.dropdown["Roof Fltr(s)"])
                                    {
                                        RadioState.dropdown["Roof Fltr(s)"] = tmp;
                                        RadioState.FlagDirtyDropdown("Roof Fltr(s)");
                                    }
                            break;
                    }
                    break;
                case "RO":
                    // The ContainsKey test runs first, so models without a "Rotator" slider never
                    // call ParseSldrRotator.
                    if (RadioState.slider.ContainsKey("Rotator") && ParseSldrRotator(data_in, out tmp))
                        if (tmp != RadioState.slider["Rotator"])
                        {
                            RadioState.slider["Rotator"] = tmp;
                            RadioState.FlagDirtySlider("Rotator");
                        }
                    break;
                case "EX":
                    // Each model is matched against one fixed EX prefix of five, six or eight
                    // characters, and all matches feed the single "Contr Lvl" slider through
                    // ParseSldrCntrLevel. && binds tighter than ||, so each FT991 line is a
                    // self-contained test of model, isNew991Firmware and prefix. For example,
                    // FT991 with isNew991Firmware true accepts only EX112.
                    if (data_in.Length < 5) return;
                    if ((RadioModel == "FT950" && data_in.Substring(0, 5) == "EX070") ||
                        (RadioModel == "FT1200" && data_in.Substring(0, 5) == "EX108") ||
                        (RadioModel.Contains("FT2000") && data_in.Substring(0, 5) == "EX092") ||
                        (RadioModel == "FT3000" && data_in.Substring(0, 5) == "EX108") ||
                        (RadioModel == "FT5000" && data_in.Substring(0, 5) == "EX112") ||
                        (RadioModel == "FT9000" && data_in.Substring(0, 5) == "EX085") ||
                        (RadioModel == "FT991") && !isNew991Firmware && (data_in.Substring(0, 5) == "EX114") ||
                        (RadioModel == "FT991") && isNew991Firmware && (data_in.Substring(0, 5) == "EX112") ||
                        (RadioModel == "FT891" && data_in.Substring(0, 6) == "EX1202") ||
                        (RadioModel == "FT101" && data_in.Substring(0, 8) == "EX030202") ||
                        (RadioModel == "FT10" && data_in.Substring(0, 8) == "EX030202") ||
                        (RadioModel == "FT710" && data_in.Substring(0, 8) == "EX030205")
                        )
                        if (ParseSldrCntrLevel(data_in, out tmp))
                            if (tmp != RadioState.slider["Contr Lvl"])
                            {
                                RadioState.slider["Contr Lvl"] = tmp;
                                RadioState.FlagDirtySlider("Contr Lvl");
                            }
                    // FT9000 has a second prefix, EX087, whose parsed value goes to "Contr Lvl(s)"
                    // instead.
                    if (RadioModel == "FT9000" && data_in.Substring(0, 5) == "EX087")
                        if (ParseSldrCntrLevel(data_in, out tmp))
                            if (tmp != RadioState.slider["Contr Lvl(s)"])
                            {
                                RadioState.slider["Contr Lvl(s)"] = tmp;
                                RadioState.FlagDirtySlider("Contr Lvl(s)");
                            }
                    // For seven-character FT891 replies, four EX prefixes store their last
                    // character into CwBfo, DataBfo, RttyBfo or SsbBfo. These are fields rather
                    // than RadioState entries, so no dirty flag follows.
                    if (RadioModel == "FT891" && data_in.Length == 7)
                    {
                        switch (data_in.Substring(0, 6))
                        {
                            case "EX0707":
                                CwBfo = data_in.Substring(6, 1);
                                break;
                            case "EX0812":
                                DataBfo = data_in.Substring(6, 1);
                                break;
                            case "EX1011":
                                RttyBfo = data_in.Substring(6, 1);
                                break;
                            case "EX1107":
                                SsbBfo = data_in.Substring(6, 1);
                                break;
                        }
                    }
                    // CW BK-IN Full Break-In FT101 / FT10 / FT710
                    if (RadioModel == "FT101" && data_in.Length == 9 && data_in.StartsWith("EX020111"))
                        FullBreakIn101 = Numeric.ToBool(data_in.Substring(8, 1));
                    // FT10 and FT710 use the prefix EX020116, and FT101 uses EX020111. In each
                    // case the ninth character of a nine-character reply, converted by
                    // Numeric.ToBool, sets the same FullBreakIn101 field.
                    if (RadioModel == "FT10" && data_in.Length == 9 && data_in.StartsWith("EX020116"))
                        FullBreakIn101 = Numeric.ToBool(data_in.Substring(8, 1));
                    if (RadioModel == "FT710" && data_in.Length == 9 && data_in.StartsWith("EX020116"))
                        FullBreakIn101 = Numeric.ToBool(data_in.Substring(8, 1));
                    break;
                case "FT":
                    // ParseButnTxVfo returns the transmit selector. On models other than FT450 it
                    // drives TxVFO and the paired Tx-m/Tx-s buttons and TX-MAIN/TX-SUB statuses.
                    // On FT450 it drives Split.
                    if (ParseButnTxVfo(data_in, out tmp))
                    {
                        if (RadioModel != "FT450")
                        {
                            // The four entries are rewritten only when the value differs from
                            // TxVFO. They are always set as a pair, "0" giving the first pair on
                            // and the second off and any other value the reverse, and all four are
                            // flagged together.
                            if (tmp != TxVFO)
                            {
                                TxVFO = tmp;
                                if (tmp == "0")
                                {
                                    RadioState.button["Tx-m"] = "1";
                                    RadioState.button["Tx-s"] = "0";
                                    RadioState.status["TX-MAIN"] = "1";
                                    RadioState.status["TX-SUB"] = "0";
                                }
                                else
                                {
                                    RadioState.button["Tx-m"] = "0";
                                    RadioState.button["Tx-s"] = "1";
                                    RadioState.status["TX-MAIN"] = "0";
                                    RadioState.status["TX-SUB"] = "1";
                                }
                                RadioState.FlagDirtyButton("Tx-m");
                                RadioState.FlagDirtyButton("Tx-s");
                                RadioState.FlagDirtyStatus("TX-MAIN");
                                RadioState.FlagDirtyStatus("TX-SUB");
                            }
                        }
                        else if (RadioModel == "FT450")
                        {
                            // On FT450, tmp is inverted when RxVFO (set by the VS case) is "1", so
                            // Split ends up "1" exactly when the reported selector and RxVFO
                            // differ. Example: RxVFO "1" and a reply parsing to "1" give tmp "0",
                            // so Split becomes "0".
                            if (RxVFO == "1") tmp = tmp == "0" ? "1" : "0";
                            if (RadioState.button["Split"] != tmp)
                            {
                                RadioState.button["Split"] = tmp;
                                RadioState.FlagDirtyButton("Split");
                            }
                            // PTT Tx Display doesn't work in record mode, this fixes it to match what other radios R&R
                            if (tmp == "0")
                            {
                                // After the inversion, tmp "0" makes TxVFO equal to RxVFO, and "1"
                                // makes it the other one. The statuses and TxVFO change only when
                                // the status that should be on is currently off. Example: RxVFO
                                // "1", tmp "0" and TX-SUB off set TX-SUB "1", TX-MAIN "0" and
                                // TxVFO "1".
                                if (RxVFO == "0" && Numeric.ToBool(RadioState.status["TX-MAIN"]) == false)
                                {
                                    RadioState.status["TX-MAIN"] = "1";
                                    RadioState.status["TX-SUB"] = "0";
                                    RadioState.FlagDirtyStatus("TX-MAIN");
                                    RadioState.FlagDirtyStatus("TX-SUB");
                                    TxVFO = "0";
                                }
                                else if (RxVFO == "1" && Numeric.ToBool(RadioState.status["TX-SUB"]) == false)
                                {
                                    RadioState.status["TX-MAIN"] = "0";
                                    RadioState.status["TX-SUB"] = "1";
                                    RadioState.FlagDirtyStatus("TX-MAIN");
                                    RadioState.FlagDirtyStatus("TX-SUB");
                                    TxVFO = "1";
                                }
                            }
                            else if (tmp == "1")
                            {
                                if (RxVFO == "0" && Numeric.ToBool(RadioState.status["TX-SUB"]) == false)
                                {
                                    RadioState.status["TX-MAIN"] = "0";
                                    RadioState.status["TX-SUB"] = "1";
                                    RadioState.FlagDirtyStatus("TX-MAIN");
                                    RadioState.FlagDirtyStatus("TX-SUB");
                                    TxVFO = "1";
                                }
                                else if (RxVFO == "1" && Numeric.ToBool(RadioState.status["TX-MAIN"]) == false)
                                {
                                    RadioState.status["TX-MAIN"] = "1";
                                    RadioState.status["TX-SUB"] = "0";
                                    RadioState.FlagDirtyStatus("TX-MAIN");
                                    RadioState.FlagDirtyStatus("TX-SUB");
                                    TxVFO = "0";
                                }
                            }
                        }
                    }
                    break;
                case "AC":
                    // One AC reply is run through two parsers, ParseATU and ParseButnTune. Each
                    // may update its own button, so "ATU" and "Tune" both come from the same
                    // string.
                    if (ParseATU(data_in, out tmp))
                    {
                        if (tmp != RadioState.button["ATU"])
                        {
                            RadioState.button["ATU"] = tmp;
                            RadioState.FlagDirtyButton("ATU");
                        }
                    }
                    if (ParseButnTune(data_in, out tmp))
                    {
                        if (tmp != RadioState.button["Tune"])
                        {
                            RadioState.button["Tune"] = tmp;
                            RadioState.FlagDirtyButton("Tune");
                        }
                    }
                    break;
                case "CS":
                    if (ParseButnSpot(data_in, out tmp))
                    {
                        if (tmp != RadioState.button["Spot"])
                        {
                            RadioState.button["Spot"] = tmp;
                            RadioState.FlagDirtyButton("Spot");
                        }
                    }
                    break;
                case "PB":
                    // The "DvPly" key is checked first, so models without that button never call
                    // ParseButnDVS.
                    if (RadioState.button.ContainsKey("DvPly"))
                    {
                        if (ParseButnDVS(data_in, out tmp))
                        {
                            if (tmp != RadioState.button["DvPly"])
                            {
                                RadioState.button["DvPly"] = tmp;
                                RadioState.FlagDirtyButton("DvPly");
                            }
                        }
                    }
                    break;
                case "SS":
                    // SS replies must be exactly nine characters. Index 2 is "1" for the (s) keys,
                    // index 3 selects the item, and the value starts at index 4. Item digits with
                    // no case, such as 3 or 7, change nothing.
                    if (data_in.Length == 9)
                    {
                        bool _sub = data_in.Substring(2, 1) == "1" ? true : false;
                        string _data_name = "";
                        int _data_num = 0;
                        string[] _data_list;
                        switch (data_in.Substring(3, 1))
                        {
                            case "0":
                                _data_name = _sub ? "SS Speed(s)" : "SS Speed";
                                if (RadioState.dropdown.ContainsKey(_data_name))
                                {
                                    // The digit at index 4 is used as a zero-based index into the
                                    // list stored under the same name, and the dropdown is set to
                                    // that entry's text. For example, a value digit of 2 selects
                                    // the third entry.
                                    _data_num = Numeric.ToInt(data_in.Substring(4, 1));
                                    // RadioState.list keeps the choices as one comma-separated
                                    // string, which is split again on every reply rather than
                                    // cached.
                                    _data_list = RadioState.list[_data_name].Split(',');
                                    if (RadioState.dropdown[_data_name] != _data_list[_data_num])
                                    {
                                        RadioState.dropdown[_data_name] = _data_list[_data_num];
                                        RadioState.FlagDirtyDropdown(_data_name);
                                    }
                                }
                                break;
                            case "1":
                                _data_name = _sub ? "SS Peak(s)" : "SS Peak";
                                if (RadioState.dropdown.ContainsKey(_data_name))
                                {
                                    _data_num = Numeric.ToInt(data_in.Substring(4, 1));
                                    _data_list = RadioState.list[_data_name].Split(',');
                                    if (RadioState.dropdown[_data_name] != _data_list[_data_num])
                                    {
                                        RadioState.dropdown[_data_name] = _data_list[_data_num];
                                        RadioState.FlagDirtyDropdown(_data_name);
                                    }
                                }
                                break;
                            case "2":
                                _data_name = _sub ? "SS Marker(s)" : "SS Marker";
                                if (RadioState.dropdown.ContainsKey(_data_name))
                                {
                                    _data_num = Numeric.ToInt(data_in.Substring(4, 1));
                                    _data_list = RadioState.list[_data_name].Split(',');
                                    if (RadioState.dropdown[_data_name] != _data_list[_data_num])
                                    {
                                        RadioState.dropdown[_data_name] = _data_list[_data_num];
                                        RadioState.FlagDirtyDropdown(_data_name);
                                    }
                                }
                                break;
                            case "4":
                                _data_name = _sub ? "SS Level(s)" : "SS Level";
                                if (RadioState.slider.ContainsKey(_data_name))
                                {
                                    // Level reads five characters from index 4 as a number, adds
                                    // 30 and truncates toward zero before storing it as text.
                                    // Example: SS04-20.5 gives -20.5 + 30 = 9.5, which is stored
                                    // as "9"; SS14-35.0 gives "-5" for "SS Level(s)".
                                    double _temp = Math.Truncate(Numeric.ToDouble(data_in.Substring(4, 5)) + 30.0);
                                    if (RadioState.slider[_data_name] != _temp.ToString())
                                    {
                                        RadioState.slider[_data_name] = _temp.ToString();
                                        RadioState.FlagDirtySlider(_data_name);
                                    }
                                }
                                break;
                            case "5":
                                _data_name = _sub ? "SS Span(s)" : "SS Span";
                                if (RadioState.dropdown.ContainsKey(_data_name))
                                {
                                    _data_num = Numeric.ToInt(data_in.Substring(4, 1));
                                    _data_list = RadioState.list[_data_name].Split(',');
                                    if (RadioState.dropdown[_data_name] != _data_list[_data_num])
                                    {
                                        RadioState.dropdown[_data_name] = _data_list[_data_num];
                                        RadioState.FlagDirtyDropdown(_data_name);
                                    }
                                }
                                break;
                            case "6":
                                _data_name = _sub ? "SS Mode(s)" : "SS Mode";
                                if (RadioState.dropdown.ContainsKey(_data_name))
                                {
                                    // The mode value is one character: "A" and "B" map to indexes
                                    // 10 and 11, and digits map to themselves. The list for this
                                    // key therefore needs at least twelve entries for "B" to
                                    // resolve.
                                    if (data_in.Substring(4, 1) == "A") _data_num = 10;
                                    else if (data_in.Substring(4, 1) == "B") _data_num = 11;
                                    else _data_num = Numeric.ToInt(data_in.Substring(4, 1));
                                    _data_list = RadioState.list[_data_name].Split(',');
                                    if (RadioState.dropdown[_data_name] != _data_list[_data_num])
                                    {
                                        RadioState.dropdown[_data_name] = _data_list[_data_num];
                                        RadioState.FlagDirtyDropdown(_data_name);
                                    }
                                }
                                break;
                            case "8":
                                // Hold uses the same key whatever index 2 holds. The _sub flag has
                                // no effect for this item.
                                _data_name = "SS Hold";
                                if (RadioState.dropdown.ContainsKey(_data_name))
                                {
                                    _data_num = Numeric.ToInt(data_in.Substring(4, 1));
                                    _data_list = RadioState.list[_data_name].Split(',');
                                    if (RadioState.dropdown[_data_name] != _data_list[_data_num])
                                    {
                                        RadioState.dropdown[_data_name] = _data_list[_data_num];
                                        RadioState.FlagDirtyDropdown(_data_name);
                                    }
                                }
                                break;
                        }
                    }
                    break;
                case "TS":
                    if (ParseButnTxw(data_in, out tmp))
                    {
                        if (tmp != RadioState.button["Txw"])
                        {
                            RadioState.button["Txw"] = tmp;
                            RadioState.FlagDirtyButton("Txw");
                        }
                    }
                    break;
                case "VS":
                    if (ParseButnVFO(data_in, out tmp))
                    {
                        RxVFO = tmp; // Only Used on FT-450, because IF info of FT-450 doesn't give RX VFO stuff
                        // Exactly one of "VFO A" and "VFO B" ends up on. Each button is tested
                        // with Numeric.ToBool and written only when it is in the wrong state, so a
                        // repeated VS reply flags nothing. A value other than "0" or "1" still
                        // sets RxVFO but leaves both buttons alone.
                        if (tmp == "0")
                        {
                            if (!Numeric.ToBool(RadioState.button["VFO A"]))
                            {
                                RadioState.button["VFO A"] = "1";
                                RadioState.FlagDirtyButton("VFO A");
                            }
                            if (Numeric.ToBool(RadioState.button["VFO B"]))
                            {
                                RadioState.button["VFO B"] = "0";
                                RadioState.FlagDirtyButton("VFO B");
                            }
                        }
                        else if (tmp == "1")
                        {
                            if (!Numeric.ToBool(RadioState.button["VFO B"]))
                            {
                                RadioState.button["VFO B"] = "1";
                                RadioState.FlagDirtyButton("VFO B");
                            }
                            if (Numeric.ToBool(RadioState.button["VFO A"]))
                            {
                                RadioState.button["VFO A"] = "0";
                                RadioState.FlagDirtyButton("VFO A");
                            }
                        }
                    }
                    break;
                case "NB":
                    if (data_in.Length < 3) return;
                    switch (data_in.Substring(0, 3))
                    {
                        // Three states map onto the "NBs"/"NBsw" pair. "0" turns both off, "1"
                        // turns "NBs" on and "NBsw" off, and "2" does the reverse. The change test
                        // uses the cached NoiseBlankerModeSub rather than the buttons, and both
                        // buttons are flagged on each change, even when one already held its new
                        // value.
                        case "NB1":
                            if (ParseButnSimple(data_in, out tmp))
                                if (tmp != NoiseBlankerModeSub)
                                {
                                    NoiseBlankerModeSub = tmp; //extra memory to get around cross thread problems on both returns
                                    if (tmp == "0")
                                    {
                                        RadioState.button["NBs"] = tmp;
                                        RadioState.FlagDirtyButton("NBs");
                                        RadioState.button["NBsw"] = tmp;
                                        RadioState.FlagDirtyButton("NBsw");
                                    }
                                    else if (tmp == "1")
                                    {
                                        RadioState.button["NBs"] = tmp;
                                        RadioState.FlagDirtyButton("NBs");
                                        RadioState.button["NBsw"] = "0";
                                        RadioState.FlagDirtyButton("NBsw");
                                    }
                                    else if (tmp == "2")
                                    {
                                        RadioState.button["NBs"] = "0";
                                        RadioState.FlagDirtyButton("NBs");
                                        RadioState.button["NBsw"] = "1";
                                        RadioState.FlagDirtyButton("NBsw");
                                    }
                                }
                            break;
                        // NB0 applies the same three-state mapping to "NB" and "NBw", with
                        // NoiseBlankerMode as the cache. "NBw" is written only when that key
                        // exists.
                        case "NB0":
                            if (ParseButnSimple(data_in, out tmp))
                                if (tmp != NoiseBlankerMode)
                                {
                                    NoiseBlankerMode = tmp; //extra memory to get around cross thread problems on both returns
                                    if (tmp == "0")
                                    {
                                        RadioState.button["NB"] = tmp;
                                        RadioState.FlagDirtyButton("NB");
                                        if (RadioState.button.ContainsKey("NBw"))
                                        {
                                            RadioState.button["NBw"] = tmp;
                                            RadioState.FlagDirtyButton("NBw");
                                        }
                                    }
                                    else if (tmp == "1")
                                    {
                                        RadioState.button["NB"] = tmp;
                                        RadioState.FlagDirtyButton("NB");
                                        if (RadioState.button.ContainsKey("NBw"))
                                        {
                                            RadioState.button["NBw"] = "0";
                                            RadioState.FlagDirtyButton("NBw");
                                        }
                                    }
                                    else if (tmp == "2")
                                    {
                                        RadioState.button["NB"] = "0";
                                        RadioState.FlagDirtyButton("NB");
                                        if (RadioState.button.ContainsKey("NBw"))
                                        {
                                            RadioState.button["NBw"] = "1";
                                            RadioState.FlagDirtyButton("NBw");
                                        }
                                    }
                                }
                            break;
                    }
                    break;
                case "MD":
                    if (data_in.Length < 3) return;
                    switch (data_in.Substring(0, 3))
                    {
                        case "MD0":
                            // A mode change also calls ResetFltrWidthSlider with the new mode and
                            // the current "Filter". The MD1 path does the same with
                            // ResetFltrWidthSliderSub, but only when a "Filter(s)" slider exists.
                            if (ParseDrpDwnMode(data_in, out tmp))
                                if (tmp != RadioState.dropdown["Mode"])
                                {
                                    RadioState.dropdown["Mode"] = tmp;
                                    RadioState.FlagDirtyDropdown("Mode");
                                    ResetFltrWidthSlider(tmp, RadioState.dropdown["Filter"]);
                                }
                            break;
                        case "MD1":
                            if (ParseDrpDwnMode(data_in, out tmp))
                                if (tmp != RadioState.dropdown["Mode(s)"])
                                {
                                    RadioState.dropdown["Mode(s)"] = tmp;
                                    RadioState.FlagDirtyDropdown("Mode(s)");
                                    if (RadioState.slider.ContainsKey("Filter(s)")) ResetFltrWidthSliderSub(tmp, RadioState.dropdown["Filter(s)"]);
                                }
                            break;
                    }
                    break;
                case "ML":
                    if (ParseSldrMonitor(data_in, out tmp))
                        if (tmp != RadioState.slider["Monitor"])
                        {
                            RadioState.slider["Monitor"] = tmp;
                            RadioState.FlagDirtySlider("Monitor");
                        }
                    break;
                case "CN":
                    if (data_in.Length < 3) return;
                    // Most of the prefixes from here on follow one pattern. A third-character 0 or
                    // 1 picks the first or second key, a shared parser converts the reply, and the
                    // key is written and flagged only on change. Replies shorter than three
                    // characters return at the length check.
                    switch (data_in.Substring(0, 3))
                    {
                        case "CN0":
                            if (ParseDrpDwnCTCSS(data_in, out tmp))
                                if (tmp != RadioState.dropdown["CTCSS"])
                                {
                                    RadioState.dropdown["CTCSS"] = tmp;
                                    RadioState.FlagDirtyDropdown("CTCSS");
                                }
                            break;
                        case "CN1":
                            if (ParseDrpDwnCTCSS(data_in, out tmp))
                                if (tmp != RadioState.dropdown["CTCSS(s)"])
                                {
                                    RadioState.dropdown["CTCSS(s)"] = tmp;
                                    RadioState.FlagDirtyDropdown("CTCSS(s)");
                                }
                            break;
                    }
                    break;
                case "CT":
                    if (data_in.Length < 3) return;
                    switch (data_in.Substring(0, 3))
                    {
                        case "CT0":
                            if (ParseDrpDwnTone(data_in, out tmp))
                                if (tmp != RadioState.dropdown["Tone"])
                                {
                                    RadioState.dropdown["Tone"] = tmp;
                                    RadioState.FlagDirtyDropdown("Tone");
                                }
                            break;
                        case "CT1":
                            if (ParseDrpDwnTone(data_in, out tmp))
                                if (tmp != RadioState.dropdown["Tone(s)"])
                                {
                                    RadioState.dropdown["Tone(s)"] = tmp;
                                    RadioState.FlagDirtyDropdown("Tone(s)");
                                }
                            break;
                    }
                    break;
                case "OS":
                    if (data_in.Length < 3) return;
                    switch (data_in.Substring(0, 3))
                    {
                        case "OS0":
                            if (ParseDrpDwnRepeaterShift(data_in, out tmp))
                                if (tmp != RadioState.dropdown["Repeater Shift"])
                                {
                                    RadioState.dropdown["Repeater Shift"] = tmp;
                                    RadioState.FlagDirtyDropdown("Repeater Shift");
                                }
                            break;
                        case "OS1":
                            if (ParseDrpDwnRepeaterShift(data_in, out tmp))
                                if (tmp != RadioState.dropdown["Repeater Shift(s)"])
                                {
                                    RadioState.dropdown["Repeater Shift(s)"] = tmp;
                                    RadioState.FlagDirtyDropdown("Repeater Shift(s)");
                                }
                            break;
                    }
                    break;
                case "PA":
                    if (data_in.Length < 3) return;
                    switch (data_in.Substring(0, 3))
                    {
                        case "PA0":
                            if (ParseDrpdwnPreAmp(data_in, out tmp))
                                if (tmp != RadioState.dropdown["PreAmp"])
                                {
                                    RadioState.dropdown["PreAmp"] = tmp;
                                    RadioState.FlagDirtyDropdown("PreAmp");
                                }
                            break;
                        case "PA1":
                            if (ParseDrpdwnPreAmp(data_in, out tmp))
                                if (tmp != RadioState.dropdown["PreAmp(s)"])
                                {
                                    RadioState.dropdown["PreAmp(s)"] = tmp;
                                    RadioState.FlagDirtyDropdown("PreAmp(s)");
                                }
                            break;
                    }
                    break;
                case "NR":
                    if (data_in.Length < 3) return;
                    switch (data_in.Substring(0, 3))
                    {
                        case "NR0":
                            if (ParseButnSimple(data_in, out tmp))
                                if (tmp != RadioState.button["DNR"])
                                {
                                    RadioState.button["DNR"] = tmp;
                                    RadioState.FlagDirtyButton("DNR");
                                }
                            break;
                        case "NR1":
                            if (ParseButnSimple(data_in, out tmp))
                                if (tmp != RadioState.button["DNRs"])
                                {
                                    RadioState.button["DNRs"] = tmp;
                                    RadioState.FlagDirtyButton("DNRs");
                                }
                            break;
                    }
                    break;
                case "BC":
                    if (data_in.Length < 3) return;
                    switch (data_in.Substring(0, 3))
                    {
                        case "BC0":
                            if (ParseButnSimple(data_in, out tmp))
                                if (tmp != RadioState.button["ANF"])
                                {
                                    RadioState.button["ANF"] = tmp;
                                    RadioState.FlagDirtyButton("ANF");
                                }
                            break;
                        case "BC1":
                            // FT450 Dosen't support Sub Rx Filter ANF 
                            if (ParseButnSimple(data_in, out tmp))
                                if (tmp != RadioState.button["ANFs"])
                                {
                                    RadioState.button["ANFs"] = tmp;
                                    RadioState.FlagDirtyButton("ANFs");
                                }
                            break;
                    }
                    break;
                case "BI":
                    if (ParseButnBKIN(data_in, out tmp))
                        if (tmp != RadioState.button["BK-IN"])
                        {
                            RadioState.button["BK-IN"] = tmp;
                            RadioState.FlagDirtyButton("BK-IN");
                        }
                    break;
                case "BP":
                    if (data_in.Length < 3) return;
                    switch (data_in.Substring(0, 3))
                    {
                        case "BP0":
                            if (ParseButnMNF(data_in, out tmp))
                                if (tmp != RadioState.button["MNF"])
                                {
                                    RadioState.button["MNF"] = tmp;
                                    RadioState.FlagDirtyButton("MNF");
                                }
                            // One BP reply updates both the MNF button and the Notch slider. The
                            // slider stores the parsed number times 10, so a parsed 150 becomes
                            // "1500". Convert.ToInt32 throws FormatException if the parser's
                            // output is not an integer string.
                            if (ParseSldrMNF(data_in, out tmp))
                            {
                                int _temp = Convert.ToInt32(tmp) * 10; // change to 10Hz adjustment for Notch
                                tmp = _temp.ToString();
                                if (tmp != RadioState.slider["Notch"])
                                {
                                    RadioState.slider["Notch"] = tmp;
                                    RadioState.FlagDirtySlider("Notch");
                                }
                            }
                            break;
                        case "BP1":
                            // FT450 Dosen't support Sub Rx Filter MNF
                            if (ParseButnMNF(data_in, out tmp))
                                if (tmp != RadioState.button["MNFs"])
                                {
                                    RadioState.button["MNFs"] = tmp;
                                    RadioState.FlagDirtyButton("MNFs");
                                }
                            if (ParseSldrMNF(data_in, out tmp))
                            {
                                int _temp = Convert.ToInt32(tmp) * 10; // change to 10Hz adjustment for Notch
                                tmp = _temp.ToString();
                                if (tmp != RadioState.slider["Notch(s)"])
                                {
                                    RadioState.slider["Notch(s)"] = tmp;
                                    RadioState.FlagDirtySlider("Notch(s)");
                                }
                            }
                            break;
                    }
                    break;
                case "RI":
                    if (data_in.Length < 3) return;
                    // Only the replies to "RI0" (RI00, RI01) are parsed.
                    if (data_in.StartsWith("RI0"))
                    {
                        // Only replies starting with RI0 reach ParseStatusSWR, whose result is
                        // written to "High SWR" only when it changes.
                        if (ParseStatusSWR(data_in, out tmp))
                        {
                            if (tmp != RadioState.status["High SWR"])
                            {
                                RadioState.status["High SWR"] = tmp;
                                RadioState.FlagDirtyStatus("High SWR");
                            }
                        }
                    }
                    break;
                case "LK":
                    if (ParseButnLock(data_in, out tmp))
                    {
                        // FT5000, FT3000, FT1200 and FT101 report both locks in one combined
                        // value, which the else branch splits. Every other model copies the parsed
                        // value straight into "Lck".
                        if (RadioModel != "FT5000" && RadioModel != "FT3000" && RadioModel != "FT1200" && RadioModel != "FT101")
                        {
                            if (tmp != RadioState.button["Lck"])
                            {
                                RadioState.button["Lck"] = tmp;
                                RadioState.FlagDirtyButton("Lck");
                            }
                        }
                        else
                        {
                            string _valMain = "", _valSub = "";
                            // The combined value runs from 4 to 7: 4 means both off, 5 "Lck" only,
                            // 6 "Lck(s)" only, and 7 both. Example: "6" sets "Lck" to "0" and
                            // "Lck(s)" to "1".
                            if (tmp == "4") { _valMain = "0"; _valSub = "0"; }
                            else if (tmp == "5") { _valMain = "1"; _valSub = "0"; }
                            else if (tmp == "6") { _valMain = "0"; _valSub = "1"; }
                            else if (tmp == "7") { _valMain = "1"; _valSub = "1"; }
                            // Any value outside 4 to 7 leaves both strings empty, and these != ""
                            // guards then skip both writes, so the buttons keep their previous
                            // state.
                            if (_valMain != RadioState.button["Lck"] && _valMain != "")
                            {
                                RadioState.button["Lck"] = _valMain;
                                RadioState.FlagDirtyButton("Lck");
                            }
                            if (_valSub != RadioState.button["Lck(s)"] && _valSub != "")
                            {
                                RadioState.button["Lck(s)"] = _valSub;
                                RadioState.FlagDirtyButton("Lck(s)");
                            }
                        }
                    }
                    break;
                case "NL":
                    if (data_in.Length < 3) return;
                    switch (data_in.Substring(0, 3))
                    {
                        case "NL0":
                            // ParseSldrSimple receives the two-letter prefix and a count argument,
                            // 3 for NL, AG, RG and SQ. One call serves both the 0 and 1 forms, and
                            // the case chooses the target key.
                            if (ParseSldrSimple("NL", 3, data_in, out tmp))
                                if (tmp != RadioState.slider["NB Level"])
                                {
                                    RadioState.slider["NB Level"] = tmp;
                                    RadioState.FlagDirtySlider("NB Level");
                                }
                            break;
                        case "NL1":
                            if (ParseSldrSimple("NL", 3, data_in, out tmp))
                                if (tmp != RadioState.slider["NB(s) Level"])
                                {
                                    RadioState.slider["NB(s) Level"] = tmp;
                                    RadioState.FlagDirtySlider("NB(s) Level");
                                }
                            break;
                    }
                    break;
                case "AG":
                    if (data_in.Length < 3) return;
                    switch (data_in.Substring(0, 3))
                    {
                        case "AG0":
                            if (ParseSldrSimple("AG", 3, data_in, out tmp))
                                if (tmp != RadioState.slider["AF Gain"])
                                {
                                    RadioState.slider["AF Gain"] = tmp;
                                    RadioState.FlagDirtySlider("AF Gain");
                                }
                            break;
                        case "AG1":
                            // AG1 checks for "AF Gain(s)" before parsing. The other slider pairs
                            // here index their keys directly.
                            if (RadioState.slider.ContainsKey("AF Gain(s)") && ParseSldrSimple("AG", 3, data_in, out tmp))
                                if (tmp != RadioState.slider["AF Gain(s)"])
                                {
                                    RadioState.slider["AF Gain(s)"] = tmp;
                                    RadioState.FlagDirtySlider("AF Gain(s)");
                                }
                            break;
                    }
                    break;
                case "MG":
                    if (ParseSldrMicGain(data_in, out tmp))
                        if (tmp != RadioState.slider["Mic Gain"])
                        {
                            RadioState.slider["Mic Gain"] = tmp;
                            RadioState.FlagDirtySlider("Mic Gain");
                        }
                    break;
                case "RG":
                    if (data_in.Length < 3) return;
                    switch (data_in.Substring(0, 3))
                    {
                        case "RG0":
                            if (ParseSldrSimple("RG", 3, data_in, out tmp))
                                if (tmp != RadioState.slider["RF Gain"])
                                {
                                    RadioState.slider["RF Gain"] = tmp;
                                    RadioState.FlagDirtySlider("RF Gain");
                                }
                            break;
                        case "RG1":
                            if (ParseSldrSimple("RG", 3, data_in, out tmp))
                                if (tmp != RadioState.slider["RF Gain(s)"])
                                {
                                    RadioState.slider["RF Gain(s)"] = tmp;
                                    RadioState.FlagDirtySlider("RF Gain(s)");
                                }
                            break;
                    }
                    break;
                case "RA":
                    if (data_in.Length < 3) return;
                    switch (data_in.Substring(0, 3))
                    {
                        case "RA0":
                            if (ParseDrpdwnAttn(data_in, out tmp))
                                if (tmp != RadioState.dropdown["Attn"])
                                {
                                    RadioState.dropdown["Attn"] = tmp;
                                    RadioState.FlagDirtyDropdown("Attn");
                                }
                            break;
                        case "RA1":
                            if (ParseDrpdwnAttn(data_in, out tmp))
                                if (tmp != RadioState.dropdown["Attn(s)"])
                                {
                                    RadioState.dropdown["Attn(s)"] = tmp;
                                    RadioState.FlagDirtyDropdown("Attn(s)");
                                }
                            break;
                    }
                    break;
                case "GT":
                    // AGC replies are ignored while the TX button is "1". The method returns
                    // before either AGC key is read.
                    if (data_in.Length < 3 || RadioState.button["TX"] == "1") return;
                    switch (data_in.Substring(0, 3))
                    {
                        case "GT0":
                            if (ParseDrpdwnAGC(data_in, out tmp))
                                if (tmp != RadioState.dropdown["AGC"])
                                {
                                    RadioState.dropdown["AGC"] = tmp;
                                    RadioState.FlagDirtyDropdown("AGC");
                                }
                            break;
                        case "GT1":
                            if (ParseDrpdwnAGC(data_in, out tmp))
                                if (tmp != RadioState.dropdown["AGC(s)"])
                                {
                                    RadioState.dropdown["AGC(s)"] = tmp;
                                    RadioState.FlagDirtyDropdown("AGC(s)");
                                }
                            break;
                    }
                    break;
                case "RL":
                    if (data_in.Length < 3) return;
                    switch (data_in.Substring(0, 3))
                    {
                        case "RL0":
                            // RL passes a count of 2 to ParseSldrSimple, where NL, AG, RG and SQ
                            // pass 3.
                            if (ParseSldrSimple("RL", 2, data_in, out tmp))
                                if (tmp != RadioState.slider["DNR Level"])
                                {
                                    RadioState.slider["DNR Level"] = tmp;
                                    RadioState.FlagDirtySlider("DNR Level");
                                }
                            break;
                        case "RL1":
                            if (ParseSldrSimple("RL", 2, data_in, out tmp))
                                if (tmp != RadioState.slider["DNR(s) Level"])
                                {
                                    RadioState.slider["DNR(s) Level"] = tmp;
                                    RadioState.FlagDirtySlider("DNR(s) Level");
                                }
                            break;
                    }
                    break;
                case "FR":
                    if (ParseDrpdwnRxStatus(data_in, out tmp))
                        if (tmp != RadioState.dropdown["Rx Status"])
                        {
                            RadioState.dropdown["Rx Status"] = tmp;
                            RadioState.FlagDirtyDropdown("Rx Status");
                        }
                    break;
                case "NA":
                    if (data_in.Length < 3) return;
                    switch (data_in.Substring(0, 3))
                    {
                        case "NA0":
                            if (ParseDrpdwnFilter(data_in, out tmp))
                                if (tmp != RadioState.dropdown["Filter"])
                                {
                                    RadioState.dropdown["Filter"] = tmp;
                                    RadioState.FlagDirtyDropdown("Filter");
                                    // A filter change resets the width slider using the current
                                    // "Mode", just as a mode change in MD uses the current
                                    // "Filter". For the second set, the reset runs only when a
                                    // "Mode(s)" dropdown exists.
                                    ResetFltrWidthSlider(RadioState.dropdown["Mode"], tmp);
                                }
                            break;
                        case "NA1":
                            if (ParseDrpdwnFilter(data_in, out tmp))
                                if (tmp != RadioState.dropdown["Filter(s)"])
                                {
                                    RadioState.dropdown["Filter(s)"] = tmp;
                                    RadioState.FlagDirtyDropdown("Filter(s)");
                                    if (RadioState.dropdown.ContainsKey("Mode(s)")) ResetFltrWidthSliderSub(RadioState.dropdown["Mode(s)"], tmp);
                                }
                            break;
                        case "NA01":
                            // FT2000 /D Diversity Mode
                            break;
                    }
                    break;
                case "PC":
                    // PcCommandAnswered is set on every successfully parsed PC reply, whether or
                    // not the "RF Power" slider changed. It records that a reply arrived, not that
                    // the value moved.
                    if (ParseSldrPower(data_in, out tmp))
                    {
                        if (tmp != RadioState.slider["RF Power"])
                        {
                            RadioState.slider["RF Power"] = tmp;
                            RadioState.FlagDirtySlider("RF Power");
                        }
                        PcCommandAnswered = true;
                    }

                    break;
                case "PR":
                    // The listed models answer in a four-character form whose index 2 must be "0",
                    // with the on/off digit at index 3. Every other model uses a three-character
                    // form with the digit at index 2. Example: on FT991, "PR01" sets ProcOn from
                    // "1", while "PR11" is ignored.
                    switch (RadioModel) {
                        case "FT101":
                        case "FT10":
                        case "FT710":
                        case "FT891":
                        case "FT991":
                        case "FT1200":
                        case "FT3000":
                            if (data_in.Length == 4 && data_in.Substring(2, 1) == "0") ProcOn = Numeric.ToBool(data_in.Substring(3, 1));
                            break;
                        default:
                            if (data_in.Length ==3 ) ProcOn = Numeric.ToBool(data_in.Substring(2, 1));
                            break;

                    }
                    
                    break;
                case "PL":
                    if (ParseSldrProc(data_in, out tmp))
                        if (tmp != RadioState.slider["Proc"])
                        {
                            RadioState.slider["Proc"] = tmp;
                            RadioState.FlagDirtySlider("Proc");
                        }
                    break;
                case "SD":
                    if (ParseSldrBKIN_Dly(data_in, out tmp))
                        if (tmp != RadioState.slider["BK-IN Dly"])
                        {
                            RadioState.slider["BK-IN Dly"] = tmp;
                            RadioState.FlagDirtySlider("BK-IN Dly");
                        }
                    break;
                case "SQ":
                    if (data_in.Length < 3) return;
                    switch (data_in.Substring(0, 3))
                    {
                        case "SQ0":
                            if (ParseSldrSimple("SQ", 3, data_in, out tmp))
                                if (tmp != RadioState.slider["SQL"])
                                {
                                    RadioState.slider["SQL"] = tmp;
                                    RadioState.FlagDirtySlider("SQL");
                                }
                            break;
                        case "SQ1":
                            if (ParseSldrSimple("SQ", 3, data_in, out tmp))
                                if (tmp != RadioState.slider["SQL(s)"])
                                {
                                    RadioState.slider["SQL(s)"] = tmp;
                                    RadioState.FlagDirtySlider("SQL(s)");
                                }
                            break;
                    }
                    break;

                case "ST":
                    // Split is taken from ST only on FT101, FT10 and FT891, with a three-character
                    // reply and "Split" listed in RadioState.buttons. The third character is
                    // stored as is. FT450 derives Split in the FT case instead.
                    if ((RadioModel == "FT101" ||
                        RadioModel == "FT10" ||
                        RadioModel == "FT891") && data_in.Length == 3 && RadioState.buttons.Contains("Split"))
                    {
                        if (RadioState.button["Split"] != data_in.Substring(2, 1))
                        {
                            RadioState.button["Split"] = data_in.Substring(2, 1);
                            RadioState.FlagDirtyButton("Split");
                        }
                    }
                    break;
                case "IS":
                    // IS0 and IS1 feed "IF-Shift" and "IF-Shift(s)" through ParseSldrIfShift,
                    // writing only on change.
                    switch (data_in.Substring(0, 3))
                    {
                        case "IS0":
                            if (ParseSldrIfShift(data_in, out tmp))
                                if (tmp != RadioState.slider["IF-Shift"])
                                {
                                    RadioState.slider["IF-Shift"] = tmp;
                                    RadioState.FlagDirtySlider("IF-Shift");
                                }
                            break;
                        case "IS1":
                            if (ParseSldrIfShift(data_in, out tmp))
                                if (tmp != RadioState.slider["IF-Shift(s)"])
                                {
                                    RadioState.slider["IF-Shift(s)"] = tmp;
                                    RadioState.FlagDirtySlider("IF-Shift(s)");
                                }
                            break;
                    }
                    break;
                case "CO":
                    if (data_in.Length < 3) return;
                    switch (data_in.Substring(0, 3))
                    {
                        case "CO0":
                            // FT450 uses CO0 for the "Contr Lvl" slider. Every other model reads
                            // the "Cntr" and "APF" buttons and the "Contr Freq" and "APF Freq"
                            // sliders from the same string, using several parsers in turn.
                            if (RadioModel == "FT450")
                            {
                                if (ParseSldrCntrLevel(data_in, out tmp))
                                    if (tmp != RadioState.slider["Contr Lvl"])
                                    {
                                        RadioState.slider["Contr Lvl"] = tmp;
                                        RadioState.FlagDirtySlider("Contr Lvl");
                                    }
                            }
                            else
                            {
                                // The current "Mode" text decides what applies. Names containing
                                // SB, AM or FM take the "Cntr" button from the reply, and any
                                // other mode forces it to "0". For example, with a mode containing
                                // CW, "Cntr" is cleared while "APF" is parsed.
                                if (RadioState.dropdown["Mode"].Contains("SB") || RadioState.dropdown["Mode"].Contains("AM") || RadioState.dropdown["Mode"].Contains("FM"))
                                {
                                    if (ParseButnCntr(data_in, out tmp))
                                        if (RadioState.button["Cntr"] != tmp)
                                        {
                                            RadioState.button["Cntr"] = tmp;
                                            RadioState.FlagDirtyButton("Cntr");
                                        }
                                }
                                else
                                {
                                    if (RadioState.button["Cntr"] != "0")
                                    {
                                        RadioState.button["Cntr"] = "0";
                                        RadioState.FlagDirtyButton("Cntr");
                                    }
                                }
                                // APF follows the opposite rule. It is parsed only when the mode
                                // contains CW and the key exists, and otherwise it is cleared to
                                // "0".
                                if (RadioState.dropdown["Mode"].Contains("CW"))
                                {
                                    if (RadioState.button.ContainsKey("APF") && ParseButnAPF(data_in, out tmp))
                                        if (RadioState.button["APF"] != tmp)
                                        {
                                            RadioState.button["APF"] = tmp;
                                            RadioState.FlagDirtyButton("APF");
                                        }
                                }
                                else
                                {
                                    if (RadioState.button.ContainsKey("APF") && RadioState.button["APF"] != "0")
                                    {
                                        RadioState.button["APF"] = "0";
                                        RadioState.FlagDirtyButton("APF");
                                    }
                                }
                                // The frequency is parsed on every CO0 reply but stored only in
                                // SB, FM or AM modes. A reply in any other mode leaves the last
                                // "Contr Freq" untouched.
                                if (ParseSldrCntrFrequency(data_in, out tmp))
                                    if ((RadioState.dropdown["Mode"].Contains("SB") || RadioState.dropdown["Mode"].Contains("FM") || RadioState.dropdown["Mode"].Contains("AM")) && tmp != RadioState.slider["Contr Freq"])
                                    {
                                        RadioState.slider["Contr Freq"] = tmp;
                                        RadioState.FlagDirtySlider("Contr Freq");
                                    }
                                if (RadioState.slider.ContainsKey("APF Freq") && ParseSldrApfFrequency(data_in, out tmp))
                                    if (RadioState.dropdown["Mode"].Contains("CW"))
                                    {
                                        // The APF value is scaled per model before storing. FT2000
                                        // and FT2000D multiply by 12.5 and use Math.Round, which
                                        // rounds halves to even by default: 3 gives 37.5, stored
                                        // as "38", and 5 gives 62.5, stored as "62". For any model
                                        // not listed, the method returns without storing "APF
                                        // Freq".
                                        switch (RadioModel)
                                        {
                                            case "FT101":
                                            case "FT10":
                                            case "FT710":
                                            case "FT891":
                                            case "FT991":
                                            case "FT1200":
                                            case "FT5000":
                                            case "FT3000":
                                                int _temp = Convert.ToInt32(tmp) * 10; // change to 10Hz adjustment for APF (and everything)
                                                tmp = _temp.ToString();
                                                break;
                                            case "FT2000":
                                            case "FT2000D":
                                                tmp = Math.Round(Convert.ToInt32(tmp) * 12.5).ToString();
                                                break;
                                            default:
                                                return;
                                        }
                                        if (RadioState.slider["APF Freq"] != tmp)
                                        {
                                            RadioState.slider["APF Freq"] = tmp;
                                            RadioState.FlagDirtySlider("APF Freq");
                                        }
                                    }
                            }
                            break;
                        case "CO1":
                            // CO1 repeats the CO0 button and slider logic against "Mode(s)" and
                            // the (s) keys. It has no FT450 branch, so FT450 also takes this path.
                            if (RadioState.dropdown["Mode(s)"].Contains("SB") || RadioState.dropdown["Mode(s)"].Contains("AM") || RadioState.dropdown["Mode(s)"].Contains("FM"))
                            {
                                if (ParseButnCntr(data_in, out tmp))
                                    if (RadioState.button["Cntr(s)"] != tmp)
                                    {
                                        RadioState.button["Cntr(s)"] = tmp;
                                        RadioState.FlagDirtyButton("Cntr(s)");
                                    }
                            }
                            else
                            {
                                if (RadioState.button["Cntr(s)"] != "0")
                                {
                                    RadioState.button["Cntr(s)"] = "0";
                                    RadioState.FlagDirtyButton("Cntr(s)");
                                }
                            }
                            if (RadioState.dropdown["Mode(s)"].Contains("CW"))
                            {
                                if (RadioState.button.ContainsKey("APF(s)") && ParseButnAPF(data_in, out tmp))
                                    if (RadioState.button["APF(s)"] != tmp)
                                    {
                                        RadioState.button["APF(s)"] = tmp;
                                        RadioState.FlagDirtyButton("APF(s)");
                                    }
                            }
                            else
                            {
                                if (RadioState.button.ContainsKey("APF(s)") && RadioState.button["APF(s)"] != "0")
                                {
                                    RadioState.button["APF(s)"] = "0";
                                    RadioState.FlagDirtyButton("APF(s)");
                                }
                            }
                            if (ParseSldrCntrFrequency(data_in, out tmp))
                                if ((RadioState.dropdown["Mode(s)"].Contains("SB") || RadioState.dropdown["Mode(s)"].Contains("FM") || RadioState.dropdown["Mode(s)"].Contains("AM")) && tmp != RadioState.slider["Contr Freq(s)"])
                                {
                                    RadioState.slider["Contr Freq(s)"] = tmp;
                                    RadioState.FlagDirtySlider("Contr Freq(s)");
                                }
                            if (RadioState.slider.ContainsKey("APF Freq(s)") && ParseSldrApfFrequency(data_in, out tmp))
                                if (RadioState.dropdown["Mode(s)"].Contains("CW"))
                                {
                                    // Here FT101, FT1200, FT5000 and FT3000 multiply by 10, and
                                    // FT2000/FT2000D multiply by 12.5 with rounding. Any other
                                    // model, FT10 and FT710 included, returns without writing "APF
                                    // Freq(s)".
                                    switch (RadioModel)
                                    {
                                        case "FT101":
                                        case "FT1200":
                                        case "FT5000":
                                        case "FT3000":
                                            int _temp = Convert.ToInt32(tmp) * 10; // change to 10Hz adjustment for APF (and everything)
                                            tmp = _temp.ToString();
                                            break;
                                        case "FT2000":
                                        case "FT2000D":
                                            tmp = Math.Round(Convert.ToInt32(tmp) * 12.5).ToString();
                                            break;
                                        default:
                                            return;
                                    }
                                    if (RadioState.slider["APF Freq(s)"] != tmp)
                                    {
                                        RadioState.slider["APF Freq(s)"] = tmp;
                                        RadioState.FlagDirtySlider("APF Freq(s)");
                                    }
                                }
                            break;
                    }
                    break;
                case "SH":
                    // SH replies need at least five characters. An SH1 reply is handled only when
                    // a "Fltr Width(s)" slider exists.
                    if (data_in.Length < 5) return;
                    switch (data_in.Substring(0, 3))
                    {
                        case "SH0":
                            if (RadioState.slider.ContainsKey("Fltr Width"))
                            {
                                // ResetFltrWidthSlider runs with the current mode and filter on
                                // every SH0 reply, before parsing and whether or not the width
                                // then changes.
                                ResetFltrWidthSlider(RadioState.dropdown["Mode"], RadioState.dropdown["Filter"]);
                                if (ParseSldrFilterWidth(data_in, out tmp))
                                    if (tmp != RadioState.slider["Fltr Width"])
                                    {
                                        RadioState.slider["Fltr Width"] = tmp;
                                        RadioState.FlagDirtySlider("Fltr Width");
                                    }
                            }
                            break;
                        case "SH1":
                            if (RadioState.slider.ContainsKey("Fltr Width(s)"))
                            {
                                ResetFltrWidthSliderSub(RadioState.dropdown["Mode(s)"], RadioState.dropdown["Filter(s)"]);
                                if (ParseSldrFilterWidth(data_in, out tmp))
                                    if (tmp != RadioState.slider["Fltr Width(s)"])
                                    {
                                        RadioState.slider["Fltr Width(s)"] = tmp;
                                        RadioState.FlagDirtySlider("Fltr Width(s)");
                                    }
                            }
                            break;
                    }
                    break;
                case "PS":
                    // A three-character PS0 reply while the "PWR" button is "1" flags an info
                    // message and calls SetButnPWR(false). With "PWR" not "1" the reply does
                    // nothing, so this path runs only while "PWR" still shows "1".
                    if (RadioState.button.ContainsKey("PWR") && data_in.Length == 3 && data_in.Substring(2, 1) == "0" && RadioState.button["PWR"] == "1")
                    {
                        // logout
                        RadioState.FlagInfo("Detected PS0 command");
                        SetButnPWR(false);
                    }
                    break;
                case "VT":
                    // An eight-character VT reply copies its character at index 3 into "VCT" when
                    // that key exists, flagging only a change.
                    if (RadioState.button.ContainsKey("VCT") && data_in.Length == 8)
                    {
                        if (RadioState.button["VCT"] != data_in.Substring(3, 1))
                        {
                            RadioState.button["VCT"] = data_in.Substring(3, 1);
                            RadioState.FlagDirtyButton("VCT");
                        }
                    }
                    break;
                // These prefixes match a case with no body, so they end the switch with no state
                // change, the same result an unknown prefix gets.
                case "BY":
                    break;
                case "VX":
                    break;
                case "VF":
                    break;
                case "VD":
                    break;
            }

        }

    }
}
