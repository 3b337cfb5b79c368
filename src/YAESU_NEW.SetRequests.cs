/*
 * Applies change requests that arrive in RadioSetState to the radio over the serial link `com`,
 * and mirrors the applied values back into RadioState. A background thread started by
 * MonitorForSetRequests polls for connect and close flags and for dirty groups, then hands each
 * frequency, button, dropdown, slider or message to a setter that builds a CAT command string and
 * sends it. These setters hold _sendPollLock while they send, so their commands do not interleave
 * with other holders of that lock. SetButton waits at most two seconds for the lock. Three timer
 * callbacks clear temporary state such as the LOCKED text, fault messages and the M-Tune flag,
 * then disable their own timers.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;

namespace IXVALIN
{
    public partial class YAESU_NEW : IDisposable
    {
        /// <summary>
        /// Starts the polling thread and returns at once. The thread keeps running until isRunning
        /// is false, and because it is a background thread it does not keep the process alive on
        /// exit.
        /// </summary>
        private void MonitorForSetRequests()
        {
            var monitorForSetRequestsThread = new Thread(() =>
            {
                while (isRunning)
                {
                    // The branch order sets priority. A missing state object ends the loop,
                    // connect is handled before close, and pending set requests are handled only
                    // when neither flag is set. If connect and close are both set, Connect runs on
                    // this pass and Disconnect on the next. The 25 ms sleep happens only when
                    // there is nothing to do.
                    if (RadioState == null || RadioSetState == null) isRunning = false;
                    else if (RadioSetState.connect)
                    {
                        // The flag is cleared before Connect is called, so one request produces
                        // one call and the next pass does not repeat it.
                        RadioSetState.connect = false;
                        Connect();
                    } //if
                    else if (RadioSetState.close)
                    {
                        // Cleared before Disconnect for the same reason as the connect flag.
                        RadioSetState.close = false;
                        Disconnect();
                    } //if
                    else if (isRunning && com != null && com.IsOpen && RadioSetState.IsDirty)
                    {
                        // An exception from any setter below abandons the rest of the current
                        // batch. The outer while loop then carries on polling.
                        try
                        {

                            // GetDirty returns the names of the dirty groups. Each name is
                            // compared with the fixed strings below, and a name that matches none
                            // of them is passed over without sending anything.
                            var dirty = RadioSetState.GetDirty();
                            for (var i = 0; i < dirty.Count; i++)
                            {
                                // The port and isRunning are checked again before each item, so a
                                // batch stops sending as soon as the port closes or the driver
                                // stops. The ClearDirty call below still runs for each item.
                                if (isRunning && com != null && com.IsOpen)
                                {
                                    if (dirty[i] == "frequency")
                                    {
                                        SetFrequency(RadioSetState.frequency);
                                        // The copy happens after SetFrequency returns. If VFO A
                                        // was locked, SetFrequency has already reset
                                        // RadioSetState.frequency to RadioState.frequency. For
                                        // example, with the radio at 7074000 and a request for
                                        // 14074000 while locked, both values stay at 7074000, and
                                        // FlagDirty republishes the unchanged value.
                                        RadioState.frequency = RadioSetState.frequency;
                                        RadioState.FlagDirty("frequency");
                                    }
                                    else if (dirty[i] == "frequencyB")
                                    {
                                        // Same flow as VFO A, using the VFO B lock check inside
                                        // SetFrequencyB.
                                        SetFrequencyB(RadioSetState.frequencyB);
                                        RadioState.frequencyB = RadioSetState.frequencyB;
                                        RadioState.FlagDirty("frequencyB");
                                    }
                                    else if (dirty[i] == "button")
                                    {
                                        // Only the individually dirty buttons are sent, each with
                                        // its requested string value.
                                        var dirtyButtons = RadioSetState.GetDirtyButtons();
                                        for (var by = 0; by < dirtyButtons.Count; by++)
                                        {
                                            SetButton(dirtyButtons[by], RadioSetState.button[dirtyButtons[by]]);
                                            // Buttons whose names start with "Stop" are not copied
                                            // into RadioState. The Stop case in SetButton resets
                                            // RadioState "Stop" to "0", and copying the requested
                                            // value here would overwrite that reset.
                                            if (!dirtyButtons[by].StartsWith("Stop"))
                                            {
                                                RadioState.button[dirtyButtons[by]] = RadioSetState.button[dirtyButtons[by]];
                                                RadioState.FlagDirtyButton(dirtyButtons[by]);
                                            }
                                        } //for
                                    }
                                    else if (dirty[i] == "dropdown")
                                    {
                                        var dirtyDropdowns = RadioSetState.GetDirtyDropdowns();
                                        for (var by = 0; by < dirtyDropdowns.Count; by++)
                                        {
                                            // The dropdown value is copied into RadioState even
                                            // when SetDropdown sends nothing, for example when the
                                            // value is not found in an SS list or the Name is
                                            // unknown.
                                            SetDropdown(dirtyDropdowns[by], RadioSetState.dropdown[dirtyDropdowns[by]]);
                                            RadioState.dropdown[dirtyDropdowns[by]] = RadioSetState.dropdown[dirtyDropdowns[by]];
                                            RadioState.FlagDirtyDropdown(dirtyDropdowns[by]);
                                        } //for
                                    }
                                    else if (dirty[i] == "slider")
                                    {
                                        var dirtySliders = RadioSetState.GetDirtySliders();
                                        for (var by = 0; by < dirtySliders.Count; by++)
                                        {
                                            // Sliders follow the same send, copy and flag pattern
                                            // as dropdowns.
                                            SetSlider(dirtySliders[by], RadioSetState.slider[dirtySliders[by]]);
                                            RadioState.slider[dirtySliders[by]] = RadioSetState.slider[dirtySliders[by]];
                                            RadioState.FlagDirtySlider(dirtySliders[by]);
                                        } //for
                                    }
                                    else if (dirty[i] == "message")
                                    {
                                        var dirtyMessages = RadioSetState.GetDirtyMessages();
                                        for (var by = 0; by < dirtyMessages.Count; by++)
                                        {
                                            // Messages are only sent. Unlike the other groups,
                                            // they are not copied into RadioState or flagged.
                                            SetMessage(dirtyMessages[by], RadioSetState.message[dirtyMessages[by]]);
                                        } //for
                                    }
                                } //if
                                // Runs inside the per-item loop, so it executes after each dirty
                                // item is processed. RadioSetState is null-checked here because
                                // the loop only tested it at the top of the pass.
                                if (RadioSetState != null) RadioSetState.ClearDirty();
                            } //for
                        } //try
                        catch (Exception)
                        {
                        }
                    }
                    else Thread.Sleep(25);
                } //while
            });
            // A background thread does not block process shutdown if the loop is still running.
            monitorForSetRequestsThread.IsBackground = true;
            monitorForSetRequestsThread.Start();
        } //MonitorForSetRequests

        /// <summary>
        /// Adds each item of the named RadioState list to addto as a key with value "0". Keys
        /// already present are skipped, so their existing values are kept and Add never throws for
        /// a duplicate.
        /// </summary>
        private void AddItemsToList(string list, SortedList<string, string> addto)
        {
            for (var i = 0; i < RadioState.GetListCount(list); i++)
            {
                if (!addto.ContainsKey(RadioState.GetItemByKey(list, i)))
                {
                    addto.Add(RadioState.GetItemByKey(list, i), "0");
                } //if
            } //for
        } //AddItemsToList

        /// <summary>
        /// One-shot callback. If M-Tune is still on in RadioState, it marks M-Tune off, publishes
        /// the change and switches it off on the radio. It then disables its own timer.
        /// </summary>
        private void TimerExternalTuneCallback(object t)
        {
            if (RadioState != null && RadioSetState != null && isRunning)
            {
                if (RadioState.button["M-Tune"] == "1")
                {
                    RadioState.button["M-Tune"] = "0";
                    RadioState.FlagDirtyButton("M-Tune");
                    lock (_sendPollLock)
                    {
                        // Pending serial input is read and discarded while the lock is held,
                        // before the off command goes out, so no other lock holder can send in
                        // between.
                        com.ReadAllBytes();
                        SetButnMTune(false);
                    } //lock
                } //if
                // Change(Infinite, Infinite) cancels both the due time and the period. This line
                // is reached only when the guard above passes, so when the driver is stopped the
                // timer keeps its schedule.
                TimerExternalTune.Change(Timeout.Infinite, Timeout.Infinite);
            }//if
        } //TimerExternalTuneCallback

        /// <summary>
        /// Clears the LOCKED text that SetFrequency and SetFrequencyB display for 5000 ms, then
        /// disables TimerDisplayMessage so it does not fire again.
        /// </summary>
        private void TimerLockCallback(object t)
        {
            if (RadioState != null && RadioSetState != null && isRunning)
            {
                FreqDisplayedMessage = "";
                FreqDisplayedMessageB = "";
                TimerDisplayMessage.Change(Timeout.Infinite, Timeout.Infinite);
            } //if
        } //TimerLockCallback

        private void TimerFaultCallback(object t)
        {
            if (RadioState != null && RadioSetState != null && isRunning)
            {
                // The message is cleared and flagged only when it is non-empty, so an
                // already-empty fault does not raise another dirty notification.
                if (RadioState.message["Fault"] != "")
                {
                    RadioState.message["Fault"] = "";
                    RadioState.FlagDirtyMessage("Fault");
                }//if
                FreqDisplayedMessage = "";
                // Resets both transmit-error flags together with the fault text, then disables
                // TimerFault so it acts once per arming.
                TxError = false;
                TxFromClient = false;
                TimerFault.Change(Timeout.Infinite, Timeout.Infinite);
            } //if
        } //TimerFaultCallback

        /// <summary>
        /// Sends the new VFO A frequency unless VFO A is locked. When locked, it rejects the
        /// request: it restores the requested value to the radio's current one, raises an info
        /// message, shows LOCKED for five seconds and sends the bare FA; read command so the radio
        /// reports its actual frequency.
        /// </summary>
        private void SetFrequency(string _value)
        {
            lock (_sendPollLock)
            {
                if (!isVFOALocked()) SetFreqA(_value);
                else
                {
                    RadioSetState.frequency = RadioState.frequency;
                    RadioState.FlagInfo("VFO Lock is on. Set frequency ignored by radio driver.");
                    // The due time and period are both 5000 ms. TimerLockCallback clears the
                    // LOCKED text and disables the timer on its first firing.
                    TimerDisplayMessage.Change(5000, 5000);
                    FreqDisplayedMessage = "LOCKED";
                    com.Send("FA;");
                } //else
            } //lock
        } //SetFrequency

        private void SetFrequencyB(string _value)
        {
            lock (_sendPollLock)
            {
                // Mirror of SetFrequency for VFO B. It uses the VFO B lock state, FrequencyB
                // values, the FreqDisplayedMessageB field and the FB command.
                if (!isVFOBLocked()) SetFreqB(_value);
                else
                {
                    RadioSetState.frequencyB = RadioState.frequencyB;
                    RadioState.FlagInfo("VFO Lock is on. Set frequency ignored by radio driver.");
                    TimerDisplayMessage.Change(5000, 5000);
                    FreqDisplayedMessageB = "LOCKED";
                    com.Send("FB;");
                } //else
            } //lock
        } //SetFrequencyB

        /// <summary>
        /// FA/FB carry the frequency in Hz, zero-padded to the digit count ParseFreqA reads back:
        /// 9 digits on the FT991, FT891, FT101, FT10 and FT710, 8 on the others.
        /// </summary>
        private void SetFreqA(string _value)
        {
            // Example: "14074000" becomes "FA014074000;" on a 9-digit model and "FA14074000;" on
            // the others. PadLeft never truncates, so a value longer than FreqDigits is sent
            // whole.
            com.Send("FA" + _value.PadLeft(FreqDigits, '0') + ";");
        } //SetFreqA

        private void SetFreqB(string _value)
        {
            com.Send("FB" + _value.PadLeft(FreqDigits, '0') + ";");
        } //SetFreqB

        /// <summary>
        /// Chooses the zero-padded width of the FA and FB frequency field from RadioModel. Any
        /// model not listed gets 8.
        /// </summary>
        private int FreqDigits
        {
            get
            {
                return (RadioModel == Model.FT991 || RadioModel == Model.FT891 || RadioModel == Model.FT101 ||
                    RadioModel == Model.FT10 || RadioModel == Model.FT710) ? 9 : 8;
            }
        }

        private void SetButton(string Name, string Data)
        {
            // The string value is converted once, before waiting for the lock. Setters that need
            // no on/off value ignore it.
            var data = Numeric.ToBool(Data);

            // Waits at most 2000 ms for the lock. If the wait times out, the button is dropped
            // with no command and no warning, yet MonitorForSetRequests still copies the requested
            // value into RadioState.
            if (System.Threading.Monitor.TryEnter(_sendPollLock, 2000))
            {
                try
                {
                switch (Name)
                {
                    case "TX":
                        SetButnTX(data);
                        break;
                    case "NB":
                        SetButnNB(data);
                        break;
                    case "TXd":
                        SetButnTXd(data);
                        break;
                    case "ATU":
                        SetButnATU(data);
                        break;
                    case "A>B":
                        SetButnVfoAtoB(data);
                        break;
                    case "B>A":
                        SetButnVfoBtoA(data);
                        break;
                    case "NBs":
                        SetButnNBs(data);
                        break;
                    case "NBw":
                        SetButnNBw(data);
                        break;
                    case "DNR":
                        SetButnNR(data);
                        break;
                    case "ANF":
                        SetButnANF(data);
                        break;
                    case "MNF":
                        SetButnMNF(data);
                        break;
                    case "A=B":
                        SetButnAEqualB();
                        break;
                    case "B=A":
                        SetButnBEqualA();
                        break;
                    case "Lck":
                        SetButnLock(data);
                        break;
                    case "PWR":
                        SetButnPWR(data);
                        break;
                    case "APF":
                        // The "(s)" variants of APF and Cntr pass "1" as the second argument,
                        // while these plain names pass "0".
                        SetButnApf(data, "0");
                        break;
                    case "Txw":
                        SetButnTxw(data);
                        break;
                    case "V/M":
                        SetButnVM(data);
                        break;
                    case "VCT":
                        // Builds the VT command inline from the converted value, with no setter
                        // method.
                        com.Send("VT0" + Numeric.FromBool(data) + "+0;");
                        break;
                    case "Tune":
                        SetButnTune(data);
                        break;
                    case "A><B":
                        SetButnSwapVfo(data);
                        break;
                    case "NBsw":
                        SetButnNBsw(data);
                        break;
                    case "DNRs":
                        SetButnNRs(data);
                        break;
                    case "ANFs":
                        SetButnANFs(data);
                        break;
                    case "MNFs":
                        SetButnMNFs(data);
                        break;
                    case "Tx-m":
                        SetButnTxMain(data);
                        break;
                    case "Tx-s":
                        SetButnTxSub(data);
                        break;
                    case "Test":
                        // Sends TX0; whatever the value, and clears the TX button in RadioState
                        // only if it is not already "0", so no extra dirty notification is raised.
                        com.Send("TX0;");
                        if (RadioState.button["TX"] != "0")
                        {
                            RadioState.button["TX"] = "0";
                            RadioState.FlagDirtyButton("TX");
                        } //if
                        break;
                    case "Spot":
                        SetButnSpot(data);
                        break;
                    case "Stop":
                        // Stop always turns transmit off, then returns its own button to "0".
                        // MonitorForSetRequests skips copying Stop buttons so that this reset
                        // survives.
                        SetButnTX(false);
                        RadioState.button["Stop"] = "0"; //Restore to default.
                        RadioState.FlagDirtyButton("Stop");
                        break;
                    case "Cntr":
                        SetButnCntr(data, "0");
                        break;
                    case "Scan":
                        SetButnScan(data);
                        break;
                    case "VFO A":
                        SetButnVfoA(data);
                        break;
                    case "VFO B":
                        SetButnVfoB(data);
                        break;
                    case "Split":
                        SetButnSplit(data);
                        break;
                    case "BK-IN":
                        SetButnBKIN(data);
                        break;
                    case "RtStp":
                        SetButnRotatorStop(data);
                        break;
                    case "DvPly":
                        SetButnDvPly(data);
                        break;
                    case "RxAnt":
                        // Sends a fixed command that ignores the requested value. RxAnt(s) below
                        // does the same with AN15;.
                        com.Send("AN05;");
                        break;
                    case "Lck(s)":
                        SetButnLockB(data);
                        break;
                    case "M-Tune":
                        SetButnMTune(data);
                        break;
                    case "APF(s)":
                        SetButnApf(data, "1");
                        break;
                    case "Cntr(s)":
                        SetButnCntr(data, "1");
                        break;
                    case "RxAnt(s)":
                        com.Send("AN15;");
                        break;
                    default:
                        // An unknown name sends nothing. It only raises a warning, and the lock is
                        // still released by the finally block.
                        RadioState.FlagWarning("Invalid button (" + Name + ") ignored by radio driver.");
                        break;
                } //select Name
                } //try
                finally
                {
                    // Exit runs even when a button setter throws, so the lock is always released.
                    System.Threading.Monitor.Exit(_sendPollLock);
                } //finally
            } //if lock
        } //SetButton

        /// <summary>
        /// Turns a dropdown name and selected value into a command while holding _sendPollLock.
        /// Most names go to a setter, with "(s)" names passing "1" where the plain name passes "0".
        /// The SS and Tx Meter cases build commands inline.
        /// </summary>
        private void SetDropdown(string Name, string Data)
        {
            // x is shared by all the SS cases. It counts the position of Data within the
            // comma-separated RadioState list, and that index is sent as the parameter digit.
            int x = 0;
            lock (_sendPollLock)
            {
                switch (Name)
                {
                    case "Mode":
                        SetDpdwMode(Data, "0");
                        break;
                    case "Mode(s)":
                        SetDpdwMode(Data, "1");
                        break;
                    case "AGC":
                        SetDpdwAGC(Data, "0");
                        break;
                    case "Ant":
                        SetDpdwAntenna(Data, "0");
                        break;
                    case "Attn":
                        SetDpdwAttn(Data, "0");
                        break;
                    case "Attn(s)":
                        SetDpdwAttn(Data, "1");
                        break;
                    case "AGC(s)":
                        SetDpdwAGC(Data, "1");
                        break;
                    case "PreAmp":
                        SetDpdwPreAmp(Data, "0");
                        break;
                    case "Filter":
                        SetDpdwFilter(Data, "0");
                        break;
                    case "CTCSS":
                        SetDpdwCTCSS(Data, "0");
                        break;
                    case "Tone":
                        SetDpdwTone(Data, "0");
                        break;
                    case "60 Mtr":
                        SetDpdw60Mtr(Data);
                        break;
                    case "PreAmp(s)":
                        SetDpdwPreAmp(Data, "1");
                        break;
                    case "CTCSS(s)":
                        SetDpdwCTCSS(Data, "1");
                        break;
                    case "Rx Status":
                        SetDpdwRxStatus(Data);
                        break;
                    case "Tone(s)":
                        SetDpdwTone(Data, "1");
                        break;
                    case "Filter(s)":
                        SetDpdwFilter(Data, "1");
                        break;
                    case "Ant(s)":
                        SetDpdwAntenna(Data, "1");
                        break;
                    case "Tx Meter":
                    // These two names are accepted but send nothing, so they raise no warning.
                    case "DVS Msg":
                        break;
                    case "SS Peak":
                    case "SS Peak(s)":
                        // Both names use the "SS Peak" list; the "(s)" form only changes the
                        // two-digit prefix. If Data matches no item, nothing is sent.
                        foreach (string item in RadioState.list["SS Peak"].Split(','))
                        {
                            if (item == Data)
                            {
                                // Example: with the list "a,b,c" and Data "c", x reaches 2. The
                                // command is "SS0120000;", or "SS1120000;" for the "(s)" name.
                                com.Send("SS" + (Name.Contains("(s)") ? "11" : "01") + x.ToString() + "0000;");
                                break;
                            } //if
                            // The checked increment throws OverflowException instead of wrapping.
                            // The SS Mode case below sends index 10 as A and 11 as B; the other SS
                            // cases write x with ToString.
                            x = checked(x + 1);
                        } //for each
                        break;
                    case "SS Speed":
                    case "SS Speed(s)":
                        foreach (string item in RadioState.list["SS Speed"].Split(','))
                        {
                            if (item == Data)
                            {
                                com.Send("SS" + (Name.Contains("(s)") ? "10" : "00") + x.ToString() + "0000;");
                                break;
                            } //if
                            x = checked(x + 1);
                        } //for each
                        break;
                    case "SS Marker":
                    case "SS Marker(s)":
                        foreach (string item in RadioState.list["SS Marker"].Split(','))
                        {
                            if (item == Data)
                            {
                                com.Send("SS" + (Name.Contains("(s)") ? "12" : "02") + x.ToString() + "0000;");
                                break;
                            } //if
                            x = checked(x + 1);
                        } //for each
                        break;
                    case "SS Span":
                    case "SS Span(s)":
                        foreach (string item in RadioState.list["SS Span"].Split(','))
                        {
                            if (item == Data)
                            {
                                com.Send("SS" + (Name.Contains("(s)") ? "15" : "05") + x.ToString() + "0000;");
                                break;
                            } //if
                            x = checked(x + 1);
                        } //for each
                        break;
                    case "SS Mode":
                    case "SS Mode(s)":
                        foreach (string item in RadioState.list["SS Mode"].Split(','))
                        {
                            if (item == Data)
                            {
                                // Index 10 is sent as A and 11 as B, so the parameter stays one
                                // character. For example, the eleventh item gives "SS06A0000;".
                                if (x == 10)
                                    com.Send("SS" + (Name.Contains("(s)") ? "16" : "06") + "A0000;");
                                else if (x == 11)
                                    com.Send("SS" + (Name.Contains("(s)") ? "16" : "06") + "B0000;");
                                else
                                    com.Send("SS" + (Name.Contains("(s)") ? "16" : "06") + x.ToString() + "0000;");
                                break;
                            } //if
                            x = checked(x + 1);
                        } //for each
                        break;
                    case "SS Hold":
                        // SS Hold has no "(s)" form, and its prefix is fixed at 08.
                        var str = RadioState.list["SS Hold"].Split(',');
                        foreach (var item in str)
                        {
                            if (item == Data)
                            {
                                com.Send("SS08" + x.ToString() + "0000;");
                                break;
                            } //if
                            x = checked(x + 1);
                        } //for each
                        break;
                    // MS combines both meters in one command. The first digit is 0 for Power and 1
                    // for Comp, and the second is 0 when the right meter is ALC and 3 otherwise.
                    // The other meter's setting is read from RadioState.
                    case "Tx Meter(L)":
                        if (Data == "Power")
                        {
                            // Example: choosing Power while the right meter shows SWR sends
                            // "MS03;". Any value other than Power or Comp sends nothing.
                            com.Send("MS0" + (RadioState.dropdown["Tx Meter(R)"] == "ALC" ? "0" : "3") + ";");
                        } //if
                        else
                        {
                            if (Data == "Comp")
                                com.Send("MS1" + (RadioState.dropdown["Tx Meter(R)"] == "ALC" ? "0" : "3") + ";");
                        } //else
                        break;
                    case "Tx Meter(R)":
                        if (Data == "ALC")
                        {
                            // Example: choosing ALC while the left meter shows Comp sends "MS10;",
                            // and SWR gives "MS13;". Any other value sends nothing.
                            com.Send("MS" + (RadioState.dropdown["Tx Meter(L)"] == "Power" ? "0" : "1") + "0" + ";");
                        } //if
                        else
                        {
                            if (Data == "SWR")
                                com.Send("MS" + (RadioState.dropdown["Tx Meter(L)"] == "Power" ? "0" : "1") + "3" + ";");
                        } //else
                        break;
                    case "Roof Fltr":
                        SetDpdwRoofFltr(Data, "0");
                        break;
                    case "Roof Fltr(s)":
                        SetDpdwRoofFltr(Data, "1");
                        break;
                    case "Repeater Shift":
                        SetDpdwRepeaterShift(Data, "0");
                        break;
                    case "Repeater Shift(s)":
                        SetDpdwRepeaterShift(Data, "1");
                        break;
                    default:
                        // An unknown name sends nothing and only raises a warning. The monitor
                        // loop still copies the value into RadioState.
                        RadioState.FlagWarning("Invalid dropdown (" + Name + ") ignored by radio driver.");
                        break;
                } //select
            } //lock
        } //SetDropdown
    } //YAESU_NEW
} //namespace
