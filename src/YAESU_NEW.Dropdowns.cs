/*
 * Turns dropdown labels and slider values from the user interface into semicolon-terminated
 * command strings and writes them through com.Send, choosing the command text by RadioModel where
 * models differ. Each SetDpdw method maps a label through a switch to a digit or code and sends
 * it, or raises a RadioState warning when the label has no entry. Each SetSldr method pads or
 * offsets a numeric string into a fixed-width field. Several setters follow a set command with the
 * same command without a value, which asks the radio to report the setting back. The mode and
 * filter setters then reset a filter width slider from the other dropdown's current value, with
 * vfo "0" pairing with the plain dropdown names and "1" with the "(s)" ones.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using System.Timers;
using System.Net.Sockets;
using System.Drawing.Imaging;
using Image = System.Drawing.Image;

namespace IXVALIN
{
    public partial class YAESU_NEW : IDisposable
    {
        /// <summary>
        /// Handles a mode dropdown choice. A lock on the target VFO cancels the change and only
        /// shows a message; otherwise the label is mapped to a one-character mode code and sent,
        /// with a separate per-mode command sequence for FT891.
        /// </summary>
        private void SetDpdwMode(string data, string vfo)
        {
            // With VFO A locked no mode command is sent; the info flag and the LOCKED display text
            // are set and the message timer is rearmed with 5000 and 5000.
            if (vfo == "0" && this.isVFOALocked())
            {
                RadioState.FlagInfo("Mode Lock is on. Set Mode ignored by radio driver.");
                TimerDisplayMessage.Change(5000, 5000);
                FreqDisplayedMessage = "LOCKED";
                // Only the parameterless FA; query goes out, so nothing about the mode reaches the
                // radio.
                com.Send("FA;");
            }
            else if (vfo == "1" && this.isVFOBLocked())
            {
                RadioState.FlagInfo("Mode Lock is on. Set Mode ignored by radio driver.");
                TimerDisplayMessage.Change(5000, 5000);
                FreqDisplayedMessageB = "LOCKED";
                com.Send("FB;");
            }
            else
            {
                // Several labels share a code: CW and CW-U both give 3, FSK and RTTY-L give 6, and
                // C4FM and PKT give E. Any label not listed falls to the default and is sent as 1,
                // the same code as LSB.
                string mode = "";

                switch (data)
                {
                    case "LSB":
                        mode = "1";
                        break;

                    case "USB":
                        mode = "2";
                        break;

                    case "CW":
                        mode = "3";
                        break;

                    case "FM":
                        mode = "4";
                        break;

                    case "AM":
                        mode = "5";
                        break;

                    case "CW-U":
                        mode = "3";
                        break;

                    case "CW-R":
                    case "CW-L":
                        mode = "7";
                        break;

                    case "FSK":
                    case "RTTY-L":
                        mode = "6";
                        break;

                    case "FM-N":
                        mode = "B";
                        break;

                    case "AM-N":
                        mode = "D";
                        break;

                    case "C4FM":
                    case "PKT":
                        mode = "E";
                        break;

                    case "PKT-L":
                    case "DATA-L":
                        mode = "8";
                        break;

                    case "PKT-U":
                    case "DATA-U":
                        mode = "C";
                        break;

                    case "FSK-R":
                    case "RTTY-U":
                        mode = "9";
                        break;

                    case "PKT-FM":
                    case "DATA-FM":
                        mode = "A";
                        break;

                    case "DATA-FM-N":
                        mode = "F";
                        break;

                    default:
                        mode = "1";
                        break;
                }

                if (mode != "")
                {
                    // Some radios with 2 VFOs, will change the mode of both VFOs
                    //  when receiving MD0. To prevent this, spacer is added between
                    //  the command (Set Mode) and the request (Read Mode).
                    if (RadioModel != "FT891")
                    {
                        // Builds the set and then the query. For example, USB on VFO B sends MD12;
                        // and, after the pause, MD1;.
                        com.Send("MD" + vfo + mode + ";");
                        Thread.Sleep(100);  // bugwork - Must wait due to receive buffer bug(s).
                        com.Send("MD" + vfo + ";");

                        // The filter width slider is recomputed from the new mode and the filter
                        // dropdown of the same side: Filter for VFO 0 and Filter(s) otherwise. The
                        // sub side runs only once the slider dictionary holds the Filter(s) key.
                        if (vfo == "0")
                            ResetFltrWidthSlider(data, RadioState.dropdown["Filter"]);
                        else
                        {
                            if (RadioState.slider.ContainsKey("Filter(s)")) // bugwork - Thread timing. Sometime Filter(s) does not exist yet.
                                ResetFltrWidthSliderSub(data, RadioState.dropdown["Filter(s)"]);
                        }
                    }
                    else
                    {
                        // FT891 only works correctly if DATA mode directly selected.
                        switch (data)
                        {
                            case "LSB":
                                // Each mode that has a variant here sends an EX set string first,
                                // then the same EX prefix without its last digit as a query, then
                                // MD0 with the mode code. Every MD string in this branch is fixed
                                // to 0 whatever vfo holds.
                                com.Send("EX11071;");
                                com.Send("EX1107;");
                                com.Send("MD01;");
                                break;

                            case "USB":
                                com.Send("EX11070;");
                                com.Send("EX1107;");
                                com.Send("MD02;");
                                break;

                            case "CW":
                                com.Send("EX07070;");
                                com.Send("EX0707;");
                                com.Send("MD03;");
                                break;

                            // FM, AM and FM-N send only the MD command, with no EX string before
                            // it.
                            case "FM":
                                com.Send("MD04;");
                                break;

                            case "AM":
                                com.Send("MD05;");
                                break;

                            case "CW-R":
                                com.Send("EX07071;");
                                com.Send("EX0707;");
                                com.Send("MD07;");
                                break;

                            case "FM-N":
                                com.Send("MD0B;");
                                break;

                            case "PKT-L":
                                com.Send("EX08121;");
                                com.Send("EX0812;");
                                com.Send("MD08;");
                                break;

                            case "FSK":
                                com.Send("EX10111;");
                                com.Send("EX1011;");
                                com.Send("MD06;");
                                break;

                            case "FSK-R":
                                com.Send("EX10110;");
                                com.Send("EX1011;");
                                com.Send("MD09;");
                                break;

                            case "PKT-U":
                                com.Send("EX08120;");
                                com.Send("EX0812;");
                                com.Send("MD0C;");
                                break;

                            // Labels without a case here, such as CW-U, CW-L, AM-N, C4FM, PKT, the
                            // DATA and RTTY names, PKT-FM and DATA-FM-N, send nothing before the
                            // MD0; query below.
                            default:
                                break;
                        }
                        // Always queries the main mode and resets the main filter slider, even
                        // when vfo is 1.
                        com.Send("MD0;");
                        ResetFltrWidthSlider(data, RadioState.dropdown["Filter"]);
                    }
                }
                else
                    RadioState.FlagWarning("Invalid mode (" + data + ") ignored by radio driver.");
            }
        }

        /// <summary>
        /// Maps a preamp label to a digit using a table chosen by RadioModel, so the same label can
        /// be valid on one model and rejected on another. A model not listed leaves the value empty
        /// and always gives a warning.
        /// </summary>
        private void SetDpdwPreAmp(string data, string vfo)
        {
            string preamp = "";

            switch (RadioModel)
            {
                // These nine models share IPO On, PreAmp 1 and PreAmp 2 as 0, 1 and 2. For
                // example, PreAmp 1 on VFO 0 sends PA01;.
                case "FT101":
                case "FT950":
                case "FT991":
                case "FT710":
                case "FT10":
                case "FT2000D":
                case "FT1200":
                case "FT2000":
                case "FT3000":
                    {
                        switch (data)
                        {
                            case "IPO On":
                                preamp = "0";
                                break;

                            case "PreAmp 1":
                                preamp = "1";
                                break;

                            case "PreAmp 2":
                                preamp = "2";
                                break;

                            default:
                                break;
                        }
                        break;
                    }

                // FT5000 takes the same three labels plus IPO 2 as code 3.
                case "FT5000":
                    {
                        switch (data)
                        {
                            case "IPO On":
                                preamp = "0";
                                break;

                            case "PreAmp 1":
                                preamp = "1";
                                break;

                            case "PreAmp 2":
                                preamp = "2";
                                break;

                            case "IPO 2":
                                preamp = "3";
                                break;

                            default:
                                break;
                        }
                        break;
                    }

                // FT450 and FT9000 use an on/off pair, where IPO Off maps to 1.
                case "FT450":
                case "FT9000":
                    {
                        switch (data)
                        {
                            case "IPO On":
                                preamp = "0";
                                break;

                            case "IPO Off":
                                preamp = "1";
                                break;

                            default:
                                break;
                        }
                        break;
                    }

                // FT891 has its own IPO and AMP labels.
                case "FT891":
                    {
                        switch (data)
                        {
                            case "IPO":
                                preamp = "0";
                                break;

                            case "AMP":
                                preamp = "1";
                                break;

                            default:
                                break;
                        }
                        break;
                    }

                default:
                    break;
            }

            if (preamp != "")
            {
                com.Send("PA" + vfo + preamp + ";");
            }
            else
            {
                RadioState.FlagWarning("Invalid PreAmp (" + data + ") ignored by radio driver.");
            }
        }

        /// <summary>
        /// Maps an attenuator label to a digit for the RA command. For example, 18 dB on VFO 0
        /// sends RA03;.
        /// </summary>
        private void SetDpdwAttn(string data, string vfo)
        {
            string attenuation = "";

            switch (data)
            {
                case "Off":
                    attenuation = "0";
                    break;

                case "6 dB":
                    attenuation = "1";
                    break;

                case "12 dB":
                    // For 12 dB, FT991 and FT891 send 1, the same code as 6 dB and 20 dB; every
                    // other model sends 2.
                    if (RadioModel == "FT991" || RadioModel == "FT891")
                        attenuation = "1";
                    else
                        attenuation = "2";
                    break;

                case "18 dB":
                    attenuation = "3";
                    break;

                case "20 dB":
                    attenuation = "1";
                    break;

                default:
                    break;
            }

            if (attenuation != "")
            {
                com.Send("RA" + vfo + attenuation + ";");
            }
            else
            {
                RadioState.FlagWarning("Invalid Attenuator (" + data + ") ignored by radio driver.");
            }
        }

        /// <summary>
        /// Off, Fast, Mid, Slow and Auto map to 0 through 4 in that order. For example, Auto on VFO
        /// 1 sends GT14;, and any other label gives a warning.
        /// </summary>
        private void SetDpdwAGC(string data, string vfo)
        {
            string agc = "";

            switch (data)
            {
                case "Off":
                    agc = "0";
                    break;

                case "Fast":
                    agc = "1";
                    break;

                case "Mid":
                    agc = "2";
                    break;

                case "Slow":
                    agc = "3";
                    break;

                case "Auto":
                    agc = "4";
                    break;

                default:
                    break;
            }

            if (agc != "")
            {
                com.Send("GT" + vfo + agc + ";");
            }
            else
            {
                RadioState.FlagWarning("Invalid AGC (" + data + ") ignored by radio driver.");
            }
        }

        /// <summary>
        /// Sets the receive status with one FR command that has no vfo field. Labels and codes
        /// differ per model group, so a label from another group is rejected with a warning, as is
        /// any model not listed.
        /// </summary>
        private void SetDpdwRxStatus(string data)
        {
            string rx = "";

            switch (RadioModel)
            {
                // FT1200, FT3000 and FT950 use Rx/Mute/Off labels with codes 0, 1, 4 and 5.
                case "FT1200":
                case "FT3000":
                case "FT950":
                    {
                        switch (data)
                        {
                            case "A Rx/B Off":
                                rx = "0";
                                break;

                            case "A Mute/B Off":
                                rx = "1";
                                break;

                            case "A Off/B Rx":
                                rx = "4";
                                break;

                            case "A Off/B Mute":
                                rx = "5";
                                break;

                            default:
                                break;
                        }
                        break;
                    }
                // This group uses On/Mute labels with codes 0 to 3. Here A On/B On is 2, while on
                // FT101 the same label is 00.
                case "FT2000":
                case "FT2000D":
                case "FT5000":
                case "FT9000":
                    {
                        switch (data)
                        {
                            case "A On/B Off":
                                rx = "0";
                                break;

                            case "A Mute/B Off":
                                rx = "1";
                                break;

                            case "A On/B On":
                                rx = "2";
                                break;

                            case "A Mute/B Mute":
                                rx = "3";
                                break;

                            default:
                                break;
                        }
                        break;
                    }
                // FT101 uses two-digit codes. For example, A Off/B On sends FR10;.
                case "FT101":
                    {
                        switch (data)
                        {
                            case "A On/B On":
                                rx = "00";
                                break;

                            case "A On/B Off":
                                rx = "01";
                                break;

                            case "A Off/B On":
                                rx = "10";
                                break;

                            default:
                                break;
                        }
                        break;
                    }

                default:
                    break;
            }
            if (rx != "")
                com.Send("FR" + rx + ";");
            else
                RadioState.FlagWarning("Invalid Rx Status (" + data + ") ignored by radio driver.");
        }

        /// <summary>
        /// Sends Wide as 0 or Narrow as 1, then its query after the 100 ms pause. It then resets
        /// the filter width slider of the same side, passing that side's current Mode or Mode(s)
        /// dropdown value as the mode.
        /// </summary>
        private void SetDpdwFilter(string data, string vfo)
        {
            string filt = "";

            switch (data)
            {
                case "Wide":
                    filt = "0";
                    break;

                case "Narrow":
                    filt = "1";
                    break;

                default:
                    break;
            }
            if (filt != "")
            {
                // Some radios with 2 VFOs, will change the filter width of both VFOs
                //  when receiving NA0. To prevent this, spacer is added between
                //  the command (Set Filter Width) and the request (Read Filter Width).
                com.Send("NA" + vfo + filt + ";");
                Thread.Sleep(100);  // bugwork - Must wait due to receive buffer bug(s).
                com.Send("NA" + vfo + ";");
                if (vfo == "0")
                    ResetFltrWidthSlider(RadioState.dropdown["Mode"], data);
                else
                    ResetFltrWidthSliderSub(RadioState.dropdown["Mode(s)"], data);
            }
            else
                RadioState.FlagWarning("Invalid Filter (" + data + ") ignored by radio driver.");
        }

        /// <summary>
        /// Antenna labels One to Four become digits 1 to 4. For example, Three on VFO 0 sends
        /// AN03;.
        /// </summary>
        private void SetDpdwAntenna(string data, string vfo)
        {
            string ant = "";

            switch (data)
            {
                case "One":
                    ant = "1";
                    break;

                case "Two":
                    ant = "2";
                    break;

                case "Three":
                    ant = "3";
                    break;

                case "Four":
                    ant = "4";
                    break;

                default:
                    break;
            }
            if (ant != "")
                com.Send("AN" + vfo + ant + ";");
            else
                RadioState.FlagWarning("Invalid Antenna (" + data + ") ignored by radio driver.");
        }

        /// <summary>
        /// Picks a roofing filter table by RadioModel. FT101 and FT10 number their filters from 1,
        /// FT10 has no 1.2 kHz entry, and both send 500 Hz and 600 Hz as 4.
        /// </summary>
        private void SetDpdwRoofFltr(string data, string vfo)
        {
            string rfltr = "";

            if (RadioModel == "FT101")
            {
                switch (data)
                {
                    case "12 kHz":
                        rfltr = "1"; // Wide
                        break;

                    case "3 kHz":
                        rfltr = "2";
                        break;

                    case "1.2 kHz":
                        rfltr = "3";
                        break;

                    case "500 Hz":
                    case "600 Hz":
                        rfltr = "4";
                        break;

                    case "300 Hz":
                        rfltr = "5";
                        break;

                    default:
                        break;
                }
            }
            else if (RadioModel == "FT10")
            {
                switch (data)
                {
                    case "12 kHz":
                        rfltr = "1"; // Wide
                        break;

                    case "3 kHz":
                        rfltr = "2";
                        break;

                    case "500 Hz":
                    case "600 Hz":
                        rfltr = "4";
                        break;

                    case "300 Hz":
                        rfltr = "5";
                        break;

                    default:
                        break;
                }
            }
            else
            {
                // Other models map every label ending in (A), and Auto, to 0, and the fixed widths
                // to 1 through 5.
                switch (data)
                {
                    case "15 kHz(A)":
                    case "6 kHz(A)":
                    case "3 kHz(A)":
                    case "600 Hz(A)":
                    case "300 Hz(A)":
                    case "Auto":
                        rfltr = "0";
                        break;

                    case "15 kHz":
                        rfltr = "1";
                        break;

                    case "6 kHz":
                        rfltr = "2";
                        break;

                    case "3 kHz":
                        rfltr = "3";
                        break;

                    case "600 Hz":
                        rfltr = "4";
                        break;

                    case "300 Hz":
                        rfltr = "5";
                        break;

                    default:
                        break;
                }
            }
            if (rfltr != "")
            {
                // The query follows the set at once, with no pause between them as the mode and
                // filter setters use.
                com.Send("RF" + vfo + rfltr + ";");
                com.Send("RF" + vfo + ";");
            }
            else
                RadioState.FlagWarning("Invalid Roofing Filter (" + data + ") ignored by radio driver.");
        }

        /// <summary>
        /// Looks up the chosen tone's key in the CTCSS dropdown list and sends it zero padded.
        /// FT991, FT891, FT101, FT10 and FT710 get an extra 0 and three digits, other models two
        /// digits; for example, key 8 on VFO 0 gives CN00008; or CN008;.
        /// </summary>
        private void SetDpdwCTCSS(string data, string vfo)
        {
            int index = 0;

            try
            {
                index = RadioState.GetKeyByDropdownList("CTCSS", data);

                if (RadioModel == "FT991" || RadioModel == "FT891" || RadioModel == "FT101" || RadioModel == "FT10" || RadioModel == "FT710")
                    com.Send("CN" + vfo + "0" + index.ToString().PadLeft(3, '0') + ";");
                else
                    com.Send("CN" + vfo + index.ToString().PadLeft(2, '0') + ";");

                // Then sends the TN tone setting through SetDpdwTone, which becomes CT with code
                // 2, so every successful tone choice is followed by that tone mode.
                SetDpdwTone("TN", vfo);
            }
            catch
            {
                // Any exception from the lookup, the formatting or the sends ends here and is
                // reported as an invalid CTCSS label.
                RadioState.FlagWarning("Invalid CTCSS (" + data + ") ignored by radio driver.");
            }
        }

        /// <summary>
        /// Simplex, Plus and Minus map to 0, 1 and 2 for the OS command; anything else gives a
        /// warning.
        /// </summary>
        private void SetDpdwRepeaterShift(string data, string vfo)
        {
            string rptshift = "";

            switch (data)
            {
                case "Simplex":
                    rptshift = "0";
                    break;

                case "Plus":
                    rptshift = "1";
                    break;

                case "Minus":
                    rptshift = "2";
                    break;

                default:
                    rptshift = "";
                    break;
            }
            if (rptshift != "")
                com.Send("OS" + vfo + rptshift + ";");
            else
                RadioState.FlagWarning("Invalid Repeater Shift (" + data + ") ignored by radio driver.");
        }

        /// <summary>
        /// Off, TS and TN map to 0, 1 and 2 for the CT command; SetDpdwCTCSS also calls this with
        /// TN.
        /// </summary>
        private void SetDpdwTone(string data, string vfo)
        {
            string tone = "";

            switch (data)
            {
                case "Off":
                    tone = "0";
                    break;

                case "TS":
                    tone = "1";
                    break;

                case "TN":
                    tone = "2";
                    break;

                default:
                    tone = "";
                    break;
            }
            if (tone != "")
                com.Send("CT" + vfo + tone + ";");
            else
                RadioState.FlagWarning("Invalid Tone Encode/Squelch (" + data + ") ignored by radio driver.");
        }

        /// <summary>
        /// Off clears the frequency display message and sends VM;MC;FA; as one string. Any other
        /// label is matched by position in the comma-separated 60 Mtr list.
        /// </summary>
        private void SetDpdw60Mtr(string Data)
        {
            if (Data == "Off")
            {
                FreqDisplayedMessage = "";
                com.Send("VM;MC;FA;");
            }
            else
            {
                int i = 0;
                foreach (string c in RadioState.list["60 Mtr"].Split(','))
                {
                    if (Data == c)
                    {
                        // The zero-based match index becomes a two-digit field after MC5, so the
                        // third entry sends MC502; before the MC;FA; queries. A label not found in
                        // the list sends nothing and leaves the display message unchanged.
                        com.Send("MC5" + i.ToString().PadLeft(2, '0') + ";");
                        FreqDisplayedMessage = "60 Mtr";
                        com.Send("MC;FA;");
                        break;
                    }
                    i++;
                }
            }
        }

        /// <summary>
        /// Divides the slider value by ten using integer division and sends it as a three-digit
        /// field after BP, the vfo and 1. For example, 1500 on VFO 0 gives BP01150;. A result of 0,
        /// as from any value below 10, and any text Convert.ToInt32 cannot parse are both sent as
        /// 1.
        /// </summary>
        private void SetSldrNotch(string data, string vfo)
        {
            try
            {
                data = (Convert.ToInt32(data) / 10).ToString();
            }
            catch
            {
                data = "1";
            }

            if (data == "0")
                data = "1";

            com.Send("BP" + vfo + "1" + data.PadLeft(3, '0') + ";");
        }

        /// <summary>
        /// PadLeft only adds leading zeros and never shortens, so a value longer than its field is
        /// sent whole. NR uses two digits; for example, 5 on VFO 0 gives RL005;.
        /// </summary>
        private void SetSldrNR(string data, string vfo)
        {
            com.Send("RL" + vfo + data.PadLeft(2, '0') + ";");
        }

        /// <summary>
        /// NB, RF gain and AF gain use three-digit fields. For example, RF gain 50 on VFO 1 gives
        /// RG1050;.
        /// </summary>
        private void SetSldrNB(string data, string vfo)
        {
            com.Send("NL" + vfo + data.PadLeft(3, '0') + ";");
        }

        private void SetSldrRFGain(string data, string vfo)
        {
            com.Send("RG" + vfo + data.PadLeft(3, '0') + ";");
        }

        private void SetSldrAFGain(string data, string vfo)
        {
            com.Send("AG" + vfo + data.PadLeft(3, '0') + ";");
        }

        /// <summary>
        /// Mic gain has no vfo field, so 75 gives MG075;.
        /// </summary>
        private void SetSldrMicGain(string data)
        {
            com.Send("MG" + data.PadLeft(3, '0') + ";");
        }

        /// <summary>
        /// Starts rotator movement toward an offset added to RotatorStartPostion. A request is
        /// ignored while RotatorMoving is true or while the RtStp button state is not 0. This
        /// method only ever sets RotatorMoving to true and never clears it.
        /// </summary>
        private void SetSldrRotator(string data)
        {
            string mdirection = "0";

            if (RotatorMoving == false)
            {
                if (RadioState.button["RtStp"] == "0")
                {
                    // START: calcula para onde está se movendo primeiro
                    int target = Numeric.ToInt(data) + Numeric.ToInt(RotatorStartPostion);
                    // Only one turn of 360 is removed. For example, slider 100 with start 300
                    // gives 400 and then 40.
                    if (target > 360) target = target - 360;
                    DesiredRotatorPostion = target.ToString();

                    // Direction comes from comparing with CurrentRotatorPostion. An equal position
                    // sends no move command and leaves RotatorMoving false, though the RO; query
                    // is still sent.
                    if (Numeric.ToInt(DesiredRotatorPostion) > Numeric.ToInt(CurrentRotatorPostion))
                        mdirection = "2";   // right
                    else if (Numeric.ToInt(DesiredRotatorPostion) < Numeric.ToInt(CurrentRotatorPostion))
                        mdirection = "1";   // left

                    if (mdirection != "0")
                    {
                        com.Send("RO" + mdirection + ";");
                        RotatorMoving = true;
                    }

                    // STOP: calcula para onde está se movendo primeiro

                    com.Send("RO;"); // read back the current rotator postion and stop position
                }
                else
                    RadioState.FlagInfo("Rotator set ignored. Rotator is moving.");
            }
            else
                RadioState.FlagInfo("Rotator set ignored. Rotator is moving.");
        }

        /// <summary>
        /// Converts an IF shift slider value into a signed four-digit offset. The value is centred
        /// at 1200 for FT891, FT101, FT10 and FT710, and at 1000 for all other models.
        /// </summary>
        private void SetSldrIfShift(string data, string vfo) // 2017/11/30 changed to handle creation of IS command differently on some radios
        {
            if (RadioModel == "FT891") // added 2017/06/25
            {
                // We need to convert the value so that we send the right value to the radio
                string plusMinus = Numeric.ToInt(data) < 1200 ? "-" : "+";
                int target = Numeric.ToInt(data) - 1200;
                // FT891 adds a flag digit that is 0 only at the centre. For example, 1500 on VFO 0
                // gives IS01+0300;, 900 gives IS01-0300;, and 1200 gives IS00+0000;.
                com.Send("IS" + vfo + (target == 0 ? "0" : "1") + plusMinus + Math.Abs(target).ToString().PadLeft(4, '0') + ";");
            }
            else
            if (RadioModel == "FT101" || RadioModel == "FT10" || RadioModel == "FT710")
            {
                string plusMinus = "+";
                // FT101, FT10 and FT710 always send 0 as that digit. For example, 1000 on VFO 0
                // gives IS00-0200;.
                int target = Numeric.ToInt(data) - 1200;
                if (target < 0) plusMinus = "-";

                // As we don't multiple by 10 we only want to strip off the - at the front of the string is present
                com.Send("IS" + vfo + "0" + plusMinus + Math.Abs(target).ToString().PadLeft(4, '0') + ";");
            }
            else
            {
                // We need to convert the value so that we send the right value to the radio
                string plusMinus = "+";
                // Other models have no flag digit. For example, 1250 on VFO 1 gives IS1+0250;.
                int target = Numeric.ToInt(data) - 1000;
                if (target < 0) plusMinus = "-";

                // As we don't multiple by 10 we only want to strip off the - at the front of the string is present
                com.Send("IS" + vfo + plusMinus + Math.Abs(target).ToString().PadLeft(4, '0') + ";");
            }
        }

        /// <summary>
        /// Sets a contour level. FT450 snaps the value to five steps and sends a fixed CO00 string;
        /// other models subtract 40 and send a signed two-digit value in a model-specific EX
        /// string. Only FT9000 reads vfo, and FT991 chooses its string by isNew991Firmware.
        /// </summary>
        private void SetSldrContrLvl(string data, string vfo)
        {
            int target = Numeric.ToInt(data);
            string plusMinus = "+";
            string levels = "0";

            if (RadioModel == "FT450")
            {
                target = RoundToScale(new int[] { 0, 6, 12, 18, 24 }, target);

                // The cases cover the five scale values, and any other value is sent as 00. For
                // example, 18 gives CO0001; and 0 gives CO00-2;.
                switch (target)
                {
                    case 0:
                        levels = "-2";
                        break;

                    case 6:
                        levels = "-1";
                        break;

                    case 12:
                        levels = "00";
                        break;

                    case 18:
                        levels = "01";
                        break;

                    case 24:
                        levels = "02";
                        break;

                    default:
                        levels = "00";
                        break;
                }

                com.Send("CO00" + levels + ";");
            }
            else
            {
                // For example, 55 becomes +15 and 30 becomes -10, so FT101 sends EX030202+15; or
                // EX030202-10;. Models without a case below send nothing.
                target = target - 40;
                if (target < 0) plusMinus = "-";

                switch (RadioModel)
                {
                    case "FT101":
                    case "FT10":
                        com.Send("EX030202" + plusMinus + Math.Abs(target).ToString().PadLeft(2, '0') + ";");
                        break;

                    case "FT710":
                        com.Send("EX030205" + plusMinus + Math.Abs(target).ToString().PadLeft(2, '0') + ";");
                        break;

                    case "FT950":
                        com.Send("EX070" + plusMinus + Math.Abs(target).ToString().PadLeft(2, '0') + ";");
                        break;

                    case "FT991":
                        if (isNew991Firmware)
                            com.Send("EX112" + plusMinus + Math.Abs(target).ToString().PadLeft(2, '0') + ";");
                        else
                            com.Send("EX114" + plusMinus + Math.Abs(target).ToString().PadLeft(2, '0') + ";");
                        break;

                    case "FT891":
                        com.Send("EX1202" + plusMinus + Math.Abs(target).ToString().PadLeft(2, '0') + ";");
                        break;

                    case "FT1200":
                        com.Send("EX108" + plusMinus + Math.Abs(target).ToString().PadLeft(2, '0') + ";");
                        break;

                    case "FT2000":
                    case "FT2000D":
                        com.Send("EX092" + plusMinus + Math.Abs(target).ToString().PadLeft(2, '0') + ";");
                        break;

                    case "FT3000":
                        com.Send("EX108" + plusMinus + Math.Abs(target).ToString().PadLeft(2, '0') + ";");
                        break;

                    case "FT5000":
                        com.Send("EX112" + plusMinus + Math.Abs(target).ToString().PadLeft(2, '0') + ";");
                        break;

                    case "FT9000":
                        if (vfo == "0") // Main
                            com.Send("EX085" + plusMinus + Math.Abs(target).ToString().PadLeft(2, '0') + ";");
                        else  // Sub
                            com.Send("EX087" + plusMinus + Math.Abs(target).ToString().PadLeft(2, '0') + ";");
                        break;

                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Sets a contour frequency. FT450 snaps the value to five steps and sends a fixed
        /// two-digit code, so 1000 gives CO0117;.
        /// </summary>
        private void SetSldrContrFreq(string data, string vfo)
        {
            int target = Numeric.ToInt(data);
            string setting = "";

            if (RadioModel == "FT450")
            {
                target = RoundToScale(new int[] { 250, 500, 1000, 2000, 4000 }, target);

                switch (target)
                {
                    case 250:
                        setting = "04";
                        break;

                    case 500:
                        setting = "11";
                        break;

                    case 1000:
                        setting = "17";
                        break;

                    case 2000:
                        setting = "23";
                        break;

                    case 4000:
                        setting = "29";
                        break;
                }

                com.Send("CO01" + setting + ";");
            }
            else
            {
                // Other models send the raw value after CO, the vfo and 1. It is four digits wide
                // for these five models, so 800 on VFO 0 gives CO010800;, and two digits wide for
                // the rest.
                if (RadioModel == "FT991" || RadioModel == "FT891" || RadioModel == "FT101" || RadioModel == "FT10" || RadioModel == "FT710")
                    com.Send("CO" + vfo + "1" + data.PadLeft(4, '0') + ";");
                else
                    com.Send("CO" + vfo + "1" + data.PadLeft(2, '0') + ";");
            }
        }
    }
}
