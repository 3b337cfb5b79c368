/*
 * Keeps a line-based TCP session with a remote radio server. What the server reports is mirrored
 * into one RadioData object, and changes requested in a second RadioData object are pushed back to
 * the server. The constructor starts a background monitor thread that polls the request object and
 * turns its connect, close, login and dirty flags into Connect, Close and Send calls. Connect
 * opens the socket and starts a receive thread that reads newline-terminated lines, decodes them
 * as UTF-16 or UTF-8 per the config, and hands each to ParseRecvdData, which either updates the
 * state object or raises an event. Both threads share the client, stream and flag fields, and
 * their loops end once isRunning is cleared.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace IXVALIN
{
    /// <summary>
    /// Owns the socket and two background threads; disposing closes the connection and clears
    /// isRunning, which ends the monitor thread's loop.
    /// </summary>
    public class RCForb : IDisposable
    {
        #region --- Public Members -------------------------------------------

        /// <summary>
        /// Starts the monitor thread at once, so _radioSetState must be non-null before
        /// construction because the thread reads its flags on its first pass. isRunning is set
        /// first because the loop exits as soon as it reads false.
        /// </summary>
        public RCForb(RadioConfig _config, RadioData _radioState, RadioData _radioSetState)
        {
            isRunning = true;
            config = _config;
            radioState = _radioState;
            radioSetState = _radioSetState;
            StartMonitorForSetRequestsThread();
        }

        /// <summary>
        /// Events raised for asynchronous data received from the server.
        /// </summary>
        public event ItemDataEventHandler Auth;
        /// <summary>
        /// Like Auth, these events are raised on the receive thread, not the caller's, with
        /// ItemDataEventArgs holding a name and the text after the tag; handlers run synchronously,
        /// so the next line is not read until they return.
        /// </summary>
        public event ItemDataEventHandler Info;
        public event ItemDataEventHandler Warning;
        public event ItemDataEventHandler Error;
        public event ItemDataEventHandler Chat;
        public event ItemDataEventHandler UserIn;
        public event ItemDataEventHandler UserOut;
        public event ItemDataEventHandler Time;
        /// <summary>
        /// Raised on each pong line with the sender set to the string "NetworkDelay" rather than
        /// this object; the first argument holds half the round trip in seconds and the second
        /// holds it in milliseconds.
        /// </summary>
        public event ItemDataEventHandler NetworkDelay;
        public event ItemDataEventHandler LastTuner;
        public event ItemDataEventHandler RadioOpen;
        public event ItemDataEventHandler RadioInUse;
        public event ItemDataEventHandler RadioClosed;
        public event ItemDataEventHandler SlotStartUse;
        public event ItemDataEventHandler SlotInUse;
        public event ItemDataEventHandler SlotEndUse;
        public event ItemDataEventHandler Slot;


        /// <summary>
        /// Reflects Connected, which Connect sets as soon as the socket opens, before the heartbeat
        /// wait, and which Close clears; radioState.isConnected turns true only after the heartbeat
        /// wait ends.
        /// </summary>
        public bool isConnected { get { return Connected; } }

        #endregion Public Members ------------------------------------------

        #region --- IDisposable ----------------------------------------------

        /// <summary>
        /// Volatile because the monitor and receive threads poll it while Dispose clears it from
        /// another thread; once it is false, both thread loops and Connect's wait loop stop.
        /// </summary>
        private volatile bool isRunning = false;
        private bool Connected = false;
        /// <summary>
        /// Set by the receive thread when a heartbeat arrives; Connect resets it, then waits on it
        /// to learn that the server is actually sending data.
        /// </summary>
        private bool isStarted = false; //comm started by server?
        private RadioData radioState = null;
        private RadioData radioSetState = null;
        /// <summary>
        /// A null client means there is no session: Connect opens one only when this is null, so
        /// Close must run before a new Connect.
        /// </summary>
        private TcpClient client = null;
        private NetworkStream clientStream = null;

        private bool _disposed;
        /// <summary>
        /// Defaults that every Connect overwrites from config; _unicode picks UTF-16 (two bytes per
        /// character) or UTF-8 for both sending and receiving.
        /// </summary>
        private string _host = "localhost";
        private int _port = 4525;
        private bool _unicode = true;

        /// <summary>
        /// With disposing true, it closes the socket and receive thread, drops the state references
        /// and clears isRunning so the monitor thread leaves its loop; with false, it only marks
        /// the object disposed. Calls after the first do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // Stop the receive thread and close the connection.
                    this.Close();
                    radioState = null;
                    radioSetState = null;
                    _host = null;
                    _port = 0;
                    _unicode = false;
                    isRunning = false;
                }
                _disposed = true;
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
        #region --- Public Members -------------------------------------------
        /// <summary>
        /// Callers read server updates from RadioState and write request flags and values into
        /// RadioSetState for the monitor thread to pick up.
        /// </summary>
        public RadioData RadioState { get { return radioState; } }
        public RadioData RadioSetState { get { return radioSetState; } }
        #endregion

        #region --- Private Members ------------------------------------------

        /// <summary>
        /// Supplies TCPDomain, TCPPort and ORBUnicode, which are read again on each Connect.
        /// </summary>
        private RadioConfig config = null;

        // a thread to monitor the set object for requested changes
        // and send them to the server
        private System.Threading.Thread MonitorForSetRequestsThread = null;
        // a thread to recieve data
        private System.Threading.Thread RecvNetworkDataThread = null;
        // start time of the heartbeat round trip
        DateTime _commandSentTime = DateTime.Now;

        /// <summary>
        /// Each pass handles a single kind of request, in priority order: connect, close, login,
        /// then dirty values. The thread sleeps 100 ms only when nothing is pending, so
        /// back-to-back requests go out without delay. Each flag is cleared before its action runs,
        /// so a request set while Connect blocks, for up to about five seconds, is seen on the next
        /// pass instead of being lost.
        /// </summary>
        private void StartMonitorForSetRequestsThread()
        {

            this.MonitorForSetRequestsThread = new System.Threading.Thread(() =>
            {
                while (isRunning)
                {
                    if (radioSetState.connect)
                    {
                        radioSetState.connect = false;
                        Connect();
                    }
                    else if (radioSetState.close)
                    {
                        radioSetState.close = false;
                        Close();
                    }
                    else if (radioSetState.login)
                    {
                        radioSetState.login = false;
                        // Sends the user name and the 32-digit lowercase hex MD5 of the password
                        // as "login <user> <hash>"; both values are read from radioState, not
                        // radioSetState.
                        Send("login " + radioState.user + " " + GetMD5(radioState.pass));
                    }
                    else if (radioSetState.IsDirty)
                    {
                        // GetDirty lists the names of changed fields. Frequencies are sent whole,
                        // while button, dropdown, slider and message each keep their own dirty-key
                        // list, so only changed entries go out, one line per entry, as in
                        // post::slider::<name>::<value>.
                        List<string> datakeys = radioSetState.GetDirty();
                        for (int kNdx = 0; kNdx < datakeys.Count; kNdx++)
                        {
                            if (datakeys[kNdx] == "frequency")
                            {
                                Send("post::frequency::" + radioSetState.frequency);
                            }
                            else if (datakeys[kNdx] == "frequencyB")
                            {
                                Send("post::frequencyB::" + radioSetState.frequencyB);
                            }
                            else if (datakeys[kNdx] == "button")
                            {
                                List<string> keys = radioSetState.GetDirtyButtons();
                                for (int vNdx = 0; vNdx < keys.Count; vNdx++)
                                {
                                    this.Send("post::button::" + keys[vNdx] + "::" + radioSetState.button[keys[vNdx]]);
                                }
                            }
                            else if (datakeys[kNdx] == "dropdown")
                            {
                                List<string> keys = radioSetState.GetDirtyDropdowns();
                                for (int vNdx = 0; vNdx < keys.Count; vNdx++)
                                {
                                    this.Send("post::dropdown::" + keys[vNdx] + "::" + radioSetState.dropdown[keys[vNdx]]);
                                }
                            }
                            else if (datakeys[kNdx] == "slider")
                            {
                                List<string> keys = radioSetState.GetDirtySliders();
                                for (int vNdx = 0; vNdx < keys.Count; vNdx++)
                                {
                                    this.Send("post::slider::" + keys[vNdx] + "::" + radioSetState.slider[keys[vNdx]]);
                                }
                            }
                            else if (datakeys[kNdx] == "message")
                            {
                                List<string> keys = radioSetState.GetDirtyMessages();
                                for (int vNdx = 0; vNdx < keys.Count; vNdx++)
                                {
                                    this.Send("post::message::" + keys[vNdx] + "::" + radioSetState.message[keys[vNdx]]);
                                }
                            }
                        }
                        radioSetState.ClearDirty();
                    }               
                    else
                    {
                        //this loop is just for high priority option changes
                        System.Threading.Thread.Sleep(100);
                    }
                }
            });
            // As a background thread, it cannot keep the process alive; otherwise it runs until
            // isRunning is false.
            this.MonitorForSetRequestsThread.IsBackground = true;

            this.MonitorForSetRequestsThread.Start();
        }

        /// <summary>
        /// Returns true once a socket opens and the server sends a heartbeat. On timeout or on any
        /// exception, such as an unknown host or a refused port, it closes, flags an error on
        /// radioState and returns false. If a client already exists, it returns false without
        /// touching it.
        /// </summary>
        public bool Connect()
        {
            _host = config.GetValue("TCPDomain");
            _port = Numeric.ToInt(config.GetValue("TCPPort"));
            _unicode = config.GetBool("ORBUnicode");
            try
            {
                if (this.client == null)
                {
                    client = new TcpClient(AddressFamily.InterNetwork);
                    client.Connect(_host, _port);
                    clientStream = client.GetStream();
                }
                else
                {
                    radioState.FlagError("RCFremote()->Connect()->AlreadyConnected");
                    return false;
                }

                // isStarted is reset before the receive thread starts, so a heartbeat flag left
                // from an earlier session cannot end the wait below early.
                this.Connected = true;
                this.isStarted = false;
                this.StartRecvThread();

                //send this before all others
                Send("set protocol rcs");

                //test for data stream from server
                int count = 0;
                // Polls every 100 ms; count passes 50 only after 51 sleeps, about 5.1 s, and the
                // timeout branch then closes the session. The loop also ends if isRunning is
                // cleared.
                while (isStarted == false && isRunning == true)
                {
                    if (count > 50) //5 sec
                    {
                        this.Close();
                        radioState.FlagError("RCFremote()->Connect()->DataTimeout");
                        return false;
                    }
                    Thread.Sleep(100);
                    count++;
                }

                // Only this success path marks radioState connected; Close resets it.
                radioState.isConnected = true;
                return true; //good connection
            }
            catch (Exception err)
            {
                // Closing here drops a partly opened client, so client is null again and a later
                // Connect can try afresh.
                this.Close();        
                radioState.FlagError("RCFremote()->Connect()->" +  err.Message);
            }

            return false;//lost connection
        }

        /// <summary>
        /// Stops the receive thread, closes and drops the client so Connect can open a new one, and
        /// marks both flags disconnected. It is called from the monitor thread, Connect's failure
        /// paths, Dispose and the receive thread's own exit; client is null-checked, so it may run
        /// when no session is open.
        /// </summary>
        public void Close()
        {
            this.StopRecvThread();
            if (client != null)  client.Close();
            client = null;
            this.Connected = false;
            radioState.isConnected = false;
        }

        /// <summary>
        /// Closes, waits 200 ms, then runs the full Connect, including its heartbeat wait, and
        /// returns Connect's result.
        /// </summary>
        private bool ReConnect()
        {
            this.Close();
            System.Threading.Thread.Sleep(200);
            return Connect();
        }

        /// <summary>
        /// Appends the newline the server splits lines on and encodes in the session's encoding, so
        /// "abc" goes out as 4 UTF-8 bytes or 8 UTF-16 bytes. Write exceptions and a missing or
        /// disconnected client are reported through radioState.FlagError; nothing is thrown to the
        /// caller.
        /// </summary>
        public void Send(string command)
        {
            if (client != null)
            {
                if (client.Connected)
                {
                    byte[] buffer = StrToByteArray(command + "\n");         
                    try 
                    {
                        clientStream.Write(buffer, 0, buffer.Length);
                    }
                    catch (Exception err) { radioState.FlagError("RCFremote()->Send()->" + err.Message); }
                    return;
                }
            }

            radioState.FlagError("RCFremote()->Send()->NotConnected");
        }

        /// <summary>
        /// Aborts a live receive thread, except when called from that same thread, as happens when
        /// its loop ends and calls Close; aborting there would end the running Close before the
        /// socket was released.
        /// </summary>
        private void StopRecvThread()
        {
            if (RecvNetworkDataThread != null)
            {
                if (RecvNetworkDataThread.IsAlive && RecvNetworkDataThread != Thread.CurrentThread)
                {
                    RecvNetworkDataThread.Abort();
                }
                RecvNetworkDataThread = null;
            }
        }

        /// <summary>
        /// Stops any earlier receive thread first, so a single reader uses the stream.
        /// </summary>
        private void StartRecvThread()
        {
            this.StopRecvThread();

            // a new thread to receive data from the server
            this.RecvNetworkDataThread = new System.Threading.Thread(() =>
            {
                // Checks for buffered data every 150 ms and, once the client reports disconnected
                // or isRunning is cleared, leaves the loop and closes the session.
                while (client.Connected == true && isRunning == true)
                {
                    Recv();
                    System.Threading.Thread.Sleep(150);
                }
                // Runs on the receive thread itself, so StopRecvThread skips the abort here.
                this.Close();

            });
            this.RecvNetworkDataThread.IsBackground = true;

            this.RecvNetworkDataThread.Start();
        }

        /// <summary>
        /// Reads one byte (UTF-8) or one byte pair (UTF-16) at a time until the text so far holds a
        /// newline, then strips the line ending and parses the line. This repeats while the stream
        /// has buffered data. Each line has its own try: an IOException is flagged as a warning and
        /// any other exception as an error, and the outer loop goes on.
        /// </summary>
        private void Recv()
        {
            if (client != null)
            {
                while (clientStream.DataAvailable)
                {
                    if (!client.Connected) return;
                    try
                    {
                        StringBuilder toParse = new StringBuilder();
                        byte[] bytesForChar;
                        // In UTF-16 mode each character is two little-endian bytes, so "A\n"
                        // arrives as 41 00 0A 00 and takes two passes of the inner loop.
                        if (_unicode) bytesForChar = new byte[2];  else bytesForChar = new byte[1]; 
                        // A fresh decoder for each line; it holds an incomplete multi-byte
                        // sequence between calls, so it can join bytes that arrive one at a time.
                        Decoder utf8 = Encoding.UTF8.GetDecoder();
                        char[] chars = new char[2];
                        int count = 0;
                        int intFromStream = 0;
                        int secondIntFromStream = 0;
                            
                        //handle exception thrown on abrupt disconnect by server
                        while (!toParse.ToString().Contains("\n"))
                        {  
                            if (!client.Connected) return;         
                            intFromStream = clientStream.ReadByte();
                            // ReadByte returns -1 at end of stream; the partial line read so far
                            // is dropped.
                            if (intFromStream == -1) return; //server closed the stream
                            count++;
                            bytesForChar[0] = (byte)intFromStream;
                                                      
                            if (_unicode)
                            {
                                secondIntFromStream = clientStream.ReadByte();
                                count++;
                                bytesForChar[1] = (byte)secondIntFromStream;
                            }

                            if (_unicode)
                            {
                                toParse.Append(Encoding.Unicode.GetString(bytesForChar));
                            }
                            else
                            { 
                                // One byte is fed at a time, and only as many characters as
                                // GetChars reports are appended: zero for the first byte of a
                                // two-byte UTF-8 character, then one for the second.
                                toParse.Append(chars, 0, utf8.GetChars(bytesForChar, 0, 1, chars, 0));
                            }                                                       
                        }
                        
                        // TrimEnd removes every trailing CR and LF, so "post::id::7\r\n" reaches
                        // the parser as "post::id::7".
                        this.ParseRecvdData(toParse.ToString().TrimEnd('\r','\n'));                                         
                    }
                    catch (IOException err)
                    {
                        radioState.FlagWarning("RCFremote()->Recv()->" + err.Message);
                    }
                    catch (Exception err)
                    {
                        radioState.FlagError("FatalException->RCFremote()->Recv()->" + err.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Checks tags with Contains in a fixed order and handles only the first match; the payload
        /// is the line with the tag text replaced by nothing. Scalar fields are stored in
        /// radioState and flagged dirty by name, keyed fields go into radioState's dictionaries
        /// through GetDataKey and GetDataValue, and notifications raise the matching event when it
        /// has subscribers. Unknown post lines and other unmatched lines are ignored.
        /// </summary>
        private void ParseRecvdData(string data)
        {          
            if (data.StartsWith("post::"))
            {
                if (data.Contains("post::id::"))
                { 
                    radioState.id = data.Replace("post::id::", "");
                    radioState.FlagDirty("id");
                }
                else if (data.Contains("post::version::"))
                {
                    radioState.version = data.Replace("post::version::", "");
                    radioState.FlagDirty("version");
                }
                else if (data.Contains("post::radio::"))
                {
                    radioState.radio = data.Replace("post::radio::", "");
                    radioState.FlagDirty("radio");
                }
                else if (data.Contains("post::heartbeat::"))
                {
                    // The first heartbeat releases Connect's wait. Each heartbeat is sent back
                    // unchanged and the echo time recorded, so the pong that follows gives the
                    // round trip.
                    isStarted = true;
                    Send(data);
                    _commandSentTime = DateTime.Now; //start of round trip time estimation
                }
                else if (data.Contains("post::time::"))
                {
                    if (this.Time != null)
                    {
                        this.Time(this, new ItemDataEventArgs("time", data.Replace("post::time::", "")));
                    }
                }
                else if (data.Contains("post::user_in::"))
                {
                    if (this.UserIn != null)
                    {
                        this.UserIn(this, new ItemDataEventArgs("user_in", data.Replace("post::user_in::", "")));
                    }
                }
                else if (data.Contains("post::user_out::"))
                {    
                    if (this.UserOut != null)
                    {
                        this.UserOut(this, new ItemDataEventArgs("user_out", data.Replace("post::user_out::", "")));
                    }
                }
                else if (data.Contains("post::lasttuner::"))
                {
                    if (this.LastTuner != null)
                    {
                        this.LastTuner(this, new ItemDataEventArgs("lasttuner", data.Replace("post::lasttuner::", "")));
                    }
                }
                else if (data.Contains("post::radio-open::"))
                {
                    if (this.RadioOpen != null)
                    {
                        this.RadioOpen(this, new ItemDataEventArgs("radio-open", data.Replace("post::radio-open::", "")));
                    }
                }
                else if (data.Contains("post::radio-in-use::"))
                {
                    if (this.RadioInUse != null)
                    {
                        this.RadioInUse(this, new ItemDataEventArgs("radio-in-use", data.Replace("post::radio-in-use::", "")));
                    }
                }
                else if (data.Contains("post::radio-closed::"))
                {
                    if (this.RadioClosed != null)
                    {
                        this.RadioClosed(this, new ItemDataEventArgs("radio-closed", data.Replace("post::radio-closed::", "")));
                    }
                }
                else if (data.Contains("post::slot-start-use::"))
                {
                    if (this.SlotStartUse != null)
                    {
                        this.SlotStartUse(this, new ItemDataEventArgs("slot-start-use", data.Replace("post::slot-start-use::", "")));
                    }
                }
                else if (data.Contains("post::slot-in-use::"))
                {
                    if (this.SlotInUse != null)
                    {
                        this.SlotInUse(this, new ItemDataEventArgs("slot-in-use", data.Replace("post::slot-in-use::", "")));
                    }
                }
                else if (data.Contains("post::slot::"))
                {
                    if (this.Slot != null)
                    {
                        this.Slot(this, new ItemDataEventArgs("slot", data.Replace("post::slot::", "")));
                    }
                }
                else if (data.Contains("post::slot-end-use::"))
                {
                    if (this.SlotEndUse != null)
                    {
                        this.SlotEndUse(this, new ItemDataEventArgs("slot-end-use", data.Replace("post::slot-end-use::", "")));
                    }
                }
                else if (data.Contains("post::auth::"))
                {
                    if (this.Auth != null)
                    {
                        this.Auth(this, new ItemDataEventArgs("auth", data.Replace("post::auth::", "")));
                    } 
                }
                else if (data.Contains("post::error::"))
                {
                   if (this.Error != null)
                    {
                        this.Error(this, new ItemDataEventArgs("error", data.Replace("post::error::", "")));
                    }
                }
                else if (data.Contains("post::info::"))
                {
                    if (this.Info != null)
                    {
                        this.Info(this, new ItemDataEventArgs("info", data.Replace("post::info::", "")));
                    }
                }
                else if (data.Contains("post::warning::"))
                {
                    if (this.Warning != null)
                    {
                        this.Warning(this, new ItemDataEventArgs("warning", data.Replace("post::warning::", "")));
                    }
                }
                else if (data.Contains("post::frequency::"))
                {
                    radioState.frequency = data.Replace("post::frequency::", "");
                    radioState.FlagDirty("frequency");
                }
                else if (data.Contains("post::frequencyB::"))
                {
                    radioState.frequencyB = data.Replace("post::frequencyB::", "");
                    radioState.FlagDirty("frequencyB");
                }
                else if (data.Contains("post::smeter::"))
                {
                    radioState.smeter = data.Replace("post::smeter::", "");
                    radioState.FlagDirty("smeter");
                }
                else if (data.Contains("post::smeterB::"))
                {
                    radioState.smeterB = data.Replace("post::smeterB::", "");
                    radioState.FlagDirty("smeterB");
                }
                else if (data.Contains("post::buttons::"))
                {
                    radioState.buttons = data.Replace("post::buttons::", "");
                    radioState.FlagDirty("buttons");
                }
                else if (data.Contains("post::dropdowns::"))
                {
                    radioState.dropdowns = data.Replace("post::dropdowns::", "");
                    radioState.FlagDirty("dropdowns");
                }
                else if (data.Contains("post::sliders::"))
                {
                    radioState.sliders = data.Replace("post::sliders::", "");
                    radioState.FlagDirty("sliders");
                }    
                else if (data.Contains("post::messages::"))
                {
                    radioState.messages = data.Replace("post::messages::", "");
                    radioState.FlagDirty("messages");
                }
                else if (data.Contains("post::button::"))
                {
                    // After the tag is removed, "post::button::Power::1" leaves "Power::1", which
                    // is stored as button["Power"] = "1", and that key is flagged dirty.
                    data = data.Replace("post::button::", "");
                    radioState.button[GetDataKey(data)] = GetDataValue(data);
                    radioState.FlagDirtyButton(GetDataKey(data));
                }
                else if (data.Contains("post::dropdown::"))
                {
                    data = data.Replace("post::dropdown::", "");
                    radioState.dropdown[GetDataKey(data)] = GetDataValue(data);
                    radioState.FlagDirtyDropdown(GetDataKey(data));
                }
                else if (data.Contains("post::slider::"))
                {
                    data = data.Replace("post::slider::", "");
                    radioState.slider[GetDataKey(data)] = GetDataValue(data);
                    radioState.FlagDirtySlider(GetDataKey(data));
                }
                else if (data.Contains("post::message::"))
                {
                    data = data.Replace("post::message::", "");
                    radioState.message[GetDataKey(data)] = GetDataValue(data);
                    radioState.FlagDirtyMessage(GetDataKey(data));
                }
                else if (data.Contains("post::list::"))
                {
                    data = data.Replace("post::list::", "");
                    radioState.list[GetDataKey(data)] = GetDataValue(data);
                    radioState.FlagDirtyList(GetDataKey(data));
                }
                else if (data.Contains("post::range::"))
                {
                    data = data.Replace("post::range::", "");
                    radioState.range[GetDataKey(data)] = GetDataValue(data);
                    radioState.FlagDirtyRange(GetDataKey(data));
                }
                else
                {
                }
            }
            else if (data.StartsWith("pong"))
            {              
                // Half the round trip stands for the one-way delay: 240 ms elapsed gives 0.12
                // seconds and 120 milliseconds.
                TimeSpan elapsed = DateTime.Now - _commandSentTime;
                if (NetworkDelay!=null) NetworkDelay("NetworkDelay", new ItemDataEventArgs((elapsed.TotalSeconds / 2).ToString(), (elapsed.TotalMilliseconds / 2).ToString()));
            }
            else if (data.StartsWith("chat::"))
            {
                if (this.Chat != null)
                {
                    // Only the first line tag "chat::" marks the type here; any other occurrence
                    // of "chat::" inside the message is removed by Replace too.
                    this.Chat(this, new ItemDataEventArgs("chat", data.Replace("chat::", "")));
                }
            }
            else
            {
            }
        }

        /// <summary>
        /// Matches the encoding Recv decodes with, so both directions agree: UTF-16 little-endian
        /// when _unicode is set, UTF-8 otherwise.
        /// </summary>
        private byte[] StrToByteArray(string str)
        {
            if (_unicode)
                return Encoding.Unicode.GetBytes(str);
            else
                return Encoding.UTF8.GetBytes(str);
        }

        /// <summary>
        /// Splits at the first "::": "Mode::USB::x" gives key "Mode"; a string without the
        /// separator is returned whole.
        /// </summary>
        public static string GetDataKey(string data)
        {
            if (data.Contains("::"))
            {
                int iPos = data.IndexOf("::");
                return data.Substring(0, iPos);
            }
            return data;
        }

        /// <summary>
        /// Removes everything up to and including the first "::" (its index plus two characters):
        /// "Mode::USB::x" gives "USB::x"; a string without the separator is returned unchanged.
        /// </summary>
        public static string GetDataValue(string data)
        {
            if (data.Contains("::"))
            {
                int iPos = data.IndexOf("::");
                data = data.Remove(0, iPos + 2);
            }
            return data;
        }

        /// <summary>
        /// Hashes the ASCII bytes of input, where any non-ASCII character becomes '?', and returns
        /// the 16-byte digest as 32 lowercase hex digits.
        /// </summary>
        public string GetMD5(string input)
        {
            MD5 md5Hash = MD5.Create();
            byte[] data = Encoding.ASCII.GetBytes(input);
            byte[] hash = md5Hash.ComputeHash(data);

            // Create a new Stringbuilder to collect the bytes
            // and create a string.
            StringBuilder sBuilder = new StringBuilder();

            // Loop through each byte of the hashed data 
            // and format each one as a hexadecimal string.
            for (int i = 0; i < hash.Length; i++)
            {
                // "X2" pads each byte to two uppercase digits, for example 10 becomes "0A"; the
                // whole string is lowered at the end.
                sBuilder.Append(hash[i].ToString("X2"));
            }

            // Return the hexadecimal string.
            return sBuilder.ToString().ToLower();
        }

        #endregion

    }
}
