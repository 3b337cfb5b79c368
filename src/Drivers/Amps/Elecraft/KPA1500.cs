/*
 * Drives an amplifier over either a serial port or a TCP connection, translating between two
 * AmpState objects and the amp's semicolon-terminated text commands. The constructor configures
 * the serial port and starts a background thread that watches writeState for dirty entries. That
 * thread turns them into Connect, Disconnect, SetButton, SetDropdown and SetSlider calls, and
 * copies each accepted value into readState. Once Connect succeeds, StartPolling launches a
 * polling thread that sends groups of queries through SendToAmp. Replies arrive either on the
 * serial DataReceived event or on a network listener thread, and ParseCommand decodes them into
 * readState. Sends and parsing share _SerialPortLock, and all three worker loops stop once
 * Disconnect clears the volatile isRunning field.
 */
using Microsoft.Win32;
using System;
using System.Threading;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.Net.NetworkInformation;
using System.Globalization;
using System.Text.RegularExpressions;
using System.IO.Ports;
using System.Collections.Generic;

namespace IXVALIN.Drivers.Amps.Elecraft
{
     public class KPA1500
    {
        #region Class Stuff

         /// <summary>
         /// Serial transport, used only when UseNetwork is false; Disconnect closes it and sets it
         /// to null.
         /// </summary>
         private ComPort _com;

         //network
         private TcpClient TcpClient;
         /// <summary>
         /// Stream of the current TcpClient; it is replaced on every reconnect and set to null
         /// whenever the client is dropped, so readers check it for null first.
         /// </summary>
         private NetworkStream NetworkStream;
         /// <summary>
         /// Background thread running _networkDataReceived; StartPolling creates it once per
         /// connection, only in network mode.
         /// </summary>
         private Thread NetworkListnerThread;
         /// <summary>
         /// Shared stop flag: the constructor sets it, Disconnect clears it, and the monitor,
         /// polling and listener loops all end once they see it false.
         /// </summary>
         private volatile bool isRunning = false;
         private volatile bool UseNetwork = false;
         private string IpAddress = "";
         private int IpPort = 1500;
         /// <summary>
         /// Set once from the constructor's address; it selects subnet broadcast for wake packets,
         /// enables pings, and picks the shorter connect timeouts.
         /// </summary>
         private volatile bool IsIpLocal = false;
         private string MacAddress = "";
         /// <summary>
         /// True while the last attenuator status reply carried a known non-zero code; it
         /// suppresses power and tuning fault text so the attenuator message stays visible.
         /// </summary>
         private volatile bool AttenuatorDeployed = false;
         /// <summary>
         /// Updated from the amp's ^WL reply; when it is false in network mode, ShutDown refuses to
         /// power the amp off.
         /// </summary>
         private volatile bool WolEnabled = true;
         /// <summary>
         /// Parsed from the ^RVM reply; 2.0 selects ^PWK rather than ^PWF for power polling, and
         /// 2.24 or higher closes the socket when power-off is reported.
         /// </summary>
         private double FwVersion = 0;

        //Threads
        private AmpState readState;
        /// <summary>
        /// readState holds what the amp reports and is exposed through AmpState; writeState holds
        /// pending requests whose dirty lists the monitor thread consumes.
        /// </summary>
        private AmpState writeState;
        private Thread _pollingThread = null;
        private Thread _monitorWriteRequestsThread;

        //Misc
        private bool isPolling = false;
        /// <summary>
        /// Selects which query group Poll sends next; it advances by one on each Poll call.
        /// </summary>
        private int iPoll = 0;
        int _bytesRead = 0;
        /// <summary>
        /// Milliseconds to wait for a serial reply in the probing calls; the constructor overwrites
        /// it with the responseTimeout argument.
        /// </summary>
        int responseWaitTimeout = 100;
        /// <summary>
        /// Command strings that the PF1 and PF2 buttons resend verbatim; they are filled from ^PF1
        /// and ^PF2 replies during polling.
        /// </summary>
        string PF1Command = "";
        string PF2Command = "";
        /// <summary>
        /// Read-only view of the reported state; callers watch its dirty flags rather than polling
        /// the amp themselves.
        /// </summary>
        public AmpState AmpState
        {
            get
            {
                return readState;
            }
        }
        /// <summary>
        /// Serialises sends and reply parsing across the monitor, polling and receive paths; C#
        /// lock is re-entrant, so a holder can still call SendToAmp.
        /// </summary>
        object _SerialPortLock = new object();
        bool dataReceivedEventAttached = false;
        /// <summary>
        /// Gate for the polling thread: receivers set it when a reply arrives, and the poller
        /// clears it before each Poll so queries are paced by replies.
        /// </summary>
        bool dataRecvd = false;
        /// <summary>
        /// Shared receive buffer for both transports; it is only touched while _SerialPortLock is
        /// held.
        /// </summary>
        byte[] _readBuffer = new byte[1024];
        bool comReading = false;
        /// <summary>
        /// Set from the ^XK reply; when true, tuning status is shown even while the power meter
        /// reads 0.
        /// </summary>
        bool OneButtonTune = false;
        /// <summary>
        /// Stores the state objects and settings, fills in readState's control layout, configures
        /// the serial port when not networked, and starts the write-request monitor; it does not
        /// connect.
        /// </summary>
        public KPA1500(ComPort port, AmpState read, AmpState write, int responseTimeout = 500,
            bool useNetwork = false, string ipAddress = "192.168.0.125", int _amptcpPort = 1500, 
            string macAdress = "",  string wolPort = "1500")
        {
            readState = read;
            writeState = write;
            responseWaitTimeout = responseTimeout;
            UseNetwork = useNetwork;
            IpAddress = ipAddress;
            IpPort = _amptcpPort;
            MacAddress = macAdress;
            // Computed once here, so changing IpAddress later does not update locality.
            IsIpLocal = _IsIPLocal(ipAddress);

            InitDriverAmpState();

            // Network mode needs no setup here; the TcpClient is created on Connect.
            if (UseNetwork)
            {
               
            }
            else
            {
                _com = port;

                // Fixes the line format at 8 data bits, no parity, one stop bit, no handshake and
                // ASCII text, with 1 s read and write timeouts.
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

            Thread.Sleep(50);
            isRunning = true;

            // Started last so that writeState requests, including "connect", are only handled
            // after the driver's fields are set.
            StartMonitoringForWriteRequests();
        }

        ~KPA1500()
        {
         
        }

        /// <summary>
        /// Declares the controls this driver exposes as comma-separated name lists and hands each
        /// list to readState.AddItemsToList together with the dictionary it pairs with, then sets
        /// default values.
        /// </summary>
        private void InitDriverAmpState()
        {
           readState.id = "Elecraft";
           readState.version = ".9";
           readState.buttons = "OPER,STBY,CLEAR,PWR,ANT1,ANT2,BYP,ATU,FAULT,TUNE," +
                "MaxPower,AttReason,CurrentATT,FANSPEED,PF1,PF2,Banner";
           readState.dropdowns = "Band";
           readState.meters = "Current,Power,SWR,Temp,Voltage";
           readState.sliders = "Fan Speed,PWR Meter Hold";

           // The dropdown and slider name lists are each passed twice, so that a "Band" list entry
           // and a "Fan Speed" range entry exist alongside their values.
           readState.AddItemsToList(readState.buttons, readState.button);
           readState.AddItemsToList(readState.dropdowns, readState.dropdown);
           readState.AddItemsToList(readState.dropdowns, readState.list);
           readState.AddItemsToList(readState.messages, readState.message);
           readState.AddItemsToList(readState.meters, readState.meter);
           readState.AddItemsToList(readState.sliders, readState.slider);
           readState.AddItemsToList(readState.sliders, readState.range);
           

           // Defaults must be written after the dictionaries are populated, because ClearAmpState
           // assigns by key.
           ClearAmpState();
        }

        /// <summary>
        /// Resets the fault bookkeeping and writes default values without raising dirty flags; it
        /// is used only at initialisation.
        /// </summary>
        private void ClearAmpState()
        {
            _comErrCount = 0;
            _ampFaulted = false;
            _lastFault = "";
            readState.button["OPER"] = "0";
            readState.button["STBY"] = "0";
            readState.button["CLEAR"] = "0";
            readState.button["PWR"] = "0";
            readState.button["ANT1"] = "0";
            readState.button["ANT2"] = "0";
            readState.button["BYP"] = "0";
            readState.button["ATU"] = "0";
            readState.button["TUNE"] = "0";
            readState.button["AttReason"] = "0";
            readState.button["CurrentATT"] = "0";

            readState.button["MaxPower"] = "0";
            readState.button["FANSPEED"] = "0";

            // Band order must match the index tables in ParseCommand and SetDropdown, because ^BN
            // carries a position in this list.
            readState.list["Band"] = "160m,80m,60m,40m,30m,20m,17m,15m,12m,10m,6m";
            readState.dropdown["Band"] = "160m";

            readState.meter["Current"] = "0";
            readState.meter["Power"] = "0";
            readState.meter["SWR"] = "0";
            readState.meter["Temp"] = "0";
            readState.meter["Voltage"] = "0";

            readState.slider["Fan Speed"] = "0";
            // Fan Speed range as min,max,step-style text; SetSlider sends only the first character
            // of the slider value, so a value of "3" becomes "^FC3;".
            readState.range["Fan Speed"] = "0,5,0";

        }

        /// <summary>
        /// Same reset as ClearAmpState, but it flags each value dirty so listeners redraw; the
        /// polling thread calls it when power is seen off, and SetButton calls it when turning the
        /// amp on over the network.
        /// </summary>
        private void ClearAndFlagAmpState()
        {
            _comErrCount = 0;
            _ampFaulted = false;
            _lastFault = "";
            readState.button["OPER"] = "0";
            readState.FlagDirtyButton("OPER");
            readState.button["STBY"] = "0";
            readState.FlagDirtyButton("STBY");
            readState.button["PWR"] = "0";
            readState.FlagDirtyButton("PWR");

            readState.button["ANT1"] = "0";
            readState.FlagDirtyButton("ANT1");
            readState.button["ANT2"] = "0";
            readState.FlagDirtyButton("ANT2");
            readState.button["BYP"] = "0";
            readState.FlagDirtyButton("BYP");

            readState.button["TUNE"] = "0";
            readState.FlagDirtyButton("TUNE");
            readState.button["ATU"] = "0";
            readState.FlagDirtyButton("ATU");
         
            readState.button["MaxPower"] = "0";
            readState.FlagDirtyButton("MaxPower");

            readState.button["FANSPEED"] = "0";
            readState.FlagDirtyButton("FANSPEED");

            readState.list["Band"] = "160m,80m,60m,40m,30m,20m,17m,15m,12m,10m,6m";
            readState.dropdown["Band"] = "160m";

            readState.meter["Current"] = "0";
            readState.FlagDirtyMeter("Current");
            readState.meter["Power"] = "0";
            readState.FlagDirtyMeter("Power");
            readState.meter["SWR"] = "0";
            readState.FlagDirtyMeter("SWR");
            readState.meter["Temp"] = "0";
            readState.FlagDirtyMeter("Temp");
            readState.meter["Voltage"] = "0";
            readState.FlagDirtyMeter("Voltage");

            readState.slider["Fan Speed"] = "0";
            readState.range["Fan Speed"] = "0,5,0";

            readState.FlagDirtySlider("Fan Speed");
            readState.FlagDirtyRange("Fan Speed");
        }

        #region Monitor Write Requests

        /// <summary>
        /// Runs the request monitor as a below-normal-priority background thread so it cannot keep
        /// the process alive.
        /// </summary>
        private void StartMonitoringForWriteRequests()
        {
            //threads
            _monitorWriteRequestsThread = new Thread(MonitorForWriteRequestsThread);
            _monitorWriteRequestsThread.Priority = ThreadPriority.BelowNormal;
            _monitorWriteRequestsThread.IsBackground = true;
            _monitorWriteRequestsThread.Start();
        }
        /// <summary>
        /// Every 10 ms, checks writeState for dirty entries and handles them all under
        /// writeState.multiThreadLock. A value is copied into readState only when its setter
        /// returns true, then everything is cleared.
        /// </summary>
        private void MonitorForWriteRequestsThread()
        {

            // Local copy of the loop condition; it is refreshed from the field at the end of each
            // pass, so a pass already in progress finishes before the thread exits.
            bool isRunning = true;

            while (isRunning)
            {

                // Checked without the lock for cheap idle passes; the dirty lists themselves are
                // only read under the lock.
                if (writeState.IsDirty)
                {

                    lock (writeState.multiThreadLock)
                    {
                        List<string> dirty = writeState.Dirty;

                        for (int idirty = 0; idirty < dirty.Count; idirty++)
                        {
                            switch (dirty[idirty])
                            {

                                case "connect":
                                    // readState reports "connected" only on success; a failed
                                    // connect leaves the request cleared with no success flag
                                    // raised.
                                    if (Connect())
                                        readState.FlagDirty("connected");
                                    break;
                                case "disconnect":
                                    Disconnect();
                                    readState.FlagDirty("disconnected");
                                    break;
                                case "button":

                                    List<string> buttons = writeState.DirtyButtons;
                                    for (int ibutton = 0; ibutton < buttons.Count; ibutton++)
                                    {
                                        // SetButton returns false for PWR, so a power request is
                                        // never mirrored directly into readState; the polled ^ON
                                        // reply updates PWR instead.
                                        if (SetButton(buttons[ibutton], writeState.button[buttons[ibutton]]))
                                        {
                                            readState.button[buttons[ibutton]] = writeState.button[buttons[ibutton]];
                                            readState.FlagDirtyButton(buttons[ibutton]);
                                        }
                                    }
                                    break;
                                case "dropdown":

                                    buttons = writeState.DirtyDropdowns;
                                    for (int idrops = 0; idrops < buttons.Count; idrops++)
                                    {
                                        if (SetDropdown(buttons[idrops], writeState.dropdown[buttons[idrops]]))
                                        {
                                            readState.dropdown[buttons[idrops]] = writeState.dropdown[buttons[idrops]];
                                            readState.FlagDirtyDropdown(buttons[idrops]);
                                        }
                                    }
                                    break;
                                case "slider":

                                    buttons = writeState.DirtySliders;
                                    for (int isliders = 0; isliders < buttons.Count; isliders++)
                                    {
                                        if (SetSlider(buttons[isliders], writeState.slider[buttons[isliders]]))
                                        {
                                            readState.slider[buttons[isliders]] = writeState.slider[buttons[isliders]];
                                            readState.FlagDirtySlider(buttons[isliders]);
                                        }
                                    }
                                    break;
                                default:
                                    break;
                            }

                        }

                        // Clears every dirty entry, including ones not listed in the switch, so
                        // unhandled names are dropped rather than retried.
                        writeState.ClearDirty();

                    }
                }

                // A 10 ms idle sleep keeps this loop from spinning while nothing is dirty.
                Thread.Sleep(10);

                if (!this.isRunning)
                    isRunning = false;

            }
        }
        #endregion

        #endregion

        /// <summary>
        /// Chooses the transport from the constructor's useNetwork flag; both paths start polling
        /// on success.
        /// </summary>
        public bool Connect()
        {
            if (!UseNetwork)
                return ConnectComPort();
            else
                return ConnectNetwork();
        }

        /// <summary>
        /// Replaces any old client, sends a wake-on-LAN packet, waits up to 20 pings when the amp
        /// is local, then connects with a 5 s (local) or 20 s (remote) limit. Any exception falls
        /// through to the failure state at the end.
        /// </summary>
        private bool ConnectNetwork(bool _showDialog = true)
        {
            try
            {
                TcpClient?.Close();
                TcpClient = null;
                TcpClient = new TcpClient();
                // Wake packets go out before connecting so that a sleeping amp can come up during
                // the ping wait.
                WakeAmpUp();

                if (IsIpLocal)
                    WaitForPing(IpAddress, 20);
                IAsyncResult async = TcpClient.BeginConnect(IpAddress, IpPort, null, null);

                // WaitOne only reports that the attempt completed; Connected confirms the
                // completed attempt actually succeeded.
                if (async.AsyncWaitHandle.WaitOne(IsIpLocal ? 5000 : 20000, true) && TcpClient.Connected)
                {
                    NetworkStream = TcpClient.GetStream();
                    if (CheckCommunication())
                    {
                        readState.isConnected = true;
                        readState.button["PWR"] = "1";
                        readState.FlagDirtyButton("PWR");
                        // Setting the gate lets the polling thread issue its first Poll
                        // immediately instead of waiting for a reply.
                        dataRecvd = true;
                        StartPolling();
                        return true;
                    }

                }
            }
            catch
            {

            }
            // Reached on timeout, failed identification or any exception; it reports power off and
            // not connected.
            readState.button["PWR"] = "0";
            readState.FlagDirtyButton("PWR");
            readState.isConnected = false;
            readState.connecting = false;
            return false;

        }

        /// <summary>
        /// Opens the port if needed and identifies the amp. On success it attaches the receive
        /// handler once and starts polling; on failure it closes the port again.
        /// </summary>
        private bool ConnectComPort()
        {
            if (_com == null)
            {
                return false;

            }


            try
            {
                // An exception here, such as the port being unavailable, makes Connect return
                // false without changing readState.
                if(!_com.IsOpen) _com.Open();
            }
            catch (Exception ex)
            {
                //comport in use or cable missing
                return false;
            }

            if (CheckCommunication())
            {
                //Set the power on as we had to turn it on
                readState.button["PWR"] = "1";
                readState.FlagDirtyButton("PWR");
                readState.isConnected = true;

                // The flag stops repeated connects from subscribing the handler twice, which would
                // parse each reply twice.
                if (!dataReceivedEventAttached)
                {
                    _com.DataReceived += _com_DataReceived;
                    dataReceivedEventAttached = true;
                }

                dataRecvd = true;
                StartPolling();
                // Returns the run flag rather than true, so a connect that succeeds after
                // Disconnect has run still reports false.
                return isRunning;
            }

            else
            {
                _com.Close();
                return false;
            }
        }


        /// <summary>
        /// Identifies the amp, records firmware, serial number, MAC address and port, and confirms
        /// power; each transport has its own handshake.
        /// </summary>
        public bool CheckCommunication()
        {
            if (!UseNetwork)
                return CheckComViaComPort();
            else
                return CheckComViaNetwork();
        }
        /// <summary>
        /// Each step uses SendAndReadToAmp, which returns the text before the first ';' or "" after
        /// about 1 s, so a silent amp fails at the first check.
        /// </summary>
        private bool CheckComViaNetwork()
        {
            //check com to make sure it is a KPA1500
            string data = SendAndReadToAmp("^I;");
            // The identification reply must contain the expected model string; anything else,
            // including "", aborts before further queries.
            if (!data.Contains("KPA1500"))
                return false;
            if (!ParseFirmwareVer(SendAndReadToAmp("^RVM;")))
                return false;

            if (!ParseSerialNum(SendAndReadToAmp("^SN;")))
                return false;


            //get mac addreess
            data = SendAndReadToAmp("^MA;");
            // The MAC text after "^MA" is stored under the current user's SOFTWARE\KPA1500 key,
            // where WakeAmpUp reads it back to address wake packets.
            if (data.StartsWith("^MA") && data.Length > 3)
            {
                RegistryKey kpaKey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\KPA1500");
                kpaKey.SetValue("MacAddress", data.Substring(3));
                MacAddress = data.Substring(3);
                kpaKey.Close();

            }
            //get tcp port
            data = SendAndReadToAmp("^CP;");
            // The port is taken from index 4 onward, stored in the registry and also applied to
            // IpPort for later connects.
            if (data.StartsWith("^CP") && data.Length > 4)
            {
                RegistryKey kpaKey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\KPA1500");
                kpaKey.SetValue("Port", data.Substring(4));
                IpPort = Numeric.ToInt(data.Substring(4));
                kpaKey.Close();

            }

            //ok so we are talking to a KPA1500...
            //make sure the power is on!
            data = SendAndReadToAmp("^ON;");

            // Any '1' in the ^ON reply counts as powered on; the amp is not switched on here.
            if (data.Contains("1"))
            {
                return true;

            }

            else
            {

                return false;
            }
        }
        /// <summary>
        /// Flushes the port and probes with bare ";" until an echoed ';' appears, then switches the
        /// amp on with ^ON1, confirms identity, reads device info, and finally requires the reply
        /// "^ON1".
        /// </summary>
        private bool CheckComViaComPort()
        {
            //check com to make sure it is a KPA1500
            if (_com.IsOpen)
            {
                // Drops stale bytes so that the probe replies are not confused with earlier
                // traffic.
                _com.ReadAllBytes();

              
                int attempts = 0;
                // Up to 21 probes (one plus 20 retries), each waiting responseWaitTimeout ms with
                // 10 ms gaps; if none returns ';', the amp is treated as absent.
                string data = _com.SendAndRead(";", responseWaitTimeout);
                while (!data.Contains(";") && attempts < 20)
                {
                    Thread.Sleep(10);
                    data = _com.SendAndRead(";", responseWaitTimeout);
                    attempts++;
                }

                // The power-on command is sent blind, and its reply is flushed below rather than
                // checked.
                if (attempts < 20)
                    _com.Send("^ON1;");

                else
                    return false;

                _com.ReadAllBytes();


                // Gives the amp time to act on ^ON1 before the leftover output is flushed again.
                Thread.Sleep(100);

                //just in case there is still some data on port
                _com.ReadAllBytes();

                attempts = 0;
                // Retries identification every 100 ms; after 10 failed tries the port is reported
                // as not holding this amp.
                while (!_com.SendAndRead("^I;", 200).Contains("KPA1500"))
                {
                    Thread.Sleep(100);
                    attempts++;
                    if (attempts >= 10)
                        break;

                }

                if (attempts >= 10)
                    return false;


                //get some fw info
                if (ParseFirmwareVer(_com.SendAndReadTo("^RVM;", ";", responseWaitTimeout)))
                {

                    //get serial num
                    ParseSerialNum(_com.SendAndReadTo("^SN;", ";", responseWaitTimeout));

                    //get mac addreess
                    data = _com.SendAndReadTo("^MA;", ";", responseWaitTimeout);
                    // The same registry record as the network path, so a serial connect also
                    // prepares a later wake-on-LAN.
                    if (data.StartsWith("^MA") && data.Length > 3)
                    {
                        RegistryKey kpaKey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\KPA1500");
                        kpaKey.SetValue("MacAddress", data.Substring(3));
                        MacAddress = data.Substring(3);
                        kpaKey.Close();

                    }

                    //get tpc port
                    data = _com.SendAndReadTo("^CP;", ";", responseWaitTimeout);
                    // In serial mode the port is only stored in the registry; IpPort is left
                    // unchanged.
                    if (data.StartsWith("^CP") && data.Length > 4)
                    {
                        RegistryKey kpaKey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\KPA1500");
                        kpaKey.SetValue("Port", data.Substring(4));
                        kpaKey.Close();

                    }

                }

              
                // Uses a longer 1000 ms timeout, because this final check decides the whole
                // connect.
                data = _com.SendAndReadTo("^ON;", ";", 1000);

                if (data.Contains("^ON1"))
                {

                    return true;

                }

                else
                {

                    return false;
                }

            }

            return false;
        }

      

        /// <summary>
        /// Accepts only replies starting "^RVM", strips those leading characters and parses the
        /// rest as a double. For example "^RVM2.30" gives firmware "2.30" and FwVersion 2.3. Any
        /// other input raises a bug flag and returns false.
        /// </summary>
        private bool ParseFirmwareVer(string data)
        {
            lock (readState.multiThreadLock)
            {
                if (data.Length > 0 && data.StartsWith("^RVM"))
                {
                    // The chained TrimStart calls remove every leading '^', 'R', 'V' and 'M' in
                    // that order, not just one of each.
                    data = data.TrimStart('^').TrimStart('R').TrimStart('V').TrimStart('M');
                    FwVersion = Numeric.ToDouble(data);
                    if (readState.firmware != data)
                    {
                        readState.firmware = data;
                        readState.FlagDirty("firmware");
                    }

                    return true;

                }
                else
                {
                    // Raised for an empty or mismatched reply, including the "" that
                    // SendAndReadToAmp returns on timeout.
                    readState.FlagDirtyBug("Problem reading from KPA1500.");
                }
            }

            return false;
        }

        /// <summary>
        /// Same pattern as ParseFirmwareVer: it accepts "^SN…" and stores the remainder as the
        /// serial, flagging it only when it changed.
        /// </summary>
        private bool ParseSerialNum(string data)
        {
            lock (readState.multiThreadLock)
            {
                if (data.Length > 0 && data.StartsWith("^SN"))
                {
                    data = data.TrimStart('^').TrimStart('S').TrimStart('N');
                    if (readState.serial != data)
                    {
                        readState.serial = data;
                        readState.FlagDirty("serial");
                    }

                    return true;

                }
                else
                {
                    readState.FlagDirtyBug("Problem reading from KPA1500.");
                }
            }

            return false;
        }

        /// <summary>
        /// Only the first call does anything. Clearing isRunning signals the worker loops; then the
        /// polling thread (and, in network mode, the listener) is joined for up to 2 s or aborted,
        /// and the transport is closed.
        /// </summary>
        public void Disconnect()
        {
            if (isRunning)
            {
                // Cleared before any joins, so the polling and listener loops can see it and leave
                // on their own within the join window.
                isRunning = false;

                if (!UseNetwork)
                {

                    // Detached before the port closes so no DataReceived callback runs against a
                    // port being torn down.
                    if (dataReceivedEventAttached)
                    {
                        dataReceivedEventAttached = false;
                        _com.DataReceived -= _com_DataReceived;
                    }

                    try
                    {
                        if (_pollingThread != null)
                        {

                            // A polling pass can sleep for several seconds, for example while
                            // waiting for power, so the 2 s join may expire and fall back to
                            // Abort.
                            if (_pollingThread.IsAlive)
                                if (!_pollingThread.Join(2000))
                                    _pollingThread.Abort();

                            _pollingThread = null;
                        }

                    }
                    catch (Exception)
                    {
                        _pollingThread = null;
                    }

                    try
                    {
                        // _com is set to null on both the success path and the exception path.
                        if (_com != null && _com.IsOpen)
                            _com.Close();
                        _com = null;
                    }
                    catch (Exception)
                    {
                        _com = null;
                    }
                }
                else
                {
                    try
                    {
                        if (_pollingThread != null)
                        {

                            if (_pollingThread.IsAlive)
                                if (!_pollingThread.Join(2000))
                                    _pollingThread.Abort();

                            _pollingThread = null;

                        }

                    }
                    catch (Exception)
                    {
                        _pollingThread = null;
                    }

                    

                    try
                    {
                        if (NetworkListnerThread != null)
                        {

                            if (NetworkListnerThread.IsAlive)
                                if (NetworkListnerThread.Join(2000))
                                    NetworkListnerThread.Abort();

                            NetworkListnerThread = null;

                        }

                    }
                    catch (Exception)
                    {
                        NetworkListnerThread = null;
                    }

                    // Socket shutdown errors are ignored; the client reference is dropped either
                    // way.
                    if (TcpClient != null)
                    {
                        try
                        {
                            TcpClient.Client.Disconnect(false);
                            NetworkStream.Close();
                           
                        }
                        catch
                        {
                        }
                             TcpClient = null;
                         
                        }
                }

                // Only the connected flag is reset; the other readState values keep their last
                // reported values.
                if (readState != null)
                    readState.isConnected = false;
             

            }

        }

        /// <summary>
        /// Listener loop for network mode: while data is available, it reads it under the lock,
        /// splits on ';' and parses each non-empty piece, sleeping 50 ms between reads and between
        /// idle checks. Every exception is swallowed so the loop keeps running until isRunning
        /// clears.
        /// </summary>
        private void _networkDataReceived()
        {
            while (isRunning)
            {

                try
                {
                    // The null check matters because the polling thread and ShutDown set
                    // NetworkStream to null when the connection drops.
                    while(NetworkStream != null && NetworkStream.DataAvailable)
                    {
                        dataRecvd = true;
                        lock (_SerialPortLock)
                        {
                            try
                            {
                                // The read count comes from the socket's Available bytes, and the
                                // bytes are decoded as UTF-8.
                                int _bytesRead = NetworkStream.Read(_readBuffer, 0, TcpClient.Available);
                                string data = System.Text.Encoding.UTF8.GetString(_readBuffer, 0, _bytesRead);

                                // Replies can arrive batched, as in "^ON1;^OS0;", which yields
                                // "^ON1", "^OS0" and an empty tail that is skipped.
                                string[] cmds = data.Split(';');
                                foreach (string cmd in cmds)
                                {
                                    if (cmd != null && cmd != "")
                                        ParseCommand(cmd);
                                }
                            }
                            catch (Exception ex)
                            {

                            }
                        }

                        // The pause lets more replies accumulate so that they are parsed in
                        // batches.
                        Thread.Sleep(50);
                    }
                }
                catch(Exception ex)
                {

                }

                Thread.Sleep(50);

            }
        }

        /// <summary>
        /// Serial receive handler: under the lock it reads one ';'-terminated reply at a time into
        /// _readBuffer and parses it, until no bytes remain, a read returns nothing, or the port
        /// closes. It sets dataRecvd on every exit path so the poller is never left waiting.
        /// </summary>
        void _com_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // After Disconnect nulls the port, late events only release the polling gate.
            if (_com == null)
            {
                dataRecvd = true;
                return;

            }

            try
            {

                // Holding the send lock while parsing keeps readState updates from interleaving
                // with SetButton's direct readState writes.
                lock (_SerialPortLock)
                {
                    comReading = true;
                    while (_com != null && _com.IsOpen && _com.BytesToRead > 0)
                    {

                        try
                        {
                            // A timeout or port error is treated as a zero-length read, which ends
                            // the loop below.
                            _bytesRead = _com.ReadTo(_readBuffer, ';', 256);

                        }
                        catch (Exception ex)
                        {
                            _bytesRead = 0;

                        }

                        if (_bytesRead > 0)
                        {
                            ParseCommand(System.Text.Encoding.UTF8.GetString(_readBuffer, 0, _bytesRead));

                            dataRecvd = true;
                        }
                        else
                        {

                            // Even a failed read releases the gate, so polling continues instead
                            // of stalling.
                            dataRecvd = true;
                            break;
                        }
                    }

                    comReading = false;
                }

            }
            catch (Exception ex)
            {
                dataRecvd = true;
                comReading = false;
            }
        }


        int counter = 0;

        /// <summary>
        /// Dispatches on the first three characters of one reply with its ';' removed, and writes
        /// into readState only when a value differs, flagging just those entries dirty. Replies
        /// shorter than 3 characters are ignored, and unknown prefixes are logged to the console.
        /// </summary>
        private void ParseCommand(string command)
        {
            if (command.Length < 3)
                return;

            switch (command.Substring(0, 3))
            {

                case "^BT":

                    // Keeps only the first line of the banner text and then limits it to 16
                    // characters.
                    string banner = command.Substring(3).Split('\n')[0].Trim();

                    banner = banner.Substring(0, (banner.Length > 16) ? 16 : banner.Length).Trim();
                    if (readState.button["Banner"] != banner)
                    {
                        readState.button["Banner"] = banner;
                        readState.FlagDirtyButton("Banner");

                    } break;

                // Stored rather than shown: pressing PF1 or PF2 later sends the stored text back
                // to the amp.
                case "^PF": //Programable Function Key

                    if (command.StartsWith("^PF1"))
                    {
                        command = command.Replace("^PF1", "");
                        PF1Command = command.Replace(",", ";"); //have to replace this because we are using to separate commands
                    }
                    else if (command.StartsWith("^PF2"))
                    {
                        command = command.Replace("^PF2", "");
                        PF2Command = command.Replace(",", ";"); //have to replace this because we are using to separate commands
                    }

                    break;
                case "^AN":

                    // The reply must be exactly one digit after "^AN"; "1" selects ANT1, and any
                    // other digit selects ANT2, keeping the two buttons exclusive.
                    if (command.Length == 4)
                    {
                        if (command.Substring(3) == "1")
                        {
                            if (readState.button["ANT1"] != "1" || readState.button["ANT2"] != "0")
                            {
                                readState.button["ANT1"] = "1";
                                readState.FlagDirtyButton("ANT1");
                                readState.button["ANT2"] = "0";
                                readState.FlagDirtyButton("ANT2");
                            }

                        }
                        else
                        {
                            if (readState.button["ANT2"] != "1" || readState.button["ANT1"] != "0")
                            {
                                readState.button["ANT2"] = "1";
                                readState.FlagDirtyButton("ANT2");
                                readState.button["ANT1"] = "0";
                                readState.FlagDirtyButton("ANT1");
                            }
                        }

                    } break;
                // Inverted mapping: the amp reports "in line" as 1, but the BYP button is "1" when
                // bypassed, so "^AI1" sets BYP to "0".
                case "^AI":
                    if (command.Length == 4)
                    {
                        // 1 = In Line, 0 = BYP.
                        string bypass = (command.Substring(3) == "1" ? "0" : "1");
                        if (readState.button["BYP"] != bypass)
                        {
                            readState.button["BYP"] = bypass;
                            readState.FlagDirtyButton("BYP");
                        }
                    }
                    break;
                case "^AM":
                    if (command.Length == 4)
                    {
                        // Only "I" turns the ATU button on; any other letter turns it off,
                        // matching the ^AMI and ^AMB commands that SetButton sends.
                        string atu = (command.Substring(3) == "I" ? "1" : "0");
                        if (readState.button["ATU"] != atu)
                        {
                            readState.button["ATU"] = atu;
                            readState.FlagDirtyButton("ATU");
                        }

                    } break;
                case "^AD":
                    // The reason text starts after "^AD " (index 4), so the space separator is
                    // required.
                    if (command.StartsWith("^AD "))
                    {
                        if (readState.button["AttReason"] != command.Substring(4))
                        {
                            readState.button["AttReason"] = command.Substring(4);
                            readState.FlagDirtyButton("AttReason");
                        }
                    }
                    break;

                case "^AS":

                    // Two-character status codes map to display text; "00" clears the deployed
                    // flag. An unlisted code leaves status "" and keeps the previous deployed
                    // flag.
                    if (command.Length == 5)
                    {
                        string status = "";
                        switch (command.Substring(3))
                        {

                            case "00":
                                status = "NONE";
                                AttenuatorDeployed = false;
                                break;
                            case "20":
                                status = "PA Current"; ;
                                AttenuatorDeployed = true;
                                break;
                            case "60":
                                status = "Input Pwr";
                                AttenuatorDeployed = true;
                                break;
                            case "61":
                                status = "Gain Low"; ;
                                AttenuatorDeployed = true;
                                break;
                            case "80":
                                status = "50 Volt"; ;
                                AttenuatorDeployed = true;
                                break;
                            case "90":
                                status = "Refl High"; ;
                                AttenuatorDeployed = true;
                                break;
                            case "91":
                                status = "SWR High"; ;
                                AttenuatorDeployed = true;
                                break;
                            case "C0":
                                status = "Fwd Pwr High"; ;
                                AttenuatorDeployed = true;
                                break;
                            case "C1":
                                status = "Fwd Pwr - ATU"; ;
                                AttenuatorDeployed = true;
                                break;
                            case "F0":
                                status = "Gain High"; ;
                                AttenuatorDeployed = true;
                                break;
                        }

                        // CurrentATT is updated even for "NONE", so the display follows the clear
                        // as well as the deploy.
                        if (readState.button["CurrentATT"] != status)
                        {
                            readState.button["CurrentATT"] = status;
                            readState.FlagDirtyButton("CurrentATT");
                        }

                        // Attenuator text is published with a "soft" suffix, unlike the "hard"
                        // suffix of real faults, and a hard fault takes precedence over it.
                        if (AttenuatorDeployed && !_ampFaulted && readState.faults != status + "soft")
                        {
                            readState.faults = status + "soft";
                            readState.FlagDirtyFault(status + "soft");
                            System.Console.WriteLine("Deployed");
                            counter++;
                        }
                    }
                    break;


                case "^BN":

                    string[] bands = { "160m", "80m", "60m", "40m", "30m", "20m", "17m", "15m", "12m", "10m", "6m" };
                    // The two digits after "^BN" index the band list, so "^BN05" selects "20m";
                    // the order matches readState.list["Band"].
                    string band = bands[System.Convert.ToInt32(command.Substring(3))];

                    if (readState.dropdown["Band"] != band)
                    {
                        readState.dropdown["Band"] = band;
                        readState.FlagDirtyDropdown("Band");

                    }

                    break;
                case "^FC":

                    // The 100 ms window starts when SetSlider sends a fan speed, so a poll reply
                    // that predates the new setting cannot snap the slider back.
                    if (command.Length == 4)
                    {
                        //prevent tons of events while user is sliding the thing around
                        if (readState.slider["Fan Speed"] != command.Substring(3) && DateTime.Now - FanSpeedSet > TimeSpan.FromMilliseconds(100))
                        {
                            readState.slider["Fan Speed"] = command.Substring(3);
                            readState.FlagDirtySlider("Fan Speed");
                        }

                    }

                    break;
                case "^FS":

                    if (command.Length == 4)
                    {
                        if (readState.button["FANSPEED"] != command.Substring(3))
                        {
                            readState.button["FANSPEED"] = command.Substring(3);
                            readState.FlagDirtyButton("FANSPEED");
                        }

                    }

                    break;
                case "^FL":

                    ParseFaults(command);

                    break;
                case "^FT":
                    readState.button["TUNE"] = "0";
                    readState.FlagDirtyButton("TUNE");
                    break;
                case "^TB":

                    // The value starts at index 7; a shorter reply is ignored.
                    if (command.Length > 7)
                    {
                        string maxPower = command.Substring(7); //remove the selection index

                        // In bypass the maximum-power figure does not apply, so "N/A" is shown in
                        // its place.
                        if (readState.button["BYP"] != "0")
                        {
                            maxPower = "N/A";

                        }

                        if (readState.button["MaxPower"] != maxPower)
                        {
                            readState.button["MaxPower"] = maxPower;
                            readState.FlagDirtyButton("MaxPower");
                        }
                    }

                    break;
                case "^TP":

                    // Tuning status is shown only when one-button tune is enabled or power is
                    // flowing, and never while a fault or the attenuator owns the fault line. "1"
                    // shows "Is Tuning" and "0" restores "AMP ON".
                    if (command.Length == 4 && (OneButtonTune ||  Numeric.ToInt(readState.meter["Power"]) != 0) && !_ampFaulted && !AttenuatorDeployed)
                    {
                        if (command.Substring(3) == "1" && readState.faults != "Is Tuning")
                        {
                            readState.faults = "Is Tuning";
                            readState.FlagDirtyFault("Is Tuning");
                        }

                        else if (command.Substring(3) == "0" && readState.faults != "AMP ON")
                        {
                            readState.faults = "AMP ON";
                            readState.FlagDirtyFault("AMP ON");
                        }
                       
                    }
                    break;
                case "^OS":
                    
                    ParseOperateMode(command);
                    break;
                case "^TM":

                    // Temperature is three characters after "^TM", stored as text without
                    // conversion.
                    if (command.Length == 6)
                    {
                        readState.meter["Temp"] = command.Substring(3);
                        readState.FlagDirtyMeter("Temp");
                    }

                    break;
                case "^PC":

                    if (command.Length == 6 && command.StartsWith("^PC"))
                    {
                        if(readState.meter["Current"] != command.Substring(3))
                        {
                            readState.meter["Current"] = command.Substring(3);
                            readState.FlagDirtyMeter("Current");
                        }

                    }

                    break;
                case "^VM":
                    // Expects "^VMH" plus six characters and parses from index 5. For
                    // "^VMH052000", Substring(5) is "52000", 52000/1000 rounds to 52, and ×10
                    // gives 520.
                    if (command.Length == 10 && command.StartsWith("^VMH"))
                    {
                        double volts = Numeric.ToDouble(command.Substring(5));
                        volts = Math.Round((volts / 1000), 0) *10; //calc actual V
                        if (readState.meter["Voltage"] != volts.ToString())
                        {
                            readState.meter["Voltage"] = volts.ToString();
                            readState.FlagDirtyMeter("Voltage");
                        }

                    }

                    break;
                case "^SW":

                    // Three digits are read as tenths, so "^SW015" gives 1.5; with the power meter
                    // at 0 the reading is forced to 0.
                    if (command.Length == 6 && command.StartsWith("^SW"))
                    {
                        double swr = 0;

                        if (Numeric.ToInt(readState.meter["Power"]) == 0)
                            swr = 0;
                        else
                            swr = Math.Round(Convert.ToDouble(command.Substring(3)) / 10, 1);

                        if (readState.meter["SWR"] != swr.ToString())
                        {
                            readState.meter["SWR"] = swr.ToString();
                            readState.FlagDirtyMeter("SWR");
                        }

                    }
                    break;
                case "^PW":
                    // Either power query reply is accepted; the four characters after the query
                    // letter are stored as the power meter text.
                    if (command.Length == 8 && (command.StartsWith("^PWK") || command.StartsWith("^PWF")))
                    {
                        if (readState.meter["Power"] != command.Substring(4))
                        {
                            readState.meter["Power"] = command.Substring(4);
                            readState.FlagDirtyMeter("Power");
                        }

                    }

                    break;
                case "^ON":

                    // Power replies are ignored while a fault or the attenuator is active, so
                    // their status text is not replaced with "AMP ON" or "AMP OFF".
                    if (command.Length == 4 && !_ampFaulted && !AttenuatorDeployed)
                    {

                        if (readState.button["PWR"] != command.Substring(3))
                        {
                            readState.button["PWR"] = command.Substring(3);
                            readState.FlagDirtyButton("PWR");
                            readState.faults = (command.Substring(3) == "1" ? "AMP ON" : "AMP OFF");
                            readState.FlagDirtyFault((command.Substring(3) == "1" ? "AMP ON" : "AMP OFF"));
                           
                        }

                        // Closing here drops the link, so the next polling pass sees PWR "0" and
                        // takes the network reconnect path.
                        if(UseNetwork && FwVersion  >= 2.24 && command.Substring(3) == "0")
                        {
                            //the current firmware kills the port after you power down
                            NetworkStream.Close();
                            TcpClient.Close();
                        }
                      
                      
                    }
                    break;
                case "^XK":

                    // Numeric.ToBool converts the single flag digit; the result gates tuning
                    // status in the ^TP case.
                    if(command.Length ==4)
                        OneButtonTune = Numeric.ToBool(command.Substring(3));

                    break;

                case "^WL":

                    // This setting decides whether ShutDown may power the amp off in network mode.
                    if(command.Length == 4)
                        WolEnabled = Numeric.ToBool(command.Substring(3));

                    break;
                // Replies with no case, such as those to the identification or ^FT-style commands
                // outside ^FT itself, only produce a console line.
                default:
                    System.Console.WriteLine("Unknown Command Response: " + command);
                    break;
            }
        }
      
        /// <summary>
        /// Marks all of readState dirty so consumers refresh. It then starts the network listener
        /// (network mode only) and the polling thread, each only if no such thread exists yet.
        /// </summary>
        private void StartPolling()
        {
            // FlagAllDirty(false) runs before any reply is parsed, so consumers first redraw the
            // values held from connect.
            readState.FlagAllDirty(false); 
            Thread.Sleep(100);

            //start the network listening thread
            if (UseNetwork && NetworkListnerThread == null)
            {
                // The listener must be running before polling starts, otherwise the first network
                // replies would sit unread.
                NetworkListnerThread = new Thread(_networkDataReceived);
                NetworkListnerThread.Priority = ThreadPriority.Normal;
                NetworkListnerThread.IsBackground = true;
                NetworkListnerThread.Start();
                Thread.Sleep(50);

            }
            //start the polling
            if (_pollingThread == null)
            {
                // The thread reference is checked rather than isPolling, so a second Connect
                // reuses the thread that is already running.
                isPolling = true;
                _pollingThread = new Thread(PollingThread);
                _pollingThread.Priority = ThreadPriority.Normal;
                _pollingThread.IsBackground = true;
                _pollingThread.Start();
            }
        }
      
        /// <summary>
        /// Each pass runs one Poll when a reply has arrived, or after about 80 idle 50 ms waits
        /// (roughly 4 s) forces one anyway. It then checks power: on the first pass that sees PWR
        /// off, it clears the state and, in network mode, drops the socket. Afterwards it waits up
        /// to 2 s and re-queries power, reconnecting first in network mode.
        /// </summary>
        private void PollingThread()
        {
            int sinceRecevd = 0;
            bool running = true;
            bool pwrDirty = false;
            while (running)
            {
                isPolling = true;

                // Reply-paced polling: Poll is not called again until a receiver sets dataRecvd,
                // so queries do not pile up faster than the amp answers.
                if (dataRecvd)
                {
                    sinceRecevd = 0;
                    dataRecvd = false;
                    try
                    {
                        Poll();
                    }
                    catch (UnauthorizedAccessException unex)
                    {

                    }
                    catch (AccessViolationException avex)
                    {

                    }
                    catch (Exception ex)
                    {

                    }
                }
                else
                {
                    // Timeout fallback: after 81 empty 50 ms checks the gate is forced open, so a
                    // lost reply cannot stop polling for good.
                    if (sinceRecevd > 80)
                    {
                        sinceRecevd = 0;
                        dataRecvd = true;
                    }
                    else
                    {
                        sinceRecevd++;
                        Thread.Sleep(50);
                    }
                }

                //make sure the amp is still on if it isnt request it again!
                if (!Numeric.ToBool(readState.button["PWR"]) && !pwrDirty && !isTurningOn)
                {
                    // pwrDirty makes this clearing happen once per power-off; it is reset when a
                    // later pass sees PWR on. isTurningOn skips it while SetButton is powering up.
                    lock (_SerialPortLock)
                    {
                        ClearAndFlagAmpState();
                        readState.faults = "AMP OFF";
                        readState.FlagDirtyFault("AMP OFF");
                        pwrDirty = true;

                        // The socket is discarded here, so later sends become no-ops until the
                        // reconnect below creates a new client.
                        if (UseNetwork)
                        {
                            try
                            {
                                TcpClient.Close();
                            }
                            catch
                            {

                            }

                            TcpClient = null;
                            NetworkStream = null;
                        }
                    }
                }

                else
                    pwrDirty = !Numeric.ToBool(readState.button["PWR"]);

                // The thread leaves only at the end of a pass, after the power handling below has
                // run once more.
                running = isRunning;

                //if the amp is not on, just retry turning it on
                int timeout = 0;
                // Waits up to 20 × 100 ms for a reply to set PWR back on before re-querying; the
                // wait ends early on stop or during power-up.
                while (!Numeric.ToBool(readState.button["PWR"]) && isRunning && timeout < 20 &&!isTurningOn)
                {
                    timeout++;
                    Thread.Sleep(100);
                }

                if (!Numeric.ToBool(readState.button["PWR"]))
                {
                    if (!UseNetwork)
                    {
                       lock(_SerialPortLock)
                       {
                            // In serial mode only the power state is queried; it does not send a
                            // power-on command.
                            SendToAmp("^ON;");
                       }

                        
                    }
                    else if (UseNetwork && !isTurningOn)
                    {
                        Console.WriteLine("In polling: " + isTurningOn.ToString());
                        bool connected = false;

                        try
                        {
                            // The old client is replaced before each attempt, so every retry
                            // starts from a fresh socket.
                            TcpClient?.Close();
                            TcpClient = null;
                            TcpClient = new TcpClient();
                            // Waits at most 5 one-second pings; for a non-local address PingAmp is
                            // always false, so all 5 seconds pass.
                            WaitForPing(IpAddress, 5);
                            IAsyncResult async = TcpClient.BeginConnect(IpAddress, IpPort, null, null);

                            // The connect wait is shorter here (3 s local, 7 s remote) than in
                            // ConnectNetwork, because this path repeats on every powerless pass.
                            connected = async.AsyncWaitHandle.WaitOne(IsIpLocal ? 3000 : 7000);
                        }

                        catch
                        {

                        }

                        try
                        {
                            // Rechecks isTurningOn because SetButton may have started its own
                            // power-up during the wait.
                            if (connected && TcpClient.Connected && !isTurningOn)
                            {
                                NetworkStream = TcpClient.GetStream();
                                SendToAmp("^ON;");
                            }

                        }
                        catch
                        {

                        }

                        Console.WriteLine("Done");
                    }

                }

            }
        }

        /// <summary>
        /// Sends one group of queries per call, selected by iPoll. Case 0 runs only once; after
        /// case 4 the default resets iPoll to 0 and the increment makes it 1, so the sequence is
        /// 0,1,2,3,4,default,1,2,3,4,default…
        /// </summary>
        private void Poll()
        {
            switch (iPoll)
            {
                // The first pass only asserts power on and opens the gate for the next pass,
                // sending nothing to the amp.
                case 0:
                    readState.button["PWR"] = "1";
                    readState.FlagDirtyButton("PWR");
                    dataRecvd = true;
                    break;
                // The power query appears in every group so the power meter updates on each cycle;
                // the others rotate. With a 50 ms sleep per send, a group of 8 takes at least 400
                // ms.
                case 1:
                    SendToAmp("^BT;");

                    // Firmware 2.0 and later answer ^PWK, earlier firmware ^PWF; ParseCommand
                    // accepts both.
                    if(FwVersion >= 2.0)
                        SendToAmp("^PWK;");
                    else
                        SendToAmp("^PWF;");

                    SendToAmp("^SW;");
                    SendToAmp("^TP;");
                    SendToAmp("^XK;");
                    break;
                // Queries the operate mode, power state, antenna, max power and fan mode.
                case 2:
                    
                    if (FwVersion >= 2.0)
                        SendToAmp("^PWK;");
                    else
                        SendToAmp("^PWF;");

                    SendToAmp("^OS;");
                    SendToAmp("^ON;");
                    SendToAmp("^AN;");

                    SendToAmp("^TB;");
                    SendToAmp("^FS;");
                    break;
                // Queries faults, temperature, bypass, ATU, fan level and SWR.
                case 3:
                    if (FwVersion >= 2.0)
                        SendToAmp("^PWK;");
                    else
                        SendToAmp("^PWF;");

                    SendToAmp("^FL;");
                    SendToAmp("^TM;");
                    SendToAmp("^AI;");
                    SendToAmp("^AM;");
                    SendToAmp("^FC;");
                    SendToAmp("^SW;");

                    break;

                // Queries band, voltage, current, attenuator reason and status, wake setting, and
                // the two stored function-key commands.
                case 4:
                    if (FwVersion >= 2.0)
                        SendToAmp("^PWK;");
                    else
                        SendToAmp("^PWF;");

                    SendToAmp("^BN;");
                    SendToAmp("^VMH;");
                    SendToAmp("^PC;");
                    SendToAmp("^AD;");
                    SendToAmp("^AS;");
                    SendToAmp("^WL;");
                    SendToAmp("^PF1;");
                    SendToAmp("^PF2;");
                    break;
                // An idle step between cycles: it releases the gate so the next call starts the
                // cycle again without waiting for a reply.
                default:
                    dataRecvd = true;
                    iPoll = 0;
                    break;

            }

            iPoll++;
        }


        /// <summary>
        /// Maps the fault code after "^FL" to display text. "00" only manages the no-fault status;
        /// any other code sets _ampFaulted, forces the OPER/STBY buttons to standby, and publishes
        /// the text with a "hard" suffix.
        /// </summary>
        private void ParseFaults(string data)
        {

            string tempFaults = "";
            if (data.Length > 0 && data.StartsWith("^FL"))
            {
                tempFaults = data;
                // TrimStart strips the leading characters one set at a time, so "^FL20" leaves
                // "20".
                data = data.TrimStart('^').TrimStart('F').TrimStart('L');

                switch (data)
                {
                    // The no-fault path returns early and never reaches the hard-fault block
                    // below.
                    case "00":
                        _ampFaulted = false;

                        // When the attenuator is active its "soft" message is already showing, so
                        // it is left in place.
                        if (AttenuatorDeployed)
                        {
                            //let the attenuator status do the display!
                            return;

                        }
                        else
                        {

                            //dont send a hsoft amp on if we are tuneing!
                            if (readState.button["TUNE"] == "1" && readState.faults != "Is Tuning")
                            {
                                //if we are tuning and we think the power is on but it is now off!
                                readState.faults = "Need Tune Power...";
                                readState.FlagDirtyFault("Need Tune Power...");
                                return;
                            }
                            else if (readState.faults != "Is Tuning" && readState.faults != "AMP ON")
                            {
                                data = "AMP ON";
                                _ampFaulted = false;
                                _comErrCount = 0;
                                readState.faults = data;
                                readState.FlagDirtyFault(data);

                            }
                        }
                        return; //we dont need to parse data further
                    case "20":
                        data = "HI CURR";
                        _ampFaulted = true;
                        break;
                    case "10":
                        data = "WatchDogTimer";
                        _ampFaulted = true;
                        break;
                    case "40":
                        data = "TEMP HI";
                        _ampFaulted = true;
                        break;
                    case "60":
                        data = "INPUT HIGH";
                        _ampFaulted = true;
                        break;
                    case "61":
                        data = "GAIN LOW";
                        _ampFaulted = true;
                        break;
                    case "70":
                        data = "FREQ N/A";
                        _ampFaulted = true;
                        break;
                    case "80":
                        data = "5V ERR";
                        _ampFaulted = true;
                        break;
                    case "81":
                        data = "5V ERR";
                        _ampFaulted = true;
                        break;
                    case "82":
                        data = "10V ERR";
                        _ampFaulted = true;
                        break;
                    case "83":
                        data = "12V ERR";
                        _ampFaulted = true;
                        break;
                    case "84":
                        data = "-12V ERR";
                        _ampFaulted = true;
                        break;
                    case "85":
                        data = "5V / 400V ERR";
                        _ampFaulted = true;
                        break;
                    case "90":
                        data = "REFL HIGH";
                        _ampFaulted = true;
                        break;
                    case "91":
                        data = "SWR HIGH";
                        _ampFaulted = true;
                        break;
                    case "92":
                        data = "NO MATCH";
                        _ampFaulted = true;
                        break;
                    case "B0":
                        data = "HIGH DISS";
                        _ampFaulted = true;
                        break;
                    case "C0":
                        data = "FWD PWR HIGH";
                        _ampFaulted = true;
                        break;
                    case "C1":
                        data = "FWD PWR ATU";
                        _ampFaulted = true;
                        break;
                    case "F0":
                        data = "GAIN - HIGH";
                        _ampFaulted = true;
                        break;
                    // An unrecognised code is treated as a fault and also powers the amp off with
                    // ^ON0.
                    default:
                        _ampFaulted = true;
                        data = "UNKNOWN!";
                        SendToAmp("^ON0;");
                        break;
                }

            }
            else if (data.Length > 0)
            {

            }

            // A hard fault puts the amp in standby in readState; the fault text is only
            // republished when it changed.
            if (_ampFaulted)
            {
                readState.button["OPER"] = "0";
                readState.button["STBY"] = "1";

                readState.FlagDirtyButton("OPER");
                readState.FlagDirtyButton("STBY");
                if (readState.faults != data + "hard")
                {
                    readState.faults = data + "hard";
                    readState.FlagDirtyFault(data + "hard");
                }

            }

        }

        /// <summary>
        /// Interprets "^OS1" as operate and "^OS0" as standby, keeping the two buttons mutually
        /// exclusive and flagging them only when either differs; any other value raises a bug flag
        /// and returns false.
        /// </summary>
        private bool ParseOperateMode(string data)
        {
            if (data.Length > 0 && data.StartsWith("^OS"))
            {
                // Strips the leading characters, leaving just the mode digit for comparison.
                data = data.TrimStart('^').TrimStart('O').TrimStart('S');
                if (data == "1")
                {
                    if (readState.button["OPER"] != "1" || readState.button["STBY"] != "0")
                    {
                        readState.button["OPER"] = "1";
                        readState.FlagDirtyButton("OPER");
                        readState.button["STBY"] = "0";
                        readState.FlagDirtyButton("STBY");
                    }

                    return true;
                }
                else if (data == "0")
                {
                    if (readState.button["STBY"] != "1" || readState.button["OPER"] != "0")
                    {
                        readState.button["OPER"] = "0";
                        readState.FlagDirtyButton("OPER");
                        readState.button["STBY"] = "1";
                        readState.FlagDirtyButton("STBY");
                    }

                    return true;
                }
                else
                {
                    // Reached for a mode other than 0 or 1; the buttons keep their old state.
                    readState.FlagDirtyBug("Problem reading from KPA1500.");
                }
            }

            return false;
        }

        /// <summary>
        /// Converts hertz to whole kHz by integer division and zero-pads to five digits: "14074000"
        /// becomes "^FR14074;", and "7074000" becomes "^FR07074;".
        /// </summary>
        private void SetFrequency(string hertz)
        {

            lock (_SerialPortLock)
            {

                // Convert.ToInt32 throws on non-numeric or oversized text, and nothing here
                // catches it.
                int khz = (Convert.ToInt32(hertz) / 1000);

                SendToAmp("^FR" + khz.ToString().PadLeft(5, '0') + ";");
            }
        }

        /// <summary>
        /// Sends the command for one named button. Most buttons also update readState directly. It
        /// returns true so the monitor copies the requested value, except for PWR, which returns
        /// false and waits for polling to confirm.
        /// </summary>
        private bool SetButton(string name, string value)
        {
            // The whole action runs under the send lock, so polling queries cannot interleave with
            // multi-step sequences such as fault clear followed by mode change.
            lock (_SerialPortLock)
            {
                try
                {
                    switch (name)
                    {

                        case "ANT1":
                            SendToAmp("^AN1;");
                            break;
                        case "ANT2":
                            SendToAmp("^AN2;");
                            break;
                        // Inverted to match the amp: a true BYP request sends "in line = 0".
                        case "BYP":
                            if (Numeric.ToBool(value))
                                SendToAmp("^AI0;");
                            else
                                SendToAmp("^AI1;");
                            break;
                        case "ATU":
                            if (Numeric.ToBool(value))
                                SendToAmp("^AMI;");
                            else
                                SendToAmp("^AMB;");
                            break;
                        // A pending fault is cleared first, because the amp stays faulted until
                        // ^FLC is sent; the 200 ms pause gives it time before the mode command.
                        case "OPER":

                            if (_ampFaulted)
                            {
                                SendToAmp("^FLC;");
                                //clear lcd on amp, remove attenuator?? 
                                _ampFaulted = false;
                                Thread.Sleep(200);
                                if (Numeric.ToBool(readState.button["FAULT"]))
                                {
                                    readState.button["FAULT"] = "0";
                                    readState.FlagDirtyButton("FAULT");
                                }

                            }

                            // The value is sent as-is, so it must be "0" or "1"; STBY is set to
                            // its inverse.
                            SendToAmp("^OS" + value + ";");
                            readState.button["OPER"] = value;
                            readState.button["STBY"] = Numeric.FromBool(!Numeric.ToBool(value)).ToString();
                            readState.FlagDirtyButton("OPER");
                            readState.FlagDirtyButton("STBY");
                            break;
                        // Mirror of OPER: standby "1" sends operate 0, and standby "0" sends
                        // operate 1.
                        case "STBY":
                            if (_ampFaulted)
                            {
                                SendToAmp("^FLC;");
                                //clear lcd on amp, remove attenuator?? 
                                Thread.Sleep(200);
                                _ampFaulted = false;
                                if (Numeric.ToBool(readState.button["FAULT"]))
                                {
                                    readState.button["FAULT"] = "0";
                                    readState.FlagDirtyButton("FAULT");
                                }

                            }

                            if (value == "1")
                                SendToAmp("^OS0;");
                            else
                                SendToAmp("^OS1;");
                            readState.button["OPER"] = Numeric.FromBool(!Numeric.ToBool(value)).ToString();
                            readState.button["STBY"] = value;
                            readState.FlagDirtyButton("OPER");
                            readState.FlagDirtyButton("STBY");
                            break;
                        // "1" sends ^FT and any other value sends ^FE; a later ^FT reply from
                        // polling resets TUNE to "0".
                        case "TUNE":

                            if (value == "1")
                            {
                                SendToAmp("^FT;");
                                readState.button["TUNE"] = "1";
                                readState.FlagDirtyButton("TUNE");
                            }
                            else
                            {
                                SendToAmp("^FE;");
                                readState.button["TUNE"] = "0";
                                readState.FlagDirtyButton("TUNE");
                            }
                            break;
                        case "FAULT":
                            //read only
                            break;

                        // Has an effect only while faulted: it clears the fault and goes straight
                        // to operate in one send.
                        case "CLEAR":

                            if (_ampFaulted)
                            {
                                SendToAmp("^FLC;^OS1;");

                                readState.button["OPER"] = "1";
                                readState.button["STBY"] = "0";
                                readState.FlagDirtyButton("OPER");
                                readState.FlagDirtyButton("STBY");
                                if (readState.faults != "AMP ON")
                                {
                                    readState.faults = "AMP ON";
                                    readState.FlagDirtyFault("AMP ON");
                                }

                                _ampFaulted = false;
                            }

                            break;
                        // Serial power-on probes the port like CheckComViaComPort before sending
                        // ^ON1; power-off goes through ShutDown. Both branches return false so
                        // readState waits for the amp's reply.
                        case "PWR":
                            if (!UseNetwork)
                            {
                               
                                if (value == "1")
                                {
                                    int timeout = 0;
                                    _com.ReadAllBytes(); //flush the port
                                    // Up to 21 probes of 200 ms; only a ';' in a reply proves the
                                    // amp's control link is alive.
                                    string data = _com.SendAndRead(";", 200);
                                    while (!data.Contains(";") && timeout < 20)
                                    {
                                        Thread.Sleep(10);
                                        data = _com.SendAndRead(";", 200);
                                        timeout++;
                                    }

                                    // On failure the message stays up for up to 3 s, or less if
                                    // the driver stops.
                                    if (timeout < 20)
                                        SendToAmp("^ON1;");
                                    else
                                    {
                                        readState.faults = "Failed to Turn Amp On...";
                                        readState.FlagDirtyFault("Failed to Turn Amp On...");
                                        for (int i = 3; i > 0 && isRunning; i--)
                                        {
                                            Thread.Sleep(1000);
                                        }
                                    }
                                        
                                }
              
                                else
                                    ShutDown();

                                return false;
                            }
                            else
                            {
                                // Network power-on reconnects from scratch: it marks the state as
                                // turning on, drops the old socket, sends wake packets, waits for
                                // ping, then connects and queries power.
                                if (value == "1")
                                {
                                    // Set first so the polling thread leaves power handling and
                                    // reconnects to this sequence until it finishes.
                                    isTurningOn = true;
                                    ClearAndFlagAmpState();
                                    readState.faults = "Turning Amp On...";
                                    readState.FlagDirtyFault("Turning Amp On...");
                                    // Pumps the UI message queue so the "Turning Amp On..." text
                                    // can appear during the blocking waits below.
                                    System.Windows.Forms.Application.DoEvents();
                                    Thread.Sleep(200);
                                    try
                                    {
                                        TcpClient.Close();
                                    }
                                    catch
                                    {

                                    }
                                    Thread.Sleep(100);

                                    // The packet needs the MAC that the registry holds from an
                                    // earlier successful connect; without it no wake is sent.
                                    WakeAmpUp();
                                    if (IsIpLocal)
                                        WaitForPing(IpAddress, 20);
                                    TcpClient = null;
                                    TcpClient = new TcpClient();


                                    IAsyncResult async = TcpClient.BeginConnect(IpAddress, IpPort, null, null);

                                    // On success the poll gate is opened so polling resumes
                                    // immediately on the new stream.
                                    if (async.AsyncWaitHandle.WaitOne(IsIpLocal ? 5000 : 20000, true) && TcpClient.Connected)
                                    {
                                        NetworkStream = TcpClient.GetStream();
                                        Thread.Sleep(100);
                                        SendToAmp("^ON;");
                                        dataRecvd = true;
                                    }
                                    else
                                    {

                                        // On failure the socket is dropped entirely, and the
                                        // polling thread's reconnect path retries later.
                                        readState.faults = "Failed to Turn Amp On...";
                                        readState.FlagDirtyFault("Failed to Turn Amp On...");
                                        for (int i = 3; i > 0 && isRunning; i--)
                                        {
                                            Thread.Sleep(1000);
                                        }

                                        NetworkStream?.Close();
                                        TcpClient?.Close();
                                        NetworkStream = null;
                                        TcpClient = null;
                                    }

                                }

                                else
                                {
                                    ShutDown();
                                }
                                
                                // Cleared on both outcomes; otherwise polling would skip power
                                // handling permanently.
                                isTurningOn = false;

                                return false;
                            }
                        // Sends whatever the amp last reported for the key, with commas already
                        // turned into ';' separators; before the first ^PF1 reply this is an empty
                        // send.
                        case "PF1":
                            SendToAmp(PF1Command);

                            break;
                        case "PF2":
                            SendToAmp(PF2Command);
                            break;

                    }
                }
                catch (Exception ex)
                {

                }

            }

          

            // Also returned after a caught exception, so a failed send is still mirrored into
            // readState by the monitor.
            return true;
        }

        /// <summary>
        /// Powers the amp off and zeroes the power, mode, voltage and temperature displays. It
        /// shows a 3-2-1 countdown in the fault text, then drops the network connection. In network
        /// mode this is allowed only while wake-on-LAN is enabled.
        /// </summary>
        private void ShutDown()
        {
            // Without wake-on-LAN a networked amp could not be powered back on from here, so off
            // is refused and a dialog explains why.
            if(UseNetwork && WolEnabled || !UseNetwork)
            {
                Thread.Sleep(500);
                SendToAmp("^ON0;");
                readState.button["PWR"] = "0";
                readState.FlagDirtyButton("PWR");
                readState.button["OPER"] = "0";
                readState.FlagDirtyButton("OPER");
                readState.button["STBY"] = "0";
                readState.FlagDirtyButton("STBY");
                readState.meter["Voltage"] = "0";
                readState.FlagDirtyMeter("Voltage");
                readState.meter["Temp"] = "0";
                readState.FlagDirtyMeter("Temp");

                // Each countdown step waits a second; stopping the driver cuts it short.
                for (int i = 3; i > 0 && isRunning; i--)
                {
                    readState.FlagDirtyFault("Turning Off " +  i.ToString());
                    Thread.Sleep(1000);
                }
                readState.faults = "AMP OFF";
                readState.FlagDirtyFault("AMP OFF");

                // The socket is closed right away, because the amp drops the link once powered
                // down.
                if (UseNetwork)
                {
                    NetworkStream?.Close();
                    TcpClient.Close();
                    NetworkStream = null;
                    TcpClient = null;
                }


            }

            else
            {
                // A fresh TopMost owner form keeps the dialog above other windows while the worker
                // thread blocks.
                System.Windows.Forms.MessageBox.Show(new System.Windows.Forms.Form() { TopMost = true },
                    "Power Button is Disabled because Wake on Lan is Disabled" ,
                    System.Windows.Forms.Application.ProductName, System.Windows.Forms.MessageBoxButtons.OK, 
                    System.Windows.Forms.MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Converts the band name to its position in the same list ParseCommand uses and sends it
        /// zero-padded to two digits; "20m" becomes "^BN05;". The result is always true.
        /// </summary>
        private bool SetDropdown(string name, string value)
        {
            lock (_SerialPortLock)
            {
                switch (name)
                {
                    case "Band":
                        string[] bandList = { "160m", "80m", "60m", "40m", "30m", "20m", "17m", "15m", "12m", "10m", "6m" };
                        int itemIndex = Array.FindIndex(bandList, n => n.Equals(value));
                        SendToAmp("^BN" + itemIndex.ToString().PadLeft(2, '0') + ";");
                        break;
                }

            }

          

            return true;

        }

        /// <summary>
        /// Only "Fan Speed" is supported; other names return false, so the monitor does not copy
        /// them into readState.
        /// </summary>
        private bool SetSlider(string name, string value)
        {
            lock (_SerialPortLock)
            {
                switch (name)
                {

                    case "Fan Speed":
                        // Only the first character of the value is sent, which covers the 0–5
                        // range; "3" becomes "^FC3;".
                        SendToAmp("^FC" + value[0] + ";");
                        // Timestamp read by the ^FC parser to ignore poll replies for 100 ms after
                        // a change.
                        FanSpeedSet = DateTime.Now;
                        break;
                    default:
                        return false;
                }
            }

          

            return true;
        }

        /// <summary>
        /// Fault bookkeeping shared by ParseCommand, ParseFaults and SetButton; _ampFaulted decides
        /// whether soft messages and power status may replace the fault text.
        /// </summary>
        int _comErrCount = 0;
        bool _ampFaulted = false;
        string _lastFault = "";
        /// <summary>
        /// True only while SetButton's network power-on sequence runs; the polling thread reads it
        /// to skip its own power handling.
        /// </summary>
        volatile bool isTurningOn = false;
        DateTime FanSpeedSet = DateTime.Now;
        /// <summary>
        /// Sends one command over the active transport under the lock, then sleeps 50 ms outside
        /// the lock so consecutive commands are spaced. A failure while power is shown on raises a
        /// single lost-connection dialog.
        /// </summary>
        private void SendToAmp(string _data)
        {
            // Re-entrant: SetButton and the polling thread already hold this lock when they call
            // in.
            lock (_SerialPortLock)
            {
                try
                {
                    if (UseNetwork)
                    {
                        TcpClient?.Client.Send(Encoding.UTF8.GetBytes(_data));
                    }

                    else
                        _com.Send(_data);


                }
                catch (Exception)
                {
                    // error_shown is never reset here, so the dialog appears at most once per
                    // driver instance.
                    if (error_shown == false && readState.button["PWR"] == "1")
                    {
                        System.Windows.Forms.MessageBox.Show(new System.Windows.Forms.Form() { TopMost = true },
                            "Lost Connection with KPA 1500\r\n\r\nTry Disconnecting and Reconnecting.", 
                            "KPA1500", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                        error_shown = true;
                    }

                }
            }
            // The pacing sleep applies to every send, including failed ones and the no-op sends
            // made while TcpClient is null.
            Thread.Sleep(50);
        }

        /// <summary>
        /// Latches once the lost-connection dialog has been shown.
        /// </summary>
        bool error_shown = false;

        /// <summary>
        /// Blocking request/response used only during identification. On the network path it sends,
        /// polls every 50 ms for up to 20 tries (about 1 s), then returns the text before the first
        /// ';', or "" on timeout. The serial path delegates to ComPort.SendAndReadTo.
        /// </summary>
        private string SendAndReadToAmp(string _data)
        {

            if (UseNetwork)
            {
                byte[] temp = new byte[128];
                TcpClient.Client.Send(Encoding.UTF8.GetBytes(_data));

                int attempts = 0;

                // Only the arrival of the first bytes is awaited; a reply split across packets is
                // cut at whatever had arrived.
                while (!NetworkStream.DataAvailable && attempts < 20)
                {
                    attempts++;
                    Thread.Sleep(50);
                }

                if (attempts < 20)
                {
                    // Reads into a 128-byte buffer that is new for each call, so bytes from older
                    // replies cannot leak in.
                    NetworkStream.Read(temp, 0, TcpClient.Available);
                    UTF8Encoding convert = new UTF8Encoding();
                    // Decodes the whole buffer, but splitting on ';' keeps only the first reply,
                    // for example "^ON1" out of "^ON1;".
                    return convert.GetString(temp).Split(';')[0];
                }

                else
                    return "";
            }

            else
                return _com.SendAndReadTo(_data, ";");
        }
        //attempt to wake the amp up
        private void WakeAmpUp()
        {
            // Reads the MAC saved by the connect handshake. A missing key or value throws inside
            // the try below, and then no packet is sent.
            RegistryKey kpaKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\KPA1500");

            string macAddr = "";
            try
            {
                // The pattern requires six uppercase hex pairs separated by ':' or '-'; lowercase
                // or unseparated text skips waking.
                macAddr = kpaKey.GetValue("MacAddress").ToString();
                //check for a valid mac address
                Regex check = new Regex("^([0-9A-F]{2}[:-]){5}([0-9A-F]{2})$");

                if (!check.IsMatch(macAddr))
                    return;

                // Separators are removed, leaving 12 hex digits that are parsed two at a time
                // below.
                macAddr = macAddr.Replace(":", "").Replace("-", "");

            }
            catch
            {
                return;
            }

            WOLClass client = new WOLClass();
            client.DontFragment = false;

            string bcast = "";
            bool found = false;


            // For a local amp the packet is broadcast on the adapter whose address shares the
            // amp's first three octets. If no adapter matches, it goes to the limited broadcast
            // address 255.255.255.255. A remote amp gets the packet sent to its resolved address
            // instead.
            if (IsIpLocal)
            {
                foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (found == true)
                        break;

                    if (adapter.Supports(NetworkInterfaceComponent.IPv4))
                    {

                        foreach (UnicastIPAddressInformation ip in adapter.GetIPProperties().UnicastAddresses)
                        {
                            // Only IPv4 addresses have a mask from which a broadcast address can
                            // be derived.
                            if (ip.Address.AddressFamily != AddressFamily.InterNetwork)
                                continue;

                            IPAddress broadcast;
                            // set the broadcast address
                            IPAddress subnetMask = ip.IPv4Mask;

                            byte[] broadcastBytes = new byte[4];
                            byte[] ipBytes = ip.Address.GetAddressBytes();
                            byte[] maskBytes = subnetMask.GetAddressBytes();

                            // Both values come from the same byte order, so the bitwise result
                            // converts back correctly whatever the machine's endianness.
                            int ipInt = BitConverter.ToInt32(ipBytes, 0);
                            int maskInt = BitConverter.ToInt32(maskBytes, 0);

                            int broadcastInt = ipInt | ~maskInt;

                            broadcast = new IPAddress(BitConverter.GetBytes(broadcastInt));

                            bcast = broadcast.ToString();

                            string[] parts = this.IpAddress.Split('.');
                            string[] compare = ip.Address.ToString().Split('.');

                            // Only the first three octets are compared, so a match means the same
                            // /24 prefix regardless of the adapter's actual mask.
                            if (parts[0] == compare[0] && parts[1] == compare[1] && parts[2] == compare[2])
                            {
                                found = true;

                                break;
                            }
                        }
                    }

                }

                // Connecting the UDP client fixes the destination so that Send can be used without
                // an endpoint; the packet goes to IpPort.
                client.Connect((found == true ? bcast : "255.255.255.255"), IpPort);

            }

            else
            {

                // Name resolution throws for an unknown host, and the first resolved address is
                // used.
                IPAddress[] add = Dns.GetHostAddresses(IpAddress);

                client.Connect(add[0].ToString(), IpPort);
            }
             kpaKey.Close();

            client.SetClientToBrodcastMode();


            //add the packets
            int j = 0;
            // Standard wake-on-LAN magic packet: 6 bytes of 0xFF, then the 6-byte MAC repeated 16
            // times, 102 bytes in total.
            byte[] p = new byte[17 * 6];
            for (int i = 0; i < 6; i++)
                p[j++] = 0xFF;
            // k walks the 12 hex digits two at a time and is restarted for every copy of the MAC.
            for (int i = 0; i < 16; i++)
            {
                int k = 0;
                for (int j2 = 0; j2 < 6; j2++)
                {
                    p[j++] = byte.Parse(macAddr.Substring(k, 2), NumberStyles.HexNumber);
                    k += 2;
                }
            }

            // Three identical sends, because UDP gives no delivery guarantee.
            for (int i = 0; i < 3; i++)
                client?.Send(p, p.Length);

            Thread.Sleep(500);

            if (client == null)
                return;

            client.Close();

        }

        /// <summary>
        /// Pings the address stored under "IpAddress" in the same registry key every 250 ms, for up
        /// to 60 tries (15 s) or until the driver stops. After the fourth failed ping it shows a
        /// waiting message.
        /// </summary>
        private void WaitForIPAddress()
        {
            RegistryKey kpaKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\KPA1500");

            int attempts = 0;
            while ((!PingAmp(kpaKey.GetValue("IpAddress").ToString())) && attempts < 60 && isRunning)
            {
                // The message is delayed until about 0.75 s of failures, so a quick reply never
                // flashes it.
                if (attempts == 3)
                {
                    readState.faults = "Waiting for IP Address...";
                    readState.FlagDirtyFault("Waiting for IP Address...");
                }

                Thread.Sleep(250);
                attempts++;
            }

            kpaKey.Close();
        }

        /// <summary>
        /// Pings about once per second until a reply arrives or _timeToWait tries are used up; true
        /// means a reply came before the count ran out.
        /// </summary>
        private bool WaitForPing(string address, int _timeToWait)
        {
            while (!PingAmp(address) && _timeToWait > 0)
            {
                Thread.Sleep(1000);
                _timeToWait--;
            }

            return (_timeToWait > 0);

        }
        /// <summary>
        /// Pings with a 25 ms timeout, but only for local addresses; for any other address it
        /// returns false without sending.
        /// </summary>
        private bool PingAmp(string address)
        {
            if (IsIpLocal)
            {
                Ping pingSender = new Ping();

                // The short timeout suits a LAN; replies slower than 25 ms count as failures and
                // are retried by WaitForPing.
                PingReply reply = pingSender.Send(address, 25);
                return (reply.Status == IPStatus.Success);
            }

            else
                return false;
        }

        /// <summary>
        /// Accepts only dotted IPv4 text with four parts in 0–255 that also matches one of the
        /// three private-range patterns below; anything else, including host names, is treated as
        /// non-local.
        /// </summary>
        private bool _IsIPLocal(string _address)
        {

            // Host names and IPv6 text fail here because they do not split into exactly four
            // dotted parts.
            string[] temp = _address.Split('.');
            if (temp.Length != 4)
                return false;

            foreach (string part in temp)
            {
                try
                {
                    int iPart = Convert.ToInt32(part);
                    // Convert.ToInt32 throws on non-numeric parts, and the catch below turns that
                    // into false.
                    if (iPart < 0 || iPart > 255)
                        return false;
                }
                catch
                {
                    return false;
                }
            }

            string ip = "^192\\.(1(6[0-8]))\\.([0-9]|[1-9][0-9]|1([0-9][0-9])|2([0-4][0-9]|5[0-5]))\\.([0-9]|[1-9][0-9]|1([0-9][0-9])|2([0-4][0-9]|5[0-5]))$";

            Regex check = new Regex(ip);


            if (check.IsMatch(_address))
                return true;

            // This pattern is not anchored, so it can match a 172.16–172.31 address inside a
            // longer string; the four-part check above limits what reaches it.
            ip = @"(172)\.(1[6-9]|2[0-9]|3[0-1])(\.([2][0-5][0-5]|[1][0-9][0-9]|[1-9][0-9]|[0-9])){2}";
            check = new Regex(ip);

            if (check.IsMatch(_address))
                return true;

            // Covers the whole 10.x.x.x range, with each later octet limited to 0–255.
            ip = "^10\\.([0-9]|[1-9][0-9]|1([0-9][0-9])|2([0-4][0-9]|5[0-5]))\\.([0-9]|[1-9][0-9]|1([0-9][0-9])|2([0-4][0-9]|5[0-5]))\\.([0-9]|[1-9][0-9]|1([0-9][0-9])|2([0-4][0-9]|5[0-5]))$";
            check = new Regex(ip);

            if (check.IsMatch(_address))
                return true;

            return false;
        }

        /// <summary>
        /// UdpClient that can switch its socket to broadcast mode, which sending to a broadcast
        /// address requires.
        /// </summary>
        public class WOLClass : UdpClient
        {
            public WOLClass()
            {
            }

            /// <summary>
            /// Active is true only after Connect, so this must be called after the client is
            /// connected; otherwise it does nothing.
            /// </summary>
            public void SetClientToBrodcastMode()
            {
                if (Active)
                    Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
            }
        }
    }
}
