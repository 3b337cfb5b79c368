/*
 * Turns slider values for the radio into CAT command strings and sends them through com, choosing
 * the command form, scaling and zero padding by RadioModel. Each SetSldr method takes the slider
 * value as a string, and the per-receiver ones take vfo as the digit that follows the command
 * letters. Several methods read RadioState dropdowns to pick a scale, and some write RadioState
 * sliders or ranges and flag them dirty so the change is shown. The filter width and most break-in
 * paths end with a query that reads the setting back. Commands holds fixed command strings, and
 * Model holds the names RadioModel is compared with.
 */
using System;
using System.Linq;

namespace IXVALIN
{
    public partial class YAESU_NEW : IDisposable
    {
        /// <summary>
        /// Converts the APF slider value into the radio's step count and sends it with CO.
        /// Math.Round rounds halves to even, so on a divide-by-10 model 250 gives 25 but 25 gives
        /// 2. Models not named in the switch get no command at all.
        /// </summary>
        private void SetSldrApfFreq(string data, string vfo)
        {
            switch (RadioModel)
            {
                case Model.FT710:
                case Model.FT101:
                case Model.FT891:
                case Model.FT991:
                case Model.FT1200:
                case Model.FT3000:
                case Model.FT5000:
                case Model.FT10:
                    data = (Math.Round(Numeric.ToDouble(data) / 10)).ToString();
                    break;

                case Model.FT2000:
                case Model.FT2000D:
                    // FT2000 example: 250 / 12.5 = 20, which is later sent as CO0220; for vfo 0.
                    data = (Math.Round(Numeric.ToDouble(data) / 12.5)).ToString();
                    break;

                default:
                    return;
            }

            // Only the FT1200, FT3000, FT5000, FT2000 and FT2000D reach the two-digit form with
            // sub-command 2. The FT991, FT891, FT101, FT10 and FT710 use a four-digit field with
            // sub-command 3, so 250 on an FT991 becomes 25 and is sent as CO030025; for vfo 0.
            if (RadioModel != Model.FT991 && RadioModel != Model.FT891 && RadioModel != Model.FT101 &&
                RadioModel != Model.FT10 && RadioModel != Model.FT710)
                com.Send("CO" + vfo + "2" + data.PadLeft(2, '0') + ";");
            else
                com.Send("CO" + vfo + "3" + data.PadLeft(4, '0') + ";");
        }

        /// <summary>
        /// Maps a width in Hz to the radio's filter index, sends it with SH, and then sends SH with
        /// the receiver digit alone so the radio reports the width back. The scale depends on the
        /// model, on the receiver, on whether the mode text contains SB and, for most models, on
        /// whether the filter text contains Nar. The chosen width becomes a string key into
        /// SidebandFilterFreqToIndex or CwFilterFreqToIndex, so the scale values and the dictionary
        /// keys have to agree.
        /// </summary>
        private void SetSldrFilterWidth(string data, string vfo)
        {
            var filter = Numeric.ToInt(data);
            var IFfilter = "";

            // The FT450, FT950, FT891, FT991, FT1200, FT3000 and FT5000 take this branch, and each
            // has separate narrow and wide scales.
            if (RadioModel != Model.FT2000 && RadioModel != Model.FT2000D && RadioModel != Model.FT9000
                && RadioModel != Model.FT101 && RadioModel != Model.FT10 && RadioModel != Model.FT710)
            {
                // vfo 0 reads the main receiver's Mode and Filter dropdowns. Any other vfo reads
                // the sub receiver's entries, which are marked (s).
                if (vfo == "0")
                {
                    // Any mode text that contains SB counts as sideband. Every other mode uses the
                    // CW scales and the CW index table.
                    if (RadioState.dropdown["Mode"].Contains("SB"))
                    {
                        if (RadioState.dropdown["Filter"].Contains("Nar"))
                        {
                            // The main narrow sideband scale starts at 200, the same minimum
                            // ResetFltrWidthSlider gives the slider.
                            filter = RoundToScale(new int[] { 200, 400, 600, 850, 1100, 1350,
                                                    1500, 1650, 1800 }, filter);
                            SidebandFilterFreqToIndex.TryGetValue(filter.ToString(), out IFfilter);
                        }
                        else
                        {
                            filter = RoundToScale(new int[] { 1800, 1950, 2100, 2250, 2400,
                                                    2450, 2500, 2600, 2700, 2800, 3000, 3200, 3400, 2600,
                                                    3800, 4000 }, filter);
                            SidebandFilterFreqToIndex.TryGetValue(filter.ToString(), out IFfilter);
                        }
                    }
                    else
                    {
                        if (RadioState.dropdown["Filter"].Contains("Nar"))
                        {
                            // The FT950's narrow CW scale moves in 100 Hz steps instead of 50 Hz
                            // steps.
                            if (RadioModel != Model.FT950)
                                filter = RoundToScale(new int[] { 50, 100, 150, 200, 250, 300, 350, 400, 450, 500 }, filter);
                            else
                                filter = RoundToScale(new int[] { 100, 200, 300, 400, 500 }, filter);
                            CwFilterFreqToIndex.TryGetValue(filter.ToString(), out IFfilter);
                        }
                        else
                        {
                            // The wide CW scale starts at 500, where the narrow one ends, so the
                            // two ranges meet without a gap.
                            filter = RoundToScale(new int[] { 500, 800, 1200, 1400, 1700, 2000, 2400 }, filter);
                            CwFilterFreqToIndex.TryGetValue(filter.ToString(), out IFfilter);
                        }
                    }
                }
                else
                {
                    // The sub receiver makes the same choices, except that its narrow sideband
                    // scale adds 50 and 100 at the bottom. This matches the 50 minimum that
                    // ResetFltrWidthSliderSub sets.
                    if (RadioState.dropdown["Mode(s)"].Contains("SB"))
                    {
                        if (RadioState.dropdown["Filter(s)"].Contains("Nar"))
                        {
                            filter = RoundToScale(new int[] { 50, 100, 200, 400, 600, 850, 1100, 1350,1500, 1650, 1800 }, filter);
                            SidebandFilterFreqToIndex.TryGetValue(filter.ToString(), out IFfilter);
                        }
                        else
                        {
                            filter = RoundToScale(new int[] { 1800, 1950, 2100, 2250, 2400, 2450, 2500,
                                                    2600, 2700, 2800, 3000, 3200, 3400, 2600, 3800, 4000 }, filter);
                            SidebandFilterFreqToIndex.TryGetValue(filter.ToString(), out IFfilter);
                        }
                    }
                    else
                    {
                        if (RadioState.dropdown["Filter(s)"].Contains("Nar"))
                        {
                            if (RadioModel != Model.FT950)
                                filter = RoundToScale(new int[] { 50, 100, 150, 200, 250, 300, 350, 400, 450, 500 }, filter);
                            else
                                filter = RoundToScale(new int[] { 100, 200, 300, 400, 500 }, filter);
                            CwFilterFreqToIndex.TryGetValue(filter.ToString(), out IFfilter);
                        }
                        else
                        {
                            filter = RoundToScale(new int[] { 500, 800, 1200, 1400, 1700, 2000, 2400 }, filter);
                            CwFilterFreqToIndex.TryGetValue(filter.ToString(), out IFfilter);
                        }
                    }
                }

                // The FT891 needs an extra 1 after the receiver digit. For example, vfo 0 with an
                // index of 10 is sent as SH0110; on that model and as SH010; on the others.
                if (IFfilter != "")
                    com.Send("SH" + vfo + (RadioModel == Model.FT891 ? "1" : "") + IFfilter + ";");
                else
                    RadioState.FlagInfo("Invalid data. Ignored by radio driver");
            }
            else if (RadioModel == Model.FT101 || RadioModel == Model.FT10 || RadioModel == Model.FT710)
            {
                if (RadioState.dropdown[vfo == "0" ? "Mode" : "Mode(s)"].Contains("SB"))
                {
                    filter = RoundToScale(new int[] {300, 400, 600, 850, 1100, 1200, 1500,
                                1650, 1800, 1950, 2100, 2300, 2400, 2500, 2600, 2700, 2800, 2900, 3000, 3200, 3500, 4000 }, filter);
                    SidebandFilterFreqToIndex.TryGetValue(filter.ToString(), out IFfilter);
                }
                else if (!RadioState.dropdown[vfo == "0" ? "Mode" : "Mode(s)"].Contains("SB"))
                {
                    filter = RoundToScale(new int[] {50, 100, 150, 200, 250, 300, 350,
                                400, 500, 600, 800, 1200, 1400, 1700, 2000, 2400, 3000, 3200, 3500, 4000 }, filter);
                    CwFilterFreqToIndex.TryGetValue(filter.ToString(), out IFfilter);
                }

                com.Send("SH" + vfo + "0" + IFfilter.PadLeft(2, '0') + ";");
            }
            else
            {
                // The FT2000, FT2000D and FT9000 take the slider value itself as the index, padded
                // to two digits.
                com.Send("SH" + vfo + data.PadLeft(2, '0') + ";");
            }

            // This runs on every path, including after FlagInfo, to ask the radio for the current
            // width.
            com.Send("SH" + vfo + ";");
        }

        /// <summary>
        /// Sets the range of the width slider to the scale SetSldrFilterWidth uses for this mode
        /// and filter, so a width read afterwards falls inside it. The FT2000 family and FT9000
        /// (raw index) and the FT101, FT10 and FT710 keep the one range InitDriver gave them.
        /// </summary>
        private void ResetFltrWidthSlider(string mode, string filter)
        {
            SetFltrWidthRange("Fltr Width", mode, filter, "200");
        }

        /// <summary>
        /// As ResetFltrWidthSlider for the sub receiver, whose narrow sideband scale starts at 50.
        /// </summary>
        private void ResetFltrWidthSliderSub(string mode, string filter)
        {
            SetFltrWidthRange("Fltr Width(s)", mode, filter, "50");
        }

        /// <summary>
        /// Builds the slider range as "min,max, Hz" from the mode and filter. It stores the range
        /// and calls FlagDirtyRange only when the text differs, so listeners hear only of real
        /// changes. If the slider key is missing from RadioState.range, nothing is touched.
        /// Example: an FT950 in USB with a wide filter gets 1800,3000, Hz.
        /// </summary>
        private void SetFltrWidthRange(string slider, string mode, string filter, string narrowSidebandMin)
        {
            // The excluded models are the ones that SetSldrFilterWidth does not split into narrow
            // and wide scales.
            if (!RadioState.range.ContainsKey(slider) ||
                RadioModel == Model.FT2000 || RadioModel == Model.FT2000D || RadioModel == Model.FT9000 ||
                RadioModel == Model.FT101 || RadioModel == Model.FT10 || RadioModel == Model.FT710)
                return;

            string range;
            if (mode.Contains("SB"))
            {
                // The wide sideband tops are the ones InitDriver starts with.
                if (filter.Contains("Nar"))
                    range = narrowSidebandMin + ",1800, Hz";
                else if (RadioModel == Model.FT950)
                    range = "1800,3000, Hz";
                else if (RadioModel == Model.FT991 || RadioModel == Model.FT891)
                    range = "1800,3100, Hz";
                else
                    range = "1800,4000, Hz";
            }
            else if (filter.Contains("Nar"))
                range = (RadioModel == Model.FT950 ? "100" : "50") + ",500, Hz";
            else
                range = "500,2400, Hz";

            if (RadioState.range[slider] != range)
            {
                RadioState.range[slider] = range;
                RadioState.FlagDirtyRange(slider);
            }
        }

        /// <summary>
        /// The squelch level goes out as three digits after the receiver digit, so 5 on vfo 1 is
        /// sent as SQ1005;.
        /// </summary>
        private void SetSldrSQL(string data, string vfo)
        {
            com.Send("SQ" + vfo + data.PadLeft(3, '0') + ";");
        }

        private void SetSldrPower(string data)
        {
            switch (RadioModel)
            {
                case Model.FT5000:
                case Model.FT2000D:
                case Model.FT2000:
                case Model.FT9000:
                    double value = Convert.ToDouble(data);
                    value = value * 2.55;
                    data = (Math.Round(value)).ToString();
                    break;
            }

            com.Send("PC" + data.PadLeft(3, '0') + ";");
        }

        /// <summary>
        /// Zero sends only the ML0 form ending in 0. Any other value sends the ML0 form ending in
        /// 1, followed by ML1 with the value padded to three digits, both in one Send call.
        /// </summary>
        private void SetSldrMonitor(string data)
        {
            if (data == "0")
                com.Send("ML0000;");
            else
                com.Send("ML0001;" + "ML1" + data.PadLeft(3, '0') + ";");
        }

        /// <summary>
        /// Turns the speech processor off or on, sends its level with PL, and records the state in
        /// ProcOn for other code in the class. Zero means off and sends PL000; any other value is
        /// sent as three digits. Models outside both groups, such as the FT450, send nothing and
        /// leave ProcOn unchanged.
        /// </summary>
        private void SetSldrProc(string data)
        {
            switch (RadioModel)
            {
                case Model.FT101:
                case Model.FT10:
                case Model.FT710:
                case Model.FT891:
                case Model.FT991:
                case Model.FT1200:
                case Model.FT3000:
                    // This group gives PR a two-digit argument, while the group below uses a
                    // single digit.
                    if (data == "0")
                    {
                        com.Send("PR00;");
                        com.Send("PL000;");
                        ProcOn = false;
                    }
                    else
                    {
                        com.Send("PR01;");
                        com.Send("PL" + data.PadLeft(3, '0') + ";");
                        ProcOn = true;
                    }
                    break;

                case Model.FT2000D:
                case Model.FT2000:
                case Model.FT9000:
                case Model.FT950:
                case Model.FT5000:
                    if (data == "0")
                    {
                        com.Send("PR0;");
                        com.Send("PL000;");
                        // After switching off, the FT2000D, FT950 and FT5000 also get PR2;. The
                        // FT2000 and FT9000 do not.
                        if (RadioModel != Model.FT2000 && RadioModel != Model.FT9000)
                            com.Send("PR2;");
                        ProcOn = false;
                    }
                    else
                    {
                        com.Send("PR1;");
                        com.Send("PL" + data.PadLeft(3, '0') + ";");
                        ProcOn = true;
                    }
                    break;
            }
        }

        /// <summary>
        /// BKIN_DELAY starts at ten times the slider value, and the older models send it as a
        /// four-digit SD value. The FT101, FT710 and FT10 work on the raw slider value instead:
        /// they snap it to their delay table and send the table position as a two-digit SD value.
        /// </summary>
        private void SetSldrBKINDly(string data)
        {
            var BKIN_DELAY = Numeric.ToInt(data) * 10;

            switch (RadioModel)
            {
                case Model.FT101:
                    // Below 30 the code selects the menu value for semi break-in and resets the
                    // slider to 0, then reads the menu back.
                    if (Numeric.ToInt(data) < 30)
                    {
                        com.Send("EX0201111;");
                        RadioState.slider["BK-IN Dly"] = "0";
                        RadioState.FlagDirtySlider("BK-IN Dly");
                        com.Send("EX020111;");
                        return;
                    }
                    com.Send("EX020110" + data.PadLeft(2, '0') + ";");
                    // Each delay's position in this table is the SD argument. If rounding yields
                    // 100, the loop finds it at position 2 and sends SD02;. If no entry matched,
                    // the rounded value itself would stay in data.
                    int[] FT101BKIN = new int[] { 30, 50, 100, 150, 200, 250, 300, 400, 500, 600, 700, 800,
                                900, 1000, 1100, 1200, 1300, 1400, 1500, 1600, 1700, 1800, 1900, 2000,
                                2100, 2200, 2300, 2400, 2500, 2600, 2700, 2800, 2900, 3000 };
                    // Rounding uses the raw slider value, not the times-ten BKIN_DELAY, so the
                    // table is in the same units as data.
                    BKIN_DELAY = RoundToScale(FT101BKIN, Numeric.ToInt(data));
                    data = BKIN_DELAY.ToString();
                    for (int i = 0; i < FT101BKIN.Length; i++)
                    {
                        if (FT101BKIN[i] == BKIN_DELAY)
                        {
                            data = i.ToString();
                            break;
                        }
                    }
                    com.Send("SD" + data.PadLeft(2, '0') + ";");
                    // This query reads the menu back after the delay is set, just as the below-30
                    // path does.
                    com.Send("EX020111;");
                    return;

                case Model.FT710:
                    // Same logic as the FT101 but with menu 020116.
                    if (Numeric.ToInt(data) < 30)
                    {
                        com.Send("EX0201161;");
                        RadioState.slider["BK-IN Dly"] = "0";
                        RadioState.FlagDirtySlider("BK-IN Dly");
                        com.Send("EX020116;");
                        return;
                    }
                    com.Send("EX020116" + data.PadLeft(2, '0') + ";");
                    int[] FT710BKIN = new int[] { 30, 50, 100, 150, 200, 250, 300, 400, 500, 600, 700, 800,
                                900, 1000, 1100, 1200, 1300, 1400, 1500, 1600, 1700, 1800, 1900, 2000,
                                2100, 2200, 2300, 2400, 2500, 2600, 2700, 2800, 2900, 3000 };
                    BKIN_DELAY = RoundToScale(FT710BKIN, Numeric.ToInt(data));
                    data = BKIN_DELAY.ToString();
                    for (int i = 0; i < FT710BKIN.Length; i++)
                    {
                        if (FT710BKIN[i] == BKIN_DELAY)
                        {
                            data = i.ToString();
                            break;
                        }
                    }
                    com.Send("SD" + data.PadLeft(2, '0') + ";");
                    com.Send("EX020116;");
                    return;
                // The FT10 follows the same steps as the FT101 and FT710, using menu 020113.
                case Model.FT10:
                    if (Numeric.ToInt(data) < 30)
                    {
                        com.Send("EX0201131;");
                        RadioState.slider["BK-IN Dly"] = "0";
                        RadioState.FlagDirtySlider("BK-IN Dly");
                        com.Send("EX020113;");
                        return;
                    }
                    com.Send("EX020113" + data.PadLeft(2, '0') + ";");
                    int[] FT10BKIN = new int[] { 30, 50, 100, 150, 200, 250, 300, 400, 500, 600, 700, 800,
                                900, 1000, 1100, 1200, 1300, 1400, 1500, 1600, 1700, 1800, 1900, 2000,
                                2100, 2200, 2300, 2400, 2500, 2600, 2700, 2800, 2900, 3000 };
                    BKIN_DELAY = RoundToScale(FT10BKIN, Numeric.ToInt(data));
                    data = BKIN_DELAY.ToString();
                    for (int i = 0; i < FT10BKIN.Length; i++)
                    {
                        if (FT10BKIN[i] == BKIN_DELAY)
                        {
                            data = i.ToString();
                            break;
                        }
                    }
                    com.Send("SD" + data.PadLeft(2, '0') + ";");
                    com.Send("EX020113;");
                    return;
                case Model.FT450:
                case Model.FT950:
                case Model.FT991:
                case Model.FT891:
                case Model.FT3000:
                    // For these models, anything under 30 after the times-ten step is sent as 0.
                    // That covers slider values 0, 1 and 2.
                    if (BKIN_DELAY < 30) BKIN_DELAY = 0;
                    break;

                case Model.FT5000:
                case Model.FT1200:
                    // The FT5000 and FT1200 choose an EX setting by whether the delay is under 20,
                    // which means slider 0 or 1. They still send SD below.
                    if (BKIN_DELAY < 20)
                        com.Send("EX0631;");
                    else
                        com.Send("EX0630;");
                    break;
            }

            // Models not named in the switch, such as the FT2000 family and the FT9000, reach here
            // with the plain times-ten value. For example, slider 25 gives SD0250;.
            data = BKIN_DELAY.ToString();
            com.Send("SD" + data.PadLeft(4, '0') + ";");
        }

        /// <summary>
        /// Fixed command strings, each ending in the ; terminator; the get strings are the query
        /// forms. Some set strings are equal: setButnNBwideOff matches setButnNBOff, and
        /// setButnNBsubwideOff matches setButnNBsubOff.
        /// </summary>
        private class Commands
        {
            public static string getFreqA = "FA;";
            public static string getFreqB = "FB;";

            public static string getSmeterA = "SM0;";
            public static string getSmeterB = "SM1;";
            public static string getAlcMeter = "RM4;";
            public static string getPowerMeter = "RM5;";
            public static string getSWRMeter = "RM6;";
            public static string getCompMeter = "RM3;";

            public static string setButnTXOn = "TX1;";
            public static string setButnTXOff = "TX0;";
            public static string getButnTX = "TX;";

            public static string setButnTune = "AC012;";

            public static string setATUOn = "AC001;";
            public static string setATUOff = "AC000;";
            public static string getATU = "AC;";

            public static string selectVFOA = "VS0;";
            public static string selectVFOB = "VS1;";

            public static string getVFO = "VS;";

            public static string VfoAtoVfoB = "AB;";
            public static string VfoBtoVfoA = "BA;";
            public static string SwapVFO = "SV;";

            /// <summary>
            /// Main receiver strings carry 0 after the command letters and sub receiver strings
            /// carry 1. This is the same receiver digit that the slider methods take as vfo.
            /// </summary>
            public static string getButnNB = "NB0;";
            public static string setButnNBOn = "NB01;";
            public static string setButnNBOff = "NB00;";
            public static string setButnNBwideOn = "NB02;";
            public static string setButnNBwideOff = "NB00;";

            public static string getButnNBsub = "NB1;";
            public static string setButnNBsubOn = "NB11;";
            public static string setButnNBsubOff = "NB10;";
            public static string setButnNBsubwideOn = "NB12;";
            public static string setButnNBsubwideOff = "NB10;";

            public static string getButnNR = "NR0;";
            public static string setButnNROn = "NR01;";
            public static string setButnNROff = "NR00;";

            public static string getButnNRsub = "NR1;";
            public static string setButnNRsubOn = "NR11;";
            public static string setButnNRsubOff = "NR10;";

            public static string getButnANF = "BC0;";
            public static string setButnANFOn = "BC01;";
            public static string setButnANFOff = "BC00;";

            public static string getButnANFsub = "BC1;";
            public static string setButnANFsubOn = "BC11;";
            public static string setButnANFsubOff = "BC10;";

            /// <summary>
            /// The MNF on/off strings use BP with a 0 after the receiver digit, while the matching
            /// slider queries below use a 1 in that place.
            /// </summary>
            public static string getButnMNF = "BP00;";
            public static string setButnMNFon = "BP00001;";
            public static string setButnMNFoff = "BP00000;";

            public static string getButnMNFsub = "BP10;";
            public static string setButnMNFsubOn = "BP10001;";
            public static string setButnMNFsubOff = "BP10000;";

            public static string getTxVfo = "FT;";

            public static string getButnLock = "LK;";
            public static string SetButnLockOff = "LK0;";
            public static string SetButnLockOn = "LK1;";
            public static string SetButnLockOffB = "LK2;";
            public static string SetButnLockOnB = "LK3;";


            public static string getSldrMNF = "BP01;";
            public static string getSldrMNFsub = "BP11;";
            public static string getSldrNB = "NL0;";
            public static string getSldrNBsub = "NL1;";
            public static string getSldrNR = "RL0;";
            public static string getSldrNRsub = "RL1;";

            /// <summary>
            /// Slider queries use the same receiver digits, 0 for main and 1 for sub.
            /// </summary>
            public static string getSldrAFGain = "AG0;";
            public static string getSldrAFGainsub = "AG1;";
            public static string getSldrRFGain = "RG0;";
            public static string getSldrRFGainsub = "RG1;";
            public static string getSldrIfShift = "IS0;";
            public static string getSldrIfShiftSub = "IS1;";

            public static string getSldrPower = "PC;";

            public static string getModeA = "MD0;";
            public static string getModeB = "MD1;";

            public static string getPreAmpMain = "PA0;";
            public static string getPreAmpSub = "PA1;";
            public static string getAttn = "RA0;";
            public static string getAttnSub = "RA1;";
            public static string getAgcMain = "GT0;";
            public static string getAgcSub = "GT1;";
            public static string getRxStatus = "FR;";
            public static string getFilterMain = "NA0;";
            public static string getFilterSub = "NA1;";

            public static string HighSwr = "RI0;";

            public static string setAIModeOff = "AI0;";
            public static string getAIMode = "AI;";


        }

        /// <summary>
        /// These are const strings so they can serve as case labels in the switch statements above,
        /// where RadioModel is matched against them.
        /// </summary>
        private class Model
        {
            public const string FT450 = "FT450";
            public const string FT950 = "FT950";
            public const string FT891 = "FT891";
            public const string FT991 = "FT991";
            public const string FT1200 = "FT1200";
            public const string FT2000 = "FT2000";
            public const string FT2000D = "FT2000D";
            public const string FT3000 = "FT3000";
            public const string FT5000 = "FT5000";
            public const string FT9000 = "FT9000";
            public const string FT101 = "FT101";
            public const string FT10 = "FT10";
            public const string FT710 = "FT710";
        }
    }
}
