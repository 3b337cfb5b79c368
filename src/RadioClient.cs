/*
 * Implements a TCP client that connects to a radio host, sends line-based text commands and keeps
 * a local cached copy of the host's radio state. The public Set, Send and Request methods build
 * "::"-separated command lines and write them asynchronously through SendString and SendPacket.
 * After Connect succeeds, a background receive thread reads the socket byte by byte and splits it
 * into lines. It hands each line to MapDataToEvent, which updates the RadioData cache and raises
 * the matching event. The Get methods read that cache, and AttachEvents forwards changes from a
 * RadioControl to the host as the same commands.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using IXVALIN.Gui;

namespace IXVALIN
{
    /// <summary>
    /// The client side of IXVALIN. This class does basically everything needed to get started.
    /// Here are a few simple examples of how to get started.
    /// First you might want to be able to connect to a IXVALIN Host server so that you can control him.
    /// To do that, you would do something like this...
    /// <example>
    /// RadioClient rig = new RadioClient();
    /// rig.Connect("203.0.113.2",4532);
    /// </example>
    /// Now, if you knew the ip about of the DX you want to talk to, you would instead do this...
    /// <example>
    /// RadioClient rig = new RadioClient();
    /// rig.Connect("203.0.113.78",4532);
    /// </example>
    /// Now if you want to read the receive frequency, you would do this...
    /// <example>
    /// string recf = rig.GetFrequency();
    /// </example>
    /// Then if you want to set a new frequency, you would do this...
    /// <example>
    /// rig.SetFrequency("2346");
    /// </example>
    /// There are plenty of other options available, more than you ever need to use much.
    /// Prtocols: UTF8 (default) and Unicode.
    /// Data Read Methods: Synchronous and Asynchronous.
    /// Data Read Trigger Methods: Polling and PushEvent.
    /// The soul reason why these exist is to satisfy all the clients out there and to allow IXVALIN to be backward 
    /// compatable with RCS, the predecessor of IXVALIN. Nothing wrong with RCS.
    /// </summary>
    public class RadioClient : IRadio, IDisposable
    {
        /// <summary>
        /// Special Control Property so that we can use RemoteState instead of RadioData when we're a client.
        /// </summary>
        public RadioData RadioState
        {
            // The lock only serializes reading and swapping the RadioData reference. It does not
            // cover the dictionaries and strings inside the object, which MapDataToEvent keeps
            // writing on the receive thread while callers read them through the Get methods.
            get { lock (_radioStateLocker) { return _radioState; } }
            // Disconnect assigns a fresh RadioData through this setter, so a caller still holding
            // the earlier reference keeps the old values rather than the reset ones.
            set { lock (_radioStateLocker) { _radioState = value; } }
        }
        /// <summary>
        /// Run flag shared across threads. StartRunning raises it before the receive thread starts,
        /// Disconnect clears it, and the receive loop checks it on every pass and inside its byte
        /// loop. It is volatile so the background thread sees the cleared value without taking a
        /// lock.
        /// </summary>
        private volatile bool isRunning = false;
        /// <summary>
        /// Keeps the body of Dispose(bool) from running more than once.
        /// </summary>
        private bool _disposed = false;
        private object _radioStateLocker = new object();
        private object _readSendLock = new object();
        /// <summary>
        /// A non-null client means a connection exists or is being set up. Connect refuses to start
        /// another until Disconnect nulls it again, which it also does after each failed attempt.
        /// </summary>
        private TcpClient _client;
        /// <summary>
        /// Obtained once in Connect after the socket connects. Every sender writes to it and the
        /// receive thread reads from it, so both directions share one NetworkStream.
        /// </summary>
        private NetworkStream _stream;
        private Thread recvDataThread;
        /// <summary>
        /// Signaled by AsyncCallbackConnect whether the attempt worked or not. Connect blocks on it
        /// for up to 15 seconds and then checks IsConnectionSuccessful.
        /// </summary>
        private ManualResetEvent ConnectionTimeoutObject;
        // the following is only to detect problems with connection timing out.
        private DateTime lastHeartbeat = DateTime.Now;
        /// <summary>
        /// Number of idle receive passes between keepalive newlines. Each idle pass sleeps 10 ms,
        /// so 500 passes come to roughly five seconds of silence plus loop overhead.
        /// </summary>
        private int _imalivePacketFrequency = 500;
        /// <summary>
        /// Counts idle passes only and is not reset when data arrives, so a keepalive is due after
        /// 500 idle passes in total since the last one, not 500 consecutive ones.
        /// </summary>
        private int _imalivePacketCount = 0;
        //--

        public enum ProtocolDetected
        {
            /// <summary>
            /// DetectProtocol returns only UTF8 or Unicode; it never produces None.
            /// </summary>
            None = 0,
            UTF8 = 1,
            Unicode = 2,
        }
        /// <summary>
        /// Backing field for RadioState. Connect replaces it directly, outside the lock that the
        /// property takes.
        /// </summary>
        internal RadioData _radioState;
        //========
        #region Destructors
        /// <summary>
        /// Dispose the connection from associations made by client.
        /// Not sure this is completely playing well with the GC just yet, but it is a first try.
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(Boolean disposing)
        {
            // Guarded by _disposed, so a second call does nothing.
            if (!_disposed)
            {
                // Managed cleanup runs only when called from Dispose(). The control's handlers are
                // detached first so GUI changes stop being forwarded. An open connection is then
                // closed, which also raises Disconnected, and finally the wait handle is released.
                if (disposing)
                {
                    if (_eventsAdded)
                        if (_control != null)
                            RemoveEvents(_control);
                    if (IsConnected)
                        Disconnect();
                    if (ConnectionTimeoutObject != null)
                        ConnectionTimeoutObject.Dispose();
                }
                // Nulling the handle makes the null check in AsyncCallbackConnect skip Set if a
                // connect callback arrives after disposal.
                ConnectionTimeoutObject = null;
                _disposed = true;
            }
        }
        /// <summary>
        /// Dispose the connection from associations made by client. Free all allocations.
        /// This is good practice. It actually calls the Dispose(true)...which is *extremely* important.
        /// </summary>
        public void Dispose()
        {
            // Dispose of the RadioClient resources.
            Dispose(true);
            // The managed cleanup above has already run, so the runtime need not queue this object
            // for finalization.
            GC.SuppressFinalize(this);
        }
        #endregion Destructors
        //========
        #region Externally Handled Events

        public event EventHandler FatalError;
        /// <summary>
        /// Connected and Disconnected are raised with a null sender. Disconnected fires on every
        /// call to Disconnect, which includes each failed Connect attempt and the receive thread's
        /// lost-connection path, so it can arrive on that background thread.
        /// </summary>
        public event EventHandler Connected;
        public event EventHandler Disconnected;
        /// <summary>
        /// Raised by DetectProtocol when the probe gets no expected reply. The sender is a boxed
        /// Boolean holding the opposite of the Unicode flag that was tried.
        /// </summary>
        public event EventHandler ProtocolIsDifferent;
        /// <summary>
        /// Raised from a post::user_in:: line whose user name matches the one given to Login;
        /// MapDataToEvent holds the matching rule.
        /// </summary>
        public event EventHandler ValidLogin;
        public event EventHandler InvalidLogin;
        /// <summary>
        /// Every ItemDataEventHandler event below is raised from MapDataToEvent, which runs on the
        /// background receive thread, so handlers that touch Windows Forms controls must marshal to
        /// the UI thread themselves. MapDataToEvent catches an exception thrown by a handler, and
        /// the line then counts as unknown.
        /// </summary>
        public event ItemDataEventHandler ServerID;
        public event ItemDataEventHandler Version;
        public event ItemDataEventHandler Driver;
        public event ItemDataEventHandler Radio;
        public event ItemDataEventHandler Buttons;
        public event ItemDataEventHandler Dropdowns;
        public event ItemDataEventHandler Sliders;
        public event ItemDataEventHandler Messages;
        public event ItemDataEventHandler Statuses;
        /// <summary>
        /// Auth, Info, Warning, Error and Bug pass the raw payload as the first argument and its
        /// percent- and HTML-decoded text as the second.
        /// </summary>
        public event ItemDataEventHandler Auth;
        public event ItemDataEventHandler Error;
        public event ItemDataEventHandler Info;
        public event ItemDataEventHandler Warning;
        public event ItemDataEventHandler Bug;
        public event ItemDataEventHandler Chat;
        public event ItemDataEventHandler TOT;
        public event ItemDataEventHandler MemTotal;
        public event ItemDataEventHandler Mem;
        public event ItemDataEventHandler LogTotal;
        public event ItemDataEventHandler Log;
        public event ItemDataEventHandler Spot;
        public event ItemDataEventHandler UserIn;
        public event ItemDataEventHandler UserOut;
        /// <summary>
        /// Heartbeat is raised only after the heartbeat line has been echoed back and a
        /// post::check::cantune request sent.
        /// </summary>
        public event ItemDataEventHandler Heartbeat;
        public event ItemDataEventHandler Time;
        public event ItemDataEventHandler LastTuner;
        public event ItemDataEventHandler Alpha;
        public event ItemDataEventHandler Band;
        public event ItemDataEventHandler Frequency;
        public event ItemDataEventHandler FrequencyB;
        public event ItemDataEventHandler Smeter;
        public event ItemDataEventHandler SmeterB;
        public event ItemDataEventHandler Button;
        public event ItemDataEventHandler Dropdown;
        public event ItemDataEventHandler Slider;
        public event ItemDataEventHandler List;
        public event ItemDataEventHandler Range;
        public event ItemDataEventHandler Message;
        public event ItemDataEventHandler Status;
        /// <summary>
        /// RadioOpen and RadioClosed repeat the first field of the payload in both arguments, while
        /// RadioInUse passes its first and second fields.
        /// </summary>
        public event ItemDataEventHandler RadioOpen;
        public event ItemDataEventHandler RadioInUse;
        public event ItemDataEventHandler RadioClosed;
        /// <summary>
        /// SlotCount carries the text after post::slots::, while SlotInUse and SlotClosed carry two
        /// empty strings.
        /// </summary>
        public event ItemDataEventHandler SlotCount;
        public event ItemDataEventHandler SlotOpen;
        public event ItemDataEventHandler SlotInUse;
        public event ItemDataEventHandler SlotClosed;
        public event ItemDataEventHandler AmpEnabled;
        public event ItemDataEventHandler AmpName;
        public event ItemDataEventHandler AmpFrequency;
        public event ItemDataEventHandler AmpButton;
        public event ItemDataEventHandler AmpDropdown;
        public event ItemDataEventHandler AmpRange;
        public event ItemDataEventHandler AmpSlider;
        public event ItemDataEventHandler AmpStatus;
        public event ItemDataEventHandler AmpMessage;
        public event ItemDataEventHandler RotatorEnabled;
        public event ItemDataEventHandler RotatorName;
        public event ItemDataEventHandler RotatorBearing;
        public event ItemDataEventHandler SwitchEnabled;
        public event ItemDataEventHandler SwitchName;
        public event ItemDataEventHandler SwitchButtons;
        public event ItemDataEventHandler SwitchButton;
        public event ItemDataEventHandler K3_REMOTE_CMD;
        public event ItemDataEventHandler K3_TERM_CMD;
        public event ItemDataEventHandler Transition;

        /// <summary>
        /// Normal operation for grabbing the data. 
        /// Otherwise use RadioState directly to get the Hashtables directly. That can be faster.
        /// </summary>
        public event EventHandler RCFdata;
        
        /// <summary>
        /// The error text is passed as the sender with empty event args, so handlers must cast
        /// sender to String to read it. Depending on the caller, this runs on the thread that
        /// called Connect, on the thread completing the connect callback, or on the receive thread.
        /// </summary>
        private void OnFatalError(String error)
        {
            if (FatalError != null)
                FatalError(error, EventArgs.Empty);
        }
        private void OnConnected()
        {
            if (Connected != null)
                Connected(null, EventArgs.Empty);
        }

        private void OnDisconnected()
        {
            if (Disconnected != null)
                Disconnected(null, EventArgs.Empty);
        }
        /// <summary>
        /// As with OnFatalError, the message travels in the sender slot.
        /// </summary>
        private void OnInvalidLogin(String msg)
        {
            if (InvalidLogin != null)
                InvalidLogin(msg, EventArgs.Empty); 
        }
        /// <summary>
        /// The command string is handed over as the sender of RCFdata.
        /// </summary>
        private void OnRCFdata(string command)
        {
            if (RCFdata != null)
                RCFdata(command, EventArgs.Empty);
        }
        #endregion Externally Handled Events
        //========
        #region Properties

        public Boolean IsConnected
        {
            // TcpClient.Connected reflects the socket state as of its last I/O operation. After
            // the host drops the link, this can stay true until a read or write fails.
            get { return _client != null && _client.Connected; }
        }
        public IPEndPoint ConnectedTo
        {
            // Null when there is no client; otherwise the remote endpoint of the underlying
            // socket.
            get { return _client != null ? GetIPEndPointFromTcpClient(_client) : null; }
        }

        /// <summary>
        /// Selects UTF-16 (Encoding.Unicode) instead of UTF-8 for both sending and receiving. The
        /// receive thread fixes its decoder when it starts, so this must be set before Connect;
        /// changing it later changes only what is sent.
        /// </summary>
        public Boolean UnicodeDataStream { get; set; }
        /// <summary>
        /// IsAdmin and IsTxUser are set by a matching post::user_in:: line and cleared again at the
        /// start of Connect.
        /// </summary>
        public Boolean IsAdmin { get; set; }
        public Boolean IsTxUser { get; set; }
        #endregion Properties
        //=======
        #region Constructor
        /// <summary>
        /// Constructor for IXVALIN read interface (client-side).
        /// Basic forms:
        /// RadioClient rig = new RadioClient();
        /// </summary>
        public RadioClient()
        {
            // Starts with an empty cache and UTF-8 framing; nothing touches the network until
            // Connect.
            _radioState = new RadioData();
            UnicodeDataStream = false;
            IsAdmin = false;
            IsTxUser = false;
        }
        #endregion Constructor
        //========
        #region Client Public Methods

        public Boolean HasSerialCwKeying
        {
            // True only when the cached dropdowns hold a non-blank value under the CW Method key,
            // which comes from post::dropdown:: lines sent by the host.
            get { return RadioState != null && RadioState.dropdown.ContainsKey("CW Method") && RadioState.dropdown["CW Method"].Trim().Length > 0; }
        }

        /// <summary>
        /// Returns false when serial keying is not available or there is no connection. True only
        /// means the asynchronous write was started, not that the host acted on it. The argument is
        /// formatted with ToString, so passing 250 sends keyon::250, and a null argument throws.
        /// </summary>
        public Boolean SendCwKeyOn(Object offMS)
        {
            if (HasSerialCwKeying)
            {
                if (_client != null && _client.Connected)
                    return SendString(_stream, "keyon::" + offMS.ToString() + "\n");
                else
                    return false;
            }
            return false;
        }

        /// <summary>
        /// Mirrors SendCwKeyOn with the keyoff:: prefix and the same return rules.
        /// </summary>
        public Boolean SendCwKeyOff(Object onMS)
        {
            if (HasSerialCwKeying)
            {
                if (_client != null && _client.Connected)
                    return SendString(_stream, "keyoff::" + onMS.ToString() + "\n");
                else
                    return false;
            }
            return false;
        }

        public Boolean SendCWString(String data)
        {
            // Sends the text as the CW message only when RadioState.HasMessage reports one for CW;
            // otherwise nothing is sent and false is returned.
            if (RadioState.HasMessage("CW"))
                return SetMessage("CW", data);
            else
                return false;
        }
        public Boolean SendDATAString(String data)
        {
            if (RadioState.HasMessage("DATA"))
                return SetMessage("DATA", data);
            else
                return false;
        }
        /// <summary>
        /// With serial keying, the elements go out raw as a cw:: command. Without it, they are
        /// first passed through CWKeying.TranslateElements and posted as the CW message via
        /// SetMessage, which checks only the connection.
        /// </summary>
        public Boolean SendCWElement(String data)
        {
            if (HasSerialCwKeying)
            {
                if (_client != null && _client.Connected)
                    return SendString(_stream, "cw::" + data + "\n");
                else
                    return false;
            }
            else return SetMessage("CW", CWKeying.TranslateElements(data));
        }

        /// <summary>
        /// Outgoing chat uses the post::chat:: prefix, while chat from the host arrives as chat::
        /// lines and raises the Chat event.
        /// </summary>
        public Boolean SendChat(String data)
        {
            if (_client != null && _client.Connected)
                return SendString(_stream, "post::chat::" + data + "\n");
            else
                return false;
        }

        /// <summary>
        /// Each Request method writes one fixed command and returns true once the write has
        /// started. Any answer arrives later as a line handled by MapDataToEvent, never as this
        /// return value.
        /// </summary>
        public Boolean RequestAmpPermission()
        {
            if (_client != null && _client.Connected)
                return SendString(_stream, "post::request-amp\n");
            else
                return false;
        }
        public Boolean RequestRotatorPermission()
        {
            if (_client != null && _client.Connected)
                return SendString(_stream, "post::request-rotator\n");
            else
                return false;
        }
        public Boolean RequestSwitchPermission()
        {
            if (_client != null && _client.Connected)
                return SendString(_stream, "post::request-switch\n");
            else
                return false;
        }
        public Boolean RequestTunerPermission()
        {
            if (_client != null && _client.Connected)
                return SendString(_stream, "post::request-tuner\n");
            else
                return false;
        }
        public Boolean RequestClubMembership()
        {
            if (_client != null && _client.Connected)
                return SendString(_stream, "post::request-club\n");
            else
                return false;
        }
        public Boolean RequestTxPermission()
        {
            if (_client != null && _client.Connected)
                return SendString(_stream, "post::request-tx\n");
            else
                return false;
        }
        public Boolean ActivateReservedSlot()
        {
            if (_client != null && _client.Connected)
                return SendString(_stream, "post::activate::slot\n");
            else
                return false;
        }
        /// <summary>
        /// A reply line of the form post::slots:: followed by a value raises SlotCount with that
        /// value.
        /// </summary>
        public Boolean RequestSlotCount()
        {
            if (_client != null && _client.Connected)
                return SendString(_stream, "post::get::slots\n");
            else
                return false;
        }
        /// <summary>
        /// Paging values go out as decimal text, so RequestMemories(50, 25) sends get memories 50
        /// 25. Replies in memtotal:: and mem:: form raise MemTotal and Mem.
        /// </summary>
        public Boolean RequestMemories(Int32 start = 0, Int32 limit = 50)
        {
            if (_client != null && _client.Connected)
                return SendString(_stream, "get memories " + start.ToString() + " " + limit.ToString()  + "\n");
            else
                return false;
        }
        /// <summary>
        /// Uses the same paging format as RequestMemories; logtotal:: and log:: replies raise
        /// LogTotal and Log.
        /// </summary>
        public Boolean RequestActivityLogs(Int32 start = 0, Int32 limit = 50)
        {
            if (_client != null && _client.Connected)
                return SendString(_stream, "get logs " + start.ToString() + " " + limit.ToString()  + "\n");
            else
                return false;
        }

        #endregion Client Public Methods
        //========
        #region Client Get Methods

        public String GetError()
        {
            // The Get methods read the cache that MapDataToEvent fills from post:: lines. Before
            // the host has sent a value, and after Disconnect swaps in a new RadioData, they
            // return whatever a fresh RadioData holds.
            return RadioState.error;
        }
        public String GetWarning()
        {
            return RadioState.warning;
        }
        public String GetInfo()
        {
            return RadioState.info;
        }
        public String GetInfoToClients()
        {
            return RadioState.infoToClients;
        }
        public String GetInfoToLastTuner()
        {
            return RadioState.infoToLastTuner;
        }
        public String GetID()
        {
            // Filled from post::id:: lines. The cache is written after ServerID is raised, so a
            // ServerID handler calling this still sees the previous value.
            return RadioState.id;
        }
        public String GetVersion()
        {
            return RadioState.version;
        }
        public String GetButtons()
        {
            return RadioState.buttons;
        }
        public String GetDropdowns()
        {
            return RadioState.dropdowns;
        }
        public String GetSliders()
        {
            return RadioState.sliders;
        }
        public String GetMessages()
        {
            return RadioState.messages;
        }
        public String GetStatuses()
        {
            return RadioState.statuses;
        }
        public String GetRadio()
        {
            return RadioState.radio;
        }
        public String GetFrequency()
        {
            // Holds the raw text of the last post::frequency:: line, which GetBand parses.
            return RadioState.frequency;
        }
        public String GetFrequencyB()
        {
            return RadioState.frequencyB;
        }
        /// <summary>
        /// Only GetBand writes and reads this field; it holds the last frequency that GetBand
        /// converted.
        /// </summary>
        private Double _bandFreqMHz = 0;
        public String GetBand()
        {
            // Returns an empty string when the cached frequency is not numeric, for example before
            // the host has reported one. Otherwise the value is converted from the Hertz format to
            // MHz and matched against the band ranges below in order, and the first range that
            // contains it wins.
            if (Numeric.IsNumeric(RadioState.frequency))
            {
                // If the cached text is 14074000, the conversion yields 14.074 MHz, which falls in
                // the 14.0 to 14.35 range and returns 20.
                _bandFreqMHz = Numeric.ToDouble(IXVALIN.Radio.ConvertFreq(IXVALIN.Radio.FreqFormat.Hertz, IXVALIN.Radio.FreqFormat.MHz, RadioState.frequency));
                if (_bandFreqMHz >= 1.8 && _bandFreqMHz <= 2.0)                 //  160 -                     1.85 MHz
                {
                    return "160";
                }
                else if (_bandFreqMHz >= 3.5 && _bandFreqMHz <= 3.8)            //  80  - 3.500MHz  3.800     2.0  MHz
                {
                    return "80";
                }
                else if (_bandFreqMHz >= 3.8 && _bandFreqMHz <= 4.0)            //  75  - ITU3      3.500MHz  0.400MHz  NA, is dual with 80M
                {
                    // Exactly 3.8 MHz satisfies both this range and the one before it. The 80 test
                    // runs first, so 3.8 returns 80 and only values above it return 75.
                    return "75";
                }
                else if (_bandFreqMHz >= 7.0 && _bandFreqMHz <= 7.3)            //  40  - 7.000MHz  7.300     0.350MHz
                {
                    return "40";
                }
                else if (_bandFreqMHz >= 10.0 && _bandFreqMHz <= 10.15)         //  30  - 10.10     10.15     0.050
                {
                    return "30";
                }
                else if (_bandFreqMHz >= 14.0 && _bandFreqMHz <= 14.35)         //  20  - 14.0      14.35     0.350
                {
                    return "20";
                }
                else if (_bandFreqMHz >= 18.068 && _bandFreqMHz <= 18.168)      //  17  - 18.068    18.168    100k
                {
                    return "17";
                }
                else if (_bandFreqMHz >= 21.0 && _bandFreqMHz <= 21.45)         //  15  - 21.0      21.45     0.450
                {
                    return "15";
                }
                else if (_bandFreqMHz >= 24.89 && _bandFreqMHz <= 24.99)        //  12  - 24.89     24.99     0.100
                {
                    return "12";
                }
                else if (_bandFreqMHz >= 28.0 && _bandFreqMHz <= 29.7)          //  10  - 28.0      29.7      1.7
                {
                    return "10";
                }
                else if (_bandFreqMHz >= 50.0 && _bandFreqMHz <= 54.0)          //  6M  - 50.0      54.0      4.0
                {
                    return "6";
                }
                else if (_bandFreqMHz >= 144.0 && _bandFreqMHz <= 148.0)        //  2M  - 144.0    148.0       4.0
                {
                    return "2";
                }
                else if (_bandFreqMHz >= 420.0 && _bandFreqMHz <= 450.0)        //  70cm    420.0   450.0     30.0
                {
                    return "0.7";
                }
                else if (_bandFreqMHz >= 902.0 && _bandFreqMHz <= 928.0)        //  33cm    902.0   928.0     26.0
                {
                    return "0.33";
                }
                else if (_bandFreqMHz >= 1240.0 && _bandFreqMHz <= 1300.0)      //  23cm    1240.0  1300.0     4.0
                {
                    // Anything that matches no range falls to the wavelength fallback below: 300
                    // divided by the MHz value, rounded to two places. For 5.3 MHz, that is 300 /
                    // 5.3 = 56.60…, returned as 56.6 with the current culture's decimal separator.
                    return "0.23";
                }
                else
                    return Math.Round((300 / _bandFreqMHz), 2).ToString();
            }
            else
                return "";
        }
        public String GetSmeter()
        {
            return RadioState.smeter;
        }
        public String GetSmeterB()
        {
            return RadioState.smeterB;
        }

        /// <summary>
        /// A button the host has not reported reads as 0 rather than an empty string.
        /// </summary>
        public String GetButton(String item)
        {
            if (RadioState.button.ContainsKey(item))
            {
                return RadioState.button[item];
            }
            else
                return "0";
        }
        /// <summary>
        /// Unknown dropdown, slider, list, range and message items all read as an empty string.
        /// </summary>
        public String GetDropdown(String item)
        {
            if (RadioState.dropdown.ContainsKey(item))
            {
                return RadioState.dropdown[item];
            }
            else
                return "";
        }
        public String GetSlider(String item)
        {
            if (RadioState.slider.ContainsKey(item))
            {
                return RadioState.slider[item];
            }
            else
                return "";
        }
        public String GetList(String item)
        {
            if (RadioState.list.ContainsKey(item))
            {
                return RadioState.list[item];
            }
            else
                return "";
        }
        /// <summary>
        /// Returns 0 for an unknown list; known lists are counted by RadioData.GetListCount.
        /// </summary>
        public Int32 GetListCount(String list)
        {
            if (RadioState.list.ContainsKey(list))
            {
                return RadioState.GetListCount(list);
            }
            else
                return 0;
        }
        public String GetRange(String item)
        {
            if (RadioState.range.ContainsKey(item))
            {
                return RadioState.range[item];
            }
            else
                return "";
        }
        public String GetMessage(String item)
        {
            if (RadioState.message.ContainsKey(item))
            {
                return RadioState.message[item];
            }
            else
                return "";
        }
        /// <summary>
        /// An unknown status reads as the text False, matching the string form of a false Boolean.
        /// </summary>
        public String GetStatus(String item)
        {
            if (RadioState.status.ContainsKey(item))
            {
                return RadioState.status[item];
            }
            else
                return "False";
        }
        #endregion Client Get Methods
        //=========
        #region Client Set Methods

        public Boolean SetBand(String data)
        {
            // Unit suffixes are stripped before sending: 20M becomes 20, 2M becomes 2, and 70cm
            // becomes 70. Uppercase M is removed first, so the second Replace only catches a
            // lowercase cm.
            if (_client != null && _client.Connected)
                return SendString(_stream, "post::band::" + data.Replace("M", "").Replace("cm", "") + "\n");
            else
                return false;
        }
        /// <summary>
        /// The value is sent as given and the cache is not touched here; RadioState.frequency
        /// changes only when the host answers with a post::frequency:: line.
        /// </summary>
        public Boolean SetFrequency(String data)
        {
            if (_client != null && _client.Connected)
                return SendString(_stream, "post::frequency::" + data + "\n");
            else
                return false;
        }
        public Boolean SetFrequencyB(String data)
        {
            if (_client != null && _client.Connected)
                return SendString(_stream, "post::frequencyb::" + data + "\n");
            else
                return false;
        }
        /// <summary>
        /// Item and value are joined with :: separators, so item A with value 1 sends
        /// post::button::A::1. The cached button state changes only when the host sends a
        /// post::button:: line.
        /// </summary>
        public Boolean SetButton(String item, String data)
        {
            if (_client != null && _client.Connected)
                return SendString(_stream, "post::button::" + item + "::" + data + "\n");
            else
                return false;
        }
        public Boolean SetDropdown(String item, String data)
        {
            if (_client != null && _client.Connected)
                return SendString(_stream, "post::dropdown::" + item + "::" + data + "\n");
            else
                return false;
        }
        /// <summary>
        /// SendCWString, SendDATAString and the non-serial branch of SendCWElement also send their
        /// text through this method.
        /// </summary>
        public Boolean SetMessage(String item, String data)
        {
            if (_client != null && _client.Connected)
                return SendString(_stream, "post::message::" + item + "::" + data + "\n");
            else
                return false;
        }
        public Boolean SetSlider(String item, String data)
        {
            if (_client != null && _client.Connected)
                return SendString(_stream, "post::slider::" + item + "::" + data + "\n");
            else
                return false;
        }

        /// <summary>
        /// Set the rotator to start rotating. Unadvised unless you want to mimick the RCS operation of the same command.
        /// </summary>
        /// <returns></returns>
        public Boolean SetRotatorStart()
        {
            // Rotator, switch and amp commands are sent without the post:: prefix that the radio
            // commands use.
            if (_client != null && _client.Connected)
                return SendString(_stream, "rotator::start\n");
            else
                return false;
        }
        public Boolean SetRotatorStop()
        {
            if (_client != null && _client.Connected)
                return SendString(_stream, "rotator::stop\n");
            else
                return false;
        }
        /// <summary>
        /// The integer bearing is formatted into the text, so 270 sends rotator::bearing::270.
        /// </summary>
        public Boolean SetRotatorBearing(int data)
        {
            if (_client != null && _client.Connected)
                return SendString(_stream, "rotator::bearing::" + data + "\n");
            else
                return false;
        }

        /// <summary>
        /// Sends switch::button::item::value; switch::button:: lines from the host come back as
        /// SwitchButton events.
        /// </summary>
        public Boolean SetSwitchButton(String item, String data)
        {
            if (_client != null && _client.Connected)
                return SendString(_stream, "switch::button::" + item + "::" + data + "\n");
            else
                return false;
        }

        /// <summary>
        /// The format matches the amp::button:: lines that MapDataToEvent turns into AmpButton
        /// events, with item and value as the third and fourth fields.
        /// </summary>
        public Boolean SetAmpButton(String item, String data)
        {
            if (_client != null && _client.Connected)
                return SendString(_stream, "amp::button::" + item + "::" + data + "\n");
            else
                return false;
        }
        public Boolean SetAmpDropdown(String item, String data)
        {
            if (_client != null && _client.Connected)
                return SendString(_stream, "amp::dropdown::" + item + "::" + data + "\n");
            else
                return false;
        }
        /// <summary>
        /// The text is forwarded unchanged after the k3term:: prefix; incoming k3term:: lines raise
        /// K3_TERM_CMD.
        /// </summary>
        public Boolean SendK3TermCmd(String data)
        {
            if (_client != null && _client.Connected)
                return SendString(_stream, "k3term::" + data + "\n");
            else
                return false;
        }
        #endregion Client Set Methods
        //============
        #region Connect/Disconnect

        /// <summary>
        /// Try and detect the actual method being used on the other end. This is only for legacy IXVALIN host connections.
        /// Server side of IXVALIN typically has no way of knowing. I might require defaulting UTF8 no matter what. Currently, you can
        /// simply leave the default as is and the Client will correctly detect. This ensures backwards compatibility to RCS. All
        /// not perfect; nothing ever is.
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="Unicode"></param>
        /// <returns></returns>
        public ProtocolDetected DetectProtocol(NetworkStream stream, Boolean Unicode)
        {
            // The probe writes get id in the requested encoding. It then checks _client.Available
            // for up to 50 rounds of 100 ms, about five seconds, waiting for a minimum number of
            // bytes.
            try
            {
                Byte[] buffer = (Unicode ? Encoding.Unicode.GetBytes("get id\n") : Encoding.UTF8.GetBytes("get id\n"));
                int buffer_count = (Unicode ? Encoding.Unicode.GetByteCount("get id\n") : Encoding.UTF8.GetByteCount("get id\n"));
                stream.Write(buffer, 0, buffer_count);
                StreamReader sr;
                for (int i = 0; i < 50; i++)
                {
                    // The byte threshold depends on the encoding: 14 bytes in Unicode mode and 5
                    // in UTF-8.
                    if (_client.Available >= (Unicode ? 14 : 5))
                    {
                        // A new reader is made for this one check, and its first decoded character
                        // decides the outcome: R or p returns the encoding that was tried.
                        sr = new StreamReader(stream, (Unicode ? Encoding.Unicode : Encoding.UTF8));
                        char c = (Char)sr.Read();
                        if (c == 'R' || c == 'p')
                        {
                            // Clears the reader's internal buffer; bytes it had already pulled off
                            // the network are not returned to the stream.
                            sr.DiscardBufferedData();
                            return (Unicode ? ProtocolDetected.Unicode : ProtocolDetected.UTF8);
                        }
                        else
                        {
                            // Any other first character sets the counter past 50, so the loop ends
                            // after this round's sleep.
                            i = 99;
                        }
                    }
                    Thread.Sleep(100);
                }
                //------
                // Legacy stuff here.....if it still fails, then we are in fact dealing with legacy 
                // so send the legacy command.
                if (!Unicode)
                {
                    // Only when UTF-8 was tried, a one-byte zero-filled buffer is written, through
                    // the _stream field rather than the stream argument.
                    buffer = new Byte[1];
                    _stream.Write(buffer, 0, buffer.Length);
                }
                //------
                if (ProtocolIsDifferent != null)
                    ProtocolIsDifferent(!Unicode, EventArgs.Empty);
                // Reaching here means no matching reply was seen, so ProtocolIsDifferent has been
                // raised and the other encoding is returned. Any exception, such as a write on a
                // closed stream, instead returns UTF8 from the catch below.
                return (Unicode ? ProtocolDetected.UTF8 : ProtocolDetected.Unicode);
            }
            catch (Exception)
            {
                return ProtocolDetected.UTF8;
            }
        }

        /// <summary>
        /// Connect to an IXVALIN host server (the radio). This is a *very* simple method, 
        /// lots of complex stuff in here, but easy to use!
        /// </summary>
        /// <param name="host"></param>
        /// <param name="port"></param>
        /// <returns></returns>
        public bool Connect(string host, Int32 port)
        {
            // Refuses to run while a client object exists, so a new attempt needs Disconnect
            // first. The cache and login flags are reset before anything else, so stale values
            // from an earlier session never mix with the new one.
            if (_client != null) return false;
            _radioState = new RadioData();
            IsAdmin = false;
            IsTxUser = false;
            lastHeartbeat = DateTime.Now;
            try
            {
                // Creates an IPv4-only socket with Nagle disabled so that short command lines go
                // out at once, and sets 30-second send and receive timeouts on the socket.
                _client = new TcpClient(AddressFamily.InterNetwork);
                _client.NoDelay = true;
                _client.ReceiveTimeout = 30000;
                _client.SendTimeout = 30000;
            }
            catch (Exception)
            {
                OnFatalError("Connection Failed, unable to create TcpClient.");
                return false;
            }
            // Created unsignaled before BeginConnect so the callback always has a handle to Set.
            ConnectionTimeoutObject = new ManualResetEvent(false);

            try
            {
                // With an open form, BeginConnect is started through Invoke on the first open
                // form's thread. Invoke blocks until that call returns, and an exception inside
                // it, such as a failed host lookup, comes back here and lands in the catch.
                if (Application.OpenForms.Count > 0)
                {                    
                    Application.OpenForms[0].Invoke(new Action(() =>
                    {
                        _client.BeginConnect(GetIPv4FromHost(host), port, new AsyncCallback(AsyncCallbackConnect), _client);                        
                    }));
                }
                else
                {
                    // Without an open form, BeginConnect is called directly from the calling
                    // thread.
                    _client.BeginConnect(GetIPv4FromHost(host), port, new AsyncCallback(AsyncCallbackConnect), _client);
                }                
            }
            catch (Exception)
            {
                OnFatalError("Connection Failed, unable to call BeginConnect.");
                Disconnect();
                return false;
            }

            // Waits up to 15 seconds for the callback. A signal with IsConnectionSuccessful false
            // means EndConnect failed, and no signal within the limit is reported as a timeout.
            // Both paths raise FatalError, then Disconnect closes and nulls the client so a later
            // Connect may try again.
            if (ConnectionTimeoutObject.WaitOne(TimeSpan.FromSeconds(15), false))
            {
                if (!IsConnectionSuccessful)
                {
                    OnFatalError("Connection Failed, socket expection.");
                    Disconnect();
                    return false;
                }
            }
            else
            {
                OnFatalError("Connection Failed, TimeOut.");
                Disconnect();
                return false;
            }

            try
            {
                // Each failure from here on follows the same pattern: report, Disconnect, return
                // false.
                _stream = _client.GetStream();
            }
            catch (Exception)
            {
                OnFatalError("Unable to obtain client stream..");
                Disconnect();
                return false;
            }

            // Marks the cache connected, starts the receive thread and only then raises Connected,
            // so handlers of Connected can already send commands.
            if (_client != null && _client.Connected)
            {
                RadioState.isConnected = true;
                StartRunning();
                OnConnected();
                return true;
            }
            else
            {
                OnFatalError("Connection Failed, TcpClient is null or not connected.");
                Disconnect();
                return false;
            }            
        }

        /// <summary>
        /// Resolves the name and returns its first IPv4 address. If none is IPv4, the name is
        /// resolved a second time and its first address of any family is returned, and an empty
        /// result throws IndexOutOfRangeException. Lookup errors propagate to the caller, which in
        /// Connect is inside a try.
        /// </summary>
        public static IPAddress GetIPv4FromHost(string host)
        {
            IPAddress[] addresses = Dns.GetHostAddresses(host);
            foreach (IPAddress address in addresses)
            {
                if (address.AddressFamily == AddressFamily.InterNetwork)
                    return address;
            }
            return Dns.GetHostAddresses(host)[0];
        }
       
        /// <summary>
        /// Defaults to Guest and is replaced on each Login call. MapDataToEvent compares
        /// post::user_in:: lines against it to recognize this client's own login.
        /// </summary>
        private string _username = "Guest";
        public string Username
        {
            get { return _username; }
        }
        /// <summary>
        /// The name is stored even when not connected, so a later post::user_in:: line can still be
        /// matched. The credentials go out as one space-separated login line and no result is
        /// returned; success shows up later as ValidLogin.
        /// </summary>
        public void Login(String username, String password)
        {
            _username = username;
            if (_client != null && _client.Connected)
                SendString(_client.GetStream(), "login " + username + " " + password + "\n");
        }

        /// <summary>
        /// isRunning must be true before the thread starts, because the receive loop ends on its
        /// first check if it is false. It is a background thread, so it does not keep the process
        /// alive after the forms close.
        /// </summary>
        private void StartRunning()
        {
            isRunning = true;
            // This 100 ms pause runs on the thread that called Connect, before Connected is
            // raised.
            Thread.Sleep(100);
            recvDataThread = new Thread(new ThreadStart(RecvDataThread));
            recvDataThread.Priority = ThreadPriority.Normal;
            recvDataThread.IsBackground = true;
            recvDataThread.Start();
        }
        /// <summary>
        /// Written by the connect callback and read by Connect after the wait handle is signaled.
        /// </summary>
        private bool IsConnectionSuccessful = false;

        /// <summary>
        /// Runs on the thread that completes the asynchronous connect, and EndConnect throws when
        /// the attempt failed, leaving the flag false. The wait handle is set in every case, so
        /// Connect wakes as soon as the outcome is known rather than waiting out its 15 seconds.
        /// </summary>
        private void AsyncCallbackConnect(IAsyncResult asyncresult)
        {
            try
            {
                IsConnectionSuccessful = false;
                var tcpclient = asyncresult.AsyncState as TcpClient;
                if (tcpclient != null)
                {
                    tcpclient.EndConnect(asyncresult);
                    IsConnectionSuccessful = true;
                }
                else
                {
                    OnFatalError("ConnectionCallback Failed, TcpClient is null!");
                }
            }
            catch (Exception ex)
            {
                OnFatalError("ConnectionCallback Failed, " + ex.Message);
                IsConnectionSuccessful = false;
            }
            if (ConnectionTimeoutObject != null)
                ConnectionTimeoutObject.Set();
        }

        /// <summary>
        /// Disconnect from radio and reset all client and server stuff back to default.
        /// </summary>
        public void Disconnect()
        {
            // Clearing the run flag first lets the receive thread leave its loop at its next
            // check. It can be called repeatedly: with no client, it only swaps in a fresh cache
            // and raises Disconnected again.
            isRunning = false;
            try
            {
                if (_client != null)
                {
                    // Close releases the socket, and a running receive thread sees the null client
                    // or the cleared flag on its next check.
                    _client.Close();
                    _client = null;
                }
            }
            catch (Exception)
            {
                _client = null;
            }
            // A new RadioData resets every cached value that the Get methods return.
            RadioState = new RadioData();
            OnDisconnected();
        }
        #endregion Connect/Disconnect
        //========
        #region Private Communications I/O
        private String AppendEndLineIfNeedBe(String data)
        {
            // Adds a newline only when the text does not already end in one, so x becomes x
            // followed by a newline, and text already ending in a newline is left alone.
            return data.EndsWith("\n") ? data : data + "\n";
        }
        /// <summary>
        /// In UTF-16 mode the newline is sent as the bytes 0x0A and 0x00, the same pair the receive
        /// thread expects when it reads a line end. The byte count passed on equals the length of
        /// the encoded array.
        /// </summary>
        private Boolean SendString(NetworkStream stream, String data)
        {
            if (UnicodeDataStream)
                return SendPacket(stream, Encoding.Unicode.GetBytes(AppendEndLineIfNeedBe(data)), 0, Encoding.Unicode.GetByteCount(AppendEndLineIfNeedBe(data)));
            else
                return SendPacket(stream, Encoding.UTF8.GetBytes(AppendEndLineIfNeedBe(data)), 0, Encoding.UTF8.GetByteCount(AppendEndLineIfNeedBe(data)));
        }

        /// <summary>
        /// Starts an asynchronous write without a callback and returns true as soon as it has
        /// begun, so a failure later in the write is not reported to the caller. False means either
        /// no connection or an exception while starting the write.
        /// </summary>
        private Boolean SendPacket(NetworkStream stream, Byte[] data, Int32 offset, Int32 count)
        {
            if (IsConnected)
            {
                try
                {
                    stream.BeginWrite(data, offset, count, null, null);
                }
                catch (Exception)
                {
                    return false;
                }
                return true;
            }
            else
                return false;
        }
        /// <summary>
        /// Completion callback for a write begun with the stream as its state object; any error
        /// while ending the write is ignored.
        /// </summary>
        private void SendPacketEndWrite(IAsyncResult result)
        {
            try
            {
                var networkstream = result.AsyncState as NetworkStream;
                if (networkstream != null) networkstream.EndWrite(result);
            }
            catch (Exception)
            {
                // can't end the write becasuse the server closed the connection.
            }
        }

        /// <summary>
        /// THIS NEEDS TO BE A SEPERATE THREAD!
        /// </summary>
        private void RecvDataThread()
        {
            // Remembers which client this thread was started for, so the lost-connection handling
            // at the end acts only if no newer connection has replaced it.
            TcpClient ownClient = _client;
            IPEndPoint ipEndPoint = GetIPEndPointFromTcpClient(_client);
            MemoryStream msAppBuilder = new MemoryStream();
            Boolean bLoop = true;
            String recvData = "";
            Int32 i = 0;

            SendString(_stream, "\n"); // gets rid of an 'q' we need to send
            Thread.Sleep(50);
            SendString(_stream, "\n"); // gets rid of an 'r' we need to send
            Thread.Sleep(50);
            // Selects the line protocol on the host before the read loop begins. The 50 ms pause
            // after each of the three setup lines delays reading by about 150 ms in total.
            SendString(_stream, "set protocol rcs\n");
            Thread.Sleep(50);

            // One decoder for the whole session, chosen from UnicodeDataStream at thread start,
            // reads each completed line out of the MemoryStream buffer.
            using (StreamReader backingStream = new StreamReader(msAppBuilder, (UnicodeDataStream ? Encoding.Unicode : Encoding.UTF8)))
            {
                while (bLoop)
                {
                    // The loop ends when the client is gone or no longer connected, or when
                    // Disconnect has cleared the run flag.
                    if (_client == null || !_client.Connected) bLoop = false;
                    if (!isRunning) bLoop = false;

                    if (bLoop)
                    {
                        try
                        {
                            if (_client != null)
                            {
                                // With bytes waiting, they are drained one at a time until the
                                // socket has none left or the run flag drops; otherwise the idle
                                // branch below handles keepalives.
                                if (_client.Available > 0)
                                {
                                    // The inner loop rechecks the run flag, stream, client and
                                    // connection before every byte, so Disconnect stops reading
                                    // mid-burst. Any partial line left in the buffer then ends
                                    // with the thread.
                                    while (isRunning && _stream != null && _client != null && _client.Available > 0 && _client.Connected)
                                    {
                                        //##################
                                        // Start of the big fat loop to read in the input data.
                                        // This does the job of reading lines to discover commands from the Server.
                                        //##################
                                        i = _stream.ReadByte(); // Do a read on the stream.
                                        // ReadByte returns -1 at the end of the stream, and such a
                                        // result is not buffered.
                                        if ((i >= 0) && (i <= 255)) // make sure the read was OK
                                        {
                                            msAppBuilder.WriteByte((Byte)i); // write the byte we just read to the built we started with.                                                                                  
                                            // A line is complete only at the 0x0A byte; everything
                                            // before it stays in the buffer, however many reads it
                                            // took to arrive.
                                            if (i == 0x0a) // is it the end of line character?
                                            {
                                                //++++++++++++++++++++++
                                                //Its the unicode character 0x000A. Read the extra 0x000a 0x0000 from the stream and then
                                                //everything should be OK to read the line and UTF8 decode it.
                                                //Probably a bit inelegant fix, but its just an EOL indicator.
                                                if (backingStream.CurrentEncoding == Encoding.Unicode)
                                                {
                                                    // This second ReadByte is not guarded by Available,
                                                    // so it waits for the byte up to the 30-second
                                                    // receive timeout set in Connect, after which the
                                                    // exception ends the loop.
                                                    i = _stream.ReadByte();
                                                    if ((i >= 0) && (i <= 255))
                                                    {
                                                        msAppBuilder.WriteByte((Byte)i);
                                                    }
                                                }
                                                //+++++++++++++++++++++++
                                                msAppBuilder.Position = 0;      // reset the MemoryStream position and read the String from it.
                                                // ReadLine drops the newline, so an empty line, such
                                                // as a bare newline, yields an empty string and only
                                                // refreshes the heartbeat time.
                                                recvData = backingStream.ReadLine();
                                                msAppBuilder.SetLength(0);      // Reset the buffer length to zero.
                                                if (recvData != null)
                                                {
                                                    //---
                                                    if (recvData.Length > 0)
                                                    {
                                                        // A non-empty line that MapDataToEvent rejects is
                                                        // reported through FatalError as Unknown Data, but
                                                        // reading continues; only recognized or empty lines
                                                        // refresh the heartbeat time.
                                                        if (!MapDataToEvent(recvData))
                                                            OnFatalError("Unknown Data: " + recvData);
                                                        else
                                                            lastHeartbeat = DateTime.Now;
                                                    }
                                                    else lastHeartbeat = DateTime.Now;
                                                }
                                                else
                                                {
                                                    // Pauses when ReadLine produced nothing. The buffer
                                                    // has already been cleared, so the bytes of that
                                                    // line are discarded.
                                                    Thread.Sleep(25);
                                                }
                                            }
                                        }
                                    }
                                }
                                else  // check necessary tasks when nothing is coming in from the read stream.
                                {
                                    //---
                                    if (!(_imalivePacketCount < _imalivePacketFrequency))
                                    {
                                        // Idle keepalive: a bare newline goes to the host after
                                        // every 500 idle passes. If even starting that write
                                        // fails, the loop ends and the lost-connection handling
                                        // below runs.
                                        _imalivePacketCount = 0;
                                        if (!SendString(_stream, "\n")) bLoop = false;
                                    }
                                    _imalivePacketCount++;
                                    // The connection and run flag are rechecked on idle passes
                                    // too, so a Disconnect ends the loop within about one 10 ms
                                    // sleep.
                                    if (!_client.Connected) bLoop = false;
                                    if (!isRunning) bLoop = false;

                                    // take a little cpu back to ourselves since the socket was dead....
                                    Thread.Sleep(10);
                                }
                            }
                            else
                            {
                                // A null client means Disconnect has already run, so the loop
                                // simply stops.
                                bLoop = false;
                            }
                        }
                        catch (Exception eRecv)
                        {
                            // Any exception during the read pass is reported with its message and
                            // stack trace, and ends the loop.
                            OnFatalError("Fatal Error Reading from Server: " + eRecv.Message + Environment.NewLine + " -> " + eRecv.StackTrace);
                            bLoop = false;
                        }// end of try inner

                        if (!isRunning) bLoop = false;
                    }// end of bloop
                }// end of running loop
            }
            // Only an unexpected end, with the run flag still set and the same client in place,
            // counts as a lost connection. After a deliberate Disconnect the flag is false, and
            // after a reconnect the client differs, so the old thread leaves the new session
            // alone.
            if (isRunning && _client != null && ReferenceEquals(_client, ownClient))
            {
                OnFatalError("Connection Lost...");
                Disconnect();
            }
        }// end of thread

        /// <summary>
        /// In this function we check if we have a match for a client side action. We also update
        /// any object data that we need to so that the client side object has a cached view of
        /// the remote idata.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private bool MapDataToEvent(String data)
        {
            // Dispatches one received line by prefix: the first matching branch wins and returns
            // true, and a line matching no prefix returns false. The cache is updated for id,
            // version, radio, the plural lists, band, frequencies, S-meters, and the button,
            // dropdown, list, message, slider, range and status dictionaries; every other line
            // only raises its event. Any exception, including one thrown by an event handler,
            // returns false.
            try
            {
                // Single-payload lines pass everything after the prefix as both event arguments,
                // so k3remote::abc raises K3_REMOTE_CMD with abc twice.
                if (data.StartsWith("k3remote::"))
                {
                    if (K3_REMOTE_CMD != null)
                        K3_REMOTE_CMD(this, new ItemDataEventArgs(data.Substring("k3remote::".Length), data.Substring("k3remote::".Length)));
                    return true;
                }
                //----------------------------------
                else if (data.StartsWith("k3term::"))
                {
                    if (K3_TERM_CMD != null)
                        K3_TERM_CMD(this, new ItemDataEventArgs(data.Substring("k3term::".Length), data.Substring("k3term::".Length)));
                    return true;
                }
                //----------------------------------
                else if (data.StartsWith("chat::"))
                {
                    // Incoming chat is passed on unchanged; unlike Info or Error, it is not
                    // percent- or HTML-decoded.
                    if (Chat != null)
                        Chat(this, new ItemDataEventArgs(data.Substring("chat::".Length), data.Substring("chat::".Length)));
                    return true;
                }
                //----------------------------------
                else if (data.StartsWith("memtotal::"))
                {
                    // The prefixes differ before their separators, so memtotal:: lines never match
                    // mem:: and the branch order between them does not matter.
                    if (MemTotal != null)
                        MemTotal(this, new ItemDataEventArgs(data.Substring("memtotal::".Length), data.Substring("memtotal::".Length)));
                    return true;
                }
                //----------------------------------
                else if (data.StartsWith("mem::"))
                {
                    if (Mem != null)
                        Mem(this, new ItemDataEventArgs(data.Substring("mem::".Length), data.Substring("mem::".Length)));
                    return true;
                }
                //----------------------------------
                else if (data.StartsWith("logtotal::"))
                {
                    if (LogTotal != null)
                        LogTotal(this, new ItemDataEventArgs(data.Substring("logtotal::".Length), data.Substring("logtotal::".Length)));
                    return true;
                }
                //----------------------------------
                else if (data.StartsWith("log::"))
                {
                    if (Log != null)
                        Log(this, new ItemDataEventArgs(data.Substring("log::".Length), data.Substring("log::".Length)));
                    return true;
                }
                //----------------------------------
                else if (data.StartsWith("switch::disabled"))
                {
                    // Disabled notices for the switch, rotator and amp are accepted so they are
                    // not reported as unknown, but they raise no event.
                    return true;
                }                
                else if (data.StartsWith("switch::enabled"))
                {
                    // Enabled notices pass fixed text rather than anything taken from the line.
                    if (SwitchEnabled != null)
                        SwitchEnabled(this, new ItemDataEventArgs("switch", "enabled"));
                    return true;
                }
                else if (data.StartsWith("switch::name::"))
                {
                    // Here ElementAt works on the whole line, so field 2 is the value after
                    // switch::name::; for switch::name::Main it is Main.
                    if (SwitchName != null)
                        SwitchName(this, new ItemDataEventArgs(ElementAt(data, 2), ElementAt(data, 2)));
                    return true;
                }
                else if (data.StartsWith("switch::buttons::"))
                {
                    if (SwitchButtons != null)
                        SwitchButtons(this, new ItemDataEventArgs(ElementAt(data, 2), ElementAt(data, 2)));
                    return true;
                }
                else if (data.StartsWith("switch::button::"))
                {
                    // Field 2 is the item and field 3 its value, so switch::button::A::1 raises
                    // SwitchButton with A and 1.
                    if (SwitchButton != null)
                        SwitchButton(this, new ItemDataEventArgs(ElementAt(data, 2), ElementAt(data, 3)));
                    return true;
                }
                //----------------------------------
                else if (data.StartsWith("rotator::disabled"))
                {
                    return true;
                }
                else if (data.StartsWith("rotator::enabled"))
                {
                    if (RotatorEnabled != null)
                        RotatorEnabled(this, new ItemDataEventArgs("rotator", "enabled"));
                    return true;
                }
                else if (data.StartsWith("rotator::name::"))
                {
                    if (RotatorName != null)
                        RotatorName(this, new ItemDataEventArgs(ElementAt(data, 2), ElementAt(data, 2)));
                    return true;
                }
                else if (data.StartsWith("rotator::bearing::"))
                {
                    // The bearing is everything after the prefix, taken by Substring rather than
                    // ElementAt, so any further :: separators stay in the value.
                    if (RotatorBearing != null)
                        RotatorBearing(this, new ItemDataEventArgs(data.Substring("rotator::bearing::".Length), data.Substring("rotator::bearing::".Length)));
                    return true;
                }
                //----------------------------------
                else if (data.StartsWith("amp::disabled"))
                {
                    return true;
                }
                else if (data.StartsWith("amp::enabled"))
                {
                    if (AmpEnabled != null)
                        AmpEnabled(this, new ItemDataEventArgs("amp", "enabled"));
                    return true;
                }
                else if (data.StartsWith("amp::name::"))
                {
                    if (AmpName != null)
                        AmpName(this, new ItemDataEventArgs(ElementAt(data, 2), ElementAt(data, 2)));
                    return true;
                }
                else if (data.StartsWith("amp::frequency::"))
                {
                    // Passes field 2 in both arguments, so amp::frequency::14074 raises
                    // AmpFrequency with 14074 twice.
                    if (AmpFrequency != null)
                        AmpFrequency(this, new ItemDataEventArgs(ElementAt(data, 2), ElementAt(data, 2)));
                    return true;
                }
                else if (data.StartsWith("amp::button::"))
                {
                    if (AmpButton != null)
                        AmpButton(this, new ItemDataEventArgs(ElementAt(data, 2), ElementAt(data, 3)));
                    return true;
                }
                else if (data.StartsWith("amp::dropdown::"))
                {
                    if (AmpDropdown != null)
                        AmpDropdown(this, new ItemDataEventArgs(ElementAt(data, 2), ElementAt(data, 3)));
                    return true;
                }
                else if (data.StartsWith("amp::range::"))
                {
                    if (AmpRange != null)
                        AmpRange(this, new ItemDataEventArgs(ElementAt(data, 2), ElementAt(data, 3)));
                    return true;
                }
                else if (data.StartsWith("amp::slider::"))
                {
                    if (AmpSlider != null)
                        AmpSlider(this, new ItemDataEventArgs(ElementAt(data, 2), ElementAt(data, 3)));
                    return true;
                }
                else if (data.StartsWith("amp::status::"))
                {
                    if (AmpStatus != null)
                        AmpStatus(this, new ItemDataEventArgs(ElementAt(data, 2), ElementAt(data, 3)));
                    return true;
                }
                else if (data.StartsWith("amp::message::"))
                {
                    if (AmpMessage != null)
                        AmpMessage(this, new ItemDataEventArgs(ElementAt(data, 2), ElementAt(data, 3)));
                    return true;
                }
                //----------------------------------
                else if (data.StartsWith("post::id::"))
                {
                    // ServerID is raised before RadioState.id is written, so a handler that calls
                    // GetID still sees the previous id. The version branch below has the same
                    // order.
                    if (ServerID != null)
                        ServerID(this, new ItemDataEventArgs(data.Substring("post::id::".Length), data.Substring("post::id::".Length)));
                    RadioState.id = data.Substring("post::id::".Length);
                    return true;
                }
                else if (data.StartsWith("post::version::"))
                {
                    if (Version != null)
                        Version(this, new ItemDataEventArgs(data.Substring("post::version::".Length), data.Substring("post::version::".Length)));
                    RadioState.version = data.Substring("post::version::".Length);
                    return true;
                }
                else if (data.StartsWith("post::auth::"))
                {
                    if (Auth != null)
                        Auth(this, new ItemDataEventArgs(data.Substring("post::auth::".Length), WebUtility.HtmlDecode(Uri.UnescapeDataString(data.Substring("post::auth::".Length)))));
                    return true;
                }
                else if (data.StartsWith("post::info::"))
                {
                    if (Info != null)
                        Info(this, new ItemDataEventArgs(data.Substring("post::info::".Length), WebUtility.HtmlDecode(Uri.UnescapeDataString(data.Substring("post::info::".Length)))));
                    return true;
                }
                else if (data.StartsWith("post::warning::"))
                {
                    if (Warning != null)
                        Warning(this, new ItemDataEventArgs(data.Substring("post::warning::".Length), WebUtility.HtmlDecode(Uri.UnescapeDataString(data.Substring("post::warning::".Length)))));
                    return true;
                }
                else if (data.StartsWith("post::error::"))
                {
                    if (Error != null)
                        Error(this, new ItemDataEventArgs(data.Substring("post::error::".Length), WebUtility.HtmlDecode(Uri.UnescapeDataString(data.Substring("post::error::".Length)))));
                    return true;
                }
                else if (data.StartsWith("post::bug::"))
                {
                    if (Bug != null)
                        Bug(this, new ItemDataEventArgs(data.Substring("post::bug::".Length), WebUtility.HtmlDecode(Uri.UnescapeDataString(data.Substring("post::bug::".Length)))));
                    return true;
                }
                else if (data.StartsWith("post::time::"))
                {
                    // Time and TOT payloads are passed as raw text, with no decoding.
                    if (Time != null)
                        Time(this, new ItemDataEventArgs(data.Substring("post::time::".Length), data.Substring("post::time::".Length)));
                    return true;
                }
                else if (data.StartsWith("post::tot::"))
                {
                    if (TOT != null)
                        TOT(this, new ItemDataEventArgs(data.Substring("post::tot::".Length), data.Substring("post::tot::".Length)));
                    return true;
                }
                else if (data.StartsWith("post::heartbeat::"))
                {
                    // The whole heartbeat line is echoed back, with a newline appended because
                    // ReadLine removed it, and a post::check::cantune request is sent after it.
                    // Both writes happen only while connected, and any exception is ignored so
                    // that the event still fires.
                    if (_client != null && _client.Connected)
                    {
                        try
                        {
                            SendString(_stream, (data.Contains("\n") ? data : data + "\n"));
                            SendString(_stream, "post::check::cantune\n");
                        }
                        catch (Exception)
                        {
                            // swallow this....
                        }
                    }
                    if (Heartbeat != null)
                        Heartbeat(this, new ItemDataEventArgs(data.Substring("post::heartbeat::".Length), data.Substring("post::heartbeat::".Length)));
                    return true;
                }
                else if (data.StartsWith("post::user_in::"))
                {
                    // A match needs the payload to end with the stored user name and either to be
                    // exactly that name or to have a closing parenthesis just before it. With name
                    // bob, bob matches with no flags, (A)bob sets IsAdmin and IsTxUser, and (X)bob
                    // sets IsTxUser. jimbob does not match because m precedes the name.
                    String userIn = data.Substring("post::user_in::".Length);
                    if (_username != null && userIn.EndsWith(_username) && (userIn.Length == _username.Length || userIn[userIn.Length - _username.Length - 1] == ')'))
                    {
                        if (userIn.StartsWith("(A)"))
                        {
                            IsAdmin = true;
                            IsTxUser = true;
                        }
                        if (userIn.StartsWith("(X)"))
                            IsTxUser = true;
                        // ValidLogin fires for a matching entry, while UserIn fires for every
                        // entry, matching or not.
                        if (ValidLogin != null)
                            ValidLogin(this, EventArgs.Empty);
                    }
                    if (UserIn != null)
                        UserIn(this, new ItemDataEventArgs(userIn, userIn));
                    return true;
                }
                else if (data.StartsWith("post::user_out::"))
                {
                    // UserOut does not touch the login flags; only Connect clears IsAdmin and
                    // IsTxUser.
                    if (UserOut != null)
                        UserOut(this, new ItemDataEventArgs(data.Substring("post::user_out::".Length), data.Substring("post::user_out::".Length)));
                    return true;
                }
                else if (data.StartsWith("post::lasttuner::"))
                {
                    if (LastTuner != null)
                        LastTuner(this, new ItemDataEventArgs(data.Substring("post::lasttuner::".Length), data.Substring("post::lasttuner::".Length)));
                    return true;
                }
                else if (data.StartsWith("post::driver::"))
                {
                    if (Driver != null)
                        Driver(this, new ItemDataEventArgs(data.Substring("post::driver::".Length), data.Substring("post::driver::".Length)));
                    return true;
                }
                else if (data.StartsWith("post::radio::"))
                {
                    // For these state lines the cache is written before the event, so handlers can
                    // read the new value through the Get methods.
                    RadioState.radio = data.Substring("post::radio::".Length);
                    if (Radio != null)
                        Radio(this, new ItemDataEventArgs(data.Substring("post::radio::".Length), data.Substring("post::radio::".Length)));
                    return true;
                }
                else if (data.StartsWith("post::buttons::"))
                {
                    RadioState.buttons = data.Substring("post::buttons::".Length);
                    if (Buttons != null)
                        Buttons(this, new ItemDataEventArgs(data.Substring("post::buttons::".Length), data.Substring("post::buttons::".Length)));
                    return true;
                }
                else if (data.StartsWith("post::dropdowns::"))
                {
                    RadioState.dropdowns = data.Substring("post::dropdowns::".Length);
                    if (Dropdowns != null)
                        Dropdowns(this, new ItemDataEventArgs(data.Substring("post::dropdowns::".Length), data.Substring("post::dropdowns::".Length)));
                    return true;
                }
                else if (data.StartsWith("post::messages::"))
                {
                    RadioState.messages = data.Substring("post::messages::".Length);
                    if (Messages != null)
                        Messages(this, new ItemDataEventArgs(data.Substring("post::messages::".Length), data.Substring("post::messages::".Length)));
                    return true;
                }
                else if (data.StartsWith("post::sliders::"))
                {
                    RadioState.sliders = data.Substring("post::sliders::".Length);
                    if (Sliders != null)
                        Sliders(this, new ItemDataEventArgs(data.Substring("post::sliders::".Length), data.Substring("post::sliders::".Length)));
                    return true;
                }
                else if (data.StartsWith("post::statuses::"))
                {
                    RadioState.statuses = data.Substring("post::statuses::".Length);
                    if (Statuses != null)
                        Statuses(this, new ItemDataEventArgs(data.Substring("post::statuses::".Length), data.Substring("post::statuses::".Length)));
                    return true;
                }
                else if (data.StartsWith("post::alpha::"))
                {
                    if (Alpha != null)
                        Alpha(this, new ItemDataEventArgs(data.Substring("post::alpha::".Length), data.Substring("post::alpha::".Length)));
                    return true;
                }
                else if (data.StartsWith("post::band::"))
                {
                    // The band text from the host is cached separately; GetBand derives its answer
                    // from the cached frequency, not from this value.
                    RadioState.band = data.Substring("post::band::".Length);
                    if (Band != null)
                        Band(this, new ItemDataEventArgs(data.Substring("post::band::".Length), data.Substring("post::band::".Length)));
                    return true;
                }
                else if (data.StartsWith("post::frequency::"))
                {
                    RadioState.frequency = data.Substring("post::frequency::".Length);
                    if (Frequency != null)
                        Frequency(this, new ItemDataEventArgs(data.Substring("post::frequency::".Length), data.Substring("post::frequency::".Length)));
                    return true;
                }
                else if (data.StartsWith("post::frequencyB::"))
                {
                    RadioState.frequencyB = data.Substring("post::frequencyB::".Length);
                    if (FrequencyB != null)
                        FrequencyB(this, new ItemDataEventArgs(data.Substring("post::frequencyB::".Length), data.Substring("post::frequencyB::".Length)));
                    return true;
                }
                else if (data.StartsWith("post::smeter::"))
                {
                    RadioState.smeter = data.Substring("post::smeter::".Length);
                    if (Smeter != null)
                        Smeter(this, new ItemDataEventArgs(data.Substring("post::smeter::".Length), data.Substring("post::smeter::".Length)));
                    return true;
                }
                else if (data.StartsWith("post::smeterB::"))
                {
                    RadioState.smeterB = data.Substring("post::smeterB::".Length);
                    if (SmeterB != null)
                        SmeterB(this, new ItemDataEventArgs(data.Substring("post::smeterB::".Length), data.Substring("post::smeterB::".Length)));
                    return true;
                }
                else if (data.StartsWith("post::transition::"))
                {
                    // After the prefix, the payload is split with ElementAt, and fields 0 and 1
                    // become the two arguments; nothing is cached.
                    if (Transition != null)
                        Transition(this, new ItemDataEventArgs(ElementAt(data.Substring("post::transition::".Length), 0), ElementAt(data.Substring("post::transition::".Length), 1)));
                    return true;
                }
                else if (data.StartsWith("post::button::"))
                {
                    // Dictionary lines carry item::value after the prefix, so post::button::A::1
                    // stores 1 under A in RadioState.button and raises Button with A and 1. The
                    // indexer adds new items and overwrites existing ones.
                    RadioState.button[ElementAt(data.Substring("post::button::".Length), 0)] = ElementAt(data.Substring("post::button::".Length), 1);
                    if (Button != null)
                        Button(this, new ItemDataEventArgs(ElementAt(data.Substring("post::button::".Length), 0), ElementAt(data.Substring("post::button::".Length), 1)));
                    return true;
                }
                else if (data.StartsWith("post::dropdown::"))
                {
                    RadioState.dropdown[ElementAt(data.Substring("post::dropdown::".Length), 0)] = ElementAt(data.Substring("post::dropdown::".Length), 1);
                    if (Dropdown != null)
                        Dropdown(this, new ItemDataEventArgs(ElementAt(data.Substring("post::dropdown::".Length), 0), ElementAt(data.Substring("post::dropdown::".Length), 1)));
                    return true;
                }
                else if (data.StartsWith("post::list::"))
                {
                    // List values are stored as received; counting is left to
                    // RadioData.GetListCount.
                    RadioState.list[ElementAt(data.Substring("post::list::".Length), 0)] = ElementAt(data.Substring("post::list::".Length), 1);
                    if (List != null)
                        List(this, new ItemDataEventArgs(ElementAt(data.Substring("post::list::".Length), 0), ElementAt(data.Substring("post::list::".Length), 1)));
                    return true;
                }
                else if (data.StartsWith("post::message::"))
                {
                    RadioState.message[ElementAt(data.Substring("post::message::".Length), 0)] = ElementAt(data.Substring("post::message::".Length), 1);
                    if (Message != null)
                        Message(this, new ItemDataEventArgs(ElementAt(data.Substring("post::message::".Length), 0), ElementAt(data.Substring("post::message::".Length), 1)));
                    return true;
                }
                else if (data.StartsWith("post::slider::"))
                {
                    RadioState.slider[ElementAt(data.Substring("post::slider::".Length), 0)] = ElementAt(data.Substring("post::slider::".Length), 1);
                    if (Slider != null)
                        Slider(this, new ItemDataEventArgs(ElementAt(data.Substring("post::slider::".Length), 0), ElementAt(data.Substring("post::slider::".Length), 1)));
                    return true;
                }
                else if (data.StartsWith("post::range::"))
                {
                    RadioState.range[ElementAt(data.Substring("post::range::".Length), 0)] = ElementAt(data.Substring("post::range::".Length), 1);
                    if (Range != null)
                        Range(this, new ItemDataEventArgs(ElementAt(data.Substring("post::range::".Length), 0), ElementAt(data.Substring("post::range::".Length), 1)));
                    return true;

                }
                else if (data.StartsWith("post::status::"))
                {
                    RadioState.status[ElementAt(data.Substring("post::status::".Length), 0)] = ElementAt(data.Substring("post::status::".Length), 1);
                    if (Status != null)
                        Status(this, new ItemDataEventArgs(ElementAt(data.Substring("post::status::".Length), 0), ElementAt(data.Substring("post::status::".Length), 1)));
                    return true;
                }
                else if (data.StartsWith("post::slot-in-use::"))
                {
                    // Slot start and end notices carry no data into the events, and whatever
                    // follows the prefix is ignored.
                    if (SlotInUse != null)
                        SlotInUse(this, new ItemDataEventArgs("", ""));
                    return true;
                }
                else if (data.StartsWith("post::slot-end-use::"))
                {
                    if (SlotClosed != null)
                        SlotClosed(this, new ItemDataEventArgs("", ""));
                    return true;
                }
                else if (data.StartsWith("post::slots::"))
                {
                    if(SlotCount != null)
                        SlotCount(this, new ItemDataEventArgs(data.Substring("post::slots::".Length), data.Substring("post::slots::".Length)));
                    return true;
                }
                else if (data.StartsWith("post::slot::"))
                {
                    // post::slot:: lines are accepted without an event; post::slots:: is a
                    // different prefix and is handled above.
                    return true;
                }
                else if (data.StartsWith("post::radio-open::"))
                {                    
                    if (RadioOpen != null)
                        RadioOpen(this, new ItemDataEventArgs(ElementAt(data.Substring("post::radio-open::".Length), 0), ElementAt(data.Substring("post::radio-open::".Length), 0)));
                    return true;
                }
                else if (data.StartsWith("post::radio-in-use::"))
                {                    
                    if (RadioInUse != null)
                        RadioInUse(this, new ItemDataEventArgs(ElementAt(data.Substring("post::radio-in-use::".Length), 0), ElementAt(data.Substring("post::radio-in-use::".Length), 1)));
                    return true;
                }
                else if (data.StartsWith("post::radio-closed::"))
                {                    
                    if (RadioClosed != null)
                        RadioClosed(this, new ItemDataEventArgs(ElementAt(data.Substring("post::radio-closed::".Length), 0), ElementAt(data.Substring("post::radio-closed::".Length), 0)));
                    return true;
                }                

                // No prefix matched, and the receive thread reports such a line as unknown data.
                return false;
            }
            catch (Exception )
            {
                return false;
            }
        }
        #endregion Private Communications I/O
        //########
        #region Attach/Remove Events


        internal Boolean _eventsAdded = false;
        /// <summary>
        /// Wrap the Auto-Generated GUI side events to enable them to drive client side actions & hence send
        /// client originated data & command up to the server host.
        /// </summary>
        /// <param name="control"></param>
        public void AttachEvents(RadioControl control)
        {
            // Only the first call takes effect, so attaching to a second control requires
            // RemoveEvents on the first.
            if (_eventsAdded == false)
            {
                // Kept so that Dispose can detach the handlers without being given the control.
                _control = control;
                control.FrequencyChanged += new ItemDataEventHandler(control_FrequencyChanged);
                control.ButtonChanged += new ItemDataEventHandler(control_ButtonChanged);
                control.ItemChanged += new ItemDataEventHandler(control_ItemChanged);
                control.ValueChanged += new ItemDataEventHandler(control_ValueChanged);
                control.MessageChanged += new ItemDataEventHandler(control_MessageChanged);
                _eventsAdded = true;
            }
        }
        internal RadioControl _control;
        /// <summary>
        /// Each handler forwards a GUI change to the host in the same format as the matching Set
        /// method, and does nothing while disconnected. Dropdown changes come through ItemChanged
        /// and slider changes through ValueChanged.
        /// </summary>
        private void control_FrequencyChanged(object sender, ItemDataEventArgs e)
        {
            if (IsConnected)
                SendString(_stream, "post::frequency::" + e.Data + "\n");
        }

        private void control_MessageChanged(object sender, ItemDataEventArgs e)
        {
            if (IsConnected)
                SendString(_stream, "post::message::" + e.Item + "::" + e.Data + "\n");
        }

        private void control_ValueChanged(object sender, ItemDataEventArgs e)
        {
            if (IsConnected)
                SendString(_stream, "post::slider::" + e.Item + "::" + e.Data + "\n");
        }

        private void control_ItemChanged(object sender, ItemDataEventArgs e)
        {
            if (IsConnected)
                SendString(_stream, "post::dropdown::" + e.Item + "::" + e.Data + "\n");
        }

        private void control_ButtonChanged(object sender, ItemDataEventArgs e)
        {
            if (IsConnected)
                SendString(_stream, "post::button::" + e.Item + "::" + e.Data + "\n");
        }
        /// <summary>
        /// Avoiding the memory leak necessitated having the ability to detach the events.
        /// </summary>
        /// <param name="control"></param>
        public void RemoveEvents(RadioControl control)
        {
            // The flag and stored control are cleared first. Removal works with new delegate
            // instances because delegates to the same method on the same object compare equal.
            if (_eventsAdded == true)
            {
                _eventsAdded = false;
                _control = null;
                control.FrequencyChanged -= new ItemDataEventHandler(control_FrequencyChanged);
                control.ButtonChanged -= new ItemDataEventHandler(control_ButtonChanged);
                control.ItemChanged -= new ItemDataEventHandler(control_ItemChanged);
                control.ValueChanged -= new ItemDataEventHandler(control_ValueChanged);
                control.MessageChanged -= new ItemDataEventHandler(control_MessageChanged);
            }
        }
        #endregion Attach/Remove Events
        //######
        #region String Parsing & TcpClient Specific Methods

        private IPEndPoint GetIPEndPointFromTcpClient(TcpClient client)
        {
            // Casts the socket's remote endpoint, and returns null only when no client is given.
            return client != null ? (IPEndPoint)client.Client.RemoteEndPoint : null;
        }

        /// <summary>
        /// Quicky parse method for discreet data seperated by markers '::'. This does not take in any options.
        /// Some in IXVALIN have been criticized for the backward message structure used, but this is backward compatible to RCS.
        /// I will entertain if you have a better way that does not break too much stuff we already have. I'm not 
        /// the original designer of IXVALIN, so nor is the delay of data transfer unto the client and server my responsibility.
        /// Think of it as you may.
        /// </summary>
        public static String ElementAt(string data, Int32 key)
        {
            // Splits on :: separators and returns field key, counting from 0, or an empty string
            // when there are fewer fields. A single colon stays inside a field, so a:b::c has
            // fields a:b and c. The data must not be null, since EndsWith is called on it.
            Int32 i = 0;
            string d_token = "";

            // Appending a trailing separator lets the last field end the same way as the others.
            if(!data.EndsWith("::"))
                data += "::";

            for (int x = 0; x < data.Length; x++)
            {
                if (x - 1 >= 0)
                {
                    if (x + 1 < data.Length)
                    {
                        // A separator is recognized at its first colon: a colon that follows a
                        // non-colon and is followed by a colon. The second colon of that separator
                        // is then collected as the first character of the next field.
                        if (data[x] == ':' && data[x - 1] != ':' && data[x + 1] == ':')
                        {
                            if (key == i)
                            {
                                // That leading colon is removed here for every field after the
                                // first. Tracing a::b::c with key 1: a closes at the first
                                // separator, the next token collects :b, and the second separator
                                // returns it as b.
                                if (key > 0) d_token = d_token.Remove(0, 1);
                                return d_token;
                            }
                            else
                            {
                                // Each separator that is not the requested one advances the field
                                // counter and starts a new token.
                                ++i;
                                d_token = "";
                            }
                        }
                        else
                        {
                            d_token += data[x];
                        }
                    }
                    else
                    {
                        d_token += data[x];
                    }
                }
                else
                {
                    d_token += data[x];
                }
            }
            // When the loop runs out before reaching the requested field, the token holds only the
            // final colon of the appended separator, which becomes an empty string. For a::b::c,
            // key 5 returns an empty string.
            return (d_token == ":" ? "" : d_token);
        }
        #endregion String Parsing & TcpClient Specific Methods
    }
}
