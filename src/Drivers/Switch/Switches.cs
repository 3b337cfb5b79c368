/*
 * Drives three kinds of relay switch box and keeps each in step with a pair of shared RadioData
 * objects. BELTANIX and DENKOVI talk over a ComPort serial link, and DENKOVI42 talks over an
 * MCP2200 HID device. Each constructor labels RadioState and starts a background monitor thread
 * that watches RadioSetState: a connect flag opens the device, fills the button list and starts a
 * polling thread, a close flag disconnects, and dirty button values are sent to the hardware and
 * copied into RadioState. The polling thread flags every value dirty once, then repeatedly drains
 * the port (BELTANIX) or reads relay states back (DENKOVI, DENKOVI42). A per-instance lock keeps
 * sends and polls from overlapping on the device, and clearing the volatile isRunning flag ends
 * both threads.
 */
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using IXVALIN;
using static IXVALIN.Database;
using System;
using System.Collections;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Data;
using System.Security.AccessControl;
using System.Security.Policy;
using System.Net.NetworkInformation;
using System.IO;
using System.IO.Ports;
using HidSharp;

namespace IXVALIN.Drivers.Switch
{
    /// <summary>
    /// Relay switch driven by single-letter commands over a 9600-baud serial port; each switch key
    /// maps through cmdTable to one command for on and one for off, and the driver never reads the
    /// relay state back.
    /// </summary>
    public class BELTANIX : IDisposable
    {
        /// <summary>
        /// Guards Dispose(bool) so that repeated Dispose calls perform the teardown only once.
        /// </summary>
        private bool _disposed = false;

        /// <summary>
        /// Calls Disconnect only while RadioState reports a connection; isRunning is cleared
        /// afterwards in every case, so the monitor thread leaves its loop even when no port was
        /// ever opened.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing && RadioState.isConnected)
                {
                    // Dispose of the serial port
                    Disconnect();
                }
                isRunning = false;

                _disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Keeps the runtime from also running the finalizer, which would call Disconnect a
            // second time.
            GC.SuppressFinalize(this);
        }

        #region Variables

        /// <summary>
        /// A new port object is created by each Connect and set to null by Disconnect; the loops
        /// check it for null and IsOpen before using it.
        /// </summary>
        ComPort com;
        /// <summary>
        /// Run flag shared by the monitor and polling threads. It is volatile so that a write from
        /// Disconnect, Dispose or the finalizer is seen by the other threads' loop checks.
        /// </summary>
        private volatile Boolean isRunning;
        /// <summary>
        /// State reported to the UI: this driver writes the current switch values and labels here
        /// and flags whatever changed.
        /// </summary>
        private RadioData RadioState { get; set; }
        /// <summary>
        /// Requests from the UI: the connect and close flags plus the wanted button values, which
        /// the monitor thread reads and then clears.
        /// </summary>
        private RadioData RadioSetState { get; set; }
        private RadioConfig RadioConfig { get; set; }
        /// <summary>
        /// Custom labels from the config's Names value, matched to defaultNames by position; an
        /// empty array leaves every default label in place.
        /// </summary>
        private String[] _customNames = { };
        /// <summary>
        /// Held by SetButton and by every Poll call, so a command and a poll never use the port at
        /// the same time.
        /// </summary>
        private Object _sendPollLock = new Object();
        private Thread pollRadio;
        private int iPoll = 0;
        /// <summary>
        /// Six internal switch identities; a label's position in this list is the key that indexes
        /// cmdTable.
        /// </summary>
        private string defaultNames = "SW 1,SW 2,SW 3,SW 4,SW 5,SW 6";
        /// <summary>
        /// Maps a switch key to its on command at index 0 and its off command at index 1; twelve
        /// keys are loaded, while defaultNames names six.
        /// </summary>
        private SortedDictionary<int, String[]> cmdTable = new SortedDictionary<int, String[]>();
        private String Model = "";
        #endregion

        #region Construct/Destruct
        /// <summary>
        /// Labels RadioState and loads the command table, then sets isRunning before starting the
        /// monitor thread, because that thread's loop exits at once if the flag is still false. No
        /// port is opened here; the connect flag in RadioSetState triggers that later.
        /// </summary>
        public BELTANIX( RadioConfig _config, RadioData _RadioState, RadioData _RadioSetState)
        {
            RadioConfig = _config;
            RadioState = _RadioState;
            RadioSetState = _RadioSetState;
            _customNames = CommaSeparatedValues.Split(_config.GetValue("Names"));

            RadioState.id = "Switch";
            RadioState.version = "0.1";
            RadioState.radio = "BELTANIX";

            // Each key holds a pair of letters that SetButton sends upper-cased: key 2 sends E for
            // on and F for off.
            cmdTable.Add(0, new String[]{"a", "b"});
            cmdTable.Add(1, new String[] { "c", "d" });
            cmdTable.Add(2, new String[] { "e", "f" });
            cmdTable.Add(3, new String[] { "g", "h" });
            cmdTable.Add(4, new String[] { "i", "j" });
            cmdTable.Add(5, new String[] { "k", "l" });
            cmdTable.Add(6, new String[] { "m", "n" });
            cmdTable.Add(7, new String[] { "o", "p" });
            cmdTable.Add(8, new String[] { "q", "r" });
            cmdTable.Add(9, new String[] { "s", "t" });
            cmdTable.Add(10, new String[] { "u", "v" });
            cmdTable.Add(11, new String[] { "w", "x" });

            isRunning = true;
            MonitorForSetRequests();
        }

        /// <summary>
        /// Clears the run flag so any loop still running ends, then calls Disconnect.
        /// </summary>
        ~BELTANIX()
        {
            isRunning = false;
            Disconnect();
        }

        /// <summary>
        /// Looks up the position KeyFrom reports for defaultName in defaultList. If more custom
        /// names were configured than that position, the custom name there is returned; otherwise
        /// the default is kept. With two custom names, positions 0 and 1 get custom labels and
        /// every later switch keeps its default.
        /// </summary>
        private string GetCustomName(string defaultList, string defaultName) // Replaces the Id with the Custom name
        {
            if (_customNames.Length > 0 && _customNames.Length > CommaSeparatedValues.KeyFrom(defaultList, defaultName)) return _customNames[CommaSeparatedValues.KeyFrom(defaultList, defaultName)];
            else return defaultName;
        }

        /// <summary>
        /// Turns a key into the label the UI shows: it picks the default name at that position and
        /// passes it through GetCustomName.
        /// </summary>
        private string GetCustomNameFromKey(string defaultList, int key)
        {
            return GetCustomName(defaultList, CommaSeparatedValues.ElementAt(defaultList, key));
        }

        /// <summary>
        /// Reverse of GetCustomNameFromKey: it walks the keys in order and returns the first one
        /// whose displayed label equals name, and individualKey always equals i. If nothing
        /// matches, the list count (6 here) is returned. When two custom labels are the same, the
        /// lowest key wins.
        /// </summary>
        private int GetKeyFromCustomName(string name)
        {
            int individualKey = 0;

            for (int i = 0; i < CommaSeparatedValues.Count(defaultNames); i++) //get list count
            {
                if (GetCustomNameFromKey(defaultNames, i) == name) return individualKey;
                individualKey++;
            }
            return individualKey;
        }

        /// <summary>
        /// Builds the comma-separated label list shown to the UI, in default order with custom
        /// names substituted; TrimEnd drops the comma left after the last item.
        /// </summary>
        private String BuildButtonsList()
        {
            StringBuilder enumButtons = new StringBuilder();
            foreach (String item in CommaSeparatedValues.Split(defaultNames))
            {
                enumButtons.Append(GetCustomName(defaultNames,item) + ",");
            }
            return enumButtons.ToString().TrimEnd(',');
        }

        #endregion

        // Take requests from the UI to set values and then send them to the radio
        private void MonitorForSetRequests()
        {
            // Each pass handles one thing, in priority order: a connect request, then a close
            // request, then dirty button values while the port is open. It sleeps 100 ms only when
            // there was nothing to do, so queued work is picked up without delay.
            Thread monitor = new Thread(() =>
            {
                while (isRunning)
                {
                    if (RadioSetState.connect)
                    {
                        // The flag is cleared before acting, so one request produces exactly one
                        // Connect call even when Connect fails.
                        RadioSetState.connect = false;
                        Connect();
                    }
                    else if (RadioSetState.close)
                    {
                        RadioSetState.close = false;
                        Disconnect();
                    }
                    else if (isRunning && com != null && com.IsOpen && RadioSetState.IsDirty)
                    {
                        List<String> dirty = RadioSetState.GetDirty();
                        try
                        {
                            for (int i = 0; i < dirty.Count; i++) // any dirty lists?
                            {
                                if (isRunning && com != null && com.IsOpen)
                                {
                                    // button data ------------------------------------------------
                                    if (dirty[i] == "button")
                                    {
                                        // For each button the UI marked dirty, a command goes out
                                        // only if the wanted value differs from the stored one;
                                        // RadioState is then updated and flagged so the UI sees
                                        // the change.
                                        List<String> dirtyButtons = RadioSetState.GetDirtyButtons();
                                        for (int i2 = 0; i2 < dirtyButtons.Count; i2++)
                                        {
                                            RadioState.FlagInfo("FoundDirtySetButton: " + dirtyButtons[i2]);
                                            if (RadioState.button.ContainsKey(dirtyButtons[i2]))
                                            {
                                                if (RadioState.button[dirtyButtons[i2]] != RadioSetState.button[dirtyButtons[i2]])
                                                {
                                                    RadioState.FlagInfo("SetButton: " + dirtyButtons[i2] + " -> " + RadioSetState.button[dirtyButtons[i2]]);
                                                    SetButton(dirtyButtons[i2], RadioSetState.button[dirtyButtons[i2]]);
                                                    // The stored value comes from the request itself,
                                                    // since this driver's Poll never reads relay state
                                                    // from the device.
                                                    RadioState.button[dirtyButtons[i2]] = RadioSetState.button[dirtyButtons[i2]];
                                                    RadioState.FlagDirtyButton(dirtyButtons[i2]);
                                                }
                                            }
                                        }
                                    }
                                    // button data ------------------------------------------------
                                }
                            }
                        }
                        catch { }
                        // Runs even after an exception was swallowed above, so every request in
                        // this pass leaves the dirty set whether or not it was sent.
                        RadioSetState.ClearDirty();
                    }
                    else Thread.Sleep(100);
                }
            });
            // A background thread, so the process can exit while this loop is still running.
            monitor.IsBackground = true;
            monitor.Priority = ThreadPriority.Normal;
            monitor.Start();
        }

        /// <summary>
        /// Gives each entry of the list a starting value of 0 in the dictionary, but only if it is
        /// not already there. The ContainsKey check keeps existing values and prevents
        /// SortedList.Add from throwing on a repeated label.
        /// </summary>
        private void AddItemsToList(String list, SortedList<String, String> addto)
        {
            for (int i = 0; i < (RadioState.GetListCount(list)); i++) //get list count
            {
                if (!addto.ContainsKey(RadioState.GetItemByKey(list, i)))
                {
                    addto.Add(RadioState.GetItemByKey(list, i), "0");
                }
            }
        }

        #region Serial Port Operations

        /// <summary>
        /// Name is a displayed label; any label containing disable, in any letter case, is skipped.
        /// Otherwise the label is turned into a key and, if cmdTable has that key, the on or off
        /// letter is sent upper-cased according to Data. For example, key 0 with a true value sends
        /// A.
        /// </summary>
        private void SetButton(String Name, String Data)
        {
            if (!Name.ToLower().Contains("disable")) // Ignore if name says disabled
            {
                lock (_sendPollLock) // multiple threads use the serial port
                {
                    int key = GetKeyFromCustomName(Name);
                    RadioState.FlagInfo("CustomNameIndex: " + key.ToString() + " cmdTable.Count: " + cmdTable.Count.ToString());
                    // Keys at or beyond cmdTable.Count send nothing.
                    if (key < cmdTable.Count) // could be a list with more items, verify within range of internal hash
                    {
                        if (cmdTable[key].Length > 1) // has a command in hash
                        {
                            com.Send(Numeric.ToBool(Data) ? cmdTable[key][0].ToUpper() : cmdTable[key][1].ToUpper()); // send command but only if boolean value has a valid onn or off command
                            RadioState.FlagInfo("SentToSwitch: " + (Numeric.ToBool(Data) ? cmdTable[key][0].ToUpper() : cmdTable[key][1].ToUpper()));
                        }
                    }
                }
            }
            else RadioState.FlagInfo("Switch set command ignored, switch disabled");
        }

        /// <summary>
        /// Opens the serial port at 9600 baud, 8 data bits, no parity and one stop bit, with
        /// RTS/CTS handshake. If opening fails, it reports the error and returns false without
        /// touching isConnected. InitDriverFeatures runs and isConnected is set before the polling
        /// thread starts, because the polling loop ends as soon as it sees isConnected false.
        /// </summary>
        private bool Connect()
        {
            #region ComPort Setup
            // A fresh port object for each connect, since Disconnect sets the field to null.
            com = new ComPort();
            com.PortName = RadioConfig.SerialPort;
            com.BaudRate = 9600;
            com.Handshake = Handshake.RequestToSend; 
            com.Parity = Parity.None;
            com.DataBits = 8;
            com.StopBits = StopBits.One;
            com.ReadBufferSize = 1024;
            com.WriteBufferSize = 1024;
            com.ReadTimeout = 1000;
            com.WriteTimeout = 1000;
            com.Encoding = Encoding.ASCII;
            com.DiscardNull = false;
            #endregion

            try
            {
                if (!com.IsOpen) com.Open();
            }
            catch (Exception ex)
            {
                RadioState.FlagError("Serial Port Fatal Exception -> " + ex.Message);
                return false;
            }

            RadioState.FlagInfo("Connected BELTANIX Raspberry Pi Switch");

            InitDriverFeatures();
            RadioState.isConnected = true;

            pollRadio = new Thread(() => { PollingThread(); });
            pollRadio.Priority = ThreadPriority.Normal;
            pollRadio.IsBackground = true;
            pollRadio.Start();

            return true;
        }

        /// <summary>
        /// Acts only while isRunning is true. Clearing the flag ends both the monitor loop and the
        /// polling loop, and the 200 ms pause gives them time to notice. The port is then closed
        /// with any close error ignored, the field is nulled and RadioState is marked disconnected.
        /// </summary>
        private void Disconnect()
        {
            if (isRunning) // wait for other routines to end
            {
                isRunning = false;
                Thread.Sleep(200);
                
                // Close serial port
                if (com != null)
                {
                    try
                    {
                        com.Close();
                    }
                    catch (Exception) // Should never happen  but after I added close option to the radioset program I got an error that I never established the connection (opened the com by a direct connection).
                    {
                    } 
                }
                com = null;

                if (RadioState != null) RadioState.isConnected = false;
            }
        }

        /// <summary>
        /// Publishes the model label and the button label list, then gives RadioState.button a 0
        /// entry for any label it lacks.
        /// </summary>
        private void InitDriverFeatures()
        {
            RadioState.radio = "BELTANIX" + Model;
            RadioState.version = "0.1";
            RadioState.buttons = BuildButtonsList();
            AddItemsToList(RadioState.buttons, RadioState.button);
            RadioState.FlagInfo("CustomSwitchNames: " + RadioState.buttons);
        }

        /// <summary>
        /// Calls Poll under the port lock every 200 ms while running, connected and with RadioState
        /// present; an exception is logged as info and the loop carries on.
        /// </summary>
        private void PollingThread()
        {
            while (isRunning && RadioState != null && RadioState.isConnected)
            {
                try
                {
                    if(com != null && com.IsOpen)
                        {
                            lock (_sendPollLock) // multiple threads use the serial port
                            {
                                Poll();
                            }
                    }
                }
                catch (Exception e)
                {
                    RadioState.FlagInfo("Polling Exception Message: " + e.Message);
                }

                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// iPoll steps through 0, 1, 2 and then repeats 1, 2: step 2 resets it to 0 and the
        /// increment at the end makes it 1. Step 0 therefore runs only on this instance's first
        /// Poll, and the drain in step 1 happens on every other pass, roughly every 400 ms with the
        /// 200 ms sleep.
        /// </summary>
        private void Poll()
        {
            switch (iPoll)
            {
                case 0:
                    // Flags every published field and every button dirty, so the UI receives the
                    // full state once.
                    RadioState.FlagDirty("id");
                    RadioState.FlagDirty("version");
                    RadioState.FlagDirty("radio");
                    RadioState.FlagDirty("buttons");
                    for (int i = 0; i < CommaSeparatedValues.Count(defaultNames); i++) RadioState.FlagDirtyButton(GetCustomNameFromKey(defaultNames,i)); // send all at start.
                    break;
                case 1:
                    com.ReadAllBytes(); //clear serial port buffer
                    break;
                default:
                    iPoll = 0;
                    break;
            }
            iPoll++;
        }

        #endregion

    }

    /// <summary>
    /// Sixteen-relay board on a serial port using text commands: a two-digit relay number followed
    /// by + or - and //, plus ask// for a two-byte status reply. SetButton and Poll keep relays 1–8
    /// as a group with one relay on, while relays 9–16 switch independently.
    /// </summary>
    public class DENKOVI : IDisposable
    {
        private bool _disposed = false;

        /// <summary>
        /// Calls Disconnect only when RadioState reports a connection, then clears the run flag in
        /// every case so the monitor thread exits.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing && RadioState.isConnected)
                {
                    // Dispose of the serial port
                    Disconnect();
                }
                isRunning = false;

                _disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #region Variables

        ComPort com;
        /// <summary>
        /// Volatile run flag shared by the monitor and polling threads; it is cleared by
        /// Disconnect, Dispose and the finalizer.
        /// </summary>
        private volatile Boolean isRunning;
        private RadioData RadioState { get; set; }
        private RadioData RadioSetState { get; set; }
        private RadioConfig RadioConfig { get; set; }
        private String[] _customNames = { };
        /// <summary>
        /// Keeps SetButton and Poll apart, so the ask// request and its two-byte reply never
        /// interleave with relay commands.
        /// </summary>
        private Object _sendPollLock = new Object();
        private Thread pollRadio;
        /// <summary>
        /// Poll step counter: step 0 runs once, then steps 1 and 2 take turns.
        /// </summary>
        private int iPoll = 0;
        /// <summary>
        /// Sixteen switch identities; a label's position in this list is its relay number minus
        /// one.
        /// </summary>
        private string defaultNames = "SW 1,SW 2,SW 3,SW 4,SW 5,SW 6,SW 7,SW 8,SW 9,SW 10,SW 11,SW 12,SW 13,SW 14,SW 15,SW 16";
        #endregion

        #region Construct/Destruct
        /// <summary>
        /// Sets the labels and starts the monitor thread with isRunning already true. There is no
        /// command table, because SetButton builds each command from the key.
        /// </summary>
        public DENKOVI(RadioConfig _config, RadioData _RadioState, RadioData _RadioSetState)
        {
            RadioConfig = _config;
            RadioState = _RadioState;
            RadioSetState = _RadioSetState;
            _customNames = CommaSeparatedValues.Split(_config.GetValue("Names"));

            RadioState.id = "Switch";
            RadioState.version = "0.2";
            RadioState.radio = "DENKOVI 16";

            isRunning = true;
            MonitorForSetRequests();
        }

        ~DENKOVI()
        {
            isRunning = false;
            Disconnect();
        }

        /// <summary>
        /// Returns the custom label at the position KeyFrom gives for defaultName, or defaultName
        /// itself when too few custom names were configured.
        /// </summary>
        private string GetCustomName(string defaultList, string defaultName) // Replaces the Id with the Custom name
        {
            if (_customNames.Length > 0 && _customNames.Length > CommaSeparatedValues.KeyFrom(defaultList, defaultName)) return _customNames[CommaSeparatedValues.KeyFrom(defaultList, defaultName)];
            else return defaultName;
        }

        private string GetCustomNameFromKey(string defaultList, int key)
        {
            return GetCustomName(defaultList, CommaSeparatedValues.ElementAt(defaultList, key));
        }

        /// <summary>
        /// Returns the first key whose displayed label equals name, or 16 when none does; count
        /// always matches i.
        /// </summary>
        private int GetKeyFromCustomName(string name)
        {
            int count = 0;

            for (int i = 0; i < CommaSeparatedValues.Count(defaultNames); i++)
            {
                if (GetCustomNameFromKey(defaultNames, i) == name) return count;
                count++;
            }
            return count;
        }

        /// <summary>
        /// Comma-separated display labels in relay order, with the trailing comma trimmed.
        /// </summary>
        private String BuildButtonsList()
        {
            StringBuilder enumButtons = new StringBuilder();
            foreach (String item in CommaSeparatedValues.Split(defaultNames))
            {
                enumButtons.Append(GetCustomName(defaultNames, item) + ",");
            }
            return enumButtons.ToString().TrimEnd(',');
        }
        #endregion

        // Take requests from the UI to set values and then send them to the radio
        private void MonitorForSetRequests()
        {
            // Same dispatch as the other drivers: connect first, then close, then dirty buttons
            // while the port is open; otherwise it sleeps 100 ms.
            Thread monitor = new Thread(() =>
            {
                while (isRunning)
                {
                    if (RadioSetState.connect)
                    {
                        RadioSetState.connect = false;
                        Connect();
                    }
                    else if (RadioSetState.close)
                    {
                        RadioSetState.close = false;
                        Disconnect();
                    }
                    else if (isRunning && com != null && com.IsOpen && RadioSetState.IsDirty)
                    {
                        List<String> dirty = RadioSetState.GetDirty();
                        try
                        {
                            for (int i = 0; i < dirty.Count; i++) // any dirty lists?
                            {
                                if (isRunning && com != null && com.IsOpen)
                                {
                                    // button data ------------------------------------------------
                                    if (dirty[i] == "button")
                                    {
                                        List<String> dirtyButtons = RadioSetState.GetDirtyButtons();
                                        for (int i2 = 0; i2 < dirtyButtons.Count; i2++)
                                        {
                                            if (RadioState.button.ContainsKey(dirtyButtons[i2]))
                                            {
                                                // Requests that match the stored value are skipped,
                                                // so relay commands go out only on a change; the
                                                // stored value then follows the request until the
                                                // next Poll reads the board.
                                                if (RadioState.button[dirtyButtons[i2]] != RadioSetState.button[dirtyButtons[i2]])
                                                {
                                                    SetButton(dirtyButtons[i2], RadioSetState.button[dirtyButtons[i2]]);
                                                    RadioState.button[dirtyButtons[i2]] = RadioSetState.button[dirtyButtons[i2]];
                                                    RadioState.FlagDirtyButton(dirtyButtons[i2]);
                                                }
                                            }
                                        }
                                    }
                                    // button data ------------------------------------------------
                                }
                            }
                        }
                        catch { }
                        // Cleared even after a swallowed exception, so a failed request is not
                        // sent again.
                        RadioSetState.ClearDirty();
                    }
                    else Thread.Sleep(100);
                }
            });
            monitor.IsBackground = true;
            monitor.Priority = ThreadPriority.Normal;
            monitor.Start();
        }

        /// <summary>
        /// Gives the dictionary a 0 entry for each label in list that it does not already hold;
        /// existing values stay as they are.
        /// </summary>
        private void AddItemsToList(String list, SortedList<String, String> addto)
        {
            for (int i = 0; i < (RadioState.GetListCount(list)); i++) //get list count
            {
                if (!addto.ContainsKey(RadioState.GetItemByKey(list, i)))
                {
                    addto.Add(RadioState.GetItemByKey(list, i), "0");
                }
            }
        }

        #region Serial Port Operations

        /// <summary>
        /// To turn on any of relays 1–8, it first sends 01-// through 08-// with 10 ms between them
        /// and then the on command, so key 2 ends with 03+// and is the only relay of that group
        /// still on. An off request for relays 1–8 sends nothing, while for relays 9–16 it sends
        /// the two-digit off command, key 10 giving 11-//.
        /// </summary>
        private void SetButton(String Name, String Data)
        {
            if (!Name.ToLower().Contains("disable")) // Ignore if name says disabled
            {
                lock (_sendPollLock) // multiple threads use the serial port
                {
                    // https://denkovi.com/relay-board-16ch-modbus-ascii-usb-lan

                    int key = GetKeyFromCustomName(Name); // current name to actual token
                    if (Numeric.ToBool(Data))
                    {
                        if (key >= 0 && key <= 7)
                        {
                            for (int i = 0; i < 8; i++) // first 8 ports all off
                            {
                                com.Send((i + 1).ToString().PadLeft(2, '0') + "-//");
                                System.Threading.Thread.Sleep(10);
                            }
                        }
                        RadioState.FlagInfo("Setting relay : " + GetCustomNameFromKey(defaultNames,key) + " on");
                        // Adding one and padding to two digits turns key 0 into 01 and key 15 into
                        // 16.
                        com.Send((key + 1).ToString().PadLeft(2, '0') + "+//"); // Turn relay ON
                    }
                    else
                    {
                        // https://denkovi.com/usb-16-relay-board-manual
                        if (key > 7) // Only turn off 9-16, 1-8 use the all off
                        {
                            RadioState.FlagInfo("Setting relay : " + GetCustomNameFromKey(defaultNames, key) + " off");
                            com.Send((key + 1).ToString().PadLeft(2, '0') + "-//"); // Turn relay OFF
                        }
                    }
                }
            }
            else RadioState.FlagInfo("Switch set command ignored, switch disabled");
        }

        /// <summary>
        /// Opens the port at the configured baud rate with no handshake and drains whatever is
        /// waiting. It then sends ask// and waits for the two-byte status reply. Only when the
        /// reply arrives are the features published, isConnected set and the polling thread
        /// started; otherwise the error is reported and Disconnect closes the port.
        /// </summary>
        private bool Connect()
        {
            #region ComPort Setup
            com = new ComPort();
            com.PortName = RadioConfig.SerialPort;
            com.BaudRate = RadioConfig.SerialBaudRate;
            com.Handshake = Handshake.None;
            com.Parity = Parity.None;
            com.DataBits = 8;
            com.StopBits = StopBits.One;
            com.ReadBufferSize = 1024;
            com.WriteBufferSize = 1024;
            com.ReadTimeout = 2000; // All requests return a 2 byte response.
            com.WriteTimeout = 2000;
            com.Encoding = Encoding.ASCII;
            com.DiscardNull = false;
            #endregion

            try
            {
                if (!com.IsOpen)
                    com.Open();
            }
            catch (Exception ex)
            {
                RadioState.FlagError("Serial Port Fatal Exception -> " + ex.Message);
                return false;
            }

            com.ReadAllBytes(); //clear serial port buffer from prior junk

            com.ReadAllBytes(); //clear serial port buffer CTS cycle 

            Thread.Sleep(50); // 2CTS
            com.ReadAllBytes(); //clear serial port buffer CTS cycle

            com.Send("ask//");
            // attempt counts the 50 ms waits; reaching 10, about 500 ms in all, is treated as no
            // reply.
            int attempt = 0;
            while (com.BytesToRead < 2 && attempt < 10)
            {
                attempt++;
                Thread.Sleep(50);
            }
            if (attempt >= 10) // never got the two bytes able to read so abort
            {
                RadioState.FlagError("Unable to read Denkovi switch. Not Connected.");
                Disconnect();
                return false;
            }
            
            RadioState.FlagInfo("Connected to Denkovi switch.");

            InitDriverFeatures();
            RadioState.isConnected = true;
            com.ReceivedBytesThreshold = 1;

            pollRadio = new Thread(() => { PollingThread(); });
            pollRadio.Priority = ThreadPriority.Normal;
            pollRadio.IsBackground = true;
            pollRadio.Start();

            return true;
        }

        /// <summary>
        /// Acts only while isRunning is true. Clearing it stops both loops, and the 200 ms pause
        /// lets them leave before the port is closed and nulled; a close error is ignored and
        /// RadioState is marked disconnected.
        /// </summary>
        private void Disconnect()
        {
            if (isRunning) // wait for other routines to end
            {
                isRunning = false;
                Thread.Sleep(200);
                
                // Close serial port
                if (com != null)
                {
                    try
                    {
                        com.Close();
                    }
                    catch (Exception) // Should never happen  but after I added close option to the radioset program I got an error that I never established the connection (opened the com by a direct connection).
                    {
                    } 
                }
                com = null;

                if (RadioState != null) RadioState.isConnected = false;
            }
        }

        /// <summary>
        /// Publishes the model label and the relay labels, and gives any button entry that is
        /// missing a value of 0.
        /// </summary>
        private void InitDriverFeatures()
        {
            RadioState.radio = "Denkovi 16";
            RadioState.version = "0.1";
            RadioState.buttons = BuildButtonsList();
            AddItemsToList(RadioState.buttons, RadioState.button);

        }

        /// <summary>
        /// Calls Poll under the port lock every 250 ms while running and connected; exceptions are
        /// logged as info and polling continues.
        /// </summary>
        private void PollingThread()
        {
            while (isRunning && RadioState != null && RadioState.isConnected)
            {
                try
                {
                    if (com != null && com.IsOpen)
                    {
                        lock (_sendPollLock) // multiple threads use the serial port
                        {
                            Poll();
                        }
                    }
                }
                catch (Exception e)
                {
                    RadioState.FlagInfo("Polling Exception Message: " + e.Message);
                }

                Thread.Sleep(250);
            }
        }

        /// <summary>
        /// Step 0 flags every field and all sixteen buttons dirty once. Step 1 drains the port,
        /// sends ask// and, if two bytes arrive within about 500 ms, updates every button whose
        /// stored value differs from the board and flags it for the UI. Step 2 resets the counter,
        /// so step 1 runs on every other pass.
        /// </summary>
        private void Poll()
        {
            int attempt; 
            switch (iPoll)
            {
                case 0:
                    RadioState.FlagDirty("id");
                    RadioState.FlagDirty("version");
                    RadioState.FlagDirty("radio");
                    RadioState.FlagDirty("buttons");
                    for (int i = 0; i < 16; i++) RadioState.FlagDirtyButton(GetCustomNameFromKey(defaultNames, i)); // send all at start.
                    break;
                case 1:
                    com.ReadAllBytes(); //clear serial port buffer
                    System.Threading.Thread.Sleep(50); // 2CTS
                    com.ReadAllBytes(); //clear serial port buffer CTS cycle

                    com.Send("ask//");
                    attempt = 0;
                    while (com.BytesToRead < 2 && attempt < 10)
                    {
                        attempt++;
                        Thread.Sleep(50);
                    }
                    // If the reply arrived, the bytes are compared against the stored values. When
                    // data[0] is zero, none of relays 1–8 is on, so relay 1 is switched on with
                    // the same command SetButton uses for key 0; this keeps one relay of that
                    // group on.
                    if (attempt < 10) // got the two bytes, read them
                    {
                        // The reply left behind by Connect's ask// was drained above, so these two
                        // bytes answer this request.
                        byte[] data = new byte[2];
                        com.Read(data, 0, 2);
                        int key = 0;
                        // key counts up from 0 while i counts down from 7, so key 0 reads bit
                        // position 7 of data[0] and key 7 reads position 0.
                        for (int i = 7; i >= 0; i--) // Byte 1 is relays 1-8, byte 2 is 9-16, bits in reverse
                        {
                            string keyname = GetCustomNameFromKey(defaultNames, key);
                            string sset = com.GetBit(data[0], i) ? "1" : "0";
                            if (RadioState.button.ContainsKey(keyname))
                            {
                                if (RadioState.button[keyname] != sset)
                                {
                                    RadioState.button[keyname] = sset;
                                    RadioState.FlagDirtyButton(keyname);
                                }
                            }
                            key++;
                        }
                        // key carries on from 8, so keys 8–15 come from data[1] in the same
                        // reversed bit order.
                        for (int i = 7; i >= 0; i--) // Byte 1 is relays 1-8, byte 2 is 9-16, bits in reverse
                        {
                            string keyname = GetCustomNameFromKey(defaultNames, key);
                            string sset = com.GetBit(data[1], i) ? "1" : "0";
                            if (RadioState.button.ContainsKey(keyname))
                            {
                                if (RadioState.button[keyname] != sset)
                                {
                                    RadioState.button[keyname] = sset;
                                    RadioState.FlagDirtyButton(keyname);
                                }
                            }
                            key++;
                        }
                        // None of relays 1-8 on, turn relay 1 on
                        if (data[0] == (byte)0)
                            com.Send("01+//");
                    }
                    else RadioState.FlagError("Unable to read switch.");
                    break;
                default:
                    iPoll = 0;
                    break;
            }

            iPoll++;
        }
        #endregion
    }
    /// <summary>
    /// Four-relay board reached through the MCP2200 HID wrapper. In independent mode each relay is
    /// set or cleared on its own by reading, changing and writing back the output byte; otherwise
    /// turning one on first writes all outputs off. Poll reads the IO byte back into RadioState.
    /// </summary>
    public class DENKOVI42 : IDisposable
    {
        private bool _disposed = false;

        /// <summary>
        /// Disconnects only if RadioState says connected, then clears the run flag in every case so
        /// the monitor thread stops.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing && RadioState.isConnected)
                {
                    // Dispose of the serial port
                    Disconnect();
                }
                isRunning = false;

                _disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #region Variables

        /// <summary>
        /// HID device wrapper; a new one is created by each Connect and nulled by Disconnect.
        /// </summary>
        MCP2200 com;
        private volatile Boolean isRunning;
        private RadioData RadioState { get; set; }
        private RadioData RadioSetState { get; set; }
        private RadioConfig RadioConfig { get; set; }
        private String[] _customNames = { };
        private Object _sendPollLock = new Object();
        private Thread pollRadio;
        private int iPoll = 0;
        private string defaultNames = "SW 1,SW 2,SW 3,SW 4";
        /// <summary>
        /// When true, each relay switches on its own. When false, turning a relay on first writes
        /// all outputs off, and off requests write nothing. The constructor's argument defaults to
        /// true and overrides this field's false.
        /// </summary>
        private bool Independent = false;
        #endregion

        #region Construct/Destruct
        /// <summary>
        /// Same setup as the other drivers plus the Independent mode; it logs Constructed once the
        /// run flag is set, just before the monitor thread starts.
        /// </summary>
        public DENKOVI42(RadioConfig _config, RadioData _RadioState, RadioData _RadioSetState, bool _independent = true)
        {
            RadioConfig = _config;
            RadioState = _RadioState;
            RadioSetState = _RadioSetState;
            Independent = _independent;
            _customNames = CommaSeparatedValues.Split(_config.GetValue("Names"));

            RadioState.id = "Switch";
            RadioState.version = "0.2";
            RadioState.radio = "DENKOVI 4v2";

            isRunning = true;
            RadioState.FlagInfo("Constructed");
            MonitorForSetRequests();
        }

        ~DENKOVI42()
        {
            isRunning = false;
            Disconnect();
        }

        private string GetCustomName(string defaultList, string defaultName) // Replaces the Id with the Custom name
        {
            if (_customNames.Length > 0 && _customNames.Length > CommaSeparatedValues.KeyFrom(defaultList, defaultName)) return _customNames[CommaSeparatedValues.KeyFrom(defaultList, defaultName)];
            else return defaultName;
        }

        private string GetCustomNameFromKey(string defaultList, int key)
        {
            return GetCustomName(defaultList, CommaSeparatedValues.ElementAt(defaultList, key));
        }

        /// <summary>
        /// Returns the first key whose label equals name, or 4 when none does; SetButton's 0–3
        /// check then ignores that request.
        /// </summary>
        private int GetKeyFromCustomName(string name)
        {
            int individualKey = 0;

            for (int i = 0; i < CommaSeparatedValues.Count(defaultNames); i++) //get list count
            {
                if (GetCustomNameFromKey(defaultNames, i) == name) return individualKey;
                individualKey++;
            }
            return individualKey;
        }

        private String BuildButtonsList()
        {
            StringBuilder enumButtons = new StringBuilder();
            foreach (String item in CommaSeparatedValues.Split(defaultNames))
            {
                enumButtons.Append(GetCustomName(defaultNames, item) + ",");
            }
            return enumButtons.ToString().TrimEnd(',');
        }

        #endregion

        // Take requests from the UI to set values and then send them to the radio
        private void MonitorForSetRequests()
        {
            // Connect requests take priority over close requests, which take priority over dirty
            // buttons; idle passes sleep 100 ms.
            Thread monitor = new Thread(() =>
            {
                while (isRunning)
                {
                    if (RadioSetState.connect)
                    {
                        RadioSetState.connect = false;
                        Connect();
                    }
                    else if (RadioSetState.close)
                    {
                        RadioSetState.close = false;
                        Disconnect();
                    }
                    else if (isRunning && com != null && com.IsOpen && RadioSetState.IsDirty)
                    {
                        List<String> dirty = RadioSetState.GetDirty();
                        try
                        {
                            for (int i = 0; i < dirty.Count; i++) // any dirty lists?
                            {
                                if (isRunning && com != null && com.IsOpen)
                                {
                                    // button data ------------------------------------------------
                                    if (dirty[i] == "button")
                                    {
                                        List<String> dirtyButtons = RadioSetState.GetDirtyButtons();
                                        for (int i2 = 0; i2 < dirtyButtons.Count; i2++)
                                        {
                                            if (RadioState.button.ContainsKey(dirtyButtons[i2]))
                                            {
                                                // Only changed values reach SetButton. RadioState
                                                // takes the requested value at once, and a later
                                                // Poll overwrites it with whatever the board
                                                // reports.
                                                if (RadioState.button[dirtyButtons[i2]] != RadioSetState.button[dirtyButtons[i2]])
                                                {
                                                    SetButton(dirtyButtons[i2], RadioSetState.button[dirtyButtons[i2]]);
                                                    RadioState.button[dirtyButtons[i2]] = RadioSetState.button[dirtyButtons[i2]];
                                                    RadioState.FlagDirtyButton(dirtyButtons[i2]);
                                                }
                                            }
                                        }
                                    }
                                    // button data ------------------------------------------------
                                }
                            }
                        }
                        catch { }
                        RadioSetState.ClearDirty();
                    }
                    else Thread.Sleep(100);
                }
            });
            monitor.IsBackground = true;
            monitor.Priority = ThreadPriority.Normal;
            monitor.Start();
        }

        /// <summary>
        /// Gives the dictionary a 0 entry for each label in list that is not already present,
        /// leaving existing entries unchanged.
        /// </summary>
        private void AddItemsToList(String list, SortedList<String, String> addto)
        {
            for (int i = 0; i < (RadioState.GetListCount(list)); i++) //get list count
            {
                if (!addto.ContainsKey(RadioState.GetItemByKey(list, i)))
                {
                    addto.Add(RadioState.GetItemByKey(list, i), "0");
                }
            }
        }

        #region Serial Port Operations

        /// <summary>
        /// bits holds the single-bit mask for each of the four outputs, and bitlow holds its
        /// complement. For key 2 in independent mode with outputs reading 1, on gives 1 | 4 = 5 and
        /// off gives 5 &amp; 251 = 1. In the other mode an on request writes 0, waits 25 ms, reads
        /// the IO back and sets the bit, while an off request writes nothing even though the log
        /// line still says off.
        /// </summary>
        private void SetButton(String Name, String Data)
        {
            byte[] bits = { 1, 2, 4, 8 }; // Dec values for port 0,1,2,3 High (Set bit)
            byte[] bitlow = { 255 - 1, 255 - 2, 255 - 4, 255 - 8 }; // Dec for 254, 253, 251, 247 - Low (inverted for clears)

            if (!Name.ToLower().Contains("disable")) // Ignore if name says disabled
            {
                lock (_sendPollLock) // multiple threads use the serial port
                {
                    // MCP2200 to USB ip switch

                    int key = GetKeyFromCustomName(Name); // current name to unction key
                    if (key >= 0 && key <= 3) // in range dealt with, 0-3
                    {
                        // Requires IO manipulation, manual is incorrect, there is no need to write every port since the hardware only can allow one port on/high at a time, but software polling/detectionexists for Independent operation.
                        if (Independent == false && Numeric.ToBool(Data))
                        {
                            com.usb4v2_WriteOutputs((byte)0); // write all off first
                            System.Threading.Thread.Sleep(25); // wait
                            int v = com.usb4v2_ReadIO();
                            v |= bits[key];
                            // checked makes the cast throw instead of wrap if the value read back
                            // does not fit in a byte; the monitor's catch swallows that exception.
                            com.usb4v2_WriteOutputs(checked((byte)v)); //cast
                        }
                        else if (Independent == true)
                        {
                            int v = com.usb4v2_ReadIO();
                            if (Numeric.ToBool(Data))
                                v |= bits[key]; // HIGH
                            else
                                v &= bitlow[key]; // LOW
                            com.usb4v2_WriteOutputs(checked((byte)v));
                        }
                        RadioState.FlagInfo("Setting relay : " + GetCustomNameFromKey(defaultNames, key) + (Numeric.ToBool(Data) ? " on" : " off"));
                    }
                }
            }
            else RadioState.FlagInfo("Switch set command ignored, switch disabled");
        }

        /*
         * https://www.denkovi.com/sites/default/files/downloads/pdf/01-05-0081_USB%204V2%20Module_Manual.pdf
         * GET STATUS command reads IO but we have to poll to see if change in IO if we aren't using a Independent mode (led)
        */

        private bool Connect()
        {
            #region ComPort Setup
            // Connect to Device
            com = new MCP2200(); // Again, because I want the user to be able to cancel a connection attempt and MCP2200 Connects in Constructor ..

            // Try up to 10 times to connect to device
            for (int i = 0; i < 10; i++)
            {
                // Up to ten tries, stopping early once the device is open. Each try lists the
                // attached MCP2200 devices and opens the first one by serial number. No delay
                // separates the tries, and nothing is opened while the list is empty.
                if (com.IsOpen) break;

                Array devicePathNames = com.getAllMCP2200Devices();
                if (devicePathNames.Length > 0) // MCP2200 Devices Found
                {
                    // Only the first listed device is used; its serial number is logged before it
                    // is opened.
                    HidDevice d = (HidDevice)devicePathNames.GetValue(0);
                    RadioState.FlagInfo("Open Device:" + d.SerialNumber);
                    com.OpenDeviceBySerialNumber(d.SerialNumber);
                }
            }
            #endregion

            // A device still closed after the tries means failure: the error is reported and false
            // is returned, without calling Disconnect and without changing isConnected.
            if (!com.IsOpen)
            {
                RadioState.FlagError("Unable to read switch. Not Connected.");
                return false;
            }

            RadioState.FlagInfo("Connected to Denkovi 4v2 switch.");

            // Features are published and isConnected is set before the polling thread starts,
            // since that loop ends as soon as isConnected is false.
            InitDriverFeatures();
            RadioState.isConnected = true;

            pollRadio = new Thread(() => { PollingThread(); });
            pollRadio.Priority = ThreadPriority.Normal;
            pollRadio.IsBackground = true;
            pollRadio.Start();

            return true;
        }

        /// <summary>
        /// Acts only while isRunning is true. It clears the flag so both loops end, waits 200 ms,
        /// closes the device with any error ignored, then nulls it and marks RadioState
        /// disconnected.
        /// </summary>
        private void Disconnect()
        {
            if (isRunning) // wait for other routines to end
            {
                isRunning = false;
                Thread.Sleep(200);

                // Close serial port
                if (com != null)
                {
                    try
                    {
                        com.Close();
                    }
                    catch (Exception) // Should never happen  but after I added close option to the radioset program I got an error that I never established the connection (opened the com by a direct connection).
                    {
                    }
                }
                com = null;

                if (RadioState != null) RadioState.isConnected = false;
            }
        }

        /// <summary>
        /// Publishes the model label and the four relay labels, and gives any button entry that is
        /// missing a value of 0.
        /// </summary>
        private void InitDriverFeatures()
        {
            RadioState.radio = "Denkovi 4v2";
            RadioState.version = "0.3";
            RadioState.buttons = BuildButtonsList();
            AddItemsToList(RadioState.buttons, RadioState.button);

        }

        /// <summary>
        /// Calls Poll under the device lock every 250 ms while running and connected; exceptions
        /// are logged as info and the loop keeps going.
        /// </summary>
        private void PollingThread()
        {
            while (isRunning && RadioState != null && RadioState.isConnected)
            {
                try
                {
                    if (com != null && com.IsOpen)
                    {
                        lock (_sendPollLock) // multiple threads use the serial port
                        {
                            Poll();
                        }
                    }
                }
                catch (Exception e)
                {
                    RadioState.FlagInfo("Polling Exception Message: " + e.Message);
                }

                Thread.Sleep(250);
            }
        }

        /// <summary>
        /// Step 0 flags every field and all four buttons dirty once. Step 1 reads the IO byte and
        /// updates and flags any button whose stored value differs from Numeric.FromBool of its
        /// bit. Step 2 resets the counter, so step 1 repeats on every other pass, about every 500
        /// ms with the 250 ms sleep.
        /// </summary>
        private void Poll()
        {
            int values;
            byte[] bits = { 1, 2, 4, 8 };
            switch (iPoll)
            {
                case 0:
                    RadioState.FlagDirty("id");
                    RadioState.FlagDirty("version");
                    RadioState.FlagDirty("radio");
                    RadioState.FlagDirty("buttons");
                    for (int i = 0; i < 4; i++) RadioState.FlagDirtyButton(GetCustomNameFromKey(defaultNames, i)); // send all at start.
                    break;
                case 1:
                    // GPIO P0,P1,P2,P3 = 0,1,2,3 used to read switch inputs

                    values = com.usb4v2_ReadIO();
                    for (int i = 0; i < 4; i++) // look at each bit
                    {
                        string sbutton = GetCustomNameFromKey(defaultNames, i);
                        // Output i is on when its mask bit is set: a read value of 5 sets bset for
                        // i equal to 0 and 2, so the first and third switches read on.
                        bool bset = (values & bits[i]) != 0;
                        if (RadioState.button.ContainsKey(sbutton))
                        {
                            if (RadioState.button[sbutton] != Numeric.FromBool(bset))
                            {
                                RadioState.button[sbutton] = Numeric.FromBool(bset);
                                RadioState.FlagDirtyButton(sbutton);
                            }
                        }
                    }
                    break;
                default:
                    iPoll = 0;
                    break;
            }
            iPoll++;
        }
        #endregion
    }
}
