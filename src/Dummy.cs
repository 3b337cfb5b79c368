/*
 * Simulates a radio driver by filling a RadioData snapshot with invented controls and values and
 * then pushing changes into it on background threads. The constructor loads the defaults and
 * starts a watcher thread. The watcher applies requests written into RadioSetState (connect,
 * close, frequency, buttons, dropdowns, sliders) to RadioState and flags each changed item dirty.
 * Connect starts a polling thread that steps through a fixed start-up sequence and then repeats a
 * random emulation step. The Emulation and E-Type dropdowns choose how fast values change and
 * which kinds change. Both loops read the same isRunning flag, so Close ends the watcher as well
 * as the polling loop.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace IXVALIN
{
    /// <summary>
    /// Fake radio driver whose two threads share the RadioState and RadioSetState objects and the
    /// emulation fields below.
    /// </summary>
    public class Dummy
    {
        /// <summary>
        /// Watcher thread that copies requested changes from _radioSetState into _radioState; it is
        /// replaced each time CheckForDirtySetState runs.
        /// </summary>
        private Thread pollingSetChangesThread;
        /// <summary>
        /// Loop condition for both the watcher and the polling thread; Connect sets it and Close
        /// clears it.
        /// </summary>
        private volatile bool isRunning = false;
        /// <summary>
        /// Current state reported to the consumer; every change here is followed by a FlagDirty
        /// call so the consumer can tell what moved.
        /// </summary>
        private volatile RadioData _radioState = new RadioData();
        public RadioData RadioState { get { return _radioState; } }

        /// <summary>
        /// Inbound requests; code outside this class writes here, and the watcher thread consumes
        /// and clears them.
        /// </summary>
        private volatile RadioData _radioSetState = new RadioData();
        public RadioData RadioSetState { get { return _radioSetState; } }

        /// <summary>
        /// Step counter for Poll: 0 to 6 are one-time start-up steps, 7 is the repeating emulation
        /// step, and anything higher is sent back to 7.
        /// </summary>
        private int iPoll = 0;

        /// <summary>
        /// Raw reading for the first S-meter, stepped by 25 toward 255 and back; the Dir flag holds
        /// the current direction (true means rising).
        /// </summary>
        private int _raw_Smeter = 10;
        private Boolean _raw_SmeterDir = true;
        /// <summary>
        /// Raw reading for the second S-meter, stepped by 10 between 0 and 100.
        /// </summary>
        private int _raw_SmeterB = 10;
        private Boolean _raw_SmeterBDir = true;

        /// <summary>
        /// Per-kind emulation switches; these starting values only hold for the first emulation
        /// pass, because ThrottleEmulationSpeed resets them from the E-Type dropdown right
        /// afterwards.
        /// </summary>
        private bool _emulate = true;
        private bool _emulateFrequency = false;
        private bool _emulateFrequencyB = true;
        private bool _emulateSmeter = true;
        private bool _emulateSmeterB = true;
        private bool _emulateButtons = false;
        private bool _emulateDropdowns = false;
        private bool _emulateSliders = false;
        private bool _emulateMessages = true;
        private bool _emulateStatuses = true;
        /// <summary>
        /// Milliseconds slept between polls and before each emulated change; 400 matches the
        /// default "Normal" Emulation setting.
        /// </summary>
        private int _emulateThrottle = 400;

        public Dummy(RadioConfig config)
        {
            // isRunning must be true before the watcher starts, or its while loop would exit at
            // once.
            isRunning = true;
            // Defaults are loaded before the watcher runs, so any request it applies finds the
            // button, dropdown and slider entries already present.
            InitDriver();
            CheckForDirtySetState();
        }

        #region Dirty Set State
        /// <summary>
        /// Starts the watcher loop, ending any earlier watcher thread first.
        /// </summary>
        private void CheckForDirtySetState()
        {
            if (pollingSetChangesThread != null)
            {
                if (pollingSetChangesThread.IsAlive)
                {
                    pollingSetChangesThread.Abort();
                }
            }

            // The watcher handles one kind of request per pass, in priority order: connect, then
            // close, then dirty fields. It sleeps only when nothing is pending, so a backlog is
            // drained without delay.
            pollingSetChangesThread = new Thread(() => {
                while (isRunning)
                {
                    if (_radioSetState.connect)
                    {
                        // The flag is cleared before Connect runs so the same request does not
                        // start a second polling thread on the next pass.
                        _radioSetState.connect = false;
                        Connect();
                    }
                    else if (_radioSetState.close)
                    {
                        _radioSetState.close = false;
                        // Close clears isRunning, which this loop also tests, so the watcher exits
                        // after this pass.
                        Close();
                    }
                    else if (_radioSetState.IsDirty)
                    {
                        // Each dirty category name leads to a copy of the matching values; names
                        // not listed below are ignored but still cleared by ClearDirty.
                        List<string> dirty = _radioSetState.GetDirty();
                        for (int i = 0; i < dirty.Count; i++)
                        {
                            if (dirty[i] == "frequency") {
                                _radioState.frequency = _radioSetState.frequency;
                                _radioState.FlagDirty("frequency");
                            }
                            else if (dirty[i] == "button")
                            {
                                // Buttons are applied one by one; the VFO and A=B keys get extra
                                // handling before the plain value copy at the end of the loop
                                // body.
                                List<string> dirtyButtons = _radioSetState.GetDirtyButtons();
                                for (int r = 0; r < dirtyButtons.Count; r++)
                                {
                                    // Selecting or deselecting VFO A sets VFO B to the opposite
                                    // state. Both branches exchange frequency and frequencyB; for
                                    // example, 7000000 and 145000000 become 145000000 and 7000000,
                                    // so the active VFO's frequency always sits in frequency.
                                    if (dirtyButtons[r] == "VFO A")
                                    {
                                        if (_radioSetState.button[dirtyButtons[r]] == "1")
                                        {
                                            _radioState.button["VFO B"] = "0";
                                            string frequencyB = _radioState.frequencyB;
                                            _radioState.frequencyB = _radioState.frequency;
                                            _radioState.frequency = frequencyB;
                                        }
                                        else
                                        {
                                            _radioState.button["VFO B"] = "1";
                                            string frequency = _radioState.frequency;
                                            _radioState.frequency = _radioState.frequencyB;
                                            _radioState.frequencyB = frequency;
                                        }

                                        _radioState.FlagDirty("frequency");
                                        _radioState.FlagDirty("frequencyB");

                                        _radioState.FlagDirtyButton("VFO B");
                                    }

                                    // Mirror of the VFO A case: VFO A gets the opposite state and
                                    // the two frequencies are exchanged.
                                    if (dirtyButtons[r] == "VFO B")
                                    {
                                        if (_radioSetState.button[dirtyButtons[r]] == "1")
                                        {
                                            _radioState.button["VFO A"] = "0";
                                            string frequency = _radioState.frequency;
                                            _radioState.frequency = _radioState.frequencyB;
                                            _radioState.frequencyB = frequency;
                                        }
                                        else
                                        {
                                            _radioState.button["VFO A"] = "1";
                                            string frequencyB = _radioState.frequencyB;
                                            _radioState.frequencyB = _radioState.frequency;
                                            _radioState.frequency = frequencyB;
                                        }

                                        _radioState.FlagDirty("frequency");
                                        _radioState.FlagDirty("frequencyB");

                                        _radioState.FlagDirtyButton("VFO A");
                                    }

                                    // Copies frequencyB into frequency and resets the request to
                                    // "0", so the copy on the next line also stores "0" and the
                                    // button acts as a one-shot press.
                                    if (dirtyButtons[r] == "A=B")
                                    {
                                        _radioState.frequency = _radioState.frequencyB;
                                        _radioState.FlagDirty("frequency");
                                        _radioSetState.button[dirtyButtons[r]] = "0";
                                    }

                                    // Every requested button value, including VFO A and VFO B
                                    // themselves, ends up in the reported state and is flagged for
                                    // the consumer.
                                    _radioState.button[dirtyButtons[r]] = _radioSetState.button[dirtyButtons[r]];
                                    _radioState.FlagDirtyButton(dirtyButtons[r]);
                                }
                            }
                            else if (dirty[i] == "dropdown")
                            {
                                List<string> dirtyDropdowns = _radioSetState.GetDirtyDropdowns();
                                for (int r = 0; r < dirtyDropdowns.Count; r++)
                                {
                                    // Requested dropdown values are copied as is. Setting
                                    // Emulation or E-Type here changes the emulation at the end of
                                    // the next emulation pass.
                                    _radioState.dropdown[dirtyDropdowns[r]] = _radioSetState.dropdown[dirtyDropdowns[r]];
                                    _radioState.FlagDirtyDropdown(dirtyDropdowns[r]);
                                }
                            }
                            else if (dirty[i] == "slider")
                            {
                                List<string> dirtySliders = _radioSetState.GetDirtySliders();
                                for (int r = 0; r < dirtySliders.Count; r++)
                                {
                                    // Slider values are copied without checking them against the
                                    // slider's range.
                                    _radioState.slider[dirtySliders[r]] = _radioSetState.slider[dirtySliders[r]];
                                    _radioState.FlagDirtySlider(dirtySliders[r]);
                                }
                            }
                        }
                        // Cleared only after every dirty category has been processed, so changes
                        // flagged during processing are dropped with the rest.
                        _radioSetState.ClearDirty();
                    }
                    else
                    {
                        // 100 ms idle wait between checks when no request is pending.
                        Thread.Sleep(100);
                    }
                }
            });
            pollingSetChangesThread.IsBackground = true;
            pollingSetChangesThread.Start();
        }
        #endregion

        #region Driver IPollable Interface

        /// <summary>
        /// Resets the step counter so a new connection replays the full start-up sequence before
        /// emulation resumes.
        /// </summary>
        public void Connect()
        {
            isRunning = true;
            iPoll = 0;
            // Each call starts a new background polling thread; the thread ends once isRunning
            // turns false.
            Thread pollingThread = new Thread(() => { PollingThread(); });
            pollingThread.IsBackground = true;
            pollingThread.Start();
        }

        /// <summary>
        /// Reports disconnected and stops both loops through isRunning.
        /// </summary>
        public void Close()
        {
            isRunning = false;
            iPoll = 0;
            _radioState.isConnected = false;
        }

        #endregion

        #region Thread

        /// <summary>
        /// Runs one Poll step, then waits _emulateThrottle ms, until isRunning is cleared. The
        /// throttle is read on every pass, so speed changes take effect on the next wait.
        /// </summary>
        void PollingThread()
        {
            while (isRunning)
            {
                Poll();
                Thread.Sleep(_emulateThrottle);
            }
            // Also marks the radio disconnected when the loop ends through isRunning.
            Close();
        }

        #endregion

        #region Lifetime

        /// <summary>
        /// Fills _radioState with the dummy's identity and control definitions. Each
        /// comma-separated name list is expanded into its dictionaries by AddItemsToList, and then
        /// each entry gets a starting value.
        /// </summary>
        private void InitDriver()
        {
            _radioState.id = "Dummy Radio";
            _radioState.version = "1.3.5";

            _radioState.radio = "Dummy";
            // These names are the keys that the watcher, Poll step 3 and EmulateButtons use; keep
            // all of them in step when adding a button.
            _radioState.buttons = "TX,ATT,DEN,DCS,NB,NR,Notch,Pre,Proc,TEN,TSQ,A=B,VFO A,VFO B";
            _radioState.AddItemsToList(_radioState.buttons, _radioState.button);
            _radioState.button["TX"] = "0";
            _radioState.button["ATT"] = "0";
            _radioState.button["DEN"] = "0";
            _radioState.button["DCS"] = "0";
            _radioState.button["NB"] = "0";
            _radioState.button["NR"] = "0";
            _radioState.button["Notch"] = "0";
            _radioState.button["Pre"] = "0";
            _radioState.button["Proc"] = "0";
            _radioState.button["TEN"] = "0";
            _radioState.button["TSQ"] = "0";
            // VFO A starts selected and VFO B not, matching the opposite-state rule the watcher
            // keeps.
            _radioState.button["VFO A"] = "1";
            _radioState.button["VFO B"] = "0";
            _radioState.button["A=B"] = "0";

            // dropdown holds the selected value and list holds the comma-separated choices, so
            // each selection should be one of its list entries.
            _radioState.dropdowns = "Mode,Filter,Emulation,E-Type,CTCSS,DCS,Extra";
            _radioState.AddItemsToList(_radioState.dropdowns, _radioState.dropdown);
            _radioState.AddItemsToList(_radioState.dropdowns, _radioState.list);
            _radioState.dropdown["Mode"] = "USB";
            _radioState.dropdown["Filter"] = "6k";
            // Normal and Smeters Only set a 400 ms throttle and emulation of both S-meters alone,
            // once ThrottleEmulationSpeed first runs.
            _radioState.dropdown["Emulation"] = "Normal";
            _radioState.dropdown["E-Type"] = "Smeters Only";
            _radioState.dropdown["CTCSS"] = "110.9 Hz";
            _radioState.dropdown["DCS"] = "156";
            _radioState.dropdown["Extra"] = "1";
            _radioState.list["Mode"] = "AM,FM,USB,LSB,CW,PKT,RTTY";
            _radioState.list["Filter"] = "1k,2k,3k,6k,15k,50k,230k";
            _radioState.list["Emulation"] = "Faster,Fast,Normal,Slow,Slower,Off";
            _radioState.list["E-Type"] = "All,Both VFOs,Normal,Smeters Only,Frequency,FrequencyB,Smeter,SmeterB,Buttons,Dropdowns,Messages,Sliders,Statuses";
            _radioState.list["CTCSS"] = Radio.ListCTCSS;
            _radioState.list["DCS"] = Radio.ListDCS;
            _radioState.list["Extra"] = "1,2,3,4,5,6";

            // slider holds the current value and range holds "min,max,..." text; EmulateSliders
            // reads only the first two fields.
            _radioState.sliders = "AF Gain,Speech,Squelch,Power,Mic Gain";
            _radioState.AddItemsToList(_radioState.sliders, _radioState.slider);
            _radioState.AddItemsToList(_radioState.sliders, _radioState.range);
            _radioState.slider["AF Gain"] = "0";
            _radioState.slider["Speech"] = "0";
            _radioState.slider["Squelch"] = "0";
            _radioState.slider["Power"] = "1";
            _radioState.slider["Mic Gain"] = "0";
            _radioState.range["AF Gain"] = "0,100,0 %";
            _radioState.range["Speech"] = "0,50,M2 %";
            _radioState.range["Squelch"] = "0,1000,D10 %";
            _radioState.range["Power"] = "1,5000,0 W";
            _radioState.range["Mic Gain"] = "0,15,A5 dB";

            // Message texts start empty and are later filled by EmulateMessages.
            _radioState.messages = "CW,PSK31,RTTY";
            _radioState.AddItemsToList(_radioState.messages, _radioState.message);
            _radioState.message["CW"] = "";
            _radioState.message["PSK31"] = "";
            _radioState.message["RTTY"] = "";

            _radioState.statuses = "Signal,High SWR,Split,Scanning,LED1,LED2,LED3";
            _radioState.AddItemsToList(_radioState.statuses, _radioState.status);
            // Statuses are stored as "True" or "False" text, the form EmulateStatuses writes back.
            _radioState.status["Signal"] = "False";
            _radioState.status["High SWR"] = "False";
            _radioState.status["Split"] = "False";
            _radioState.status["Scanning"] = "False";
            _radioState.status["LED1"] = "False";
            _radioState.status["LED2"] = "False";
            _radioState.status["LED3"] = "False";
        }

        #endregion

        #region Poll

        /// <summary>
        /// Performs one step of the start-up sequence or the emulation cycle, chosen by iPoll. Each
        /// call advances iPoll by one at the end.
        /// </summary>
        private void Poll()
        {
            // A new Random is created on every call and passed to the Emulate helpers.
            Random random = new Random();
            string sByte = "";
            int number = 0;

            switch (iPoll)
            {
                // Steps 0 and 1 flag identity and the control name lists, so the consumer learns
                // the layout before any values arrive.
                case 0:
                    _radioState.FlagDirty("id");
                    _radioState.FlagDirty("version");
                    break;
                case 1:
                    _radioState.FlagDirty("radio");
                    _radioState.FlagDirty("buttons");
                    _radioState.FlagDirty("dropdowns");
                    _radioState.FlagDirty("sliders");
                    _radioState.FlagDirty("messages");
                    _radioState.FlagDirty("statuses");
                    break;
                case 2:
                    // Next excludes its upper bound, so frequency falls in 100000..55999999 and
                    // frequencyB in 56000000..469999999.
                    number = random.Next(100000, 56000000);
                    _radioState.frequency = number.ToString();
                    number = random.Next(56000000, 470000000);
                    _radioState.frequencyB = number.ToString();
                    sByte = "30";
                    // S-meter text is built as "converted,raw,max"; both meters start with raw 30
                    // out of 255.
                    _radioState.smeter = Radio.SmeterRawToStr(System.Convert.ToInt32(sByte), 255) + "," + sByte + ",255";
                    sByte = "30";
                    _radioState.smeterB = Radio.SmeterRawToStr(System.Convert.ToInt32(sByte), 255) + "," + sByte + ",255";
                    _radioState.FlagDirty("frequency");
                    _radioState.FlagDirty("frequencyB");
                    _radioState.FlagDirty("smeter");
                    _radioState.FlagDirty("smeterB");
                    break;
                // Steps 3 to 5 flag the starting values already set by InitDriver; they change
                // nothing.
                case 3:
                    _radioState.FlagDirtyButton("TX");
                    _radioState.FlagDirtyButton("ATT");
                    _radioState.FlagDirtyButton("DEN");
                    _radioState.FlagDirtyButton("DCS");
                    _radioState.FlagDirtyButton("NB");
                    _radioState.FlagDirtyButton("NR");
                    _radioState.FlagDirtyButton("Notch");
                    _radioState.FlagDirtyButton("Pre");
                    _radioState.FlagDirtyButton("Proc");
                    _radioState.FlagDirtyButton("TEN");
                    _radioState.FlagDirtyButton("TSQ");
                    _radioState.FlagDirtyButton("VFO A");
                    _radioState.FlagDirtyButton("VFO B");
                    _radioState.FlagDirtyButton("A=B");
                    break;
                case 4:
                    _radioState.FlagDirtyList("Mode");
                    _radioState.FlagDirtyList("Filter");
                    _radioState.FlagDirtyList("Emulation");
                    _radioState.FlagDirtyList("E-Type");
                    _radioState.FlagDirtyList("CTCSS");
                    _radioState.FlagDirtyList("DCS");
                    _radioState.FlagDirtyList("Extra");
                    _radioState.FlagDirtyDropdown("Mode");
                    _radioState.FlagDirtyDropdown("Filter");
                    _radioState.FlagDirtyDropdown("Emulation");
                    _radioState.FlagDirtyDropdown("E-Type");
                    _radioState.FlagDirtyDropdown("CTCSS");
                    _radioState.FlagDirtyDropdown("DCS");
                    _radioState.FlagDirtyDropdown("Extra");
                    break;
                case 5:
                    _radioState.FlagDirtyRange("AF Gain");
                    _radioState.FlagDirtyRange("Speech");
                    _radioState.FlagDirtyRange("Squelch");
                    _radioState.FlagDirtyRange("Power");
                    _radioState.FlagDirtyRange("Mic Gain");
                    _radioState.FlagDirtySlider("AF Gain");
                    _radioState.FlagDirtySlider("Speech");
                    _radioState.FlagDirtySlider("Squelch");
                    _radioState.FlagDirtySlider("Power");
                    _radioState.FlagDirtySlider("Mic Gain");
                    _radioState.FlagDirtyMessage("CW");
                    _radioState.FlagDirtyMessage("PSK31");
                    _radioState.FlagDirtyMessage("RTTY");
                    _radioState.FlagDirtyStatus("Signal");
                    _radioState.FlagDirtyStatus("High SWR");
                    _radioState.FlagDirtyStatus("Split");
                    _radioState.FlagDirtyStatus("Scanning");
                    _radioState.FlagDirtyStatus("LED1");
                    _radioState.FlagDirtyStatus("LED2");
                    _radioState.FlagDirtyStatus("LED3");
                    break;
                case 6:
                    // The radio is reported connected only after every definition and value has
                    // been flagged.
                    _radioState.isConnected = true;
                    break;
                case 7:
                    // Emulation step: with the default "Normal" speed and only the S-meters
                    // enabled, a pass sleeps 400 ms before each meter. Together with the two 400
                    // ms loop waits around the skipped step that follows, each meter updates about
                    // every 1600 ms.
                    if (_emulate)
                    {
                        if (_emulateFrequency)
                        {
                            // Next(0, 100) > 80 holds for 81..99, about a 19 % chance per pass.
                            if (random.Next(0, 100) > 80)
                            {
                                number = random.Next(100000, 56000000);
                                _radioState.frequency = number.ToString();
                                _radioState.FlagDirty("frequency");
                            }
                        }
                        if (_emulateFrequencyB)
                        {
                            if (random.Next(0, 100) > 80)
                            {
                                Thread.Sleep(_emulateThrottle);
                                number = random.Next(56000000, 470000000);
                                _radioState.frequencyB = number.ToString();
                                _radioState.FlagDirty("frequencyB");
                            }
                        }
                        if (_emulateSmeter)
                        {
                            Thread.Sleep(_emulateThrottle);
                            // The bounds are checked before the step, so the reading reverses once
                            // it has reached or passed 255 or fallen below 0, moving 25 per pass.
                            if (_raw_Smeter >= 255) { _raw_Smeter = 255; _raw_SmeterDir = false; }
                            if (_raw_Smeter < 0) { _raw_Smeter = 0; _raw_SmeterDir = true; }
                            if (_raw_SmeterDir) _raw_Smeter += 25; else _raw_Smeter -= 25;
                            _radioState.smeter = Radio.SmeterRawToStr(_raw_Smeter, 255) + "," + _raw_Smeter.ToString() + ",255";
                            _radioState.FlagDirty("smeter");
                        }
                        if (_emulateSmeterB)
                        {
                            Thread.Sleep(_emulateThrottle);
                            // Trace: 90 rises to 100; at 100 the direction flips and it falls to
                            // 90; at 10 it falls to 0, then flips and rises to 10. The reading
                            // therefore stays within 0..100.
                            if (_raw_SmeterB >= 100) { _raw_SmeterB = 100; _raw_SmeterBDir = false; }
                            if (_raw_SmeterB <= 0) { _raw_SmeterB = 0; _raw_SmeterBDir = true; }
                            if (_raw_SmeterBDir) _raw_SmeterB += 10; else _raw_SmeterB -= 10;
                            _radioState.smeterB = Radio.SmeterRawToStr(_raw_SmeterB, 100) + "," + _raw_SmeterB.ToString() + ",100";
                            _radioState.FlagDirty("smeterB");
                        }
                        if (_emulateButtons)
                        {
                            EmulateButtons(random);
                        }
                        if (_emulateDropdowns)
                        {
                            EmulateDropdowns(random);
                        }
                        if (_emulateSliders)
                        {
                            EmulateSliders(random);
                        }
                        if (_emulateMessages)
                        {
                            EmulateMessages(random);
                        }
                        if (_emulateStatuses)
                        {
                            EmulateStatuses(random);
                        }
                    }
                    // Runs even when _emulate is false, so choosing another Emulation value after
                    // "Off" turns emulation back on.
                    ThrottleEmulationSpeed();
                    break;
                default:
                    // After step 7, iPoll is 8 and this call only resets it so that it ends at 7.
                    // Emulation therefore runs on every second call, and the calls in between only
                    // wait.
                    iPoll = 6;  // send to end of initialize and back into polling
                    break;
            }
            iPoll += 1;
        }

        /// <summary>
        /// Toggles at most one button per call: each button in turn gets a draw, and the first draw
        /// above 80 flips that button between "0" and "1" and stops the loop.
        /// </summary>
        private void EmulateButtons(Random random)
        {
            foreach (var kv in _radioState.button)
            {
                if (UniqueRandom(random, 80, 0, 100) > 80)
                {
                    Thread.Sleep(_emulateThrottle);
                    if (_radioState.button[kv.Key] == "0") _radioState.button[kv.Key] = "1";
                    else _radioState.button[kv.Key] = "0";
                    _radioState.FlagDirtyButton(kv.Key);
                    // Leaving the loop right after writing means at most one entry changes per
                    // pass and the loop never continues past a modified entry.
                    break;
                }
            }
        }

        /// <summary>
        /// Changes at most one dropdown per call: the first draw above 60 picks a new entry from
        /// that dropdown's list.
        /// </summary>
        private void EmulateDropdowns(Random random)
        {
            foreach (var kv in _radioState.dropdown)
            {
                // Emulation and E-Type are skipped so emulation cannot change its own speed or
                // scope.
                if (kv.Key == "Emulation" || kv.Key == "E-Type") continue;
                if (UniqueRandom(random, 50, 0, 100) > 60)
                {
                    Thread.Sleep(_emulateThrottle);
                    // Draws a position in [0, Count) other than the number KeyFrom returns for the
                    // current value, then stores the list element at that position.
                    _radioState.dropdown[kv.Key] = CommaSeparatedValues.ElementAt(_radioState.list[kv.Key], UniqueRandom(random, CommaSeparatedValues.KeyFrom(_radioState.list[kv.Key], _radioState.dropdown[kv.Key]), 0, CommaSeparatedValues.Count(_radioState.list[kv.Key])));
                    _radioState.FlagDirtyDropdown(kv.Key);
                    break;
                }
            }
        }

        /// <summary>
        /// Gives at most one slider per call a random value from the first two fields of its range.
        /// For example, "0,100,0 %" yields 0..99 and "1,5000,0 W" yields 1..4999, since Next
        /// excludes max.
        /// </summary>
        private void EmulateSliders(Random random)
        {
            foreach (var kv in _radioState.slider)
            {
                if (UniqueRandom(random, 75, 0, 100) > 75)
                {
                    Thread.Sleep(_emulateThrottle);
                    int min = Numeric.ToInt(CommaSeparatedValues.Split(_radioState.range[kv.Key])[0]);
                    int max = Numeric.ToInt(CommaSeparatedValues.Split(_radioState.range[kv.Key])[1]);
                    _radioState.slider[kv.Key] = new Random().Next(min, max).ToString();
                    _radioState.FlagDirtySlider(kv.Key);
                    break;
                }
            }
        }

        /// <summary>
        /// Replaces at most one message per call with a word from UniqueRandomMessage when the draw
        /// exceeds 75.
        /// </summary>
        private void EmulateMessages(Random random)
        {
            foreach (var kv in _radioState.message)
            {
                if (UniqueRandom(random, 75, 0, 100) > 75)
                {
                    Thread.Sleep(_emulateThrottle);
                    _radioState.message[kv.Key] = UniqueRandomMessage();
                    _radioState.FlagDirtyMessage(kv.Key);
                    break;
                }
            }
        }

        /// <summary>
        /// Flips at most one status per call between True and False. bool.ToString writes "True" or
        /// "False", matching the starting values.
        /// </summary>
        private void EmulateStatuses(Random random)
        {
            foreach (var kv in _radioState.status)
            {
                if (UniqueRandom(random, 75, 0, 100) > 75)
                {
                    Thread.Sleep(_emulateThrottle);
                    _radioState.status[kv.Key] = (!Numeric.ToBool(_radioState.status[kv.Key])).ToString();
                    _radioState.FlagDirtyStatus(kv.Key);
                    break;
                }
            }
        }

        private string UniqueRandomMessage()
        {
            // CQ fills 6 of the 16 entries, so it is picked with probability 6/16; the other words
            // each have 1/16.
            string source = "CQ,RADIO,QST,QSL,QRT,QSY,ANTENNA,DX,FUN,DEMO,SAMPLE,CQ,CQ,CQ,CQ,CQ";
            string[] parts = source.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            return parts[new Random().Next(0, parts.Length)];
        }

        /// <summary>
        /// Draws from [min, max) again until the value differs from notLike. For example, with
        /// notLike 80, a first draw of 80 is discarded and redrawn.
        /// </summary>
        private int UniqueRandom(Random random, int notLike, int min, int max)
        {
            int value = random.Next(min, max);
            while (value == notLike) value = random.Next(min, max);
            return value;
        }

        /// <summary>
        /// Maps the Emulation dropdown to a throttle in ms, doubling from 100 to 1600, with "Off"
        /// setting 2000 ms and disabling emulation. It then maps E-Type to the set of emulated
        /// kinds. A value matching no case leaves the previous settings in place.
        /// </summary>
        private void ThrottleEmulationSpeed()
        {
            if (_radioState.dropdown["Emulation"] == "Faster") { _emulateThrottle = 100; _emulate = true; }
            if (_radioState.dropdown["Emulation"] == "Fast") { _emulateThrottle = 200; _emulate = true; }
            if (_radioState.dropdown["Emulation"] == "Normal") { _emulateThrottle = 400; _emulate = true; }
            if (_radioState.dropdown["Emulation"] == "Slow") { _emulateThrottle = 800; _emulate = true; }
            if (_radioState.dropdown["Emulation"] == "Slower") { _emulateThrottle = 1600; _emulate = true; }
            if (_radioState.dropdown["Emulation"] == "Off") { _emulateThrottle = 2000; _emulate = false; }

            // All enables every kind, including buttons, dropdowns and sliders.
            if (_radioState.dropdown["E-Type"] == "All")
            {
                _emulateFrequency = true;
                _emulateFrequencyB = true;
                _emulateSmeter = true;
                _emulateSmeterB = true;
                _emulateButtons = true;
                _emulateDropdowns = true;
                _emulateSliders = true;
                _emulateMessages = true;
                _emulateStatuses = true;
            }

            // Both VFOs covers both frequencies and both S-meters.
            if (_radioState.dropdown["E-Type"] == "Both VFOs")
            {
                _emulateFrequency = true;
                _emulateFrequencyB = true;
                _emulateSmeter = true;
                _emulateSmeterB = true;
                _emulateButtons = false;
                _emulateDropdowns = false;
                _emulateSliders = false;
                _emulateMessages = false;
                _emulateStatuses = false; ;
            }

            // Normal covers both S-meters, messages and statuses, but neither frequency.
            if (_radioState.dropdown["E-Type"] == "Normal")
            {
                _emulateFrequency = false;
                _emulateFrequencyB = false;
                _emulateSmeter = true;
                _emulateSmeterB = true;
                _emulateButtons = false;
                _emulateDropdowns = false;
                _emulateSliders = false;
                _emulateMessages = true;
                _emulateStatuses = true;
            }

            // Smeters Only is the default E-Type, so after the first pass the frequencyB, message
            // and status emulation set by the field starting values is turned off.
            if (_radioState.dropdown["E-Type"] == "Smeters Only")
            {
                _emulateFrequency = false;
                _emulateFrequencyB = false;
                _emulateSmeter = true;
                _emulateSmeterB = true;
                _emulateButtons = false;
                _emulateDropdowns = false;
                _emulateSliders = false;
                _emulateMessages = false;
                _emulateStatuses = false;
            }

            // Each remaining E-Type value enables exactly one kind and disables all others.
            if (_radioState.dropdown["E-Type"] == "Frequency")
            {
                _emulateFrequency = true;
                _emulateFrequencyB = false;
                _emulateSmeter = false;
                _emulateSmeterB = false;
                _emulateButtons = false;
                _emulateDropdowns = false;
                _emulateSliders = false;
                _emulateMessages = false;
                _emulateStatuses = false; ;
            }

            if (_radioState.dropdown["E-Type"] == "FrequencyB")
            {
                _emulateFrequency = false;
                _emulateFrequencyB = true;
                _emulateSmeter = false;
                _emulateSmeterB = false;
                _emulateButtons = false;
                _emulateDropdowns = false;
                _emulateSliders = false;
                _emulateMessages = false;
                _emulateStatuses = false; ;
            }

            if (_radioState.dropdown["E-Type"] == "Smeter")
            {
                _emulateFrequency = false;
                _emulateFrequencyB = false;
                _emulateSmeter = true;
                _emulateSmeterB = false;
                _emulateButtons = false;
                _emulateDropdowns = false;
                _emulateSliders = false;
                _emulateMessages = false;
                _emulateStatuses = false;
            }

            if (_radioState.dropdown["E-Type"] == "SmeterB")
            {
                _emulateFrequency = false;
                _emulateFrequencyB = false;
                _emulateSmeter = false;
                _emulateSmeterB = true;
                _emulateButtons = false;
                _emulateDropdowns = false;
                _emulateSliders = false;
                _emulateMessages = false;
                _emulateStatuses = false;
            }

            if (_radioState.dropdown["E-Type"] == "Buttons")
            {
                _emulateFrequency = false;
                _emulateFrequencyB = false;
                _emulateSmeter = false;
                _emulateSmeterB = false;
                _emulateButtons = true;
                _emulateDropdowns = false;
                _emulateSliders = false;
                _emulateMessages = false;
                _emulateStatuses = false;
            }

            if (_radioState.dropdown["E-Type"] == "Dropdowns")
            {
                _emulateFrequency = false;
                _emulateFrequencyB = false;
                _emulateSmeter = false;
                _emulateSmeterB = false;
                _emulateButtons = false;
                _emulateDropdowns = true;
                _emulateSliders = false;
                _emulateMessages = false;
                _emulateStatuses = false;
            }

            if (_radioState.dropdown["E-Type"] == "Sliders")
            {
                _emulateFrequency = false;
                _emulateFrequencyB = false;
                _emulateSmeter = false;
                _emulateSmeterB = false;
                _emulateButtons = false;
                _emulateDropdowns = false;
                _emulateSliders = true;
                _emulateMessages = false;
                _emulateStatuses = false;
            }

            if (_radioState.dropdown["E-Type"] == "Messages")
            {
                _emulateFrequency = false;
                _emulateFrequencyB = false;
                _emulateSmeter = false;
                _emulateSmeterB = false;
                _emulateButtons = false;
                _emulateDropdowns = false;
                _emulateSliders = false;
                _emulateMessages = true;
                _emulateStatuses = false;
            }

            if (_radioState.dropdown["E-Type"] == "Statuses")
            {
                _emulateFrequency = false;
                _emulateFrequencyB = false;
                _emulateSmeter = false;
                _emulateSmeterB = false;
                _emulateButtons = false;
                _emulateDropdowns = false;
                _emulateSliders = false;
                _emulateMessages = false;
                _emulateStatuses = true;
            }

        }

        #endregion
    }
}
