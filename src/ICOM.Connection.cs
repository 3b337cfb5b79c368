/*
 * Opens and configures the serial link to an Icom radio that speaks CI-V, runs a background
 * polling loop, and shuts it all down again. Connect applies the RadioConfig port settings, parses
 * the CI-V address and opens the port. It may power on some models, then reads frequency limits
 * and the model, and confirms the radio answers a frequency read. Only then does it attach the
 * DataReceived handler and start PollingThread, which calls Poll until isRunning goes false.
 * Disconnect clears isRunning, detaches the handler, stops the threads and timers, and closes and
 * nulls the port.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace IXVALIN {
    public partial class ICOM : IDisposable {
        /// <summary>
        /// Applies a named slider value to the radio while holding _sendPollLock, so it cannot
        /// interleave with any other code that takes the same lock.
        /// </summary>
        private void SetSlider(string Name, string Data) {
            lock (_sendPollLock) {
                // Pauses before writing, longer at slow rates: 1200 baud waits 200 ms, 4800 waits
                // 100 ms and 9600 waits 50 ms.
                if (com.BaudRate <= 2400)
                    Thread.Sleep(200);
                else if (com.BaudRate <= 4800)
                    Thread.Sleep(100);
                else
                    Thread.Sleep(50);
                // Discards whatever input is already buffered, so stale bytes are not read as the
                // reply to this write.
                com.ReadExisting();
                // Data must pass Numeric.IsNumeric before any case runs, so every branch can
                // convert it with Numeric.ToInt without further checks.
                if (Numeric.IsNumeric(Data)) {
                    switch (Name) {
                        case "NB Level":
                            // Each hex constant in these cases is the code passed to
                            // SetHex14Slider for that control; the control name goes along with
                            // it.
                            SetHex14Slider(Numeric.ToInt(Data), Name, 0x12);
                            break;
                        case "NR Level":
                            SetHex14Slider(Numeric.ToInt(Data), Name, 0x06);
                            break;
                        case "RF Power":
                            SetHex14Slider(Numeric.ToInt(Data), Name, 0x0A);
                            break;
                        case "Mic Gain":
                            SetHex14Slider(Numeric.ToInt(Data), Name, 0x0B);
                            break;
                        case "CW Speed":
                            break;
                        case "Sidetone":
                            SetSldrSideTone(Numeric.ToInt(Data));
                            break;
                        case "PBT Outside":
                            SetHex14Slider(Numeric.ToInt(Data), Name, 0x08);
                            break;
                        case "PBT Inside":
                            SetHex14Slider(Numeric.ToInt(Data), Name, 0x07);
                            break;
                        case "Comp Level":
                            SetHex14Slider(Numeric.ToInt(Data), Name, 0x0E);
                            break;
                        case "AF Gain":
                            SetHex14Slider(Numeric.ToInt(Data), Name, 0x01);
                            break;
                        case "RF Gain":
                            SetHex14Slider(Numeric.ToInt(Data), Name, 0x02);
                            break;
                        case "Bal":
                            SetHex14Slider(Numeric.ToInt(Data), Name, 0x10);
                            break;
                        case "SQL":
                            SetHex14Slider(Numeric.ToInt(Data), Name, 0x03);
                            break;
                        case "BK-IN Delay":
                            SetHex14Slider(Numeric.ToInt(Data), Name, 0x0F);
                            break;
                        case "Notch":
                            SetHex14Slider(Numeric.ToInt(Data), Name, 0x0D);
                            break;
                        default:
                            // An unrecognized slider name is reported as a warning and nothing is
                            // sent.
                            RadioState.FlagWarning("Invalid slider (" + Name + ") ignored by radio driver.");
                            break;
                    }
                }
                else {
                    // Non-numeric data is rejected for every slider name, including ones the
                    // switch would otherwise ignore.
                    RadioState.FlagWarning("Invalid slider data (" + Data + ") ignored by radio driver.");
                }
            }
        }

        private void SetMessage(string Name, string Data) {
        }

        /// <summary>
        /// Returns false without doing anything when the port object is missing or already open.
        /// After Disconnect sets com to null, this method cannot reconnect until com is set again.
        /// </summary>
        private bool Connect() {
            if (com == null || com.IsOpen)
                return false;
            com.PortName = RadioConfig.SerialPort;
            com.BaudRate = RadioConfig.SerialBaudRate;

            bool CW = RadioConfig.SerialCW;
            bool PTT = RadioConfig.SerialPTT;

            // These four flags are true when a pin on the radio's own port is also assigned to CW
            // or PTT and the radio port equals SerialCWPort.
            bool forDTRonRadioComPortCW = CW && com.PortName == RadioConfig.SerialCWPort && RadioConfig.DTRpinPurposeOnRadioComPort == RadioConfig.PinPurpose.CW;
            bool forDTRonRadioComPortPTT = PTT && com.PortName == RadioConfig.SerialCWPort && RadioConfig.DTRpinPurposeOnRadioComPort == RadioConfig.PinPurpose.PTT;
            bool forRTSonRadioComPortCW = CW && com.PortName == RadioConfig.SerialCWPort && RadioConfig.RTSpinPurposeOnRadioComPort == RadioConfig.PinPurpose.CW;
            bool forRTSonRadioComPortPTT = PTT && com.PortName == RadioConfig.SerialCWPort && RadioConfig.RTSpinPurposeOnRadioComPort == RadioConfig.PinPurpose.PTT;

            // Warns when DTR is driven high for the radio link but is also claimed for keying on
            // the same port.
            if (RadioConfig.SerialDTR && (forDTRonRadioComPortCW || forDTRonRadioComPortPTT)) {
                RadioState.FlagInfo("\nPossible conflict with DTR Pin\n");
            }

            if (RadioConfig.SerialRTS && (forRTSonRadioComPortCW || forRTSonRadioComPortPTT)) {
                RadioState.FlagInfo("\nPossible conflict with RTS Pin\n");
            }

            // Warns when CW and PTT both claim DTR on the same port.
            if (forDTRonRadioComPortCW && forDTRonRadioComPortPTT) {
                RadioState.FlagInfo("\nPossible conflict with DTR Pin\n");
            }

            if (forRTSonRadioComPortCW && forRTSonRadioComPortPTT) {
                RadioState.FlagInfo("\nPossible conflict with RTS Pin\n");
            }

            com.DtrEnable = RadioConfig.SerialDTR;
            com.RtsEnable = RadioConfig.SerialRTS;
            // PTT-by-pin is recorded only when the radio port is also the configured PTT port and
            // the chosen pin name matches exactly.
            DTRPinUsePTT = com.PortName == RadioConfig.SerialPTTPort && RadioConfig.SerialPTT && RadioConfig.SerialPTTPin == "DTR";
            RTSPinUsePTT = com.PortName == RadioConfig.SerialPTTPort && RadioConfig.SerialPTT && RadioConfig.SerialPTTPin == "RTS";
            SerialPtt = RadioConfig.SerialPTT;
            com.Handshake = Handshake.None;
            com.Parity = Parity.None;
            com.StopBits = StopBits.One;

            com.DataBits = 8;
            com.ReadBufferSize = 2048;
            com.WriteBufferSize = 2048;
            // myWait depends on the baud rate: 9600 baud gives 400, and 2400 or slower gives 800.
            if (com.BaudRate > 2400)
                myWait = 400;
            else
                myWait = 800;
            com.ReadTimeout = 1000;
            com.WriteTimeout = 1000;
            com.Encoding = Encoding.ASCII;
            com.DiscardNull = false;
            try {
                // The CI-V address is taken from the first two characters as hex, so "94" yields
                // 0x94. A value shorter than two characters, or one that is not hex, flags an
                // error and fails before the port is opened.
                if (RadioConfig.SerialCIV.Length > 1) {
                    CiVAddress = Convert.ToByte(RadioConfig.SerialCIV.Substring(0, 2), 16);
                }
                else {
                    RadioState.FlagError("Invalid ICOM CIV Address. " + RadioConfig.SerialCIV);
                    return false;
                }
            }
            catch (Exception) {
                RadioState.FlagError("Invalid ICOM CIV Address. " + RadioConfig.SerialCIV);
                return false;
            }

            try {
                // A failure to open the port is reported with the exception text, and Connect
                // returns false.
                if (!com.IsOpen)
                    com.Open();
            }
            catch (Exception ex) {
                RadioState.FlagError("Serial Port Fatal Exception -> " + ex.Message);
                return false;
            }

            com.ReadAllBytes();

            // The condition is true only for the 7100, 7600, 7610, 7850, 7300 or 9700 addresses.
            // For example, 0x94 matches none of them, so the power-on probe is skipped.
            if (!(CiVAddress != Model.Icom7100 && CiVAddress != Model.Icom7600 && CiVAddress != Model.Icom7610 && CiVAddress != Model.Icom7850 && CiVAddress != Model.Icom7300) || CiVAddress == Model.Icom9700) {
                com.ReadAllBytes();
                var resultBytes = com.SendAndRead(SetAddress(Commands.getModel), 15, 800);
                // Zero in both bytes 13 and 14 of the 15-byte model reply is read as a powered-off
                // radio, and Connect tries to turn it on. It fails if that does not work.
                if (resultBytes[14] == 0x00 && resultBytes[13] == 0x00) {
                    RadioState.FlagInfo("Detected radio off. Turning radio on.");
                    if (!TurnOnRadio(true)) {
                        RadioState.FlagInfo("Unable to turn radio on.");
                        return false;
                    }
                }
            }

            com.ReadAllBytes();
            // GetFrequencyLimits runs before GetRadioModel. Models whose case in GetRadioModel
            // sets no limits keep whatever this call produced.
            GetFrequencyLimits();

            com.ReadAllBytes();
            Thread.Sleep(100);
            RadioState.radio = GetRadioModel();

            // test for frequency response
            Thread.Sleep(100);
            // A radio that does not answer a frequency read aborts the connection; the message
            // suggests enabling USB echo back.
            if (!ReadFrequency(true)) {
                RadioState.FlagInfo("Later model Icom with USB CI-V connection, confirm 'CI-V USB ECHO BACK' is Enabled.");
                return false;
            }

            com.ReadAllBytes();
            Thread.Sleep(100);
            InitDriver();
            Thread.Sleep(100);
            com.ReadAllBytes();
            // Split is turned off after InitDriver. Each send is followed by a short sleep and a
            // buffer drain so replies do not pile up.
            com.Send(SetAddress(Commands.setSplitOff));
            Thread.Sleep(100);
            com.ReadAllBytes();

            // Selects the sub VFO here. SetVfoDisplay switches back to main after trying to read
            // VFO B.
            SetButnSubVfo(true);

            AIModeOn();
            // A threshold of 1 raises DataReceived as soon as any byte arrives.
            com.ReceivedBytesThreshold = 1;
            // The flag stops the handler from being subscribed twice across repeated connects.
            // Disconnect clears it when it unsubscribes.
            if (!comDataEventAttached) {
                com.DataReceived += com_DataReceived;
                comDataEventAttached = true;
            }

            Thread.Sleep(50);
            com.ReadAllBytes();

            // SetVfoDisplay runs after the handler is attached, because its retry loop waits for
            // frequencyB to be filled by something other than itself.
            SetVfoDisplay();
            RadioState.isConnected = true;

            iPoll = 0;
            // The polling thread is a background thread, so it will not keep the process alive. It
            // runs until isRunning is false.
            pollRadio = new Thread(PollingThread) { IsBackground = true };
            pollRadio.Start();
            return true;
        }

        /// <summary>
        /// Identifies the radio from the model reply, falling back to the user's CI-V address when
        /// the reply carries no ID. It also sets minFreq and maxFreq for some models.
        /// </summary>
        string GetRadioModel() {
            var resultBytes = com.SendAndRead(SetAddress(Commands.getModel), 15, 800);
            // Zero in byte 13, or 0xFA in byte 11, counts as no ID, and RadioModel is set to
            // CiVAddress instead.
            if (resultBytes[13] == 0x00 || resultBytes[11] == 0xFA) {
                RadioModel = CiVAddress;
                RadioState.FlagInfo("No ID from radio, using CIV address from user to identify radio");
                Thread.Sleep(100);
            }
            else {
                RadioModel = resultBytes[13];
            }

            switch (RadioModel) {
                case Model.Icom746:
                    minFreq = 0x7530;
                    maxFreq = 0xA5F0780;
                    return "Ic-746";
                case Model.Icom746Pro:
                    minFreq = 0x7530;
                    maxFreq = 0xA5F0780;
                    return "Ic-746 Pro";
                case Model.Icom756:
                    return "Ic-756";
                case Model.Icom756Pro:
                    return "Ic-756 Pro";
                case Model.Icom756ProII:
                    return "Ic-756 Pro II";
                case Model.Icom756ProIII:
                    return "Ic-756 Pro III";
                case Model.Icom7000:
                    minFreq = 0x7530;
                    maxFreq = 0x1C03A180;
                    return "Ic-7000";
                case Model.Icom7700:
                    return "Ic-7700";
                case Model.Icom7800:
                    return "Ic-7800";
                case Model.Icom718:
                    return "Ic-718";
                case Model.Icom7850:
                    return "Ic-7850";
                case Model.Icom78:
                    return "Ic-78";
                case Model.Icom7100:
                    minFreq = 0x7530;
                    maxFreq = 0x1C03A180;
                    return "Ic-7100";
                case Model.Icom7300:
                    return "Ic-7300";
                case Model.Icom910:
                    minFreq = 0x8954400;
                    maxFreq = 0x4D7C6D00;
                    return "Ic-910";
                case Model.Icom7200:
                    return "Ic-7200";
                case Model.Icom7600:
                    return "Ic-7600";
                case Model.Icom7610:
                    return "Ic-7610";
                case Model.Icom7410:
                    return "Ic-7410";
                case Model.Icom9100:
                    minFreq = 0x7530;
                    maxFreq = 0x4D7C6D00;
                    return "Ic-9100";
                case Model.Icom9700:
                    minFreq = 0x7530;
                    maxFreq = 0x4D7C6D00;
                    return "Ic-9700";
                case Model.IcomR75:
                    return "Ic-R75";
                case Model.Icom703:
                    return "Ic-703";
                case Model.Icom775:
                    return "Ic-775";
                case Model.Icom765:
                    return "Ic-765";
                case Model.Icom781:
                    return "Ic-781";
                case Model.Icom751A:
                    return "Ic-751A";
                case 0x1E:
                    return "Ic-761";
                case Model.Icom737:
                    return "Ic-737";
                case Model.Icom738:
                    return "Ic-738";
                case Model.Icom735:
                    return "Ic-735";
                case Model.Icom706MkIIG:
                    // These three 706 variants all store Model.Icom706MkIIG in RadioModel, so
                    // later model switches treat them as one radio while the returned names
                    // differ.
                    RadioModel = Model.Icom706MkIIG;
                    minFreq = 0x7530;
                    maxFreq = 0x1C03A180;
                    return "Ic-706MkIIG";
                case 0x48:
                    RadioModel = Model.Icom706MkIIG;
                    minFreq = 0x7530;
                    maxFreq = 0x1C03A180;
                    return "Ic-706/MkII";
                case 0x4E:
                    RadioModel = Model.Icom706MkIIG;
                    minFreq = 0x7530;
                    maxFreq = 0x1C03A180;
                    return "Ic-706MkII";
                case 0x3A:
                    return "Ic-729";
                default:
                    // Unknown models get the same limits as the 7000 and 7100 cases and are named
                    // generically.
                    minFreq = 0x7530;
                    maxFreq = 0x1C03A180;
                    return "Icom Generic";
            }
        }

        /// <summary>
        /// Clears frequencyB, then sends getFreq up to five times, 100 ms apart, until frequencyB
        /// becomes non-empty. iLoop reaches 5 after the fifth send and the loop breaks.
        /// </summary>
        void SetVfoDisplay() {
            RadioState.frequencyB = "";
            if (SetVfoBOkay) {
                int iLoop = 0;
                while (RadioState.frequencyB == "") {
                    com.ReadAllBytes();
                    mySend(Commands.getFreq, "");
                    Thread.Sleep(100);
                    iLoop += 1;
                    if (iLoop > 4) {
                        break;
                    }
                }
                if (RadioState.frequencyB == "")
                    RadioState.FlagInfo("Unable to read VFO B / SUB VFO");
                // Returns to the main VFO after the VFO B read attempt, whether or not it
                // succeeded.
                SetButnMainVfo(true);
            }

            // Check for radio model without separate VFO A and VFO B
            switch (RadioModel) {
                // These models are shown with a Main button lit instead of VFO A.
                case Model.Icom756:
                case Model.Icom756Pro:
                case Model.Icom756ProII:
                case Model.Icom7800:
                case Model.Icom7600:
                case Model.Icom7610:
                case Model.Icom756ProIII:
                case Model.Icom7850:
                    RadioState.button["Main"] = "1";
                    RadioState.FlagDirtyButton("Main");
                    break;
                default:
                    RadioState.button["VFO A"] = "1";
                    RadioState.FlagDirtyButton("VFO A");
                    break;
            }
        }

        /// <summary>
        /// Does nothing unless isRunning is true, so a second call is harmless. Clearing isRunning
        /// first lets PollingThread see the stop request during the 200 ms sleep.
        /// </summary>
        void Disconnect() {
            if (isRunning) {
                isRunning = false;
                if (com != null) {
                    try {
                        if (comDataEventAttached) {
                            comDataEventAttached = false;
                            com.DataReceived -= com_DataReceived;
                        }
                    }
                    catch (Exception) { }
                }

                Thread.Sleep(200);

                try {
                    if (pollRadio != null && pollRadio.IsAlive) {
                        // Each thread gets 200 ms to exit on its own before Abort is called. Its
                        // field is nulled whether or not that succeeds.
                        if (pollRadio != null && !pollRadio.Join(200))
                            if (pollRadio != null)
                                pollRadio.Abort();
                        pollRadio = null;
                    }
                }
                catch (Exception) {
                    pollRadio = null;
                }

                try {
                    if (pollTransitory != null && pollTransitory.IsAlive) {
                        if (pollTransitory != null && !pollTransitory.Join(200))
                            if (pollTransitory != null)
                                pollTransitory.Abort();
                        pollTransitory = null;
                    }
                }
                catch (Exception) {
                    pollTransitory = null;
                }

                try {
                    if (TimerFault != null) {
                        // Each timer is stopped with an infinite due time and period before it is
                        // disposed.
                        TimerFault.Change(-1, -1);
                        TimerFault.Dispose();
                    }

                    if (TimerExternalTune != null) {
                        TimerExternalTune.Change(-1, -1);
                        TimerExternalTune.Dispose();
                    }
                }
                catch (Exception) { }

                TimerFault = null;
                TimerExternalTune = null;

                if (com != null) {
                    try {
                        if (com != null && com.IsOpen)
                            com.Close();
                        // com is nulled even if Close throws, so Connect's null check will refuse
                        // this instance afterwards.
                        com = null;
                    }
                    catch (Exception) {
                        com = null;
                    }
                }

                if (RadioState != null)
                    RadioState.isConnected = false;
            }
        }

        /// <summary>
        /// Works from a local copy of isRunning and re-reads it at several points, so the loop ends
        /// soon after Disconnect clears the flag.
        /// </summary>
        void PollingThread() {
            bool running = isRunning;
            while (running) {
                running = isRunning;
                if (!running)
                    break;

                // turn radio back on if powered off in software
                if (RadioState.button.ContainsKey("PWR") && RadioState.button["PWR"] == "0" && _ignorePoll && isRunning && com != null && com.IsOpen && RadioState != null) {
                    Thread.Sleep(200);
                    // Only the 7100, 7300 and 7610 are probed, under _powerLock. Nonzero bytes 7
                    // and 8 with byte 11 not equal to 0xFA mean the radio answered, and the PWR
                    // button is set back on.
                    if (RadioModel == Model.Icom7100 || RadioModel == Model.Icom7300 || RadioModel == Model.Icom7610) {
                        lock (_powerLock) {
                            com.ReadAllBytes();
                            {
                                var resultBytes = com.SendAndRead(SetAddress(Commands.getModel), 15, 800);
                                if (resultBytes[7] != 0x00 && resultBytes[8] != 0x00 && resultBytes[11] != 0xFA) {
                                    if (RadioState.button["PWR"] == "0")
                                        SetButnPWR(true);
                                }
                            }
                        }
                    }
                    else {
                        // Other models just wait about one second in 100 ms steps, checking
                        // isRunning each step so shutdown is not delayed.
                        for(int i = 0; isRunning && i<10; ++i) {
                            Thread.Sleep(100);
                        }
                    }
                }

                if (!_ignorePoll) {
                    if (RadioState != null && RadioSetState != null && com != null && com.IsOpen) {
                        // If no data has arrived for more than 5 seconds, a warning is flagged.
                        // LastDataReceived is reset so the warning repeats at most every 5
                        // seconds.
                        if (DateTime.Now - LastDataReceived > TimeSpan.FromSeconds(5)) {
                            RadioState.FlagWarning("Radio not responding. Check radio connection. Power Off ?");
                            LastDataReceived = DateTime.Now;
                            // The frequency is set to "PWROFF", and PWR is cleared, only on the
                            // first such timeout. Later timeouts repeat only the warning.
                            if (RadioState.frequency != "PWROFF") {
                                RadioState.frequency = "PWROFF";
                                RadioState.FlagDirty("frequency");
                                if (RadioState.HasButton("PWR") && RadioState.button["PWR"] == "1") {
                                    RadioState.button["PWR"] = "0";
                                    RadioState.FlagDirtyButton("PWR");
                                }
                            }
                        }

                        try {
                            // A Poll exception is reported with the current iPoll value and the
                            // loop keeps going.
                            Poll();
                        }
                        catch (Exception ex) {
                            RadioState.FlagError("Unable to Poll Radio, iPoll: " + iPoll.ToString() + " | Exception: " + ex.Message);
                        }

                        Thread.Sleep(50);
                    }
                    else {
                        // A missing state object or a closed port ends the thread instead of
                        // spinning.
                        running = false;
                    }
                }

                if (running)
                    running = isRunning;
            } // end while running
            // Clears the thread reference on exit, so Disconnect skips joining a thread that has
            // already finished.
            pollRadio = null;
        }
    }
}
