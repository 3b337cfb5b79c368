/*
 * Decodes one reply from the radio and mirrors it into the shared RadioState model. ParseCommand
 * picks a handler from the reply's two-letter code. Most handlers call a matching Parse helper,
 * check that the model holds the named button, slider, dropdown or status entry, and store the new
 * string only when it differs, then flag that entry dirty. Several handlers depend on the model
 * name in RadioState.radio, and some keep state between calls: _currFR and _currFT decide Split
 * and A / B, _currSH and _currSL give the CW filter width, and the TX button decides which meter
 * replies count. A few replies make it send a command back through myComSend.
 */
using IXVALIN;

namespace IXVALIN
{
    public partial class Kenwood
    {        
            /// <summary>
            /// Takes one reply that starts with its two-letter code, such as "MG050", and changes
            /// RadioState at most for the entries that reply covers. Strings shorter than two
            /// characters are dropped before any lookup. The result variable passed with out
            /// throughout is a class member, not a local, so every handler overwrites it and no
            /// case may count on a value left by another.
            /// </summary>
            void ParseCommand(string data)            
            {
                // Called when a new command is received from the radio
                if (data.Length < 2) return;
                // Dispatch uses only the first two characters; the rest of the string, digits and
                // any terminator, is left to the handler. A code with no case here matches
                // nothing, so the call ends with no change. Nearly every handler writes only when
                // the parsed value differs from the stored one, so a repeated identical reply
                // raises no dirty flag.
                switch (data.Substring(0, 2))
                {
                    // AC is for TS-890 to get Antenna Tuner settings
                    case "AC":
                        // ParseAC must succeed first; only then, and only if the model has a Tune
                        // button, is the stored value compared. A model without that button
                        // ignores AC replies entirely.
                        if (ParseAC(data, out result))
                            if (RadioState.button.ContainsKey("Tune"))
                            {
                                if (result != RadioState.button["Tune"])
                                {
                                    RadioState.button["Tune"] = result;
                                    RadioState.FlagDirtyButton("Tune");
                                }
                            }
                        break;

                    case "AG":
                        // A bare "AG" with nothing after the code is ignored. The third character
                        // picks the receiver: '1' goes to Sub AF Gain, and every other character,
                        // '0' included, falls to the default branch for the main AF Gain slider.
                        // Both branches hand the whole reply to ParseAG, so the parser must cope
                        // with the receiver digit itself.
                        if (data.Length > 2)
                            switch (data[2])
                            {
                                // AG received for main       
                                default:
                                    if (ParseAG(data, out result))
                                        if (RadioState.slider.ContainsKey("AF Gain"))
                                        {
                                            if (result != RadioState.slider["AF Gain"])
                                            {
                                                RadioState.slider["AF Gain"] = result;
                                                RadioState.FlagDirtySlider("AF Gain");
                                            }
                                        }
                                    break;

                                // AG received for sub          
                                case '1':
                                    if (ParseAG(data, out result))
                                        if (RadioState.slider.ContainsKey("Sub AF Gain"))
                                        {
                                            if (result != RadioState.slider["Sub AF Gain"])
                                            {
                                                RadioState.slider["Sub AF Gain"] = result;
                                                RadioState.FlagDirtySlider("Sub AF Gain");
                                            }
                                        }
                                    break;
                            }
                        break;

                    case "AI":
                        // Any AI reply that lacks "AI2" anywhere in it, such as "AI0" or "AI1",
                        // logs an info message built from the model name and the raw reply, then
                        // asks the radio for AI2. For a "TS-590" replying "AI0" the message reads
                        // "TS-590 in AI0 mode, switching to AI2." An AI2 reply does nothing.
                        if (!data.Contains("AI2"))
                        {
                            RadioState.FlagInfo(RadioState.radio + " in " + data + " mode, switching to AI2.");
                            myComSend("AI2;", false);
                        }
                        break;

                    // Not needed
                    case "AL": break;

                    case "AN":
                        // The Antenna dropdown is updated for any model that has it. Then, only
                        // for "TS-590" with an RX Ant button, the same reply is parsed again by
                        // ParseANButn for that button, so one AN reply can update two controls.
                        if (ParseAN(data, out result))
                            if (RadioState.dropdown.ContainsKey("Antenna"))
                            {
                                if (result != RadioState.dropdown["Antenna"])
                                {
                                    RadioState.dropdown["Antenna"] = result;
                                    RadioState.FlagDirtyDropdown("Antenna");
                                }
                            }
                        if (RadioState.radio == "TS-590")
                            if (RadioState.button.ContainsKey("RX Ant"))
                            {
                                if (ParseANButn(data, out result))
                                {
                                    if (result != RadioState.button["RX Ant"])
                                    {
                                        RadioState.button["RX Ant"] = result;
                                        RadioState.FlagDirtyButton("RX Ant");
                                    }
                                }
                            }
                        break;

                    // Not supported by radios
                    case "AS": break;

                    // AF contour bass level
                    case "BC":
                        // ParseBC receives only the raw reply and returns nothing here, so any
                        // state change for BC happens inside it.
                        ParseBC(data);
                        break;

                    // Beat Cancel Frequency
                    case "BP":
                        // Needs exactly five characters: the code plus three digits and no
                        // terminator. The three digits are stored as sent, leading zeros kept, so
                        // "BP012" stores "012". The length test runs first, so the MNF Freq slider
                        // is read only for well-formed replies, and the model must then hold that
                        // slider since it is read directly.
                        if (data.Length == 5 && data.Substring(2, 3) != RadioState.slider["MNF Freq"])
                        {
                            RadioState.slider["MNF Freq"] = data.Substring(2, 3);
                            RadioState.FlagDirtySlider("MNF Freq");
                        }
                        break;

                    // Busy on sub?
                    case "BY":
                        break;

                    case "CA":
                        // CW-T takes the single character after the code, and the reply must be
                        // exactly three characters long; "CA1" stores "1" and "CA0" stores "0".
                        if (RadioState.button.ContainsKey("CW-T") && data.Length == 3 && data.Substring(2, 1) != RadioState.button["CW-T"])
                        {
                            RadioState.button["CW-T"] = data.Substring(2, 1);
                            RadioState.FlagDirtyButton("CW-T");
                        }
                        break;

                    case "CG":
                        break;

                    // Cross Tone Burst (CTCSS Tone Frequency)
                    case "CN":
                        // The CTCSS dropdown is shared with the TN handler. CN writes it only
                        // while TSQL is "1", and TN writes it only while TSQL is not "1" and TEN
                        // is "1", so at any moment at most one of the two replies can change the
                        // dropdown. Both the dropdown and TSQL must exist.
                        if (ParseCN(data, out result))
                            if (RadioState.dropdown.ContainsKey("CTCSS") && RadioState.button.ContainsKey("TSQL"))
                            {
                                if (result != RadioState.dropdown["CTCSS"] &&
                                    RadioState.button["TSQL"] == "1")
                                {
                                    RadioState.dropdown["CTCSS"] = result;
                                    RadioState.FlagDirtyDropdown("CTCSS");
                                }
                            }
                        break;

                    // Continuous DTCS
                    case "CD": break;

                    // CTCSS on/off
                    case "CT":
                        // Any reply containing "CT1" turns TSQL on; every other CT reply, whatever
                        // follows the code, turns it off.
                        if (RadioState.button.ContainsKey("TSQL"))
                        {
                            if (data.Contains("CT1"))
                            {
                                if ("1" != RadioState.button["TSQL"])
                                {
                                    RadioState.button["TSQL"] = "1";
                                    RadioState.FlagDirtyButton("TSQL");
                                }
                            }
                            else
                            {
                                if ("0" != RadioState.button["TSQL"])
                                {
                                    RadioState.button["TSQL"] = "0";
                                    RadioState.FlagDirtyButton("TSQL");
                                }
                            }
                        }
                        break;

                    // FM data mode on/off
                    case "DA":
                        // Needs exactly three characters; the one character after the code becomes
                        // the Data button value, so "DA1" stores "1".
                        if (RadioState.button.ContainsKey("Data") && data.Length == 3 && data.Substring(2) != RadioState.button["Data"])
                        {
                            RadioState.button["Data"] = data.Substring(2);
                            RadioState.FlagDirtyButton("Data");
                        }
                        break;

                    case "DC":
                        if (ParseDC(data, out result))
                        {
                        }
                        break;

                    case "DL":
                        // ParseDL receives only the raw reply; any state update for DL is made
                        // there.
                        ParseDL(data);
                        break;

                    case "DQ": break;

                    // Various extended commands
                    case "EX":
                        // Every EX reply is offered to each extended-menu parser below in turn,
                        // and each parser's success alone decides whether its control is touched.
                        // One reply can therefore update none, one or several controls; the order
                        // of the blocks only changes the order of the dirty flags.
                        if (RadioState.button.ContainsKey("PA"))
                        {
                            // Found in EX0311 on TS-2000 and in EX030 on TS-590.
                            if (ParseExPAButn(data, out result))
                                if (RadioState.button["PA"] != result)
                                {
                                    RadioState.button["PA"] = result;
                                    RadioState.FlagDirtyButton("PA");
                                }
                        }

                        // The RX Ant check through EX runs only for "TS-2000"; a "TS-590" gets RX
                        // Ant from the AN handler instead.
                        if (RadioState.radio == "TS-2000")
                            // Found in EX04310 on TS-2000
                            if (RadioState.button.ContainsKey("RX Ant"))
                            {
                                if (ParseExRxAntButn(data, out result))
                                    if (RadioState.button["RX Ant"] != result)
                                    {
                                        RadioState.button["RX Ant"] = result;
                                        RadioState.FlagDirtyButton("RX Ant");
                                    }
                            }

                        // Found in EX1311 on TS-2000 and EX150 on TS-590
                        if (RadioState.dropdown.ContainsKey("Tx EQ"))
                        {
                            if (ParseExTxEq(data, out result))
                                if (RadioState.dropdown["Tx EQ"] != result)
                                {
                                    RadioState.dropdown["Tx EQ"] = result;
                                    RadioState.FlagDirtyDropdown("Tx EQ");
                                }
                        }

                        // Found in EX1411 on TS-2000 and EX160 on TS-590
                        if (RadioState.dropdown.ContainsKey("Rx EQ"))
                            if (ParseExRxEq(data, out result))
                                if (RadioState.dropdown["Rx EQ"] != result)
                                {
                                    RadioState.dropdown["Rx EQ"] = result;
                                    RadioState.FlagDirtyDropdown("Rx EQ");
                                }
                        break;

                    // Main frequency
                    case "FA":
                        // While FreqDisplayError holds any text, the main frequency display takes
                        // that text and the FA reply is discarded, frequency and all. Only after
                        // FreqDisplayError is empty again does a later FA reply reach the
                        // frequency.
                        if (FreqDisplayError != "")
                        {
                            if (RadioState.frequency != FreqDisplayError)
                            {
                                RadioState.frequency = FreqDisplayError;
                                RadioState.FlagDirty("frequency");
                            }
                            break;
                        }

                        // TX and Split are read without a ContainsKey check, so the model must
                        // always hold both buttons. While transmitting with split on, FA is
                        // dropped and both stored frequencies stay as they were.
                        if (RadioState.button["TX"] == "1" && RadioState.button["Split"] == "1")
                            break;
                        // Ignore command if transmitting and split operation is enabled.
                        if (ParseFA(data, out result))
                            if (RadioState.button.ContainsKey("A / B"))
                                // Flip button is present
                                if (RadioState.button["A / B"] == "1")
                                {
                                    // B VFO is main VFO. This is a FA command when FB is expected.                                    
                                    if (result != RadioState.frequencyB)
                                    {
                                        // With A / B at "1" the roles are swapped: the FA value
                                        // lands in frequencyB here, and the FB handler below
                                        // stores its value in frequency, so the main display keeps
                                        // following the VFO the radio is receiving on.
                                        RadioState.frequencyB = result;
                                        RadioState.FlagDirty("frequencyB");
                                    }
                                }
                                else
                                {
                                    // A VFO is main VFO. This is a correct FA command.
                                    if (result != RadioState.frequency)
                                    {
                                        RadioState.frequency = result;
                                        RadioState.FlagDirty("frequency");
                                    }
                                }
                            else
                            {
                                // No flip button
                                if (result != RadioState.frequency)
                                {
                                    RadioState.frequency = result;
                                    RadioState.FlagDirty("frequency");
                                }
                            }
                        break;

                    // Sub frequency
                    case "FB":
                        // Mirrors the FA handler using FreqDisplayErrorB and frequencyB, including
                        // the early exit while an error text is set and the drop while
                        // transmitting in split. The value is decoded with ParseFA, the same
                        // parser as FA.
                        if (FreqDisplayErrorB != "")
                        {
                            if (RadioState.frequencyB != FreqDisplayErrorB)
                            {
                                RadioState.frequencyB = FreqDisplayErrorB;
                                RadioState.FlagDirty("frequencyB");
                            }
                            break;
                        }

                        if (RadioState.button["TX"] == "1" && RadioState.button["Split"] == "1")
                            break;
                        // Ignore command if transmitting and split operation is enabled.
                        if (ParseFA(data, out result))
                            if (RadioState.button.ContainsKey("A / B"))
                                // Flip button is present
                                if (RadioState.button["A / B"] == "1")
                                {
                                    // B VFO is main VFO. This is a correct FB command.
                                    if (result != RadioState.frequency)
                                    {
                                        // A / B at "1" means the B VFO is main, so this FB value
                                        // is shown as the main frequency; with A / B at "0" or no
                                        // A / B button, FB goes to frequencyB.
                                        RadioState.frequency = result;
                                        RadioState.FlagDirty("frequency");
                                    }
                                }
                                else
                                {
                                    // A VFO is main VFO. This is an FB command when FA is expected.
                                    if (result != RadioState.frequencyB)
                                    {
                                        RadioState.frequencyB = result;
                                        RadioState.FlagDirty("frequencyB");
                                    }
                                }
                            else
                            {
                                // No flip button
                                if (result != RadioState.frequencyB)
                                {
                                    RadioState.frequencyB = result;
                                    RadioState.FlagDirty("frequencyB");
                                }
                            }
                        break;

                    // Only used in TS-990 and this is not supported
                    case "FD":
                        break;

                    // Filter
                    case "FL":
                        // Only "TS-590", "TS-850" and "TS-950" take the Filter dropdown from FL;
                        // for every other model FL replies change nothing.
                        switch (RadioState.radio)
                        {
                            case "TS-590":
                            case "TS-850":
                            case "TS-950":
                                if (ParseFL(data, out result))
                                    if (RadioState.dropdown.ContainsKey("Filter"))
                                    {
                                        if (result != RadioState.dropdown["Filter"])
                                        {
                                            RadioState.dropdown["Filter"] = result;
                                            RadioState.FlagDirtyDropdown("Filter");
                                        }
                                    }
                                break;
                        }
                        break;

                    // RX VFO A/B selected on TS-590/TS-990
                    case "FR":
                        // Replies shorter than three characters leave _currFR untouched. '0' or
                        // '1' is kept as the receive VFO; any other character stores "0" and sends
                        // "FR0;" so the radio is put back on VFO A for receive.
                        if (data.Length < 3) break;
                        switch (data[2])
                        {
                            case '0':
                                _currFR = data[2].ToString();
                                break;
                            case '1':
                                _currFR = data[2].ToString();
                                break;
                            default:
                                _currFR = "0";
                                // invalid mode, reset to TS-480 compatible mode.
                                myComSend("FR0;", false);
                                break;
                        }
                        // Toggle Split mode.  When FR and FT are different, split is on.
                        if (_currFR != _currFT)
                        {
                            // Split follows from the two stored VFO choices: with _currFR "0" and
                            // _currFT "1", Split becomes "1"; with both "0" or both "1", Split
                            // becomes "0". Until an FT reply arrives the comparison uses whatever
                            // _currFT already held. The Split button is read directly, so it must
                            // exist.
                            if (RadioState.button["Split"] != "1")
                            {
                                RadioState.button["Split"] = "1";
                                RadioState.FlagDirtyButton("Split");
                            }
                        }
                        else if (RadioState.button["Split"] != "0")
                        {
                            RadioState.button["Split"] = "0";
                            RadioState.FlagDirtyButton("Split");
                        }
                        // Toggle A/B to show which VFO is receiving.
                        if (RadioState.button.ContainsKey("A / B") && RadioState.button["A / B"] != _currFR)
                        {
                            // A / B mirrors only the receive VFO, so an FT change alone can switch
                            // Split without touching A / B.
                            RadioState.button["A / B"] = _currFR;
                            RadioState.FlagDirtyButton("A / B");
                        }
                        break;

                    // TX VFO A/B selected on TS-590/TS-990
                    case "FT":
                        // Same rules as FR: shorter replies are ignored, '0' and '1' are stored,
                        // anything else stores "0" and sends "FT0;". The Split and A / B steps
                        // repeat so that either reply, whichever comes last, brings both controls
                        // up to date.
                        if (data.Length < 3) break;
                        switch (data[2])
                        {
                            case '0':
                                _currFT = data[2].ToString();
                                break;
                            case '1':
                                _currFT = data[2].ToString();
                                break;
                            default:
                                _currFT = "0";
                                // invalid mode, reset to TS-480 compatible mode.
                                myComSend("FT0;", false);
                                break;
                        }
                        // Toggle Split mode.  When FR and FT are different, split is on.
                        if (_currFR != _currFT)
                        {
                            if (RadioState.button["Split"] != "1")
                            {
                                RadioState.button["Split"] = "1";
                                RadioState.FlagDirtyButton("Split");
                            }
                        }
                        else if (RadioState.button["Split"] != "0")
                        {
                            RadioState.button["Split"] = "0";
                            RadioState.FlagDirtyButton("Split");
                        }
                        // Toggle A/B to show which VFO is receiving.
                        if (RadioState.button.ContainsKey("A / B") && RadioState.button["A / B"] != _currFR)
                        {
                            RadioState.button["A / B"] = _currFR;
                            RadioState.FlagDirtyButton("A / B");
                        }
                        break;

                    // DSP Low Cut / High Cut on TS-870
                    case "FW":
                        switch (RadioState.radio)
                        {
                            case "TS-870":
                                // On "TS-870" the FW value goes to one of two sliders by the
                                // stored Mode text: a mode containing "SB" or "AM" updates Low
                                // Cut, any other mode updates Fltr Width. The two tests are exact
                                // opposites, so a successful parse updates exactly one of them.
                                // Mode and both sliders are read directly and must exist.
                                bool result1 = ParseFW(data, out result);
                                if (result1 && (RadioState.dropdown["Mode"].Contains("SB") || RadioState.dropdown["Mode"].Contains("AM")))
                                    if (result != RadioState.slider["Low Cut"])
                                    {
                                        RadioState.slider["Low Cut"] = result;
                                        RadioState.FlagDirtySlider("Low Cut");
                                    }
                                if (result1 && (!RadioState.dropdown["Mode"].Contains("SB") && !RadioState.dropdown["Mode"].Contains("AM")))
                                    if (result != RadioState.slider["Fltr Width"])
                                    {
                                        RadioState.slider["Fltr Width"] = result;
                                        RadioState.FlagDirtySlider("Fltr Width");
                                    }
                                break;
                            default:
                                if (ParseFW(data, out result))
                                    if (RadioState.slider.ContainsKey("CW Filter Width"))
                                    {
                                        // Other models store FW as the CW Filter Width only when
                                        // it converts to 50 or more; "30" is dropped while "500"
                                        // is stored.
                                        if (Numeric.ToInt(result) >= 50 && result != RadioState.slider["CW Filter Width"])
                                        {
                                            RadioState.slider["CW Filter Width"] = result;
                                            RadioState.FlagDirtySlider("CW Filter Width");
                                        }
                                    }
                                break;
                        }
                        break;

                    case "GC":
                        // GC sets AGC only on "TS-590", and GT below skips "TS-590", so each model
                        // takes its AGC dropdown from just one of the two replies.
                        switch (RadioState.radio)
                        {
                            case "TS-590":
                                if (ParseGC(data, out result))
                                    if (RadioState.dropdown.ContainsKey("AGC"))
                                    {
                                        if (result != RadioState.dropdown["AGC"])
                                        {
                                            RadioState.dropdown["AGC"] = result;
                                            RadioState.FlagDirtyDropdown("AGC");
                                        }
                                    }
                                break;
                        }
                        break;

                    case "GT":
                        switch (RadioState.radio)
                        {
                            case "TS-590": break;
                            default:
                                if (ParseGT(data, out result))
                                    if (RadioState.dropdown.ContainsKey("AGC"))
                                    {
                                        if (result != RadioState.dropdown["AGC"])
                                        {
                                            RadioState.dropdown["AGC"] = result;
                                            RadioState.FlagDirtyDropdown("AGC");
                                        }
                                    }
                                break;
                        }
                        break;

                    // Frequency and other info about the radio
                    case "IF":
                        // ParseIF reports failure by returning false; the handler then raises a
                        // warning and makes no other change.
                        if (!ParseIF(data))
                        {
                            RadioState.FlagWarning("Error parsing IF; command results.");
                        }
                        break;

                    // DSP Low Cut and High Cut
                    case "IS":
                        switch (RadioState.radio)
                        {
                            case "TS-870":
                                // On "TS-870" the IS value is High Cut when the mode text contains
                                // "SB" or "AM", and IF Shift when it contains "CW". Unlike FW
                                // these tests do not cover every mode, so in a mode matching
                                // neither, IS changes nothing. Other models put IS into FC Shift
                                // when that slider exists.
                                bool result1 = ParseIS(data, out result);
                                if (result1 && (RadioState.dropdown["Mode"].Contains("SB") || RadioState.dropdown["Mode"].Contains("AM")))
                                    if (result != RadioState.slider["High Cut"])
                                    {
                                        RadioState.slider["High Cut"] = result;
                                        RadioState.FlagDirtySlider("High Cut");
                                    }
                                if (result1 && RadioState.dropdown["Mode"].Contains("CW"))
                                    if (result != RadioState.slider["IF Shift"])
                                    {
                                        RadioState.slider["IF Shift"] = result;
                                        RadioState.FlagDirtySlider("IF Shift");
                                    }
                                break;
                            default:
                                if (ParseIS(data, out result))
                                    if (RadioState.slider.ContainsKey("FC Shift"))
                                    {
                                        if (result != RadioState.slider["FC Shift"])
                                        {
                                            RadioState.slider["FC Shift"] = result;
                                            RadioState.FlagDirtySlider("FC Shift");
                                        }
                                    }
                                break;
                        }
                        break;

                    // CW keyer speed
                    case "KS":
                        // KS feeds the CW Speed slider on any model that has it, using ParseKS for
                        // the value.
                        if (ParseKS(data, out result))
                            if (RadioState.slider.ContainsKey("CW Speed"))
                            {
                                if (result != RadioState.slider["CW Speed"])
                                {
                                    RadioState.slider["CW Speed"] = result;
                                    RadioState.FlagDirtySlider("CW Speed");
                                }
                            }
                        break;

                    case "KY":
                        // Any KY reply containing "KY0" sets _kyEmpty; nothing in this handler
                        // sets it back to false, and other KY replies leave it as it was.
                        if (data.Contains("KY0"))
                        {
                            _kyEmpty = true;
                        }
                        break;

                    // TS-980
                    case "LK":
                        // Needs at least three characters; only the single character after the
                        // code becomes the Lock value, so "LK1" and "LK10" both store "1".
                        if (data.Length > 2 && RadioState.button.ContainsKey("Lock") && data.Substring(2, 1) != RadioState.button["Lock"])
                        {
                            RadioState.button["Lock"] = data.Substring(2, 1);
                            RadioState.FlagDirtyButton("Lock");
                        }
                        break;

                    case "MC": break;

                    // Operating mode
                    case "MD":
                        if (ParseMD(data, out result))
                            if (RadioState.dropdown.ContainsKey("Mode"))
                            {
                                if (result != RadioState.dropdown["Mode"])
                                {
                                    RadioState.dropdown["Mode"] = result;
                                    RadioState.FlagDirtyDropdown("Mode");
                                    // ResetTS870Sliders runs only when the "TS-870" mode really
                                    // changes and after Mode is stored, because the FW and IS
                                    // handlers choose their target sliders from that stored Mode
                                    // text.
                                    if (RadioState.radio == "TS-870") ResetTS870Sliders(result);
                                }
                            }
                        break;

                    // Not supported
                    case "ME": break;

                    // Mic Gain level
                    case "MG":
                        if (RadioState.slider.ContainsKey("Mic Gain") && data.Length == 5)
                        {
                            // Needs exactly five characters, three digits after the code. Leading
                            // zeros are dropped so the stored text is a plain number: "MG050"
                            // stores "50", and "MG000" trims to empty and is then stored as "0".
                            // The data parameter is overwritten from here on.
                            data = data.Substring(2).TrimStart('0');
                            if (data == "") { data = "0"; }
                            if (RadioState.slider["Mic Gain"] != data)
                            {
                                RadioState.slider["Mic Gain"] = data;
                                RadioState.FlagDirtySlider("Mic Gain");
                            }
                        }
                        break;

                    case "ML":
                        if (ParseML(data, out result))
                            if (RadioState.slider.ContainsKey("Monitor Level"))
                            {
                                if (result != RadioState.slider["Monitor Level"])
                                {
                                    RadioState.slider["Monitor Level"] = result;
                                    RadioState.FlagDirtySlider("Monitor Level");
                                }
                            }
                        break;

                    // TS-590S, TS-590SG, TS-890S
                    case "MX":
                        // AIP follows the value ParseMX produces and is skipped on models without
                        // that button.
                        if (ParseMX(data, out result))
                            if (RadioState.button.ContainsKey("AIP"))
                            {
                                if (result != RadioState.button["AIP"])
                                {
                                    RadioState.button["AIP"] = result;
                                    RadioState.FlagDirtyButton("AIP");
                                }
                            }
                        break;

                    // Noise Blanker on/off
                    case "NB":
                        // ParseNB receives only the raw reply; no state is set here.
                        ParseNB(data);
                        break;

                    // Noise Blanker filter bandwidth
                    case "NL": break;

                    // Noise reducer on/off
                    case "NR":
                        // ParseNR runs before the range logic below, which then reads the NR1 and
                        // NR2 buttons and the NR Level range entry directly.
                        ParseNR(data);

                        // NR Level logic
                        if (RadioState.sliders.Contains("NR Level"))
                            if (RadioState.buttons.Contains("NR1") &&
                                RadioState.button["NR1"] == "1" &&
                                RadioState.range["NR Level"] != "1,10,0")
                            {
                                // With NR1 on, the NR Level range becomes "1,10,0"; with NR2 on,
                                // it becomes "0,9,0". The slider is set back to "1" and both range
                                // and slider are flagged only when the range text actually
                                // changes, so repeated NR replies leave a level chosen within the
                                // same range alone.
                                RadioState.slider["NR Level"] = "1";
                                RadioState.range["NR Level"] = "1,10,0";
                                RadioState.FlagDirtyRange("NR Level");
                                RadioState.FlagDirtySlider("NR Level");
                            }
                            else if (RadioState.buttons.Contains("NR2") &&
                                RadioState.button["NR2"] == "1" &&
                                RadioState.range["NR Level"] != "0,9,0")
                            {
                                RadioState.slider["NR Level"] = "1";
                                RadioState.range["NR Level"] = "0,9,0";
                                RadioState.FlagDirtyRange("NR Level");
                                RadioState.FlagDirtySlider("NR Level");
                            }
                        break;

                    // Notch on/off
                    case "NT":
                        // One NT reply sets both buttons: "NT1" turns Notch on and MNF off, "NT2"
                        // turns MNF on and Notch off, and "NT0" or any other reply turns both off.
                        // Each button is handled only if the model has it.
                        if (RadioState.button.ContainsKey("Notch"))
                        {
                            if (data.Contains("NT1"))
                            {
                                if ("1" != RadioState.button["Notch"])
                                {
                                    RadioState.button["Notch"] = "1";
                                    RadioState.FlagDirtyButton("Notch");
                                }
                            }
                            else
                            {
                                if ("0" != RadioState.button["Notch"])
                                {
                                    RadioState.button["Notch"] = "0";
                                    RadioState.FlagDirtyButton("Notch");
                                }
                            }
                        }
                        if (RadioState.button.ContainsKey("MNF"))
                        {
                            if (data.Contains("NT2"))
                            {
                                if ("1" != RadioState.button["MNF"])
                                {
                                    RadioState.button["MNF"] = "1";
                                    RadioState.FlagDirtyButton("MNF");
                                }
                            }
                            else
                            {
                                if ("0" != RadioState.button["MNF"])
                                {
                                    RadioState.button["MNF"] = "0";
                                    RadioState.FlagDirtyButton("MNF");
                                }
                            }
                        }
                        break;

                    // Dropdown shows repeater shift on FM
                    case "OS":
                        // Needs exactly three characters. The digits 0, 1 and 2 map to Simplex,
                        // Plus and Minus.
                        if (RadioState.dropdown.ContainsKey("Repeater Shift") && data.Length == 3)
                        {
                            string rf = "";

                            switch (data.Substring(2, 1))
                            {
                                case "0":
                                    rf = "Simplex";
                                    break;

                                case "1":
                                    rf = "Plus";
                                    break;

                                case "2":
                                    rf = "Minus";
                                    break;

                                default:
                                    // Any other digit returns from ParseCommand at once rather
                                    // than leaving the switch, so the dropdown keeps its value.
                                    return;
                            }

                            if (RadioState.dropdown["Repeater Shift"] != rf)
                            {
                                RadioState.dropdown["Repeater Shift"] = rf;
                                RadioState.FlagDirtyDropdown("Repeater Shift");
                            }
                        }
                        break;

                    case "OF": break;

                    // Preamplifier on/off
                    case "PA":
                        // Needs at least three characters. Any reply containing "PA1" turns Pre
                        // on, so "PA10" and "PA11" both count as on; every other reply turns it
                        // off.
                        if (data.Length >= 3 && RadioState.button.ContainsKey("Pre"))
                        {
                            if (data.Contains("PA1"))
                            {
                                if ("1" != RadioState.button["Pre"])
                                {
                                    RadioState.button["Pre"] = "1";
                                    RadioState.FlagDirtyButton("Pre");
                                }
                            }
                            else
                            {
                                if ("0" != RadioState.button["Pre"])
                                {
                                    RadioState.button["Pre"] = "0";
                                    RadioState.FlagDirtyButton("Pre");
                                }
                            }
                        }
                        break;

                    // Not Supported
                    case "PB": break;

                    // RF Power level
                    case "PC":
                        if (ParsePC(data, out result))
                            if (RadioState.slider.ContainsKey("RF Power"))
                            {
                                if (result != RadioState.slider["RF Power"])
                                {
                                    RadioState.slider["RF Power"] = result;
                                    RadioState.FlagDirtySlider("RF Power");
                                }
                            }
                        break;

                    // Processor in / out settings
                    case "PL":

                        // Strips the leading P and L and a trailing ';' and expects six digits.
                        // "PL050060;" becomes "050060": Proc In gets "050" and Proc Out "060",
                        // leading zeros kept.
                        data = data.TrimStart('P').TrimStart('L').TrimEnd(';');
                        // Any other length returns from ParseCommand without touching either
                        // slider.
                        if (data.Length != 6) return;

                        if (RadioState.slider.ContainsKey("Proc In"))
                            if (data.Substring(0, 3) != RadioState.slider["Proc In"])
                            {
                                RadioState.slider["Proc In"] = data.Substring(0, 3);
                                RadioState.FlagDirtySlider("Proc In");
                            }

                        if (RadioState.slider.ContainsKey("Proc Out"))
                            if (data.Substring(3, 3) != RadioState.slider["Proc Out"])
                            {
                                RadioState.slider["Proc Out"] = data.Substring(3, 3);
                                RadioState.FlagDirtySlider("Proc Out");
                            }

                        break;

                    // Processor On/Off
                    case "PR":
                        // The Proc button follows ParsePR and is skipped on models without it.
                        if (ParsePR(data, out result))
                            if (RadioState.button.ContainsKey("Proc"))
                            {
                                if (result != RadioState.button["Proc"])
                                {
                                    RadioState.button["Proc"] = result;
                                    RadioState.FlagDirtyButton("Proc");
                                }
                            }
                        break;

                    // Not supported
                    case "QC":
                        break;

                    // Quick Memory on TS-990
                    case "QR":
                        // Any model with a Quick Memory dropdown takes its value from QR through
                        // ParseQR.
                        if (ParseQR(data, out result))
                            if (RadioState.dropdown.ContainsKey("Quick Memory"))
                            {
                                if (result != RadioState.dropdown["Quick Memory"])
                                {
                                    RadioState.dropdown["Quick Memory"] = result;
                                    RadioState.FlagDirtyDropdown("Quick Memory");
                                }
                            }
                        break;

                    // Not supported
                    case "PS":
                        break;

                    // Attenuator on or off state
                    case "RA":
                        // Needs at least four characters; the two after the code decide ATT.
                        // "RA00" turns ATT off and any other pair, such as "RA01" or "RA02", turns
                        // it on.
                        if (data.Length >= 4 && RadioState.button.ContainsKey("ATT"))
                        {
                            if (!data.Substring(2, 2).Contains("00"))
                            {
                                if ("1" != RadioState.button["ATT"])
                                {
                                    RadioState.button["ATT"] = "1";
                                    RadioState.FlagDirtyButton("ATT");
                                }
                            }
                            else
                            {
                                if ("0" != RadioState.button["ATT"])
                                {
                                    RadioState.button["ATT"] = "0";
                                    RadioState.FlagDirtyButton("ATT");
                                }
                            }
                        }
                        break;

                    // Rf gain level
                    case "RG":
                        if (ParseRG(data, out result))
                            if (RadioState.slider.ContainsKey("RF Gain"))
                            {
                                if (result != RadioState.slider["RF Gain"])
                                {
                                    RadioState.slider["RF Gain"] = result;
                                    RadioState.FlagDirtySlider("RF Gain");
                                }
                            }
                        break;

                    // Noise Reducer setting
                    case "RL":
                        // Works like MG with two digits: exactly four characters, leading zeros
                        // dropped, so "RL05" stores "5" and "RL00" stores "0". The presence test
                        // uses the sliders collection, while the value lives in the slider
                        // dictionary.
                        if (RadioState.sliders.Contains("NR Level") && data.Length == 4)
                        {
                            data = data.Substring(2, 2).TrimStart('0');
                            if (data == "") { data = "0"; }
                            if (RadioState.slider["NR Level"] != data)
                            {
                                RadioState.slider["NR Level"] = data;
                                RadioState.FlagDirtySlider("NR Level");
                            }
                        }
                        break;

                    // Meter on TS-990
                    case "RM":
                        // RM is used only while the model has a Tx Meter dropdown and the TX
                        // button is on or _isManualTuning is set. It then feeds smeter unless Tx
                        // Meter is "Power", where SM replies supply the meter instead, so each
                        // meter choice has one source.
                        if (RadioState.dropdown.ContainsKey("Tx Meter") && (Numeric.ToBool(RadioState.button["TX"]) || _isManualTuning))
                            if (ParseRM(data, out result))
                                if (RadioState.dropdown["Tx Meter"] != "Power" && result != RadioState.smeter)
                                {
                                    RadioState.smeter = result;
                                    RadioState.FlagDirty("smeter");
                                }
                        break;

                    // Not Supported by Application
                    case "RS": break;

                    // RIT on/off
                    case "RT":
                        break;

                    // Radio is not transmitting
                    case "RX":
                        // While TxError is set, RX and TX replies are both ignored and the TX
                        // buttons keep what they showed. A Test button at "1" also blocks the
                        // update; TX and Test are read directly and must exist.
                        if (TxError)
                        {
                            break;
                        }

                        if (RadioState.button["Test"] != "1")
                        {
                            if ("0" != RadioState.button["TX"])
                            {
                                RadioState.button["TX"] = "0";
                                RadioState.FlagDirtyButton("TX");
                            }

                            if (RadioState.button.ContainsKey("TXd"))
                            {
                                if ("0" != RadioState.button["TXd"])
                                {
                                    RadioState.button["TXd"] = "0";
                                    RadioState.FlagDirtyButton("TXd");
                                }
                            }

                            if (RadioState.button.ContainsKey("TXs"))
                            {
                                if ("0" != RadioState.button["TXs"])
                                {
                                    RadioState.button["TXs"] = "0";
                                    RadioState.FlagDirtyButton("TXs");
                                }
                            }

                            if (RadioState.button.ContainsKey("TXt"))
                            {
                                if ("0" != RadioState.button["TXt"])
                                {
                                    RadioState.button["TXt"] = "0";
                                    RadioState.FlagDirtyButton("TXt");
                                }
                            }

                            // "RX1" marks the sub receiver active and "RX0" the main one; both
                            // status entries are written together so one shows "1" and the other
                            // "0". A plain "RX" with no digit clears the TX buttons but leaves the
                            // status alone.
                            if (data.StartsWith("RX1"))
                            {
                                if (RadioState.status.ContainsKey("Sub"))
                                {
                                    if ("1" != RadioState.status["Sub"])
                                    {
                                        RadioState.status["Sub"] = "1";
                                        RadioState.status["Main"] = "0";
                                        RadioState.FlagDirtyStatus("Sub");
                                        RadioState.FlagDirtyStatus("Main");
                                    }
                                }
                            }

                            if (data.StartsWith("RX0"))
                            {
                                if (RadioState.status.ContainsKey("Main"))
                                {
                                    if ("1" != RadioState.status["Main"])
                                    {
                                        RadioState.status["Sub"] = "0";
                                        RadioState.status["Main"] = "1";
                                        RadioState.FlagDirtyStatus("Sub");
                                        RadioState.FlagDirtyStatus("Main");
                                    }
                                }
                            }
                        }
                        break;

                    // Scan status
                    case "SB":
                        break;

                    // Split on/off
                    case "SC":
                        break;

                    // Not Supported on Currently Supported Kenwood Radios
                    case "SD": break;

                    // TS-2000 and TS-850 High Cut-off (kHz)
                    // TS-590                DSP High Cut-off (50-2500)
                    case "SH":
                        // Every model but "TS-850" stores SH in _currSH and shows it as DSP High
                        // Cut-Off, then derives CW Filter Width as _currSH minus the last _currSL.
                        // For a "TS-590" with SH 2400 and SL 300 the width is 2100. A "TS-850"
                        // puts SH into Slope High instead.
                        if (ParseSH(data, out result))
                            if (RadioState.radio != "TS-850")
                            {
                                _currSH = result;
                                if (RadioState.slider.ContainsKey("DSP High Cut-Off"))
                                {
                                    if (RadioState.slider["DSP High Cut-Off"] != result)
                                    {
                                        RadioState.slider["DSP High Cut-Off"] = result;
                                        RadioState.FlagDirtySlider("DSP High Cut-Off");
                                    }
                                }

                                result = (Numeric.ToInt(_currSH) - Numeric.ToInt(_currSL)).ToString();

                                switch (RadioState.radio)
                                {
                                    case "TS-590":
                                        // The width is capped at 2500 on "TS-590" and 2000 on
                                        // other models; SH 3000 with SL 100 gives 2900, which
                                        // becomes 2500 on "TS-590".
                                        if (Numeric.ToInt(result) > 2500) result = "2500";
                                        break;

                                    default:
                                        if (Numeric.ToInt(result) > 2000) result = "2000";
                                        break;
                                }

                                // The floor of 50 is applied after the cap, so a small or negative
                                // difference, such as SH 100 with SL 80, ends as "50".
                                if (Numeric.ToInt(result) < 50) result = "50";

                                if (RadioState.slider.ContainsKey("CW Filter Width"))
                                {
                                    if (result != RadioState.slider["CW Filter Width"])
                                    {
                                        RadioState.slider["CW Filter Width"] = result;
                                        RadioState.FlagDirtySlider("CW Filter Width");
                                    }
                                }
                            }
                            else if (RadioState.radio == "TS-850" || RadioState.radio == "TS-950")
                                if (RadioState.slider.ContainsKey("Slope High"))
                                {
                                    if (result != RadioState.slider["Slope High"])
                                    {
                                        RadioState.slider["Slope High"] = result;
                                        RadioState.FlagDirtySlider("Slope High");
                                    }
                                }
                        break;

                    // TS-2000 and TS-850 Low Cut-off
                    // TS-590                DSP Low Cut-off
                    case "SL":
                        if (ParseSL(data, out result))
                            if (RadioState.radio != "TS-850")
                            {
                                // Same steps as SH with the roles swapped: SL updates _currSL and
                                // DSP Low Cut-Off, and the width uses the stored _currSH. Because
                                // either reply recomputes the width, it tracks whichever edge
                                // changed last.
                                _currSL = result;
                                if (RadioState.slider.ContainsKey("DSP Low Cut-Off"))
                                {
                                    if (RadioState.slider["DSP Low Cut-Off"] != result)
                                    {
                                        RadioState.slider["DSP Low Cut-Off"] = result;
                                        RadioState.FlagDirtySlider("DSP Low Cut-Off");
                                    }
                                }

                                result = (Numeric.ToInt(_currSH) - Numeric.ToInt(_currSL)).ToString();

                                switch (RadioState.radio)
                                {
                                    case "TS-590":
                                        if (Numeric.ToInt(result) > 2500) result = "2500";
                                        break;

                                    default:
                                        if (Numeric.ToInt(result) > 2000) result = "2000";
                                        break;
                                }

                                if (Numeric.ToInt(result) < 50) result = "50";

                                if (RadioState.slider.ContainsKey("CW Filter Width"))
                                {
                                    if (result != RadioState.slider["CW Filter Width"])
                                    {
                                        RadioState.slider["CW Filter Width"] = result;
                                        RadioState.FlagDirtySlider("CW Filter Width");
                                    }
                                }
                            }
                            else if (RadioState.radio == "TS-850" || RadioState.radio == "TS-950")
                                if (RadioState.slider.ContainsKey("Slope Low"))
                                {
                                    // On "TS-850" the SL value goes straight into Slope Low with
                                    // no width calculation.
                                    if (result != RadioState.slider["Slope Low"])
                                    {
                                        RadioState.slider["Slope Low"] = result;
                                        RadioState.FlagDirtySlider("Slope Low");
                                    }
                                }
                        break;

                    // Used to get TX meter data
                    case "SM":
                        // The && binds before ||, so this reads as: TX is "0", or TX is "1" with
                        // the Power meter chosen. While transmitting with any other meter choice,
                        // SM replies are ignored and the RM handler supplies the meter. A model
                        // without a Tx Meter dropdown has only the Power meter.
                        if (RadioState.button["TX"] == "0" || RadioState.button["TX"] == "1" && (!RadioState.dropdown.ContainsKey("Tx Meter") || RadioState.dropdown["Tx Meter"] == "Power"))
                        {
                            // Handle extended SM commands (ie 'SM$0001...')
                            if (data.Length > 2)
                            {
                                // The third character picks the meter. '$', '1' and '3' feed
                                // smeterB, and only while TX is "0"; while transmitting they are
                                // dropped. '2' and every other character, '0' included, feed the
                                // main smeter, both in receive and, with the Power meter, in
                                // transmit. A bare "SM" is ignored.
                                switch (data[2])
                                {
                                    // SM$ (SWR Meter)
                                    case '$':
                                    // SWR (Used to be SM1)
                                    case '1':
                                    //SM3 = ALC Meter
                                    case '3':
                                        if (RadioState.button["TX"] == "0")
                                        {
                                            if (ParseSM(data, out result))
                                            {
                                                if (result != RadioState.smeterB)
                                                {
                                                    RadioState.smeterB = result;
                                                    RadioState.FlagDirty("smeterb");
                                                }
                                            }
                                        }
                                        break;

                                    // SM (after 1/3) signal meter
                                    case '2':
                                    default:
                                        if (ParseSM(data, out result))
                                        {
                                            if (result != RadioState.smeter)
                                            {
                                                RadioState.smeter = result;
                                                RadioState.FlagDirty("smeter");
                                            }
                                        }
                                        break;
                                }
                            }
                        }
                        break;

                    // Squelch level
                    case "SQ":
                        // "TS-2000" routes SQ by the receiver digit: '0' to Squelch and '1' to Sub
                        // Squelch, with any other character ignored. Every other model puts any SQ
                        // reply into Squelch without looking at the digit.
                        switch (RadioState.radio)
                        {
                            case "TS-2000":
                                if (data.Length > 2)
                                {
                                    switch (data[2])
                                    {
                                        // SQ0 Main Squelch
                                        case '0':
                                            if (ParseSQ(data, out result))
                                                if (RadioState.slider.ContainsKey("Squelch"))
                                                {
                                                    if (result != RadioState.slider["Squelch"])
                                                    {
                                                        RadioState.slider["Squelch"] = result;
                                                        RadioState.FlagDirtySlider("Squelch");
                                                    }
                                                }
                                            break;


                                        // SQ1 Sub squelch level
                                        case '1':
                                            if (ParseSQ(data, out result))
                                                if (RadioState.slider.ContainsKey("Sub Squelch"))
                                                {
                                                    if (result != RadioState.slider["Sub Squelch"])
                                                    {
                                                        RadioState.slider["Sub Squelch"] = result;
                                                        RadioState.FlagDirtySlider("Sub Squelch");
                                                    }
                                                }
                                            break;
                                    }
                                }
                                break;
                            default:
                                if (ParseSQ(data, out result))
                                    if (RadioState.slider.ContainsKey("Squelch"))
                                    {
                                        if (result != RadioState.slider["Squelch"])
                                        {
                                            RadioState.slider["Squelch"] = result;
                                            RadioState.FlagDirtySlider("Squelch");
                                        }
                                    }
                                break;
                        }
                        break;

                    // Fine Tuning on/off
                    case "ST": break;

                    // CTCSS Tone Frequency
                    case "TN":
                        // TN writes CTCSS only while TSQL is off and TEN is on, the opposite of
                        // the CN condition, and all three controls must exist on the model.
                        if (ParseTN(data, out result))
                            if (RadioState.dropdown.ContainsKey("CTCSS") && RadioState.button.ContainsKey("TSQL") && RadioState.button.ContainsKey("TEN"))
                            {
                                if (result != RadioState.dropdown["CTCSS"] &&
                                    RadioState.button["TSQL"] != "1" &&
                                    RadioState.button["TEN"] == "1")
                                {
                                    RadioState.dropdown["CTCSS"] = result;
                                    RadioState.FlagDirtyDropdown("CTCSS");
                                }
                            }
                        break;

                    // CTCSS Tone (not CTCSS TSQL)
                    case "TO":
                        // Any reply containing "TO1" turns TEN on; any other TO reply turns it
                        // off.
                        if (RadioState.button.ContainsKey("TEN"))
                        {
                            if (data.Contains("TO1"))
                            {
                                if ("1" != RadioState.button["TEN"])
                                {
                                    RadioState.button["TEN"] = "1";
                                    RadioState.FlagDirtyButton("TEN");
                                }
                            }
                            else
                            {
                                if ("0" != RadioState.button["TEN"])
                                {
                                    RadioState.button["TEN"] = "0";
                                    RadioState.FlagDirtyButton("TEN");
                                }
                            }
                        }
                        break;

                    // Radio is transmitting
                    case "TX":
                        if (TxError)
                        {
                            break;
                        }

                        if (RadioState.button["Test"] != "1")
                        {
                            // The follow-on buttons are set only when TX moves from anything else
                            // to "1", so a repeated TX reply changes nothing. On "TS-2000" TXs is
                            // set only for a reply containing "TX1"; other models set TXd and TXt
                            // whenever they exist. The RX handler clears all three.
                            if ("1" != RadioState.button["TX"])
                            {
                                RadioState.button["TX"] = "1";
                                RadioState.FlagDirtyButton("TX");

                                switch (RadioState.radio)
                                {
                                    case "TS-2000":
                                        if (RadioState.button.ContainsKey("TXs") && data.Contains("TX1"))
                                        {
                                            RadioState.button["TXs"] = "1";
                                            RadioState.FlagDirtyButton("TXs");
                                        }
                                        break;

                                    default:
                                        if (RadioState.button.ContainsKey("TXd"))
                                        {
                                            RadioState.button["TXd"] = "1";
                                            RadioState.FlagDirtyButton("TXd");
                                        }
                                        if (RadioState.button.ContainsKey("TXt"))
                                        {
                                            RadioState.button["TXt"] = "1";
                                            RadioState.FlagDirtyButton("TXt");
                                        }
                                        break;
                                }
                            }
                        }
                        break;

                    // TS-590SG Extra VOX commands
                    case "VD":
                        break;

                    // TS-590SG Extra VOX commands
                    case "VG":
                        break;

                    // TS-590SG VOX on / off
                    case "VX":
                        // VOX follows ParseVX; models without a VOX button ignore VX replies.
                        if (ParseVX(data, out result))
                            if (RadioState.button.ContainsKey("VOX"))
                            {
                                if (result != RadioState.button["VOX"])
                                {
                                    RadioState.button["VOX"] = result;
                                    RadioState.FlagDirtyButton("VOX");
                                }
                            }
                        break;

                    // Not supported
                    case "XI": break;
                }
            }        
    }
}
