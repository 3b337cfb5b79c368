/*
 * Turns client button presses into commands on the serial link `com`, chosen by RadioModel and
 * often by the current "Mode" dropdown, and writes the results back into RadioState with dirty
 * flags. Keying runs through SetButnTX, which enforces the Test and RF-power-limit checks.
 * SetButnTXd wraps it with mode-specific EX commands and sets the shared FrontMicDisabled flag,
 * which SetFrontMicrophone later uses and clears. SetButnMTune saves the mode and power, keys
 * through SetButnTX, and restores both on release. SetButnPWR runs under `_powerlock` and switches
 * `_ignorePoll` and the com_DataReceived handler together.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace IXVALIN
{
    public partial class YAESU_NEW : IDisposable
    {
        /// <summary>
        /// Keying path that also switches EX menu settings. A press sends the model- and
        /// mode-specific EX commands and sets FrontMicDisabled, but only while Numeric.ToBool
        /// reports the Test button off. A release, or a press while Test is on, instead calls
        /// SetFrontMicrophone, and only if FrontMicDisabled is set. Either way SetButnTX then gets
        /// the same value.
        /// </summary>
        private void SetButnTXd(bool data)
        {
            if (data && !Numeric.ToBool(RadioState.button["Test"]))
            {
                // Set before the model switch, so it is true even when nothing is sent, as with
                // FSK on the FT1200 or any model without a case. The matching release then calls
                // SetFrontMicrophone, which for that model and mode also sends nothing.
                FrontMicDisabled = true;

                // SetFrontMicrophone sends the same EX prefixes for the same models and modes,
                // ending in 0. Here they end in 1, except the FT3000 commands, which end in 2.
                // Adding a model or mode means changing both switches.
                switch (RadioModel)
                {
                    case "FT1200":
                        // FT1200 and FT3000 have no default case, so any mode not listed sends
                        // nothing for these two models.
                        switch (RadioState.dropdown["Mode"])
                        {
                            case "USB":
                            case "LSB":
                                com.Send("EX1031;");
                                break;
                            case "FM":
                            case "FM-N":
                                com.Send("EX0861;");
                                break;
                            case "AM":
                                com.Send("EX0551;");
                                break;
                        }
                        break;

                    case "FT3000":
                        switch (RadioState.dropdown["Mode"])
                        {
                            case "USB":
                            case "LSB":
                                com.Send("EX1032;");
                                break;
                            case "FM":
                            case "FM-N":
                                com.Send("EX0852;");
                                break;
                            case "AM":
                                com.Send("EX0532;");
                                break;
                        }
                        break;

                    // FT10, FT101 and FT991 send two EX commands per mode, while FT710, FT891,
                    // FT1200 and FT3000 send one.
                    case "FT10":

                        switch (RadioState.dropdown["Mode"])
                        {
                            case "USB":
                            case "LSB":
                                com.Send("EX0101131;");
                                com.Send("EX0101141;");
                                break;
                            case "FM":
                            case "FM-N":
                            case "PKT-FM":
                                com.Send("EX0103121;");
                                com.Send("EX0103141;");
                                break;
                            case "AM":
                            case "AM-N":
                                com.Send("EX0102131;");
                                com.Send("EX0102151;");
                                break;
                            default:
                                com.Send("EX0104151;");
                                com.Send("EX0104161;");
                                break;
                        }

                        break;

                    case "FT710":
                        switch (RadioState.dropdown["Mode"])
                        {
                            // On the FT710 USB and LSB are separate cases, but they send the same
                            // command.
                            case "USB":
                                com.Send("EX0101141;");
                                break;
                            case "LSB":
                                com.Send("EX0101141;");
                                break;
                            case "FM":
                            case "FM-N":
                            case "PKT-FM":
                                com.Send("EX0103141;");
                                break;
                            case "AM":
                            case "AM-N":
                                com.Send("EX0102151;");
                                break;
                            default:
                                com.Send("EX0104141;");
                                break;
                        }
                        break;

                    case "FT101":

                        switch (RadioState.dropdown["Mode"])
                        {
                            case "USB":
                            case "LSB":
                                com.Send("EX0101111;");
                                com.Send("EX0101121;");
                                break;

                            case "FM":
                            case "FM-N":
                            case "PKT-FM":
                                com.Send("EX0103101;");
                                com.Send("EX0103121;");
                                break;

                            // "AM" and "AM-N" share this entry, matching the restore side.
                            case "AM":
                            case "AM-N":
                                com.Send("EX0102131;");
                                com.Send("EX0102121;");
                                break;

                            default:
                                com.Send("EX0104131;");
                                com.Send("EX0104141;");
                                break;
                        }
                        break;

                    case "FT891":

                        switch (RadioState.dropdown["Mode"])
                        {
                            case "USB":
                            case "LSB":
                                com.Send("EX11051;");
                                break;

                            case "FM":
                            case "FM-N":
                            case "PKT-FM":
                                com.Send("EX09011;");
                                break;

                            case "AM":
                                com.Send("EX06051;");
                                break;

                            default:
                                com.Send("EX08091;");
                                break;
                        }

                        break;

                    case "FT991":

                        switch (RadioState.dropdown["Mode"])
                        {
                            case "USB":
                            case "LSB":
                                // isNew991Firmware only chooses between two EX pairs for USB and
                                // LSB. The other FT991 modes send the same commands whatever the
                                // firmware.
                                if (!isNew991Firmware)
                                {
                                    com.Send("EX1111;");
                                    com.Send("EX1081;");
                                }
                                else
                                {
                                    com.Send("EX1091;");
                                    com.Send("EX1061;");
                                }
                                break;

                            case "FM":
                            case "FM-N":
                            case "PKT-FM":
                            // C4FM is listed only for the FT991, so on other models it falls to
                            // their default case or sends nothing.
                            case "C4FM":
                                com.Send("EX0741;");
                                com.Send("EX0771;");
                                break;

                            case "AM":
                                com.Send("EX0451;");
                                com.Send("EX0481;");
                                break;

                            default:
                                com.Send("EX0701;");
                                com.Send("EX0721;");
                                break;
                        }

                        break;
                }
            }
            else
            {
                // SetFrontMicrophone picks its commands from the Mode dropdown at the moment of
                // release, not the mode recorded at key-down. It clears FrontMicDisabled first, so
                // a second release sends nothing more.
                if (FrontMicDisabled) SetFrontMicrophone();
            }

            // SetButnTX can refuse a press through CheckPowerLimitMode and return without keying.
            // The EX commands above have already been sent and FrontMicDisabled stays true.
            SetButnTX(data);

            // SetButnTX does not write the TX button state, so it is set here from the requested
            // value.
            RadioState.button["TX"] = Numeric.FromBool(data);
            RadioState.FlagDirtyButton("TX");
        }

        /// <summary>
        /// Restores what SetButnTXd changed at key-down. It clears FrontMicDisabled before sending,
        /// then picks commands by RadioModel and by the Mode dropdown as it stands now. Models not
        /// listed send nothing.
        /// </summary>
        void SetFrontMicrophone()
        {
            FrontMicDisabled = false;

            switch (RadioModel)
            {
                case "FT1200":
                    switch (RadioState.dropdown["Mode"])
                    {
                        case "USB":
                        case "LSB":
                            com.Send("EX1030;");
                            break;
                        case "FM":
                        case "FM-N":
                            com.Send("EX0860;");
                            break;
                        case "AM":
                            com.Send("EX0550;");
                            break;
                    }
                    break;

                case "FT3000":
                    switch (RadioState.dropdown["Mode"])
                    {
                        case "USB":
                        case "LSB":
                            com.Send("EX1030;");
                            break;
                        case "FM":
                        case "FM-N":
                            com.Send("EX0850;");
                            break;
                        case "AM":
                            com.Send("EX0530;");
                            break;
                    }
                    break;

                case "FT10":

                    switch (RadioState.dropdown["Mode"])
                    {
                        case "USB":
                        case "LSB":
                            com.Send("EX0101130;");
                            com.Send("EX0101140;");
                            break;
                        case "FM":
                        case "FM-N":
                        case "PKT-FM":
                            com.Send("EX0103120;");
                            com.Send("EX0103140;");
                            break;
                        case "AM":
                        case "AM-N":
                            com.Send("EX0102130;");
                            com.Send("EX0102150;");
                            // This FT10 AM/AM-N case is the only one that blocks the calling
                            // thread, for 200 ms after its pair. The key-down side sends the same
                            // pair with no pause.
                            System.Threading.Thread.Sleep(200);
                            break;
                        default:
                            com.Send("EX0104150;");
                            com.Send("EX0104160;");
                            break;
                    }

                    break;

                case "FT710":

                    switch (RadioState.dropdown["Mode"])
                    {
                        case "USB":
                            com.Send("EX0101140;");
                            break;
                        case "LSB":
                            com.Send("EX0101140;");
                            break;
                        case "FM":
                        case "FM-N":
                        case "PKT-FM":
                            com.Send("EX0103140;");
                            break;
                        case "AM":
                        case "AM-N":
                            com.Send("EX0102150;");
                            break;
                        default:
                            com.Send("EX0104140;");
                            break;
                    }
                    break;

                case "FT101":

                    switch (RadioState.dropdown["Mode"])
                    {
                        case "USB":
                        case "LSB":
                            com.Send("EX0101110;");
                            com.Send("EX0101120;");
                            break;

                        case "FM":
                        case "FM-N":
                        case "PKT-FM":
                            com.Send("EX0103100;");
                            com.Send("EX0103120;");
                            break;

                        case "AM":
                        case "AM-N":
                            com.Send("EX0102130;");
                            com.Send("EX0102120;");
                            break;

                        default:
                            com.Send("EX0104130;");
                            com.Send("EX0104140;");
                            break;
                    }
                    break;

                case "FT891":

                    switch (RadioState.dropdown["Mode"])
                    {
                        case "USB":
                        case "LSB":
                            com.Send("EX11050;");
                            break;

                        case "FM":
                        case "FM-N":
                        case "PKT-FM":
                            com.Send("EX09010;");
                            break;

                        case "AM":
                            com.Send("EX06050;");
                            break;

                        default:
                            com.Send("EX08090;");
                            break;
                    }

                    break;

                case "FT991":

                    switch (RadioState.dropdown["Mode"])
                    {
                        case "USB":
                        case "LSB":
                            // Same firmware split as on key-down: only USB and LSB on the FT991
                            // depend on isNew991Firmware.
                            if (!isNew991Firmware)
                            {
                                com.Send("EX1110;");
                                com.Send("EX1080;");
                            }
                            else
                            {
                                com.Send("EX1090;");
                                com.Send("EX1060;");
                            }
                            break;

                        case "FM":
                        case "FM-N":
                        case "PKT-FM":
                        case "C4FM":
                            com.Send("EX0740;");
                            com.Send("EX0770;");
                            break;

                        case "AM":
                            com.Send("EX0450;");
                            com.Send("EX0480;");
                            break;

                        default:
                            com.Send("EX0700;");
                            com.Send("EX0720;");
                            break;
                    }

                    break;
            }
        }

        /// <summary>
        /// Keys or releases the radio. TxFromClient marks a transmission the client started, the
        /// only kind the power and SWR checks in ParseMeterPower and ParseMeterSWR abort. While
        /// "Test" is on a press releases instead, and a press is refused while CheckPowerLimitMode
        /// finds RF Power above the AM or FSK limit.
        /// </summary>
        private void SetButnTX(bool data)
        {
            // Test must be exactly "0" for a press to key. With any other value a press goes to
            // the release branch and sends the TX-off command.
            if (data && RadioState.button["Test"] == "0")
            {
                // On refusal nothing is sent to the radio and TxFromClient keeps its previous
                // value.
                if (CheckPowerLimitMode())
                {
                    RadioState.message["Fault"] = "Tx refused: RF Power above the limit for this mode";
                    RadioState.FlagDirtyMessage("Fault");
                    RadioState.FlagInfo("Tx refused: RF Power above the limit for this mode");
                    // TimerFault fires first after 10 seconds and then every 10 seconds. The same
                    // callback is invoked directly a few lines below.
                    TimerFault.Change(TimeSpan.FromSeconds(10.0), TimeSpan.FromSeconds(10.0));
                    return;
                }
                // A refused press's fault timer would clear TxFromClient during this
                // transmission: its fault ends here instead.
                if (RadioState.message["Fault"].StartsWith("Tx refused")) TimerFaultCallback(null);
                // TxFromClient is set before the key-down command goes out, so the power and SWR
                // checks already treat the transmission as client-started.
                TxFromClient = true;
                com.Send(Commands.setButnTXOn);
            }
            else
            {
                // Release always clears TxFromClient and sends TX off, even if the radio was not
                // keyed by this driver.
                TxFromClient = false;
                com.Send(Commands.setButnTXOff);
            }
        }

        /// <summary>
        /// Turns the radio off (PS0) or on (the wake-up Connect uses, unless the radio already
        /// answers PS1 because it was switched on at its panel). A change comes at most once in 10
        /// seconds; a press within that time only shows the "PWR butn disabled" fault, which
        /// PollTransitoryControls clears. While the radio is off, _ignorePoll stops the polling
        /// and the data handler is detached, so PollingThread reads its PS replies itself.
        /// </summary>
        private void SetButnPWR(bool data)
        {
            // Serializes power changes. The power-on path can sleep 1500 + 1500 + 3000 = 6000 ms
            // inside this lock, so a second call waits until the first is finished.
            lock (_powerlock)
            {
                // _ignorePoll is true while the radio is off, so only a change is acted on.
                if (!RadioState.button.ContainsKey("PWR") || data != _ignorePoll) return;

                // Example: a change acted on at t = 0 s and a press at t = 6 s shows only the
                // fault, with `_lastPwrButn` left unchanged. A press at t = 11 s is acted on.
                if (DateTime.Now - _lastPwrButn < TimeSpan.FromSeconds(10.0))
                {
                    RadioState.message["Fault"] = "PWR butn disabled for 10 seconds";
                    RadioState.FlagDirtyMessage("Fault");
                    return;
                }
                // Stamped before the attempt, so a failed power-on also starts the 10-second
                // window.
                _lastPwrButn = DateTime.Now;

                if (!data)
                {
                    RadioState.FlagInfo("Turning radio off...");
                    _ignorePoll = true;
                    // `_comEventAttached` keeps the handler from being removed twice here or added
                    // twice further down.
                    if (_comEventAttached)
                    {
                        _comEventAttached = false;
                        com.DataReceived -= new System.IO.Ports.SerialDataReceivedEventHandler(com_DataReceived);
                    }
                    // The handler is already detached when PS0 is sent, so com_DataReceived
                    // handles nothing from this point until power-on reattaches it.
                    com.Send("PS0;");
                    RadioState.button["PWR"] = "0";
                    RadioState.FlagDirtyButton("PWR");
                    // The frequency field carries the text "PWROFF" instead of a frequency while
                    // the radio is off.
                    RadioState.frequency = "PWROFF";
                    RadioState.FlagDirty("frequency");
                    return;
                }

                RadioState.FlagInfo("Turning radio on...");
                RadioState.frequency = "PWR ON";
                RadioState.FlagDirty("frequency");
                com.ReadAllBytes();
                // If the PS query's reply contains "PS1", the radio is already on and the wake-up
                // sequence below is skipped.
                if (!com.SendAndReadTo("PS;", ";", 400).Contains("PS1"))
                {
                    // The wake-up sequence is two rounds of ";;" followed by PS1 sent twice, with
                    // 1.5 s before each PS1 pair and 3 s after the last.
                    com.Send(";;");
                    Thread.Sleep(1500);
                    com.Send("PS1;PS1;");
                    com.Send(";;");
                    Thread.Sleep(1500);
                    com.Send("PS1;PS1;");
                    Thread.Sleep(3000); // Allow 3 seconds for Radio to power up
                }
                com.ReadAllBytes();
                string freq;
                // Success depends only on ParseFreqA accepting the reply to the frequency-A query.
                // No further PS check is made.
                if (!ParseFreqA(com.SendAndReadTo(Commands.getFreqA, ";", MyWait), out freq))
                {
                    // The radio stays off for the driver: polling and the handler stay stopped.
                    RadioState.FlagInfo("Radio failed to turn on.");
                    RadioState.frequency = "PWROFF";
                    RadioState.FlagDirty("frequency");
                    RadioState.message["Fault"] = "Failed to PWR On.";
                    RadioState.FlagDirtyMessage("Fault");
                    return;
                }
                RadioState.frequency = freq;
                RadioState.FlagDirty("frequency");
                // AI1 is sent before the data handler is reattached.
                com.Send("AI1;");
                if (!_comEventAttached)
                {
                    com.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(com_DataReceived);
                    _comEventAttached = true;
                }
                // Restarts LastDataReceived at power-on, so the time the radio was off does not
                // count.
                LastDataReceived = DateTime.Now;
                // `_ignorePoll` is cleared last, once the handler and frequency are in place.
                // Since the guard compares data with it, the next call acts only on a request to
                // turn off.
                _ignorePoll = false;
                RadioState.button["PWR"] = "1";
                RadioState.FlagDirtyButton("PWR");
                RadioState.FlagInfo("Done.");
            }
        }

        /// <summary>
        /// Manual tune: the mode and RF Power are saved in _orgMode and _org_pwr, the radio is put
        /// in FSK (RTTY-L on the FT101, FT10 and FT710) at low power and keyed; _isMTuning keeps
        /// the high SWR abort off meanwhile. The power the radio reports in FSK is kept in
        /// _orgFSKPower, so release restores it there before going back to the saved mode and
        /// power. TimerExternalTune releases after 30 seconds at the latest; ParseMeterSWR releases
        /// once the SWR has been low for 3 seconds.
        /// </summary>
        private void SetButnMTune(bool value)
        {
            // A press while Test is not "0" takes the release branch.
            if (value && RadioState.button["Test"] == "0")
            {
                RadioState.FlagInfo("Manual Tune started");
                _orgMode = RadioState.dropdown["Mode"];
                _org_pwr = RadioState.slider["RF Power"];
                // The tune mode is "RTTY-L" on the FT101, FT10 and FT710 and "FSK" on every other
                // model. The tune power is always "10".
                string tuneMode = (RadioModel == "FT101" || RadioModel == "FT10" || RadioModel == "FT710") ? "RTTY-L" : "FSK";
                string tunePower = "10";

                SetDpdwMode(tuneMode, "0");
                Thread.Sleep(100);
                com.ReadAllBytes();
                string power;
                // RF Power is read after switching mode, so it is the power the radio holds for
                // the tune mode. If parsing fails, `_org_pwr` is used instead. Example: 100 in
                // USB, the radio reports 50 in FSK, tuning uses 10, and release sets 50, then USB,
                // then 100.
                _orgFSKPower = ParseSldrPower(mySendAndReadTo(Commands.getSldrPower), out power) ? power : _org_pwr;
                SetSldrPower(tunePower);
                RadioState.dropdown["Mode"] = tuneMode;
                RadioState.FlagDirtyDropdown("Mode");
                RadioState.slider["RF Power"] = tunePower;
                RadioState.FlagDirtySlider("RF Power");

                _isMTuning = true;
                // `_lastHighSwr` is stamped with the key-down time before TX is keyed.
                _lastHighSwr = DateTime.Now;
                // SetButnTX may still refuse through CheckPowerLimitMode. `_isMTuning` and the
                // 30-second timer are set regardless.
                SetButnTX(true);
                // Fires after 30 seconds and then every 30 seconds until release stops it.
                TimerExternalTune.Change(TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
            }
            else
            {
                // Cleared before TX is released.
                _isMTuning = false;
                SetButnTX(false);
                // SetButnTX does not write the TX button state, so the release sets it to "0"
                // here.
                RadioState.button["TX"] = "0";
                RadioState.FlagDirtyButton("TX");
                // Timeout.Infinite for both due time and period stops TimerExternalTune.
                TimerExternalTune.Change(Timeout.Infinite, Timeout.Infinite);
                // Only a release after a start has anything to restore.
                if (_orgMode != "")
                {
                    // Restore order matters. The FSK power is written while the radio is still in
                    // the tune mode, then the saved mode is set, then the saved power, so each
                    // mode gets back its own power.
                    Thread.Sleep(100);
                    SetSldrPower(_orgFSKPower);
                    SetDpdwMode(_orgMode, "0");
                    SetSldrPower(_org_pwr);
                    RadioState.dropdown["Mode"] = _orgMode;
                    RadioState.FlagDirtyDropdown("Mode");
                    RadioState.slider["RF Power"] = _org_pwr;
                    RadioState.FlagDirtySlider("RF Power");
                    // Clearing `_orgMode` makes a second release, such as from the timer after a
                    // manual release, skip the restore.
                    _orgMode = "";
                    RadioState.FlagInfo("Manual Tune finished");
                }
            }
        }

        /// <summary>
        /// Only a press with Test at "0" acts. A release sends nothing and does not clear
        /// `_isTuning` here. The FT710 uses the literal AC003 in place of Commands.setButnTune.
        /// </summary>
        private void SetButnTune(bool data)
        {
            if (data && RadioState.button["Test"] == "0")
            {
                _isTuning = true;

                if (RadioModel != "FT710")
                    com.Send(Commands.setButnTune);
                else
                    com.Send("AC003;");
            }
        }

        /// <summary>
        /// The FT710 uses AC001/AC000 literals, while every other model uses the Commands ATU
        /// fields.
        /// </summary>
        private void SetButnATU(bool data)
        {
            if (RadioModel != "FT710")
            {
                if (data)
                    com.Send(Commands.setATUOn);
                else
                    com.Send(Commands.setATUOff);
            }
            else
            {
                com.Send(data ? "AC001;" : "AC000;");
            }
        }

        /// <summary>
        /// The VFO-A select is sent only on a press, but the VS query is sent on press and release
        /// alike. The FT10 also gets BC01;BC00;.
        /// </summary>
        private void SetButnVfoA(bool data)
        {
            if (data)
                com.Send(Commands.selectVFOA);

            com.Send("VS;");
            if (RadioModel == "FT10")
                com.Send("BC01;BC00;");
        }

        /// <summary>
        /// Same shape as SetButnVfoA, for VFO B.
        /// </summary>
        private void SetButnVfoB(bool data)
        {
            if (data)
                com.Send(Commands.selectVFOB);

            com.Send("VS;");
            if (RadioModel == "FT10")
                com.Send("BC01;BC00;");
        }

        /// <summary>
        /// `data` is ignored, so any call swaps the VFOs.
        /// </summary>
        private void SetButnSwapVfo(bool data)
        {
            com.Send(Commands.SwapVFO);
        }

        /// <summary>
        /// On the FT450 this sends VV, the same command SetButnAEqualB uses for that model.
        /// </summary>
        private void SetButnVfoAtoB(bool data)
        {
            if (RadioModel == "FT450")
                com.Send("VV;");
            else
                com.Send(Commands.VfoAtoVfoB);
        }

        private void SetButnVfoBtoA(bool data)
        {
            com.Send(Commands.VfoBtoVfoA);
        }

        /// <summary>
        /// This and the NB, NR, ANF and MNF setters below only send the on or off command from
        /// Commands. None of them writes RadioState.
        /// </summary>
        private void SetButnNB(bool data)
        {
            if (data)
                com.Send(Commands.setButnNBOn);
            else
                com.Send(Commands.setButnNBOff);
        }

        private void SetButnNBs(bool data)
        {
            if (data)
                com.Send(Commands.setButnNBsubOn);
            else
                com.Send(Commands.setButnNBsubOff);
        }

        private void SetButnNBw(bool data)
        {
            if (data)
                com.Send(Commands.setButnNBwideOn);
            else
                com.Send(Commands.setButnNBwideOff);
        }

        private void SetButnNBsw(bool data)
        {
            if (data)
                com.Send(Commands.setButnNBsubwideOn);
            else
                com.Send(Commands.setButnNBsubwideOff);
        }

        private void SetButnNR(bool data)
        {
            if (data)
                com.Send(Commands.setButnNROn);
            else
                com.Send(Commands.setButnNROff);
        }

        private void SetButnNRs(bool data)
        {
            if (data)
                com.Send(Commands.setButnNRsubOn);
            else
                com.Send(Commands.setButnNRsubOff);
        }

        private void SetButnANF(bool data)
        {
            if (data)
                com.Send(Commands.setButnANFOn);
            else
                com.Send(Commands.setButnANFOff);
        }

        private void SetButnANFs(bool data)
        {
            if (data)
                com.Send(Commands.setButnANFsubOn);
            else
                com.Send(Commands.setButnANFsubOff);
        }

        private void SetButnMNF(bool data)
        {
            if (data)
                com.Send(Commands.setButnMNFon);
            else
                com.Send(Commands.setButnMNFoff);
        }

        private void SetButnMNFs(bool data)
        {
            if (data)
                com.Send(Commands.setButnMNFsubOn);
            else
                com.Send(Commands.setButnMNFsubOff);
        }

        /// <summary>
        /// The seven listed models use FT2/FT3 and all others use FT0/FT1. SetButnTxSub sends the
        /// opposite command for the same value, so TxSub(true) sends what TxMain(false) sends.
        /// </summary>
        private void SetButnTxMain(bool data)
        {
            switch (RadioModel)
            {
                case "FT10":
                case "FT101":
                case "FT950":
                case "FT991":
                case "FT1200":
                case "FT3000":
                case "FT5000":
                    if (data)
                        com.Send("FT2;");
                    else
                        com.Send("FT3;");
                    break;

                default:
                    if (data)
                        com.Send("FT0;");
                    else
                        com.Send("FT1;");
                    break;
            }

            // TxVFO is emptied after either command, in both this method and SetButnTxSub.
            TxVFO = "";
        }

        /// <summary>
        /// Mirror of SetButnTxMain with the on and off commands swapped.
        /// </summary>
        private void SetButnTxSub(bool data)
        {
            switch (RadioModel)
            {
                case "FT10":
                case "FT101":
                case "FT950":
                case "FT991":
                case "FT1200":
                case "FT3000":
                case "FT5000":
                    if (data)
                        com.Send("FT3;");
                    else
                        com.Send("FT2;");
                    break;

                default:
                    if (data)
                        com.Send("FT1;");
                    else
                        com.Send("FT0;");
                    break;
            }

            TxVFO = "";
        }

        /// <summary>
        /// Only the FT450, FT10, FT101 and FT891 send anything. On the FT450 the value is inverted
        /// when RxVFO is "1": split on then sends FT0, and split off sends FT1.
        /// </summary>
        private void SetButnSplit(bool data)
        {
            switch (RadioModel)
            {
                case "FT450":
                    if (RxVFO == "1")
                        data = !data;

                    if (data)
                        com.Send("FT1;");
                    else
                        com.Send("FT0;");
                    break;

                case "FT10":
                case "FT101":
                case "FT891":
                    if (data)
                        com.Send("ST1;");
                    else
                        com.Send("ST0;");
                    break;
            }
        }

        /// <summary>
        /// Except on the FT450, B's frequency is copied into RadioState first and then sent with
        /// SetFreqA. On the FT450 only VV is sent and RadioState.frequency is left unchanged.
        /// </summary>
        private void SetButnAEqualB()
        {
            if (RadioModel != "FT450")
            {
                RadioState.frequency = RadioState.frequencyB;
                SetFreqA(RadioState.frequency);
                RadioState.FlagDirty("frequency");
            }
            else
            {
                com.Send("VV;");
            }
        }

        /// <summary>
        /// There is no FT450 case: A's frequency is always copied into frequencyB and sent with
        /// SetFreqB.
        /// </summary>
        private void SetButnBEqualA()
        {
            RadioState.frequencyB = RadioState.frequency;
            SetFreqB(RadioState.frequencyB);
            RadioState.FlagDirty("frequencyB");
        }

        private void SetButnLock(bool data)
        {
            if (data)
                com.Send(Commands.SetButnLockOn);
            else
                com.Send(Commands.SetButnLockOff);
        }

        private void SetButnLockB(bool data)
        {
            if (data)
                com.Send(Commands.SetButnLockOnB);
            else
                com.Send(Commands.SetButnLockOffB);
        }

        /// <summary>
        /// BI1 on press and BI0 on release, sent for every model.
        /// </summary>
        private void SetButnBKIN(bool data)
        {
            if (data)
                com.Send("BI1;");
            else
                com.Send("BI0;");
        }

        /// <summary>
        /// The FT10, FT101, FT710, FT991 and FT891 use ZI1/ZI0, and every other model uses CS1/CS0.
        /// </summary>
        private void SetButnSpot(bool data)
        {
            if (RadioModel != "FT10" && RadioModel != "FT101" && RadioModel != "FT710" && RadioModel != "FT991" && RadioModel != "FT891")
            {
                if (data)
                    com.Send("CS1;");
                else
                    com.Send("CS0;");
            }
            else
            {
                if (data)
                    com.Send("ZI1;");
                else
                    com.Send("ZI0;");
            }
        }

        /// <summary>
        /// Command width depends on the model. Example with vfo "0": older models get "CO0001;"
        /// then the query "CO00;". The five listed models get "CO000001;" then "CO00;". The
        /// follow-up query goes through MyComSend rather than com.Send.
        /// </summary>
        private void SetButnCntr(bool data, string vfo)
        {
            if (RadioModel != "FT991" && RadioModel != "FT891" && RadioModel != "FT101" && RadioModel != "FT10" && RadioModel != "FT710")
            {
                if (data)
                    com.Send("CO" + vfo + "001;");
                else
                    com.Send("CO" + vfo + "000;");
                MyComSend("CO00;");
            }
            else
            {
                if (data)
                    com.Send("CO" + vfo + "00001;");
                else
                    com.Send("CO" + vfo + "00000;");
                MyComSend("CO" + vfo + "0;");
            }
        }

        /// <summary>
        /// Example with vfo "0": older models get "CO0002;" then "CO00;". The five listed models
        /// get "CO020001;" then "CO02;". That last query does not include vfo.
        /// </summary>
        private void SetButnApf(bool data, string vfo)
        {
            if (RadioModel != "FT991" && RadioModel != "FT891" && RadioModel != "FT101" && RadioModel != "FT10" && RadioModel != "FT710")
            {
                if (data)
                    com.Send("CO" + vfo + "002;");
                else
                    com.Send("CO" + vfo + "000;");
                MyComSend("CO00;");
            }
            else
            {
                if (data)
                    com.Send("CO" + vfo + "20001;");
                else
                    com.Send("CO" + vfo + "20000;");
                MyComSend("CO02;");
            }
        }

        private void SetButnDvPly(bool data)
        {
            string vfo = "";

            try
            {
                // Takes the fifth character of the "DVS Msg" dropdown. For example, "Msg 3" gives
                // "3" and the press sends "PB03;".
                vfo = RadioState.dropdown["DVS Msg"].Substring(4, 1);
            }
            catch { }

            if (data)
                com.Send("PB0" + vfo + ";");
            else
                com.Send("PB00;");
        }

        private void SetButnTxw(bool data)
        {
            if (data)
                com.Send("TS1;");
            else
                com.Send("TS0;");
        }

        /// <summary>
        /// Acts only while the Lck button is "0". VM;IF; is sent before SC only when V/M is not
        /// already "1" on a press, or not already "0" on a release.
        /// </summary>
        private void SetButnScan(bool data)
        {
            if (RadioState.button["Lck"] == "0")
            {
                if (data)
                {
                    if (RadioState.button["V/M"] != "1")
                        com.Send("VM;IF;");

                    com.Send("SC1;");
                }
                else
                {
                    if (RadioState.button["V/M"] != "0")
                        com.Send("VM;IF;");

                    com.Send("SC0;");
                }
            }
            else
            {
                // With VFO lock on, nothing scan-related is sent. The display shows "LOCKED", with
                // TimerDisplayMessage armed at 5000 ms, and only the FA; query goes out.
                RadioState.FlagInfo("VFO Lock is on. Set Scan ignored by radio driver.");
                TimerDisplayMessage.Change(5000, 5000);
                FreqDisplayedMessage = "LOCKED";
                com.Send("FA;");
            }
        }

        /// <summary>
        /// Same lock guard as SetButnScan. The value is ignored, so any unlocked call sends VM;IF;.
        /// </summary>
        private void SetButnVM(bool data)
        {
            if (RadioState.button["Lck"] == "0")
                com.Send("VM;IF;");
            else
            {
                RadioState.FlagInfo("VFO Lock is on. Set VFO/Memory ignored by radio driver.");
                TimerDisplayMessage.Change(5000, 5000);
                FreqDisplayedMessage = "LOCKED";
                com.Send("FA;");
            }
        }

        /// <summary>
        /// RotatorMoving is cleared right after the stop command, without waiting for a reply. The
        /// RO; query follows.
        /// </summary>
        private void SetButnRotatorStop(bool data)
        {
            com.Send("RO0;");
            RotatorMoving = false;
            com.Send("RO;");
        }
    }
}
