/*
 * Drives a serial polling cycle for a Yaesu-style transceiver and turns its semicolon-terminated
 * replies into display strings. Each call to Poll runs one step chosen by iPoll, sends that step's
 * batch of queries through MyComSend, and then advances iPoll. Step 0 marks all client-visible
 * state dirty and starts a background thread running PollTransitoryControls. Meter queries, via
 * PollMeters, repeat on most odd steps and on step 14. Both threads send through MyComSend or
 * mySendAndReadTo, which hold _sendPollLock while using the port. The meter parsers build
 * "label,raw,255" strings, and the power and SWR parsers can also switch transmit off and raise a
 * fault.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace IXVALIN
{
    public partial class YAESU_NEW : IDisposable
    {


        /// <summary>
        /// Queues the meter readings that matter for the current direction. It asks for transmit
        /// meters while the TX button value is "1", and a receive S-meter otherwise. Several Poll
        /// steps call it, so meters refresh many times per cycle while slower settings are read
        /// once.
        /// </summary>
        private void PollMeters()
        {
            if (RadioState.button["TX"] == "1")
            {
                // Models other than FT9000 use the command constants. The FT9000 branch sends
                // literal meter strings instead, and the "Tx Meter" dropdown decides which third
                // meter it asks for.
                if (RadioModel != "FT9000")
                {
                    MyComSend(Commands.HighSwr);
                    MyComSend(Commands.getSWRMeter);
                    MyComSend(Commands.getPowerMeter);
                    MyComSend(Commands.getAlcMeter);
                    MyComSend(Commands.getCompMeter);
                }
                else
                {
                    MyComSend(Commands.HighSwr);
                    MyComSend("RM09;");
                    MyComSend("RM08;");
                    string txMeter = RadioState.dropdown["Tx Meter"];
                    // Only "ALC" and "Comp" add a query; any other dropdown value leaves just the
                    // two fixed meter requests after the SWR check.
                    if (txMeter == "ALC")
                        MyComSend("RM07;");
                    else if (txMeter == "Comp")
                        MyComSend("RM06;");
                }
            }
            else
            {
                // The four listed models always read the main S-meter. Every other model reads the
                // sub meter only when RxStatus is "3", and the main meter otherwise.
                switch (RadioModel)
                {
                    case "FT450":
                    case "FT950":
                    case "FT3000":
                    case "FT1200":
                        MyComSend(Commands.getSmeterA);
                        break;
                    default:
                        if (RxStatus == "3")
                            MyComSend(Commands.getSmeterB);
                        else
                            MyComSend(Commands.getSmeterA);
                        break;
                }
            }

            // Playback status is queried in both directions, but only when a DvPly button exists
            // and is on; the ContainsKey check covers models without one.
            if (RadioState.button.ContainsKey("DvPly") && RadioState.button["DvPly"] == "1")
                MyComSend("PB0;");
        }

        /// <summary>
        /// Runs one step of the polling cycle per call, then advances iPoll. Steps 1 to 19 each
        /// send a small batch, so no single call holds the port long. MyComSend pauses 50 ms after
        /// each send, so a step lasts longer the more it sends; five sends take at least 250 ms.
        /// </summary>
        private void Poll()
        {
            switch (iPoll)
            {
                // Step 0 runs only while iPoll is 0 at entry. It forces a full refresh by flagging
                // every category and every individual control dirty, so all state is resent, then
                // starts the transitory-control thread.
                case 0:
                    {
                        RadioState.FlagDirty("id");
                        RadioState.FlagDirty("version");
                        RadioState.FlagDirty("radio");
                        RadioState.FlagDirty("buttons");
                        RadioState.FlagDirty("dropdowns");
                        RadioState.FlagDirty("messages");
                        RadioState.FlagDirty("sliders");
                        RadioState.FlagDirty("statuses");
                        RadioState.FlagDirty("tx_related_buttons");
                        RadioState.FlagDirty("tx_related_sliders");
                        {
                            // Each loop walks its list by index and uses the matching Get...ByKey
                            // helper to turn the index into a key before flagging it.
                            for (int j = 0; j < RadioState.GetListCount(RadioState.buttons); j++)
                            {
                                string buttonByKey = RadioState.GetButtonByKey(j);
                                RadioState.FlagDirtyButton(buttonByKey);
                            }
                        }
                        {
                            for (int k = 0; k < RadioState.GetListCount(RadioState.statuses); k++)
                            {
                                string statusByKey = RadioState.GetStatusByKey(k);
                                RadioState.FlagDirtyStatus(statusByKey);
                            }
                        }
                        {
                            // Besides flagging, each slider's value is reset to the item at index
                            // 0 of its range. The range is flagged too, so it is resent along with
                            // the value.
                            for (int l = 0; l < RadioState.GetListCount(RadioState.sliders); l++)
                            {
                                string sliderByKey = RadioState.GetSliderByKey(l);
                                RadioState.slider[sliderByKey] = RadioState.GetItemByKey(RadioState.range[sliderByKey], 0);
                                RadioState.FlagDirtySlider(sliderByKey);
                                RadioState.FlagDirtyRange(sliderByKey);
                            }
                        }
                        {
                            for (int m = 0; m < RadioState.GetListCount(RadioState.dropdowns); m++)
                            {
                                string dropdownByKey = RadioState.GetDropdownByKey(m);
                                RadioState.FlagDirtyDropdown(dropdownByKey);
                            }
                        }
                        {
                            for (int n = 0; n < RadioState.GetListCount(RadioState.messages); n++)
                            {
                                string messageByKey = RadioState.GetMessageByKey(n);
                                RadioState.FlagDirtyMessage(messageByKey);
                            }
                        }
                        // A new background thread starts each time step 0 runs. IsBackground lets
                        // the process exit without waiting for it; its loop ends once isRunning,
                        // the connection flag or the state objects drop.
                        pollTransitory = new Thread(delegate ()
                        {
                            PollTransitoryControls();
                        });
                        pollTransitory.IsBackground = true;
                        pollTransitory.Start();
                        // The ready notice goes out right after the refresh flags are set, before
                        // any query reply has been read.
                        RadioState.FlagInfo(RadioState.radio + " is Ready");
                        break;
                    }
                // Step 1 reads the fast-changing state: meters, both VFO frequencies, TX state and
                // the transmit VFO. The power query is sent only to rigs that expose a PWR button.
                case 1:
                    {
                        PollMeters();
                        if (RadioState.button.ContainsKey("PWR"))
                            MyComSend("PS;");
                        MyComSend(Commands.getFreqA);
                        MyComSend(Commands.getFreqB);
                        MyComSend(Commands.getButnTX);
                        switch (RadioModel)
                        {
                            // FT891 asks for its transmit VFO with a literal string rather than
                            // Commands.getTxVfo.
                            case "FT891":
                                MyComSend("ST;");
                                break;
                            default:
                                MyComSend(Commands.getTxVfo);
                                break;
                        }
                        break;
                    }
                case 2:
                    {
                        MyComSend(Commands.getATU);
                        MyComSend(Commands.getVFO);
                        MyComSend(Commands.getButnNB);
                        MyComSend(Commands.getButnNBsub);
                        break;
                    }
                // The sub-receiver mode and preamp are queried only when the matching "(s)"
                // dropdown exists, so single-receiver rigs get just the main queries.
                case 3:
                    {
                        PollMeters();
                        switch (RadioModel)
                        {
                            // Only FT891 gets these extra EX menu reads; for every other model
                            // this switch sends nothing.
                            case "FT891":
                                MyComSend("EX0707;");
                                MyComSend("EX0812;");
                                MyComSend("EX1011;");
                                MyComSend("EX1107;");
                                break;
                        }
                        MyComSend(Commands.getModeA);
                        if (RadioState.dropdown.ContainsKey("Mode(s)"))
                            MyComSend(Commands.getModeB);
                        MyComSend(Commands.getPreAmpMain);
                        if (RadioState.dropdown.ContainsKey("PreAmp(s)"))
                            MyComSend(Commands.getPreAmpSub);
                        break;
                    }
                case 4:
                    {
                        MyComSend(Commands.getButnNR);
                        MyComSend(Commands.getButnNRsub);
                        MyComSend(Commands.getButnANFsub);
                        MyComSend(Commands.getButnMNFsub);
                        break;
                    }
                // Step 5 only refreshes meters, which keeps meter updates spread through the
                // cycle.
                case 5:
                    {
                        PollMeters();
                        break;
                    }
                case 6:
                    {
                        MyComSend(Commands.getButnANF);
                        MyComSend(Commands.getButnMNF);
                        MyComSend(Commands.getButnLock);
                        break;
                    }
                case 7:
                    {
                        PollMeters();
                        MyComSend(Commands.getSldrMNF);
                        MyComSend(Commands.getSldrMNFsub);
                        MyComSend(Commands.getSldrNB);
                        MyComSend(Commands.getSldrNBsub);
                        break;
                    }
                // Sub AF and RF gain are read only when the model defines those sliders.
                case 8:
                    {
                        MyComSend(Commands.getSldrAFGain);
                        if (RadioState.slider.ContainsKey("AF Gain(s)"))
                            MyComSend(Commands.getSldrAFGainsub);
                        MyComSend(Commands.getSldrRFGain);
                        if (RadioState.slider.ContainsKey("RF Gain(s)"))
                            MyComSend(Commands.getSldrRFGainsub);
                        break;
                    }
                case 9:
                    {
                        PollMeters();
                        MyComSend(Commands.getAttn);
                        MyComSend(Commands.getAttnSub);
                        MyComSend(Commands.getAgcMain);
                        MyComSend(Commands.getAgcSub);
                        break;
                    }
                case 10:
                    {
                        MyComSend(Commands.getSldrNR);
                        MyComSend(Commands.getSldrNRsub);
                        MyComSend(Commands.getSldrPower);
                        break;
                    }
                case 11:
                    {
                        PollMeters();
                        MyComSend(Commands.getRxStatus);
                        MyComSend(Commands.getFilterMain);
                        MyComSend(Commands.getFilterSub);
                        MyComSend("BI;");
                        break;
                    }
                case 12:
                    {
                        MyComSend("SD;");
                        MyComSend("IS0;");
                        MyComSend("IS1;");
                        MyComSend("CS;");
                        break;
                    }
                // Step 13 picks its queries by model through nested switches. FT991, FT10 and
                // FT710 send the same four CO strings, and FT101 adds four more with index 1.
                // Every other model sends three and adds more only for the controls it has.
                case 13:
                    {
                        switch (RadioModel)
                        {
                            case "FT991":
                                MyComSend("CO00;");
                                MyComSend("CO01;");
                                MyComSend("CO02;");
                                MyComSend("CO03;");
                                break;
                            default:
                                switch (RadioModel)
                                {
                                    case "FT101":
                                        MyComSend("CO00;");
                                        MyComSend("CO01;");
                                        MyComSend("CO02;");
                                        MyComSend("CO03;");
                                        MyComSend("CO10;");
                                        MyComSend("CO11;");
                                        MyComSend("CO12;");
                                        MyComSend("CO13;");
                                        break;
                                    default:
                                        switch (RadioModel)
                                        {
                                            case "FT10":
                                            case "FT710":
                                                MyComSend("CO00;");
                                                MyComSend("CO01;");
                                                MyComSend("CO02;");
                                                MyComSend("CO03;");
                                                break;
                                            default:
                                                MyComSend("CO00;");
                                                MyComSend("CO01;");
                                                MyComSend("CO02;");
                                                // For the remaining models, the extra CO strings
                                                // depend on whether Cntr(s), APF Freq and APF
                                                // Freq(s) exist in the state.
                                                if (RadioState.button.ContainsKey("Cntr(s)"))
                                                {
                                                    MyComSend("CO10;");
                                                    MyComSend("CO11;");
                                                }
                                                if (RadioState.slider.ContainsKey("APF Freq"))
                                                    MyComSend("CO02;");
                                                if (RadioState.slider.ContainsKey("APF Freq(s)"))
                                                    MyComSend("CO12;");
                                                break;
                                        }
                                        break;
                                }
                                break;
                        }
                        break;
                    }
                // Step 14 sends one model-specific EX menu read, or none for unlisted models. The
                // SH, AN and following queries go only to rigs whose state defines the matching
                // control.
                case 14:
                    {
                        PollMeters();
                        switch (RadioModel)
                        {
                            case "FT101":
                                MyComSend("EX030202;");
                                break;
                            case "FT710":
                                MyComSend("EX030205;");
                                break;
                            case "FT10":
                                MyComSend("EX030202;");
                                break;
                            case "FT1200":
                                MyComSend("EX0108;");
                                break;
                            case "FT2000D":
                            case "FT2000":
                                MyComSend("EX092;");
                                break;
                            case "FT3000":
                                MyComSend("EX108;");
                                break;
                            case "FT5000":
                                MyComSend("EX112;");
                                break;
                            case "FT9000":
                                MyComSend("EX085;");
                                MyComSend("EX087;");
                                break;
                            case "FT950":
                                MyComSend("EX070;");
                                break;
                            case "FT991":
                                MyComSend("EX114;");
                                break;
                            case "FT891":
                                MyComSend("EX1202;");
                                break;
                        }
                        if (RadioState.slider.ContainsKey("Fltr Width"))
                            MyComSend("SH0;");
                        if (RadioState.slider.ContainsKey("Fltr Width(s)"))
                            MyComSend("SH1;");
                        if (RadioState.dropdown.ContainsKey("Ant"))
                            MyComSend("AN0;");
                        if (RadioState.dropdown.ContainsKey("Ant(s)"))
                            MyComSend("AN1;");
                        MyComSend("MG;");
                        break;
                    }
                // The RO query is sent here only on rigs with a Rotator slider.
                // PollTransitoryControls also sends it faster while RtStp is on.
                case 15:
                    {
                        if (RadioState.dropdown.ContainsKey("Roof Fltr"))
                            MyComSend("RF0;");
                        if (RadioState.dropdown.ContainsKey("Roof Fltr(s)"))
                            MyComSend("RF1;");
                        if (RadioState.slider.ContainsKey("Rotator"))
                            MyComSend("RO;");
                        MyComSend("AI;");
                        break;
                    }
                // The listed newer models use a two-digit parameter in the CN query ("CN00;",
                // "CN10;"), and the rest use a single digit ("CN0;", "CN1;"). The sub-receiver
                // tone and shift queries depend on the "(s)" dropdowns.
                case 16:
                    {
                        MyComSend("SQ0;");
                        if (RadioState.slider.ContainsKey("SQL(s)"))
                            MyComSend("SQ1;");
                        switch (RadioModel)
                        {
                            case "FT991":
                            case "FT891":
                            case "FT101":
                            case "FT10":
                            case "FT710":
                                MyComSend("CN00;");
                                break;
                            default:
                                MyComSend("CN0;");
                                break;
                        }
                        if (RadioState.dropdown.ContainsKey("CTCSS(s)"))
                        {
                            switch (RadioModel)
                            {
                                case "FT991":
                                case "FT891":
                                case "FT101":
                                case "FT10":
                                case "FT710":
                                    MyComSend("CN10;");
                                    break;
                                default:
                                    MyComSend("CN1;");
                                    break;
                            }
                        }
                        MyComSend("CT0;");
                        if (RadioState.dropdown.ContainsKey("Tone(s)"))
                            MyComSend("CT1;");
                        MyComSend("OS0;");
                        if (RadioState.dropdown.ContainsKey("Repeater Shift(s)"))
                            MyComSend("OS1;");
                        break;
                    }
                // Step 17 adds two literal queries for FT5000 only. Its DvPly query is sent
                // whenever the button exists, whatever its state, unlike the one in PollMeters.
                case 17:
                    {
                        switch (RadioModel)
                        {
                            case "FT5000":
                                MyComSend("KC502;");
                                MyComSend("KC512;");
                                break;
                        }
                        if (RadioState.button.ContainsKey("DvPly"))
                            MyComSend("PB0;");
                        if (RadioSetState.button.ContainsKey("Txw"))
                            MyComSend("TS;");
                        MyComSend("ML1;");
                        MyComSend("ML0;");
                        break;
                    }
                // FT450 skips both the PR and PL queries. FT101 and FT10 use "PR0;", and all other
                // models use "PR;". Every model then gets the IF query.
                case 18:
                    {
                        switch (RadioModel)
                        {
                            case "FT450":
                                break;
                            default:
                                switch (RadioModel)
                                {
                                    default:
                                        MyComSend("PR;");
                                        break;
                                    case "FT101":
                                    case "FT10":
                                        MyComSend("PR0;");
                                        break;
                                }
                                MyComSend("PL;");
                                break;
                        }
                        MyComSend("IF;");
                        break;
                    }
                // Step 19 is the last numbered step. FT101 and FT10 send their long model-specific
                // lists, and all other models send only "SM0;".
                case 19:
                    {
                        switch (RadioModel)
                        {
                            default:
                                MyComSend("SM0;");
                                break;
                            case "FT101":
                                MyComSend("MS;");
                                MyComSend("SM1;");
                                MyComSend("EX020111;");
                                MyComSend("MC;");
                                MyComSend("VT0;");
                                MyComSend("SS00;");
                                MyComSend("SS10;");
                                MyComSend("SS01;");
                                MyComSend("SS11;");
                                MyComSend("SS02;");
                                MyComSend("SS12;");
                                MyComSend("SS04;");
                                MyComSend("SS14;");
                                MyComSend("SS05;");
                                MyComSend("SS15;");
                                MyComSend("SS06;");
                                MyComSend("SS16;");
                                MyComSend("SS08;");
                                break;
                            case "FT10":
                                MyComSend("MC;");
                                MyComSend("SS00;");
                                MyComSend("SS01;");
                                MyComSend("SS02;");
                                MyComSend("SS04;");
                                MyComSend("SS05;");
                                MyComSend("SS06;");
                                MyComSend("SS08;");
                                break;
                        }
                        break;
                    }
                // Any iPoll past 19 lands here. It is set to 0 and the increment below makes it 1,
                // so after the first cycle step 0 never reruns and this wrap call sends nothing.
                // Example: iPoll 20 sends nothing, and the next call runs step 1.
                default:
                    iPoll = 0;
                    break;
            }
            iPoll++;
        }

        /// <summary>
        /// Background loop started by step 0 that keeps momentary and derived buttons consistent
        /// while the connection is up. Each pass resets any pressed copy or swap button to "0",
        /// clears M-Tune when no tune is running, mirrors _ignorePoll onto PWR and expires the
        /// power-button fault text.
        /// </summary>
        private void PollTransitoryControls()
        {
            // The condition is rechecked on every pass, so the loop also stops once either state
            // object is set to null.
            while (isRunning && RadioState != null && RadioState.isConnected && RadioSetState != null)
            {
                // These VFO copy and swap buttons act as one-shot presses. Any nonzero value is
                // set back to "0" and flagged dirty, so the client shows the button released
                // within about one pass.
                if (RadioState.button.ContainsKey("A>B") && RadioState.button["A>B"] != "0")
                {
                    RadioState.button["A>B"] = "0";
                    RadioState.FlagDirtyButton("A>B");
                }
                if (RadioState.button.ContainsKey("B>A") && RadioState.button["B>A"] != "0")
                {
                    RadioState.button["B>A"] = "0";
                    RadioState.FlagDirtyButton("B>A");
                }
                if (RadioState.button.ContainsKey("A><B") && RadioState.button["A><B"] != "0")
                {
                    RadioState.button["A><B"] = "0";
                    RadioState.FlagDirtyButton("A><B");
                }
                if (RadioState.button.ContainsKey("A=B") && RadioState.button["A=B"] != "0")
                {
                    RadioState.button["A=B"] = "0";
                    RadioState.FlagDirtyButton("A=B");
                }
                if (RadioState.button.ContainsKey("B=A") && RadioState.button["B=A"] != "0")
                {
                    RadioState.button["B=A"] = "0";
                    RadioState.FlagDirtyButton("B=A");
                }
                // M-Tune is cleared only when neither _isTuning nor _isMTuning is set, so a tune
                // in progress keeps it lit.
                if (RadioState.button.ContainsKey("M-Tune") && !_isTuning && !_isMTuning && RadioState.button["M-Tune"] == "1")
                {
                    RadioState.button["M-Tune"] = "0";
                    RadioState.FlagDirtyButton("M-Tune");
                }
                // PWR shows "0" while _ignorePoll is set and "1" otherwise. It is flagged only
                // when the value actually changes, so an unchanged value causes no resend.
                if (_ignorePoll && RadioState.button["PWR"] != "0")
                {
                    RadioState.button["PWR"] = "0";
                    RadioState.FlagDirtyButton("PWR");
                }
                else if (!_ignorePoll && RadioState.button["PWR"] != "1")
                {
                    RadioState.button["PWR"] = "1";
                    RadioState.FlagDirtyButton("PWR");
                }
                // The fault text is cleared only if it still holds exactly this power-button
                // message and more than 10 s have passed since _lastPwrButn. A different fault set
                // in the meantime is left alone.
                if (DateTime.Now - _lastPwrButn > TimeSpan.FromSeconds(10.0) && RadioState.message["Fault"] == "PWR butn disabled for 10 seconds")
                {
                    RadioState.message["Fault"] = "";
                    RadioState.FlagDirtyMessage("Fault");
                }
                // While RtStp is on, the loop sends RO on each pass and sleeps 10 × 25 ms, about
                // 250 ms; otherwise it sleeps 10 × 100 ms, about 1 s. Sleeping in slices with
                // isRunning checked lets a shutdown end the loop within one slice.
                if (RadioState.button.ContainsKey("RtStp") && RadioState.button["RtStp"] == "1")
                {
                    MyComSend("RO;");
                    for (int i = 0; isRunning && i < 10; i++)
                        Thread.Sleep(25);
                }
                else
                {
                    for (int j = 0; isRunning && j < 10; j++)
                        Thread.Sleep(100);
                }
            }
            // The thread clears its own field when the loop ends.
            pollTransitory = null;
        }

        /// <summary>
        /// Returns the lock state from the "Lck" button, or false when the model has no such
        /// button.
        /// </summary>
        private bool isVFOALocked()
        {
            if (RadioState.button.ContainsKey("Lck"))
                return Numeric.ToBool(RadioState.button["Lck"]);
            return false;
        }

        /// <summary>
        /// Prefers a separate "Lck(s)" button for VFO B. Models with a single lock button fall back
        /// to "Lck", so both VFOs then report the same lock.
        /// </summary>
        private bool isVFOBLocked()
        {
            if (RadioState.button.ContainsKey("Lck(s)"))
                return Numeric.ToBool(RadioState.button["Lck(s)"]);
            if (RadioState.button.ContainsKey("Lck"))
                return Numeric.ToBool(RadioState.button["Lck"]);
            return false;
        }

        /// <summary>
        /// Sends one command while isRunning, holding _sendPollLock so the polling and transitory
        /// threads never interleave writes. A null or closed port sends nothing, and any exception
        /// from Send is swallowed, so a failed write goes unnoticed. The 50 ms pause comes after
        /// the lock is released, so the other thread can send during it. When not running, there is
        /// neither a send nor a pause.
        /// </summary>
        private void MyComSend(string data)
        {
            if (isRunning)
            {
                lock (_sendPollLock)
                {
                    try
                    {
                        if (com != null && com.IsOpen)
                            com.Send(data);
                    }
                    catch
                    {
                    }
                }
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Sends a command and reads the reply up to the next ";" within MyWait. It holds the same
        /// lock as MyComSend, so MyComSend cannot send between the request and its reply. Returns
        /// "" when not running or when the port is null or closed. Unlike MyComSend, it does not
        /// catch exceptions from SendAndReadTo.
        /// </summary>
        private string mySendAndReadTo(string command)
        {
            string result = "";
            if (isRunning)
            {
                lock (_sendPollLock)
                {
                    if (com != null && com.IsOpen)
                        result = com.SendAndReadTo(command, ";", MyWait);
                }
            }
            return result;
        }

        /// <summary>
        /// Snaps data to the nearest entry of expected, measuring distance on a log scale so that
        /// gaps are judged by ratio. It needs at least one entry, and the entries must be ascending
        /// for the neighbours to be correct. An exact match returns at once.
        /// </summary>
        private int RoundToScale(int[] expected, int data)
        {
            // lower ends as the last entry not above data. With ascending entries that is the
            // largest one ≤ data, or expected[0] if every entry is larger.
            int lower = expected[0];
            foreach (int value in expected)
            {
                if (value == data)
                    return value;
                if (value <= data)
                    lower = value;
            }
            // The downward loop keeps overwriting upper, so it ends as the lowest-index entry ≥
            // data, or the last entry if none is.
            int upper = expected[expected.Length - 1];
            for (int i = expected.Length - 1; i >= 0; i--)
            {
                if (expected[i] >= data)
                    upper = expected[i];
            }
            double lowerDistance;
            if (Math.Log((double)lower) < Math.Log((double)data))
            {
                lowerDistance = Math.Log((double)data) - Math.Log((double)lower);
            }
            else
            {
                lowerDistance = Math.Log((double)lower) - Math.Log((double)data);
            }
            double upperDistance = 0.0;
            upperDistance = ((Math.Log((double)upper) < Math.Log((double)data)) ? (Math.Log((double)data) - Math.Log((double)upper)) : (Math.Log((double)upper) - Math.Log((double)data)));
            // Ties go to upper, because Math.Min then equals upperDistance. Example: expected {5,
            // 10, 25, 50, 100} and data 30 give lower 25 and upper 50. Since ln30 − ln25 ≈ 0.18
            // and ln50 − ln30 ≈ 0.51, 25 is returned.
            return (!(Math.Min(lowerDistance, upperDistance) == upperDistance)) ? lower : upper;
        }

        /// <summary>
        /// Extracts the VFO A frequency by skipping the reply's two-character prefix. FT991, FT891,
        /// FT101, FT10 and FT710 return nine digits and other models eight; leading zeros are then
        /// trimmed. Example: "FA014074000;" on an FT991 yields "14074000". A reply too short for
        /// the substring throws, giving "0" and false; otherwise the result is Numeric.IsNumeric of
        /// the trimmed text.
        /// </summary>
        private bool ParseFreqA(string data, out string freq)
        {
            try
            {
                // Each negated inequality is true when RadioModel equals that model, so the
                // nine-digit branch runs for any of the five.
                freq = ((!(RadioModel != "FT991") || !(RadioModel != "FT891") || !(RadioModel != "FT101") || !(RadioModel != "FT10") || !(RadioModel != "FT710")) ? data.Substring(2, 9) : data.Substring(2, 8)).TrimStart('0');
                return Numeric.IsNumeric(freq);
            }
            catch (Exception)
            {
                freq = "0";
                return false;
            }
        }

        /// <summary>
        /// Parses the VFO B reply exactly as ParseFreqA parses the VFO A reply.
        /// </summary>
        private bool ParseFreqB(string data, out string freq)
        {
            try
            {
                freq = ((!(RadioModel != "FT991") || !(RadioModel != "FT891") || !(RadioModel != "FT101") || !(RadioModel != "FT10") || !(RadioModel != "FT710")) ? data.Substring(2, 9) : data.Substring(2, 8)).TrimStart('0');
                return Numeric.IsNumeric(freq);
            }
            catch (Exception)
            {
                freq = "0";
                return false;
            }
        }

        /// <summary>
        /// Turns an S-meter reply into "S-unit,raw,255". The three digits after the three-character
        /// prefix run from 0 to 255. The lower half maps to S0 through S9, and the upper half to dB
        /// over S9.
        /// </summary>
        private bool ParseSmeter(string data, out string smeter)
        {
            try
            {
                string raw = data.Substring(3, 3);
                double level = Convert.ToDouble(raw);
                double scale = 255.0;
                // Below 127.5, half the scale is split into 54 steps, and six steps make one
                // S-unit. Example: raw "100" gives 100 / 2.361 ≈ 42.4 steps, and 42.4 / 6 ≈ 7.06,
                // so the result is "S7,100,255". Math.Round here rounds exact halves to even.
                if (level < scale / 2.0)
                {
                    double step = scale / 2.0 / 54.0;
                    level = Math.Round(level / step / 6.0);
                    smeter = "S" + level + "," + raw + "," + scale;
                }
                else
                {
                    // From 127.5 up, the remaining half is split into 65 steps, each reported as 1
                    // dB over S9. Example: raw "200" gives 72.5 / 1.962 ≈ 36.96, rounded to 37, so
                    // the result is "S9 + 37,200,255".
                    level -= scale / 2.0;
                    double step = scale / 2.0 / 65.0;
                    level = Math.Round(level / step, MidpointRounding.AwayFromZero);
                    smeter = "S9 + " + level + "," + raw + "," + scale;
                }
                return true;
            }
            catch
            {
                // A failed parse still yields a displayable meter string at zero, but returns
                // false.
                smeter = "No Meter,0,255";
                return false;
            }
        }

        /// <summary>
        /// Reads three ALC digits, starting one character later for FT9000, and strips leading
        /// zeros; an all-zero reading becomes "0". It reports the level as a percentage of 65.
        /// Example: "032" gives 32 / 65 × 100 ≈ 49, so "ALC 49%,32,255". Any level of 65 or more
        /// reports "ALC HIGH".
        /// </summary>
        private bool ParseMeterALC(string data, out string meter)
        {
            try
            {
                meter = ((RadioModel != "FT9000") ? data.Substring(3, 3) : data.Substring(4, 3));
                meter = meter.TrimStart('0');
                if (meter == "")
                {
                    meter = "0";
                }
                int level = Convert.ToInt32(meter);
                double levelValue = Convert.ToDouble(level);
                meter = ((level >= 65) ? ("ALC HIGH," + meter + ",255") : ("ALC " + Math.Round(levelValue / 65.0 * 100.0) + "%," + meter + ",255"));
                return true;
            }
            catch
            {
                meter = "No ALC Meter,0,255";
                return false;
            }
        }

        /// <summary>
        /// Converts a power-meter reply to watts, and also runs the transmit duty-cycle guard,
        /// which can switch transmit off.
        /// </summary>
        private bool ParseMeterPower(string data, out string meter)
        {
            try
            {
                double watts = ((RadioModel != "FT9000") ? Convert.ToDouble(data.Substring(3, 3)) : Convert.ToDouble(data.Substring(4, 3)));
                bool isAm;
                // The raw 0–255 reading is divided by a model factor: 2.04 for the listed models
                // and for FT101 radio names without "MP", and 1.1275 otherwise. Example: raw 255
                // gives 125 W with 2.04, or about 226 W with 1.1275.
                switch (RadioModel)
                {
                    default:
                        watts /= 1.1275;
                        break;
                    case "FT450":
                    case "FT950":
                    case "FT991":
                    case "FT891":
                    case "FT1200":
                    case "FT2000":
                    case "FT3000":
                    case "FT10":
                        watts /= 2.04;
                        break;
                    case "FT101":
                        if (RadioState.radio.Contains("MP"))
                        {
                            watts /= 1.1275;
                            break;
                        }
                        watts /= 2.04;
                        break;
                }
                isAm = false;
                // In AM the reading is halved and isAm is set, which also keeps it out of the
                // duty-cycle guard below. Default-branch models check the mode of whichever VFO
                // TxVFO names; the listed models check only the main "Mode".
                switch (RadioModel)
                {
                    default:
                        if ((TxVFO == "0" && RadioState.dropdown["Mode"] == "AM") || (TxVFO == "1" && RadioState.dropdown["Mode(s)"] == "AM"))
                        {
                            watts /= 2.0;
                            isAm = true;
                        }
                        break;
                    case "FT450":
                    case "FT950":
                    case "FT991":
                    case "FT891":
                    case "FT1200":
                    case "FT3000":
                        if (RadioState.dropdown["Mode"] == "AM")
                        {
                            watts /= 2.0;
                            isAm = true;
                        }
                        break;
                }
                // CW and FM clear _txPwrError on every reading. The guard below therefore restarts
                // its timer on each reading and never reaches the 10 s limit in those modes.
                switch (RadioModel)
                {
                    default:
                        if ((TxVFO == "0" && RadioState.dropdown["Mode"].Contains("CW")) || (TxVFO == "1" && RadioState.dropdown["Mode(s)"].Contains("CW")))
                        {
                            _txPwrError = false;
                        }
                        if ((TxVFO == "0" && RadioState.dropdown["Mode"] == "FM") || (TxVFO == "1" && RadioState.dropdown["Mode(s)"] == "FM"))
                        {
                            _txPwrError = false;
                        }
                        break;
                    case "FT450":
                    case "FT950":
                    case "FT991":
                    case "FT891":
                    case "FT1200":
                    case "FT3000":
                        if (RadioState.dropdown["Mode"].Contains("CW") || RadioState.dropdown["Mode"] == "FM")
                        {
                            _txPwrError = false;
                        }
                        break;
                }
                // Outside AM, the first reading above 100 W sets _txPwrError and records
                // TxStartTime in milliseconds (Ticks / 10000), unless Tune is on. Later readings
                // above 100 W keep that start time, and any reading at or below 100 W clears both.
                if (!isAm)
                {
                    if (watts > 100.0 && !_txPwrError && RadioState.button["Tune"] != "1")
                    {
                        _txPwrError = true;
                        TxStartTime = DateTime.Now.Ticks / 10000;
                    }
                    else if (watts <= 100.0)
                    {
                        _txPwrError = false;
                        TxStartTime = 0L;
                    }
                    // If the flag has stayed set for more than 10,000 ms while TxFromClient is
                    // true, transmit is switched off, the fault is posted and TimerFault is
                    // rearmed at 10 s. In that case meter comes back empty and the method still
                    // returns true.
                    if (_txPwrError && TxFromClient && DateTime.Now.Ticks / 10000 - TxStartTime > 10000)
                    {
                        TxError = true;
                        _txPwrError = false;
                        MyComSend(Commands.setButnTXOff);
                        FreqDisplayedMessage = "FAULT";
                        RadioState.message["Fault"] = "Tx Abort: 100% Duty Cycle Detected";
                        RadioState.FlagDirtyMessage("Fault");
                        RadioState.FlagInfo("Tx Abort: 100% Duty Cycle Detected");
                        TimerFault.Change(TimeSpan.FromSeconds(10.0), TimeSpan.FromSeconds(10.0));
                        meter = "";
                        return true;
                    }
                }
                // The wattage appears rounded both in the label and as the second field.
                meter = Math.Round(watts) + " Watts," + Math.Round(watts) + ",255";
                return true;
            }
            catch
            {
                meter = "ERR Power,0,255";
                return false;
            }
        }

        /// <summary>
        /// Converts an SWR reply to "SWR x to 1,raw,255" and guards against high SWR. Leading zeros
        /// are stripped, and an all-zero reading parses as 0.
        /// </summary>
        private bool ParseMeterSWR(string data, out string meter)
        {
            try
            {
                string raw = ((RadioModel != "FT9000") ? data.Substring(3, 3).TrimStart('0') : data.Substring(4, 3).TrimStart('0'));
                if (raw == "")
                    raw = "0";
                double level = Convert.ToDouble(raw);
                // A raw level above 128 aborts transmit only when TxFromClient is true and no tune
                // is running (neither _isTuning nor _isMTuning). The fault display then shows for
                // 10 s through TimerFault.
                if (level > 128.0 && !_isTuning && !_isMTuning && TxFromClient)
                {
                    meter = "SWR HIGH," + Math.Round(level) + ",255";
                    MyComSend(Commands.setButnTXOff);
                    TxError = true;
                    RadioState.FlagInfo("TX Aborted High SWR");
                    FreqDisplayedMessage = "HIGHSWR";
                    TimerFault.Change(TimeSpan.FromSeconds(10.0), TimeSpan.FromSeconds(10.0));
                    return true;
                }
                // The raw level is scaled by 0.234375 and rounded to tenths of the ratio, and
                // values under 10 show as 1. Example: raw 64 gives 15, so "SWR 1.5 to 1"; raw 40
                // gives 9.375, rounded to 9, so "SWR 1 to 1"; raw 128 gives 3.
                double swr = Math.Round(level * 0.234375);
                swr = ((!(swr < 10.0)) ? (swr / 10.0) : 1.0);
                meter = "SWR " + swr + " to 1," + raw + ",255";
                // While M-Tune is on, each reading above 1.7 refreshes _lastHighSwr. Once 3 s pass
                // with no such reading, the external tune timer is stopped and M-Tune is turned
                // off and cleared. "TUNED" is then displayed, with TimerFault rearmed at 3 s.
                if (RadioState.button.ContainsKey("M-Tune") && RadioState.button["M-Tune"] == "1")
                {
                    if (swr > 1.7)
                    {
                        _lastHighSwr = DateTime.Now;
                    }
                    if (DateTime.Now - _lastHighSwr > TimeSpan.FromSeconds(3.0))
                    {
                        TimerExternalTune.Change(-1, -1);
                        SetButnMTune(value: false);
                        RadioState.button["M-Tune"] = "0";
                        RadioState.FlagDirtyButton("M-Tune");
                        FreqDisplayedMessage = "TUNED";
                        TimerFault.Change(TimeSpan.FromSeconds(3.0), TimeSpan.FromSeconds(3.0));
                    }
                }
                return true;
            }
            catch
            {
                // This catch reports an error string but still returns true, unlike the S-meter,
                // ALC and power parsers.
                meter = "SWR ERR,0,255";
                return true;
            }
        }

        /// <summary>
        /// Reports compression in dB as the raw reading divided by ten. Convert.ToInt16 rounds to
        /// the nearest whole number, taking the even one on exact halves. Example: "105" gives
        /// 10.5, so "10 dB,105,255", and "115" gives "12 dB,115,255". The raw digits are kept
        /// untrimmed in the output.
        /// </summary>
        private bool ParseMeterComp(string data, out string meter)
        {
            try
            {
                string raw = ((RadioModel != "FT9000") ? data.Substring(3, 3) : data.Substring(4, 3));
                if (raw == "")
                {
                    raw = "0";
                }
                double level = Convert.ToDouble(raw);
                level /= 10.0;
                meter = Convert.ToInt16(level) + " dB," + raw + ",255";
                return true;
            }
            catch (Exception)
            {
                meter = "ERR Comp,0,255";
                return true;
            }
        }
    }
}
