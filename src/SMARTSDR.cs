/*
 * Connects to a FlexLib radio and keeps two shared RadioData objects in step with it. Requests the
 * consumer writes into RadioSetState are applied to the radio. Radio, slice, panadapter and meter
 * events are written back into RadioState as strings and flagged dirty for the consumer. The
 * constructor starts a background loop that serves connect, close and dirty set requests. Connect
 * finds the radio, binds to the first GUI client, takes slices 0 and 1 as VFO A and VFO B, fills
 * the control catalog and subscribes handlers, then starts a 250 ms reconciliation loop;
 * Disconnect clears the shared isRunning flag every loop checks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Flex.Smoothlake.FlexLib;

namespace IXVALIN
{
    /// <summary>
    /// Each instance serves one connection cycle. The constructor starts the request loop at once.
    /// Dispose and Disconnect both set isRunning to false, and nothing shown sets it true again, so
    /// the request loop, the polling loop and the CW sender all end after that. Helper threads that
    /// rebuild slices and panadapters, show timed messages or send CW are started from here as
    /// needed.
    /// </summary>
    public class SMARTSDR : IDisposable
    {
        private bool _disposed = false;
        /// <summary>
        /// Volatile because one thread writes it and several others read it. Disconnect and Dispose
        /// write it. The request loop, PollButtons, the CW sender, the timed message threads and
        /// the slice rebuilds read it on their own threads. False ends every loop that checks it.
        /// </summary>
        private volatile bool isRunning;
        /// <summary>
        /// Output side: the state published to the consumer. Every value is a string, and each
        /// change is followed by one of the FlagDirty calls. Most handlers compare the new text
        /// with the stored text first, so an unchanged value is not flagged again.
        /// </summary>
        private RadioData RadioState { get; set; }
        /// <summary>
        /// Input side: flags and values the consumer sets. The request loop reads its connect and
        /// close flags and its dirty lists, applies them to the radio and then copies most applied
        /// values into RadioState.
        /// </summary>
        private RadioData RadioSetState { get; set; }

        private RadioConfig RadioConfig { get; set; }
        /// <summary>
        /// Runs PollButtons after a successful connect. Disconnect joins it for up to 200 ms and
        /// aborts it if it is still alive.
        /// </summary>
        private Thread pollButtons = null;
        private Thread restorePanAdapater = null;
        /// <summary>
        /// Stream IDs of PanA and PanB, recorded after connect and after a slice rebuild.
        /// OnPanadapterRemoved compares a removed panadapter's StreamID with these to pick which
        /// one to rebuild. They stay 0 until set.
        /// </summary>
        private uint PanIdA = 0;
        private uint PanIdB = 0;
        /// <summary>
        /// Value of FlexRadio.TX1Enabled saved when M-Tune starts. Both the manual M-Tune stop and
        /// the automatic end in OnSwrMeterData write it back.
        /// </summary>
        private bool OriginalKeyLine = false;
        /// <summary>
        /// Slice with Index 0, shown as VFO A; SliceB is the slice with Index 1. They are assigned
        /// in Connect, OnSliceAdded and the slice rebuilds. During a rebuild the slice is null
        /// until OnSliceAdded delivers the new one.
        /// </summary>
        private Slice SliceA = null;
        private Slice SliceB = null;
        /// <summary>
        /// Panadapters of the two slices, possibly null. With PanA null, PollButtons forces the Pre
        /// Amp, WNB and WNB Level controls back to their off values. SetDropdown skips a null
        /// panadapter when it applies a Pre Amp choice.
        /// </summary>
        private Panadapter PanA = null;
        private Panadapter PanB = null;
        private Meter PowerMeter = null;
        private Meter SwrMeter = null;
        private Meter MicMeter = null;
        /// <summary>
        /// Integer scale of the MIC meter. When the meter's Low is negative, the scale is shifted
        /// so it starts at 0. Example: Low -150 and High 20 give Delta 150, Min 0 and Max 170. Each
        /// reading is then published as reading plus Delta.
        /// </summary>
        private int MicMeterMin = 0;
        private int MicMeterMax = 0;
        private int MicMeterDelta = 0;
        private Meter CompMeter = null;
        private bool radioFound = false;
        private Flex.Smoothlake.FlexLib.Radio FlexRadio = null;
        private string MyGUIClientId = null;
        private List<Flex.Smoothlake.FlexLib.GUIClient> MyGUI_Clients;
        private int BandPowerSetting = 0;
        private bool BandAmpKey = false;
        /// <summary>
        /// Handshake for panadapter rebuilds. ReCreatePanA and ReCreatePanB clear NewPan, request a
        /// panafall and wait until OnPanadapterAdded stores the new object here and sets NewPan.
        /// </summary>
        private bool NewPan = false;
        private Panadapter NewPanObject = null;
        private volatile bool TxKeyLine = false;
        private float SWR = 0;
        /// <summary>
        /// True while an M-Tune run is active, which routes SWR readings into the tuning logic in
        /// OnSwrMeterData. _mtuneStarted caps a run at 20 s. _lastHighSWR holds the last time SWR
        /// read above 1.8.
        /// </summary>
        private bool _mtune = false;
        private DateTime _lastHighSWR = DateTime.Now;
        private DateTime _mtuneStarted = DateTime.Now;
        /// <summary>
        /// Serializes slice and panadapter rebuilds, so two of them never request or wait for new
        /// objects at the same time. RecreateSliceA and RecreateSliceB try to take it for at most 1
        /// s; ReCreatePanA and ReCreatePanB wait for it.
        /// </summary>
        private object _sliceLock = new object();
        /// <summary>
        /// Set while DoFreqMessage shows text in the frequency fields. A message requested during
        /// that time is dropped, not queued. _FaultIsMessage plays the same role for the Fault
        /// message.
        /// </summary>
        private volatile bool _freqIsMessage = false;

        private volatile bool _FaultIsMessage = false;

        #region KeyYourCallsign Thread members

        /// <summary>
        /// CW sender state. _kyToSend is the queue of unsent text and _kyThread is the running
        /// sender; both change only under _kyStringLock. Chunks are sent only while _kyRunThread
        /// and isRunning are both true.
        /// </summary>
        private Thread _kyThread = null;
        private bool _kyRunThread = false;
        /// <summary>
        /// ProcessKYCommandThread waits before each chunk while this is false. It starts out true.
        /// </summary>
        private bool _kyEmpty = true;
        private string _kyToSend = "";
        private Object _kyStringLock = new Object();
        /// <summary>
        /// CWX interface, fetched from the radio on the first CW message and reused after that. The
        /// Stop button clears its buffer.
        /// </summary>
        private CWX _cwx = null;

        #endregion KeyYourCallsign Thread members

        #region CTor/DTor

        /// <summary>
        /// Stores the shared state objects and starts the request loop immediately. The consumer
        /// can therefore ask for a connection through RadioSetState.connect; the constructor itself
        /// does no radio work.
        /// </summary>
        public SMARTSDR(RadioConfig _config, RadioData _RadioState, RadioData _RadioSetState)
        {
            RadioConfig = _config;
            RadioState = _RadioState;
            RadioSetState = _RadioSetState;
            isRunning = true;
            MonitorForSetRequests();
        }

        /// <summary>
        /// Empty finalizer. All cleanup happens through Dispose(true).
        /// </summary>
        ~SMARTSDR()
        {
        }

        /// <summary>
        /// Dispose pattern. The first call with disposing true stops the loops and disconnects.
        /// Later calls do nothing because _disposed is already set. A call with disposing false
        /// only marks the object disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this._disposed)
            {
                if (disposing)
                {
                    isRunning = false;
                    Disconnect();
                }

                _disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion CTor/DTor

        #region Private Methods

        /// <summary>
        /// Fills the per-radio dropdown lists once the radio is connected and a slice exists. Each
        /// list is polled up to 80 times 25 ms, about 2 s, until it is non-empty. A list still
        /// empty after that, or an exception such as a null ActiveSlice, is reported as an error.
        /// The method then returns false, which makes Connect close the API session.
        /// </summary>
        private bool InitModelFeatures()
        {
            try
            {
                // Modes
                int count = 0;
                while (FlexRadio.ActiveSlice.ModeList.Count == 0 && count < 80)
                {
                    Thread.Sleep(25);
                    count++;
                }
                if (FlexRadio.ActiveSlice.ModeList.Count > 0)
                {
                    RadioState.list["Mode"] = string.Join(",", FlexRadio.ActiveSlice.ModeList);
                    // The first mode in the list is selected until a DemodMode event replaces it
                    // with the slice's real mode.
                    RadioState.dropdown["Mode"] = FlexRadio.ActiveSlice.ModeList[0];
                }
                else
                {
                    // A bare exception, thrown only to reach the catch below; its default message
                    // is appended to the reported error.
                    throw new Exception();
                }
            }
            catch (Exception e)
            {
                RadioState.FlagError("Flex Library error Mode List: " + e.Message);
                return false;
            }

            try
            {
                // RX antenna jack
                int count = 0;
                // Same polling pattern as the mode list: up to 80 waits of 25 ms for the RX
                // antenna list to be filled.
                while (FlexRadio.RXAntList.Length == 0 && count < 80)
                {
                    Thread.Sleep(25);
                    count++;
                }
                if (FlexRadio.RXAntList.Length != 0)
                {
                    RadioState.list["Rx ANT"] = string.Join(",", FlexRadio.RXAntList);
                    RadioState.dropdown["Rx ANT"] = FlexRadio.RXAntList[0];
                }
                else
                {
                    throw new Exception();
                }
            }
            catch (Exception e)
            {
                RadioState.FlagError("Flex Library error RX Antenna List: " + e.Message);
                return false;
            }

            //3K, 5K, 6K has pre-amp: -10, 0, +10, +20
            //6300 has pre-amp: 0, +20
            //7K has pre-amp: -10, 0, +10, +20, +30
            //6400 and 6600 has pre-amp: -8, 0, +8, +16, +24, +32
            switch (RadioState.radio)
            {
                // The labels are chosen from the model name stored by InitDriver. SetDropdown
                // parses the text before the first space as an RF gain, so "+16 dB" becomes 16.
                // Any model not named here gets the two-step list of the default case.
                case "FLEX-6300":
                    RadioState.list["Pre Amp"] = "0 dB,+20 dB";
                    break;

                case "FLEX-6500":
                    RadioState.list["Pre Amp"] = "-10 dB,0 dB,+10 dB,+20 dB";
                    break;

                case "FLEX-6700":
                    RadioState.list["Pre Amp"] = "-10 dB,0 dB,+10 dB,+20 dB,+30 dB";
                    break;

                case "FLEX-6400":
                case "FLEX-6400M":
                    RadioState.list["Pre Amp"] = "-8 dB,0 dB,+8 dB,+16 dB,+24 dB,+32 dB";
                    break;

                case "FLEX-6600":
                case "FLEX-6600M":
                    RadioState.list["Pre Amp"] = "-8 dB,0 dB,+8 dB,+16 dB,+24 dB,+32 dB";
                    break;

                default:
                    RadioState.list["Pre Amp"] = "0 dB,+20 dB";
                    break;
            }
            // "0 dB" appears in every list above, so it is a valid starting choice for each model.
            // OnPanAdapterAChange replaces it with the real gain once PanA reports.
            RadioState.dropdown["Pre Amp"] = "0 dB";
            RadioState.FlagDirty("dropdowns");

            RadioState.FlagInfo("\n\nDAX 1 must be selected for Audio.\n");
            return true;
        }

        /// <summary>
        /// Defines the control catalog the consumer sees and its first values. Each catalog is a
        /// comma-separated name string. AddItemsToList turns the names into table keys with value
        /// "0", and the lines after it override the ones with other defaults. The method ends by
        /// flagging every catalog and every single item dirty, so the consumer gets the whole set
        /// before the radio reports any real values.
        /// </summary>
        private void InitDriver()
        {
            RadioState.FlagInfo("\nInitializing SmartSDR Driver. Written by N0CALL");

            RadioState.id = "Smart SDR";
            RadioState.version = "1.0";
            RadioState.radio = FlexRadio.Model;
            // These names are the cases SetButton handles. A name listed here without a case in
            // SetButton reaches its default and is reported as invalid.
            RadioState.buttons = "TX,ATU,Tune,BYP,M-Tune,VFO A,VFO B,A=B,B=A,A><B,Split,ANF,APF,Proc,NB,NR,BRK-IN,DEXP,Lock,Test,Tone,SQL,WNB,Stop";
            AddItemsToList(RadioState.buttons, RadioState.button);
            // Every button starts off, as "0".
            for (int i = 0; i < RadioState.GetListCount(RadioState.buttons); i++)
            {
                string key = RadioState.GetButtonByKey(i);
                RadioState.button[key] = "0";
            }

            // Mode, Rx ANT and Pre Amp are only keyed here; InitModelFeatures fills their lists
            // from the connected radio.
            RadioState.dropdowns = "Tx Meter,Mode,Rx Filter,Pre Amp,AGC,Proc Lvl,ANT,Rx ANT,Repeater Shift,CTCSS";
            AddItemsToList(RadioState.dropdowns, RadioState.list);
            RadioState.list["Tx Meter"] = "MIC,SWR,Power,Proc";
            RadioState.dropdown["Tx Meter"] = "MIC";
            RadioState.list["Rx Filter"] = "Wide,Medium,Narrow,Custom";
            RadioState.dropdown["Rx Filter"] = "Wide";
            RadioState.list["AGC"] = "Off,Slow,Med,Fast,None";
            RadioState.dropdown["AGC"] = "Slow";
            RadioState.list["Proc Lvl"] = "Normal,DX,DX+";
            RadioState.dropdown["Proc Lvl"] = "Normal";
            RadioState.list["ANT"] = "ANT1,ANT2,XVTR";
            RadioState.dropdown["ANT"] = "ANT1";
            RadioState.list["Repeater Shift"] = "Minus,Simplex,Plus";
            RadioState.dropdown["Repeater Shift"] = "Simplex";
            // CTCSS labels carry a unit suffix. SetDropdown sends the text before the first space,
            // so "67.0 Hz" sends "67.0", and MyRadioPropertyChange appends " Hz" again when it
            // reports back.
            RadioState.list["CTCSS"] = Radio.ListCTCSS;
            RadioState.dropdown["CTCSS"] = "67.0 Hz";

            // Both the range table and the value table get every slider name first, filled with
            // "0", so each later lookup by name finds an entry.
            RadioState.sliders = "AGC-T,Tx Low Cut,Tx High Cut,Rx Low Cut,Rx High Cut,RF Power,NB Level,NR Level,APF/ANF Level,CW Speed,BRK-IN Delay,DEXP Level,Repeater Offset,Squelch Level,WNB Level";
            AddItemsToList(RadioState.sliders, RadioState.range);
            AddItemsToList(RadioState.sliders, RadioState.slider);
            // Each range is three comma-separated fields, and each initial slider value below
            // equals the first field of its range. When the slice's mode changes,
            // MyRadioPropertyChange replaces the Rx Low Cut and Rx High Cut ranges with per-mode
            // ones.
            RadioState.range["AGC-T"] = "0,100,0";
            RadioState.range["RF Power"] = "0,100,0";
            RadioState.range["NB Level"] = "0,100,0";
            RadioState.range["NR Level"] = "0,100,0";
            RadioState.range["Tx Low Cut"] = "50,2850, Hz";
            RadioState.range["Tx High Cut"] = "100,10000, Hz";

            RadioState.range["Rx Low Cut"] = "10,1000, Hz";
            RadioState.range["Rx High Cut"] = "1400,4999, Hz";

            RadioState.range["APF/ANF Level"] = "0,100,0";
            RadioState.range["CW Speed"] = "0,100, WPM";
            RadioState.range["BRK-IN Delay"] = "0,2000, ms";
            RadioState.range["DEXP Level"] = "0,100,0";
            // SetSlider divides this slider's value by 100 before setting FMRepeaterOffsetFreq, so
            // the range 0 to 500 covers offsets 0 to 5.
            RadioState.range["Repeater Offset"] = "0,500,D100 MHz";
            RadioState.range["Squelch Level"] = "0,100,0";
            RadioState.range["WNB Level"] = "0,100,0";

            RadioState.slider["AGC-T"] = "0";
            RadioState.slider["RF Power"] = "0";
            RadioState.slider["NB Level"] = "0";
            RadioState.slider["NR Level"] = "0";
            RadioState.slider["Tx Low Cut"] = "50";
            RadioState.slider["Tx High Cut"] = "100";

            RadioState.slider["Rx Low Cut"] = "10";
            RadioState.slider["Rx High Cut"] = "1400";

            RadioState.slider["APF/ANF Level"] = "0";
            RadioState.slider["CW Speed"] = "0";
            RadioState.slider["BRK-IN Delay"] = "0";
            RadioState.slider["DEXP Level"] = "0";
            RadioState.slider["Repeater Offset"] = "0";
            RadioState.slider["Squelch Level"] = "0";
            RadioState.slider["WNB Level"] = "0";

            // CW text arrives through SetMessage. DoFaultMessage writes and clears Fault.
            // ProcessKYCommandThread also writes an "Elements" message that is not listed here.
            RadioState.messages = "CW,Fault";
            AddItemsToList(RadioState.messages, RadioState.message);
            RadioState.message["CW"] = "";
            RadioState.message["Fault"] = "";

            // TX-A and TX-B tell the consumer which VFO transmits. PollButtons keeps them updated
            // while the radio is not transmitting; VFO A is the default.
            RadioState.statuses = "TX-A,TX-B";
            AddItemsToList(RadioState.statuses, RadioState.status);
            RadioState.status["TX-A"] = "1";
            RadioState.status["TX-B"] = "0";

            // Flagging each catalog name dirty lets the consumer rebuild its list of controls. The
            // loops below then flag each item so every value is sent too.
            RadioState.FlagDirty("id");
            RadioState.FlagDirty("version");
            RadioState.FlagDirty("context");
            RadioState.FlagDirty("radio");
            RadioState.FlagDirty("buttons");
            RadioState.FlagDirty("dropdowns");
            RadioState.FlagDirty("sliders");
            RadioState.FlagDirty("status");
            RadioState.FlagDirty("messages");

            // Buttons, statuses, sliders with their ranges, and dropdowns are flagged one item at
            // a time, in catalog order.
            for (int i = 0; i < RadioState.GetListCount(RadioState.buttons); i++)
            {
                string key = RadioState.GetButtonByKey(i);
                RadioState.FlagDirtyButton(key);
            }

            for (int i = 0; i < RadioState.GetListCount(RadioState.statuses); i++)
            {
                string key = RadioState.GetStatusByKey(i);
                RadioState.FlagDirtyStatus(key);
            }

            for (int i = 0; i < RadioState.GetListCount(RadioState.sliders); i++)
            {
                string key = RadioState.GetSliderByKey(i);
                RadioState.FlagDirtySlider(key);
                RadioState.FlagDirtyRange(key);
            }

            for (int i = 0; i < RadioState.GetListCount(RadioState.dropdowns); i++)
            {
                string key = RadioState.GetDropdownByKey(i);
                RadioState.FlagDirtyDropdown(key);
            }
        }

        /// <summary>
        /// Runs the only path from consumer requests to the radio, on a background thread. Each
        /// pass handles one thing in priority order: a connect request, a close request, or the
        /// current batch of dirty entries. It sleeps 25 ms only when there is nothing to do.
        /// Connect and Disconnect run on this same thread, so while Connect waits for the radio, up
        /// to several seconds, no set requests are applied.
        /// </summary>
        private void MonitorForSetRequests()
        {
            Thread thread = new Thread(() =>
            {
                // Ends once isRunning is false, which Disconnect sets. After a close request,
                // later connect requests are therefore not served by this loop.
                while (isRunning)
                {
                    if (RadioSetState.connect)
                    {
                        // The flag is cleared before Connect runs, so one request never starts a
                        // second connection on the next pass.
                        RadioSetState.connect = false;
                        Connect();
                    }
                    else if (RadioSetState.close)
                    {
                        RadioSetState.close = false;
                        Disconnect();
                    }
                    else if (isRunning && FlexRadio != null && RadioSetState.IsDirty)
                    {
                        // Reached only when a radio object exists. Until then dirty requests stay
                        // pending and are applied after the radio appears.
                        try
                        {
                            // Each entry names a category. For the table categories, the dirty
                            // names are fetched separately and applied one by one. Most are then
                            // mirrored into RadioState, so the consumer's view shows the request
                            // as done.
                            List<string> entries = RadioSetState.GetDirty();
                            for (int i = 0; i < entries.Count; i++)
                            {
                                if (isRunning && FlexRadio != null)
                                {
                                    // The requested text is mirrored right after the call. If Lock
                                    // refused it, the LOCKED message thread overwrites the field
                                    // and restores the slice frequency about 2 s later.
                                    if (entries[i] == "frequency")
                                    {
                                        SetFrequency(RadioSetState.frequency);
                                        RadioState.frequency = RadioSetState.frequency;
                                        RadioState.FlagDirty("frequency");
                                    }
                                    else if (entries[i] == "frequencyB")
                                    {
                                        SetFrequencyB(RadioSetState.frequencyB);
                                        RadioState.frequencyB = RadioSetState.frequencyB;
                                        RadioState.FlagDirty("frequencyB");
                                    }
                                    else if (entries[i] == "button")
                                    {
                                        List<string> names = RadioSetState.GetDirtyButtons();
                                        for (int j = 0; j < names.Count; j++)
                                        {
                                            SetButton(names[j], RadioSetState.button[names[j]]);
                                            // Stop acts on the radio but is never copied into
                                            // RadioState, so the consumer's Stop button is never
                                            // shown as held.
                                            if (!names[j].StartsWith("Stop"))
                                            {
                                                RadioState.button[names[j]] = RadioSetState.button[names[j]];
                                                RadioState.FlagDirtyButton(names[j]);
                                            }
                                        }
                                    }
                                    else if (entries[i] == "dropdown")
                                    {
                                        List<string> names = RadioSetState.GetDirtyDropdowns();
                                        for (int j = 0; j < names.Count; j++)
                                        {
                                            SetDropdown(names[j], RadioSetState.dropdown[names[j]]);
                                            RadioState.dropdown[names[j]] = RadioSetState.dropdown[names[j]];
                                            RadioState.FlagDirtyDropdown(names[j]);
                                        }
                                    }
                                    else if (entries[i] == "slider")
                                    {
                                        List<string> names = RadioSetState.GetDirtySliders();
                                        for (int j = 0; j < names.Count; j++)
                                        {
                                            SetSlider(names[j], RadioSetState.slider[names[j]]);
                                            RadioState.slider[names[j]] = RadioSetState.slider[names[j]];
                                            RadioState.FlagDirtySlider(names[j]);
                                        }
                                    }
                                    else if (entries[i] == "message")
                                    {
                                        // Messages are applied but not mirrored. CW text is queued
                                        // by SetMessage, and the sender thread publishes what it
                                        // actually sends.
                                        List<string> names = RadioSetState.GetDirtyMessages();
                                        for (int j = 0; j < names.Count; j++)
                                        {
                                            SetMessage(names[j], RadioSetState.message[names[j]]);
                                        }
                                    }
                                }
                            }
                            // Reached only when every entry was applied without an exception. Any
                            // exception jumps straight to the empty catch and skips ClearDirty.
                            if(RadioSetState != null) RadioSetState.ClearDirty();
                        }
                        catch { }
                    }
                    else
                    {
                        // Idle poll interval. A pass that did work goes straight on to the next
                        // check.
                        Thread.Sleep(25);
                    }
                }
            });

            // Background, so the thread does not keep the process alive after the host exits.
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Adds each item of list, as RadioState.GetItemByKey indexes it, as a key with value "0".
        /// Keys already present keep their values, so calling it again on the same table resets
        /// nothing.
        /// </summary>
        private void AddItemsToList(string list, SortedList<string, string> addto)
        {
            for (int i = 0; i < RadioState.GetListCount(list); i++)
            {
                if (!addto.ContainsKey(RadioState.GetItemByKey(list, i)))
                {
                    addto.Add(RadioState.GetItemByKey(list, i), "0");
                }
            }
        }

        /// <summary>
        /// Frequencies arrive as text in Hz. While the Lock button reads "1", the request is
        /// refused and LOCKED is shown in both frequency fields for about 2 s instead.
        /// </summary>
        private void SetFrequency(string _value)
        {
            if(RadioState.button["Lock"] == "0") SetFreqA(_value);
            else ShowFreqMessage("LOCKED");
        }

        private void SetFrequencyB(string _value)
        {
            if (RadioState.button["Lock"] == "0") SetFreqB(_value);
            else ShowFreqMessage("LOCKED");
        }

        /// <summary>
        /// Applies one button request, with Data converted by Numeric.ToBool. The action cases A=B,
        /// B=A, A&gt;&lt;B and Stop act on every call, whatever the value. Split and Test change
        /// nothing on the radio; their stored state is read by TX, M-Tune, PollButtons and
        /// SetMsgCW. The slice cases expect SliceA and SliceB to be set.
        /// </summary>
        private void SetButton(string Name, string Data)
        {
            bool _value = Numeric.ToBool(Data);

            switch (Name)
            {
                case "TX":
                    // With Test on, any TX request drops transmit instead of keying.
                    if (RadioState.button["Test"] == "0")
                    {
                        // In split, the transmit slice is the VFO that is not selected: with VFO A
                        // selected, B transmits, and the reverse. Unkeying happens first and waits
                        // for the interlock before the slice changes. Keying happens only after
                        // the change. Either way, the transmit slice is switched while the radio
                        // is not keyed.
                        if (RadioState.button["Split"] == "1")
                        {
                            if (!_value)
                            {
                                FlexRadio.Mox = _value;
                                WaitForInterlockToClear();
                            }

                            if (RadioState.button["VFO A"] == "1")
                            {
                                SliceB.Active = true;
                                // The transmitting slice also gets DAX channel 1, the same channel
                                // the slice handlers hold both slices on.
                                SliceB.DAXChannel = 1;
                                SliceB.IsTransmitSlice = true;
                            }
                            else if (RadioState.button["VFO B"] == "1")
                            {
                                SliceA.Active = true;
                                SliceA.DAXChannel = 1;
                                SliceA.IsTransmitSlice = true;
                            }
                            if (_value) FlexRadio.Mox = _value;
                        }
                        else
                        {
                            // Without split, the selected VFO itself transmits. Mox is written
                            // after the slice choice, whether the request keys or unkeys.
                            if (RadioState.button["VFO A"] == "1")
                            {
                                SliceA.Active = true;
                                SliceA.DAXChannel = 1;
                                SliceA.IsTransmitSlice = true;
                            }
                            else if (RadioState.button["VFO B"] == "1")
                            {
                                SliceB.Active = true;
                                SliceB.DAXChannel = 1;
                                SliceB.IsTransmitSlice = true;
                            }
                            FlexRadio.Mox = _value;
                        }
                    }
                    else FlexRadio.Mox = false;
                    break;

                case "ATU":
                    // ATU and BYP are two views of one state. ATU on starts a tune and ATU off
                    // bypasses; BYP does the reverse. The radio's ATUTuneStatus later sets both
                    // buttons through MyRadioPropertyChange.
                    if (FlexRadio.ATUPresent)
                    {
                        if (_value) FlexRadio.ATUTuneStart();
                        else FlexRadio.ATUTuneBypass();
                    }
                    else
                    {
                        RadioState.FlagInfo("ATU not present. Please Remove ATU controls through the Security Manager.");
                    }
                    break;

                case "Tune":
                    // Tune maps straight to TXTune. The TXTune property event then updates the
                    // Tune button.
                    if (_value) FlexRadio.TXTune = true;
                    else FlexRadio.TXTune = false;
                    break;

                case "BYP":
                    if (FlexRadio.ATUPresent)
                    {
                        if (!_value) FlexRadio.ATUTuneStart();
                        else FlexRadio.ATUTuneBypass();
                    }
                    else
                    {
                        RadioState.FlagInfo("ATU not present. Please Remove ATU controls through the Security Manager.");
                    }
                    break;

                // Starts a monitored tune. Order of steps: bypass the ATU, choose the transmit
                // slice as TX does, wait for the interlock, save TX1Enabled and disable it, pause
                // 100 ms. Only then are the flags and timestamps used by OnSwrMeterData set and
                // TXTune switched on. The tune power is the radio's TunePower, reported in the
                // info message.
                case "M-Tune":
                    if (_value)
                    {
                        if (FlexRadio.ATUPresent) FlexRadio.ATUTuneBypass();

                        if (RadioState.button["Split"] == "0")
                        {
                            if (RadioState.button["VFO A"] == "1") SliceA.IsTransmitSlice = true;
                            else if (RadioState.button["VFO B"] == "1") SliceB.IsTransmitSlice = true;
                        }
                        else if (RadioState.button["Split"] == "1")
                        {
                            if (RadioState.button["VFO A"] == "1") SliceB.IsTransmitSlice = true;
                            else if (RadioState.button["VFO B"] == "1") SliceA.IsTransmitSlice = true;
                        }

                        WaitForInterlockToClear();
                        OriginalKeyLine = FlexRadio.TX1Enabled;
                        FlexRadio.TX1Enabled = false;

                        Thread.Sleep(100);

                        _mtune = true;
                        _mtuneStarted = DateTime.Now;
                        _lastHighSWR = DateTime.Now;

                        FlexRadio.TXTune = true;
                        RadioState.FlagInfo("M-Tune Power is set by Tune Power in SmartSdr. Using: " + FlexRadio.TunePower + " watts");
                    }
                    else
                    {
                        // Manual stop. TXTune goes off and _mtune is cleared first, so SWR
                        // readings stop driving the tune logic, then TX1Enabled is restored once
                        // the interlock clears.
                        FlexRadio.TXTune = false;
                        _mtune = false;

                        WaitForInterlockToClear();
                        FlexRadio.TX1Enabled = OriginalKeyLine;

                        // TX1Enabled is written true and then back to the saved value, so it ends
                        // at the value saved when the tune started.
                        FlexRadio.TX1Enabled = true;
                        FlexRadio.TX1Enabled = OriginalKeyLine;

                        // The tune showed SWR text in the frequency field, so both fields are
                        // rewritten from the slices, in Hz.
                        RadioState.frequency = (SliceA.Freq * 1000000).ToString();
                        RadioState.FlagDirty("frequency");

                        RadioState.frequencyB = (SliceB.Freq * 1000000).ToString();
                        RadioState.FlagDirty("frequencyB");
                    }

                    break;

                // Makes A the active slice and calls the slice handler with "Active" directly, so
                // all of A's settings reach RadioState at once. PollButtons later updates the VFO
                // A and VFO B buttons from Slice.Active.
                case "VFO A":
                    if (SliceA != null)
                    {
                        SliceA.Active = true;
                        OnSliceAPropertyChange(SliceA, new PropertyChangedEventArgs("Active"));
                        SliceA.DAXChannel = 1;
                    }
                    break;

                case "VFO B":
                    if (SliceB != null)
                    {
                        SliceB.Active = true;
                        OnSliceBPropertyChange(SliceB, new PropertyChangedEventArgs("Active"));
                        SliceB.DAXChannel = 1;
                    }
                    break;

                // Copies B's antennas, frequency and mode into A. B=A below does the same in the
                // other direction. PollButtons resets both buttons to "0" on its next pass.
                case "A=B":
                    SliceA.RXAnt = SliceB.RXAnt;
                    SliceA.TXAnt = SliceB.TXAnt;
                    SliceA.Freq = SliceB.Freq;
                    SliceA.DemodMode = SliceB.DemodMode;
                    break;

                case "B=A":
                    SliceB.RXAnt = SliceA.RXAnt;
                    SliceB.TXAnt = SliceA.TXAnt;
                    SliceB.Freq = SliceA.Freq;
                    SliceB.DemodMode = SliceA.DemodMode;
                    break;

                // Swaps frequency, mode and both antennas. All of A's values are saved before A is
                // overwritten, so neither side is lost.
                case "A><B":
                    {
                        double tempFreq = SliceA.Freq;
                        string tempMode = SliceA.DemodMode;
                        string tempRxAnt = SliceA.RXAnt;
                        string tempTxAnt = SliceA.TXAnt;

                        SliceA.Freq = SliceB.Freq;
                        SliceA.DemodMode = SliceB.DemodMode;
                        SliceA.RXAnt = SliceB.RXAnt;
                        SliceA.TXAnt = SliceB.TXAnt;

                        SliceB.Freq = tempFreq;
                        SliceB.DemodMode = tempMode;
                        SliceB.RXAnt = tempRxAnt;
                        SliceB.TXAnt = tempTxAnt;
                        break;
                    }

                // Stored state only. TX, M-Tune, SetMsgCW and PollButtons read the Split button to
                // pick the transmit slice.
                case "Split":
                    break;

                // Applies to the active VFO, with A checked first. With neither slice active,
                // nothing changes. NB and NR below follow the same rule.
                case "ANF":
                    if (SliceA.Active) SliceA.ANFOn = _value;
                    else if (SliceB.Active) SliceB.ANFOn = _value;

                    break;

                // Only in modes whose name contains "CW". In other modes the radio is left
                // unchanged, though the request loop still mirrors the button.
                case "APF":
                    if (FlexRadio.ActiveSlice.DemodMode.Contains("CW")) FlexRadio.ActiveSlice.APFOn = _value;
                    break;

                case "Proc":
                    FlexRadio.SpeechProcessorEnable = _value;
                    break;

                case "NB":
                    if (SliceA.Active) SliceA.NBOn = _value;
                    else if (SliceB.Active) SliceB.NBOn = _value;
                    break;

                case "NR":
                    if (SliceA.Active) SliceA.NROn = _value;
                    else if (SliceB.Active) SliceB.NROn = _value;
                    break;

                case "BRK-IN":
                    FlexRadio.CWBreakIn = _value;
                    break;

                case "DEXP":
                    FlexRadio.CompanderOn = _value;
                    break;

                // Both slices get the same lock. The slice handlers also copy a lock change made
                // on the radio from one slice to the other.
                case "Lock":
                    SliceA.Lock = _value;
                    SliceB.Lock = _value;
                    break;

                // Stored state only. SetButton reads the Test button when a TX request arrives.
                case "Test":
                    break;

                // Clears the radio's CWX buffer. Text still waiting in _kyToSend is not touched
                // here.
                case "Stop":
                    if (_cwx != null) _cwx.ClearBuffer();
                    break;

                // On sets CTCSS transmit tone on the active slice; off turns the tone mode off.
                case "Tone":
                    if (_value) FlexRadio.ActiveSlice.ToneMode = FMToneMode.CTCSS_TX;
                    else FlexRadio.ActiveSlice.ToneMode = FMToneMode.Off;
                    break;

                case "SQL":
                    FlexRadio.ActiveSlice.SquelchOn = _value;
                    break;

                case "WNB":
                    FlexRadio.ActiveSlice.WNBOn = _value;
                    break;

                default:
                    RadioState.FlagWarning("Invalid button (" + Name + ") ignored by radio driver.");
                    break;
            }
        }

        /// <summary>
        /// Applies one dropdown choice. Values are the labels from the lists built in InitDriver
        /// and InitModelFeatures. A label with no case, such as an unknown AGC name, leaves the
        /// radio unchanged. Most targets are the radio's active slice.
        /// </summary>
        private void SetDropdown(string Name, string Data)
        {
            switch (Name)
            {
                case "ANT":
                    FlexRadio.ActiveSlice.TXAnt = Data;
                    break;

                // Label to enum, applied to the active VFO with A first; "Med" maps to
                // AGCMode.Medium. MyRadioPropertyChange does the reverse mapping.
                case "AGC":
                    if (SliceA.Active)
                    {
                        switch (Data)
                        {
                            case "Off":
                                SliceA.AGCMode = AGCMode.Off;
                                break;

                            case "Slow":
                                SliceA.AGCMode = AGCMode.Slow;
                                break;

                            case "Med":
                                SliceA.AGCMode = AGCMode.Medium;
                                break;

                            case "Fast":
                                SliceA.AGCMode = AGCMode.Fast;
                                break;

                            case "None":
                                SliceA.AGCMode = AGCMode.None;
                                break;
                        }
                    }
                    else if (SliceB.Active)
                    {
                        switch (Data)
                        {
                            case "Off":
                                SliceB.AGCMode = AGCMode.Off;
                                break;

                            case "Slow":
                                SliceB.AGCMode = AGCMode.Slow;
                                break;

                            case "Med":
                                SliceB.AGCMode = AGCMode.Medium;
                                break;

                            case "Fast":
                                SliceB.AGCMode = AGCMode.Fast;
                                break;

                            case "None":
                                SliceB.AGCMode = AGCMode.None;
                                break;
                        }
                    }

                    break;
                // Normal, DX and DX+ map to levels 0, 1 and 2; MyRadioPropertyChange maps them
                // back.
                case "Proc Lvl":
                    switch (Data)
                    {
                        case "Normal":
                            FlexRadio.SpeechProcessorLevel = 0;
                            break;

                        case "DX":
                            FlexRadio.SpeechProcessorLevel = 1;
                            break;

                        case "DX+":
                            FlexRadio.SpeechProcessorLevel = 2;
                            break;
                    }
                    break;

                // The radio is untouched. Each TX meter handler reads this dropdown from
                // RadioState to decide whether it writes smeter.
                case "Tx Meter":
                    break;

                case "Rx ANT":
                    FlexRadio.ActiveSlice.RXAnt = Data;
                    break;

                // The handler is called directly after the mode change, so the Rx cut ranges and
                // the Mode dropdown update without waiting for the slice event.
                case "Mode":
                    FlexRadio.ActiveSlice.DemodMode = Data;
                    OnRadioPropertyChange(FlexRadio.ActiveSlice, new PropertyChangedEventArgs("DemodMode"));
                    break;

                // The gain is the text before the first space: "+20 dB" gives "+20", which
                // converts to 20, and "-8 dB" gives -8. It is applied to whichever panadapters
                // exist; with neither, nothing changes.
                case "Pre Amp":
                    if (PanA != null)
                    {
                        PanA.RFGain = Convert.ToInt32(Data.Split(' ')[0]);
                    }
                    if (PanB != null)
                    {
                        PanB.RFGain = Convert.ToInt32(Data.Split(' ')[0]);
                    }
                    break;

                // Preset passbands in Hz relative to the carrier, per mode. USB and DIGU use 100
                // up to 1800, 2500 or 3000; LSB and DIGL use the mirror image below the carrier;
                // AM, SAM and CW use symmetric edges. SyncRxFilterDrpDwn recognizes exactly these
                // pairs. Other modes, and the Custom label, change nothing.
                case "Rx Filter":
                    string _mode = FlexRadio.ActiveSlice.DemodMode;
                    switch (_mode)
                    {
                        case "USB":
                        case "LSB":
                        case "SAM":
                        case "DIGU":
                        case "DIGL":
                        case "AM":
                        case "CW":
                            switch (_mode)
                            {
                                case "USB":
                                case "DIGU":
                                    switch (Data)
                                    {
                                        case "Narrow":
                                            FlexRadio.ActiveSlice.UpdateFilter(100, 1800);
                                            break;

                                        case "Medium":
                                            FlexRadio.ActiveSlice.UpdateFilter(100, 2500);
                                            break;

                                        case "Wide":
                                            FlexRadio.ActiveSlice.UpdateFilter(100, 3000);
                                            break;
                                    }
                                    break;

                                case "LSB":
                                case "DIGL":
                                    switch (Data)
                                    {
                                        case "Narrow":
                                            FlexRadio.ActiveSlice.UpdateFilter(-1800, -100);
                                            break;

                                        case "Medium":
                                            FlexRadio.ActiveSlice.UpdateFilter(-2500, -100);
                                            break;

                                        case "Wide":
                                            FlexRadio.ActiveSlice.UpdateFilter(-3000, -100);
                                            break;
                                    }
                                    break;

                                case "SAM":
                                case "AM":
                                    switch (Data)
                                    {
                                        case "Narrow":
                                            FlexRadio.ActiveSlice.UpdateFilter(-2800, 2800);
                                            break;

                                        case "Medium":
                                            FlexRadio.ActiveSlice.UpdateFilter(-4000, 4000);
                                            break;

                                        case "Wide":
                                            FlexRadio.ActiveSlice.UpdateFilter(-5000, 5000);
                                            break;
                                    }
                                    break;

                                case "CW":
                                    switch (Data)
                                    {
                                        case "Narrow":
                                            FlexRadio.ActiveSlice.UpdateFilter(-50, 50);
                                            break;

                                        case "Medium":
                                            FlexRadio.ActiveSlice.UpdateFilter(-300, 300);
                                            break;

                                        case "Wide":
                                            FlexRadio.ActiveSlice.UpdateFilter(-600, 600);
                                            break;
                                    }
                                    break;

                                default:
                                    break;
                            }

                            break;
                        default:
                            break;
                    }
                    break;

                // Minus, Simplex and Plus map to the Down, Simplex and Up offset directions;
                // MyRadioPropertyChange maps them back.
                case "Repeater Shift":
                    switch (Data)
                    {
                        case "Minus":
                            FlexRadio.ActiveSlice.RepeaterOffsetDirection = FMTXOffsetDirection.Down;
                            break;

                        case "Simplex":
                            FlexRadio.ActiveSlice.RepeaterOffsetDirection = FMTXOffsetDirection.Simplex;
                            break;

                        case "Plus":
                            FlexRadio.ActiveSlice.RepeaterOffsetDirection = FMTXOffsetDirection.Up;
                            break;
                    }
                    break;

                // Sends the text before the first space, so "67.0 Hz" sends "67.0", and switches
                // the CTCSS transmit tone on. A label without a space makes Substring throw, and
                // the request loop's catch then drops the rest of the batch.
                case "CTCSS":
                    FlexRadio.ActiveSlice.FMToneValue = Data.Substring(0, Data.IndexOf(' '));
                    FlexRadio.ActiveSlice.ToneMode = FMToneMode.CTCSS_TX;
                    break;

                default:
                    RadioState.FlagWarning("Invalid dropdown (" + Name + ") ignored by radio driver.");
                    break;
            }
        }

        private void SetSlider(string Name, string Data)
        {
            switch (Name)
            {
                // One slider serves two filters. In CW modes it sets the APF level, otherwise the
                // ANF level. MyRadioPropertyChange reports back only the level that matches the
                // mode.
                case "APF/ANF Level":
                    if (FlexRadio.ActiveSlice.DemodMode.Contains("CW")) FlexRadio.ActiveSlice.APFLevel = Numeric.ToInt(Data);
                    else FlexRadio.ActiveSlice.ANFLevel = Numeric.ToInt(Data);
                    break;

                case "Squelch Level":
                    FlexRadio.ActiveSlice.SquelchLevel = Numeric.ToInt(Data);
                    break;

                case "AGC-T":
                    FlexRadio.ActiveSlice.AGCThreshold = Numeric.ToInt(Data);
                    break;

                case "CW Speed":
                    FlexRadio.CWSpeed = Numeric.ToInt(Data);
                    break;

                case "BRK-IN Delay":
                    FlexRadio.CWDelay = Numeric.ToInt(Data);
                    break;

                case "DEXP Level":
                    FlexRadio.CompanderLevel = Numeric.ToInt(Data);
                    break;

                case "RF Power":
                    FlexRadio.RFPower = Numeric.ToInt(Data);
                    break;

                case "NB Level":
                    FlexRadio.ActiveSlice.NBLevel = Numeric.ToInt(Data);
                    break;

                case "NR Level":
                    FlexRadio.ActiveSlice.NRLevel = Numeric.ToInt(Data);
                    break;

                case "Tx Low Cut":
                    FlexRadio.TXFilterLow = Numeric.ToInt(Data);
                    break;

                case "Tx High Cut":
                    FlexRadio.TXFilterHigh = Numeric.ToInt(Data);
                    break;

                // A manual cut first switches the Rx Filter dropdown to Custom. The slider is a
                // positive distance that becomes a signed edge per mode. Examples for 200: USB low
                // cut gives FilterLow 200, LSB low cut gives FilterHigh -200, and AM or CW low cut
                // gives FilterLow -200.
                case "Rx Low Cut":
                    if (RadioState.dropdown["Rx Filter"] != "Custom")
                    {
                        RadioState.dropdown["Rx Filter"] = "Custom";
                        RadioState.FlagDirtyDropdown("Rx Filter");
                    }

                    string _mode = FlexRadio.ActiveSlice.DemodMode;
                    switch (_mode)
                    {
                        case "USB":
                        case "LSB":
                        case "SAM":
                        case "DIGU":
                        case "DIGL":
                        case "AM":
                        case "CW":
                            switch (_mode)
                            {
                                case "USB":
                                case "DIGU":
                                    FlexRadio.ActiveSlice.FilterLow = Numeric.ToInt(Data);
                                    break;

                                case "LSB":
                                case "DIGL":
                                    FlexRadio.ActiveSlice.FilterHigh = Numeric.ToInt(Data) * -1;
                                    break;

                                case "SAM":
                                case "AM":
                                case "CW":
                                    FlexRadio.ActiveSlice.FilterLow = Numeric.ToInt(Data) * -1;
                                    break;

                                default:
                                    break;
                            }

                            break;
                        default:
                            break;
                    }
                    break;

                // Examples for 2700: USB high cut gives FilterHigh 2700, LSB high cut gives
                // FilterLow -2700, and AM or CW high cut gives FilterHigh 2700.
                // MyRadioPropertyChange reverses these with Math.Abs.
                case "Rx High Cut":
                    if (RadioState.dropdown["Rx Filter"] != "Custom")
                    {
                        RadioState.dropdown["Rx Filter"] = "Custom";
                        RadioState.FlagDirtyDropdown("Rx Filter");
                    }

                    _mode = FlexRadio.ActiveSlice.DemodMode;
                    switch (_mode)
                    {
                        case "USB":
                        case "LSB":
                        case "SAM":
                        case "DIGU":
                        case "DIGL":
                        case "AM":
                        case "CW":
                            switch (_mode)
                            {
                                case "USB":
                                case "DIGU":
                                    FlexRadio.ActiveSlice.FilterHigh = Numeric.ToInt(Data);
                                    break;

                                case "LSB":
                                case "DIGL":
                                    FlexRadio.ActiveSlice.FilterLow = Numeric.ToInt(Data) * -1;
                                    break;

                                case "SAM":
                                case "AM":
                                case "CW":
                                    FlexRadio.ActiveSlice.FilterHigh = Numeric.ToInt(Data);
                                    break;

                                default:
                                    break;
                            }

                            break;
                        default:
                            break;
                    }
                    break;

                // A slider value of 60 becomes an offset of 0.6; MyRadioPropertyChange multiplies
                // by 100 for display.
                case "Repeater Offset":
                    FlexRadio.ActiveSlice.FMRepeaterOffsetFreq = Numeric.ToDouble(Data) / 100;
                    break;

                case "WNB Level":
                    FlexRadio.ActiveSlice.WNBLevel = Numeric.ToInt(Data);
                    break;

                default:
                    RadioState.FlagWarning("Invalid slider (" + Name + ") ignored by radio driver.");
                    break;
            }
        }

        /// <summary>
        /// Only CW text is accepted. Fault is written by the driver itself, and any other name is
        /// reported as a warning.
        /// </summary>
        private void SetMessage(string Name, string _Data)
        {
            switch (Name)
            {
                case "CW":
                     SetMsgCW(_Data);
                    break;

                default:
                    RadioState.FlagWarning("Invalid message (" + Name + ") ignored by radio driver.");
                    break;
            }
        }

        /// <summary>
        /// Keeps the first radio announced and ignores later announcements while one is held.
        /// Connect polls FlexRadio to notice that this handler has run.
        /// </summary>
        private void API_RadioAdded(object sender)
        {
            if (FlexRadio == null)
            {
                FlexRadio = (Flex.Smoothlake.FlexLib.Radio)sender;
                if (FlexRadio != null)
                {
                    radioFound = true;
                }
                else radioFound = false;
            }
        }

        /// <summary>
        /// Reacts only to the held radio. It reports the loss and runs Disconnect, which also ends
        /// the request loop.
        /// </summary>
        private void API_RadioRemoved(Flex.Smoothlake.FlexLib.Radio sender)
        {
            if (FlexRadio == sender)
            {
                RadioState.FlagError("Lost communication with radio. Restart Server");
                Disconnect();
            }
        }

        /// <summary>
        /// Takes the driver from no radio to a running state, and returns false at the first failed
        /// step after reporting it. Steps run in a fixed order. Discovery handlers are attached
        /// before API.Init. Radio handlers are attached before slice creation, because the slice
        /// waits rely on OnSliceAdded. Slices are assigned before InitModelFeatures, and handlers
        /// and meters are attached before InitRadioState starts polling. isConnected is set only on
        /// full success.
        /// </summary>
        private bool Connect()
        {
            API.RadioAdded += new API.RadioAddedEventHandler(API_RadioAdded);
            API.RadioRemoved += new API.RadioRemovedEventHandler(API_RadioRemoved);

            API.ProgramName = "RCForb Server";
            API.IsGUI = false;
            API.Init();

            RadioState.FlagInfo("Connecting to Radio.....");

            // Waits up to 240 times 25 ms, about 6 s, for API_RadioAdded to set FlexRadio.
            int count = 0;
            while (FlexRadio == null && count < 240)
            {
                Thread.Sleep(25);
                count++;
            }

            if (FlexRadio == null)
            {
                RadioState.FlagInfo("\n\nRadio not found.\nEnsure radio is connected to LAN and turned on.\nWindows firewall has an exception for RcForb server.\n");

                API.RadioAdded -= API_RadioAdded;
                API.RadioRemoved -= API_RadioRemoved;
                API.CloseSession();

                return false;
            }
            else
            {
                // Connecting to the found radio can still fail; that case is reported and returns
                // false.
                if (!FlexRadio.Connect(null))
                {
                    RadioState.FlagInfo("Unable to connect to radio");
                    return false;
                }
                else
                {
                    try
                    {
                        // Versions is filled asynchronously, so it gets up to 80 waits of 25 ms,
                        // about 2 s.
                        count = 0;
                        while (FlexRadio.Versions == null && count < 80)
                        {
                            Thread.Sleep(25);
                            count++;
                        }
                        Version version = new Version(FlexRadio.Versions.Split('#')[0].Split('=')[1]);
                        if (version < new Version(2, 6, 1, 146))
                        {
                            RadioState.FlagInfo("\nMinimum Version Required: 2.6.1.146");
                            return false;
                        }
                    }
                    catch
                    {
                        RadioState.FlagInfo("\nUnable to read Software Version. Minimum Version Required: 2.6.1.146");
                        return false;
                    }

                    // At least one GUI client must already be connected. The driver binds to the
                    // first client's ID, waiting up to 2 s for that ID to appear.
                    if (FlexRadio.GuiClients.Count == 0)
                    {
                        RadioState.FlagInfo("\nSmartSdr or a Maestro must be running on the LAN");
                        return false;
                    }
                    else
                    {
                        count = 0;
                        while (FlexRadio.GuiClients[0].ClientID == null && count < 80)
                        {
                            Thread.Sleep(25);
                            count++;
                        }

                        FlexRadio.BoundClientID = FlexRadio.GuiClients[0].ClientID;

                        FlexRadio.SliceAdded += new Flex.Smoothlake.FlexLib.Radio.SliceAddedEventHandler(OnSliceAdded);
                        FlexRadio.SliceRemoved += new Flex.Smoothlake.FlexLib.Radio.SliceRemovedEventHandler(OnSliceRemoved);
                        FlexRadio.PanadapterAdded += new Flex.Smoothlake.FlexLib.Radio.PanadapterAddedEventHandler(OnPanadapterAdded);
                        FlexRadio.PanadapterRemoved += new Flex.Smoothlake.FlexLib.Radio.PanadapterRemovedEventHandler(OnPanadapterRemoved);
                        InitDriver();

                        FlexRadio.PropertyChanged += new PropertyChangedEventHandler(OnRadioPropertyChange);
                        // DAX is switched on here, and MyRadioPropertyChange turns it back on
                        // whenever the radio reports it off.
                        FlexRadio.DAXOn = true;
                        
                        count = 0;
                        // Gives existing slices up to 2 s to be reported. If fewer than two are
                        // present afterwards, the missing ones are created below.
                        while (FlexRadio.SliceList.Count != 2 && count < 80)
                        {
                            Thread.Sleep(25);
                            count++;
                        }

                        // Slices are matched by Index only: 0 becomes A and 1 becomes B, and other
                        // indexes are ignored. Their frequencies are published as Hz text, so 14.2
                        // MHz becomes "14200000".
                        foreach (Slice slc in FlexRadio.SliceList)
                        {
                            if (slc.Index == 0)
                            {
                                SliceA = slc;
                                PanA = slc.Panadapter;
                                if (PanA == null) RadioState.FlagInfo("No Pan Adapter for SliceA");
                                RadioState.frequency = (slc.Freq * 1000000).ToString();
                                RadioState.FlagDirty("frequency");

                                RadioState.FlagInfo("Found Existing Slice A");
                            }

                            if (slc.Index == 1)
                            {
                                SliceB = slc;
                                PanB = slc.Panadapter;
                                if (PanB == null) RadioState.FlagInfo("No Pan Adapter for SliceB");
                                RadioState.frequencyB = (slc.Freq * 1000000).ToString();
                                RadioState.FlagDirty("frequencyB");

                                RadioState.FlagInfo("Found Existing Slice B");
                            }
                        }

                        if (SliceA == null)
                        {
                            // PanA is null at this point, because it is set only when a slice with
                            // index 0 already existed. The new slice is USB at 14.200 MHz.
                            // OnSliceAdded sets SliceA when the radio answers, and the 2 s wait
                            // below watches for that.
                            FlexRadio.RequestSlice(PanA, "USB", 14.200, "", false);

                            count = 0;
                            while (SliceA == null && count < 80)
                            {
                                Thread.Sleep(25);
                                count++;
                            }
                            if (SliceA == null)
                            {
                                RadioState.FlagInfo("Unable to create Slice A");
                                return false;
                            }
                            else
                            {
                                RadioState.FlagInfo("Created Slice A");
                                PanA = SliceA.Panadapter;
                                if (PanA == null) RadioState.FlagInfo("\nNo Panadapter for SliceA");
                            }
                        }

                        if (SliceB == null)
                        {
                            // Same as Slice A, but USB at 14.210 MHz, with OnSliceAdded setting
                            // SliceB.
                            FlexRadio.RequestSlice(PanB, "USB", 14.210, "", false);

                            count = 0;
                            while (SliceB == null && count < 80)
                            {
                                Thread.Sleep(25);
                                count++;
                            }

                            if (SliceB == null)
                            {
                                RadioState.FlagInfo("Unable to create Slice B");
                                return false;
                            }
                            else
                            {
                                RadioState.FlagInfo("Created Slice B");
                                PanB = SliceB.Panadapter;
                                if (PanB == null) RadioState.FlagInfo("\nNo Panadapter for SliceB");
                            }
                        }

                        Thread.Sleep(250);

                        // On failure only the discovery handlers and the API session are closed
                        // before returning false.
                        if (!InitModelFeatures())
                        {
                            API.RadioAdded -= API_RadioAdded;
                            API.RadioRemoved -= API_RadioRemoved;
                            API.CloseSession();

                            return false;
                        }
                        else
                        {

                            // Read again in case the slice had no panadapter when it was first
                            // taken. Handlers are attached only to panadapters that exist.
                            if (PanA == null) PanA = SliceA.Panadapter;
                            if (PanA != null) PanA.PropertyChanged += new PropertyChangedEventHandler(OnPanAdapterAChange);

                            if (PanB == null) PanB = SliceB.Panadapter;
                            if (PanB != null) PanB.PropertyChanged += new PropertyChangedEventHandler(OnPanAdapterBChange);

                            SliceA.PropertyChanged += new PropertyChangedEventHandler(OnSliceAPropertyChange);
                            SliceA.SMeterDataReady += new Slice.SMeterDataReadyEventHandler(OnSMeterData);

                            SliceB.PropertyChanged += new PropertyChangedEventHandler(OnSliceBPropertyChange);
                            SliceB.SMeterDataReady += new Slice.SMeterDataReadyEventHandler(OnSMeterBData);

                            // Meters are looked up by name. Every DataReady handler decides on its
                            // own whether its reading is shown, based on Mox and the Tx Meter
                            // dropdown.
                            MicMeter = FlexRadio.FindMeterByName("MIC");
                            MicMeter.DataReady += new Meter.DataReadyEventHandler(OnMicMeterData);
                            MicMeterMin = Convert.ToInt32(MicMeter.Low);
                            MicMeterMax = Convert.ToInt32(MicMeter.High);
                            // Shifts a negative scale so the published values start at 0; see the
                            // example at the MicMeter fields.
                            if(MicMeterMin < 0)
                            {
                                MicMeterDelta = Math.Abs(MicMeterMin);
                                MicMeterMin = MicMeterMin + MicMeterDelta;
                                MicMeterMax = MicMeterMax + MicMeterDelta;
                            }

                            PowerMeter = FlexRadio.FindMeterByName("FWDPWR");
                            PowerMeter.DataReady += new Meter.DataReadyEventHandler(OnPowerMeterData);

                            SwrMeter = FlexRadio.FindMeterByName("SWR");
                            SwrMeter.DataReady += new Meter.DataReadyEventHandler(OnSwrMeterData);

                            CompMeter = FlexRadio.FindMeterByName("COMPPEAK");
                            CompMeter.DataReady += new Meter.DataReadyEventHandler(OnCompMeterData);

                            // Stored so a removed panadapter can later be recognized by its stream
                            // ID.
                            if (PanA != null) PanIdA = PanA.StreamID;
                            if (PanB != null) PanIdB = PanB.StreamID;

                            // Pushes the initial state and starts PollButtons, so it comes after
                            // all handlers are attached.
                            InitRadioState();
                            RadioState.FlagInfo("\n" + RadioState.radio + " is Ready");
                            RadioState.isConnected = true;
                            return true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stops and releases everything; called from the request loop, from Dispose and after
        /// radio loss. The 125 ms pause gives loops that poll isRunning a chance to leave before
        /// handlers are removed. All unsubscribing sits in one try, so a failure in any step skips
        /// the rest of it but not the radio disconnect and session close at the end.
        /// </summary>
        private void Disconnect()
        {
            isRunning = false;
            Thread.Sleep(125);

            if (pollButtons != null && pollButtons.IsAlive)
            {
                // Waits up to 200 ms for PollButtons to leave its loop, then aborts it.
                if (!pollButtons.Join(200) && pollButtons != null) pollButtons.Abort();
            }

            try
            {
                if (FlexRadio != null)
                {
                    API.RadioAdded -= API_RadioAdded;
                    API.RadioRemoved -= API_RadioRemoved;
                    FlexRadio.PropertyChanged -= OnRadioPropertyChange;
                    FlexRadio.SliceAdded -= new Flex.Smoothlake.FlexLib.Radio.SliceAddedEventHandler(OnSliceAdded);
                    FlexRadio.SliceRemoved -= new Flex.Smoothlake.FlexLib.Radio.SliceRemovedEventHandler(OnSliceRemoved);
                    FlexRadio.PanadapterAdded -= new Flex.Smoothlake.FlexLib.Radio.PanadapterAddedEventHandler(OnPanadapterAdded);
                    FlexRadio.PanadapterRemoved -= new Flex.Smoothlake.FlexLib.Radio.PanadapterRemovedEventHandler(OnPanadapterRemoved);
                    MicMeter.DataReady -= new Meter.DataReadyEventHandler(OnMicMeterData);
                    PowerMeter.DataReady -= new Meter.DataReadyEventHandler(OnPowerMeterData);
                    SwrMeter.DataReady -= new Meter.DataReadyEventHandler(OnSwrMeterData);
                    CompMeter.DataReady -= new Meter.DataReadyEventHandler(OnCompMeterData);
                }

                if (SliceA != null)
                {
                    SliceA.PropertyChanged -= new PropertyChangedEventHandler(OnSliceAPropertyChange);
                    SliceA.SMeterDataReady -= new Slice.SMeterDataReadyEventHandler(OnSMeterData);
                    if(PanA != null) PanA.PropertyChanged -= new PropertyChangedEventHandler(OnPanAdapterAChange);
                    // Slices are closed only when IsSmartSdrRunning finds no matching process and
                    // the model name has no "M"; otherwise they are left to the running client.
                    if(!IsSmartSdrRunning() && !RadioState.radio.Contains("M")) SliceA.Close();
                } //Close here so SmartSdr knows what to put on panels when opened.
                if (SliceB != null)
                {
                    SliceB.PropertyChanged -= new PropertyChangedEventHandler(OnSliceBPropertyChange);
                    SliceB.SMeterDataReady -= new Slice.SMeterDataReadyEventHandler(OnSMeterBData);
                    if (PanB != null) PanB.PropertyChanged -= new PropertyChangedEventHandler(OnPanAdapterBChange);
                    if (!IsSmartSdrRunning() && !RadioState.radio.Contains("M")) SliceB.Close();
                } //Close here so SmartSdr knows what to put on panels when opened.
            }
            catch (Exception)
            {
            }

            // Runs even when the unsubscribing above threw, so the radio link and API session are
            // always closed here.
            if (FlexRadio != null) FlexRadio.Disconnect();
            API.CloseSession();

            if(RadioState != null) RadioState.isConnected = false;
        }

        /// <summary>
        /// Mirrors Slice A into RadioState. Frequency and Lock are handled whatever slice is
        /// active; every other property only while A is active, so the shared controls show the
        /// active VFO. Those are forwarded to OnRadioPropertyChange with the slice as sender, which
        /// makes MyRadioPropertyChange read this slice rather than the radio's active one.
        /// </summary>
        private void OnSliceAPropertyChange(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Freq")
            {
                // Compared as Hz text, so a re-raised frequency that did not change is not
                // flagged.
                if ((SliceA.Freq * 1000000).ToString() != RadioState.frequency)
                {
                    RadioState.frequency = (SliceA.Freq * 1000000).ToString();
                    RadioState.FlagDirty("frequency");
                }
            }

            // A lock change on either slice is copied to the other, and the button is updated only
            // when it differs. If the copy raises B's Lock event, B's handler finds the button
            // already matching, so the exchange stops there.
            if (e.PropertyName == "Lock")
            {
                if (RadioState.button["Lock"] != Numeric.FromBool(SliceA.Lock))
                {
                    RadioState.button["Lock"] = Numeric.FromBool(SliceA.Lock);
                    RadioState.FlagDirtyButton("Lock");
                    SliceB.Lock = SliceA.Lock;
                }
            }

            // Only the active slice feeds the shared controls, so an inactive A cannot overwrite
            // what B shows.
            if (SliceA.Active)
            {
                switch (e.PropertyName)
                {
                    case "TXAnt":
                        OnRadioPropertyChange(SliceA, new PropertyChangedEventArgs("TXAnt"));
                        break;

                    case "RXAnt":
                        OnRadioPropertyChange(SliceA, new PropertyChangedEventArgs("RXAnt"));
                        break;

                    case "AGCMode":
                        OnRadioPropertyChange(SliceA, new PropertyChangedEventArgs("AGCMode"));
                        break;

                    case "AGCThreshold":
                        OnRadioPropertyChange(SliceA, new PropertyChangedEventArgs("AGCThreshold"));
                        break;

                    case "ANFOn":
                        OnRadioPropertyChange(SliceA, new PropertyChangedEventArgs("ANFOn"));
                        break;

                    case "APFOn":
                        OnRadioPropertyChange(SliceA, new PropertyChangedEventArgs("APFOn"));
                        break;

                    case "ANFLevel":
                        OnRadioPropertyChange(SliceA, new PropertyChangedEventArgs("ANFLevel"));
                        break;

                    case "APFLevel":
                        OnRadioPropertyChange(SliceA, new PropertyChangedEventArgs("APFLevel"));
                        break;

                    case "NBOn":
                        OnRadioPropertyChange(SliceA, new PropertyChangedEventArgs("NBOn"));
                        break;

                    case "NBLevel":
                        OnRadioPropertyChange(SliceA, new PropertyChangedEventArgs("NBLevel"));
                        break;

                    case "NROn":
                        OnRadioPropertyChange(SliceA, new PropertyChangedEventArgs("NROn"));
                        break;

                    case "NRLevel":
                        OnRadioPropertyChange(SliceA, new PropertyChangedEventArgs("NRLevel"));
                        break;

                    // Either edge change refreshes both cut sliders, because in LSB modes each
                    // slider reads the opposite edge.
                    case "FilterHigh":
                    case "FilterLow":
                        OnRadioPropertyChange(SliceA, new PropertyChangedEventArgs("FilterHigh"));
                        OnRadioPropertyChange(SliceA, new PropertyChangedEventArgs("FilterLow"));
                        break;

                    case "DemodMode":
                        OnRadioPropertyChange(SliceA, new PropertyChangedEventArgs("DemodMode"));
                        break;

                    case "FMToneValue":
                        OnRadioPropertyChange(SliceA, new PropertyChangedEventArgs("FMToneValue"));
                        break;

                    case "RepeaterOffsetDirection":
                        OnRadioPropertyChange(SliceA, new PropertyChangedEventArgs("RepeaterOffsetDirection"));
                        break;

                    case "FMRepeaterOffsetFreq":
                        OnRadioPropertyChange(SliceA, new PropertyChangedEventArgs("FMRepeaterOffsetFreq"));
                        break;

                    case "ToneMode":
                        OnRadioPropertyChange(SliceA, new PropertyChangedEventArgs("ToneMode"));
                        break;

                    // A newly active slice pushes every shown setting except frequency, which is
                    // tracked for both slices anyway, followed by its panadapter's WNB level and
                    // RF gain. DAX channel 1 is set first.
                    case "Active":
                        SliceA.DAXChannel = 1;

                        //Send all except freq property.
                        OnRadioPropertyChange(SliceA, new PropertyChangedEventArgs("DemodMode"));
                        OnRadioPropertyChange(SliceA, new PropertyChangedEventArgs("TXAnt"));
                        OnRadioPropertyChange(SliceA, new PropertyChangedEventArgs("RXAnt"));
                        OnRadioPropertyChange(SliceA, new PropertyChangedEventArgs("AGCMode"));
                        OnRadioPropertyChange(SliceA, new PropertyChangedEventArgs("AGCThreshold"));
                        OnRadioPropertyChange(SliceA, new PropertyChangedEventArgs("ANFOn"));
                        OnRadioPropertyChange(SliceA, new PropertyChangedEventArgs("APFOn"));
                        OnRadioPropertyChange(SliceA, new PropertyChangedEventArgs("ANFLevel"));
                        OnRadioPropertyChange(SliceA, new PropertyChangedEventArgs("APFLevel"));
                        OnRadioPropertyChange(SliceA, new PropertyChangedEventArgs("NBOn"));
                        OnRadioPropertyChange(SliceA, new PropertyChangedEventArgs("NBLevel"));
                        OnRadioPropertyChange(SliceA, new PropertyChangedEventArgs("NROn"));
                        OnRadioPropertyChange(SliceA, new PropertyChangedEventArgs("NRLevel"));
                        OnRadioPropertyChange(SliceA, new PropertyChangedEventArgs("FilterHigh"));
                        OnRadioPropertyChange(SliceA, new PropertyChangedEventArgs("FilterLow"));
                        OnRadioPropertyChange(SliceA, new PropertyChangedEventArgs("FMToneValue"));
                        OnRadioPropertyChange(SliceA, new PropertyChangedEventArgs("RepeaterOffsetDirection"));
                        OnRadioPropertyChange(SliceA, new PropertyChangedEventArgs("FMRepeaterOffsetFreq"));
                        OnRadioPropertyChange(SliceA, new PropertyChangedEventArgs("ToneMode"));
                        OnRadioPropertyChange(SliceA, new PropertyChangedEventArgs("SquelchLevel"));
                        OnRadioPropertyChange(SliceA, new PropertyChangedEventArgs("SquelchOn"));
                        OnRadioPropertyChange(SliceA, new PropertyChangedEventArgs("WNBOn"));

                        if (PanA != null)
                        {
                            OnPanAdapterAChange(PanA, new PropertyChangedEventArgs("WNBLevel"));
                            OnPanAdapterAChange(PanA, new PropertyChangedEventArgs("RFGain"));
                        }

                        break;
                    case "DaxChannel":
                        if (SliceA.DAXChannel != 1) SliceA.DAXChannel = 1; //Force DAX Channel 1 to be used.
                        break;
                    case "SquelchLevel":
                        OnRadioPropertyChange(SliceA, new PropertyChangedEventArgs("SquelchLevel"));
                        break;
                    case "WNBOn":
                        OnRadioPropertyChange(SliceA, new PropertyChangedEventArgs("WNBOn"));
                        break;

                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Mirror of OnSliceAPropertyChange for Slice B, writing frequencyB instead of frequency.
        /// It also forwards SquelchOn while B is active.
        /// </summary>
        private void OnSliceBPropertyChange(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Freq")
            {
                if ((SliceB.Freq * 1000000).ToString() != RadioState.frequencyB)
                {
                    RadioState.frequencyB = (SliceB.Freq * 1000000).ToString();
                    RadioState.FlagDirty("frequencyB");
                }
            }

            // Same two-way lock copy as in the Slice A handler, here from B to A.
            if (e.PropertyName == "Lock")
            {
                if (RadioState.button["Lock"] != Numeric.FromBool(SliceB.Lock))
                {
                    RadioState.button["Lock"] = Numeric.FromBool(SliceB.Lock);
                    RadioState.FlagDirtyButton("Lock");
                    SliceA.Lock = SliceB.Lock;
                }
            }

            if (SliceB.Active)
            {
                switch (e.PropertyName)
                {
                    case "TXAnt":
                        OnRadioPropertyChange(SliceB, new PropertyChangedEventArgs("TXAnt"));
                        break;

                    case "RXAnt":
                        OnRadioPropertyChange(SliceB, new PropertyChangedEventArgs("RXAnt"));
                        break;

                    case "AGCMode":
                        OnRadioPropertyChange(SliceB, new PropertyChangedEventArgs("AGCMode"));
                        break;

                    case "AGCThreshold":
                        OnRadioPropertyChange(SliceB, new PropertyChangedEventArgs("AGCThreshold"));
                        break;

                    case "ANFOn":
                        OnRadioPropertyChange(SliceB, new PropertyChangedEventArgs("ANFOn"));
                        break;

                    case "APFOn":
                        OnRadioPropertyChange(SliceB, new PropertyChangedEventArgs("APFOn"));
                        break;

                    case "ANFLevel":
                        OnRadioPropertyChange(SliceB, new PropertyChangedEventArgs("ANFLevel"));
                        break;

                    case "APFLevel":
                        OnRadioPropertyChange(SliceB, new PropertyChangedEventArgs("APFLevel"));
                        break;

                    case "NBOn":
                        OnRadioPropertyChange(SliceB, new PropertyChangedEventArgs("NBOn"));
                        break;

                    case "NBLevel":
                        OnRadioPropertyChange(SliceB, new PropertyChangedEventArgs("NBLevel"));
                        break;

                    case "NROn":
                        OnRadioPropertyChange(SliceB, new PropertyChangedEventArgs("NROn"));
                        break;

                    case "NRLevel":
                        OnRadioPropertyChange(SliceB, new PropertyChangedEventArgs("NRLevel"));
                        break;

                    case "FilterHigh":
                    case "FilterLow":
                        OnRadioPropertyChange(SliceB, new PropertyChangedEventArgs("FilterHigh"));
                        OnRadioPropertyChange(SliceB, new PropertyChangedEventArgs("FilterLow"));
                        break;

                    case "DemodMode":
                        OnRadioPropertyChange(SliceB, new PropertyChangedEventArgs("DemodMode"));
                        break;

                    case "FMToneValue":
                        OnRadioPropertyChange(SliceB, new PropertyChangedEventArgs("FMToneValue"));
                        break;

                    case "RepeaterOffsetDirection":
                        OnRadioPropertyChange(SliceB, new PropertyChangedEventArgs("RepeaterOffsetDirection"));
                        break;

                    case "FMRepeaterOffsetFreq":
                        OnRadioPropertyChange(SliceB, new PropertyChangedEventArgs("FMRepeaterOffsetFreq"));
                        break;

                    case "ToneMode":
                        OnRadioPropertyChange(SliceB, new PropertyChangedEventArgs("ToneMode"));
                        break;

                    case "Lock":
                        if (RadioState.button["Lock"] != Numeric.FromBool(SliceB.Lock))
                        {
                            RadioState.button["Lock"] = Numeric.FromBool(SliceB.Lock);
                            RadioState.FlagDirtyButton("Lock");
                            SliceB.Lock = SliceB.Lock;
                        }
                        break;

                    case "Active":
                        SliceB.DAXChannel = 1;

                        //Send all except freq property.
                        OnRadioPropertyChange(SliceB, new PropertyChangedEventArgs("DemodMode"));
                        OnRadioPropertyChange(SliceB, new PropertyChangedEventArgs("TXAnt"));
                        OnRadioPropertyChange(SliceB, new PropertyChangedEventArgs("RXAnt"));
                        OnRadioPropertyChange(SliceB, new PropertyChangedEventArgs("AGCMode"));
                        OnRadioPropertyChange(SliceB, new PropertyChangedEventArgs("AGCThreshold"));
                        OnRadioPropertyChange(SliceB, new PropertyChangedEventArgs("ANFOn"));
                        OnRadioPropertyChange(SliceB, new PropertyChangedEventArgs("APFOn"));
                        OnRadioPropertyChange(SliceB, new PropertyChangedEventArgs("ANFLevel"));
                        OnRadioPropertyChange(SliceB, new PropertyChangedEventArgs("APFLevel"));
                        OnRadioPropertyChange(SliceB, new PropertyChangedEventArgs("NBOn"));
                        OnRadioPropertyChange(SliceB, new PropertyChangedEventArgs("NBLevel"));
                        OnRadioPropertyChange(SliceB, new PropertyChangedEventArgs("NROn"));
                        OnRadioPropertyChange(SliceB, new PropertyChangedEventArgs("NRLevel"));
                        OnRadioPropertyChange(SliceB, new PropertyChangedEventArgs("FilterHigh"));
                        OnRadioPropertyChange(SliceB, new PropertyChangedEventArgs("FilterLow"));
                        OnRadioPropertyChange(SliceB, new PropertyChangedEventArgs("FMToneValue"));
                        OnRadioPropertyChange(SliceB, new PropertyChangedEventArgs("RepeaterOffsetDirection"));
                        OnRadioPropertyChange(SliceB, new PropertyChangedEventArgs("FMRepeaterOffsetFreq"));
                        OnRadioPropertyChange(SliceB, new PropertyChangedEventArgs("ToneMode"));
                        OnRadioPropertyChange(SliceB, new PropertyChangedEventArgs("SquelchLevel"));
                        OnRadioPropertyChange(SliceB, new PropertyChangedEventArgs("SquelchOn"));
                        OnRadioPropertyChange(SliceB, new PropertyChangedEventArgs("WNBOn"));

                        if (PanB != null)
                        {
                            OnPanAdapterBChange(PanB, new PropertyChangedEventArgs("WNBLevel"));
                            OnPanAdapterBChange(PanB, new PropertyChangedEventArgs("RFGain"));
                        }

                        break;
                    case "DaxChannel":
                        if (SliceB.DAXChannel != 1) SliceB.DAXChannel = 1; //Force DAX Channel 1 to be used.
                        break;
                    case "SquelchLevel":
                        OnRadioPropertyChange(SliceB, new PropertyChangedEventArgs("SquelchLevel"));
                        break;
                    // Squelch on or off is forwarded to the SQL button while B is active.
                    case "SquelchOn":
                        OnRadioPropertyChange(SliceB, new PropertyChangedEventArgs("SquelchOn"));
                        break;
                    case "WNBOn":
                        OnRadioPropertyChange(SliceB, new PropertyChangedEventArgs("WNBOn"));
                        break;
                    default:
                        break;
                }
            }
        }

        private void OnTxBandSettingsAdded(TxBandSettings txBandSettings)
        {
        }

        private void OnTxBandSettingsRemoved(TxBandSettings txBandSettings)
        {
        }

        /// <summary>
        /// Adopts new slices by index and attaches their handlers. Connect and the slice rebuilds
        /// wait for the assignment made here. Slices with other indexes are ignored.
        /// </summary>
        private void OnSliceAdded(Slice sender)
        {
            if (sender.Index == 0)
            {
                SliceA = sender;
                SliceA.PropertyChanged += new PropertyChangedEventHandler(OnSliceAPropertyChange);
                SliceA.SMeterDataReady += new Slice.SMeterDataReadyEventHandler(OnSMeterData);
            }
            else if (sender.Index == 1)
            {
                SliceB = sender;
                SliceB.PropertyChanged += new PropertyChangedEventHandler(OnSliceBPropertyChange);
                SliceB.SMeterDataReady += new Slice.SMeterDataReadyEventHandler(OnSMeterBData);
            }
        }

        /// <summary>
        /// Detaches the lost slice's handlers and rebuilds it on a separate thread, because the
        /// rebuild sleeps while it waits for OnSliceAdded. Slices other than A and B only produce
        /// the info message.
        /// </summary>
        private void OnSliceRemoved(Slice sender)
        {
            RadioState.FlagInfo("Slice Removed: " + sender.Letter);
            if (SliceA != null && sender == SliceA)
            {
                SliceA.PropertyChanged -= new PropertyChangedEventHandler(OnSliceAPropertyChange);
                SliceA.SMeterDataReady -= new Slice.SMeterDataReadyEventHandler(OnSMeterData);
                Thread thread = new Thread(() =>
                {
                    Thread.CurrentThread.IsBackground = true;
                    RecreateSliceA();
                });
                thread.Start();
            }
            else if(SliceB != null && sender == SliceB)
            {
                SliceB.PropertyChanged -= new PropertyChangedEventHandler(OnSliceBPropertyChange);
                SliceB.SMeterDataReady -= new Slice.SMeterDataReadyEventHandler(OnSMeterBData);
                Thread thread = new Thread(() =>
                {
                    Thread.CurrentThread.IsBackground = true;
                    RecreateSliceB();
                });
                thread.Start();
            }
        }

        /// <summary>
        /// Reflects PanA's RF gain, WNB level and WNB state. The gain is matched against fixed
        /// values and written as the Pre Amp label, so 16 becomes "+16 dB"; a gain not in the list
        /// leaves the dropdown alone. Exceptions are swallowed, so none propagates to the event
        /// source.
        /// </summary>
        private void OnPanAdapterAChange(object sender, PropertyChangedEventArgs e)
        {
            Panadapter pan = (Panadapter)sender;

            try
            {
                switch (e.PropertyName)
                {
                    case "RFGain":
                        // Each branch writes only when the stored label differs, so a repeated
                        // gain event causes no new flag.
                        if (pan.RFGain == -10)
                        {
                            if (RadioState.dropdown["Pre Amp"] != "-10")
                            {
                                RadioState.dropdown["Pre Amp"] = "-10 dB";
                                RadioState.FlagDirtyDropdown("Pre Amp");
                            }
                        }
                        else if (pan.RFGain == -8)
                        {
                            if (RadioState.dropdown["Pre Amp"] != "-8 dB")
                            {
                                RadioState.dropdown["Pre Amp"] = "-8 dB";
                                RadioState.FlagDirtyDropdown("Pre Amp");
                            }
                        }
                        else if (pan.RFGain == 0)
                        {
                            if (RadioState.dropdown["Pre Amp"] != "0 dB")
                            {
                                RadioState.dropdown["Pre Amp"] = "0 dB";
                                RadioState.FlagDirtyDropdown("Pre Amp");
                            }
                        }
                        else if (pan.RFGain == 8)
                        {
                            if (RadioState.dropdown["Pre Amp"] != "+8 dB")
                            {
                                RadioState.dropdown["Pre Amp"] = "+8 dB";
                                RadioState.FlagDirtyDropdown("Pre Amp");
                            }
                        }
                        else if (pan.RFGain == 10)
                        {
                            if (RadioState.dropdown["Pre Amp"] != "+10 dB")
                            {
                                RadioState.dropdown["Pre Amp"] = "+10 dB";
                                RadioState.FlagDirtyDropdown("Pre Amp");
                            }
                        }
                        else if (pan.RFGain == 16)
                        {
                            if (RadioState.dropdown["Pre Amp"] != "+16 dB")
                            {
                                RadioState.dropdown["Pre Amp"] = "+16 dB";
                                RadioState.FlagDirtyDropdown("Pre Amp");
                            }
                        }
                        else if (pan.RFGain == 20)
                        {
                            if (RadioState.dropdown["Pre Amp"] != "+20 dB")
                            {
                                RadioState.dropdown["Pre Amp"] = "+20 dB";
                                RadioState.FlagDirtyDropdown("Pre Amp");
                            }
                        }
                        else if (pan.RFGain == 24)
                        {
                            if (RadioState.dropdown["Pre Amp"] != "+24 dB")
                            {
                                RadioState.dropdown["Pre Amp"] = "+24 dB";
                                RadioState.FlagDirtyDropdown("Pre Amp");
                            }
                        }
                        else if (pan.RFGain == 30)
                        {
                            if (RadioState.dropdown["Pre Amp"] != "+30")
                            {
                                RadioState.dropdown["Pre Amp"] = "+30 dB";
                                RadioState.FlagDirtyDropdown("Pre Amp");
                            }
                        }
                        else if (pan.RFGain == 32)
                        {
                            if (RadioState.dropdown["Pre Amp"] != "+32")
                            {
                                RadioState.dropdown["Pre Amp"] = "+32 dB";
                                RadioState.FlagDirtyDropdown("Pre Amp");
                            }
                        }
                        else if (pan.RFGain == 40)
                        {
                            if (RadioState.dropdown["Pre Amp"] != "+40")
                            {
                                RadioState.dropdown["Pre Amp"] = "+40 dB";
                                RadioState.FlagDirtyDropdown("Pre Amp");
                            }
                        }
                        break;
                    // WNB Level is shown as the panadapter's number converted to text; it is
                    // flagged only when that text changed.
                    case "WNBLevel":
                        if (RadioState.slider["WNB Level"] != pan.WNBLevel.ToString())
                        {
                            RadioState.slider["WNB Level"] = pan.WNBLevel.ToString();
                            RadioState.FlagDirtySlider("WNB Level");
                        }
                        break;
                    case "WNBOn":
                        if (RadioState.button["WNB"] != Numeric.FromBool(pan.WNBOn))
                        {
                            RadioState.button["WNB"] = Numeric.FromBool(pan.WNBOn);
                            RadioState.FlagDirtyButton("WNB");
                        }
                        break;
                }
            }
            catch { }
        }

        /// <summary>
        /// Handles only WNB values; PanB's RF gain is not mirrored, so Pre Amp always shows PanA's
        /// gain. Band changes are recognized and ignored.
        /// </summary>
        private void OnPanAdapterBChange(object sender, PropertyChangedEventArgs e)
        {
            Panadapter pan = (Panadapter)sender;

            try
            {
                switch (e.PropertyName)
                {
                    case "Band":
                        break;
                    case "WNBLevel":
                        if (RadioState.slider["WNB Level"] != pan.WNBLevel.ToString())
                        {
                            RadioState.slider["WNB Level"] = pan.WNBLevel.ToString();
                            RadioState.FlagDirtySlider("WNB Level");
                        }
                        break;
                    case "WNBOn":
                        // PanB's WNB state is shown only while SliceB is the radio's active slice.
                        if (FlexRadio.ActiveSlice == SliceB)
                        {
                            if (RadioState.button["WNB"] != Numeric.FromBool(pan.WNBOn))
                            {
                                RadioState.button["WNB"] = Numeric.FromBool(pan.WNBOn);
                                RadioState.FlagDirtyButton("WNB");
                            }
                        }
                        break;
                }
            }
            catch { }
        }

        /// <summary>
        /// Records every new panadapter for the ReCreatePanA and ReCreatePanB waits, without
        /// checking which request it answers.
        /// </summary>
        private void OnPanadapterAdded(Panadapter sender, Object e)
        {
            NewPanObject = sender;
            NewPan = true;
        }

        private void OnPanadapterRemoved(Panadapter sender)
        {
            if (!IsSmartSdrRunning()) //Not needed if Flex closes down
            {
                return;
            }
            else if (sender.StreamID == PanIdA)
            {
                // The rebuild runs on its own thread because it waits up to several seconds for
                // OnPanadapterAdded. PanIdA is checked before PanIdB, and any other stream ID is
                // ignored.
                Thread thread = new Thread(() =>
                {
                    Thread.CurrentThread.IsBackground = true;
                    ReCreatePanA();
                });
                thread.Start();
            }
            else if (sender.StreamID == PanIdB)
            {
                Thread thread = new Thread(() =>
                {
                    Thread.CurrentThread.IsBackground = true;
                    ReCreatePanB();
                });
                thread.Start();
            }
        }

        // The IsSmartSdrRunning method checks if the process name of the software is running in the application.
        private bool IsSmartSdrRunning()
        {
            // Substring match on each process name, so any process whose name contains the text
            // counts. Every call walks the full process list.
            foreach (Process clsProcess in Process.GetProcesses())
            {
                if (clsProcess.ProcessName.Contains("SmartSDR")) //Make sure it is running.
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Entry point for radio events and for the slice events forwarded above. Any exception
        /// from the mirroring is swallowed, so one failing property does not break event delivery.
        /// </summary>
        private void OnRadioPropertyChange(object sender, PropertyChangedEventArgs e)
        {
            try
            {
                MyRadioPropertyChange(sender, e);
            }
            catch { }
        }

        /// <summary>
        /// Maps one property change onto RadioState. The sender decides which slice sl is: the
        /// radio's active slice for radio events, or the given slice for forwarded ones. Radio-wide
        /// properties read FlexRadio directly. Each case compares the new text with the stored text
        /// and flags only on change; properties not listed are ignored.
        /// </summary>
        private void MyRadioPropertyChange(object sender, PropertyChangedEventArgs e)
        {
            Slice sl = null;
            string value = "";

            try
            {
                // If reading the sender throws, the change is dropped. A sender of any other type
                // leaves sl null, which is fine for the radio-wide cases.
                if (sender != null)
                {
                    if (sender.GetType() == typeof(Flex.Smoothlake.FlexLib.Radio))
                    {
                        Flex.Smoothlake.FlexLib.Radio rad = (Flex.Smoothlake.FlexLib.Radio)sender;
                        sl = rad.ActiveSlice;
                    }
                    else if (sender.GetType() == typeof(Slice))
                    {
                        sl = (Slice)sender;
                    }
                }
            }
            catch
            {
                return;
            }

            switch (e.PropertyName)
            {
                case "ActiveSlice":
                    break;

                case "AGCMode":
                    // Reverse of SetDropdown's AGC mapping; any value outside the five known modes
                    // is shown as "Off".
                    switch (sl.AGCMode)
                    {
                        case AGCMode.None:
                            value = "None";
                            break;

                        case AGCMode.Off:
                            value = "Off";
                            break;

                        case AGCMode.Slow:
                            value = "Slow";
                            break;

                        case AGCMode.Medium:
                            value = "Med";
                            break;

                        case AGCMode.Fast:
                            value = "Fast";
                            break;

                        default:
                            value = "Off";
                            break;
                    }

                    if (RadioState.dropdown["AGC"] != value)
                    {
                        RadioState.dropdown["AGC"] = value;
                        RadioState.FlagDirtyDropdown("AGC");
                    }
                    break;

                case "AGCThreshold":
                    value = RadioState.slider["AGC-T"];
                    if (value != sl.AGCThreshold.ToString())
                    {
                        RadioState.slider["AGC-T"] = sl.AGCThreshold.ToString();
                        RadioState.FlagDirtySlider("AGC-T");
                    }
                    break;

                case "CompanderOn":
                    if (RadioState.button["DEXP"] != Numeric.FromBool(FlexRadio.CompanderOn))
                    {
                        RadioState.button["DEXP"] = Numeric.FromBool(FlexRadio.CompanderOn);
                        RadioState.FlagDirtyButton("DEXP");
                    }
                    break;

                // Keeps DAX on: whenever the radio reports DAXOn false, it is switched back on.
                case "DAXOn":
                    if (!FlexRadio.DAXOn) FlexRadio.DAXOn = true;
                    break;

                case "FMToneValue":
                    // " Hz" is appended so the value matches the list labels; SetDropdown strips
                    // it again.
                    if (RadioState.dropdown["CTCSS"] != sl.FMToneValue + " Hz")
                    {
                        RadioState.dropdown["CTCSS"] = sl.FMToneValue + " Hz";
                        RadioState.FlagDirtyDropdown("CTCSS");
                    }
                    break;

                // Reverse of SetDropdown's mapping: Down becomes Minus, Simplex stays Simplex, and
                // Up becomes Plus.
                case "RepeaterOffsetDirection":
                    if (sl.RepeaterOffsetDirection == FMTXOffsetDirection.Down) value = "Minus";
                    else if (sl.RepeaterOffsetDirection == FMTXOffsetDirection.Simplex) value = "Simplex";
                    else if (sl.RepeaterOffsetDirection == FMTXOffsetDirection.Up) value = "Plus";
                    if (RadioState.dropdown["Repeater Shift"] != value)
                    {
                        RadioState.dropdown["Repeater Shift"] = value;
                        RadioState.FlagDirtyDropdown("Repeater Shift");
                    }
                    break;

                case "ToneMode":
                    if (sl.ToneMode == FMToneMode.CTCSS_TX) value = "1";
                    else value = "0";
                    if (RadioState.button["Tone"] != value)
                    {
                        RadioState.button["Tone"] = value;
                        RadioState.FlagDirtyButton("Tone");
                    }
                    break;

                case "ATUTuneStatus":
                    try
                    {
                        // Start received and tune in progress both show ATU on and BYP off.
                        // Invalid SWR and bypass received both show BYP on and ATU off. Any other
                        // status changes neither button.
                        if (FlexRadio.ATUTuneStatus == ATUTuneStatus.StartReceived)
                        {
                            if (RadioState.button["ATU"] != "1")
                            {
                                RadioState.button["ATU"] = "1";
                                RadioState.FlagDirtyButton("ATU");
                            }
                            if (RadioState.button["BYP"] != "0")
                            {
                                RadioState.button["BYP"] = "0";
                                RadioState.FlagDirtyButton("BYP");
                            }
                        }
                        else if (FlexRadio.ATUTuneStatus == ATUTuneStatus.TuneInProgres)
                        {
                            if (RadioState.button["ATU"] != "1")
                            {
                                RadioState.button["ATU"] = "1";
                                RadioState.FlagDirtyButton("ATU");
                            }
                            if (RadioState.button["BYP"] != "0")
                            {
                                RadioState.button["BYP"] = "0";
                                RadioState.FlagDirtyButton("BYP");
                            }
                        }
                        else if (FlexRadio.ATUTuneStatus == ATUTuneStatus.InvalidSwr || FlexRadio.ATUTuneStatus == ATUTuneStatus.BypassReceived)
                        {
                            if (RadioState.button["BYP"] != "1")
                            {
                                RadioState.button["BYP"] = "1";
                                RadioState.FlagDirtyButton("BYP");
                            }
                            if (RadioState.button["ATU"] != "0")
                            {
                                RadioState.button["ATU"] = "0";
                                RadioState.FlagDirtyButton("ATU");
                            }
                        }
                    }
                    catch { }
                    break;

                case "CompanderLevel":
                    value = RadioState.slider["DEXP Level"];
                    if (value != FlexRadio.CompanderLevel.ToString())
                    {
                        RadioState.slider["DEXP Level"] = FlexRadio.CompanderLevel.ToString();
                        RadioState.FlagDirtySlider("DEXP Level");
                    }
                    break;

                // Mirrors keying into the TX button. Frequencies are touched only when the TX
                // state actually changes.
                case "Mox":
                    if (RadioState.button["TX"] != Numeric.FromBool(FlexRadio.Mox))
                    {
                        RadioState.button["TX"] = Numeric.FromBool(FlexRadio.Mox);
                        RadioState.FlagDirtyButton("TX");
                        // When B is the transmit slice, the two frequency fields are swapped while
                        // keyed, so frequency shows B. Unkeying swaps them back. Both split states
                        // are handled this way.
                        if (SliceB.IsTransmitSlice && RadioState.button["Split"] == "0")
                        {
                            if(FlexRadio.Mox)
                            {
                                RadioState.frequency = (SliceB.Freq * 1000000).ToString();
                                RadioState.frequencyB = (SliceA.Freq * 1000000).ToString();
                            }
                            else
                            {
                                RadioState.frequency = (SliceA.Freq * 1000000).ToString();
                                RadioState.frequencyB = (SliceB.Freq * 1000000).ToString();
                            }

                            RadioState.FlagDirty("frequency");
                            RadioState.FlagDirty("frequencyB");
                        }
                        else if (SliceB.IsTransmitSlice && RadioState.button["Split"] == "1")
                        {
                            if (FlexRadio.Mox)
                            {
                                RadioState.frequency = (SliceB.Freq * 1000000).ToString();
                                RadioState.frequencyB = (SliceA.Freq * 1000000).ToString();
                            }
                            else
                            {
                                RadioState.frequency = (SliceA.Freq * 1000000).ToString();
                                RadioState.frequencyB = (SliceB.Freq * 1000000).ToString();
                            }

                            RadioState.FlagDirty("frequency");
                            RadioState.FlagDirty("frequencyB");
                        }
                    }

                    break;

                case "SpeechProcessorEnable":
                    if (RadioState.button["Proc"] != Numeric.FromBool(FlexRadio.SpeechProcessorEnable))
                    {
                        RadioState.button["Proc"] = Numeric.FromBool(FlexRadio.SpeechProcessorEnable);
                        RadioState.FlagDirtyButton("Proc");
                    }
                    break;

                // Reverse of SetDropdown's 0, 1, 2 mapping. A level outside those three leaves
                // value empty.
                case "SpeechProcessorLevel":
                    value = "";
                    switch (FlexRadio.SpeechProcessorLevel)
                    {
                        case 0:
                            value = "Normal";
                            break;

                        case 1:
                            value = "DX";
                            break;

                        case 2:
                            value = "DX+";
                            break;
                    }
                    if (RadioState.dropdown["Proc Lvl"] != value)
                    {
                        RadioState.dropdown["Proc Lvl"] = value;
                        RadioState.FlagDirtyDropdown("Proc Lvl");
                    }
                    break;

                case "TXAnt":
                    if (RadioState.dropdown["ANT"] != sl.TXAnt)
                    {
                        RadioState.dropdown["ANT"] = sl.TXAnt;
                        RadioState.FlagDirtyDropdown("ANT");
                    }
                    break;

                case "RXAnt":
                    if (RadioState.dropdown["Rx ANT"] != sl.RXAnt)
                    {
                        RadioState.dropdown["Rx ANT"] = sl.RXAnt;
                        RadioState.FlagDirtyDropdown("Rx ANT");
                    }
                    break;

                case "ANFOn":
                    if (RadioState.button["ANF"] != Numeric.FromBool(sl.ANFOn))
                    {
                        RadioState.button["ANF"] = Numeric.FromBool(sl.ANFOn);
                        RadioState.FlagDirtyButton("ANF");
                    }
                    break;

                case "APFOn":
                    if (RadioState.button["APF"] != Numeric.FromBool(sl.APFOn))
                    {
                        RadioState.button["APF"] = Numeric.FromBool(sl.APFOn);
                        RadioState.FlagDirtyButton("APF");
                    }
                    break;

                case "NBOn":
                    if (RadioState.button["NB"] != Numeric.FromBool(sl.NBOn))
                    {
                        RadioState.button["NB"] = Numeric.FromBool(sl.NBOn);
                        RadioState.FlagDirtyButton("NB");
                    }
                    break;

                case "NBLevel":
                    value = RadioState.slider["NB Level"];
                    if (value != sl.NBLevel.ToString())
                    {
                        RadioState.slider["NB Level"] = sl.NBLevel.ToString();
                        RadioState.FlagDirtySlider("NB Level");
                    }
                    break;

                // ANF level is shown only outside CW modes and APF level only in them. This
                // matches how SetSlider writes the shared slider.
                case "ANFLevel":
                    if (!sl.DemodMode.Contains("CW"))
                    {
                        value = RadioState.slider["APF/ANF Level"];
                        if (value != sl.ANFLevel.ToString())
                        {
                            RadioState.slider["APF/ANF Level"] = sl.ANFLevel.ToString();
                            RadioState.FlagDirtySlider("APF/ANF Level");
                        }
                    }
                    break;

                case "APFLevel":
                    if (sl.DemodMode.Contains("CW"))
                    {
                        value = RadioState.slider["APF/ANF Level"];
                        if (value != sl.APFLevel.ToString())
                        {
                            RadioState.slider["APF/ANF Level"] = sl.APFLevel.ToString();
                            RadioState.FlagDirtySlider("APF/ANF Level");
                        }
                    }
                    break;

                case "NROn":
                    if (RadioState.button["NR"] != Numeric.FromBool(sl.NROn))
                    {
                        RadioState.button["NR"] = Numeric.FromBool(sl.NROn);
                        RadioState.FlagDirtyButton("NR");
                    }
                    break;

                case "NRLevel":
                    value = RadioState.slider["NR Level"];
                    if (value != sl.NRLevel.ToString())
                    {
                        RadioState.slider["NR Level"] = sl.NRLevel.ToString();
                        RadioState.FlagDirtySlider("NR Level");
                    }
                    break;

                case "CWBreakIn":
                    if (RadioState.button["BRK-IN"] != Numeric.FromBool(FlexRadio.CWBreakIn))
                    {
                        RadioState.button["BRK-IN"] = Numeric.FromBool(FlexRadio.CWBreakIn);
                        RadioState.FlagDirtyButton("BRK-IN");
                    }
                    break;

                case "CWDelay":
                    value = RadioState.slider["BRK-IN Delay"];
                    if (value != FlexRadio.CWDelay.ToString())
                    {
                        RadioState.slider["BRK-IN Delay"] = FlexRadio.CWDelay.ToString();
                        RadioState.FlagDirtySlider("BRK-IN Delay");
                    }
                    break;

                case "CWSpeed":
                    value = RadioState.slider["CW Speed"];
                    if (value != FlexRadio.CWSpeed.ToString())
                    {
                        RadioState.slider["CW Speed"] = FlexRadio.CWSpeed.ToString();
                        RadioState.FlagDirtySlider("CW Speed");
                    }
                    break;

                case "RFPower":
                    value = RadioState.slider["RF Power"];
                    if (value != FlexRadio.RFPower.ToString())
                    {
                        RadioState.slider["RF Power"] = FlexRadio.RFPower.ToString();
                        RadioState.FlagDirtySlider("RF Power");
                    }
                    break;

                case "SquelchLevel":
                    value = RadioState.slider["Squelch Level"];
                    if (value != sl.SquelchLevel.ToString())
                    {
                        RadioState.slider["Squelch Level"] = sl.SquelchLevel.ToString();
                        RadioState.FlagDirtySlider("Squelch Level");
                    }
                    break;

                case "SquelchOn":
                    if (RadioState.button["SQL"] != Numeric.FromBool(sl.SquelchOn))
                    {
                        RadioState.button["SQL"] = Numeric.FromBool(sl.SquelchOn);
                        RadioState.FlagDirtyButton("SQL");
                    }
                    break;

                case "TXFilterHigh":
                    value = RadioState.slider["Tx High Cut"];
                    if (value != FlexRadio.TXFilterHigh.ToString())
                    {
                        RadioState.slider["Tx High Cut"] = FlexRadio.TXFilterHigh.ToString();
                        RadioState.FlagDirtySlider("Tx High Cut");
                    }
                    break;

                case "TXFilterLow":
                    value = RadioState.slider["Tx Low Cut"];
                    if (value != FlexRadio.TXFilterLow.ToString())
                    {
                        RadioState.slider["Tx Low Cut"] = FlexRadio.TXFilterLow.ToString();
                        RadioState.FlagDirtySlider("Tx Low Cut");
                    }
                    break;

                case "TXTune":
                    if (RadioState.button["Tune"] != Numeric.FromBool(FlexRadio.TXTune))
                    {
                        RadioState.button["Tune"] = Numeric.FromBool(FlexRadio.TXTune);
                        RadioState.FlagDirtyButton("Tune");
                    }
                    break;

                case "WNBOn":
                    if (RadioState.button["WNB"] != Numeric.FromBool(sl.WNBOn))
                    {
                        RadioState.button["WNB"] = Numeric.FromBool(sl.WNBOn);
                        RadioState.FlagDirtyButton("WNB");
                    }
                    break;

                // In LSB and DIGL the high-cut slider shows the distance of FilterLow, because the
                // passband lies below the carrier: FilterLow -2700 shows "2700". Afterwards the
                // preset dropdown is derived again from both edges.
                case "FilterHigh":
                    string rMode = sl.DemodMode;
                    switch (rMode)
                    {
                        case "USB":
                        case "LSB":
                        case "SAM":
                        case "DIGU":
                        case "DIGL":
                        case "AM":
                        case "CW":

                            switch (rMode)
                            {
                                case "USB":
                                case "DIGU":
                                    value = RadioState.slider["Rx High Cut"];
                                    if (value != Math.Abs(sl.FilterHigh).ToString())
                                    {
                                        RadioState.slider["Rx High Cut"] = Math.Abs(sl.FilterHigh).ToString();
                                        RadioState.FlagDirtySlider("Rx High Cut");
                                    }
                                    break;

                                case "LSB":
                                case "DIGL":
                                    value = RadioState.slider["Rx High Cut"];
                                    if (value != Math.Abs(sl.FilterLow).ToString())
                                    {
                                        RadioState.slider["Rx High Cut"] = Math.Abs(sl.FilterLow).ToString();
                                        RadioState.FlagDirtySlider("Rx High Cut");
                                    }
                                    break;

                                case "SAM":
                                case "AM":
                                case "CW":
                                    value = RadioState.slider["Rx High Cut"];
                                    if (value != Math.Abs(sl.FilterHigh).ToString())
                                    {
                                        RadioState.slider["Rx High Cut"] = Math.Abs(sl.FilterHigh).ToString();
                                        RadioState.FlagDirtySlider("Rx High Cut");
                                    }
                                    break;

                                default:
                                    break;
                            }
                            break;
                        default:
                            break;
                    }
                    SyncRxFilterDrpDwn(sl, sl.DemodMode);
                    break;

                // Mirror of the FilterHigh case. In LSB and DIGL the low cut is the distance of
                // FilterHigh, so FilterHigh -100 shows "100".
                case "FilterLow":
                    string sMode = sl.DemodMode;
                    switch (sMode)
                    {
                        case "USB":
                        case "LSB":
                        case "SAM":
                        case "DIGU":
                        case "DIGL":
                        case "AM":
                        case "CW":

                            switch (sMode)
                            {
                                case "USB":
                                case "DIGU":
                                    value = RadioState.slider["Rx Low Cut"];
                                    if (value != Math.Abs(sl.FilterLow).ToString())
                                    {
                                        RadioState.slider["Rx Low Cut"] = Math.Abs(sl.FilterLow).ToString();
                                        RadioState.FlagDirtySlider("Rx Low Cut");
                                    }
                                    break;

                                case "LSB":
                                case "DIGL":
                                    value = RadioState.slider["Rx Low Cut"];
                                    if (value != Math.Abs(sl.FilterHigh).ToString())
                                    {
                                        RadioState.slider["Rx Low Cut"] = Math.Abs(sl.FilterHigh).ToString();
                                        RadioState.FlagDirtySlider("Rx Low Cut");
                                    }
                                    break;

                                case "SAM":
                                case "AM":
                                case "CW":
                                    value = RadioState.slider["Rx Low Cut"];
                                    if (value != Math.Abs(sl.FilterLow).ToString())
                                    {
                                        RadioState.slider["Rx Low Cut"] = Math.Abs(sl.FilterLow).ToString();
                                        RadioState.FlagDirtySlider("Rx Low Cut");
                                    }
                                    break;

                                default:
                                    break;
                            }
                            break;
                        default:
                            break;
                    }
                    SyncRxFilterDrpDwn(sl, sl.DemodMode);
                    break;
                // Sets the Rx cut slider ranges for the new mode, replacing the ranges set in
                // InitDriver. A range pair is rewritten and flagged only when either string
                // differs. The Mode dropdown follows afterwards.
                case "DemodMode":
                    string mode = sl.DemodMode;
                    switch (mode)
                    {
                        case "USB":
                        case "LSB":
                        case "SAM":
                        case "DIGU":
                        case "DIGL":
                        case "AM":
                        case "CW":
                            switch (mode)
                            {
                                case "USB":
                                case "DIGU":
                                    // USB-side and LSB-side modes share the same ranges, because
                                    // the sliders hold distances from the carrier, not signed
                                    // edges.
                                    if (RadioState.range["Rx Low Cut"] != "0,1000, Hz" || RadioState.range["Rx High Cut"] != "1400,12000, Hz")
                                    {
                                        RadioState.range["Rx Low Cut"] = "0,1000, Hz";
                                        RadioState.range["Rx High Cut"] = "1400,12000, Hz";
                                        RadioState.FlagDirtyRange("Rx Low Cut");
                                        RadioState.FlagDirtyRange("Rx High Cut");
                                    }
                                    break;

                                case "LSB":
                                case "DIGL":
                                    if (RadioState.range["Rx Low Cut"] != "0,1000, Hz" || RadioState.range["Rx High Cut"] != "1400,12000, Hz")
                                    {
                                        RadioState.range["Rx Low Cut"] = "0,1000, Hz";
                                        RadioState.range["Rx High Cut"] = "1400,12000, Hz";
                                        RadioState.FlagDirtyRange("Rx Low Cut");
                                        RadioState.FlagDirtyRange("Rx High Cut");
                                    }
                                    break;

                                case "SAM":
                                case "AM":
                                    if (RadioState.range["Rx Low Cut"] != "0,12000, Hz" || RadioState.range["Rx High Cut"] != "0,12000, Hz")
                                    {
                                        RadioState.range["Rx Low Cut"] = "0,12000, Hz";
                                        RadioState.range["Rx High Cut"] = "0,12000, Hz";
                                        RadioState.FlagDirtyRange("Rx Low Cut");
                                        RadioState.FlagDirtyRange("Rx High Cut");
                                    }
                                    break;

                                case "CW":
                                    if (RadioState.range["Rx Low Cut"] != "15,12000, Hz" || RadioState.range["Rx High Cut"] != "15,12000, Hz")
                                    {
                                        RadioState.range["Rx Low Cut"] = "15,12000, Hz";
                                        RadioState.range["Rx High Cut"] = "15,12000, Hz";
                                        RadioState.FlagDirtyRange("Rx Low Cut");
                                        RadioState.FlagDirtyRange("Rx High Cut");
                                    }
                                    break;

                                default:
                                    break;
                            }
                            break;
                        default:
                            break;
                    }
                    // Any mode, including ones without filter ranges, is shown in the Mode
                    // dropdown.
                    if (RadioState.dropdown["Mode"] != sl.DemodMode)
                    {
                        RadioState.dropdown["Mode"] = sl.DemodMode;
                        RadioState.FlagDirtyDropdown("Mode");
                    }
                    break;

                // Offset times 100 as text, the inverse of SetSlider's division: 0.6 shows "60".
                case "FMRepeaterOffsetFreq":
                    if (RadioState.slider["Repeater Offset"] != (sl.FMRepeaterOffsetFreq * 100).ToString())
                    {
                        RadioState.slider["Repeater Offset"] = (sl.FMRepeaterOffsetFreq * 100).ToString();
                        RadioState.FlagDirtySlider("Repeater Offset");
                    }
                    break;

                // Only reports the loss; Disconnect is not called from here.
                case "Connected":
                    if(!FlexRadio.Connected) RadioState.FlagInfo("Radio Disconnected...Restart Server.");
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Turns the slice reading into an S-unit label. It adds 127 and clamps at 0. Up to 54 the
        /// label is "S" with the value divided by 6, rounded half to even; above 54 it is "S9 + "
        /// plus the excess. Examples: -97 becomes 30 and "S5,30,108"; -60 becomes 67 and "S9 +
        /// 13,67,108".
        /// </summary>
        private void CalcSmeterA(float _data)
        {
            string value = "";
            _data = _data + 127;

            if (_data < 0) _data = 0;
            if (_data <= 54) value = "S" + Math.Round((_data / 6), 0);
            else value = "S9 + " + Math.Round((_data - 54), 0);

            int intvalue = Convert.ToInt32(_data);
            if (RadioState.smeter != value + "," + intvalue.ToString() + ",108")
            {
                RadioState.smeter = value + "," + intvalue.ToString() + ",108";
                RadioState.FlagDirty("smeter");
            }
        }

        /// <summary>
        /// Same conversion as CalcSmeterA, written to smeterB.
        /// </summary>
        private void CalcSmeterB(float _data)
        {
            string value = "";
            _data = _data + 127;

            if (_data < 0) _data = 0;
            if (_data <= 54) value = "S" + Math.Round((_data / 6), 0);
            else value = "S9 + " + Math.Round((_data - 54), 0);

            int intvalue = Convert.ToInt32(_data);
            if (RadioState.smeterB != value + "," + intvalue.ToString() + ",108")
            {
                RadioState.smeterB = value + "," + intvalue.ToString() + ",108";
                RadioState.FlagDirty("smeterB");
            }
        }

        /// <summary>
        /// The S-meter is shown only while not transmitting. While keyed, smeter carries the
        /// selected TX meter instead.
        /// </summary>
        private void OnSMeterData(float _data)
        {
            if (FlexRadio != null && !FlexRadio.Mox && SliceA != null)
            {
                CalcSmeterA(_data);
            }
        }

        private void OnSMeterBData(float _data)
        {
            if (FlexRadio != null && !FlexRadio.Mox && SliceB != null)
            {
                CalcSmeterB(_data);
            }
        }

        /// <summary>
        /// Shown while keyed with Tx Meter set to MIC. The label is the raw dB, the value is
        /// shifted by MicMeterDelta, and the maximum is MicMeterMax. With Delta 150 and Max 170, a
        /// reading of -30 gives "-30 dB,120,170".
        /// </summary>
        private void OnMicMeterData(Meter _meter, float _data)
        {
            if (FlexRadio != null && FlexRadio.Mox && RadioState.dropdown["Tx Meter"] == "MIC")
            {
                string value = "";
                var intValue = Convert.ToInt32(_data);
                var txt = intValue.ToString() + " dB";
                intValue = intValue + MicMeterDelta;
                value = txt + "," + intValue.ToString() + "," + MicMeterMax.ToString();
                if (RadioState.smeter != value)
                {
                    RadioState.smeter = value;
                    RadioState.FlagDirty("smeter");
                }
            }
        }

        /// <summary>
        /// Converts the reading from dBm to watts: 10 to the power dBm/10 gives milliwatts, which
        /// are divided by 1000 and rounded. A reading of 50 gives 100000 mW, 100 W and "100
        /// Watts,100,110".
        /// </summary>
        private void OnPowerMeterData(Meter _meter, float _data)
        {
            if (FlexRadio != null && FlexRadio.Mox && RadioState.dropdown["Tx Meter"] == "Power")
            {
                string value = "";

                var intvalue = Convert.ToInt32(Math.Round((Math.Pow(10, (_data / 10)) / 1000), 0)); // Based on Meter documentation
                var intString = intvalue.ToString() + " Watts";
                var numbers = intvalue.ToString();

                value = intString + "," + numbers + ",110";
                if (RadioState.smeter != value)
                {
                    RadioState.smeter = value;
                    RadioState.FlagDirty("smeter");
                }
            }
        }

        /// <summary>
        /// Handles three roles in order: driving an M-Tune run, guarding normal transmit, and
        /// showing the SWR meter. The first two can unkey the radio.
        /// </summary>
        private void OnSwrMeterData(Meter _meter, float _data)
        {
            if (_mtune)
            {
                // Any reading above 1.8 restarts the 3 s quiet period that ends a tune
                // successfully.
                if (_data > 1.8)
                {
                    _lastHighSWR = DateTime.Now;
                }

                // While tuning, the frequency field shows the SWR rounded to one decimal, for
                // example "SWR 1.4". The end checks run only on a reading whose text equals what
                // is already shown, that is, while SWR holds steady.
                if (RadioState.frequency != "SWR " + Math.Round(_data, 1).ToString())
                {
                    RadioState.frequency = "SWR " + Math.Round(_data, 1).ToString();
                    RadioState.FlagDirty("frequency");
                }
                else
                {
                    // Success once no reading has exceeded 1.8 for over 3 s. Tune and transmit go
                    // off, TX1Enabled is restored, the M-Tune and TX buttons are cleared, and
                    // SUCCESS is shown until DoFreqMessage restores the frequencies.
                    if (DateTime.Now - _lastHighSWR > TimeSpan.FromSeconds(3))
                    {
                        _mtune = false;
                        FlexRadio.TXTune = false;

                        WaitForInterlockToClear();
                        FlexRadio.TX1Enabled = OriginalKeyLine;
                        FlexRadio.Mox = false;
                        FlexRadio.TX1Enabled = true;
                        FlexRadio.TX1Enabled = OriginalKeyLine;
                        RadioState.button["M-Tune"] = "0";
                        RadioState.FlagDirtyButton("M-Tune");
                        RadioState.button["TX"] = "0";
                        RadioState.FlagDirtyButton("TX");
                        ShowFreqMessage("SUCCESS");
                    }
                    else if (DateTime.Now - _mtuneStarted > TimeSpan.FromSeconds(20))
                    {
                        // Gives up 20 s after the start without a 3 s quiet period. The same
                        // shutdown sequence runs, only M-Tune is cleared, and NOMATCH is shown.
                        _mtune = false;
                        FlexRadio.TXTune = false;

                        WaitForInterlockToClear();
                        FlexRadio.TX1Enabled = OriginalKeyLine;
                        FlexRadio.Mox = false;
                        FlexRadio.TX1Enabled = true;
                        FlexRadio.TX1Enabled = OriginalKeyLine;

                        RadioState.button["M-Tune"] = "0";
                        RadioState.FlagDirtyButton("M-Tune");
                        ShowFreqMessage("NOMATCH");
                    }
                }
            }
            else if (!_mtune && FlexRadio != null && FlexRadio.Mox && !FlexRadio.TXTune && _data > 3) //Make sure there is antenna.
            {
                // Outside M-Tune, an SWR above 3 during normal transmit, not tune, unkeys the
                // radio and shows HIGHSWR.
                ShowFreqMessage("HIGHSWR");
                FlexRadio.Mox = false;
            }

            // Example: 1.46 is rounded to 1.5 and shown as "1.5 to 1 SWR,1.5,10".
            if (FlexRadio != null && FlexRadio.Mox && RadioState.dropdown["Tx Meter"] == "SWR")
            {
                string value = "";

                var intvalue = Math.Round(_data, 1).ToString() + " to 1 SWR";
                var numbers = Math.Round(_data, 1).ToString();

                value = intvalue + "," + numbers + ",10";
                if (RadioState.smeter != value)
                {
                    RadioState.smeter = value;
                    RadioState.FlagDirty("smeter");
                }
            }
        }

        /// <summary>
        /// Shown while keyed with Tx Meter set to Proc. The label is the rounded peak in dB, while
        /// the number field keeps the rounded reading even when it is negative. The scale is 25.
        /// </summary>
        private void OnCompMeterData(Meter _meter, float _data)
        {
            if (FlexRadio != null && FlexRadio.Mox && RadioState.dropdown["Tx Meter"] == "Proc")
            {
                string value = "";
                string proc = "";

                if (_data > 0) proc = Convert.ToInt32(_data) + " dB";
                else proc = 0 + " dB"; //In case you talk too quiet with normal processor setting.
                var numbers = Convert.ToInt32(_data).ToString();

                // With the processor off the label reads "Proc Off", but the number still moves
                // with the meter.
                if (RadioState.button["Proc"] == "1")
                    value = proc + "," + numbers + ",25";
                else
                    value = "Proc Off" + "," + numbers + ",25";
                if (RadioState.smeter != value)
                {
                    RadioState.smeter = value;
                    RadioState.FlagDirty("smeter");
                }
            }
        }

        /// <summary>
        /// Last connect step. A is made active and its handler called directly to push all
        /// settings. Both frequencies and PanA's values are pushed next. PollButtons then starts on
        /// a background thread.
        /// </summary>
        private void InitRadioState()
        {
            SliceA.Active = true;
            OnSliceAPropertyChange(SliceA, new PropertyChangedEventArgs("Active")); //Make sure these are updated
            OnSliceAPropertyChange(SliceA, new PropertyChangedEventArgs("Freq"));
            OnSliceBPropertyChange(SliceB, new PropertyChangedEventArgs("Freq"));
            if (PanA != null)
            {
                OnPanAdapterAChange(PanA, new PropertyChangedEventArgs("RFGain"));
                OnPanAdapterAChange(PanA, new PropertyChangedEventArgs("WNBOn"));
                OnPanAdapterAChange(PanA, new PropertyChangedEventArgs("WNBLevel"));
            }

            // Stored so Disconnect can join or abort it.
            pollButtons = new Thread(() =>
            {
                PollButtons();
            });
            pollButtons.IsBackground = true;
            pollButtons.Start();
        }

        /// <summary>
        /// Every 250 ms it reconciles state that no event covers: the Lock button, the VFO A and
        /// VFO B buttons from Slice.Active, the controls that need PanA, the momentary A=B, B=A and
        /// A&gt;&lt;B buttons, and the TX-A and TX-B status. It runs until isRunning turns false.
        /// </summary>
        private void PollButtons()
        {
            while (isRunning && RadioState != null)
            {
                if (SliceA != null && SliceB != null)
                {
                    // Only clears Lock when neither slice is locked; setting it is left to the
                    // Lock events.
                    if (!SliceA.Lock && !SliceB.Lock && RadioState.button["Lock"] == "1")
                    {
                        RadioState.button["Lock"] = "0";
                        RadioState.FlagDirtyButton("Lock");
                    }
                }
                // The VFO buttons follow whichever slice reports Active, and each pair is written
                // only when it differs.
                if (SliceA != null && SliceA.Active && (RadioState.button["VFO A"] != "1" || RadioState.button["VFO B"] != "0"))
                {
                    RadioState.button["VFO A"] = "1";
                    RadioState.FlagDirtyButton("VFO A");
                    RadioState.button["VFO B"] = "0";
                    RadioState.FlagDirtyButton("VFO B");
                }

                // Checked after A, so if both slices report active in one pass, B's buttons are
                // the ones left set.
                if (SliceB != null && SliceB.Active && (RadioState.button["VFO B"] != "1" || RadioState.button["VFO A"] != "0"))
                {
                    RadioState.button["VFO B"] = "1";
                    RadioState.FlagDirtyButton("VFO B");
                    RadioState.button["VFO A"] = "0";
                    RadioState.FlagDirtyButton("VFO A");
                }

                // Without PanA these controls cannot act, so they are reset and a fault message is
                // shown for 7.5 s. DoFaultMessage's guard drops repeats while that message is up.
                if (SliceA != null && SliceB != null && PanA == null && RadioState.dropdown["Pre Amp"] != "0 dB")
                {
                    RadioState.dropdown["Pre Amp"] = "0 dB";
                    RadioState.FlagDirtyDropdown("Pre Amp");
                    ShowFaultMessage("Invalid W/O SSDR");
                }

                if (SliceA != null && SliceB != null && PanA == null && RadioState.button["WNB"] != "0")
                {
                    RadioState.button["WNB"] = "0";
                    RadioState.FlagDirtyButton("WNB");
                    ShowFaultMessage("Invalid W/O SSDR");
                }

                if (SliceA != null && SliceB != null && PanA == null && RadioState.slider["WNB Level"] != "0")
                {
                    RadioState.slider["WNB Level"] = "0";
                    RadioState.FlagDirtySlider("WNB Level");
                    ShowFaultMessage("Invalid W/O SSDR");
                }

                // Momentary buttons: SetButton already acted on them, so they are shown as
                // released within one 250 ms pass.
                if (RadioState.button["A=B"] == "1")
                {
                    RadioState.button["A=B"] = "0";
                    RadioState.FlagDirtyButton("A=B");
                }

                if (RadioState.button["B=A"] == "1")
                {
                    RadioState.button["B=A"] = "0";
                    RadioState.FlagDirtyButton("B=A");
                }

                if (RadioState.button["A><B"] == "1")
                {
                    RadioState.button["A><B"] = "0";
                    RadioState.FlagDirtyButton("A><B");
                }

                // Status is recomputed only while not transmitting, so it does not change
                // mid-transmission. Without split the selected VFO transmits, and with split the
                // other one, matching SetButton's TX choice.
                if (FlexRadio != null && !FlexRadio.Mox)
                {
                    if (RadioState.button["Split"] == "0")
                    {
                        if (RadioState.button["VFO A"] == "1")
                        {
                            if (RadioState.status["TX-A"] != "1")
                            {
                                RadioState.status["TX-A"] = "1";
                                RadioState.FlagDirtyStatus("TX-A");
                                RadioState.status["TX-B"] = "0";
                                RadioState.FlagDirtyStatus("TX-B");
                            }
                        }
                        else if (RadioState.button["VFO B"] == "1")
                        {
                            if (RadioState.status["TX-A"] != "0")
                            {
                                RadioState.status["TX-A"] = "0";
                                RadioState.FlagDirtyStatus("TX-A");
                                RadioState.status["TX-B"] = "1";
                                RadioState.FlagDirtyStatus("TX-B");
                            }
                        }
                    }
                    else
                    {
                        if (RadioState.button["VFO A"] == "1")
                        {
                            if (RadioState.status["TX-A"] != "0")
                            {
                                RadioState.status["TX-A"] = "0";
                                RadioState.FlagDirtyStatus("TX-A");
                                RadioState.status["TX-B"] = "1";
                                RadioState.FlagDirtyStatus("TX-B");
                            }
                        }
                        else if (RadioState.button["VFO B"] == "1")
                        {
                            if (RadioState.status["TX-A"] != "1")
                            {
                                RadioState.status["TX-A"] = "1";
                                RadioState.FlagDirtyStatus("TX-A");
                                RadioState.status["TX-B"] = "0";
                                RadioState.FlagDirtyStatus("TX-B");
                            }
                        }
                    }
                }

                // Poll period; a change can take up to 250 ms to show.
                Thread.Sleep(250);
            }
        }

        /// <summary>
        /// Linear search for the panadapter whose StreamID equals the slice's PanadapterStreamID;
        /// returns null when none matches.
        /// </summary>
        private Panadapter MatchPanToSlice(Slice slc)
        {
            foreach (Panadapter pan in FlexRadio.PanadapterList)
            {
                if (pan.StreamID == slc.PanadapterStreamID)
                    return pan;
            }
            return null;
        }

        /// <summary>
        /// Polls up to 30 times 20 ms, about 600 ms, for InterlockState.None. It returns either
        /// way, so callers go on even if the interlock never clears.
        /// </summary>
        private void WaitForInterlockToClear()
        {
            int count = 0;
            while (FlexRadio.InterlockState != InterlockState.None && count < 30)
            {
                Thread.Sleep(20);
                count++;
            }
        }

        /// <summary>
        /// Maps the slice's exact filter edges back to the preset labels used by SetDropdown: USB
        /// 100 and 2500 becomes Medium, while any other pair, such as 100 and 2400, becomes Custom.
        /// Modes without presets, and a null slice, leave the dropdown alone.
        /// </summary>
        private void SyncRxFilterDrpDwn(Slice slc, string _mode)
        {
            if (slc != null)
            {
                int low = slc.FilterLow;
                int high = slc.FilterHigh;
                bool valid = false;
                switch (_mode)
                {
                    case "USB":
                    case "DIGU":
                        if (low == 100 && high == 1800)
                        {
                            valid = true;
                            if (RadioState.dropdown["Rx Filter"] != "Narrow")
                            {
                                RadioState.dropdown["Rx Filter"] = "Narrow";
                                RadioState.FlagDirtyDropdown("Rx Filter");
                            }
                        }
                        else if (low == 100 && high == 2500)
                        {
                            valid = true;
                            if (RadioState.dropdown["Rx Filter"] != "Medium")
                            {
                                RadioState.dropdown["Rx Filter"] = "Medium";
                                RadioState.FlagDirtyDropdown("Rx Filter");
                            }
                        }
                        else if (low == 100 && high == 3000)
                        {
                            valid = true;
                            if (RadioState.dropdown["Rx Filter"] != "Wide")
                            {
                                RadioState.dropdown["Rx Filter"] = "Wide";
                                RadioState.FlagDirtyDropdown("Rx Filter");
                            }
                        }

                        // valid stays false only when no preset matched, so a Custom choice
                        // survives until a preset pair appears again.
                        if (!valid && RadioState.dropdown["Rx Filter"] != "Custom")
                        {
                            RadioState.dropdown["Rx Filter"] = "Custom";
                            RadioState.FlagDirtyDropdown("Rx Filter");
                        }

                        break;

                    case "LSB":
                    case "DIGL":
                        if (low == -1800 && high == -100)
                        {
                            valid = true;
                            if (RadioState.dropdown["Rx Filter"] != "Narrow")
                            {
                                RadioState.dropdown["Rx Filter"] = "Narrow";
                                RadioState.FlagDirtyDropdown("Rx Filter");
                            }
                        }
                        else if (low == -2500 && high == -100)
                        {
                            valid = true;
                            if (RadioState.dropdown["Rx Filter"] != "Medium")
                            {
                                RadioState.dropdown["Rx Filter"] = "Medium";
                                RadioState.FlagDirtyDropdown("Rx Filter");
                            }
                        }
                        else if (low == -3000 && high == -100)
                        {
                            valid = true;
                            if (RadioState.dropdown["Rx Filter"] != "Wide")
                            {
                                RadioState.dropdown["Rx Filter"] = "Wide";
                                RadioState.FlagDirtyDropdown("Rx Filter");
                            }
                        }

                        if (!valid && RadioState.dropdown["Rx Filter"] != "Custom")
                        {
                            RadioState.dropdown["Rx Filter"] = "Custom";
                            RadioState.FlagDirtyDropdown("Rx Filter");
                        }

                        break;

                    case "SAM":
                    case "AM":
                        if (low == -2800 && high == 2800)
                        {
                            valid = true;
                            if (RadioState.dropdown["Rx Filter"] != "Narrow")
                            {
                                RadioState.dropdown["Rx Filter"] = "Narrow";
                                RadioState.FlagDirtyDropdown("Rx Filter");
                            }
                        }
                        else if (low == -4000 && high == 4000)
                        {
                            valid = true;
                            if (RadioState.dropdown["Rx Filter"] != "Medium")
                            {
                                RadioState.dropdown["Rx Filter"] = "Medium";
                                RadioState.FlagDirtyDropdown("Rx Filter");
                            }
                        }
                        else if (low == -5000 && high == 5000)
                        {
                            valid = true;
                            if (RadioState.dropdown["Rx Filter"] != "Wide")
                            {
                                RadioState.dropdown["Rx Filter"] = "Wide";
                                RadioState.FlagDirtyDropdown("Rx Filter");
                            }
                        }

                        if (!valid && RadioState.dropdown["Rx Filter"] != "Custom")
                        {
                            RadioState.dropdown["Rx Filter"] = "Custom";
                            RadioState.FlagDirtyDropdown("Rx Filter");
                        }
                        break;

                    case "CW":
                        if (low == -50 && high == 50)
                        {
                            valid = true;
                            if (RadioState.dropdown["Rx Filter"] != "Narrow")
                            {
                                RadioState.dropdown["Rx Filter"] = "Narrow";
                                RadioState.FlagDirtyDropdown("Rx Filter");
                            }
                        }
                        else if (low == -300 && high == 300)
                        {
                            valid = true;
                            if (RadioState.dropdown["Rx Filter"] != "Medium")
                            {
                                RadioState.dropdown["Rx Filter"] = "Medium";
                                RadioState.FlagDirtyDropdown("Rx Filter");
                            }
                        }
                        else if (low == -600 && high == 600)
                        {
                            valid = true;
                            if (RadioState.dropdown["Rx Filter"] != "Wide")
                            {
                                RadioState.dropdown["Rx Filter"] = "Wide";
                                RadioState.FlagDirtyDropdown("Rx Filter");
                            }
                        }

                        if (!valid && RadioState.dropdown["Rx Filter"] != "Custom")
                        {
                            RadioState.dropdown["Rx Filter"] = "Custom";
                            RadioState.FlagDirtyDropdown("Rx Filter");
                        }
                        break;

                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Requests a new panafall and waits up to 50 times 100 ms, about 5 s, for
        /// OnPanadapterAdded to set NewPan. Then it takes NewPanObject as OnPanadapterAdded last
        /// stored it.
        /// </summary>
        private void ReCreatePanA()
        {
            lock (_sliceLock)
            {
                // Cleared before the request, so only an add that arrives after it ends the wait.
                NewPan = false;
                FlexRadio.RequestPanafall();

                int count = 0;
                while (NewPan == false && count < 50)
                {
                    Thread.Sleep(100);
                    count++;
                }

                PanA = NewPanObject;
            }
        }

        /// <summary>
        /// Same as ReCreatePanA for PanB, but it waits up to 80 times 25 ms, about 2 s.
        /// </summary>
        private void ReCreatePanB()
        {
            lock (_sliceLock)
            {
                NewPan = false;
                FlexRadio.RequestPanafall();

                int count = 0;
                while (NewPan == false && count < 80)
                {
                    Thread.Sleep(25);
                    count++;
                }

                PanB = NewPanObject;
            }
        }

        /// <summary>
        /// Rebuilds Slice A after removal from the Mode dropdown and the shown frequency. The Hz
        /// text is converted back to MHz, so "14200000" becomes 14.2. The rebuild runs only while
        /// isRunning is true and the lock is obtained within 1 s. It waits 2 s for OnSliceAdded,
        /// then attaches the panadapter handler, stores the stream ID and sets DAX 1 after 1 s.
        /// </summary>
        private void RecreateSliceA()
        {
            // Monitor.TryEnter is paired with an explicit Monitor.Exit on each path out of this
            // block.
            if (isRunning && System.Threading.Monitor.TryEnter(_sliceLock, 1000))
            {
                // The removed slice is let go, so the wait below lasts until OnSliceAdded brings
                // the new one.
                SliceA = null;
                try
                {
                    // RequestSlice failures are ignored here; the wait below then times out and
                    // reports them.
                    FlexRadio.RequestSlice(PanA, RadioState.dropdown["Mode"], (Numeric.ToDouble(RadioState.frequency) / 1000000), "", false);
                }
                catch { }

                // Up to 80 waits of 25 ms, about 2 s, for OnSliceAdded to set SliceA again.
                int count = 0;
                while (SliceA == null && count < 80)
                {
                    Thread.Sleep(25);
                    count++;
                }

                if (SliceA == null)
                {
                    RadioState.FlagInfo("Unable to create Slice A");
                    System.Threading.Monitor.Exit(_sliceLock);
                    return;
                }
                else
                {
                    RadioState.FlagInfo("Created Slice A");
                    PanA = SliceA.Panadapter;
                    if (PanA != null) PanA.PropertyChanged += new PropertyChangedEventHandler(OnPanAdapterAChange);
                    else RadioState.FlagInfo("No Panadapter for SliceA");

                    try
                    {
                        // A null PanA makes this throw, which is reported as an unknown error, and
                        // DAX is then not set. The 1 s pause comes before DAX channel 1 is set.
                        PanIdA = PanA.StreamID;
                        Thread.Sleep(1000);
                        SliceA.DAXChannel = 1;
                    }
                    catch (Exception)
                    {
                        RadioState.FlagInfo("Unknown error. Radio or SmartSDR Closed?");
                    }
                }

                // Released before the handler calls below, so those do not hold up other rebuilds.
                System.Threading.Monitor.Exit(_sliceLock);
            }

            //Update the key radio state props now that a new pan is created.
            OnSliceAPropertyChange(SliceA, new PropertyChangedEventArgs("Freq"));

            // The new slice takes the lock state that the Lock button shows.
            SliceA.Lock = Numeric.ToBool(RadioState.button["Lock"]);

            // With no GUI client connected the driver reports an error and disconnects.
            if (FlexRadio.GuiClients.Count == 0)
            {
                RadioState.FlagError("SmartSDR or Maestro not running. Please correct and restart the Server");
                Disconnect();
            }
        }

        /// <summary>
        /// Same as RecreateSliceA for Slice B, using frequencyB. There is no GUI-client check at
        /// the end.
        /// </summary>
        private void RecreateSliceB()
        {
            if (isRunning && Monitor.TryEnter(_sliceLock, 1000))
            {
                SliceB = null;
                try
                {
                    // Uses the same Mode dropdown as Slice A, which shows the active slice's mode.
                    FlexRadio.RequestSlice(PanB, RadioState.dropdown["Mode"], (Numeric.ToDouble(RadioState.frequencyB) / 1000000), "", false);
                }
                catch { }

                int count = 0;
                while (SliceB == null && count < 80)
                {
                    Thread.Sleep(25);
                    count++;
                }

                if (SliceB == null)
                {
                    RadioState.FlagInfo("Unable to create Slice B");
                    System.Threading.Monitor.Exit(_sliceLock);
                    return;
                }
                else
                {
                    RadioState.FlagInfo("Re-Created Slice B");
                    PanB = SliceB.Panadapter;
                    if (PanB != null) PanB.PropertyChanged += new PropertyChangedEventHandler(OnPanAdapterBChange);
                    else RadioState.FlagInfo("No Panadapter for SliceB");

                    try
                    {
                        PanIdB = PanB.StreamID;
                        Thread.Sleep(1000);
                        SliceB.DAXChannel = 1;
                    }
                    catch (Exception)
                    {
                        RadioState.FlagInfo("Unknown error. Radio or SmartSDR Closed?");
                    }

                    System.Threading.Monitor.Exit(_sliceLock);
                }
            }
            // Pushes B's frequency into frequencyB once the rebuild is done.
            OnSliceBPropertyChange(SliceB, new PropertyChangedEventArgs("Freq"));

            SliceB.Lock = Numeric.ToBool(RadioState.button["Lock"]);
        }

        private void RestorePanAdapter()
        {
        }

        /// <summary>
        /// Shows short text in place of both frequency fields on a background thread, so the
        /// caller, often an event handler, is not held up by the 2 s display.
        /// </summary>
        private void ShowFreqMessage(string data)
        {
            Thread thread = new Thread(new ParameterizedThreadStart(DoFreqMessage));
            thread.IsBackground = true;
            thread.Start(data);
        }

        /// <summary>
        /// Shows the text for about 2 s, 10 times 200 ms, cut short when isRunning turns false,
        /// then restores both fields from the slices. The flag drops any other message requested
        /// meanwhile.
        /// </summary>
        private void DoFreqMessage(Object sender)
        {
            if (!_freqIsMessage)
            {
                _freqIsMessage = true;

                RadioState.frequency = sender.ToString();
                RadioState.FlagDirty("frequency");
                RadioState.frequencyB = sender.ToString();
                RadioState.FlagDirty("frequencyB");

                int counter = 0;
                while (isRunning && counter < 10)
                {
                    counter++;
                    Thread.Sleep(200);
                }

                // Restored as Hz text from the slices' current MHz values, not from what the
                // fields held before.
                RadioState.frequency = (SliceA.Freq * 1000000).ToString();
                RadioState.FlagDirty("frequency");
                RadioState.frequencyB = (SliceB.Freq * 1000000).ToString();
                RadioState.FlagDirty("frequencyB");

                _freqIsMessage = false;
            }
        }

        /// <summary>
        /// Same pattern as ShowFreqMessage, for the Fault message.
        /// </summary>
        private void ShowFaultMessage(string data)
        {
            Thread thread = new Thread(new ParameterizedThreadStart(DoFaultMessage));
            thread.IsBackground = true;
            thread.Start(data);
        }

        /// <summary>
        /// Shows the text in the Fault message for about 7.5 s, 15 times 500 ms, then clears it to
        /// "". Requests made meanwhile are dropped.
        /// </summary>
        private void DoFaultMessage(Object sender)
        {
            if (!_FaultIsMessage)
            {
                _FaultIsMessage = true;

                RadioState.message["Fault"] = sender.ToString();
                RadioState.FlagDirtyMessage("Fault");

                int counter = 0;
                while (isRunning && counter < 15)
                {
                    counter++;
                    Thread.Sleep(500);
                }

                RadioState.message["Fault"] = "";
                RadioState.FlagDirtyMessage("Fault");

                _FaultIsMessage = false;
            }
        }

        /// <summary>
        /// Returns the entry of expected nearest to data on a log scale. It expects an ascending,
        /// positive list and a positive data value, and an exact match returns at once. Example
        /// with expected 1, 10, 100: data 30 gives 10, since ln 3 is about 1.10 and ln 3.33 about
        /// 1.20. Data 40 gives 100, since ln 4 is about 1.39 and ln 2.5 about 0.92.
        /// </summary>
        private int RoundToScale(int[] expected, int data)
        {
            int expectedLow = expected[0];
            foreach (int count in expected)
            {
                if (count == data) return count;
                else if (count < data) expectedLow = count;
            }

            // Walking down from the end, the last assignment is the smallest entry not below data.
            // If every entry is below data, the last entry stays.
            int expectedHigh = expected[expected.Length - 1];
            for (int i = expected.Length - 1; i >= 0; i--)
            {
                if (expected[i] >= data) expectedHigh = expected[i];
            }
            // Each difference is the distance between the natural logs, taken as a positive
            // number.
            double differenceLow = 0;
            if (Math.Log(expectedLow) < Math.Log(data)) differenceLow = Math.Log(data) - Math.Log(expectedLow);
            else differenceLow = Math.Log(expectedLow) - Math.Log(data);
            double differenceHigh = 0;
            if (Math.Log(expectedHigh) < Math.Log(data)) differenceHigh = Math.Log(data) - Math.Log(expectedHigh);
            else differenceHigh = Math.Log(expectedHigh) - Math.Log(data);
            // An exact tie goes to the upper value.
            if (Math.Min(differenceLow, differenceHigh) == differenceHigh) return expectedHigh;
            else return expectedLow;
        }

        /// <summary>
        /// Accepts only numeric text whose value lies strictly between 30000 and 450000000 Hz.
        /// "14200000" passes, while "30000" and "450000000" fail.
        /// </summary>
        private bool IsSafeFrequency(string data)
        {
            int num = Numeric.ToInt(data);
            if (Numeric.IsNumeric(data) && num < 450000000 && num > 30000)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Hz text to MHz: "7074000" becomes 7.074. Rejected input is reported as a warning and
        /// leaves the slice unchanged.
        /// </summary>
        private void SetFreqA(string data)
        {
            if (IsSafeFrequency(data)) SliceA.Freq = Convert.ToDouble(data) / 1000000;
            else RadioState.FlagWarning("Invalid frequency (" + data + ") ignored by radio driver.");
        }

        private void SetFreqB(string data)
        {
            if (IsSafeFrequency(data)) SliceB.Freq = Convert.ToDouble(data) / 1000000;
            else RadioState.FlagWarning("Invalid frequency (" + data + ") ignored by radio driver.");
        }

        /// <summary>
        /// Prepares the radio and queues CW text. Mode is forced to CW when the Mode dropdown lacks
        /// it. The transmit slice is chosen as for TX, the other VFO in split. When B transmits,
        /// the frequency fields are swapped until the sender thread finishes and swaps them back.
        /// </summary>
        private void SetMsgCW(string data)
        {
            // CWX is fetched once, on the first CW message, and reused for later sends and for
            // Stop.
            if(_cwx == null) _cwx = FlexRadio.GetCWX();
            // Any mode containing "CW" is left as it is; any other mode is switched to CW on the
            // active slice.
            if (!RadioState.dropdown["Mode"].Contains("CW"))
            {
                FlexRadio.ActiveSlice.DemodMode = "CW";
                RadioState.dropdown["Mode"] = "CW";
                RadioState.FlagDirtyDropdown("Mode");
            }
            // A slice is made the transmit slice only when it is not already one, so repeated
            // messages do not rewrite it.
            if(RadioState.button["Split"] == "1")
            {
                if (RadioState.button["VFO A"] == "1" && !SliceB.IsTransmitSlice) SliceB.IsTransmitSlice = true;
                else if (RadioState.button["VFO B"] == "1" && !SliceA.IsTransmitSlice) SliceA.IsTransmitSlice = true;
            }
            else
            {
                if (RadioState.button["VFO A"] == "1" && !SliceA.IsTransmitSlice) SliceA.IsTransmitSlice = true;
                else if (RadioState.button["VFO B"] == "1" && !SliceB.IsTransmitSlice) SliceB.IsTransmitSlice = true;
            }

            // Same swap as during keying: frequency shows the transmitting B while the text is
            // being sent.
            if(SliceB.IsTransmitSlice)
            {
                RadioState.frequency = (SliceB.Freq * 1000000).ToString();
                RadioState.frequencyB = (SliceA.Freq * 1000000).ToString();
                RadioState.FlagDirty("frequency");
                RadioState.FlagDirty("frequencyB");
            }

            
            // Appends and checks _kyThread under the lock the sender thread ends under, so the
            // text is either picked up by the running thread or starts a new one.
            lock (_kyStringLock)
            {
                _kyToSend += data;

                if (_kyThread == null)
                {
                    _kyRunThread = true;
                    _kyThread = new Thread(ProcessKYCommandThread);
                    _kyThread.IsBackground = true;
                    _kyThread.Priority = ThreadPriority.Normal;
                    _kyThread.Start();
                }
            }
        }

        /// <summary>
        /// Yields pieces of at most maxLength, in order: "ABCDEFG" with 3 gives "ABC", "DEF", "G".
        /// An empty string yields nothing. maxLength must be positive, because 0 never advances
        /// index.
        /// </summary>
        public IEnumerable<string> SplitByLength(string str, int maxLength)
        {
            for (int index = 0; index < str.Length; index += maxLength)
            {
                yield return str.Substring(index, Math.Min(maxLength, str.Length - index));
            }
        }

        /// <summary>
        /// Sends the queued text in chunks of 24 characters, then any text queued meanwhile. Each
        /// chunk's text, with trailing spaces reduced to one, and its CWKeying.TranslateCW elements
        /// are posted as messages before CWX.Send.
        /// </summary>
        private void ProcessKYCommandThread()
        {
            string _cw;
            // Snapshot of the queue; text appended while this batch is sent stays in _kyToSend for
            // the next pass.
            string sending = _kyToSend;

            do
            {
                foreach(string line in SplitByLength(sending, 24))
                {
                    // Waits in 3 ms steps while _kyEmpty is false, and stops waiting once
                    // _kyRunThread or isRunning turns false.
                    while (!_kyEmpty && _kyRunThread && isRunning)
                    {
                        Thread.Sleep(3);
                    }

                    // A stopped run skips the remaining chunks, but the loop still runs to its end
                    // and empties the queue.
                    if (_kyRunThread && isRunning && _cwx != null)
                    {
                        _cw = line;
                        // The shown text has its trailing spaces replaced by exactly one, so "CQ
                        // " shows "CQ ". The radio still receives the chunk unchanged.
                        RadioState.message["CW"] = _cw.TrimEnd(' ') + " ";
                        RadioState.FlagDirtyMessage("CW");
                        RadioState.message["Elements"] = CWKeying.TranslateCW(_cw.TrimEnd(' ') + " ");
                        RadioState.FlagDirtyMessage("Elements");
                        // Sent last, after both messages are flagged.
                        _cwx.Send(_cw);
                    }
                }

                // Takes only the sent text off the queue. When nothing was added meanwhile,
                // _kyThread is reset under the same lock SetMsgCW appends under, so the next CW
                // message starts a new thread.
                lock (_kyStringLock)
                {
                    _kyToSend = _kyToSend.Substring(sending.Length);
                    sending = _kyToSend;
                    if (sending.Length == 0)
                    {
                        _kyRunThread = false;
                        _kyThread = null;
                    }
                }
            } while (sending.Length > 0);

            // Undoes the display swap that SetMsgCW made when B transmits.
            if (SliceB.IsTransmitSlice)
            {
                RadioState.frequency = (SliceA.Freq * 1000000).ToString();
                RadioState.frequencyB = (SliceB.Freq * 1000000).ToString();
                RadioState.FlagDirty("frequency");
                RadioState.FlagDirty("frequencyB");
            }
        }
    }
    #endregion Private Methods
}
