/*
 * Converts dropdown and slider choices held in RadioState into Icom CI-V frames, sends them with
 * com.SendAndRead, and turns meter replies into the "text,raw,255" strings that clients display.
 * Each frame starts with the 0xFE 0xFE preamble, then CiVAddress, the controller address 0xE0, a
 * command byte, optional subcommand and data bytes, and ends with 0xFD. The setters fill
 * placeholder bytes in a template, and most pass the reply to LookForNoGood with a label. The read
 * length is the frame length plus six, which covers the echoed frame and a six-byte status reply.
 * Rejected or inapplicable requests set RadioState.message["Faults"] and restart TimerFault with
 * FaultTime.
 */
using System;
using System.IO.Ports;
using System.Threading;


namespace IXVALIN
{
    public partial class ICOM : IDisposable
    {
        #region Setter Methods
        /// <summary>
        /// Sets the attenuator with command 0x11. The single data byte is the dB value written as
        /// two BCD digits.
        /// </summary>
        void SetDpdwATT(string data)
        {
            byte[] serialCommand = new byte[] { 0xFE, 0xFE, CiVAddress, 0xE0, 0x11, 0xFF, 0xFD };
            // The hex literal reads as the decimal dB figure. For example, "21 dB" becomes 0x21,
            // not 21 decimal. Only the listed labels are recognised.
            switch (data)
            {
                case "Off"://00
                    serialCommand[5] = 0x00;
                    break;
                case "3 dB"://03
                    serialCommand[5] = 0x03;
                    break;
                case "6 dB"://06
                    serialCommand[5] = 0x06;
                    break;
                case "9 dB"://09
                    serialCommand[5] = 0x09;
                    break;
                case "10 dB"://10
                    serialCommand[5] = 0x10;
                    break;
                case "12 dB"://12
                    serialCommand[5] = 0x12;
                    break;
                case "20 dB"://20
                    serialCommand[5] = 0x20;
                    break;
                case "21 dB"://21
                    serialCommand[5] = 0x21;
                    break;
                case "24 dB"://24
                    serialCommand[5] = 0x24;
                    break;
                case "27 dB"://27
                    serialCommand[5] = 0x27;
                    break;
                case "30 dB"://30
                    serialCommand[5] = 0x30;
                    break;
                case "33 dB"://33
                    serialCommand[5] = 0x33;
                    break;
                case "36 dB"://36
                    serialCommand[5] = 0x36;
                    break;
                case "39 dB"://39
                    serialCommand[5] = 0x39;
                    break;
                case "42 dB":
                    serialCommand[5] = 0x42;
                    break;
                case "45 dB"://45
                    serialCommand[5] = 0x45;
                    break;
                case "18 dB":
                    serialCommand[5] = 0x18;
                    break;
                case "15 dB":
                    serialCommand[5] = 0x15;
                    break;
                // An unknown label turns the attenuator off rather than leaving the 0xFF
                // placeholder in the frame.
                default:
                    serialCommand[5] = 0x00;
                    break;
            }
            // The frame is seven bytes, so 13 bytes are read: the seven echoed bytes plus the
            // six-byte status reply.
            byte[] result = com.SendAndRead(serialCommand, 13);
            LookForNoGood(result, "Set Attenuator");
        }
        /// <summary>
        /// Sets AGC time constant with command 0x16, subcommand 0x12. The byte values for the same
        /// label differ by model, so the switch on RadioModel picks the table.
        /// </summary>
        void SetDpdwAGC(string data)
        {
            // In FM the radio is not sent anything. The user instead sees a fault message for the
            // FaultTime period.
            if (RadioState.dropdown["Mode"].Contains("FM"))
            {
                RadioState.FlagInfo("AGC not applicable in FM mode");
                RadioState.message["Faults"] = "AGC N/A FM Mode";
                RadioState.FlagDirtyMessage("Faults");
                TimerFault.Change(FaultTime, FaultTime);
            }
            else
            {
                // Byte 6 is the AGC value slot, and every branch below overwrites it.
                byte[] serialCommand = new byte[] { 0xFE, 0xFE, CiVAddress, 0xE0, 0x16, 0x12, 0xFF, 0xFD };
                switch (RadioModel)
                {
                    // On these four models, "Fast" is 1 and "Slow" is 2. Any other label, "Mid"
                    // included, falls back to Slow.
                    case Model.Icom746:
                    case Model.Icom706MkIIG:
                    case Model.Icom703:
                    case Model.Icom7200:
                        if (data == "Fast")
                            serialCommand[6] = 0x01; // Fast
                        else if (data == "Slow")
                            serialCommand[6] = 0x02; // Slow
                        else
                            serialCommand[6] = 0x02; // Slow
                        break;
                    // The Icom910 table has only 0x01 and 0x00, per the inline comments. Both
                    // "Slow" and any other label send 0x00.
                    case Model.Icom910:
                        if (data == "Fast")
                            serialCommand[6] = 0x01; // Fast
                        else if (data == "Slow")
                            serialCommand[6] = 0x00; // Off

                        else
                            serialCommand[6] = 0x00; // Off
                        break;
                    // The IcomR75 has four settings including Off and Super-Fast. An unrecognised
                    // label falls back to 0x02 (Fast).
                    case Model.IcomR75:
                        if (data == "Off")
                            serialCommand[6] = 0x00; // Off
                        else if (data == "S-Fast")
                            serialCommand[6] = 0x01; // Super-Fast
                        else if (data == "Fast")
                            serialCommand[6] = 0x02; // Fast
                        else if (data == "Slow")
                            serialCommand[6] = 0x03; // Slow
                        else
                            serialCommand[6] = 0x02; // Fast
                        break;
                    // On every other model there are three speeds. An unrecognised label falls
                    // back to Medium.
                    default:
                        if (data == "Fast")
                            serialCommand[6] = 0x01; // Fast
                        else if (data == "Mid")
                            serialCommand[6] = 0x02; // Medium
                        else if (data == "Slow")
                            serialCommand[6] = 0x03; // Slow
                        else
                            serialCommand[6] = 0x02; // Medium
                        break;
                }
                // The frame is eight bytes, so 14 bytes are read. myWait is passed as the extra
                // wait argument, as in most setters here.
                byte[] result = com.SendAndRead(serialCommand, 14, myWait);
                LookForNoGood(result, "Set AGC");
            }
        }
        /// <summary>
        /// Sets CW break-in with command 0x16, subcommand 0x47: 0 is off, 1 is semi break-in, 2 is
        /// full QSK.
        /// </summary>
        void SetDpdwBreakIn(string Data)
        {
            byte[] serialCommand = new byte[] { 0xFE, 0xFE, CiVAddress, 0xE0, 0x16, 0x47, 0xFF, 0xFD };
            // There is no default branch, so a label other than the three listed leaves 0xFF in
            // byte 6.
            switch (Data)
            {
                case "Off":
                    serialCommand[6] = 0x00;
                    break;
                case "Semi":
                    serialCommand[6] = 0x01;
                    break;
                case "QSK":
                    serialCommand[6] = 0x02;
                    break;
            }
            byte[] result = com.SendAndRead(serialCommand, 14, myWait);
            LookForNoGood(result, "Set Break In");
        }
        /// <summary>
        /// Sets transmit bandwidth. The data values are the same on all models, but the command
        /// address is chosen per model.
        /// </summary>
        void SetDpdwTxWidth(string data)
        {
            byte[] serialCommand;
            // The listed newer models use 0x16 0x58. The Icom7000 uses the 0x1A 0x06 address, and
            // every other model uses 0x1A 0x07.
            switch (RadioModel)
            {
                case Model.Icom7600:
                case Model.Icom9100:
                case Model.Icom7100:
                case Model.Icom7300:
                case Model.Icom7610:
                case Model.Icom9700:
                    serialCommand = new byte[] { 0xFE, 0xFE, CiVAddress, 0xE0, 0x16, 0x58, 0xFF, 0xFD };
                    break;
                case Model.Icom7000:
                    serialCommand = new byte[] { 0xFE, 0xFE, CiVAddress, 0xE0, 0x1A, 0x06, 0xFF, 0xFD };
                    break;
                default:
                    serialCommand = new byte[] { 0xFE, 0xFE, CiVAddress, 0xE0, 0x1A, 0x07, 0xFF, 0xFD };
                    break;
            }
            // "Wide", "Mid" and "Nar" map to 0, 1 and 2. Anything else is sent as Wide.
            switch (data)
            {
                case "Wide":
                    serialCommand[6] = 0x00;
                    break;
                case "Mid":
                    serialCommand[6] = 0x01;
                    break;
                case "Nar":
                    serialCommand[6] = 0x02;
                    break;
                default:
                    serialCommand[6] = 0x00;
                    break;
            }
            byte[] result = com.SendAndRead(serialCommand, 14, myWait);
            LookForNoGood(result, "Set Tx Width");
        }
        /// <summary>
        /// Selects the roofing filter. The command and the ordering of values depend on whether the
        /// model is the Icom7850.
        /// </summary>
        void SetDpdwRoofFltr(string data)
        {
            byte[] serialCommand, result;
            switch (RadioModel)
            {
                // On the Icom7850 (0x16 0x55) the widest filter is 0 and values count up as the
                // filter narrows. For example, "1.2 kHz" sends 3.
                case Model.Icom7850:
                    serialCommand = new byte[] { 0xFE, 0xFE, CiVAddress, 0xE0, 0x16, 0x55, 0xFF, 0xFD };
                    switch (data)
                    {
                        case "1.2 kHz":
                            serialCommand[6] = 0x03;
                            break;
                        case "3 kHz":
                            serialCommand[6] = 0x02;
                            break;
                        case "6 kHz":
                            serialCommand[6] = 0x01;
                            break;
                        case "15 kHz":
                            serialCommand[6] = 0x00;
                            break;
                        default:
                            serialCommand[6] = 0x00;
                            break;
                    }
                    result = com.SendAndRead(serialCommand, 14, myWait);
                    LookForNoGood(result, "Set Roof Fltr");
                    break;
                // Other models use 0x1A 0x09, where the order is reversed: 3 kHz is 0 and 15 kHz
                // is 2. A "1.2 kHz" label falls to the default, 0.
                default:
                    serialCommand = new byte[] { 0xFE, 0xFE, CiVAddress, 0xE0, 0x1A, 0x09, 0xFF, 0xFD };
                    switch (data)
                    {
                        case "3 kHz":
                            serialCommand[6] = 0x00;
                            break;
                        case "6 kHz":
                            serialCommand[6] = 0x01;
                            break;
                        case "15 kHz":
                            serialCommand[6] = 0x02;
                            break;
                        default:
                            serialCommand[6] = 0x00;
                            break;
                    }
                    result = com.SendAndRead(serialCommand, 14, myWait);
                    LookForNoGood(result, "Set Roof Fltr");
                    break;
            }
        }
        /// <summary>
        /// Selects a memory bank with command 0x08, subcommand 0xA0. Banks A to E are sent as 1 to
        /// 5.
        /// </summary>
        void SetDpdwMemoryBank(string data)
        {
            byte[] serialCommand = new byte[] { 0xFE, 0xFE, CiVAddress, 0xE0, 0x08, 0xA0, 0xFF, 0xFD };
            switch (data)
            {
                case "Bank A":
                    serialCommand[6] = 0x01;
                    break;
                case "Bank B":
                    serialCommand[6] = 0x02;
                    break;
                case "Bank C":
                    serialCommand[6] = 0x03;
                    break;
                case "Bank D":
                    serialCommand[6] = 0x04;
                    break;
                case "Bank E":
                    serialCommand[6] = 0x05;
                    break;
                // An unrecognised label selects Bank A.
                default:
                    serialCommand[6] = 0x01;
                    break;
            }
            byte[] result = com.SendAndRead(serialCommand, 13, myWait);
            LookForNoGood(result, "Set Memory Bank");
        }
        /// <summary>
        /// Sets the repeater tone from a label such as "88.5 Hz". It then sends the same tone as
        /// the tone-squelch frequency and makes sure the Tone button is on.
        /// </summary>
        void SetDpdwCTCSS(string data)
        {
            byte[] serialCommand = new byte[] { 0xFE, 0xFE, CiVAddress, 0xE0, 0x1B, 0x00, 0xFF, 0xFF, 0xFD };
            // The label is cleaned in order: trailing 'H' and 'z' are removed, then the dot, then
            // trailing spaces. For example, "88.5 Hz" becomes "88.5 ", then "885 ", then "885".
            data = data.TrimEnd(new char[] { 'H', 'z' });
            data = data.Replace(".", "");
            data = data.TrimEnd(new char[] { ' ' });
            while (data.Length < 4) data = "0" + data;
            byte[] bcd = StringToBCD(data);

            // Bytes 6 and 7 hold the tone digits. Subcommand 0x00 at byte 5 addresses the repeater
            // tone.
            serialCommand[6] = bcd[0];
            serialCommand[7] = bcd[1];

            byte[] result = com.SendAndRead(serialCommand, 15, myWait);
            LookForNoGood(result, "Set CTCSS Tone");

            // The same frame is reused with subcommand 0x01, which sends the identical tone as the
            // TSQL tone, so both settings stay in step.
            serialCommand[5] = 0x01;
            result = com.SendAndRead(serialCommand, 15, myWait);
            LookForNoGood(result, "Set TSQL Tone");
            // The button is only switched and marked dirty when its state is not already "1",
            // which avoids a redundant command and client update.
            if (RadioState.button["Tone"] != "1")
            {
                SetHex16Buttton(true, "Tone", 0x42);
                RadioState.button["Tone"] = "1";
                RadioState.FlagDirtyButton("Tone");
            }
        }
        /// <summary>
        /// Applies a repeater offset. Some models have a native duplex command; the rest emulate it
        /// by putting the transmit frequency on the other VFO and enabling split.
        /// </summary>
        void SetDpdwRepeaterShift(string data)
        {
            int iTXFreq;
            switch (RadioModel)
            {
                // These models accept command 0x0F directly. Byte 5 is 0x12 for plus, 0x11 for
                // minus and 0x10 for simplex, which is also the fallback.
                case Model.Icom706MkIIG:
                case Model.Icom910:
                case Model.Icom746Pro:
                case Model.Icom7000:
                case Model.Icom9100:
                case Model.Icom7100:
                case Model.Icom9700:
                    byte[] serialCommand = serialCommand = new byte[] { 0xFE, 0xFE, CiVAddress, 0xE0, 0x0F, 0xFF, 0xFD };
                    switch (data)
                    {
                        case "+":
                            serialCommand[5] = 0x12;
                            break;
                        case "-":
                            serialCommand[5] = 0x11;
                            break;
                        default:
                            serialCommand[5] = 0x10;
                            break;
                    }
                    byte[] result = com.SendAndRead(serialCommand, 13, myWait);
                    LookForNoGood(result, "Set Repeater Shift");
                    break;
                // The emulation requires FM mode. Outside FM, any non-simplex request is forced
                // back to "Simplex" and clients are told why. In every case split is turned off
                // and the Split button is cleared before returning.
                default: // Use fake Split mode

                    if (RadioState.dropdown["Mode"].Contains("FM") == false)
                    {
                        if (data != "Simplex")
                        {
                            RadioState.FlagInfoToClients("Radio Must be in FM Mode to use Repeater Shift");
                            RadioState.dropdown["Repeater Shift"] = "Simplex";
                            RadioState.FlagDirtyDropdown("Repeater Shift");
                        }
                        SetButnSplit(false);
                        if (RadioState.button["Split"] != "0")
                        {
                            RadioState.button["Split"] = "0";
                            RadioState.FlagDirtyButton("Split");
                        }
                        return;
                    }

                    // What's the Current RX Frequency
                    iTXFreq = Numeric.ToInt(RadioSetState.frequency);
                    // RadioSetState.frequency holds the receive frequency in Hz. A value of zero
                    // means it could not be read, so nothing is changed.
                    if (iTXFreq == 0)
                    {
                        RadioState.FlagInfo("Read invalid frequency (zero) from RadioSetState");
                        return;
                    }

                    // The offset is only applied above 29,000,000 Hz. Below that, split is cleared
                    // and the request ends.
                    if (iTXFreq < 29_000_000)
                    {
                        RadioState.FlagInfoToClients("Frequency must be above 29 Mhz for Repeater Shift");

                        SetButnSplit(false);
                        if (RadioState.button["Split"] != "0")
                        {
                            RadioState.button["Split"] = "0";
                            RadioState.FlagDirtyButton("Split");
                        }
                        return;
                    }

                    // Get the Repeater Offset Amount
                    int offset = ReadRepeaterOffset(iTXFreq);

                    // Set the TX VFO Base Frequency
                    switch (data)
                    {
                        // The transmit frequency is the receive frequency shifted by the offset
                        // from ReadRepeaterOffset. For example, 146,940,000 with a 600,000 offset
                        // and "-" gives 146,340,000 in frequencyB.
                        case "+":
                            RadioState.frequencyB = (iTXFreq + offset).ToString();
                            break;
                        case "-":
                            RadioState.frequencyB = (iTXFreq - offset).ToString();
                            break;
                        // Any other label, such as "Simplex", turns split off instead of computing
                        // a transmit frequency.
                        default:
                            SetButnSplit(false);
                            if (RadioState.button["Split"] != "0")
                            {
                                RadioState.button["Split"] = "0";
                                RadioState.FlagDirtyButton("Split");
                            }
                            return;
                    }

                    // Program the TX VFO Frequency and Mode
                    SetButnSubVfo(true);
                    // The sub VFO is selected before SetFreq and SetDpdwMode, so the transmit
                    // frequency and the current mode are applied while that VFO is active.
                    SetFreq(RadioState.frequencyB);
                    RadioState.FlagDirty("frequencyB");

                    SetDpdwMode(RadioState.dropdown["Mode"]);

                    // Program the RX VFO Frequency
                    SetButnMainVfo(true);
                    // The main VFO is then reselected and restored to the receive frequency, so
                    // the radio is left listening on the input frequency before split is enabled.
                    SetFreq(RadioSetState.frequency);
                    RadioState.FlagDirty("frequency");

                    // --> Switch to Split (we don't the user to do this)
                    SetButnSplit(true);

                    // <-- Stop Switch to Split
                    RadioState.button["Split"] = "1";
                    // Split is set to "1" here because this code turned it on, not the user, and
                    // clients need to see the change.
                    RadioState.FlagDirtyButton("Split");
                    break;
            }
        }
        /// <summary>
        /// Sets the operating mode with command 0x06. Byte 5 carries the mode and byte 6 carries
        /// the filter, which is taken from the current Filter dropdown.
        /// </summary>
        void SetDpdwMode(string data)
        {
            // With Lock on, the mode is not changed. Instead FreqDisplayError is set to "LOCKED"
            // and a frequency read is sent so the error appears on the frequency display.
            if (Numeric.ToBool(RadioState.button["Lock"]))
            {
                RadioState.FlagInfo("Mode Lock is on. Set Mode ignored by radio driver.");
                TimerFault.Change(FaultTime, FaultTime);
                FreqDisplayError = "LOCKED";
                com.Send(SetAddress(Commands.getFreq)); // Force a SetState so the error message is put on frequency LED
                return;
            }

            byte[] serialCommand = new byte[] { 0xFE, 0xFE, CiVAddress, 0xE0, 0x06, 0xFF, 0xFF, 0xFD };
            string tempMode;

            // The mode labels map to the CI-V mode bytes. An unknown label is sent as 0x00 (LSB).
            switch (data)
            {
                case "LSB":
                    serialCommand[5] = 0x00;
                    break;
                case "USB":
                    serialCommand[5] = 0x01;
                    break;
                case "AM":
                    serialCommand[5] = 0x02;
                    break;
                case "CW":
                    serialCommand[5] = 0x03;
                    break;
                case "RTTY":
                    serialCommand[5] = 0x04;
                    break;
                case "FM":
                    serialCommand[5] = 0x05;
                    break;
                case "DV":
                    serialCommand[5] = 0x17;
                    break;
                case "WFM":
                    serialCommand[5] = 0x06;
                    break;
                case "CW-R":
                    serialCommand[5] = 0x07;
                    break;
                case "RTTY-R":
                    serialCommand[5] = 0x08;
                    break;
                default:
                    serialCommand[5] = 0x00;
                    break;
            }
            // The Icom735 gets a seven-byte frame with no filter byte. The status byte of its
            // 13-byte reply is at index 11, and 0xFA marks the mode as rejected.
            if (RadioModel == Model.Icom735)
            {
                byte[] serialCommand2 = new byte[] { 0xFE, 0xFE, CiVAddress, 0xE0, 0x06, serialCommand[5], 0xFD };
                byte[] result2 = com.SendAndRead(serialCommand2, 13, myWait);

                if (result2[11] == 0xfa)
                {
                    RadioState.message["Faults"] = data + " N/A";
                    RadioState.FlagDirtyMessage("Faults");
                    TimerFault.Change(FaultTime, FaultTime);
                }
            }
            else
            {
                // If the Filter dropdown has no entry, the lookup failure is caught and an empty
                // string is used, so the mode is still sent without a filter.
                try
                {
                    tempMode = RadioState.dropdown["Filter"];
                }
                catch
                {
                    tempMode = "";
                }
                // The models listed first have three filters, so Medium is 2 and Narrow is 3.
                // Other models have two filters, so Narrow is 2.
                switch (RadioModel)
                {
                    case Model.Icom746:
                    case Model.Icom756Pro:
                    case Model.Icom756ProII:
                    case Model.Icom746Pro:
                    case Model.Icom7800:
                    case Model.Icom756ProIII:
                    case Model.Icom7000:
                    case Model.Icom7700:
                    case Model.Icom7200:
                    case Model.Icom7600:
                    case Model.Icom7410:
                    case Model.Icom7100:
                    case Model.Icom7850:
                    case Model.Icom7300:
                    case Model.Icom7610:
                        // 0xFD in the filter slot is the CI-V end-of-message byte, so the radio
                        // sees the frame end after the mode byte and no filter is selected.
                        if (tempMode == "Wide") serialCommand[6] = 0x01;
                        else if (tempMode == "Medium") serialCommand[6] = 0x02;
                        else if (tempMode == "Narrow") serialCommand[6] = 0x03;
                        else serialCommand[6] = 0xFD;
                        break;
                    default:
                        if (tempMode == "Wide") serialCommand[6] = 0x01;
                        else if (tempMode == "Narrow") serialCommand[6] = 0x02;
                        else serialCommand[6] = 0xFD;
                        break;
                }
                if (serialCommand[5] != 0xFF)
                {
                    // The status byte of the 14-byte reply is index 12. A value of 0xFA means the
                    // radio refused the mode and filter combination.
                    byte[] result = com.SendAndRead(serialCommand, 14, myWait);
                    // After a refusal the frame is resent with filter 1 (Wide). Some modes only
                    // accept one filter, which is why the fault text names WFM when the retry also
                    // fails.
                    if (result[12] == 0xfa)
                    {
                        serialCommand[6] = 0x01;
                        result = com.SendAndRead(serialCommand, 14, myWait);
                        if (result[12] != 0xfa)
                        {
                            // When the Wide retry succeeds, the Filter dropdown is updated to
                            // "Wide" so the client matches the filter the radio actually accepted.
                            if (RadioState.dropdown["Filter"] != "Wide")
                            {
                                RadioState.dropdown["Filter"] = "Wide";
                                RadioState.FlagDirtyDropdown("Filter");
                            }
                        }
                        else
                        {
                            RadioState.message["Faults"] = "WFM N/A";
                            RadioState.FlagDirtyMessage("Faults");
                            TimerFault.Change(FaultTime, FaultTime);
                            RadioState.FlagInfo("In Set Mode. Faults = " + RadioState.message["Faults"]);
                        }
                    }
                }
                else
                {
                    RadioState.FlagWarning("Invalid set mode (" + data + ") ignored by radio driver.");
                }
            }
        }
        /// <summary>
        /// Changes the filter by resending command 0x06 with the current mode from the Mode
        /// dropdown and the new filter number in byte 6.
        /// </summary>
        void SetDpdwFilter(string data)
        {
            string tempMode = "";
            byte[] serialCommand = new byte[] { 0xFE, 0xFE, CiVAddress, 0xE0, 0x06, 0xFF, 0xFF, 0xFD };
            // If the Mode lookup throws, the message is logged and tempMode stays empty. The mode
            // byte then keeps its 0xFF placeholder, which leads to the warning branch below.
            try
            {
                tempMode = RadioState.dropdown["Mode"];
            }
            catch (Exception ex)
            {
                RadioState.FlagInfo("Exception" + ex.Message.ToString());
            }
            // The filter numbering matches SetDpdwMode, with the Icom9700 added to the
            // three-filter list. Here an unknown label is sent as Wide.
            switch (RadioModel)
            {
                case Model.Icom756Pro:
                case Model.Icom756ProII:
                case Model.Icom746Pro:
                case Model.Icom7800:
                case Model.Icom756ProIII:
                case Model.Icom7000:
                case Model.Icom7700:
                case Model.Icom7200:
                case Model.Icom7600:
                case Model.Icom7410:
                case Model.Icom7100:
                case Model.Icom7850:
                case Model.Icom7300:
                case Model.Icom7610:
                case Model.Icom9700:
                    if (data == "Narrow") serialCommand[6] = 0x03;
                    else if (data == "Medium") serialCommand[6] = 0x02;
                    else if (data == "Wide") serialCommand[6] = 0x01;
                    else serialCommand[6] = 0x01;
                    break;
                default:
                    if (data == "Narrow") serialCommand[6] = 0x02;
                    else if (data == "Wide") serialCommand[6] = 0x01;
                    else serialCommand[6] = 0x01;
                    break;
            }
            // The chain has no final else. Modes not listed, such as "DV" or "WFM", leave byte 5
            // at 0xFF.
            if (tempMode == "LSB") serialCommand[5] = 0x00;
            else if (tempMode == "USB") serialCommand[5] = 0x01;
            else if (tempMode == "AM") serialCommand[5] = 0x02;
            else if (tempMode == "CW") serialCommand[5] = 0x03;
            else if (tempMode == "RTTY") serialCommand[5] = 0x04;
            else if (tempMode == "FM") serialCommand[5] = 0x05;
            else if (tempMode == "CW-R") serialCommand[5] = 0x07;
            else if (tempMode == "RTTY-R") serialCommand[5] = 0x08;

            // Nothing is sent while the mode byte is still the 0xFF placeholder; a warning naming
            // the requested filter is logged instead.
            if (serialCommand[5] != 0xFF)
            {
                byte[] result = com.SendAndRead(serialCommand, 14, myWait);
            }
            else
            {
                RadioState.FlagWarning("Invalid set mode (" + data + ") ignored by radio driver.");
            }
        }
        /// <summary>
        /// Selects an antenna. Models with several antenna ports use a two-byte form of command
        /// 0x12; all others use fixed commands built with SetAddress.
        /// </summary>
        void SetDpdwAntenna(string data)
        {
            byte[] serialCommand, result;
            switch (RadioModel)
            {
                case Model.Icom756Pro:
                case Model.Icom756ProII:
                case Model.Icom7800:
                case Model.Icom756ProIII:
                case Model.Icom7700:
                case Model.Icom7600:
                case Model.Icom7850:
                case Model.Icom7610:
                    // Byte 5 is the antenna index counted from zero, and byte 6 is 1 for the "/RX"
                    // variants. For example, "Three/RX" sends 0x02 0x01.
                    serialCommand = new byte[] { 0xFE, 0xFE, CiVAddress, 0xE0, 0x12, 0x00, 0x00, 0xFD };
                    switch (data)
                    {
                        case "One":
                            serialCommand[5] = 0x00;
                            serialCommand[6] = 0x00;
                            break;
                        case "Two":
                            serialCommand[5] = 0x01;
                            serialCommand[6] = 0x00;
                            break;
                        case "One/RX":
                            serialCommand[5] = 0x00;
                            serialCommand[6] = 0x01;
                            break;
                        case "Two/RX":
                            serialCommand[5] = 0x01;
                            serialCommand[6] = 0x01;
                            break;
                        case "Three":
                            serialCommand[5] = 0x02;
                            serialCommand[6] = 0x00;
                            break;
                        case "Three/RX":
                            serialCommand[5] = 0x02;
                            serialCommand[6] = 0x01;
                            break;
                        case "Four":
                            serialCommand[5] = 0x03;
                            serialCommand[6] = 0x00;
                            break;
                        case "Four/RX":
                            serialCommand[5] = 0x03;
                            serialCommand[6] = 0x01;
                            break;
                        // An unknown label is logged and nothing is sent.
                        default:
                            RadioState.FlagWarning("Invalid set antenna (" + data + ") ignored by radio driver.");
                            return;
                    }
                    result = com.SendAndRead(serialCommand, 14, myWait);
                    LookForNoGood(result, "Antenna Dropdown");
                    break;
                // Only "One" and "Two" are supported here; each uses a prepared frame whose reply
                // is 13 bytes long.
                default:
                    switch (data)
                    {
                        case "One":
                            result = com.SendAndRead(SetAddress(Commands.setDpdwAntOne), 13, myWait);
                            break;
                        case "Two":
                            result = com.SendAndRead(SetAddress(Commands.setDpdwAntTwo), 13, myWait);
                            break;
                        default:
                            RadioState.FlagWarning("Invalid set antenna (" + data + ") ignored by radio driver.");
                            return;
                    }
                    LookForNoGood(result, "Antenna Dropdown");
                    break;
            }
        }
        /// <summary>
        /// Sends a level setting with command 0x14 and the given subcommand, after checking mode
        /// restrictions and that the value is acceptable for the named slider.
        /// </summary>
        void SetHex14Slider(int data, string name, byte command)
        {
            // Passband tuning sliders, meaning any name containing "PB", are refused in FM, with a
            // timed fault message.
            if (name.Contains("PB") && RadioState.dropdown["Mode"].Contains("FM"))
            {
                RadioState.FlagInfo("PassBand Tuning not applicable in FM mode");
                RadioState.message["Faults"] = "PBT N/A FM Mode";
                RadioState.FlagDirtyMessage("Faults");
                TimerFault.Change(FaultTime, FaultTime);
                return;
            }
            // The outer passband slider is refused in AM in the same way.
            if (name.Contains("Outside") && RadioState.dropdown["Mode"].Contains("AM"))
            {
                RadioState.FlagInfo("PBT Outside not applicable in AM mode");
                RadioState.message["Faults"] = "PBT Out N/A AM Mode";
                RadioState.FlagDirtyMessage("Faults");
                TimerFault.Change(FaultTime, FaultTime);
                return;
            }
            try
            {
                // RadioState.HasSliderValue must accept the value for this slider name. Otherwise
                // only an info message is logged.
                if (RadioState.HasSliderValue(name, data.ToString()))
                {
                    // When the second item of the slider's range is "100", the 0–100 value is
                    // scaled to the 0–255 scale used by the radio. For example, 100 becomes 255.
                    if (RadioState.GetItemByKey(RadioState.range[name], 1) == "100") // Hackish test for hex slider
                    {
                        data = Convert.ToInt32(data * 2.55);
                    }

                    // The value is padded to four decimal digits and converted to two bytes by
                    // StringToBCD. For example, 255 becomes "0255".
                    byte[] hex = StringToBCD(data.ToString().PadLeft(4, '0'));
                    byte[] serialCommand = new byte[] { 0xFE, 0xFE, CiVAddress, 0xE0, 0x14, command, hex[0], hex[1], 0xFD };
                    byte[] result = com.SendAndRead(serialCommand, 15, myWait);
                    LookForNoGood(result, name);
                }
                else
                {
                    RadioState.FlagInfo("Invalid Data -> " + name);
                }
            }
            catch (Exception ex)
            {
                // Any exception during validation or sending is logged, not thrown, so one bad
                // slider does not stop the caller.
                RadioState.FlagInfo("Exception SetHex14Slider " + ex.Message);
            }
        }
        /// <summary>
        /// Sets the CW sidetone level. The 0–100 input is scaled to 0–255 and sent to a
        /// model-specific address under command 0x1A 0x05.
        /// </summary>
        void SetSldrSideTone(int data)
        {
            // Scaling by 2.55 maps 100 to 255, and Convert.ToInt32 rounds to the nearest integer.
            data = Convert.ToInt32(data * 2.55);
            byte[] bcd = StringToBCD(data.ToString().PadLeft(4, '0'));
            byte[] serialCommand;
            // The address after 0x1A 0x05 is one byte on the 746Pro and 756Pro models and two
            // bytes on most others. Frame lengths therefore differ between models.
            switch (RadioModel) // sidetone settings for standard ICOM SSB rigs
            {
                case Model.Icom746Pro:
                    serialCommand = new byte[] { 0xFE, 0xFE, CiVAddress, 0xE0, 0x1A, 0x05, 0x54, bcd[0], bcd[1], 0xFD };
                    break;
                case Model.Icom756ProII:
                case Model.Icom756ProIII:
                    serialCommand = new byte[] { 0xFE, 0xFE, CiVAddress, 0xE0, 0x1A, 0x05, 0x04, bcd[0], bcd[1], 0xFD };
                    break;
                case Model.Icom7000:
                    serialCommand = new byte[] { 0xFE, 0xFE, CiVAddress, 0xE0, 0x1A, 0x05, 0x00, 0x15, bcd[0], bcd[1], 0xFD };
                    break;
                case Model.Icom7100:
                    serialCommand = new byte[] { 0xFE, 0xFE, CiVAddress, 0xE0, 0x1A, 0x05, 0x01, 0x33, bcd[0], bcd[1], 0xFD };
                    break;
                case Model.Icom7200:
                    serialCommand = new byte[] { 0xFE, 0xFE, CiVAddress, 0xE0, 0x1A, 0x05, 0x03, 0x05, bcd[0], bcd[1], 0xFD };
                    break;
                case Model.Icom7300:
                    serialCommand = new byte[] { 0xFE, 0xFE, CiVAddress, 0xE0, 0x1A, 0x05, 0x01, 0x58, bcd[0], bcd[1], 0xFD };
                    break;
                case Model.Icom7410:
                    serialCommand = new byte[] { 0xFE, 0xFE, CiVAddress, 0xE0, 0x1A, 0x05, 0x00, 0x68, bcd[0], bcd[1], 0xFD };
                    break;
                case Model.Icom7600:
                    serialCommand = new byte[] { 0xFE, 0xFE, CiVAddress, 0xE0, 0x1A, 0x05, 0x00, 0x24, bcd[0], bcd[1], 0xFD };
                    break;
                case Model.Icom7610:
                    serialCommand = new byte[] { 0xFE, 0xFE, CiVAddress, 0xE0, 0x1A, 0x05, 0x00, 0x24, bcd[0], bcd[1], 0xFD };
                    break;
                case Model.Icom7700:
                case Model.Icom7850:
                    serialCommand = new byte[] { 0xFE, 0xFE, CiVAddress, 0xE0, 0x1A, 0x05, 0x02, 0x25, bcd[0], bcd[1], 0xFD };
                    break;
                case Model.Icom7800:
                    serialCommand = new byte[] { 0xFE, 0xFE, CiVAddress, 0xE0, 0x1A, 0x05, 0x00, 0x17, bcd[0], bcd[1], 0xFD };
                    break;
                case Model.Icom9100:
                    serialCommand = new byte[] { 0xFE, 0xFE, CiVAddress, 0xE0, 0x1A, 0x05, 0x00, 0x95, bcd[0], bcd[1], 0xFD };
                    break;
                case Model.Icom9700:
                    // The Icom9700 uses a three-byte address, so its frame is twelve bytes.
                    serialCommand = new byte[] { 0xFE, 0xFE, CiVAddress, 0xE0, 0x1A, 0x05, 0x00, 0x02, 0x21, bcd[0], bcd[1], 0xFD };
                    break;
                // Models not listed are not sent anything; the unsupported radio name is logged.
                default:
                    RadioState.FlagInfo("Sidetone Level not supported for: " + RadioState.radio);
                    return;
            }
            // Because frame lengths vary by model, the expected read length is computed as the
            // frame length plus six rather than fixed.
            byte[] result = com.SendAndRead(serialCommand, serialCommand.Length + 6, myWait);
            LookForNoGood(result, "Sidetone");
        }
        #endregion
        #region Command Parsers
        /// <summary>
        /// Parses the SWR meter reply and, while transmitting, aborts transmission after three
        /// seconds of continuous high SWR. Returning false with an empty answer means no display
        /// value is produced yet.
        /// </summary>
        bool ParseMeterSWR(byte[] data, out string answer)
        {
            try
            {
                // Bytes 6 and 7 hold the reading as BCD, so formatting them as hex yields its
                // decimal digits. For example, 0x01 0x28 gives "0128", which is 128.
                string temp = data[6].ToString("X2");
                temp += data[7].ToString("X2");
                int iSWR = Numeric.ToInt(temp);

                // High SWR is only monitored below 60 MHz, when no internal tuning is running, for
                // readings over 128, and while transmitting. Transmitting means TX from a client,
                // CW mode, or serial PTT with the TX button on.
                if
               (
                    Numeric.ToInt(RadioState.frequency) < 60000000 &&
                    _isTuning == false && _isMTuning == false && // is the radio internally tuning?
                    iSWR > 128 &&
                    (TxFromClient || RadioState.dropdown["Mode"].Contains("CW") || SerialPtt && RadioState.button["TX"] == "1")
                )
                {
                    // DateTime.MaxValue means no high-SWR period is in progress. The first high
                    // reading records the start time.
                    if (_HighSwrError == DateTime.MaxValue) _HighSwrError = DateTime.Now;
                    // The reading must stay high for more than three seconds before transmission
                    // is stopped, so brief spikes during a transmission are ignored.
                    if (DateTime.Now - _HighSwrError > TimeSpan.FromSeconds(3))
                    {
                        // kill TX
                        if (RadioState.dropdown["Mode"].Contains("CW") == false)
                        {
                            // Without serial PTT a TX-off command is sent. With serial PTT,
                            // dropping the DTR or RTS line in use releases transmit.
                            if (RadioConfig.SerialPTT == false)
                                mySendAndReceive(SetAddress(Commands.setButnTXOff), 15);
                            else
                            {
                                if (DTRPinUsePTT) com.DtrEnable = false;
                                if (RTSPinUsePTT) com.RtsEnable = false;
                                if (RadioState.button.ContainsKey("Stop")) RadioState.FlagDirtyButton("Stop");
                            }
                        }
                        else
                        {
                            // In CW mode no command or PTT change is made; only the Stop button is
                            // marked dirty.
                            if (RadioState.button.ContainsKey("Stop")) RadioState.FlagDirtyButton("Stop");
                        }

                        // After the abort the timer is reset to MaxValue, and TxError and the
                        // "HIGHSWR" display text mark the fault.
                        TxError = true;
                        _HighSwrError = DateTime.MaxValue;
                        FreqDisplayError = "HIGHSWR";
                        RadioState.message["Faults"] = "Tx Abort: High SWR";
                        RadioState.FlagDirtyMessage("Faults");
                        RadioState.FlagInfo("Tx Abort: High SWR");
                        TimerFault.Change(FaultTime, FaultTime);
                        answer = "";
                        return true;
                    }
                    // While the three-second window is still running, no meter text is returned.
                    answer = "";
                    return false;
                }

                // Any reading that does not meet the high-SWR conditions ends a pending high-SWR
                // period.
                _HighSwrError = DateTime.MaxValue;
                // The raw value is multiplied by 0.234375, rounded, and divided by ten. For
                // example, 64 gives 15 and then 1.5, while anything that rounds below 10 is shown
                // as 1.
                double dbSWR = Math.Round((double)iSWR * 0.234375);
                if (dbSWR < 10)
                {
                    dbSWR = 1;
                }
                else
                {
                    dbSWR /= 10;
                }
                // The answer carries the display text, the raw reading and the full scale. For
                // example, 64 becomes "SWR 1.5 to 1,64,255".
                answer = $"SWR {dbSWR} to 1,{iSWR},255";

                // During M-Tune, every reading above 1.7 refreshes _lastHighSwr. When three
                // seconds pass with no such reading, the external tune timer is stopped and M-Tune
                // is switched off.
                if (RadioState.button["M-Tune"] == "1")
                {
                    if (dbSWR > 1.7) _lastHighSwr = DateTime.Now;

                    if (DateTime.Now - _lastHighSwr > TimeSpan.FromSeconds(3))
                    {
                        TimerExternalTune.Change(-1, -1);
                        SetButnMTune(false);
                        RadioState.button["M-Tune"] = "0";
                        RadioState.FlagDirtyButton("M-Tune");
                    }
                }
                return true;
            }
            catch
            {
                // A malformed reply still returns true, with an error answer, so the caller gets a
                // value.
                answer = "ERR,0,255";
                return true;
            }
        }
        /// <summary>
        /// Parses the power meter reply, converts it to watts for the model, and aborts a
        /// transmission that stays above a power threshold for more than 12 seconds.
        /// </summary>
        bool ParseMeterPwr(byte[] data, out string answer)
        {
            try
            {
                string temp = data[6].ToString("X2");
                temp += data[7].ToString("X2");

                int iCnt = 0;
                // The threshold is 130 raw counts, raised to 150 when the compressor control
                // exists, is on, and the mode contains "SB".
                int iMax = 130; //default non SB
                if (Controls.Contains("compbutn") && RadioState.button["Comp"] == "1" && RadioState.dropdown["Mode"].Contains("SB"))
                    iMax = 150;

                // A new over-threshold period starts only in phone modes other than FM, when no
                // tuning is running, during a client-initiated transmission, and when no period is
                // already running.
                if (Numeric.ToInt(temp) > iMax && _txPwrError == false && _isTuning == false && RadioState.dropdown["Mode"].Contains("FM") == false && RadioState.dropdown["Mode"].Contains("CW") == false && TxFromClient)
                {
                    _txPwrError = true;

                    // DateTime.Ticks are 100 ns units, so dividing by 10000 gives milliseconds.
                    TxStartTime = DateTime.Now.Ticks / 10000; // ms
                }
                else if (Numeric.ToInt(temp) <= iMax)
                {
                    // A reading at or below the threshold ends the period. A reading above it that
                    // does not start a new period leaves any running period unchanged.
                    _txPwrError = false;
                    TxStartTime = 0;
                }
                // The abort triggers once the period has lasted more than 12000 ms. It uses a
                // TX-off command without serial PTT, or drops DTR/RTS with it.
                if (_txPwrError && DateTime.Now.Ticks / 10000 - TxStartTime > 12000)
                {
                    if (RadioConfig.SerialPTT == false)
                        mySendAndReceive(SetAddress(Commands.setButnTXOff), 16);
                    else
                    {
                        if (DTRPinUsePTT) com.DtrEnable = false;
                        if (RTSPinUsePTT) com.RtsEnable = false;
                    }
                    _txPwrError = false;
                    TxError = true; // Stops radio from transmitting : THETIS may not receive a pwr response anymore unless we return one below.
                    FreqDisplayError = "FAULT";
                    RadioState.message["Faults"] = "Tx Abort: 100% Duty Cycle Detected";
                    TimerFault.Change(FaultTime, FaultTime);
                    RadioState.FlagDirtyMessage("Faults");
                    RadioState.FlagInfo("Detected 100 % Duty Cycle Transmission : TX Aborted");
                    answer = "";
                    return true;
                }

                // Full-scale power depends on model and, for multiband models, on the current
                // frequency in Hz.
                int iFreq = Numeric.ToInt(RadioState.frequency);
                int iMaxPwr = 0;
                switch (RadioModel)
                {
                    case Model.Icom7800:
                    case Model.Icom7700:
                    case Model.Icom7850:
                        iMaxPwr = 200;
                        break;
                    case Model.Icom703:
                        iMaxPwr = 10;
                        break;
                    case Model.Icom7000:
                    case Model.Icom7100:
                        // The Icom7000 and Icom7100 allow 100 W up to 56 MHz and 50 W within
                        // 144–148 MHz; all other frequencies use 35 W.
                        if (iFreq <= 56000000)
                            iMaxPwr = 100;
                        else if (iFreq >= 144000000 && iFreq <= 148000000)  //PEP : Output power during SSB transmission will be equal to the transmit power setting of the transceiver minus 1.5-7 dB.
                            iMaxPwr = 50;
                        else
                            iMaxPwr = 35;
                        break;
                    case Model.Icom9100:
                    case Model.Icom9700:
                        // The Icom9100 and Icom9700 allow 100 W up to 148 MHz and 75 W within
                        // 430–450 MHz; all other frequencies use 10 W.
                        if (iFreq <= 148000000)
                            iMaxPwr = 100;
                        else if (iFreq >= 430000000 && iFreq <= 450000000)
                            iMaxPwr = 75;
                        else
                            iMaxPwr = 10;  //PEP : 10 * 10 = 100 watts per band.  Further on PA rated at 110 watts.  Not sure what max windowed PEP is, so will base on 10 watt due to this.
                        break;
                    default:
                        iMaxPwr = 100;
                        break;
                }
                // 255 / iMaxPwr is integer division. With 100 W the divisor is 2, so a reading of
                // 128 gives 64 W; with 200 W the divisor is 1.
                iCnt = Convert.ToInt32(Numeric.ToInt(temp) / (255 / iMaxPwr));

                // Leading zeros are trimmed from the raw field, so "0128" becomes "128" and a zero
                // reading leaves that field empty.
                answer = iCnt.ToString() + " WATTS," + temp.TrimStart(new char[] { '0' }) + ",255";
                return true;
            }
            catch
            {
                answer = "ERR,0,255";
                return true;
            }
        }
        /// <summary>
        /// Parses the speech-compression meter reply. The BCD reading divided by ten is shown as
        /// dB.
        /// </summary>
        bool ParseMeterComp(byte[] data, out string answer)
        {
            try
            {
                string temp = data[6].ToString("X2");
                temp += data[7].ToString("X2");
                // Integer division drops the remainder. For example, 0x01 0x55 gives 155 and "Comp
                // 15 dB,155,255".
                int iCnt = Numeric.ToInt(temp) / 10;

                answer = "Comp " + iCnt.ToString() + " dB," + temp.TrimStart(new char[] { '0' }) + ",255";
                return true;
            }
            catch
            {
                answer = "ERR,0,255";
                return true;
            }
        }
        /// <summary>
        /// Returns the frequency of the active VFO: VFO A when CurrentVFO is "A", otherwise
        /// frequencyB, parsed with Numeric.ToInt.
        /// </summary>
        int GetCurrentFrequency()
        {
            string temp = "";
            if (CurrentVFO == "A")
                temp = RadioState.frequency;
            else
                temp = RadioState.frequencyB;

            return Numeric.ToInt(temp);
        }
        #endregion
    }
}
