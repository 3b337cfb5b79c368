/*
 * Translates UI button, dropdown and slider actions into Icom CI-V frames on the serial link, and
 * turns reply bytes into the strings kept in RadioState. The Parse methods read fixed byte offsets
 * from a reply and return a string plus a success flag. The Set methods build a frame of two 0xFE
 * bytes, CiVAddress, 0xE0, command bytes and a closing 0xFD, send it through com, mostly check the
 * reply with LookForNoGood, then update RadioState and flag the changed entries dirty. Shared
 * fields such as CurrentVFO, FrontMicDisabled, _ignorePoll and comDataEventAttached tie the
 * methods together, and each fault message set here also arms TimerFault. Order matters in several
 * places: scanning is stopped before keying or tuning, the data event handler is detached before
 * synchronous power-on reads, and Lock blocks VFO and tune changes.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace IXVALIN {
    public partial class ICOM : IDisposable {

        /// <summary>
        /// Decodes the antenna tuner status from byte 6 of a reply into "0" or "1". A null or
        /// too-short array throws inside the try and yields "0" with false, so only the return
        /// value tells a parse failure from a real zero.
        /// </summary>
        private bool ParseAntTuner(byte[] data, out string answer) {
            try {
                int result = data[6];
                // Map 0 (Off) -> 0, 1 (On) -> 1, 2 (In Progress) -> 1.
                if (result == 2) { result = 1; }
                answer = result.ToString();
                return true;
            } catch {
                answer = "0";
                return false;
            }
        }

        /// <summary>
        /// Returns byte 6 as a decimal string, so 0x01 becomes "1". Other values pass through
        /// unchanged, e.g. 0x10 yields "16". Failure returns "0" and false, as in ParseAntTuner.
        /// </summary>
        private bool ParseXFCButn(byte[] data, out string answer) {
            try {
                answer = data[6].ToString();
                return true;
            } catch {
                answer = "0";
                return false;
            }
        }

        /// <summary>
        /// Reads a two-byte level from bytes 6 and 7 and returns it as four hex digits, rescaled
        /// for some ranges. The control name is also recorded in Controls, which SetButnTXd and
        /// SetFrontMicrophone later test for "databutton".
        /// </summary>
        private bool ParseHex14Slider(byte[] data, string controlname, out string answer) {
            // Used to track controls in case this is a desiredly called command in response to UI client xelement tag.
            if (!Controls.Contains(controlname)) { Controls += controlname + " "; }

            // Controls is one space-separated string and Contains is a substring test, so a name
            // is appended only when it does not already occur anywhere in that string.
            try {
                // Each byte becomes two hex digits, so bytes 0x01 and 0x28 give "0128".
                // SetButnPBTClear writes the PBT sliders back in this same four-digit form.
                answer = data[6].ToString("X2");
                answer += data[7].ToString("X2");

                // Special case, some (not all) radios have a step of 2 for cw speed
                if (RadioState.GetItemByKey(RadioState.range[controlname], 1) == "100") {
                    answer = Convert.ToInt32((Numeric.ToDouble(answer) / 2.55)).ToString();
                }

                return true;
            } catch {
                answer = "0";
                return false;
            }
        }

        /// <summary>
        /// Decodes the sidetone level. Its two bytes sit at offsets 7–8 for the first group of
        /// models and at 8–9 for the second group. Any model in neither group returns "" and false
        /// without reading the data.
        /// </summary>
        private bool ParseSidetone(byte[] data, out string answer) {
            try {
                switch (RadioModel) {
                    case Model.Icom756ProII: // 7000
                    case Model.Icom746Pro: // 910H
                    case Model.Icom756ProIII:
                        answer = data[7].ToString("X2");
                        answer += data[8].ToString("X2");
                        break;
                    case Model.Icom7800: // 746
                    case Model.Icom7000: // 2000
                    case Model.Icom7700: // 9800
                    case Model.Icom7200: // 7200
                    case Model.Icom7600: // 7600
                    case Model.Icom9100: // 9100
                    case Model.Icom7410: // 7410
                    case Model.Icom7100: // 7100
                    case Model.Icom7850: // 7850
                    case Model.Icom7300: // 7300
                    case Model.Icom7610: // 7610
                    case Model.Icom9700: // 9700
                        answer = data[8].ToString("X2");
                        answer += data[9].ToString("X2");
                        break;
                    default:
                        answer = "";
                        return false;
                }
                // Both groups get the same division by 2.55 as ParseHex14Slider, e.g. "0255"
                // becomes 100. Here it is applied for every supported model, not only for ranges
                // whose entry is "100".
                answer = Convert.ToInt32((Numeric.ToDouble(answer) / 2.55)).ToString();
                return true;
            } catch {
                answer = "0";
                return false;
            }
        }

        /// <summary>
        /// Accepts a frequency string only when it is numeric and lies within minFreq..maxFreq
        /// inclusive. SetFreq and ReadFrequency both use this gate. TurnOnRadio fills in
        /// 30000..470000000 when minFreq is still 0.
        /// </summary>
        private bool IsSafeFrequency(string data) {
            // IC 471 Mhz (0xA600B1204700) will crash IC7000 but is fine on other models.
            // We can be conservative and just ignore grossly out of band frequencies.
            var _freq = Numeric.ToInt(data);
            if (Numeric.IsNumeric(data) == true && _freq <= maxFreq && _freq >= minFreq) { return true; }
            return false;
        }

        /// <summary>
        /// Polls the radio for its frequency up to five times. It stops early on the first answer
        /// that passes IsSafeFrequency, or when isRunning goes false. On success it stores the
        /// digits in RadioState.frequency and flags it dirty; otherwise it raises an error and
        /// returns false. TurnOnRadio uses this as its check that the radio came up.
        /// </summary>
        private bool ReadFrequency(bool SurpressMessage = true) {
            var answer = "";
            var count = 0;

            while (count < 5 && isRunning) {
                // Reading and discarding whatever is buffered before the request keeps the fixed
                // offsets below aligned with the reply to this request.
                com.ReadAllBytes();
                // Asks for 17 bytes within 800 ms. The frequency bytes are taken from index 11
                // upward.
                var data = com.SendAndRead(SetAddress(Commands.getFreq), 17, 800);
                answer = "";

                // There seem to be two responses from IC-7200, ..
                if (data[16] == 0xFD) {
                    // When byte 16 is 0xFD the reply carries five frequency bytes (11–15),
                    // otherwise four (11–14). The bytes are walked from the highest index down
                    // because the least significant pair comes first. For example, bytes 11..15 =
                    // 00 50 07 14 00 give "0014075000".
                    for (int i = 15; i >= 11; i--) answer += (data[i].ToString("X2"));
                } else {
                    // Four-byte form: bytes 11..14 = 00 40 07 07 read as "07074000".
                    for (int i = 14; i >= 11; i--) answer += (data[i].ToString("X2"));
                }

                // Remove leading 0's
                answer = answer.TrimStart('0');

                // After trimming, "0014075000" becomes "14075000". If that lies within
                // minFreq..maxFreq, the loop exits at once without the one-second sleep.
                if (IsSafeFrequency(answer)) { break; }
                count++;

                // Progress messages appear only when the caller passes SurpressMessage false, as
                // SetButnPWR does through TurnOnRadio(false).
                if (!SurpressMessage) RadioState.FlagInfo("Attempting to read frequency. Attempt number: " + count.ToString());
                // Each failed attempt waits one second. Five failures therefore cost about five
                // seconds plus the time each SendAndRead takes.
                Thread.Sleep(1000);
            }

            // The answer is rechecked because the loop also ends after five failures or when
            // isRunning is false. In those cases answer holds the last unusable reading.
            if (IsSafeFrequency(answer) == false) {
                RadioState.FlagError("Unable to Parse Frequency: " + answer);
                return false;
            } else if (answer == "") {
                RadioState.FlagError("Read blank Frequency");
                return false;
            } else {
                // Only this branch changes RadioState.frequency; both failure branches leave the
                // previous value in place.
                RadioState.frequency = answer;
                RadioState.FlagDirty("frequency");
                return true;
            }
        }

        /// <summary>
        /// Picks an RF Power level from the frequency in Hz. 60 m (strictly between 5200000 and
        /// 5405000) gets 13, 30 m (10100000–10150000) gets 22, 20 m (14000000–14150000) gets 23,
        /// and everything else 33. Each branch sends SetHex14Slider and updates the slider state
        /// only when the stored value differs, so repeated calls on the same band send nothing.
        /// </summary>
        private void SetBandPower(string _frequency) {
            var inbandFreq = false;

            // Determine if we're in a IARU band to automatically adjust RF Power
            var freq = Numeric.ToInt(_frequency);
            if (freq > 5200000 && freq < 5405000) {
                // 60M - 13 watts
                if (RadioState.slider["RF Power"] != "13") {
                    SetHex14Slider(13, "RF Power", 10);
                    RadioState.slider["RF Power"] = "13";
                    RadioState.FlagDirtySlider("RF Power");
                }
                // For example, 14074000 takes the 20 m branch, while 14150001 falls through to the
                // default 33 because that range's upper bound, 14150000, is inclusive.
                inbandFreq = true;
            } else if (freq >= 10100000 && freq <= 10150000) {
                // 30M - 22 watts
                if (RadioState.slider["RF Power"] != "22") {
                    SetHex14Slider(22, "RF Power", 10);
                    RadioState.slider["RF Power"] = "22";
                    RadioState.FlagDirtySlider("RF Power");
                }
                inbandFreq = true;
            } else if (freq >= 14000000 && freq <= 14150000) {
                // 20M - 23 watts;
                if (RadioState.slider["RF Power"] != "23") {
                    SetHex14Slider(23, "RF Power", 10);
                    RadioState.slider["RF Power"] = "23";
                    RadioState.FlagDirtySlider("RF Power");
                }
                inbandFreq = true;
            }

            // Otherwise all other freqs are 33 watts 
            if (!inbandFreq && RadioState.slider["RF Power"] != "33") {
                SetHex14Slider(33, "RF Power", 10);
                RadioState.slider["RF Power"] = "33";
                RadioState.FlagDirtySlider("RF Power");
            }
        }

        /// <summary>
        /// Writes a frequency to the radio as a frame with command byte 0. For a few models it then
        /// forces Repeater Shift to Simplex below 29 MHz. Values failing IsSafeFrequency are not
        /// sent and only produce a warning.
        /// </summary>
        private void SetFreq(string data) {
            // IC 471 Mhz (0xA600B1204700) will crash IC7000 but is fine on other models.
            // We can be conservative and just ignore grossly out of band frequencies.
            if (IsSafeFrequency(data) == true) {
                // This model takes four frequency bytes (eight digits); all other models take five
                // (ten digits).
                if (RadioModel == Model.Icom735) {     // 4 bytes for freq
                    // Padding to eight digits and reversing puts the least significant digit pair
                    // first. If StringToBCD packs two digits per byte, "7074000" becomes 07 07 40
                    // 00 and is sent as 00 40 07 07, the order ReadFrequency undoes.
                    var val = StringToBCD(data.PadLeft(8, '0'));
                    Array.Reverse(val);

                    // Frame layout: two 0xFE bytes, CiVAddress, 0xE0, command 0, the frequency
                    // bytes from offset 5, and 0xFD last. Send is used, so no reply is read or
                    // checked here.
                    var output = new byte[10];
                    output[0] = 0xFE; output[1] = 0xFE;
                    output[2] = CiVAddress;
                    output[3] = 0xE0;
                    output[4] = 0;
                    Array.Copy(val, 0, output, 5, 4);
                    output[9] = 0xFD;
                    com.Send(output);
                } else {                    // 5 bytes (all others radio models)
                    // Twelve digits pad to six bytes, and after the reverse only the first five,
                    // the ten low-order digits, are copied. For example, "14074000" becomes
                    // 000014074000 and is sent as 00 40 07 14 00.
                    var val = StringToBCD(data.PadLeft(12, '0'));
                    Array.Reverse(val);

                    var output = new byte[11];
                    output[0] = 0xFE; output[1] = 0xFE;
                    output[2] = CiVAddress;
                    output[3] = 0xE0;
                    output[4] = 0x00;
                    Array.Copy(val, 0, output, 5, 5);
                    output[10] = 0xFD;

                    // We need to ensure we're in SPLIT mode or simplex mode based on frequency          	
                    com.Send(output);
                }

                if (RadioModel == Model.Icom706MkIIG || RadioModel == Model.Icom7000 || RadioModel == Model.Icom746Pro || RadioModel == Model.Icom7100 || RadioModel == Model.Icom910) {
                    // Leading zeros are stripped before comparing against 29000000 Hz, matching
                    // the unpadded form ReadFrequency stores.
                    data = data.TrimStart('0');
                    if (Numeric.ToInt(data) < 29000000 && RadioState.dropdown["Repeater Shift"] != "Simplex") {
                        // The frame is 7 bytes and 13 are read: the frame length plus six, the
                        // sizing TurnOnRadio spells out as Length + 6. Repeater Shift is set to
                        // Simplex whatever LookForNoGood reports.
                        byte[] results = com.SendAndRead(new byte[] { 0xFE, 0xFE, CiVAddress, 0xe0, 0x0F, 0x10, 0xFD }, 13);
                        LookForNoGood(results, "shift");
                        RadioState.dropdown["Repeater Shift"] = "Simplex";
                        RadioState.FlagDirtyDropdown("Repeater Shift");
                    }
                }
            } else {
                // The warning repeats the rejected value; nothing is sent to the radio.
                RadioState.FlagWarning("Invalid frequency (" + data + ") ignored by radio driver.");
            }

        }

        /// <summary>
        /// Sends a one-byte on/off setting under command byte 0x16 with the given sub-command. The
        /// 0xFF at index 6 is always overwritten with 1 or 0 before sending. It reads 14 bytes, the
        /// 8-byte frame plus six, and reports a bad reply under the given name.
        /// </summary>
        private void SetHex16Buttton(bool data, string name, byte command) {
            byte[] btn = { 0xFE, 0xFE, CiVAddress, 0xE0, 0x16, command, 0xFF, 0xFD };
            if (data == true) { btn[6] = 1; } else { btn[6] = 0; }
            byte[] reply = com.SendAndRead(btn, 14, myWait);
            LookForNoGood(reply, name);
        }

        /// <summary>
        /// Keys or unkeys the transmitter. Scan is stopped before keying, and a TXd session is
        /// closed when unkeying. The TX-on command is sent only while the Test button reads "0";
        /// any other call, including a key request during Test, sends TX off.
        /// </summary>
        private void SetButnTX(bool data) {
            TxError = false;
            // We should not allow TX if SCAN is on
            if (RadioState.button["Scan"] == "1" & data == true) {
                SetButnScan(false, "Scan");
                RadioState.button["Scan"] = "0";
                RadioState.FlagDirtyButton("Scan");
            }

            // Reset Front MIC USB Disabled, if needed
            if (Numeric.ToBool(RadioState.button["TXd"]) && FrontMicDisabled && data == false) {
                // This path runs only for an unkey while TXd shows on and the front microphone is
                // still disabled. It clears TXd in the UI and restores the microphone input before
                // the TX-off command goes out.
                RadioState.button["TXd"] = "0";
                RadioState.FlagDirtyButton("TXd");
                SetFrontMicrophone();
            }

            byte[] reply;
            if (data == true && RadioState.button["Test"] == "0") {
                // TxFromClient records whether the latest request keyed the radio; any unkey or
                // refused key leaves it false.
                TxFromClient = true;
                reply = com.SendAndRead(SetAddress(Commands.setButnTXOn), 14, myWait);
            } else {
                TxFromClient = false;
                reply = com.SendAndRead(SetAddress(Commands.setButnTXOff), 14, myWait);
            }
            LookForNoGood(reply, "TX");
        }

        /// <summary>
        /// Keys after first sending a model-specific USB-on command. Unlisted models fall back to
        /// the Data-on command when the client has a Data button and Controls holds "databutton";
        /// otherwise the request is refused with a message and nothing is keyed. FrontMicDisabled
        /// records that SetFrontMicrophone must undo the switch on unkey.
        /// </summary>
        private void SetButnTXd(bool data) {
            if (data == true && RadioState.button["Test"] == "0") {
                var DataMode = RadioState.button.ContainsKey("Data") && Controls.Contains("databutton") && RadioState.button["Data"] == "1";
                switch (RadioModel) {
                    case Model.Icom7100: // 7100
                        com.SendAndRead(SetAddress(Commands.Set7100UsbOn), 16, myWait);
                        break;
                    case Model.Icom7200: // 7200
                        // Read lengths differ per command: 15 bytes here, 16 for the other listed
                        // models, and 14 for the Data-on fallback.
                        com.SendAndRead(SetAddress(Commands.Set7200UsbOn), 15, myWait);
                        break;
                    case Model.Icom7300: // 7300
                        com.SendAndRead(SetAddress(Commands.Set7300UsbOn), 16, myWait);
                        break;
                    case Model.Icom7600: // 7600
                        com.SendAndRead(SetAddress(Commands.Set7600UsbOn), 16, myWait);
                        break;
                    case Model.Icom7610: // 7610
                        com.SendAndRead(SetAddress(Commands.Set7610UsbOn), 16, myWait);
                        break;
                    case Model.Icom7410: // 7410
                        com.SendAndRead(SetAddress(Commands.Set7410UsbOn), 16, myWait);
                        break;
                    case Model.Icom7850: // 7850
                        com.SendAndRead(SetAddress(Commands.Set7850UsbOn), 16, myWait);
                        break;
                    case Model.Icom9100: // 9100
                        com.SendAndRead(SetAddress(Commands.Set9100UsbOn), 16, myWait);
                        break;
                    case Model.Icom9700: // 9700
                        com.SendAndRead(SetAddress(Commands.Set9700UsbOn), 16, myWait);
                        break;
                    default:
                        if (RadioState.button.ContainsKey("Data") && Controls.Contains("databutton")) com.SendAndRead(SetAddress(Commands.SetDataOn), 14, myWait);
                        else { RadioState.FlagInfo(RadioState.radio + " does not support the 'TXd' button. Use the 'TX' button"); return; }
                        break;
                }
                // Set only after a USB or Data command has gone out; the refusal path has already
                // returned and left TX untouched.
                FrontMicDisabled = true;
            } else {
                // Any unkey, or a key request blocked by Test, first restores the front microphone
                // if an earlier TXd left it disabled.
                if (FrontMicDisabled) SetFrontMicrophone();
            }

            // SetButnTX does the actual keying and applies its own Scan and Test checks. The TX
            // button state is then mirrored to the requested value.
            SetButnTX(data);
            RadioState.button["TX"] = Numeric.FromBool(data);
            RadioState.FlagDirtyButton("TX");
        }

        /// <summary>
        /// Reverses SetButnTXd's switch with the matching USB-off command, or Data-off on other
        /// models. FrontMicDisabled is cleared only after a command is sent, so the
        /// unsupported-model path leaves it set.
        /// </summary>
        private void SetFrontMicrophone() {
            switch (RadioModel) {
                case Model.Icom7100: // 7100
                    com.SendAndRead(SetAddress(Commands.Set7100UsbOff), 16, myWait);
                    break;
                case Model.Icom7200: // 7200
                    com.SendAndRead(SetAddress(Commands.Set7200UsbOff), 15, myWait);
                    break;
                case Model.Icom7300: // 7300
                    com.SendAndRead(SetAddress(Commands.Set7300UsbOff), 16, myWait);
                    break;
                case Model.Icom7600: // 7600
                    com.SendAndRead(SetAddress(Commands.Set7600UsbOff), 16, myWait);
                    break;
                case Model.Icom7610: // 7610
                    com.SendAndRead(SetAddress(Commands.Set7610UsbOff), 16, myWait);
                    break;
                case Model.Icom7410: // 7410
                    com.SendAndRead(SetAddress(Commands.Set7410UsbOff), 16, myWait);
                    break;
                case Model.Icom7850: // 7850
                    com.SendAndRead(SetAddress(Commands.Set7850UsbOff), 16, myWait);
                    break;
                case Model.Icom9100: // 9100
                    com.SendAndRead(SetAddress(Commands.Set9100UsbOff), 16, myWait);
                    break;
                case Model.Icom9700: // 9700
                    com.SendAndRead(SetAddress(Commands.Set9700UsbOff), 16, myWait);
                    break;
                default:
                    if (RadioState.button.ContainsKey("Data") && Controls.Contains("databutton")) com.SendAndRead(SetAddress(Commands.SetDataOff), 14, myWait);
                    else { RadioState.FlagInfo(RadioState.radio + " does not support the 'TXd' button. Use the 'TX' button"); return; }
                    break;
            }
            FrontMicDisabled = false;
        }

        /// <summary>
        /// Turns the radio on or off, but only when the PWR button exists and the requested state
        /// differs from the stored one. A request matching the current state raises "PWR BTN
        /// fault." instead.
        /// </summary>
        private void SetButnPWR(bool data) {
            // All power changes are serialized on _powerLock. The finally block calls
            // Monitor.Exit on every way out, including the early return after a failed power-on.
            Monitor.Enter(_powerLock);
            try {
            if (RadioState.button.ContainsKey("PWR")) {
                if (data == true && RadioState.button["PWR"] == "0") {              // Turn Radio On
                    // Remove Event thread while turning on or else reads/writes will conflict in Com reader.
                    if (comDataEventAttached) {
                        comDataEventAttached = false;
                        // With the handler detached, the synchronous reads in TurnOnRadio and
                        // ReadFrequency receive the radio's replies directly.
                        com.DataReceived -= com_DataReceived;
                    }

                    RadioState.FlagInfo("Turning Radio On.");
                    FreqDisplayError = "";
                    // "PWR ON" is shown while the power-on sequence runs; it sleeps at least seven
                    // seconds. The lock is held throughout, so any other power call waits that
                    // long.
                    RadioState.frequency = "PWR ON";
                    RadioState.FlagDirty("frequency");
                    Thread.Sleep(200);

                    // Passing false lets ReadFrequency show its per-attempt progress messages.
                    if (!TurnOnRadio(false)) {
                        RadioState.FlagInfo("Unable to Parse Frequency after power on.");
                        RadioState.button["PWR"] = "0";
                        RadioState.FlagDirtyButton("PWR");
                        RadioState.frequency = "PWROFF";
                        FreqDisplayError = "PWROFF";
                        RadioState.FlagDirty("frequency");
                        RadioState.message["Faults"] = "ERR PWR On.";
                        RadioState.FlagDirtyMessage("Faults");
                        // TimerFault is armed with FaultTime as both due time and period. The data
                        // handler stays detached on this failure path.
                        TimerFault.Change(FaultTime, FaultTime);

                        return;
                    }

                    // Turn the com event handler back on
                    if (!comDataEventAttached) {
                        // Reattaching only after a successful frequency read keeps the event
                        // handler from consuming the bytes that read needs.
                        com.DataReceived += com_DataReceived;
                        comDataEventAttached = true;
                    }
                    FreqDisplayError = "";
                    RadioState.FlagInfo("Done.");
                    RadioState.button["PWR"] = "1";
                    RadioState.FlagDirtyButton("PWR");
                    // Clearing _ignorePoll and refreshing LastDataReceived resume polling from a
                    // fresh timestamp. The getFreq request through mySend then asks for the
                    // current frequency again.
                    _ignorePoll = false;
                    LastDataReceived = DateTime.Now;
                    mySend(SetAddress(Commands.getFreq), "");

                } else if (data == false && RadioState.button["PWR"] == "1") {      // Turn Radio Off
                    // _ignorePoll is set before anything is sent, so polling stops for the whole
                    // shutdown.
                    _ignorePoll = true;
                    RadioState.FlagInfo("Turning Radio Off");

                    // Need to remove the data reader thread so it doesn't mess
                    // with out frequency display board.
                    if (comDataEventAttached) {
                        comDataEventAttached = false;
                        com.DataReceived -= com_DataReceived;
                    }
                    // Buffered input is read and discarded after detaching, before the
                    // model-specific power-off frame goes out with Send. No reply is awaited, and
                    // PWR is set to "0" regardless.
                    com.ReadAllBytes();

                    if (RadioModel == Model.Icom7600) com.Send(SetAddress(Commands.SetPWROff7600));
                    else if (RadioModel == Model.Icom7850 || RadioModel == Model.Icom7700) com.Send(SetAddress(Commands.SetPWROff7850));
                    else com.Send(SetAddress(Commands.SetPWROff7100));

                    RadioState.button["PWR"] = "0";
                    RadioState.FlagDirtyButton("PWR");
                    FreqDisplayError = "PWROFF";
                    RadioState.frequency = "PWROFF";
                    RadioState.FlagDirty("frequency");
                } else {
                    RadioState.message["Faults"] = "PWR BTN fault.";
                    RadioState.FlagDirtyMessage("Faults");
                    TimerFault.Change(FaultTime, FaultTime);
                }
            }
            } finally {
                Monitor.Exit(_powerLock);
            }
        }

        /// <summary>
        /// Sends a power-on sequence chosen by CiVAddress and waits seven seconds. It then makes
        /// sure a frequency range exists and reports whether ReadFrequency gets a valid frequency,
        /// setting RadioState.isConnected on success. The seven-second wait happens even when no
        /// branch sends anything.
        /// </summary>
        private bool TurnOnRadio(bool SurpressMessage = true) {
            var count = 0;
            if (CiVAddress == Model.Icom7100 || CiVAddress == Model.Icom7300 || CiVAddress == Model.Icom7610 || CiVAddress == Model.Icom9700) {
                // We don't have DTR so we send 254,254,254,254... and pray that one transmits after radio detects the baud rate.
                switch (com.BaudRate) {
                    // The count of 0xFE bytes grows with port speed: 2 at 300 baud, 13 at 9600,
                    // 150 at 115200, and 25 for any rate not listed.
                    case 300:
                        count = 2;
                        break;
                    case 1200:
                        count = 3;
                        break;
                    case 4800:
                        count = 7;
                        break;
                    case 9600:
                        count = 13;
                        break;
                    case 19200:
                        count = 25;
                        break;
                    case 38400:
                        count = 50;
                        break;
                    case 57600:
                        count = 75;
                        break;
                    case 115200:
                        count = 150;
                        break;
                    default:
                        count = 25;
                        break;
                }
                // At 19200 baud, for example, this builds an array of 25 bytes, all 0xFE.
                var trickbytes = Enumerable.Repeat<byte>(0xFE, count).ToArray();

                com.ReadAllBytes();
                com.Send(trickbytes);
                // Expects the power-on frame's length plus six bytes within one second. The reply
                // itself is not checked.
                com.SendAndRead(SetAddress(Commands.SetPWROn7100), (Commands.SetPWROn7100.Length + 6), 1000);
            } else if (CiVAddress == Model.Icom7600) com.SendAndRead(SetAddress(Commands.SetPWROn7600), (Commands.SetPWROn7600.Length + 6), 1000);
            else if (CiVAddress == Model.Icom7850 || CiVAddress == Model.Icom7700) com.SendAndRead(SetAddress(Commands.SetPWROn7850), (Commands.SetPWROn7850.Length + 6), 1000);

            // Some radios start sending CI-V immediate while others wait (7000)
            // Alternatively we can press the RADIO START and send 7 x 0xFE's.
            Thread.Sleep(7000);

            // Ensure minFreq and maxFreq is set
            if (minFreq == 0) {
                // A zero minFreq means no range has been set yet. This fallback of 30000 to
                // 470000000 Hz gives IsSafeFrequency a real window for the readings that follow.
                minFreq = 30000;
                maxFreq = 470000000;
            }

            // ReadFrequency adds up to five more attempts, one second apart, after the
            // seven-second wait.
            if (ReadFrequency(SurpressMessage)) {
                RadioState.isConnected = true;
                return true;
            } else {
                return false;
            }
        }

        /// <summary>
        /// Forces the transmitter off. The models with a USB command unkey through
        /// SetButnTXd(false) when the front microphone is disabled, so it gets restored; all others
        /// just send TX off. The TX and TXd button states are then reset to "0" where they differ.
        /// </summary>
        private void SetButnTest() {
            // Our Test button turns off all radio transmissions including TUNE button
            switch (RadioModel) {
                case Model.Icom7200: // 7200
                case Model.Icom7600: // 7600
                case Model.Icom9100: // 9100
                case Model.Icom7410: // 7410
                case Model.Icom7100: // 7100
                case Model.Icom7850: // 7850
                case Model.Icom7300: // 7300
                case Model.Icom7610: // 7610
                case Model.Icom9700: // 9700
                    if (FrontMicDisabled) SetButnTXd(false);
                    else SetButnTX(false);

                    // Reset ALSO the UI radio state.. will go out of sync because TUNE cancel pushes turn.
                    // It can happen other ways such as Stop pushing these values off.. so.. make sure they sync.	            
                    if (RadioState.button["TXd"] != "0") {
                        RadioState.button["TXd"] = "0";
                        RadioState.FlagDirtyButton("TXd");
                    }
                    break;
                default:
                    SetButnTX(false);
                    break;
            }

            // Reset ALSO the UI radio state.. will go out of sync because TUNE cancel pushes turn.
            // It can happen other ways such as Stop pushing these values off.. so.. make sure they sync.
            if (RadioState.button["TX"] != "0") {
                RadioState.button["TX"] = "0";
                RadioState.FlagDirtyButton("TX");
            }
        }

        /// <summary>
        /// Starts or ends a manual tune. Start saves RF Power and Mode, sets power to 30 and mode
        /// to RTTY, keys TX and arms TimerExternalTune every 30 seconds. Any other call, including
        /// a start while Test is active, ends the tune and restores the saved values.
        /// </summary>
        private void SetButnMTune(bool data) {
            if (data == true && RadioState.button["Test"] == "0") {
                RadioState.FlagInfo("Manual Tune started");
                _orgTunePower = RadioState.slider["RF Power"];
                _orgTuneMode = RadioState.dropdown["Mode"];

                SetHex14Slider(30, "RF Power", 10);
                SetDpdwMode("RTTY");

                _isMTuning = true;
                _lastHighSwr = DateTime.Now;
                SetButnTX(true);
                TimerExternalTune.Change(TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
            } else {
                _isMTuning = false;
                SetButnTX(false);
                RadioState.button["TX"] = "0";
                RadioState.FlagDirtyButton("TX");
                RadioState.button["TXd"] = "0";
                RadioState.FlagDirtyButton("TXd");
                Thread.Sleep(100);

                // The restored values are the ones saved by the most recent start. Passing
                // Timeout.Infinite for both arguments stops the timer.
                SetHex14Slider(Numeric.ToInt(_orgTunePower), "RF Power", 10);
                RadioState.FlagDirtySlider("RF Power");
                SetDpdwMode(_orgTuneMode);
                RadioState.FlagDirtyDropdown("Mode");
                RadioState.FlagInfo("Manual Tune finished");
                TimerExternalTune.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Sends the tune command unless Lock is on, stopping Scan first; turning the button off
        /// sends nothing. Above 60 MHz _isTuning is cleared and a fault is shown, although the
        /// command has already been sent. Below 60 MHz _isTuning becomes true only if LookForNoGood
        /// finds no failure.
        /// </summary>
        private void SetButnTune(bool data) {
            if (!Numeric.ToBool(RadioState.button["Lock"])) {
                // We should not allow TUNE if SCAN is on
                if (RadioState.button["Scan"] == "1" & data == true) {
                    SetButnScan(false, "Scan");
                    RadioState.button["Scan"] = "0";
                    RadioState.FlagDirtyButton("Scan");
                }

                if (data == true && RadioState.button["Test"] == "0") {
                    byte[] reply;
                    reply = com.SendAndRead(SetAddress(Commands.setButnTune), 14, myWait);

                    // IC 7300 will not allow TUNE above 60Mhz, watch for this.
                    // Behavior will simply show TN status lights red
                    if (GetCurrentFrequency() < 60000000) {
                        if (LookForNoGood(reply, "Tune") == false) { _isTuning = true; }
                    } else {
                        _isTuning = false;
                        RadioState.message["Faults"] = "Invalid > 60 Mhz";
                        RadioState.FlagDirtyMessage("Faults");
                        TimerFault.Change(FaultTime, FaultTime);
                    }
                }
            } else {
                // With Lock on nothing is sent. The display switches to "LOCKED", and the fault
                // timer is armed only when that text is not already shown.
                RadioState.FlagInfo("Lock is on. Tune button ignored by radio driver.");
                if (RadioState.frequency != "LOCKED") {             // Only timer if there is a change needed
                    TimerFault.Change(FaultTime, FaultTime);
                    FreqDisplayError = "LOCKED";
                    RadioState.frequency = "LOCKED";
                    RadioState.FlagDirty("frequency");
                }
            }
        }

        /// <summary>
        /// Sends ATU on or off. Below 60 MHz the reply is checked; above it the reply is ignored
        /// and "Invalid &gt; 60 Mhz" is shown instead.
        /// </summary>
        private void SetButnATU(bool data) {
            byte[] reply;
            if (data == true) reply = com.SendAndRead(SetAddress(Commands.setButnATUon), 14, myWait);
            else reply = com.SendAndRead(SetAddress(Commands.setButnATUoff), 14, myWait);

            // IC 7300 will not allow TUNE above 60Mhz, watch for this.
            // Behavior will simply show TN status lights red
            if (GetCurrentFrequency() < 60000000) LookForNoGood(reply, "Antenna Tuner Off/On");
            else {
                RadioState.message["Faults"] = "Invalid > 60 Mhz";
                RadioState.FlagDirtyMessage("Faults");
                TimerFault.Change(FaultTime, FaultTime);
            }
        }

        /// <summary>
        /// DualWatchOn follows the request even if LookForNoGood reports a failure.
        /// </summary>
        private void SetButnDW(bool data) {
            byte[] reply;
            if (data == true) {
                reply = com.SendAndRead(SetAddress(Commands.setDWOn), 13, myWait);
                DualWatchOn = true;
            } else {
                reply = com.SendAndRead(SetAddress(Commands.setDWOff), 13, myWait);
                DualWatchOn = false;
            }
            LookForNoGood(reply, "Dual Watch");
        }

        /// <summary>
        /// Changes no local state; only the radio's reply is checked.
        /// </summary>
        private void SetButnSplit(bool data) {
            byte[] reply;
            if (data == true) reply = com.SendAndRead(SetAddress(Commands.setSplitOn), 13, myWait);
            else reply = com.SendAndRead(SetAddress(Commands.setSplitOff), 13, myWait);
            LookForNoGood(reply, "Split");
        }

        /// <summary>
        /// Copies the active VFO's frequency and mode to the other VFO, then reselects the starting
        /// VFO. The first group of models switches with select-main/select-sub commands, and all
        /// others with VFO A/B commands. With Lock on, only the LOCKED display is shown.
        /// </summary>
        private void SetButnEqlVfo(bool data) {
            if (RadioState.button["Lock"] == "0") {
                switch (RadioModel) {
                    case Model.Icom756:  // 756PR
                    case Model.Icom756Pro:  // 756PROII
                    case Model.Icom756ProII: // 7000
                    case Model.Icom7800: // 746
                    case Model.Icom756ProIII:
                    case Model.Icom7600: // IC-7600:
                    case Model.Icom7850: // 7850/9.850:
                    case Model.Icom7610: // 7610
                        if (CurrentVFO == "A") {
                            // Mode is read before switching, so the copy carries the source VFO's
                            // mode. SetFreq and SetDropdown run while the sub side is selected,
                            // and main is selected again afterwards.
                            var dropdowndata = RadioState.dropdown["Mode"];
                            RadioState.frequencyB = RadioState.frequency;
                            com.SendAndRead(SetAddress(Commands.setSelectSub), 13, myWait);
                            CurrentVFO = "B";
                            SetFreq(RadioState.frequency);
                            RadioState.FlagDirty("frequencyB");
                            SetDropdown("Mode", dropdowndata);
                            com.SendAndRead(SetAddress(Commands.setSelectMain), 13, myWait);
                            CurrentVFO = "A";
                        } else {
                            // Mirror of the branch above: B's frequency and mode go to A, and the
                            // sub side is reselected at the end.
                            var dropdowndata = RadioState.dropdown["Mode"];
                            RadioState.frequency = RadioState.frequencyB;
                            com.SendAndRead(SetAddress(Commands.setSelectMain), 13, myWait);
                            CurrentVFO = "A";
                            SetFreq(RadioState.frequencyB);
                            RadioState.FlagDirty("frequency");
                            SetDropdown("Mode", dropdowndata);
                            com.SendAndRead(SetAddress(Commands.setSelectSub), 13, myWait);
                            CurrentVFO = "B";
                        }
                        break;
                    default:
                        // Same sequence as above, using the VFO A/B commands instead of main/sub
                        // selection.
                        if (CurrentVFO == "A") {
                            var dropdowndata = RadioState.dropdown["Mode"];
                            RadioState.frequencyB = RadioState.frequency;
                            com.SendAndRead(SetAddress(Commands.setVfoB), 13, myWait);
                            CurrentVFO = "B";
                            SetFreq(RadioState.frequency);
                            RadioState.FlagDirty("frequencyB");
                            SetDropdown("Mode", dropdowndata);
                            com.SendAndRead(SetAddress(Commands.setVfoA), 13, myWait);
                            CurrentVFO = "A";
                        } else {
                            var dropdowndata = RadioState.dropdown["Mode"];
                            RadioState.frequency = RadioState.frequencyB;
                            com.SendAndRead(SetAddress(Commands.setVfoA), 13, myWait);
                            CurrentVFO = "A";
                            SetFreq(RadioState.frequencyB);
                            RadioState.FlagDirty("frequency");
                            SetDropdown("Mode", dropdowndata);
                            com.SendAndRead(SetAddress(Commands.setVfoB), 13, myWait);
                            CurrentVFO = "B";
                        }
                        break;
                }
            } else {
                if (RadioState.frequency != "LOCKED") {         // Only timer if there is a change needed
                    TimerFault.Change(FaultTime, FaultTime);
                    FreqDisplayError = "LOCKED";
                    RadioState.frequency = "LOCKED";
                    RadioState.FlagDirty("frequency");
                }
            }
        }

        /// <summary>
        /// Swaps frequency and frequencyB in state and flags both before sending the exchange
        /// command. The swap stands even if LookForNoGood reports a failure.
        /// </summary>
        private void SetButnExchVfo(bool data) {
            if (RadioState.button["Lock"] == "0") {
                var tempfreq = RadioState.frequency;
                RadioState.frequency = RadioState.frequencyB;
                RadioState.frequencyB = tempfreq;
                RadioState.FlagDirty("frequency");
                RadioState.FlagDirty("frequencyB");
                byte[] reply = com.SendAndRead(SetAddress(Commands.setExchgVfo), 13, myWait);
                LookForNoGood(reply, "Exchange VFO");
            } else {
                if (RadioState.frequency != "LOCKED") {         // Only timer if there is a change needed
                    TimerFault.Change(FaultTime, FaultTime);
                    FreqDisplayError = "LOCKED";
                    RadioState.frequency = "LOCKED";
                    RadioState.FlagDirty("frequency");
                }
            }
        }

        /// <summary>
        /// Selects VFO A, or main on the models using select-main; CurrentVFO becomes "A" whatever
        /// the reply says. SetButnScan calls this before scanning.
        /// </summary>
        private void SetButnMainVfo(bool data) {
            if (RadioState.button["Lock"] == "0") {
                switch (RadioModel) {
                    default:
                        // Only the default path discards buffered input before sending.
                        com.ReadAllBytes();
                        byte[] reply = com.SendAndRead(SetAddress(Commands.setVfoA), 13, myWait);
                        LookForNoGood(reply, "Set VFO A");
                        CurrentVFO = "A";
                        break;
                    case Model.Icom756:  // 756PR
                    case Model.Icom756Pro:  // 756PROII
                    case Model.Icom756ProII: // 7000
                    case Model.Icom7800: // 746
                    case Model.Icom756ProIII:
                    case Model.Icom7600: // IC-7600:
                    case Model.Icom7850: // 7850/9.850:
                    case Model.Icom7610: // 7610
                        byte[] reply1 = com.SendAndRead(SetAddress(Commands.setSelectMain), 13, myWait);
                        CurrentVFO = "A";
                        LookForNoGood(reply1, "Set Main VFO");
                        break;
                }
            } else {
                if (RadioState.frequency != "LOCKED") {         // Only timer if there is a change needed
                    TimerFault.Change(FaultTime, FaultTime);
                    FreqDisplayError = "LOCKED";
                    RadioState.frequency = "LOCKED";
                    RadioState.FlagDirty("frequency");
                }
            }
        }

        /// <summary>
        /// Unlike SetButnMainVfo, CurrentVFO becomes "B" only on a good reply. A failure falls back
        /// to "A" and sets SetVfoBOkay false.
        /// </summary>
        private void SetButnSubVfo(bool data) {
            if (RadioState.button["Lock"] == "0") {
                switch (RadioModel) {
                    default:
                        byte[] reply = com.SendAndRead(SetAddress(Commands.setVfoB), 13, myWait);
                        if (LookForNoGood(reply, "Set VFO B") == false) {
                            CurrentVFO = "B";
                            SetVfoBOkay = true;
                        } else {
                            CurrentVFO = "A";           // fault condition. set back to VFO A
                            SetVfoBOkay = false;
                        }
                        break;
                    case Model.Icom756:  // 756PR
                    case Model.Icom756Pro:  // 756PROII
                    case Model.Icom756ProII: // 7000
                    case Model.Icom7800: // 746
                    case Model.Icom756ProIII:
                    case Model.Icom7600: // IC-7600:
                    case Model.Icom7850: // 7850/9.850:
                    case Model.Icom7610: // 7610
                        byte[] reply1 = com.SendAndRead(SetAddress(Commands.setSelectSub), 13, myWait);
                        if (LookForNoGood(reply1, "Set Sub VFO") == false) {
                            CurrentVFO = "B";
                            SetVfoBOkay = true;
                        } else {
                            CurrentVFO = "A";           // fault condition. set back to VFO A
                            SetVfoBOkay = false;
                        }
                        break;
                }
            }
            else {
                if (RadioState.frequency != "LOCKED") {         // Only timer if there is a change needed
                    TimerFault.Change(FaultTime, FaultTime);
                    FreqDisplayError = "LOCKED";
                    RadioState.frequency = "LOCKED";
                    RadioState.FlagDirty("frequency");
                }
            }
        }

        /// <summary>
        /// Resets both passband tuning sliders; FM mode is refused with a fault message. Otherwise
        /// the level 0x01 0x28 is sent with sub-command 0x07, or 0x01 0x89 for a Wide CW filter on
        /// the 756ProIII and 7600. Except in AM, the same level is sent again with 0x08.
        /// </summary>
        private void SetButnPBTClear(bool data) {
            if (RadioState.dropdown["Mode"].Contains("FM")) {
                RadioState.FlagInfo("PassBand Tuning not applicable in FM mode");
                RadioState.message["Faults"] = "PBT N/A FM Mode";
                RadioState.FlagDirtyMessage("Faults");
                TimerFault.Change(FaultTime, FaultTime);
                return;
            }
            // A 9-byte frame, read back as 15 bytes, the frame length plus six. Bytes 6 and 7 hold
            // the level, which the state stores as four hex digits such as "0128", the form
            // ParseHex14Slider produces.
            var command = new byte[] { 0xFE, 0xFE, CiVAddress, 0xE0, 0x14, 0x07, 0x01, 0x28, 0xFD };

            // Special case for CW and FILTER WIDE
            var answer = "0128";
            if (RadioState.dropdown["Mode"].Contains("CW") && RadioState.dropdown["Filter"].Contains("Wide")) {
                switch (RadioModel) {
                    case Model.Icom756ProIII:
                    case Model.Icom7600: // IC-7600
                        command[7] = 0x89;
                        answer = "0189";
                        break;
                    default:
                        command[7] = 0x28;
                        answer = "0128";
                        break;
                }
            }


            var reply = com.SendAndRead(command, 15, myWait);

            // Send a second for PBT INSIDE if needed
            if (!RadioState.dropdown["Mode"].Contains("AM")) {
                // Only command[5] changes, so the second frame reuses the same level bytes. The
                // 100 ms pause separates the two sends.
                command[5] = 0x08;
                Thread.Sleep(100);
                reply = com.SendAndRead(command, 15, myWait);
            }


            // Both sliders are set to the same four-digit value. LookForNoGood checks only the
            // last reply received.
            RadioState.slider["PBT Inside"] = answer;
            RadioState.slider["PBT Outside"] = answer;
            RadioState.FlagDirtySlider("PBT Inside");
            RadioState.FlagDirtySlider("PBT Outside");
            LookForNoGood(reply, "PBT Clear");
        }

        /// <summary>
        /// Starts or stops scanning with plain Send calls, so no reply is checked and the Scanning
        /// status simply follows the request. Starting selects VFO A first if needed, then sends
        /// scan-on followed by a 0x0E frame. Stopping sends three frames in the order shown.
        /// </summary>
        private void SetButnScan(bool data, string name) {
            var BYTE_SCAN_ON = new byte[] { 0xFE, 0xFE, CiVAddress, 0xE0, 0x08, 0xFD };
            var BYTE_SCAN_SMART_ON = new byte[] { 0xFE, 0xFE, CiVAddress, 0xE0, 0x0E, 0x22, 0xFD };
            var BYTE_SCAN_SMART_OFF = new byte[] { 0xFE, 0xFE, CiVAddress, 0xE0, 0x0E, 0x00, 0xFD };
            var BYTE_SCAN_OFF = new byte[] { 0xFE, 0xFE, CiVAddress, 0xE0, 0x07, 0xFD };
            var BYTE_SCAN_EXIT = new byte[] { 0xFE, 0xFE, CiVAddress, 0xE0, 0x0A, 0xFD };

            if (data == true) {
                // While scanning, we must always be in VFOA ?
                if (CurrentVFO != "A") SetButnMainVfo(true);
                com.Send(BYTE_SCAN_ON);     // The radio will send..    0xFE, 0xFE, 0xE0, CiVAddress, 0xFB, 0xFD
                com.Send(BYTE_SCAN_SMART_ON);
                RadioState.status["Scanning"] = "1";
                RadioState.FlagDirtyStatus("Scanning");
            } else {
                com.Send(BYTE_SCAN_SMART_OFF);
                com.Send(BYTE_SCAN_EXIT);
                com.Send(BYTE_SCAN_OFF);
                RadioState.status["Scanning"] = "0";
                RadioState.FlagDirtyStatus("Scanning");
            }
        }

        /// <summary>
        /// The 0x01 at index 6 is replaced with 1 or 0 before sending. It reads 14 bytes, the
        /// 8-byte frame plus six.
        /// </summary>
        private void SetButnData(bool data) {
            byte[] datamode = new byte[] { 0xFE, 0xFE, CiVAddress, 0xE0, 0x1A, 0x06, 0x01, 0xFD };
            datamode[6] = (byte)(data == true ? 1 : 0);
            byte[] reply = com.SendAndRead(datamode, 14, myWait);
            LookForNoGood(reply, "Data Mode");
        }

        /// <summary>
        /// Same pattern as SetButnData, using command 0x1C 0x02. The 0xFF placeholder is always
        /// replaced.
        /// </summary>
        private void SetButnXFC(bool data) {
            byte[] xfcmode = new byte[] { 0xFE, 0xFE, CiVAddress, 0xE0, 0x1C, 0x02, 0xFF, 0xFD };
            xfcmode[6] = (byte)(data == true ? 1 : 0);
            byte[] reply = com.SendAndRead(xfcmode, 14, myWait);
            LookForNoGood(reply, "XFC");
        }

        /// <summary>
        /// Maps the labels Off, Wide, Med and Nar to 0–3 in byte 6. Any other label returns without
        /// sending anything.
        /// </summary>
        private void SetDpdwAPF(string data) {
            byte[] apf = new byte[] { 0xFE, 0xFE, CiVAddress, 0xE0, 0x16, 0x32, 0xFF, 0xFD };
            switch (data) {
                case "Off":
                    apf[6] = 0x00;
                    break;
                case "Wide":
                    apf[6] = 0x01;
                    break;
                case "Med":
                    apf[6] = 0x02;
                    break;
                case "Nar":
                    apf[6] = 0x03;
                    break;
                default:
                    return;
            }
            byte[] reply = com.SendAndRead(apf, 14, myWait);
            LookForNoGood(reply, "APF");
        }

        /// <summary>
        /// The first group of models accepts "Off" or "On"; the rest accept "Off", "#1" or "#2".
        /// Any unrecognized label becomes 0x00, so "#2" on a model in the first group turns the
        /// preamp off.
        /// </summary>
        private void SetDpdwPreAmp(string data) {
            byte[] preamp = new byte[] { 0xFE, 0xFE, CiVAddress, 0xE0, 0x16, 0x02, 0xFF, 0xFD };

            // Some radios only have 1 PreAmp.
            switch (RadioModel) {
                case Model.Icom706MkIIG:
                case Model.Icom718:
                case Model.Icom910:
                case Model.Icom78:
                case Model.Icom703:
                case Model.Icom7000:
                case Model.Icom7200: // 7200
                case Model.Icom9700: // 9700
                    if (data == "Off") { preamp[6] = 0x00; }
                    else if (data == "On") { preamp[6] = 0x01; }
                    else { preamp[6] = 0x00; }
                    break;
                default:
                    if (data == "Off") { preamp[6] = 0x00; }
                    else if (data == "#1") { preamp[6] = 0x01; }
                    else if (data == "#2") { preamp[6] = 0x02; }
                    else { preamp[6] = 0x00; }
                    break;
            }

            // We cannot have PreAmp #2 on the 7100 when frequency is > 60 MHz
            if (RadioModel == Model.Icom7100 && GetCurrentFrequency() > 60000000 && data == "#2") {
                // On the 7100 above 60 MHz a "#2" request is refused with a fault message and no
                // frame is sent. Lower frequencies and other settings go through normally.
                RadioState.FlagInfo("PreAmp #2 not applicable above 60 Mhz");
                RadioState.message["Faults"] = "N/A > 60 Mhz";
                RadioState.FlagDirtyMessage("Faults");
                TimerFault.Change(FaultTime, FaultTime);
            } else {
                byte[] reply = com.SendAndRead(preamp, 14, myWait);
                LookForNoGood(reply, "Select Pre Amp");
            }
        }
    }
}
