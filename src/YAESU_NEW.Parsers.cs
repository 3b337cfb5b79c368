/*
 * Converts fixed-position radio reply strings into the text shown on dropdowns, buttons and
 * sliders, branching on RadioModel wherever models encode a field differently. Each parser reads
 * characters at fixed offsets of the reply and returns true with the value in its out parameter,
 * or false with a fallback; a reply too short for an offset makes Substring throw, and the catch
 * turns that into the false result. Several parsers also read or write shared state:
 * ParseSldrMonitor keeps _monitorOn between button and level replies, and ParseSldrPower stores
 * LastPowerSetting. ParseSldrRotator updates rotor fields and the RtStp button and may send a stop
 * command. The mode-dependent code reads the RadioState dropdowns and sliders.
 */
using System;
using System.Windows.Forms;
using System.Net.Sockets;

namespace IXVALIN
{
    public partial class YAESU_NEW : IDisposable
    {
        /// <summary>
        /// The mode code is the single character at index 3. For an unknown code this still returns
        /// true, with "LSB" from the default branch; false comes only from the catch, for example
        /// when the reply is shorter than four characters.
        /// </summary>
        private bool ParseDrpDwnMode(string data, out string mode) // parse mode text code
        {
            try
            {
                int Freq;
                // The FT891 branch is the only one whose result depends on frequency and on the
                // SsbBfo, CwBfo, RttyBfo and DataBfo settings. The other branches are fixed
                // lookups.
                if (RadioModel == "FT891")
                {
                    // The frequency is read here, once, even for codes that do not use it, so an
                    // unparsable RadioState.frequency affects every code on this model.
                    Freq = Numeric.ToInt(RadioState.frequency);
                    switch (data.Substring(3, 1))
                    {
                        case "1":
                        case "2": // LSB, USB
                            if (SsbBfo == "2")
                            {
                                // This is the sideband choice when SsbBfo is "2". At or below 10
                                // MHz, and outside the 5 to 5.5 MHz window, the result is LSB;
                                // otherwise it is USB. Examples: 7100000 gives LSB, 14200000 gives
                                // USB, and 5357000 gives USB.
                                if ((Freq <= 10000000) && ((Freq <= 5000000) || (Freq >= 5500000)))
                                    mode = "LSB"; // SSB non-inverted (@1430)
                                else
                                    mode = "USB"; // SSB inverted (@1430)
                            }
                            else
                            {
                                // Any SsbBfo other than "1" or "2" lands on USB here.
                                mode = SsbBfo == "1" ? "LSB" : "USB";
                            }
                            break;
                        case "3": // CW
                            mode = "CW";
                            break;
                        case "4": // FM
                            mode = "FM";
                            break;
                        case "5": // AM
                            mode = "AM";
                            break;
                        case "6": // RTTY
                                  // RTTY its actually FSK
                            mode = RttyBfo == "1" ? "FSK" : "FSK-R"; // FSK
                            break;
                        case "7": // CW
                            if (CwBfo == "2")
                            {
                                // This is the same frequency rule as for SSB when CwBfo is "2".
                                // For example, 7030000 gives CW and 14030000 gives CW-R.
                                if ((Freq <= 10000000) && ((Freq <= 5000000) || (Freq >= 5500000)))
                                    mode = "CW";
                                else
                                    mode = "CW-R";
                            }
                            else
                            {
                                // only CW-R in list when CwBfo = -1
                                // so just arbitratily toggle between CW and CWR for inverted light
                                mode = CwBfo == "1" ? "CW" : "CW-R";
                            }
                            break;
                        case "8": // Data (Packet?)
                            // The codes "8" and "C" map the same way. DataBfo "1" gives PKT-L, and
                            // any other value gives PKT-R.
                            mode = DataBfo == "1" ? "PKT-L" : "PKT-R";
                            break;
                        case "9": // RTTY (actually FSK)
                            mode = RttyBfo == "1" ? "FSK" : "FSK-R";
                            break;
                        case "A": // LSB Unknown (use LSB)
                            mode = "LSB";
                            break;
                        case "B": // FM-N
                            mode = "FM-N";
                            break;
                        case "C": // DATA Unknown
                            mode = DataBfo == "1" ? "PKT-L" : "PKT-R";
                            break;
                        default:
                            mode = "LSB";
                            break;
                    }
                }
                else if (RadioModel == "FT101" || RadioModel == "FT10" || RadioModel == "FT710")
                {
                    // On the FT101, FT10 and FT710 the upper/lower variants come straight from the
                    // code, with no BFO settings involved. Codes run up to "F", and anything else
                    // falls back to LSB.
                    switch (data.Substring(3, 1))
                    {
                        case "1":
                            mode = "LSB";
                            break;
                        case "2":
                            mode = "USB";
                            break;
                        case "3":
                            mode = "CW-U";
                            break;
                        case "4":
                            mode = "FM";
                            break;
                        case "5":
                            mode = "AM";
                            break;
                        case "6":
                            mode = "RTTY-L";
                            break;
                        case "7":
                            mode = "CW-L";
                            break;
                        case "8":
                            mode = "DATA-L";
                            break;
                        case "9":
                            mode = "RTTY-U";
                            break;
                        case "A":
                            mode = "DATA-FM";
                            break;
                        case "B":
                            mode = "FM-N";
                            break;
                        case "C":
                            mode = "DATA-U";
                            break;
                        case "D":
                            mode = "AM-N";
                            break;
                        case "E":
                            mode = "PKT";
                            break;
                        case "F":
                            mode = "DATA-FM-N";
                            break;
                        default:
                            mode = "LSB";
                            break;
                    }
                }
                else
                {
                    // This branch covers every remaining model. "D" has no case here and "E" is
                    // C4FM only on the FT991, so both codes give LSB on the other models.
                    switch (data.Substring(3, 1))
                    {
                        case "1":
                            mode = "LSB";
                            break;
                        case "2":
                            mode = "USB";
                            break;
                        case "3":
                            mode = "CW";
                            break;
                        case "4":
                            mode = "FM";
                            break;
                        case "5":
                            mode = "AM";
                            break;
                        case "6":
                            mode = "FSK";
                            break;
                        case "7":
                            mode = "CW-R";
                            break;
                        case "8":
                            mode = "PKT-L";
                            break;
                        case "9":
                            mode = "FSK-R";
                            break;
                        case "A":
                            mode = "PKT-FM";
                            break;
                        case "B":
                            mode = "FM-N";
                            break;
                        case "C":
                            mode = "PKT-U";
                            break;
                        case "E":
                            if (RadioModel == "FT991") mode = "C4FM"; else mode = "LSB";
                            break;
                        default:
                            mode = "LSB";
                            break;
                    }
                }
                return true;
            }
            catch (Exception)
            {
                // A failed parse still sets "LSB", so callers that ignore the return value see a
                // usable mode.
                mode = "LSB";
                return false;
            }
        }

        private bool ParseDrpdwnPreAmp(string data, out string answer) // preamp text
        {
            try
            {
                // The raw digit at index 3 is kept in answer until the model switch below replaces
                // it with a label.
                answer = data.Substring(3, 1);
                switch (RadioModel)
                {
                    case "FT101":
                    case "FT10":
                    case "FT950":
                    case "FT991":
                    case "FT1200":
                    case "FT2000":
                    case "FT2000D":
                    case "FT3000":
                    case "FT710":
                        // On these models only codes 0 to 2 are recognised. Any other digit clears
                        // answer and reports false, so the dropdown is not updated.
                        switch (answer)
                        {
                            case "0":
                                answer = "IPO On";
                                break;
                            case "1":
                                answer = "PreAmp 1";
                                break;
                            case "2":
                                answer = "PreAmp 2";
                                break;
                            default:
                                answer = "";
                                return false;
                        }
                        break;
                    case "FT450":
                    case "FT9000":
                        // On the FT450 and FT9000 only "0" means IPO, and every other digit is
                        // shown as "IPO Off". These are two-state models, so this lookup never
                        // returns false.
                        switch (answer)
                        {
                            case "0":
                                answer = "IPO On";
                                break;
                            default:
                                answer = "IPO Off";
                                break;
                        }
                        break;
                    case "FT891":
                        switch (answer)
                        {
                            case "0":
                                answer = "IPO";
                                break;
                            default:
                                answer = "AMP";
                                break;
                        }
                        break;
                    case "FT5000":
                        // The FT5000 adds code "3" to the three codes used by the other
                        // multi-preamp models.
                        switch (answer)
                        {
                            case "0":
                                answer = "IPO On";
                                break;
                            case "1":
                                answer = "PreAmp 1";
                                break;
                            case "2":
                                answer = "PreAmp 2";
                                break;
                            case "3":
                                answer = "IPO 2";
                                break;
                            default:
                                answer = "";
                                return false;
                        }
                        break;
                    default:
                        // On a model not listed in this switch, the preamp reply is rejected
                        // rather than guessed.
                        answer = "";
                        return false;
                }
                return true;
            }
            catch (Exception)
            {
                answer = "";
                return false;
            }
        }

        private bool ParseDrpdwnAttn(string data, out string atten) // attenuation db
        {
            try
            {
                atten = data.Substring(3, 1);
                switch (RadioModel)
                {
                    case "FT101":
                    case "FT10":
                    case "FT450":
                    case "FT950":
                    case "FT1200":
                    case "FT2000":
                    case "FT2000D":
                    case "FT3000":
                    case "FT5000":
                    case "FT710":
                        // The second switch on the same RadioModel separates the FT450's
                        // single-step scale from the 6 dB steps that the other listed models
                        // share.
                        switch (RadioModel)
                        {
                            case "FT450":
                                if (atten == "0")
                                {
                                    atten = "Off";
                                }
                                else
                                {
                                    if (atten == "1")
                                    {
                                        atten = "20 dB";
                                    }
                                }
                                break;
                            default:
                                if (atten == "0")
                                {
                                    atten = "Off";
                                }
                                else if (atten == "1")
                                {
                                    // The steps are 6 dB per code. For example, code "2" gives "12
                                    // dB" and "3" gives "18 dB".
                                    atten = "6 dB";
                                }
                                else if (atten == "2")
                                {
                                    atten = "12 dB";
                                }
                                else if (atten == "3")
                                {
                                    atten = "18 dB";
                                }
                                break;
                        }

                        break;
                    case "FT891":
                    case "FT991":
                        // The FT891 and FT991 have a single step, so any nonzero digit is shown as
                        // "12 dB".
                        if (atten == "0") atten = "Off"; else atten = "12 dB";
                        break;
                    default:
                        atten = "";
                        return false;
                }
                return true;
            }
            catch
            {
                atten = "";
                return false;
            }
        }

        private bool ParseDrpdwnAGC(string data, out string agc) // agc
        {
            try
            {
                switch (RadioModel)
                {
                    case "FT450":
                        // The FT450 has no Mid setting, so codes 2 and 3 both map to "Slow".
                        switch (data.Substring(3, 1))
                        {
                            case "0":
                                agc = "Off";
                                break;
                            case "1":
                                agc = "Fast";
                                break;
                            case "2":
                            case "3":
                                agc = "Slow";
                                break;
                            case "4":
                            case "5":
                            case "6":
                                agc = "Auto";
                                break;
                            default:
                                agc = "";
                                return false;
                        }
                        break;

                    default:
                        // On every other model, codes 4, 5 and 6 all collapse to "Auto". Only a
                        // digit outside 0 to 6 is rejected.
                        switch (data.Substring(3, 1))
                        {
                            case "0":
                                agc = "Off";
                                break;
                            case "1":
                                agc = "Fast";
                                break;
                            case "2":
                                agc = "Mid";
                                break;
                            case "3":
                                agc = "Slow";
                                break;
                            case "4":
                            case "5":
                            case "6":
                                agc = "Auto";
                                break;
                            default:
                                agc = "";
                                return false;
                        }
                        break;
                }
                return true;
            }
            catch
            {
                agc = "";
                return false;
            }
        }

        private bool ParseDrpdwnRxStatus(string data, out string rxstatus) // rx status
        {
            try
            {
                switch (RadioModel)
                {
                    case "FT101":
                    case "FT1200":
                    case "FT2000":
                    case "FT2000D":
                    case "FT3000":
                    case "FT5000":
                    case "FT9000":
                    case "FT950":
                        // The outer case list decides which models are supported at all. This
                        // inner switch then picks one of three encodings.
                        switch (RadioModel)
                        {
                            case "FT101":
                                // The FT101 reports two digits starting at index 2. "11" is not
                                // listed, so a reply with both receivers off returns false.
                                switch (data.Substring(2, 2))
                                {
                                    case "00":
                                        rxstatus = "A On/B On";
                                        break;
                                    case "01":
                                        rxstatus = "A On/B Off";
                                        break;
                                    case "10":
                                        rxstatus = "A Off/B On";
                                        break;
                                    default:
                                        rxstatus = "";
                                        return false;
                                }
                                break;

                            case "FT2000":
                            case "FT2000D":
                            case "FT5000":
                            case "FT9000":
                                // On these four models a single digit at index 2 encodes both
                                // receivers. Values 0 to 3 run through on, mute and dual states.
                                switch (data.Substring(2, 1))
                                {
                                    case "0":
                                        rxstatus = "A On/B Off";
                                        break;
                                    case "1":
                                        rxstatus = "A Mute/B Off";
                                        break;
                                    case "2":
                                        rxstatus = "A On/B On";
                                        break;
                                    case "3":
                                        rxstatus = "A Mute/B Mute";
                                        break;
                                    default:
                                        rxstatus = "";
                                        return false;
                                }
                                break;
                            default:
                                // This default covers the FT950, FT1200 and FT3000, whose codes
                                // skip 2 and 3. Codes 4 and 5 are the receiver B states.
                                switch (data.Substring(2, 1))
                                {
                                    case "0":
                                        rxstatus = "A Rx/B Off";
                                        break;
                                    case "1":
                                        rxstatus = "A Mute/B Off";
                                        break;
                                    case "4":
                                        rxstatus = "A Off/B Rx";
                                        break;
                                    case "5":
                                        rxstatus = "A Off/B Mute";
                                        break;
                                    default:
                                        rxstatus = "";
                                        return false;
                                }
                                break;
                        }
                        break;
                    default:
                        rxstatus = "";
                        return false;
                }
                return true;
            }
            catch
            {
                rxstatus = "";
                return false;
            }
        }

        private bool ParseDrpdwnFilter(string data, out string filter) // ssb or cw filter
        {
            try
            {
                // Only "0" (Wide) and "1" (Narrow) are accepted. Any other digit reports false
                // with an empty value.
                switch (data.Substring(3, 1))
                {
                    case "0":
                        filter = "Wide";
                        break;
                    case "1":
                        filter = "Narrow";
                        break;
                    default:
                        filter = "";
                        return false;
                }
                return true;
            }
            catch
            {
                filter = "";
                return false;
            }
        }

        private bool ParseDrpdwnAntenna(string data, out string antenna) // antenna
        {
            try
            {
                // Only antennas 1 to 4 are accepted. Each case returns directly, so there is no
                // shared return after the switch.
                switch (data.Substring(3, 1)) // Antenna
                {
                    case "1":
                        antenna = "One";
                        return true;
                    case "2":
                        antenna = "Two";
                        return true;
                    case "3":
                        antenna = "Three";
                        return true;
                    case "4":
                        antenna = "Four";
                        return true;
                    default:
                        antenna = "";
                        return false;
                }
            }
            catch
            {
                antenna = "";
                return false;
            }

        }

        private bool ParseDrpdwnRoofFltr(string data, out string filter) // roofing filter
        {
            try
            {
                switch (RadioModel)
                {
                    case "FT101":
                    case "FT950":
                    case "FT1200":
                    case "FT2000":
                    case "FT2000D":
                    case "FT9000":
                        // The FT101 uses codes "6" to "A". The FT950, FT1200, FT2000, FT2000D and
                        // FT9000 share codes "1" to "6".
                        switch (RadioModel)
                        {
                            case "FT101":
                                switch (data.Substring(3, 1))
                                {
                                    case "6":
                                        filter = "12 kHz";
                                        break;
                                    case "7":
                                        filter = "3 kHz";
                                        break;
                                    case "8":
                                        filter = "1.2 kHz";
                                        break;
                                    case "9":
                                        filter = "600 Hz";
                                        break;
                                    case "A":
                                        filter = "300 Hz";
                                        break;
                                    default:
                                        filter = "";
                                        return false;
                                }
                                break;
                            default:
                                switch (data.Substring(3, 1))
                                {
                                    case "1":
                                        filter = "15 kHz";
                                        break;
                                    case "2":
                                        filter = "6 kHz";
                                        break;
                                    case "3":
                                        filter = "3 kHz";
                                        break;
                                    case "4":
                                        filter = "15 kHz(A)";
                                        break;
                                    case "5":
                                        filter = "6 kHz(A)";
                                        break;
                                    case "6":
                                        filter = "3 kHz(A)";
                                        break;
                                    default:
                                        filter = "";
                                        return false;
                                }
                                break;
                        }
                        break;
                    case "FT10":
                        // The FT10 has no code "8", and its code "9" means 500 Hz rather than the
                        // 600 Hz used by the FT101.
                        switch (data.Substring(3, 1))
                        {
                            case "6":
                                filter = "12 kHz";
                                break;
                            case "7":
                                filter = "3 kHz";
                                break;
                            case "9":
                                filter = "500 Hz";
                                break;
                            case "A":
                                filter = "300 Hz";
                                break;
                            default:
                                filter = "";
                                return false;
                        }
                        break;
                    default:
                        // Models not named above, including the FT3000 and FT5000, use the full
                        // ten-code table from "1" to "A".
                        switch (data.Substring(3, 1))
                        {
                            case "1":
                                filter = "15 kHz";
                                break;
                            case "2":
                                filter = "6 kHz";
                                break;
                            case "3":
                                filter = "3 kHz";
                                break;
                            case "4":
                                filter = "15 kHz(A)";
                                break;
                            case "5":
                                filter = "6 kHz(A)";
                                break;
                            case "6":
                                filter = "3 kHz(A)";
                                break;
                            case "7":
                                filter = "600 Hz";
                                break;
                            case "8":
                                filter = "300 Hz";
                                break;
                            case "9":
                                filter = "600 Hz(A)";
                                break;
                            case "A":
                                filter = "300 Hz(A)";
                                break;
                            default:
                                filter = "";
                                return false;
                        }
                        break;
                }
                return true;
            }
            catch
            {
                filter = "";
                return false;
            }
        }

        private bool ParseDrpDwnCTCSS(string data, out string answer) // ctcss tone
        {
            // answer is assigned before the try, so the early "return false" below compiles with a
            // defined out value.
            answer = "";
            try
            {
                // if not repeater tones on
                if (RadioModel == "FT991" || RadioModel == "FT891" || RadioModel == "FT101" || RadioModel == "FT10" || RadioModel == "FT710")
                {
                    // On these models a nonzero digit at index 3 means the reply is not the
                    // tone-number form, so it is rejected without touching the dropdown.
                    if (data.Substring(3, 1) == "0")
                    {
                        // The three-digit tone number is stripped of leading zeros. If nothing is
                        // left, "0" is restored so the key stays a number. For example, "012"
                        // becomes "12", and "000" becomes "0".
                        data = data.Substring(4, 3).TrimStart(new char[] { '0' }); // ctcss tone frequency
                        if (data == "") data = "0";
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                { 
                    // Other models send a two-digit tone number directly at index 3.
                    data = data.Substring(3, 2).TrimStart(new char[] { '0' }); // ctcss tone frequency
                    if (data == "") data = "0";
                }
                // The numeric tone index is used as a key into Radio.ListCTCSS to produce the
                // displayed tone text.
                answer = RadioState.GetItemByKey(Radio.ListCTCSS, Numeric.ToInt(data));
                return true;
            }
            catch
            {
                answer = "";
                return false;
            }
        }

        private bool ParseDrpDwnRepeaterShift(string data, out string answer) // repeater shift
        {
            answer = "";
            try
            {
                // Digits 0, 1 and 2 map to Simplex, Plus and Minus. Any other digit returns false
                // and leaves answer as "".
                switch (data.Substring(3, 1))
                {
                    case "0":
                        answer = "Simplex";
                        break;
                    case "1":
                        answer = "Plus";
                        break;
                    case "2":
                        answer = "Minus";
                        break;
                    default:
                        return false;
                }
                return true;
            }
            catch
            {
                answer = "0";
                return false;
            }
        }

        private bool ParseDrpDwnTone(string data, out string answer) // Tone
        {
            answer = "";
            try
            {
                // Digits 0, 1 and 2 map to Off, TS and TN. An unknown digit returns false and
                // leaves the empty value set above.
                switch (data.Substring(3, 1))
                {
                    case "0":
                        answer = "Off";
                        break;
                    case "1":
                        answer = "TS";
                        break;
                    case "2":
                        answer = "TN";
                        break;
                    default:
                        return false;
                }
                return true;
            }
            catch
            {
                answer = "0";
                return false;
            }
        }

        private bool ParseButnTxVfo(string data, out string txvfo)  // tx vfo
        {
            try
            {
                // The digit at index 2 is passed through unchanged as the TX VFO indicator.
                txvfo = data.Substring(2, 1);
                return true;
            }
            catch
            {
                txvfo = "";
                return false;
            }
        }

        private bool ParseTxButn(string data, out string tx) // tx status
        {
            try
            {
                tx = data.Substring(2, 1);
                // Codes 1, 2 and 3 are all shown as transmitting, so the button state does not
                // depend on whether the tuner is in use.
                if (tx == "1" || tx == "2" || tx == "3") tx = "1"; else tx = "0";  // shows as 1 on fine with tuner off and on
                return true;
            }
            catch
            {
                tx = "0";
                return false;
            }
        }

        /// <summary>
        /// Returns true when the RF Power slider is above the limit for the current transmit mode:
        /// more than 40 for AM, or more than 20 for FSK and FSK-R.
        /// </summary>
        private bool CheckPowerLimitMode()
        {
            string mode="";
            int power=0;

            try
            {
                // The slider text must convert to a 16-bit integer. If it does not, the catch
                // leaves power at 0 and mode at "", which gives false.
                power = Convert.ToInt16(RadioState.slider["RF Power"]);
                // TxVFO "0" checks the main Mode dropdown; any other value checks Mode(s).
                if (TxVFO == "0") mode = RadioState.dropdown["Mode"]; else mode = RadioState.dropdown["Mode(s)"];
                
            }
            catch
            {
                mode = "";
            }
            // Modes not listed here return false immediately, so only AM and FSK are ever limited.
            // For example, AM at 50 returns true, and FSK at 20 returns false.
            switch (mode)
            {
                case "AM":
                    if (power > 40) return true;
                    break;
                case "FSK":
                case "FSK-R":
                    if (power > 20) return true;
                    break;
                default:
                    return false;
            }
            return false;
        }
        private bool ParseATU(string data, out string tuner) // tuner on or off
        {
            try
            {
                // if TX is on on FT991 tuner shows as being on
                tuner = data.Substring(4, 1);
                // Codes 1, 2 and 3 all light the tuner, and any other digit shows it as off.
                if (tuner == "2" || tuner== "1" || tuner=="3") // auto tuning/on/air tuning
                {
                    tuner = "1";
                }
                else
                {
                    tuner = "0";
                }
                return true;
            }
            catch
            {
                tuner = "0";
                return false;
            }
        }

        private bool ParseButnTune(string data, out string tuner)
        {
            try
            {
                tuner = data.Substring(4, 1);
                // Unlike ParseATU, code "1" does not count here; only codes 2 and 3 light this
                // button. For example, "1" shows the ATU as on but the tune button as off.
                if (tuner == "2"||tuner=="3")
                {
                    tuner = "1";
                }
                else
                {
                    tuner = "0";
                }
                return true;
            }
            catch
            {
                tuner = "0";
                return false;
            }
        }

        private bool ParseButnVFO(string data, out string vfo)
        {
            try
            {
                vfo = data.Substring(2, 1);
                return true;
            }
            catch
            {
                vfo = "";
                return false;
            }
        }

        private bool ParseButnMNF(string data, out string answer)
        {
            try
            {
                // The digit at index 6 is read only when index 3 is "0". Otherwise this returns
                // false, so the button is not updated from an unrelated reply.
                if (data.Substring(3, 1) == "0") // if its memory mode
                {
                    answer = data.Substring(6, 1);
                    return true;
                }
                else
                {
                    answer = "0";
                    return false;
                }

            }
            catch
            {
                answer = "0";
                return false;
            }
        }

        private bool ParseButnLock(string data, out string answer)
        {
            try
            {
                answer = data.Substring(2, 1);
                return true;
            }
            catch
            {
                answer = "0";
                return false;
            }
        }

        private bool ParseButnSimple(string data, out string answer)
        {
            try
            {
                // This is the shared one-digit reader for buttons whose state sits at index 3.
                answer = data.Substring(3, 1);
                return true;
            }
            catch
            {
                answer = "0";
                return false;
            }
        }

        private bool ParseButnBKIN(string data, out string answer) // KEYER/BK-IN
        {
            try
            {
                answer = data.Substring(2, 1);
                return true;
            }
            catch
            {
                answer = "0";
                return false;
            }
        }

        private bool ParseButnSpot(string data, out string answer)
        {
            try
            {
                answer = data.Substring(2, 1);
                return true;
            }
            catch
            {
                answer = "0";
                return false;
            }
        }

        private bool ParseButnDVS(string data, out string answer)
        {
            try
            {
                answer = data.Substring(3, 1);
                // Any nonzero digit counts as on, so several codes collapse to "1".
                if (answer != "0") answer = "1";
                return true;
            }
            catch
            {
                answer = "0";
                return false;
            }
        }

        private bool ParseButnTxw(string data, out string answer)
        {
            try
            {
                answer = data.Substring(2, 1);
                return true;
            }
            catch
            {
                answer = "0";
                return false;
            }
        }

        private bool ParseButnCntr(string data, out string answer)  // CONTOUR
        {
            // answer is preset to "0", so both the catch and the final return false leave a
            // defined value.
            answer = "0";
            try
            {
                // When index 3 is not "0", execution falls through to the final return false.
                if (data.Substring(3, 1) == "0") // if its contour cw/ssb mode - fixes button not lighting up onscreen while in FM/FM-N mode
                {
                    switch (RadioModel)
                    {
                        case "FT101":
                        case "FT10":
                        case "FT710":
                        case "FT891":
                        case "FT991":
                            // These five models carry the on/off digit at index 7. It is returned
                            // without being checked against 0 or 1.
                            answer = data.Substring(7, 1);
                            return true;
                        default:
                            // On the remaining models the digit at index 5 must be "0" or "1", or
                            // the reply is rejected.
                            answer = data.Substring(5, 1);
                            if (answer == "1" || answer == "0") return true; else return false;
                    }
                }
            }
            catch
            { }
            return false;
        }

        private bool ParseButnAPF(string data, out string answer)
        {
            answer = "0";
            try
            {
                switch (RadioModel)
                {
                    case "FT101":
                    case "FT10":
                    case "FT710":
                    case "FT891":
                    case "FT991":
                        // These models report APF under parameter "2", with the state at index 7.
                        if (data.Substring(3, 1) == "2")
                        {
                            answer = data.Substring(7, 1);
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    default:
                        // Older models report APF under parameter "0" at index 5, where "2" means
                        // on and "0" means off. "2" is rewritten to "1" so the button uses the
                        // same on value as the other models.
                        if (data.Substring(3, 1) == "0")
                        {
                            answer = data.Substring(5, 1);
                            if (answer == "2" || answer == "0")
                            {
                                if (answer == "2") answer = "1";
                                return true;
                            }
                            else
                            {
                                return false;
                            }
                        }
                        else
                        {
                            return false;
                        }
                }
            }
            catch
            { }
            return false;
        }

        private bool ParseSldrSimple(string header, int length, string data, out string answer)
        {
            try
            {
                // Reads length characters from index 3 without checking them. On failure, FlagInfo
                // records "Error " followed by the header, so the failing slider can be
                // identified.
                answer = data.Substring(3, length);
                return true;
            }
            catch
            {
                answer = "0";
                RadioState.FlagInfo("Error " + header);
                return false;
            }
        }

        private bool ParseSldrMonitor(string data, out string answer)
        {
            try
            {
                // The digit at index 2 says which reply this is. "1" carries the level and "0"
                // carries the on/off state. The state parsed from a "0" reply is kept in
                // _monitorOn and decides how later level replies are shown.
                if (data.Substring(2, 1) == "1")  // reading monitor level
                {
                    // The level is reported only while _monitorOn is set. Leading zeros are
                    // trimmed, so "050" becomes "50".
                    if (_monitorOn)
                        answer = data.Substring(3, 3).TrimStart(new char[] { '0' });
                    else
                        answer = "0"; // send 0 until outer function monitor is checked on

                    return true;

                }
                else if (data.Substring(2, 1) == "0") // read monitor button state
                {
                    // The monitor state is stored so that later level replies know whether to show
                    // the real value.
                    _monitorOn = Numeric.ToBool(data.Substring(5, 1));
                    if (!_monitorOn)
                    {
                        // With the monitor off, a 0 is returned so the slider drops to zero.
                        answer = "0"; // when outer monitor state is clicked off, this will cause a 0 for the delayed triggered MNLVLG1;
                        return true;
                    }
                    else // we dont want the 0 since monitor ON is true
                    {
                        answer = "0";
                        // With the monitor on, this returns false so the slider keeps its value
                        // until the next level reply arrives.
                        return false;
                    }

                }
                else // some other slider
                {
                    answer = "0";
                    return false;
                }
            }
            catch
            {
                answer = "0";
                return false;
            }
        }

        private bool ParseSldrMicGain(string data, out string answer)
        {
            try
            {
                // The mic gain is the three characters at index 2, passed through as text.
                answer = data.Substring(2, 3);
                return true;
            }
            catch
            {
                answer = "0";
                return false;
            }
        }

        private bool ParseSldrMNF(string data, out string answer) // active memory
        {
            try
            {
                // A level is read only when index 3 is "1", as three characters at index 4. Other
                // replies return false with an empty value.
                if (data.Substring(3, 1) == "1")
                {
                    answer = data.Substring(4, 3);
                    return true;
                }
                else
                {
                    answer = "";
                    return false;
                }
            }
            catch
            {
                answer = "0";
                return false;
            }
        }

        private bool ParseSldrPower(string data, out string answer) // Rf Power
        {
            try
            {
                // The three-digit reading is converted to a double so it can be scaled below.
                double temp = Convert.ToDouble(data.Substring(2, 3));
                switch (RadioModel)
                {
                    case "FT5000":
                    case "FT9000":
                    case "FT2000D":
                    case "FT2000":
                        // On these four models the reading is divided by 2.55. For example, "255"
                        // becomes 100, and "128" becomes about 50.2, which rounds to 50. Other
                        // models keep the reading as it is.
                        temp = temp / 2.55;
                        break;
                }
                // Math.Round uses round-half-to-even by default. The rounded text is also kept in
                // LastPowerSetting for other code in the class.
                answer = Math.Round(temp).ToString();
                LastPowerSetting = answer;
                return true;


            }
            catch
            {
                answer = "0";
                return false;
            }
        }

        private bool ParseSldrProc(string data, out string answer) // Processor level
        {
            // While ProcOn is false, the reply is ignored and "0" is reported as a successful
            // value, so the slider reads zero whenever the processor is off.
            if (ProcOn)
            {
                try
                {
                    answer = data.Substring(2, 3);
                    return true;
                }
                catch
                {
                    answer = "0";
                    return false;
                }
            }
            else
            {
                answer = "0";
                return true;
            }
        }

        private bool ParseSldrRotator(string data, out string answer) // Rotator AZ
        {
            try
            {
                // The reported azimuth is made relative to RotatorStartPostion and wrapped into
                // the 0 to 359 range. For example, a reading of 010 with a start of 350 gives -340
                // + 360 = 20.
                int pos = Numeric.ToInt(data.Substring(3, 3)) - Numeric.ToInt(RotatorStartPostion);
                if (pos < 0) pos += 360;
                answer = pos.ToString();
                // The raw, unshifted position is kept here, and the stop checks below compare it
                // with DesiredRotatorPostion.
                CurrentRotatorPostion = data.Substring(3, 3);

                // While RotatorMoving is set, each reply whose motor digit is 1 or 2 is compared
                // with the target. The rotor is stopped only when this parser runs on a reply
                // taken after the bound has been reached, so stopping depends on replies being
                // polled during travel.
                if ((data.Substring(2, 1) == "1" || data.Substring(2, 1) == "2") && RotatorMoving) // reading rotor get means motor state = CW or CCW
                {
                    if (data.Substring(2, 1) == "1") // if clockwise
                    {
                        if (Numeric.ToInt(CurrentRotatorPostion) <= Numeric.ToInt(DesiredRotatorPostion))
                        {
                            // Sends the stop command and clears RotatorMoving, so later replies no
                            // longer trigger stop checks.
                            com.Send("RO0;"); // stop the rotor
                            RotatorMoving = false;
                        }
                    }
                    else
                    {
                        if (Numeric.ToInt(CurrentRotatorPostion) >= Numeric.ToInt(DesiredRotatorPostion))
                        {
                            com.Send("RO0;"); // stop the rotor
                            RotatorMoving = false;
                        }
                    }
                }
                // The RtStp button follows the motor digit: "0" turns it off, and "1" or "2" turns
                // it on. The button is flagged dirty only when its state changes, which avoids
                // repeated redraws.
                if (data.Substring(2, 1) == "0" && RadioState.button["RtStp"] != "0")
                {
                    // A stopped motor also clears RotatorMoving, which covers a rotor that stops
                    // without the command above.
                    RotatorMoving = false;
                    RadioState.button["RtStp"] = "0";
                    RadioState.FlagDirtyButton("RtStp");
                }
                else if ((data.Substring(2, 1) == "1" || data.Substring(2, 1) == "2") && RadioState.button["RtStp"] != "1") // reding rotor get means motor state is 1 or 2 = cw or ccw
                {
                    RadioState.button["RtStp"] = "1";
                    RadioState.FlagDirtyButton("RtStp");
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
        /// RI0 reply (high SWR): the on/off digit follows the selector at index 3.
        /// </summary>
        private bool ParseStatusSWR(string data, out string answer)
        {
            try
            {
                answer = data.Substring(3, 1);
                // The digit is passed out in every case, but only "0" or "1" counts as a valid
                // reading.
                return answer == "0" || answer == "1";
            }
            catch
            {
                answer = "0";
                return false;
            }
        }

        /// <summary>
        /// Inverse of SetSldrBKINDly. The FT101, FT10 and FT710 report the index of the delay in
        /// BKINDelays (ms), and the slider reads 0 while FullBreakIn101 is on; the other models
        /// report the delay in ms as four digits, which the slider holds in steps of 10 ms.
        /// </summary>
        private bool ParseSldrBKIN_Dly(string data, out string answer)
        {
            try
            {
                switch (RadioModel)
                {
                    case Model.FT101:
                    case Model.FT10:
                    case Model.FT710:
                        // The two-digit code indexes BKINDelays. For example, "05" gives 250. A
                        // code above 33 throws inside the indexer and ends in the catch with "0".
                        answer = FullBreakIn101 ? "0" : BKINDelays[Convert.ToInt32(data.Substring(2, 2))].ToString();
                        break;
                    default:
                        // The four digits are divided by 10 with integer division. For example,
                        // "0300" gives 30, and "0305" also gives 30.
                        answer = (Convert.ToInt32(data.Substring(2, 4)) / 10).ToString();
                        break;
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
        /// There are 34 entries, indexed 0 to 33, in ascending order. The reply code is a position
        /// in this array, so inserting or reordering entries changes every decoded delay after that
        /// point.
        /// </summary>
        private static readonly int[] BKINDelays = { 30, 50, 100, 150, 200, 250, 300, 400, 500, 600, 700, 800,
                                900, 1000, 1100, 1200, 1300, 1400, 1500, 1600, 1700, 1800, 1900, 2000,
                                2100, 2200, 2300, 2400, 2500, 2600, 2700, 2800, 2900, 3000 };

        /// <summary>
        /// Inverse of SetSldrIfShift: the signed offset (sign and four digits) is added to the
        /// slider centre. The FT891, FT101, FT10 and FT710 centre on 1200 and put a digit before
        /// the sign, which on the FT891 is 0 while the shift is off; the others centre on 1000.
        /// </summary>
        private bool ParseSldrIfShift(string data, out string answer)
        {
            try
            {
                // Convert.ToInt32 accepts the leading sign. For example, "-0200" gives 1200 - 200
                // = 1000 on these models, and "+0150" gives 1150 elsewhere.
                if (RadioModel == Model.FT891 || RadioModel == Model.FT101 || RadioModel == Model.FT10 || RadioModel == Model.FT710)
                    answer = (RadioModel == Model.FT891 && data.Substring(3, 1) == "0") ? "1200" : (1200 + Convert.ToInt32(data.Substring(4, 5))).ToString();
                else
                    answer = (1000 + Convert.ToInt32(data.Substring(3, 5))).ToString();
                return true;
            }
            catch
            {
                answer = "0";
                return false;
            }
        }

        /// <summary>
        /// Inverse of SetSldrContrLvl. The FT450 answers CO00 with -2..02, shown on its five
        /// slider steps 0..24 (other CO0 replies carry no level). The others answer their EX menu
        /// with a signed two-digit offset from the slider centre 40, after a menu number of six
        /// digits on the FT101, FT10 and FT710, four on the FT891 and three on the rest.
        /// </summary>
        private bool ParseSldrCntrLevel(string data, out string answer)
        {
            answer = "0";
            try
            {
                if (RadioModel == Model.FT450)
                {
                    // Only parameter "0" replies carry the level. For example, "01" gives (1 + 2)
                    // * 6 = 18, and "-2" gives 0.
                    if (data.Substring(3, 1) != "0") return false;
                    answer = ((Convert.ToInt32(data.Substring(4, 2)) + 2) * 6).ToString();
                }
                else
                {
                    // The offset is read at index 8, 6 or 5 depending on the model. It always
                    // covers three characters, a sign and two digits, so "+05" gives 45 and "-10"
                    // gives 30.
                    int start = (RadioModel == Model.FT101 || RadioModel == Model.FT10 || RadioModel == Model.FT710) ? 8 : (RadioModel == Model.FT891 ? 6 : 5);
                    answer = (40 + Convert.ToInt32(data.Substring(start, 3))).ToString();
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
        /// Inverse of SetSldrContrFreq, from a CO reply whose parameter (index 3) is 1: the FT450's
        /// step code is turned back into Hz, the other models report the slider value itself.
        /// </summary>
        private bool ParseSldrCntrFrequency(string data, out string answer)
        {
            answer = "0";
            try
            {
                // Only replies whose parameter is "1" are read. Any other CO reply returns false,
                // so it cannot overwrite the frequency slider.
                if (data.Substring(3, 1) != "1") return false;
                if (RadioModel == Model.FT450)
                {
                    // The FT450's five step codes map back to 250 to 4000 Hz. An unlisted code
                    // returns false rather than guessing a width.
                    switch (data.Substring(4, 2))
                    {
                        case "04": answer = "250"; break;
                        case "11": answer = "500"; break;
                        case "17": answer = "1000"; break;
                        case "23": answer = "2000"; break;
                        case "29": answer = "4000"; break;
                        default: return false;
                    }
                }
                else
                    answer = Convert.ToInt32(data.Substring(4)).ToString();
                return true;
            }
            catch
            {
                answer = "0";
                return false;
            }
        }

        /// <summary>
        /// Inverse of SetSldrApfFreq before its scaling, which the caller applies per model: the
        /// value of a CO reply whose parameter (index 3) is 3 on the FT991, FT891, FT101, FT10 and
        /// FT710 and 2 on the others.
        /// </summary>
        private bool ParseSldrApfFrequency(string data, out string answer)
        {
            answer = "0";
            try
            {
                bool fourDigits = RadioModel == Model.FT991 || RadioModel == Model.FT891 || RadioModel == Model.FT101 ||
                    RadioModel == Model.FT10 || RadioModel == Model.FT710;
                // The expected parameter digit depends on the model. A reply for any other
                // parameter returns false.
                if (data.Substring(3, 1) != (fourDigits ? "3" : "2")) return false;
                answer = Convert.ToInt32(data.Substring(4)).ToString();
                return true;
            }
            catch
            {
                answer = "0";
                return false;
            }
        }

        /// <summary>
        /// Inverse of SetSldrFilterWidth. The FT2000, FT2000D and FT9000 report the slider value
        /// itself; the others a filter index (after the receiver digit, and one more digit on the
        /// FT891, FT101, FT10 and FT710) that the sideband table, or the CW table outside SSB, of
        /// that receiver's mode turns back into Hz.
        /// </summary>
        private bool ParseSldrFilterWidth(string data, out string answer)
        {
            answer = "0";
            try
            {
                if (RadioModel == Model.FT2000 || RadioModel == Model.FT2000D || RadioModel == Model.FT9000)
                {
                    // The two characters at index 3 are converted to an integer, which drops a
                    // leading zero. For example, "05" becomes "5".
                    answer = Convert.ToInt32(data.Substring(3, 2)).ToString();
                    return true;
                }
                bool extraDigit = RadioModel == Model.FT891 || RadioModel == Model.FT101 || RadioModel == Model.FT10 || RadioModel == Model.FT710;
                // The two-character index is looked up as text, so it keeps its leading zero, for
                // example "05".
                string index = data.Substring(extraDigit ? 4 : 3, 2);
                // A receiver digit of "0" uses the main Mode dropdown, and any other digit uses
                // Mode(s).
                string mode = RadioState.dropdown[data.Substring(2, 1) == "0" ? "Mode" : "Mode(s)"];
                string width;
                // Any mode whose name contains "SB" uses the sideband table; every other mode uses
                // the CW table. An index missing from the chosen table returns false.
                if (!(mode.Contains("SB") ? SidebandFilterIndexToFreq : CwFilterIndexToFreq).TryGetValue(index, out width))
                    return false;
                answer = width;
                return true;
            }
            catch
            {
                answer = "0";
                return false;
            }
        }
    }

}
