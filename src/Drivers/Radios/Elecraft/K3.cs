/*
 * Talks to a radio over a serial port with short ASCII commands that end in ';'. It keeps one
 * RadioState (readState) for what the radio reports and watches a second one (writeState) for
 * change requests. Connect opens the port, runs a synchronous handshake in CheckCommunication,
 * then hooks the DataReceived handler and starts two background threads. The monitor thread turns
 * dirty entries in writeState into commands through the Set methods and copies accepted values
 * into readState, while the polling thread sends at most one query each time data has arrived.
 * Each reply is read up to ';' by the handler, dispatched by ParseCommand on its leading letters
 * and stored in readState by a Parse method, with _multiThreadLock keeping the handler, Poll and
 * the Set methods off the port at the same time.
 */
using System;
using System.Text;
using System.IO.Ports;
using System.Threading;

namespace IXVALIN.Drivers.Radios.Elecraft
{
    public class K3
    {
        /// <summary>
        /// Serial link used for every command and reply. The constructor fixes its line settings
        /// and Connect opens it; the handler, Poll, the Set methods and the monitor all check it
        /// for null before use.
        /// </summary>
        ComPort _com;

        /// <summary>
        /// State as the radio reports it. The handshake, the Parse methods and the monitor thread
        /// write into it and flag changed items dirty, so the other side only has to look at what
        /// was flagged.
        /// </summary>
        RadioState readState;
        /// <summary>
        /// Change requests from outside the driver. The monitor thread reads its Dirty lists under
        /// writeState.multiThreadLock and clears them once every entry has been acted on.
        /// </summary>
        RadioState writeState;

        /// <summary>
        /// Exposes only the reported state; writeState is reachable only through the reference the
        /// caller passed to the constructor.
        /// </summary>
        public RadioState RadioState
        {
            get { return readState; }
        }

        /// <summary>
        /// Connect sets this before either thread starts and Disconnect clears it. Both thread
        /// loops test it at the end of each pass, so a thread started while it was still false
        /// would stop after one pass.
        /// </summary>
        bool isRunning = false;

        /// <summary>
        /// Serializes use of the port among the DataReceived handler, Poll and the Set methods. A
        /// handler that is reading replies and a Set method that is sending a command therefore
        /// never interleave.
        /// </summary>
        object _multiThreadLock = new Object();
        Thread _pollingThread;
        /// <summary>
        /// True while the polling thread is in a pass that may send a query, false while it is
        /// idling. TogglePolling waits on it to learn that polling has actually stopped.
        /// </summary>
        bool isPolling = false;
        /// <summary>
        /// When true, the polling thread skips sending and only idles; TogglePolling sets it to the
        /// opposite of the state it is asked for.
        /// </summary>
        bool pausePolling = false;
        /// <summary>
        /// Step counter for Poll's switch; Poll increments it after every call and resets it in the
        /// default case.
        /// </summary>
        int iPoll = 0;
        /// <summary>
        /// Gate between replies and queries: the handler sets it after draining input, and the
        /// polling thread and every Set method clear it. A new query therefore goes out only after
        /// the radio has sent something since the last command.
        /// </summary>
        bool dataRecvd = false;
        Thread _monitorWriteRequestsThread;

        /// <summary>
        /// Holds one reply at a time; its 256 bytes match the limit passed to ReadTo, so a read
        /// cannot run past the buffer.
        /// </summary>
        byte[] _readBuffer = new byte[256];
        int _bytesRead;

        /// <summary>
        /// Scratch values shared by ParseCommand and the Parse methods. They are only written while
        /// ParseCommand holds readState.multiThreadLock, so two replies are never parsed into them
        /// at once.
        /// </summary>
        string _parseCommandString;
        internal string result;


        /// <summary>
        /// Stores the port and both state objects and fixes the line format: 8 data bits, no
        /// parity, one stop bit, no handshake, RTS and DTR off, ASCII text and one-second read and
        /// write timeouts. It does not open the port or send anything.
        /// </summary>
        public K3(ComPort port, RadioState read, RadioState write)
        {
            _com = port;
            readState = read;
            writeState = write;

            // Configure Serial Port
            _com.RtsEnable = false;
            _com.DtrEnable = false;
            _com.Handshake = Handshake.None;
            _com.Parity = Parity.None;
            _com.DataBits = 8;
            _com.StopBits = StopBits.One;
            _com.Encoding = Encoding.ASCII;
            _com.ReadTimeout = 1000;
            _com.WriteTimeout = 1000;
        }

        ~K3()
        {
        }

        /// <summary>
        /// Resets readState to the driver's identity and control layout, and runs on every
        /// successful Connect. Each comma-separated name string is expanded into the matching
        /// collections before the loop below assigns starting values, so those keys already exist.
        /// </summary>
        void InitDriverRadioState()
        {
            readState.id = "Elecraft";
            readState.model = "K3";
            readState.version = "0.5";
            readState.buttons = "TX,APF";
            readState.dropdowns = "Mode,Antenna,Band";
            readState.meters = "";
            readState.sliders = "AF Gain,Sub AF Gain";
            // Dropdown names fill both the dropdown and list collections, and slider names fill
            // both slider and range, so each control has a current value and a set of allowed
            // values under the same key.
            readState.AddItemsToList(readState.buttons, readState.button);
            readState.AddItemsToList(readState.dropdowns, readState.dropdown);
            readState.AddItemsToList(readState.dropdowns, readState.list);
            readState.AddItemsToList(readState.messages, readState.message);
            readState.AddItemsToList(readState.meters, readState.meter);
            readState.AddItemsToList(readState.sliders, readState.slider);
            readState.AddItemsToList(readState.sliders, readState.range);
            readState.button["TX"] = "0";
            readState.button["APF"] = "0";
            // Mode starts as LSB, which is also the first entry of its list; Antenna and Band
            // likewise start at the first entry of their lists.
            readState.dropdown["Mode"] = "LSB";
            readState.list["Mode"] = "LSB,USB,CW,AM,FM,PSK,FSK,AFSK";
            readState.list["Antenna"] = "One,Two,Three";
            readState.dropdown["Antenna"] = "One";
            readState.list["Band"] = "One,Two,Three";
            readState.dropdown["Band"] = "One";
            // AF Gain holds the same comma-separated triple in range and slider, while Sub AF Gain
            // holds a single value in both. ParseAG later overwrites the slider entries with a
            // plain number read from the radio.
            readState.range["AF Gain"] = "0,250,0";
            readState.range["Sub AF Gain"] = "0";
            readState.slider["AF Gain"] = "0,250,0";
            readState.slider["Sub AF Gain"] = "0";
        }

        /// <summary>
        /// Starts the write-request loop as a background thread at below-normal priority, so it
        /// cannot keep the process alive after the application exits.
        /// </summary>
        void StartMonitoringForWriteRequests()
        {
            _monitorWriteRequestsThread = new Thread(MonitorForWriteRequestsThread);
            _monitorWriteRequestsThread.Priority = ThreadPriority.BelowNormal;
            _monitorWriteRequestsThread.IsBackground = true;
            _monitorWriteRequestsThread.Start();
        }

        /// <summary>
        /// Loops every 10 ms, acting on writeState whenever it is dirty. It works through the Dirty
        /// names in order under writeState.multiThreadLock, sends commands through the Set methods,
        /// and copies a value into readState only when its Set method returned true. It ends after
        /// the pass in which isRunning is found false.
        /// </summary>
        void MonitorForWriteRequestsThread()
        {
            System.Collections.Generic.List<string> list, list2;
            bool running = true;
            while (running)
            {
                // Tested without the lock so that an idle pass costs no locking; the list itself
                // is only read once the lock is held.
                if (writeState.IsDirty)
                {
                    lock (writeState.multiThreadLock)
                    {
                        // Entries are handled in list order. For example, a Dirty list of
                        // "frequency" then "disconnect" sends the new frequency before the port is
                        // closed.
                        list = writeState.Dirty;
                        for (int i = 0; i < list.Count; i++)
                        {
                            switch (list[i])
                            {
                                case "connect":
                                    Connect();
                                    break;
                                // Disconnect clears isRunning, but the rest of this list is still
                                // processed and ClearDirty still runs before the loop exits.
                                case "disconnect":
                                    Disconnect();
                                    break;
                                // Remote and terminal data are passed through to the port
                                // unchanged, without the Set methods, so they neither clear
                                // dataRecvd nor take _multiThreadLock.
                                case "k3remote":
                                    if (_com != null)
                                        _com.Send(writeState.K3RemoteData);
                                    break;
                                case "k3term":
                                    if (_com != null)
                                        _com.Send(writeState.K3TermData);
                                    break;
                                // readState takes the requested frequency as soon as SetFrequency
                                // reports that the command was sent; it does not wait for the
                                // radio's answer.
                                case "frequency":
                                    if (SetFrequency(writeState.frequency))
                                    {
                                        readState.frequency = writeState.frequency;
                                        readState.FlagDirty("frequency");
                                    }
                                    break;
                                case "frequencyb":
                                    if (SetFrequencyB(writeState.frequencyb))
                                    {
                                        readState.frequencyb = writeState.frequencyb;
                                        readState.FlagDirty("frequencyb");
                                    }
                                    break;
                                // Only the names listed in DirtyButtons are sent. A name that
                                // SetButton rejects leaves readState untouched, but it is still
                                // cleared with the rest by ClearDirty.
                                case "button":
                                    list2 = writeState.DirtyButtons;
                                    for (int o = 0; o < list2.Count; o++)
                                    {
                                        if (SetButton(list2[o], writeState.button[list2[o]]))
                                        {
                                            readState.button[list2[o]] = writeState.button[list2[o]];
                                            readState.FlagDirtyButton(list2[o]);
                                        }
                                    }
                                    break;
                                case "dropdown":
                                    list2 = writeState.DirtyDropdowns;
                                    for (int o = 0; o < list2.Count; o++)
                                    {
                                        if (SetDropdown(list2[o], writeState.dropdown[list2[o]]))
                                        {
                                            readState.dropdown[list2[o]] = writeState.dropdown[list2[o]];
                                            readState.FlagDirtyDropdown(list2[o]);
                                        }
                                    }
                                    break;
                                case "slider":
                                    list2 = writeState.DirtySliders;
                                    for (int o = 0; o < list2.Count; o++)
                                    {
                                        if (SetSlider(list2[o], writeState.slider[list2[o]]))
                                        {
                                            readState.slider[list2[o]] = writeState.slider[list2[o]];
                                            readState.FlagDirtySlider(list2[o]);
                                        }
                                    }
                                    break;
                            }
                        }
                        // Clears every dirty flag once the whole list has been handled, including
                        // entries no case matched, so an unknown request is dropped rather than
                        // retried.
                        writeState.ClearDirty();
                    }
                }
                // The 10 ms sleep bounds how quickly a write request is noticed, and also keeps
                // the loop from spinning while nothing is dirty.
                Thread.Sleep(10);
                if (!isRunning) running = false;
            }
        }

        /// <summary>
        /// Returns false without touching anything when there is no port, the port is already open,
        /// or Open throws. It returns true only after the handshake succeeds and both threads have
        /// started.
        /// </summary>
        public bool Connect()
        {
            if (_com == null) return false;

            try
            {
                if (!_com.IsOpen)
                    _com.Open();
                else
                    return false;
            }
            catch (Exception)
            {
                return false;
            }

            // State setup and both threads start only once the radio has answered; otherwise the
            // port is closed again, so a later Connect retries the handshake.
            if (CheckCommunication())
            {
                // Set before the threads start, because both loops test it at the end of their
                // first pass and would exit if it were still false.
                isRunning = true;

                // The handler is attached only after CheckCommunication, so the handshake's
                // synchronous reads are not competing with the event handler for the same bytes.
                _com.DataReceived += _com_DataReceived;
                // The state is initialized before the monitor and polling threads start, so
                // neither can touch control keys that do not exist yet.
                InitDriverRadioState();
                StartMonitoringForWriteRequests();
                StartPolling();

                return isRunning;
            }
            else
            {
                _com.Close();
                return false;
            }
        }

        /// <summary>
        /// Runs the handshake synchronously on the caller's thread and returns true only when the
        /// radio has answered both the version query and a frequency query and the command that
        /// enables auto-info was sent. It returns false at once if the port is not open.
        /// </summary>
        public bool CheckCommunication()
        {
            if (_com.IsOpen)
            {

                // remote default off
                _com.Send("RRN;");
                // The short pauses between commands give the radio time to act on each setting
                // before the next one arrives.
                Thread.Sleep(50);
                // term mode default off
                _com.Send("TT0;");
                Thread.Sleep(50);
                // auto info default off
                _com.Send("AI0;");
                // pass empty command
                _com.Send(";");

                // After the 200 ms wait, ReadExisting throws away whatever the setup commands
                // provoked, so the version query below reads only its own answer.
                Thread.Sleep(200);

                // flush anything we may have missed
                _com.ReadExisting();

                // query radio for firmware version
                string buffer = _com.SendAndReadTo("RVM;", ";");

                // A reply without the echoed command is treated as no radio on the port, and
                // Connect closes the port again.
                if (buffer.Contains("RVM"))
                {
                    // Each TrimStart removes every leading copy of one letter in turn, so a reply
                    // of "RVM1.23" leaves "1.23".
                    readState.firmware = buffer.TrimStart('R').TrimStart('V').TrimStart('M');

                    // get the serial number
                    buffer = _com.SendAndReadTo("ER83FA0281;", ";");
                    // Only a reply longer than 12 characters is used. Its four characters starting
                    // at index 8 are read as hexadecimal and stored as decimal, so "01A2" is
                    // stored as "418".
                    if (buffer.Length > 12)
                        readState.serial = Convert.ToInt32(buffer.Substring(8, 4), 16).ToString();

                    // check radio is ok, then set auto-info mode
                    if (_com.SendAndReadTo("FA;", ";").Contains("FA"))
                        return _com.Send("AI2;");
                    else
                        return false;
                }
                return false;
            }
            else
                return false;
        }

        /// <summary>
        /// Stops the polling thread, waiting up to 500 ms before aborting it, then detaches the
        /// handler and closes the port. The monitor thread is not joined; it ends by itself on its
        /// next check of isRunning.
        /// </summary>
        public void Disconnect()
        {
            isRunning = false;

            if (_pollingThread != null)
            {
                if (_pollingThread.IsAlive)
                {
                    // Join(500) returns false if the thread is still running after half a second,
                    // and only then is Abort used.
                    if (!_pollingThread.Join(500))
                        _pollingThread.Abort();
                }
            }

            // Exceptions from detaching or closing are swallowed, so a port that has already
            // failed still lets Disconnect finish.
            try
            {
                if (_com != null)
                {
                    _com.DataReceived -= _com_DataReceived;
                    _com.Close();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// isPolling is set to true before the thread starts, so a TogglePolling(false) made right
        /// away still waits for the thread's first idle pass.
        /// </summary>
        void StartPolling()
        {
            isPolling = true;
            _pollingThread = new Thread(PollingThread);
            _pollingThread.Priority = ThreadPriority.BelowNormal;
            _pollingThread.IsBackground = true;
            _pollingThread.Start();
        }

        /// <summary>
        /// Passing false pauses polling and then waits for the polling thread to go idle, but for
        /// at most 11 sleeps of 25 ms, about 275 ms, before giving up. Passing true only clears the
        /// pause flag and returns at once.
        /// </summary>
        void TogglePolling(bool pollingState)
        {
            pausePolling = !pollingState;
            if (pausePolling)
            {
                int tries = 0;
                while (isPolling)
                {
                    if (tries > 10) break;
                    Thread.Sleep(25);
                    tries++;
                }
            }
        }

        /// <summary>
        /// Each pass either runs one Poll, when polling is not paused and data has arrived since
        /// the last command, or idles for 10 ms. The thread stops on a null port or once isRunning
        /// is false.
        /// </summary>
        void PollingThread()
        {
            bool running = true;
            while (running)
            {
                if (!pausePolling && dataRecvd)
                {
                    isPolling = true;
                    // dataRecvd is cleared before Poll sends its query, so a reply to that query
                    // is what allows the next pass to poll again.
                    dataRecvd = false;
                    if (_com != null)
                        Poll();
                    else
                        running = false;
                }
                else
                {
                    isPolling = false;
                    Thread.Sleep(10);
                }
                if (!isRunning) running = false;
            }
        }

        /// <summary>
        /// Takes one step through a fixed table of queries under _multiThreadLock, sending at most
        /// one command. Step 0 sends nothing and only re-flags firmware and serial, so the
        /// following step waits until the radio sends something on its own.
        /// </summary>
        void Poll()
        {
            lock (_multiThreadLock)
            {
                switch (iPoll)
                {
                    // Re-flagging firmware and serial republishes the values the handshake read,
                    // without asking the radio again.
                    case 0:
                        readState.FlagDirty("firmware");
                        readState.FlagDirty("serial");
                        break;
                    case 2:
                        _com.Send("BG;");
                        break;
                    case 3:
                        _com.Send("TQ;");
                        break;
                    case 4:
                        _com.Send("IC;");
                        break;
                    case 5:
                        _com.Send("TQ;");
                        break;
                    case 6:
                        _com.Send("KY;");
                        break;
                    case 7:
                        _com.Send("IF;");
                        break;
                    case 8:
                        _com.Send("IC;");
                        break;
                    case 9:
                        _com.Send("DS;");
                        break;
                    case 10:
                        _com.Send("TQ;");
                        break;
                    case 11:
                        _com.Send("BG;");
                        break;
                    case 12:
                        _com.Send("TQ;");
                        break;
                    case 13:
                        _com.Send("LK;"); 
                        break;
                    case 14:
                        _com.Send("TQ;");
                        break;
                    case 15:
                        _com.Send("VX;"); 
                        break;
                    case 16:
                        _com.Send("TQ;");
                        break;
                    case 17:
                        _com.Send("FB;");
                        break;
                    case 18:
                        _com.Send("TQ;");
                        break;
                    // The default case sends a query and sets the counter to 0; the increment
                    // below then moves it to 1.
                    default:
                        _com.Send("BG;");
                        iPoll = 0;
                        break;
                }
                iPoll++;
            }
        }

        /// <summary>
        /// Runs on the port's event thread and, under _multiThreadLock, reads one reply up to ';'
        /// at a time until no bytes remain, a read returns nothing, or the read throws. Port errors
        /// raised while the port closes are swallowed.
        /// </summary>
        void _com_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (_com == null) return;

            try
            {
                lock (_multiThreadLock)
                {
                    while (_com.BytesToRead > 0)
                    {
                        try
                        {
                            // A read that throws, for example on the one-second read timeout when
                            // no ';' arrives, counts as zero bytes and ends the loop. Any partial
                            // reply stays in the port buffer for the next event.
                            _bytesRead = _com.ReadTo(_readBuffer, ';', 256);
                        }
                        catch (Exception)
                        {
                            _bytesRead = 0;
                        }
                        if (_bytesRead > 0)
                        {
                            ParseCommand(_readBuffer, _bytesRead);
                        }
                        else
                        {
                            break;
                        }
                    }
                }
            }
            catch (System.IO.IOException)
            {
            }
            catch (System.InvalidOperationException)
            {
            }

            // Set even after an exception, so the polling thread is never left waiting for a reply
            // that failed to parse.
            dataRecvd = true;
        }

        /// <summary>
        /// Decodes one reply as ASCII under readState.multiThreadLock and sends it on by its
        /// leading letters. It runs while the handler holds _multiThreadLock, so these two locks
        /// are always taken in that order here.
        /// </summary>
        void ParseCommand(byte[] buffer, int count)
        {
            lock (readState.multiThreadLock)
            {
                try
                {
                    _parseCommandString = Encoding.ASCII.GetString(buffer, 0, count);
                }
                catch (DecoderFallbackException)
                {
                    readState.FlagDirtyBug("Unable to decode ASCII chars from byte[].");
                }
                catch (Exception)
                {
                    return;
                }

                // An empty string falls through without any change to readState.
                if (_parseCommandString.Length > 0)
                {
                    switch (_parseCommandString[0])
                    {
                        // A reply starting with Q is treated as remote data and marks terminal
                        // mode off, while Y, Z, J and W mark terminal mode on. None of the
                        // two-letter codes below start with these letters, so no regular reply is
                        // lost to these cases.
                        case 'Q':
                            readState.K3InTermMode = false;
                            readState.FlagDirtyK3RemoteData(_parseCommandString);
                            break;
                        case 'Y':
                            readState.K3InTermMode = true;
                            readState.FlagDirtyK3TermData(_parseCommandString);
                            break;
                        case 'Z':
                            readState.K3InTermMode = true;
                            readState.FlagDirtyK3TermData(_parseCommandString);
                            break;
                        case 'J':
                            readState.K3InTermMode = true;
                            readState.FlagDirtyK3TermData(_parseCommandString);
                            break;
                        case 'W':
                            readState.K3InTermMode = true;
                            readState.FlagDirtyK3TermData(_parseCommandString);
                            break;
                        // Every other reply marks terminal mode off before its two-letter prefix
                        // is dispatched. A one-character reply does nothing else.
                        default:
                            readState.K3InTermMode = false;
                            if (_parseCommandString.Length >= 2)
                            {
                                switch (_parseCommandString.Substring(0, 2))
                                {
                                    case "AG":
                                        // Each Parse method returns a bool, but ParseCommand
                                        // ignores it; readState changes only through what the
                                        // method itself writes and flags.
                                        ParseAG(_parseCommandString);
                                        break;
                                    case "AI":
                                        ParseAI(_parseCommandString);
                                        break;
                                    case "AN":
                                        ParseAN(_parseCommandString);
                                        break;
                                    case "AP":
                                        ParseAP(_parseCommandString);
                                        break;
                                    case "BG":
                                        ParseBG(_parseCommandString);
                                        break;
                                    case "BN":
                                        ParseBN(_parseCommandString);
                                        break;
                                    case "BW":
                                        ParseBW(_parseCommandString);
                                        break;
                                    case "CP":
                                        ParseCP(_parseCommandString);
                                        break;
                                    case "CW":
                                        ParseCW(_parseCommandString);
                                        break;
                                    case "DB":
                                        ParseDB(_parseCommandString);
                                        break;
                                    case "DS":
                                        // DS and IC replies are passed on as raw bytes with their
                                        // count instead of the decoded string.
                                        ParseDS(buffer, count);
                                        break;
                                    case "DT":
                                        ParseDT(_parseCommandString);
                                        break;
                                    case "DV":
                                        ParseDV(_parseCommandString);
                                        break;
                                    case "ES":
                                        ParseES(_parseCommandString);
                                        break;
                                    case "FA":
                                        ParseFA(_parseCommandString);
                                        break;
                                    case "FB":
                                        ParseFB(_parseCommandString);
                                        break;
                                    case "FI":
                                        ParseFI(_parseCommandString);
                                        break;
                                    case "FR":
                                        ParseFR(_parseCommandString);
                                        break;
                                    case "FT":
                                        ParseFT(_parseCommandString);
                                        break;
                                    case "FW":
                                        ParseFW(_parseCommandString);
                                        break;
                                    case "GT":
                                        ParseGT(_parseCommandString);
                                        break;
                                    case "IC":
                                        ParseIC(buffer, count);
                                        break;
                                    case "IF":
                                        ParseIF(_parseCommandString);
                                        break;
                                    case "IS":
                                        ParseIS(_parseCommandString);
                                        break;
                                    case "K2":
                                        ParseK2(_parseCommandString);
                                        break;
                                    case "K3":
                                        ParseK3(_parseCommandString);
                                        break;
                                    case "KS":
                                        ParseKS(_parseCommandString);
                                        break;
                                    case "LK":
                                        ParseLK(_parseCommandString);
                                        break;
                                    case "LN":
                                        ParseLN(_parseCommandString);
                                        break;
                                    case "MC":
                                        ParseMC(_parseCommandString);
                                        break;
                                    case "MD":
                                        ParseMD(_parseCommandString);
                                        break;
                                    case "MG":
                                        ParseMG(_parseCommandString);
                                        break;
                                    case "ML":
                                        ParseML(_parseCommandString);
                                        break;
                                    case "NB":
                                        ParseNB(_parseCommandString);
                                        break;
                                    case "NL":
                                        ParseNL(_parseCommandString);
                                        break;
                                    case "OM":
                                        ParseOM(_parseCommandString);
                                        break;
                                    case "PA":
                                        ParsePA(_parseCommandString);
                                        break;
                                    case "PC":
                                        ParsePC(_parseCommandString);
                                        break;
                                    case "PS":
                                        ParsePS(_parseCommandString);
                                        break;
                                    case "RA":
                                        ParseRA(_parseCommandString);
                                        break;
                                    case "RC":
                                        ParseRC(_parseCommandString);
                                        break;
                                    case "RG":
                                        ParseRG(_parseCommandString);
                                        break;
                                    case "RO":
                                        ParseRO(_parseCommandString);
                                        break;
                                    // RR replies are recognized and deliberately ignored, so they
                                    // do not end up in the error report below.
                                    case "RR":
                                        break;
                                    case "RT":
                                        ParseRT(_parseCommandString);
                                        break;
                                    case "RV":
                                        ParseRV(_parseCommandString);
                                        break;
                                    case "SB":
                                        ParseSB(_parseCommandString);
                                        break;
                                    case "SD":
                                        ParseSD(_parseCommandString);
                                        break;
                                    case "SM":
                                        ParseSM(_parseCommandString);
                                        break;
                                    case "SQ":
                                        ParseSQ(_parseCommandString);
                                        break;
                                    case "TB":
                                        ParseTB(_parseCommandString);
                                        break;
                                    case "TE":
                                        ParseTE(_parseCommandString);
                                        break;
                                    case "TQ":
                                        ParseTQ(_parseCommandString);
                                        break;
                                    case "VX":
                                        ParseVX(_parseCommandString);
                                        break;
                                    case "XF":
                                        ParseXF(_parseCommandString);
                                        break;
                                    case "XT":
                                        ParseXT(_parseCommandString);
                                        break;
                                    // An unrecognized prefix is reported through FlagDirtyBug
                                    // together with the full reply text.
                                    default:
                                        readState.FlagDirtyBug("PARSE-ERR: " + _parseCommandString);
                                        break;
                                }
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Stores an AF gain reply into the main or sub slider, depending on whether the reply
        /// contains '$'. It returns true only when the stored value changed and was flagged.
        /// </summary>
        bool ParseAG(string data)
        {
                // Volume data comes back in this format AG$nnn for the sub RX and AGnnn for the main RX
                if (!data.Contains("$"))    // Main Rx
                {
                    // Leading letters, the '$' and leading zeros are trimmed before conversion, so
                    // "AG$045;" yields "45" for the sub slider and "AG120;" yields "120" for the
                    // main one.
                    result = Numeric.ToInt(data.TrimStart('A').TrimStart('G').TrimStart('$').TrimStart('0').TrimEnd(';')).ToString();
                    
                    if (result.Length > 0)
                    {
                        if (result != readState.slider["AF Gain"])
                        {
                            readState.slider["AF Gain"] = result;
                            readState.FlagDirtySlider("AF Gain");
                            return true;
                        }
                    }
                    else
                    {
                        // An empty result is stored as "0", so the slider still reflects a zero
                        // gain instead of keeping its old value.
                        if ("0" != readState.slider["AF Gain"])
                        {
                            readState.slider["AF Gain"] = "0";
                            readState.FlagDirtySlider("AF Gain");
                            return true;
                        }
                    }
                }
                else   // Sub Rx
                {
                    result = Numeric.ToInt(data.TrimStart('A').TrimStart('G').TrimStart('$').TrimStart('0').TrimEnd(';')).ToString();

                    if (result.Length > 0)
                    {
                        if (result != readState.slider["Sub AF Gain"])
                        {
                            readState.slider["Sub AF Gain"] = result;
                            readState.FlagDirtySlider("Sub AF Gain");
                            return true;
                        }
                    }
                    else
                    {
                        if ("0" != readState.slider["Sub AF Gain"])
                        {
                            readState.slider["Sub AF Gain"] = "0";
                            readState.FlagDirtySlider("Sub AF Gain");
                            return true;
                        }
                    }
                }

            return false;
        }

        bool ParseAI(string data)
        {
            return false;
        }

        /// <summary>
        /// Maps the single digit after "AN" to the Antenna dropdown: "AN2;" becomes "Two". Any
        /// other digit is reported as a bug and leaves the dropdown unchanged; a reply of two
        /// characters or fewer is ignored.
        /// </summary>
        bool ParseAN(string data)
        {
                if (data.Length > 2)
                {
                    result = data[2].ToString();

                    if (result.Length > 0)
                    {
                        switch (result)
                        {
                            case "1":
                                result = "One";
                                break;
                            case "2":
                                result = "Two";
                                break;
                            case "3":
                                result = "Three";
                                break;
                            default:
                                readState.FlagDirtyBug("Unknown An rsp from radio. " + result);
                                result = "";
                                break;
                        }
                        if (result.Length > 0)
                        {
                            // RadioState returns readState, so this compares against the same
                            // dropdown that is written on the next line.
                            if (result != this.RadioState.dropdown["Antenna"])
                            {
                                readState.dropdown["Antenna"] = result;
                                readState.FlagDirtyDropdown("Antenna");
                                return true;
                            }
                        }
                    }
                }
            return false;
        }

        /// <summary>
        /// Accepts only "0" or "1" as the third character and stores it unchanged in the APF
        /// button, so "AP1;" sets the button to "1". Other characters are reported as a bug.
        /// </summary>
        bool ParseAP(string data)
        {
                if (data.Length > 2)
                {
                    result = data[2].ToString();

                    if (result.Length > 0)
                    {
                        switch (result)
                        {
                            case "0":
                                break;
                            case "1":
                                break;
                            default:
                                readState.FlagDirtyBug("Unknown AP rsp from radio." + result);
                                result = "";
                                break;
                        }
                        if (result.Length > 0)
                        {
                            if (result != this.RadioState.button["APF"])
                            {
                                readState.button["APF"] = result;
                                readState.FlagDirtyButton("APF");
                                return true;
                            }
                        }
                    }
                }
            return false;
        }

        /// <summary>
        /// Strips the letters, the ';' and any trailing R or T marker to get the bar value. Only
        /// the transmit form (trailing T) updates smeter; the receive form returns true without
        /// storing anything, and an empty value returns false.
        /// </summary>
        bool ParseBG(string data)
        {
                result = data.TrimStart('B').TrimStart('G').TrimEnd(';').TrimEnd('R').TrimEnd('T');

                if (result.Length > 0)
                {
                    // a trailing T marks the transmit bargraph
                    if (data.TrimEnd(';').EndsWith("T"))
                    {
                        // A value up to 7 is shown as ALC on a 7-step scale and a larger one as
                        // power on a 12-step scale. For example, "BG05T;" gives "ALC 71.4%,05,7"
                        // and "BG10T;" gives "PWR 83.3%,10,12", with the raw digits and the scale
                        // maximum kept after the percentage.
                        if (Numeric.ToDouble(result) <= 7)
                            result = "ALC " + Math.Round((Numeric.ToDouble(result) / 7 * 100), 1).ToString() + "%," + result + ",7";
                        else
                            result = "PWR " + Math.Round((Numeric.ToDouble(result) / 12 * 100), 1).ToString() + "%," + result + ",12";

                        if (result != readState.smeter)
                        {
                            readState.smeter = result;
                            readState.FlagDirty("smeter");
                        }

                        return true;
                    }
                    else
                    {
                        return true;
                    }
                }
                else
                    return false;
        }

        /// <summary>
        /// Translates the band number after "BN": 0 to 10 become band names from 160m to 6m, and 16
        /// to 24 become XVTR #1 to #9. Any other number, such as 11 to 15, keeps its raw digits.
        /// </summary>
        bool ParseBN(string data)
        {
                result = data.TrimStart('B').TrimStart('N').TrimEnd(';');

                switch (result)
                {
                    case "0":
                        result = "160m";
                        break;
                    case "1":
                        result = "80m";
                        break;
                    case "2":
                        result = "60m";
                        break;
                    case "3":
                        result = "40m";
                        break;
                    case "4":
                        result = "30m";
                        break;
                    case "5":
                        result = "20m";
                        break;
                    case "6":
                        result = "17m";
                        break;
                    case "7":
                        result = "15m";
                        break;
                    case "8":
                        result = "12m";
                        break;
                    case "9":
                        result = "10m";
                        break;
                    case "10":
                        result = "6m";
                        break;
                    case "16":
                        result = "XVTR #1";
                        break;
                    case "17":
                        result = "XVTR #2";
                        break;
                    case "18":
                        result = "XVTR #3";
                        break;
                    case "19":
                        result = "XVTR #4";
                        break;
                    case "20":
                        result = "XVTR #5";
                        break;
                    case "21":
                        result = "XVTR #6";
                        break;
                    case "22":
                        result = "XVTR #7";
                        break;
                    case "23":
                        result = "XVTR #8";
                        break;
                    case "24":
                        result = "XVTR #9";
                        break;
                }
            return false;
        }

        bool ParseBR(string data)
        {
            return false;
        }

        /// <summary>
        /// Like most of the Parse methods from here on, this returns false without reading its
        /// argument, so a reply with this prefix changes nothing in readState.
        /// </summary>
        bool ParseBW(string data)
        {
            return false;
        }

        bool ParseCP(string data)
        {
            return false;
        }

        bool ParseCW(string data)
        {
            return false;
        }

        bool ParseDB(string data)
        {
            return false;
        }

        bool ParseDM(string data)
        {
            return false;
        }

        /// <summary>
        /// Takes the raw bytes and their count, as ParseCommand passes for DS replies, rather than
        /// the decoded string.
        /// </summary>
        bool ParseDS(byte[] data, int length)
        {
            return false;
        }

        bool ParseDT(string data)
        {
            return false;
        }

        bool ParseDV(string data)
        {
            return false;
        }

        bool ParseES(string data)
        {
            return false;
        }

        bool ParseFA(string data)
        {
                return false;
        }

        bool ParseFB(string data)
        {
            return false;
        }

        bool ParseFI(string data)
        {
            return false;
        }

        bool ParseFR(string data)
        {
            return false;
        }

        bool ParseFT(string data)
        {
            return false;
        }

        bool ParseFW(string data)
        {
            return false;
        }

        bool ParseGT(string data)
        {
            return false;
        }

        bool ParseIC(byte[] data, int length)
        {
            return false;
        }

        bool ParseID(string data)
        {
            return false;
        }

        bool ParseIF(string data)
        {
            return false;
        }

        bool ParseIS(string data)
        {
            return false;
        }

        bool ParseK2(string data)
        {
            return false;
        }

        bool ParseK3(string data)
        {
            return false;
        }

        bool ParseKS(string data)
        {
            return false;
        }

        bool ParseLK(string data)
        {
            return false;
        }

        bool ParseLN(string data)
        {
            return false;
        }

        bool ParseMC(string data)
        {
            return false;
        }

        bool ParseMD(string data)
        {
            return false;
        }

        bool ParseMG(string data)
        {
            return false;
        }

        bool ParseML(string data)
        {
            return false;
        }

        bool ParseNB(string data)
        {
            return false;
        }

        bool ParseNL(string data)
        {
            return false;
        }

        bool ParseOM(string data)
        {
            return false;
        }

        bool ParsePA(string data)
        {
            return false;
        }

        bool ParsePC(string data)
        {
            return false;
        }

        bool ParsePS(string data)
        {
            return false;
        }

        bool ParseRA(string data)
        {
            return false;
        }

        bool ParseRC(string data)
        {
            return false;
        }

        bool ParseRG(string data)
        {
            return false;
        }

        bool ParseRO(string data)
        {
            return false;
        }

        bool ParseRT(string data)
        {
            return false;
        }

        bool ParseRV(string data)
        {
            return false;
        }

        bool ParseSB(string data)
        {
            return false;
        }

        bool ParseSD(string data)
        {
            return false;
        }

        /// <summary>
        /// Only the SMH form is passed on to ParseSMH; a plain SM reply returns false here.
        /// </summary>
        bool ParseSM(string data)
        {
            // SM reply alternates between SM9999 and SMH9999
            if (data.StartsWith("SMH"))
                return ParseSMH(data);
            return false;
        }

        bool ParseSMH(string data)
        {
            return false;
        }

        bool ParseSQ(string data)
        {
            return false;
        }

        bool ParseTB(string data)
        {
            return false;
        }

        bool ParseTE(string data)
        {
            return false;
        }

        bool ParseTQ(string data)
        {
            return false;
        }

        bool ParseVX(string data)
        {
            return false;
        }

        bool ParseXF(string data)
        {
            return false;
        }

        bool ParseXT(string data)
        {
            return false;
        }

        /// <summary>
        /// Sends the requested VFO A frequency under _multiThreadLock and returns true whenever a
        /// port exists, without waiting for the radio's answer. Clearing dataRecvd makes the
        /// polling thread wait for the next incoming data before it queries again.
        /// </summary>
        bool SetFrequency(string data)
        {
            if (_com != null)
            {
                lock (_multiThreadLock)
                {
                    dataRecvd = false;
                    // The value is left-padded with zeros to 11 characters, so "14074000" is sent
                    // as "FA00014074000;". A value longer than 11 characters is sent without
                    // change.
                    _com.Send("FA" + data.PadLeft(11, '0') + ";");
                }
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Same as SetFrequency, but for VFO B with the FB command, again padded to 11 characters.
        /// </summary>
        bool SetFrequencyB(string data)
        {
            if (_com != null)
            {
                lock (_multiThreadLock)
                {
                    dataRecvd = false;
                    _com.Send("FB" + data.PadLeft(11, '0') + ";");
                }
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Handles only the TX button: "1" sends the transmit command, and any other value,
        /// including null or empty, sends the receive command. Other names return false, so the
        /// monitor leaves readState unchanged for them.
        /// </summary>
        bool SetButton(string name, string value)
        {
            if (_com == null) return false;
            lock (_multiThreadLock)
            {
                // dataRecvd is cleared even for names that are then rejected, so an unsupported
                // request still makes the polling thread wait for the next incoming data.
                dataRecvd = false;
                switch (name)
                {
                    case "TX":
                        if (value == "1")
                        {
                            _com.Send("TX;");
                        }
                        else
                        {
                            _com.Send("RX;");
                        }
                        break;
                    default:
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Only the Mode dropdown returns true, so only Mode changes are copied into readState by
        /// the monitor thread. Every other name returns false after dataRecvd has been cleared.
        /// </summary>
        bool SetDropdown(string name, string value)
        {
            if (_com == null) return false;
            lock (_multiThreadLock)
            {
                dataRecvd = false;
                switch (name)
                {
                    case "Mode":
                        switch (value)
                        {
                            case "LSB":
                                break;
                            case "USB":
                                break;
                            case "CW":
                                break;
                            case "AM":
                                break;
                            case "FM":
                                break;
                            case "PSK":
                                break;
                            case "FSK":
                                break;
                            case "AFSK":
                                break;
                        }
                        break;
                    default:
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Only a slider named "Squelch" returns true. Requests for the AF Gain and Sub AF Gain
        /// sliders return false, so readState keeps the values that ParseAG last read from the
        /// radio.
        /// </summary>
        bool SetSlider(string name, string value)
        {
            if (_com == null) return false;

            lock (_multiThreadLock)
            {
                dataRecvd = false;
                switch (name)
                {
                    case "Squelch":
                        break;
                    default:
                        return false;
                }
            }
            return true;
        }
    }
}
