/*
 * Parses single replies from a serial radio protocol, where each reply is a command prefix of one
 * to three letters, a body and a ';' terminator, and turns them into display values or direct
 * updates of the shared RadioState. Most parsers first call DetectProtocolError, then strip the
 * prefix letters and terminator with TrimStart and TrimEnd and read fixed character positions.
 * There are two kinds of parser. Value parsers return a success flag and hand a normalised string
 * back through an out parameter. State parsers (BC, DL, NB, NR, and partly AC and IF) write
 * RadioState.button or RadioState.dropdown themselves and flag only entries whose value changed as
 * dirty. Reply layouts differ by model, so many parsers branch on the RadioState.radio string and
 * on is590SG.
 */
using NAudio.Wave;
using System;
using System.Linq;
using static IXVALIN.CommaSeparatedValues;
using static IXVALIN.Database;
using static IXVALIN.Library;
using static IXVALIN.Numeric;
namespace IXVALIN
{
    public partial class Kenwood : IDisposable
    {
        /// <summary>
        /// Treats a reply beginning with "?", or equal to exactly "E" or "O", as an error report
        /// from the radio. It copies the raw reply into the "Faults" message and flags that message
        /// dirty so the fault is shown, then returns true so the caller can drop the reply. Any
        /// other text, including an empty string, returns false and leaves RadioState untouched.
        /// </summary>
        private bool DetectProtocolError(string data)
        {
            if (data.StartsWith("?") || data == "E" || data == "O")
            {
                RadioState.message["Faults"] = "Error code from radio: " + data;
                RadioState.FlagDirtyMessage("Faults");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reads a three-digit body, for example "AC111;". The first digit is the ATU flag, the
        /// second is the RX flag and the third is returned as answer. The method also keeps the
        /// "Auto Tune" dropdown in step with the two flags. It returns false, with answer left at
        /// "0", on an error reply or on a body of any other length.
        /// </summary>
        private bool ParseAC(string data, out string answer)
        {
            answer = "0";
            // On an error reply answer stays "0" and neither the flags nor the dropdown are looked
            // at.
            if (DetectProtocolError(data)) { answer = "0"; return false; }
            else
            {
                // Each TrimStart removes every leading copy of its letter. The bodies handled here
                // start with digits, so only the prefix is removed, and TrimEnd drops the
                // terminator.
                data = data.TrimStart('A').TrimStart('C').TrimEnd(';');
                if (data.Length == 3)
                {
                    bool ATU = false;
                    bool RX = false;
                    if (data[0] == '1') { ATU = true; }
                    if (data[1] == '1') { RX = true; }
                    // By default the third digit is passed through unchanged, so "AC111;" gives
                    // answer "1" and, with both flags set, the dropdown becomes "Both RX/TX".
                    answer = data.Substring(2, 1); //Default
                    // A third digit of '2' reports answer "0" and clears the ATU flag. For example
                    // "AC112;" gives answer "0", and with only RX left set the dropdown becomes
                    // "TX Only".
                    if (data[2] == '2')
                    {
                        answer = "0";
                        ATU = false;
                        ATU = false;
                    }
                    // Both flags set means "Both RX/TX", RX alone means "TX Only", and anything
                    // else means "Off". The dropdown is only written and flagged when its value
                    // actually changes, on models that have the dropdown.
                    if (RadioState.dropdown.ContainsKey("Auto Tune"))
                    if (ATU & RX)
                    {
                        if (RadioState.dropdown["Auto Tune"] != "Both RX/TX")
                        {
                            RadioState.dropdown["Auto Tune"] = "Both RX/TX";
                            RadioState.FlagDirtyDropdown("Auto Tune");
                        }
                    }
                    else if (RX)
                    {
                        if (RadioState.dropdown["Auto Tune"] != "TX Only")
                        {
                            RadioState.dropdown["Auto Tune"] = "TX Only";
                            RadioState.FlagDirtyDropdown("Auto Tune");
                        }
                    }
                    else
                    {
                        if (RadioState.dropdown["Auto Tune"] != "Off")
                        {
                            RadioState.dropdown["Auto Tune"] = "Off";
                            RadioState.FlagDirtyDropdown("Auto Tune");
                        }
                    }
                    // True is returned whether or not the model has an "Auto Tune" dropdown,
                    // because the answer alone is still valid.
                    return true;
                }
                else
                    return false;
            }
        }
        /// <summary>
        /// Extracts a three-digit level from the reply body and returns it as answer. It returns
        /// false, with answer "0", on an error reply, on a short reply or when the digits are not
        /// numeric.
        /// </summary>
        private bool ParseAG(string data, out string answer)
        {
            answer = "0";
            // This length test comes before DetectProtocolError. A one-character error reply such
            // as "E" is therefore rejected here and never reaches the "Faults" message.
            if (data.Length < 4)
                return false;
            if (DetectProtocolError(data))
            {
                return false;
            }
            else
            {
                // After the prefix, the first digit is skipped and the next three are kept, so
                // "AG0120;" gives "120". A body shorter than four characters is rejected so that
                // Substring(1, 3) stays in range.
                data = data.TrimStart('A').TrimStart('G').TrimEnd(';');
                if (data.Length < 4)
                    return false;
                data = data.Substring(1, 3);
                if (data.Length == 0) data = "0";
                // answer is only replaced when IsNumeric accepts the three extracted characters,
                // so a garbled body leaves it at "0".
                if (IsNumeric(data))
                {
                    answer = data;
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Maps the first body digit to an antenna name. '1' gives "One" and '2' gives "Two". '0'
        /// and '9' keep whatever the "Antenna" dropdown already shows and still count as success.
        /// </summary>
        private bool ParseAN(string data, out string antenna)
        {
            if (DetectProtocolError(data))
            {
                // An error reply reports "One" rather than the current dropdown value.
                antenna = "One";
                return false;
            }
            else
            {
                try
                {
                    data = data.TrimStart('A').TrimStart('N').TrimEnd(';');
                    // An empty body makes data[0] throw. The catch below absorbs that, and control
                    // falls through to the fallback.
                    switch (data[0])
                    {
                        case '0':
                            antenna = RadioState.dropdown["Antenna"];
                            return true;
                        case '1':
                            antenna = "One";
                            return true;
                        case '2':
                            antenna = "Two";
                            return true;
                        case '9':
                            antenna = RadioState.dropdown["Antenna"];
                            return true;
                        default:
                            break;
                    }
                }
                catch (Exception)
                {
                }
                // The fallback sits outside the try block, so RadioState.dropdown must contain
                // "Antenna" or this line throws. Unknown digits and empty bodies land here and
                // report failure together with the current dropdown value.
                antenna = RadioState.dropdown["Antenna"];
                return false;
            }
        }

        /// <summary>
        /// Returns the second body character as rxant. For example "AN120;" yields "2" and true. A
        /// short body throws inside Substring, is caught and gives "0" with false.
        /// </summary>
        private bool ParseANButn(string data, out string rxant)
        {
            if (DetectProtocolError(data))
            {
                rxant = "0";
                return false;
            }
            else
            {
                try
                {
                    data = data.TrimStart('A').TrimStart('N').TrimEnd(';');
                    // The first body character is skipped, and only the one at index 1 is read.
                    rxant = data.Substring(1, 1);
                    // When the character is '9' the method reports false, but rxant still holds
                    // "9" rather than "0", so callers must check the return value before using it.
                    if (rxant != "9")
                    {
                        return true;
                    }
                    return false;
                }
                catch (Exception)
                {
                }
                rxant = "0";
                return false;
            }
        }

        /// <summary>
        /// Sets the BC button state from the reply. The text is searched with Contains, including
        /// the prefix, so "BC2" is tested before "BC1" and anything matching neither, such as
        /// "BC0;", switches the buttons off. Models that have a "BC2" button are treated as having
        /// a BC1/BC2 pair. Other models fall back to a single "BC" button, and models with neither
        /// key are left untouched.
        /// </summary>
        private void ParseBC(string data)
        {
            if (data.Contains("BC2"))
            {
                // The pair branch reads button["BC1"] without checking for it, so any model that
                // defines "BC2" must also define "BC1". In the pair, only the reported button is
                // lit and the other is cleared.
                if (RadioState.button.ContainsKey("BC2"))
                {
                    if ("0" != RadioState.button["BC1"])
                    {
                        RadioState.button["BC1"] = "0";
                        RadioState.FlagDirtyButton("BC1");
                    }
                    if ("1" != RadioState.button["BC2"])
                    {
                        RadioState.button["BC2"] = "1";
                        RadioState.FlagDirtyButton("BC2");
                    }
                }
                else if (RadioState.button.ContainsKey("BC"))
                {
                    if ("1" != RadioState.button["BC"])
                    {
                        RadioState.button["BC"] = "1";
                        RadioState.FlagDirtyButton("BC");
                    }
                }
            }
            else if (data.Contains("BC1"))
            {
                if (RadioState.button.ContainsKey("BC2"))
                {
                    if ("1" != RadioState.button["BC1"])
                    {
                        RadioState.button["BC1"] = "1";
                        RadioState.FlagDirtyButton("BC1");
                    }
                    if ("0" != RadioState.button["BC2"])
                    {
                        RadioState.button["BC2"] = "0";
                        RadioState.FlagDirtyButton("BC2");
                    }
                }
                else if (RadioState.button.ContainsKey("BC"))
                {
                    if ("1" != RadioState.button["BC"])
                    {
                        RadioState.button["BC"] = "1";
                        RadioState.FlagDirtyButton("BC");
                    }
                }
            }
            else
            {
                // Off state: both buttons of a pair, or the single "BC" button, are set to "0",
                // and each is flagged only if it was not already "0".
                if (RadioState.button.ContainsKey("BC2"))
                {
                    if ("0" != RadioState.button["BC1"])
                    {
                        RadioState.button["BC1"] = "0";
                        RadioState.FlagDirtyButton("BC1");
                    }
                    if ("0" != RadioState.button["BC2"])
                    {
                        RadioState.button["BC2"] = "0";
                        RadioState.FlagDirtyButton("BC2");
                    }
                }
                else if (RadioState.button.ContainsKey("BC"))
                {
                    if ("0" != RadioState.button["BC"])
                    {
                        RadioState.button["BC"] = "0";
                        RadioState.FlagDirtyButton("BC");
                    }
                }
            }
        }

        /// <summary>
        /// Looks up a tone from the "CTCSS" list using the number in the reply. It returns false
        /// with an empty result when the model has no such list. The prefix letters C, T and N are
        /// stripped in that order, so a reply starting with either "CN" or "CT" reduces to its
        /// digits.
        /// </summary>
        private bool ParseCN(string data, out string result)
        {
            if (RadioState.list.ContainsKey("CTCSS"))
            {
                result = data.TrimStart('C').TrimStart('T').TrimStart('N').TrimEnd(';');
                switch (RadioState.radio)
                {
                    // For these two models the reply number is used directly as a zero-based
                    // index. For example "CN05;" gives index 5.
                    case "TS-590":
                    case "TS-480":
                        result = ElementAt(RadioState.list["CTCSS"], (result.TrimStart('0')).ToInt());
                        return true;
                    // Every other model numbers tones from 1, so one is subtracted. The same
                    // "CN05;" selects index 4.
                    default:
                        result = ElementAt(RadioState.list["CTCSS"], (result.TrimStart('0')).ToInt() - 1);
                        return true;
                }
            }
            // Any existing tone list makes the method succeed, so failure here means only that the
            // list is missing.
            result = "";
            return false;
        }

        /// <summary>
        /// Passes the body through with only the prefix letters and terminator removed, and always
        /// reports success. No check is made on the content.
        /// </summary>
        private bool ParseDC(string data, out string result)
        {
            result = data.TrimStart('D').TrimStart('C').TrimEnd(';');
            return true;
        }

        /// <summary>
        /// Lights at most one of the DNL1, DNL2 and DNL3 buttons from a reply containing "DL1". Any
        /// reply without "DL1" clears all three. Every key is checked with ContainsKey first, so
        /// models with fewer levels simply skip the missing buttons.
        /// </summary>
        private void ParseDL(string data)
        {
            if (data.Contains("DL1"))
            {
                // The level is taken from the fifth character of the whole reply, and only when
                // the reply is exactly five characters long. For example "DL100" has '0' there and
                // lights DNL1. Any other length, or a fifth character other than '0', '1' or '2',
                // leaves all three buttons as they were.
                if (data.Length == 5)
                {
                    switch (data[4])
                    {
                        case '0':
                            if (RadioState.button.ContainsKey("DNL1"))
                            {
                                if ("1" != RadioState.button["DNL1"])
                                {
                                    RadioState.button["DNL1"] = "1";
                                    RadioState.FlagDirtyButton("DNL1");
                                }
                            }
                            if (RadioState.button.ContainsKey("DNL2"))
                            {
                                if ("0" != RadioState.button["DNL2"])
                                {
                                    RadioState.button["DNL2"] = "0";
                                    RadioState.FlagDirtyButton("DNL2");
                                }
                            }
                            if (RadioState.button.ContainsKey("DNL3"))
                            {
                                if ("0" != RadioState.button["DNL3"])
                                {
                                    RadioState.button["DNL3"] = "0";
                                    RadioState.FlagDirtyButton("DNL3");
                                }
                            }
                            break;
                        case '1':
                            if (RadioState.button.ContainsKey("DNL1"))
                            {
                                if ("0" != RadioState.button["DNL1"])
                                {
                                    RadioState.button["DNL1"] = "0";
                                    RadioState.FlagDirtyButton("DNL1");
                                }
                            }
                            if (RadioState.button.ContainsKey("DNL2"))
                            {
                                if ("1" != RadioState.button["DNL2"])
                                {
                                    RadioState.button["DNL2"] = "1";
                                    RadioState.FlagDirtyButton("DNL2");
                                }
                            }
                            if (RadioState.button.ContainsKey("DNL3"))
                            {
                                if ("0" != RadioState.button["DNL3"])
                                {
                                    RadioState.button["DNL3"] = "0";
                                    RadioState.FlagDirtyButton("DNL3");
                                }
                            }
                            break;
                        case '2':
                            if (RadioState.button.ContainsKey("DNL1"))
                            {
                                if ("0" != RadioState.button["DNL1"])
                                {
                                    RadioState.button["DNL1"] = "0";
                                    RadioState.FlagDirtyButton("DNL1");
                                }
                            }
                            if (RadioState.button.ContainsKey("DNL2"))
                            {
                                if ("0" != RadioState.button["DNL2"])
                                {
                                    RadioState.button["DNL2"] = "0";
                                    RadioState.FlagDirtyButton("DNL2");
                                }
                            }
                            if (RadioState.button.ContainsKey("DNL3"))
                            {
                                if ("1" != RadioState.button["DNL3"])
                                {
                                    RadioState.button["DNL3"] = "1";
                                    RadioState.FlagDirtyButton("DNL3");
                                }
                            }
                            break;
                    }
                }
            }
            else
            {
                // Off state: every DNL button that exists is set to "0", and each is flagged only
                // when it changes.
                if (RadioState.button.ContainsKey("DNL1"))
                {
                    if ("0" != RadioState.button["DNL1"])
                    {
                        RadioState.button["DNL1"] = "0";
                        RadioState.FlagDirtyButton("DNL1");
                    }
                }
                if (RadioState.button.ContainsKey("DNL2"))
                {
                    if ("0" != RadioState.button["DNL2"])
                    {
                        RadioState.button["DNL2"] = "0";
                        RadioState.FlagDirtyButton("DNL2");
                    }
                }
                if (RadioState.button.ContainsKey("DNL3"))
                {
                    if ("0" != RadioState.button["DNL3"])
                    {
                        RadioState.button["DNL3"] = "0";
                        RadioState.FlagDirtyButton("DNL3");
                    }
                }
            }
        }

        /// <summary>
        /// Reads an on/off setting from a menu reply. The first digits of the body must match a
        /// model-specific selector, and the character at index 7 is the value. Any non-zero value
        /// is reported as "1". A body too short for the Substring calls throws, which is caught,
        /// and the method then falls through to "0" and false.
        /// </summary>
        private bool ParseExPAButn(string data, out string result)
        {
            data = data.TrimStart('E').TrimStart('X').TrimEnd(';');
            try
            {
                // Unlisted models never match and go straight to the "0"/false result.
                switch (RadioState.radio)
                {
                    case "TS-480":
                        // Three-character selector. For example a body of "02800001" gives index 7
                        // = '1', so the result is "1".
                        if (data.Substring(0, 3) == "028")
                        {
                            result = data.Substring(7, 1);
                            if (result != "0") result = "1";
                            return true;
                        }
                        break;
                    case "TS-2000":
                        // This model needs a five-character selector match before the value at
                        // index 7 is read.
                        if (data.Substring(0, 5) == "02801")
                        {
                            result = data.Substring(7, 1);
                            if (result != "0") result = "1";
                            return true;
                        }
                        break;
                    case "TS-590":
                        // The expected selector depends on is590SG, so that flag must be set
                        // correctly before replies arrive. Otherwise the reply is ignored.
                        if ((data.Substring(0, 3) == "053" && !is590SG)
                            || (data.Substring(0, 3) == "059" && is590SG))

                        {
                            result = data.Substring(7, 1);
                            if (result != "0") result = "1";
                            return true;
                        }
                        break;
                    default:
                        break;
                }
            }
            catch (Exception)
            {
            }
            result = "0";
            return false;
        }

        /// <summary>
        /// Maps a menu reply to a transmit equaliser label using the digit at index 7. Whenever the
        /// selector matches, the result is success, and any digit outside the table falls back to
        /// "Off".
        /// </summary>
        private bool ParseExTxEq(string data, out string result)
        {
            data = data.TrimStart('E').TrimStart('X').TrimEnd(';');
            try
            {
                // This model uses a six-entry table without numbered boost levels. For example a
                // body "02100003" gives '3', which maps to "B Boost".
                if (RadioState.radio == "TS-2000" && data.Substring(0, 3) == "021")
                {
                    data = data.Substring(7, 1);
                    switch (data)
                    {
                        case "0":
                            result = "Off";
                            break;
                        case "1":
                            result = "H Boost";
                            break;
                        case "2":
                            result = "F Pass";
                            break;
                        case "3":
                            result = "B Boost";
                            break;
                        case "4":
                            result = "Conv";
                            break;
                        case "5":
                            result = "User";
                            break;
                        default:
                            result = "Off";
                            break;
                    }
                    return true;
                }

                // && binds more tightly than ||, so each model/selector pair is tested as one
                // unit. Only one of the three can match for a given radio and is590SG setting.
                if (RadioState.radio == "TS-480" && data.Substring(0, 3) == "019"
                    || RadioState.radio == "TS-590" && !is590SG && data.Substring(0, 3) == "030"
                    || (RadioState.radio == "TS-590" && is590SG && data.Substring(0, 3) == "036"))
                {
                    // These models share an eight-entry table that adds numbered boost levels.
                    // With it '3' gives "F Pass" and '7' gives "User".
                    data = data.Substring(7, 1);
                    switch (data)
                    {
                        case "0":
                            result = "Off";
                            break;
                        case "1":
                            result = "H Boost1";
                            break;
                        case "2":
                            result = "H Boost2";
                            break;
                        case "3":
                            result = "F Pass";
                            break;
                        case "4":
                            result = "B Boost1";
                            break;
                        case "5":
                            result = "B Boost2";
                            break;
                        case "6":
                            result = "Conv";
                            break;
                        case "7":
                            result = "User";
                            break;
                        default:
                            result = "Off";
                            break;
                    }
                    return true;
                }
            }
            catch (Exception)
            {
            }
            // A reached "Off" together with false means no selector matched or the body was too
            // short. An unknown digit, by contrast, gives "Off" with true.
            result = "Off";
            return false;
        }

        /// <summary>
        /// Same decoding as ParseExTxEq, with the same two label tables, but matched against the
        /// receive-side selectors for each model.
        /// </summary>
        private bool ParseExRxEq(string data, out string result)
        {
            data = data.TrimStart('E').TrimStart('X').TrimEnd(';');
            try
            {
                if (RadioState.radio == "TS-2000" && data.Substring(0, 3) == "020")
                {
                    data = data.Substring(7, 1);
                    switch (data)
                    {
                        case "0":
                            result = "Off";
                            break;
                        case "1":
                            result = "H Boost";
                            break;
                        case "2":
                            result = "F Pass";
                            break;
                        case "3":
                            result = "B Boost";
                            break;
                        case "4":
                            result = "Conv";
                            break;
                        case "5":
                            result = "User";
                            break;
                        default:
                            result = "Off";
                            break;
                    }
                    return true;
                }
                if (RadioState.radio == "TS-480" && data.Substring(0, 3) == "018"
                    || RadioState.radio == "TS-590" && !is590SG && data.Substring(0, 3) == "031"
                    || (RadioState.radio == "TS-590" && is590SG && data.Substring(0, 3) == "037"))
                {
                    data = data.Substring(7, 1);
                    switch (data)
                    {
                        case "0":
                            result = "Off";
                            break;
                        case "1":
                            result = "H Boost1";
                            break;
                        case "2":
                            result = "H Boost2";
                            break;
                        case "3":
                            result = "F Pass";
                            break;
                        case "4":
                            result = "B Boost1";
                            break;
                        case "5":
                            result = "B Boost2";
                            break;
                        case "6":
                            result = "Conv";
                            break;
                        case "7":
                            result = "User";
                            break;
                        default:
                            result = "Off";
                            break;
                    }
                    return true;
                }
            }
            catch (Exception)
            {
            }
            result = "Off";
            return false;
        }

        /// <summary>
        /// Returns the character at index 7 when the body begins with "018". This selector is
        /// tested on every model, because RadioState.radio is not consulted.
        /// </summary>
        private bool ParseExRxAntButn(string data, out string result)
        {
            result = data.TrimStart('E').TrimStart('X').TrimEnd(';');
            try
            {
                if (result.Substring(0, 3) == "018")
                {
                    result = result.Substring(7, 1);
                    return true;
                }
            }
            catch (Exception)
            {
            }
            // On failure result still holds the stripped body rather than a default value, so it
            // is meaningful only when true is returned.
            return false;
        }

        /// <summary>
        /// Strips "FA" or "FB" and then all leading zeros, so "FA00014074000;" becomes "14074000".
        /// ParseIF also calls this method with a bare eleven-digit slice that has no prefix. Unlike
        /// the other numeric parsers there is no "0" fallback, so an all-zero body yields an empty
        /// string.
        /// </summary>
        private bool ParseFA(string data, out string freq)
        {
            if (DetectProtocolError(data))
            {
                freq = "0";
                return false;
            }
            else
            {
                try
                {
                    freq = data.TrimStart('F').TrimStart('A').TrimStart('B').TrimEnd(';').TrimStart('0');
                    return true;
                }
                catch (Exception)
                {
                    freq = "0";
                    return false;
                }
            }
        }

        /// <summary>
        /// Converts a filter reply into a label and always reports success. Unrecognised codes fall
        /// back to a default label instead of failing.
        /// </summary>
        private bool ParseFL(string data, out string filter)
        {
            switch (RadioState.radio)
            {
                case "TS-850":
                case "TS-950":
                    // These two models report a six-digit code, and the code is matched as a whole
                    // string. For example "FL009007;" gives "CW".
                    filter = data.TrimStart('F').TrimStart('L').TrimEnd(';');
                    switch (filter)
                    {
                        case "003005":
                            filter = "AM";
                            break;
                        case "005005":
                            filter = "AM Nar";
                            break;
                        case "009007":
                            filter = "CW";
                            break;
                        case "010009":
                            filter = "CW Nar";
                            break;
                        case "002003":
                            filter = "FM Nar";
                            break;
                        case "002002":
                            filter = "FM Wide";
                            break;
                        case "007007":
                            filter = "SSB";
                            break;
                        // Any code not listed is shown as "SSB".
                        default:
                            filter = "SSB";
                            break;
                    }
                    break;
                default:
                    // Other models report a single filter number after leading zeros are stripped.
                    // "FL002;" gives "Filter B", and anything except "2" shows "Filter A".
                    filter = data.TrimStart('F').TrimStart('L').TrimEnd(';').TrimStart('0');
                    switch (filter)
                    {
                        case "1":
                            filter = "Filter A";
                            break;
                        case "2":
                            filter = "Filter B";
                            break;
                        default:
                            filter = "Filter A";
                            break;
                    }
                    break;
            }
            return true;
        }

        /// <summary>
        /// Returns the filter width with leading zeros stripped, for example "FW0500;" gives "500".
        /// An all-zero body becomes "0" instead of an empty string. It always succeeds.
        /// </summary>
        private bool ParseFW(string data, out string filter)
        {
            filter = data.TrimStart('F').TrimStart('W').TrimEnd(';').TrimStart('0');
            if (filter.Length == 0) filter = "0";
            return true;
        }

        /// <summary>
        /// On the model string "TS-2000" this returns the number with leading zeros stripped, or
        /// "0". Every other model gets a label instead.
        /// </summary>
        private bool ParseGC(string data, out string result)
        {
            result = data.TrimStart('G').TrimStart('C').TrimEnd(';').TrimStart('0');
            if (result.Length == 0) result = "0";
            switch (RadioState.radio)
            {
                case "TS-2000":
                    break;
                default:
                    // The label comes from Contains on the whole reply, and '1' is tested first.
                    // So "GC1;" gives "Slow", both "GC2;" and "GC3;" give "Fast", and a reply with
                    // none of those digits gives "Off".
                    result = "Off";
                    if (data.Contains("1"))
                        result = "Slow";
                    else if (data.Contains("2"))
                        result = "Fast";
                    else if (data.Contains("3"))
                        result = "Fast";
                    break;
            }
            return true;
        }

        /// <summary>
        /// Turns a time-constant reply into a label and always reports success. One model reads a
        /// number and the others look for particular digits.
        /// </summary>
        private bool ParseGT(string data, out string result)
        {
            switch (RadioState.radio)
            {
                case "TS-2000":
                    result = data.TrimStart('G').TrimStart('T').TrimEnd(';').TrimStart('0');
                    if (result.Length == 0) result = "0";
                    // The parsed number is passed to RoundToScale together with the seven listed
                    // values, and the value it returns picks the label. A returned value outside
                    // the list would show "Off".
                    switch (RoundToScale(new int[] { 0, 1, 5, 7, 12, 14, 20 }, result.ToInt()))
                    {
                        case 0:
                            result = "Off";
                            break;
                        case 1:
                            result = "Ultra Slow";
                            break;
                        case 5:
                            result = "Slow (AM)";
                            break;
                        case 7:
                            result = "Normal (SSB)";
                            break;
                        case 12:
                            result = "Fast (CW)";
                            break;
                        case 14:
                            result = "Faster (FSK)";
                            break;
                        case 20:
                            result = "Ultra Fast";
                            break;
                        default:
                            result = "Off";
                            break;
                    }
                    break;
                default:
                    // '2' is tested before '1' across the whole reply, so "GT2;" gives "Slow",
                    // "GT1;" gives "Fast" and a reply containing both digits, such as "GT12;",
                    // also gives "Slow".
                    result = "Off";
                    if (data.Contains("2"))
                        result = "Slow";
                    else if (data.Contains("1"))
                        result = "Fast";
                    break;
            }
            return true;
        }

        /// <summary>
        /// Reads the combined status reply and applies the parts each model needs straight to
        /// RadioState. It returns false on an error reply or on a body too short for that model's
        /// layout.
        /// </summary>
        private bool ParseIF(string data)
        {
            if (DetectProtocolError(data))
            {
                return false;
            }
            else
            {
                data = data.TrimStart('I').TrimStart('F').TrimEnd(';');

                switch (RadioState.radio)
                {
                    // For these two models the reply is accepted without reading any field.
                    case "TS-590":
                    case "TS-2000":
                        return true;
                    case "TS-480":
                        // This layout is accepted only when the body is exactly 35 characters. The
                        // reads below rely on fixed positions: 0–10 for the frequency, 26 for TX,
                        // 27 for the mode and 30 for split.
                        if (data.Length == 35)
                        {
                            string par;
                            if (ParseFA(data.Substring(0, 11), out par)) // frequency
                            {
                                if (RadioState.frequency != par)
                                {
                                }
                            }
                            // A single mode digit is passed to ParseMD, which maps it to a name.
                            // For example '2' gives "USB", and the "Mode" dropdown is only flagged
                            // dirty when that name changes.
                            if (ParseMD(data[27].ToString(), out par)) // mode
                            {
                                if (RadioState.dropdown["Mode"] != par)
                                {
                                    RadioState.dropdown["Mode"] = par;
                                    RadioState.FlagDirtyDropdown("Mode");
                                }
                            }
                            // The split character is stored as received. The "Split" button key
                            // must exist for this model.
                            if (data[30].ToString() != RadioState.button["Split"])
                            {
                                RadioState.button["Split"] = data[30].ToString();
                                RadioState.FlagDirtyButton("Split");
                            }
                            // The TX state is only copied from the reply while TxError is false
                            // and the "Test" button is not "1", so during those states the reply
                            // cannot override TX.
                            if (!TxError)
                            {
                                if (RadioState.button["Test"] != "1")
                                {
                                    // The two values are compared as booleans through ToBool, so
                                    // only a real change in TX state rewrites and flags the
                                    // button.
                                    if (Numeric.ToBool(data[26].ToString()) != Numeric.ToBool(RadioState.button["TX"]))
                                    {
                                        RadioState.button["TX"] = data[26].ToString();
                                        RadioState.FlagDirtyButton("TX");
                                    }
                                }
                            }
                        }
                        return true;
                    case "TS-450":
                    case "TS-950":
                        // These models take only the mode from position 27. At least 28 body
                        // characters are required, and a shorter body falls through to false.
                        if (data.Length >= 28)
                        {
                            string par;
                            if (ParseMD(data[27].ToString(), out par)) // mode
                            {
                                if (RadioState.dropdown["Mode"] != par)
                                {
                                    RadioState.dropdown["Mode"] = par;
                                    RadioState.FlagDirtyDropdown("Mode");
                                }
                            }
                            return true;
                        }
                        break;
                    default:
                        // Other models need only the eleven frequency digits for the reply to
                        // count as valid.
                        if (data.Length >= 11)
                        {
                            string par;
                            if (ParseFA(data.Substring(0, 11), out par)) // frequency
                            {
                                if (RadioState.frequency != par)
                                {
                                }
                            }
                            return true;
                        }
                        break;
                }
                return false;
            }
        }

        /// <summary>
        /// Converts the IF shift reply into a model-specific form. An empty body first becomes "0".
        /// </summary>
        private bool ParseIS(string data, out string result)
        {
            result = data.TrimStart('I').TrimStart('S').TrimEnd(';');
            if (!(result.Length > 0)) result = "0";
            switch (RadioState.radio)
            {
                case "TS-480":
                    // A missing or short value is treated as "+0000", so it produces the centre
                    // value 1500 below.
                    if (result == "0" || result.Length < 5)
                        result = "+0000";
                    if (result[0] == '-')
                    {
                        // The four digits after the sign are taken away from 1100 and 400 is then
                        // added, so the result is 1500 minus the offset. For example "-0200" gives
                        // 1300.
                        result = (1100 - result.Substring(1, 4).TrimStart('0').ToInt() + 400).ToString();
                        break;
                    }
                    if (result[0] == '+')
                    {
                        result = (1100 + result.Substring(1, 4).TrimStart('0').ToInt() + 400).ToString();
                        break;
                    }
                    // When the first character is not a sign, it is still skipped and the offset
                    // is added as if it were positive. So " 0300" gives 1800, the same as "+0300".
                    result = (1100 + result.Substring(1, 4).TrimStart('0').ToInt() + 400).ToString();
                    break;
                case "TS-870":
                    // For this model the leading sign position is dropped and the four digits are
                    // returned with their zeros kept. For example "+0300" gives "0300". A body
                    // shorter than five characters gives false.
                    if (result.Length >= 5)
                    {
                        result = result.Substring(1, 4);
                        break;
                    }
                    return false;
                default:
                    // Spaces, then '+', then '-', then zeros are stripped in that order. So
                    // "+0300" and "-0300" both give "300", the sign is lost, and an all-zero
                    // offset gives an empty string.
                    result = result.TrimStart(' ').TrimStart('+').TrimStart('-').TrimStart('0');
                    break;
            }
            return true;
        }

        /// <summary>
        /// Returns the keying speed with leading zeros stripped. For example "KS020;" gives "20",
        /// and an all-zero body gives "0". It always succeeds.
        /// </summary>
        private bool ParseKS(string data, out string result)
        {
            result = data.TrimStart('K').TrimStart('S').TrimEnd(';').TrimStart('0');
            if (result.Length == 0) result = "0";
            return true;
        }

        /// <summary>
        /// Maps a mode number to its name. It accepts either a full reply such as "MD3;" or a
        /// single digit passed in by ParseIF.
        /// </summary>
        private bool ParseMD(string data, out string mode)
        {
            if (DetectProtocolError(data))
            {
                mode = "0";
                return false;
            }
            else
            {
                try
                {
                    mode = data.TrimStart('M').TrimStart('D').TrimStart('$').TrimEnd(';');
                    // The numbers 1–7 and 9 have names. Any other value, including 0 and 8, falls
                    // to the default and is reported as "LSB" while still counting as success.
                    switch (mode.ToInt())
                    {
                        case 1:
                            mode = "LSB";
                            break;
                        case 2:
                            mode = "USB";
                            break;
                        case 3:
                            mode = "CW";
                            break;
                        case 4:
                            mode = "FM";
                            break;
                        case 5:
                            mode = "AM";
                            break;
                        case 6:
                            mode = "FSK";
                            break;
                        case 7:
                            mode = "CW-R";
                            break;
                        case 9:
                            mode = "FSK-R";
                            break;
                        default:
                            mode = "LSB";
                            break;
                    }
                    return true;
                }
                catch (Exception)
                {
                    // If an exception is thrown while converting or mapping, the result is "LSB"
                    // with false, so callers cannot tell it apart from a real LSB except by the
                    // return value.
                    mode = "LSB";
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns a numeric level with the prefix and leading zeros removed. It shares its pattern
        /// with ParseMX, ParsePC, ParsePR and ParseRG.
        /// </summary>
        private bool ParseML(string data, out string answer)
        {
            answer = "0";
            if (DetectProtocolError(data))
            {
                answer = "0";
                return false;
            }
            else
            {
                // The zeros are trimmed before the terminator is, so for "ML000;" the trims leave
                // only ";". TrimEnd then empties the string, and the next line turns it into "0".
                data = data.TrimStart('M').TrimStart('L').TrimStart('0').TrimEnd(';');
                if (data.Length == 0) data = "0";
                if (IsNumeric(data))
                {
                    answer = data;
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Same pattern as ParseML. For example "MX005;" gives "5". An error reply or a non-numeric
        /// body returns false with answer "0".
        /// </summary>
        private bool ParseMX(string data, out string answer)
        {
            answer = "0";
            if (DetectProtocolError(data))
            {
                answer = "0";
                return false;
            }
            else
            {
                data = data.TrimStart('M').TrimStart('X').TrimStart('0').TrimEnd(';');
                if (data.Length == 0) data = "0";
                if (IsNumeric(data))
                {
                    answer = data;
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Mirrors ParseBC for the noise blanker. "NB2" is tested before "NB1". A model with an
        /// "NB2" button must also have "NB1", and a single-"NB" model turns on for either level.
        /// </summary>
        private void ParseNB(string data)
        {
            if (data.Contains("NB2"))
            {
                if (RadioState.button.ContainsKey("NB2"))
                {
                    if ("0" != RadioState.button["NB1"])
                    {
                        RadioState.button["NB1"] = "0";
                        RadioState.FlagDirtyButton("NB1");
                    }
                    if ("1" != RadioState.button["NB2"])
                    {
                        RadioState.button["NB2"] = "1";
                        RadioState.FlagDirtyButton("NB2");
                    }
                }
                else if (RadioState.button.ContainsKey("NB"))
                {
                    if ("1" != RadioState.button["NB"])
                    {
                        RadioState.button["NB"] = "1";
                        RadioState.FlagDirtyButton("NB");
                    }
                }
            }
            else if (data.Contains("NB1"))
            {
                if (RadioState.button.ContainsKey("NB2"))
                {
                    if ("1" != RadioState.button["NB1"])
                    {
                        RadioState.button["NB1"] = "1";
                        RadioState.FlagDirtyButton("NB1");
                    }
                    if ("0" != RadioState.button["NB2"])
                    {
                        RadioState.button["NB2"] = "0";
                        RadioState.FlagDirtyButton("NB2");
                    }
                }
                else if (RadioState.button.ContainsKey("NB"))
                {
                    if ("1" != RadioState.button["NB"])
                    {
                        RadioState.button["NB"] = "1";
                        RadioState.FlagDirtyButton("NB");
                    }
                }
            }
            else
            {
                if (RadioState.button.ContainsKey("NB2"))
                {
                    if ("0" != RadioState.button["NB1"])
                    {
                        RadioState.button["NB1"] = "0";
                        RadioState.FlagDirtyButton("NB1");
                    }
                    if ("0" != RadioState.button["NB2"])
                    {
                        RadioState.button["NB2"] = "0";
                        RadioState.FlagDirtyButton("NB2");
                    }
                }
                else if (RadioState.button.ContainsKey("NB"))
                {
                    if ("0" != RadioState.button["NB"])
                    {
                        RadioState.button["NB"] = "0";
                        RadioState.FlagDirtyButton("NB");
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors ParseBC for noise reduction. "NR2" is tested first. Pair models require both
        /// "NR1" and "NR2" keys, and single-"NR" models turn on for either level. No state change
        /// is made for a model with neither key.
        /// </summary>
        private void ParseNR(string data)
        {
            if (data.Contains("NR2"))
            {
                if (RadioState.button.ContainsKey("NR2"))
                {
                    if ("1" != RadioState.button["NR2"])
                    {
                        RadioState.button["NR2"] = "1";
                        RadioState.FlagDirtyButton("NR2");
                    }
                    if ("0" != RadioState.button["NR1"])
                    {
                        RadioState.button["NR1"] = "0";
                        RadioState.FlagDirtyButton("NR1");
                    }
                }
                else if (RadioState.button.ContainsKey("NR"))
                {
                    if ("1" != RadioState.button["NR"])
                    {
                        RadioState.button["NR"] = "1";
                        RadioState.FlagDirtyButton("NR");
                    }
                }
            }
            else if (data.Contains("NR1"))
            {
                if (RadioState.button.ContainsKey("NR2"))
                {
                    if ("0" != RadioState.button["NR2"])
                    {
                        RadioState.button["NR2"] = "0";
                        RadioState.FlagDirtyButton("NR2");
                    }
                    if ("1" != RadioState.button["NR1"])
                    {
                        RadioState.button["NR1"] = "1";
                        RadioState.FlagDirtyButton("NR1");
                    }
                }
                else if (RadioState.button.ContainsKey("NR"))
                {
                    if ("1" != RadioState.button["NR"])
                    {
                        RadioState.button["NR"] = "1";
                        RadioState.FlagDirtyButton("NR");
                    }
                }
            }
            else
            {
                if (RadioState.button.ContainsKey("NR2"))
                {
                    if ("0" != RadioState.button["NR1"])
                    {
                        RadioState.button["NR1"] = "0";
                        RadioState.FlagDirtyButton("NR1");
                    }
                    if ("0" != RadioState.button["NR2"])
                    {
                        RadioState.button["NR2"] = "0";
                        RadioState.FlagDirtyButton("NR2");
                    }
                }
                else if (RadioState.button.ContainsKey("NR"))
                {
                    if ("0" != RadioState.button["NR"])
                    {
                        RadioState.button["NR"] = "0";
                        RadioState.FlagDirtyButton("NR");
                    }
                }
            }
        }

        /// <summary>
        /// Returns the power level, for example "PC050;" gives "50". An all-zero body gives "0". An
        /// error reply or a non-numeric body reports false with answer "0".
        /// </summary>
        private bool ParsePC(string data, out string answer)
        {
            answer = "0";
            if (DetectProtocolError(data))
            {
                answer = "0";
                return false;
            }
            else
            {
                data = data.TrimStart('P').TrimStart('C').TrimStart('0').TrimEnd(';');
                if (data.Length == 0) data = "0";
                if (IsNumeric(data))
                {
                    answer = data;
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Same pattern as ParsePC for this reply. For example "PR003;" gives "3".
        /// </summary>
        private bool ParsePR(string data, out string answer)
        {
            answer = "0";
            if (DetectProtocolError(data))
            {
                answer = "0";
                return false;
            }
            else
            {
                data = data.TrimStart('P').TrimStart('R').TrimStart('0').TrimEnd(';');
                if (data.Length == 0) data = "0";
                if (IsNumeric(data))
                {
                    answer = data;
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Maps a memory-channel reply to "Off" or a "CH" label. answer starts as "Off", so every
        /// failure path reports "Off" along with false.
        /// </summary>
        private bool ParseQR(string data, out string answer)
        {
            answer = "Off";
            if (DetectProtocolError(data))
            {
                return false;
            }
            else
            {
                data = data.TrimStart('Q').TrimStart('R').TrimEnd(';');

                try
                {
                    // A first body character of "0" means off and succeeds immediately. Any other
                    // first character makes the second character select the channel.
                    if (data.Substring(0, 1) != "0")
                    {
                        // Only the digits 0–9 match. For example a body "13" gives "CH3". A
                        // non-digit leaves the switch without a return and reaches false. A body
                        // shorter than two characters throws inside Substring and ends the same
                        // way.
                        switch (data.Substring(1, 1))
                        {
                            case "0":
                                answer = "CH0";
                                return true;
                            case "1":
                                answer = "CH1";
                                return true;
                            case "2":
                                answer = "CH2";
                                return true;
                            case "3":
                                answer = "CH3";
                                return true;
                            case "4":
                                answer = "CH4";
                                return true;
                            case "5":
                                answer = "CH5";
                                return true;
                            case "6":
                                answer = "CH6";
                                return true;
                            case "7":
                                answer = "CH7";
                                return true;
                            case "8":
                                answer = "CH8";
                                return true;
                            case "9":
                                answer = "CH9";
                                return true;
                        }
                    }
                    else
                    {
                        answer = "Off";
                        return true;
                    }
                }
                catch
                {
                }

                return false;
            }
        }

        /// <summary>
        /// Returns the gain level with leading zeros stripped. An error reply reports "0" with
        /// false. A body that fails IsNumeric leaves answer at its initial "100" with false, so the
        /// fallback value depends on how the call failed.
        /// </summary>
        private bool ParseRG(string data, out string answer)
        {
            answer = "100";
            if (DetectProtocolError(data))
            {
                answer = "0";
                return false;
            }
            else
            {
                data = data.TrimStart('R').TrimStart('G').TrimStart('0').TrimEnd(';');
                if (data.Length == 0) data = "0";
                if (IsNumeric(data))
                {
                    answer = data;
                    return true;
                }
                return false;
            }
        }
    }
}
