/*
 * Wraps an amplifier driver object and carries data between it and callers through two AmpState
 * objects that the driver is given at construction. Callers request actions such as connecting,
 * disconnecting or changing a control by flagging writeState. A background thread polls readState
 * every 10 ms and, under readState.multiThreadLock, raises one event per dirty category and item
 * before clearing the flags. The constructor loads the driver and starts that thread. After that,
 * Connect or ConnectAndWait must run before Set* calls are useful, because Set* only accepts names
 * already present in readState. Close or Dispose then stops the thread.
 */
using System;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using IXVALIN.Drivers.Amps.Elecraft;

namespace IXVALIN
{
    /// <summary>
    /// Class to communicate with amplifiers.
    /// </summary>
    public class Amplifier : IDisposable
    {
        #region Enums
        /// <summary>
        /// Driver selector passed to the constructor and Find; LoadDriver only handles KPA500 and
        /// KPA1500, so ACOM2000 makes the constructor throw.
        /// </summary>
        public enum Drivers
        {
            KPA500  = 500,
            KPA1500 = 501,
            ACOM2000 = 2000,
        }
        #endregion

        #region Variables
        // Non-Public
        bool _disposed = false;
        /// <summary>
        /// Loop flag for the monitor thread; Close and Dispose clear it, and the thread exits after
        /// its current pass and sleep.
        /// </summary>
        bool isRunning = false;
        int responseWaitTimeout = 100;
        /// <summary>
        /// Held only as an object and checked for null; it is the driver created by LoadDriver.
        /// </summary>
        object _amp = null;
        /// <summary>
        /// Stays null when the network is used, so code touching it must check for null first.
        /// </summary>
        ComPort _com = null;
        Thread _monitorForDirtyDataThread = null;
        /// <summary>
        /// States reported by the driver: the monitor thread reads this one and raises events from
        /// it.
        /// </summary>
        AmpState readState = null;
        /// <summary>
        /// Requests from this class to the driver, such as "connect", "disconnect" and control
        /// values.
        /// </summary>
        AmpState writeState = null;
        /// <summary>
        /// The network settings are handed to the KPA1500 driver only.
        /// </summary>
        bool UseNetwork = false;
        string Host = "";
        int NetworkPort = 1500;
        string MacAddress = "";
        string WolPort = "0";
        bool AmpOffOnConnect = true;
        #endregion
        #region Construction and Destruction
        /// <summary>
        /// Disposes the object's managed and unmanaged resources.
        /// 
        /// This method is called by both the Dispose public method
        ///  and the finalizer.
        /// </summary>
        /// <param name="disposing">If we are disposing</param>
        protected virtual void Dispose(bool disposing)
        {
            // Guards against repeated Dispose calls and the finalizer running after an explicit
            // Dispose.
            if (!_disposed)
            {
                // Kill the thread
                isRunning = false;
                // If we're disposing of the amp...
                if (disposing)
                {
                    // Dispose of managed resources...
                    try
                    {
                        // A failure while closing the port is swallowed so that both state objects
                        // are still disposed.
                        if (_com != null && _com.IsOpen) _com.Close();
                    }
                    catch(Exception) { }
                    if (readState != null) readState.Dispose();
                    if (writeState != null) writeState.Dispose();
                }
                // References are dropped even when not disposing; the monitor loop checks
                // readState for null before using it.
                _com = null;
                readState = null;
                writeState = null;
                _disposed = true;
            }
        }
        /// <summary>
        /// Disposes the object's resources and suppresses the finalizer.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);

        }
        /// <summary>
        /// Class default constructor.
        /// </summary>
        /// <param name="portName">Name of port to use</param>
        /// <param name="baudRate">Baud rate to use</param>
        public Amplifier(Drivers driver, string portName, int baudRate, int responseTimeout,
            bool useNetwork = false, string ipAddress = "", int port = 0, string macAddress = "", string wolPort = "0" , bool _AmpoffOnConnect = true)
        {
            // Settings are stored before the states, port and driver are created, because
            // LoadDriver reads these fields.
            responseWaitTimeout = responseTimeout;
            UseNetwork = useNetwork;
            Host = ipAddress;
            NetworkPort = port;
            MacAddress = macAddress;
            WolPort = wolPort;
            AmpOffOnConnect = _AmpoffOnConnect;
            // Create the state objects
            readState = new AmpState();
            writeState = new AmpState();

            // Create a com port object if not using network
            if (!useNetwork)
            {
                // Only serial connections get a ComPort; the port is configured here but not
                // opened.
                _com = new ComPort();
                // Setup the port settings
                _com.PortName = portName;
                _com.BaudRate = baudRate;
            }
            else _com = null;

            // Create an amp object and connect to the state objects
            _amp = LoadDriver(driver);
            if (_amp != null)
            {
                // Start the thread
                isRunning = true;
                // The monitor thread starts only once a driver exists, and it runs from this point
                // until Close or Dispose.
                StartMonitoringForDirtyData();
            }
            else
            {
                // Reached for any driver value LoadDriver does not handle, such as ACOM2000.
                throw new Exception("Unable to load specified amp driver.");
            }
        }
        /// <summary>
        /// Class deconstructor. Automatically calls the dispose method.
        /// </summary>
        ~Amplifier()
        {
            Dispose(true);
        }
        #endregion

        #region COM Port Management
        /// <summary>
        /// Both static events pass an object[] { portName, baud } as the sender instead of an
        /// Amplifier.
        /// </summary>
        public static event EventHandler LookingForAmp;
        public static event EventHandler FoundAmp;
        public static Amplifier Find(Drivers driver, int connectTimeout, int responseTimeout)
        {
            // With no ports there is nothing to probe, so null is returned at once.
            if (ComPort.OrderedPortNames().Length == 0) return null;

            int[] bauds;
            // Baud rates are tried from highest to lowest; the KPA1500 gets three extra higher
            // rates.
            if (driver == Drivers.KPA1500)
                bauds = new int[7] { 230400, 115200, 57600, 38400, 19200, 9600, 4800 };
            else
                bauds = new int[4] { 38400, 19200, 9600, 4800 };

            // Ports are probed in reverse of ComPort's order. For example, two ports with a KPA500
            // give up to 8 attempts, each lasting up to connectTimeout.
            foreach (string port in ComPort.OrderedPortNames().Reverse())
            {
                foreach (int baud in bauds)
                {
                    if (LookingForAmp != null) LookingForAmp(new object[] { port, baud }, EventArgs.Empty);
                    // Each attempt builds a full Amplifier, including its monitor thread, so
                    // failed attempts are disposed to stop that thread.
                    Amplifier amp = new Amplifier(driver, port, baud, responseTimeout);
                    if (amp.ConnectAndWait(connectTimeout))
                    {
                        if (FoundAmp != null) FoundAmp(new object[] { port, baud }, EventArgs.Empty);
                        return amp;
                    }
                    else { amp.Dispose(); }
                }
            }
            // No port and baud pair connected within the timeout.
            return null;
        }
        /// <summary>
        /// Attempts to open the COM port.
        /// </summary>
        /// <returns></returns>
        public bool Connect()
        {
            // On serial, this returns false if the port object is missing or already open; on the
            // network, it always returns true. In both cases it only requests the connection.
            if(!UseNetwork){
              if (_com != null)
              {
                 if (!_com.IsOpen)
                 {
                    // connecting is set here so ConnectAndWait can tell an ongoing attempt from
                    // one that has ended without success.
                    readState.connecting = true;
                    writeState.FlagDirty("connect");
                    return true;
                 }
              }
              return false;
            } else {
              readState.connecting = true;
              writeState.FlagDirty("connect");
              return true;
            }
        }
        /// <summary>
        /// Attempts to open the amplifier COM port within a certain amount of time.
        /// </summary>
        /// <param name="timeoutMilliseconds">Timeout in milliseconds</param>
        /// <returns></returns>
        public bool ConnectAndWait(int timeoutMilliseconds)
        {
            // Polls readState every 10 ms and counts the sleeps in timer, so the timeout is
            // converted into a count of sleeps.
            if (Connect())
            {
                int timer = 0;
                bool condition = true;
                while (condition)
                {
                    // The loop continues only while readState.isConnected is false.
                    condition = !readState.isConnected;
                    // If we connected...
                    if (!condition)
                    {
                        // Return that we connected
                        return true;
                    }
                    // Else if we're done trying to connect...
                    else if (!readState.connecting && !readState.isConnected)
                    {
                        // Return that we failed
                        return false;
                    }
                    // We havent connected yet, so check the time...
                    else
                    {
                        // Integer division: 500 ms gives a limit of 50, so the method fails once
                        // timer reaches 51, after about 510 ms plus sleep overhead. A timeout
                        // under 10 ms gives a limit of 0, so it fails after one sleep.
                        if (timer > (timeoutMilliseconds / 10)) condition = false;
                        // If out time ran out...
                        if (!condition)
                        {
                            // Return that we failed
                            return false;
                        }
                        // Sleep and loop again
                        Thread.Sleep(10);
                        timer++;
                    }
                }
            }
            // Also reached when Connect refused the request.
            return false;
        }
        /// <summary>
        /// Closes the amplifier COM port.
        /// </summary>
        /// <returns></returns>
        public void Close(bool wait = true)
        {
            // Flag the thread to quit
            isRunning = false;
            // Push a command to the device thread
            writeState.FlagDirty("disconnect");
            // If we should wait for the amplifier to shutdown
            if (wait)
            {
                // With wait set, this polls readState.isConnected every 10 ms; with wait false,
                // the method returns right after flagging.
                int timer = 0;
                bool condition = true;
                while (condition)
                {
                    // If we're no longer connected, return successfully...
                    if (!readState.isConnected)
                    {
                        // isRunning was cleared above, so the monitor thread may stop before a
                        // later disconnection is flagged, and that Disconnected event would not be
                        // raised.
                        condition = false;
                        break;
                    }
                    // Timeout after 2 seconds
                    if (timer > 200)
                    {
                        Console.WriteLine("Disconnection timed-out.");
                        condition = false;
                        break;
                    }
                    // Wait and loop
                    Thread.Sleep(10);
                    timer++;
                }
            }
        }
        #endregion

        #region Public properties and events
        /// <summary>
        /// Only readState is exposed; changes go through SetButton, SetDropdown and SetSlider,
        /// which write to writeState.
        /// </summary>
        public AmpState AmpState { get { return readState; } }
        public ComPort ComPort { get { return _com; } }
        public event EventHandler Connected;
        public event EventHandler Disconnected;
        /// <summary>
        /// Item events carry the item name and its current value; the single-value events (Bug,
        /// Info, FirmwareVer, SerialNum, Fault) pass an empty name.
        /// </summary>
        public event ItemDataEventHandler Bug;
        public event ItemDataEventHandler Info;
        public event ItemDataEventHandler FirmwareVer;
        public event ItemDataEventHandler SerialNum;
        public event ItemDataEventHandler Fault;
        public event ItemDataEventHandler Button;
        public event ItemDataEventHandler Dropdown;
        public event ItemDataEventHandler List;
        public event ItemDataEventHandler Message;
        public event ItemDataEventHandler Meter;
        public event ItemDataEventHandler Slider;
        public event ItemDataEventHandler Range;
        public event ItemDataEventHandler Status;
        #endregion

        #region Private Methods
        /// <summary>
        /// Starts the thread to poll for data
        /// </summary>
        private void StartMonitoringForDirtyData()
        {
            _monitorForDirtyDataThread = new Thread(MonitorForDirtyDataThread);
            // The thread is a background thread, so it does not keep the process alive if Close is
            // never called.
            _monitorForDirtyDataThread.Priority = System.Threading.ThreadPriority.BelowNormal;
            _monitorForDirtyDataThread.IsBackground = true;
            _monitorForDirtyDataThread.Start();
        }
        /// <summary>
        /// The thread method.
        /// </summary>
        private void MonitorForDirtyDataThread()
        {
            bool thread = true;
            while (thread)
            {
                try
                {
                    // Are there dirty data buffers?
                    if (readState != null && readState.IsDirty)
                    {
                        // Lets grab the lock and start analysing...
                        lock (readState.multiThreadLock)
                        {
                            // Categories are visited in the order they were first flagged. Each
                            // category appears once, because FlagDirty skips duplicates.
                            List<string> list = readState.Dirty;
                            for (int i = 0; i < list.Count; i++)
                            {
                                List<string> items;
                                switch (list[i])
                                {
                                    // These names must match the strings passed to FlagDirty on
                                    // readState; names without a case, such as "id", "model" or
                                    // "buttons", fall to default and raise nothing.
                                    case "connected":
                                        if (Connected != null) Connected(this, EventArgs.Empty);
                                        break;
                                    case "disconnected":
                                        if (Disconnected != null) Disconnected(this, EventArgs.Empty);
                                        break;
                                    case "bug":
                                        if(Bug != null) Bug(this, new ItemDataEventArgs(String.Empty, readState.bugs));
                                        break;
                                    case "info":
                                        if(Info != null) Info(this, new ItemDataEventArgs(String.Empty, readState.info));
                                        break;
                                    case "firmware":
                                        if(FirmwareVer != null) FirmwareVer(this, new ItemDataEventArgs(String.Empty, readState.firmware));
                                        break;
                                    case "serial":
                                        if (SerialNum != null) SerialNum(this, new ItemDataEventArgs(String.Empty, readState.serial));
                                        break;
                                    case "fault":
                                        if (Fault != null) Fault(this, new ItemDataEventArgs(String.Empty, readState.faults));
                                        break;
                                    case "button":
                                        items = readState.DirtyButtons;
                                        // GetButton returns "0" for an unknown name, whereas the
                                        // other getters used below return "".
                                        for (int j = 0; j < items.Count; j++) { if (Button != null) Button(this, new ItemDataEventArgs(items[j], readState.GetButton(items[j]))); }
                                        break;
                                    case "dropdown":
                                        items = readState.DirtyDropdowns;
                                        for (int j = 0; j < items.Count; j++) { if (Dropdown != null) Dropdown(this, new ItemDataEventArgs(items[j], readState.GetDropdown(items[j]))); }
                                        break;
                                    case "list":
                                        items = readState.DirtyLists;
                                        for (int j = 0; j < items.Count; j++) { if (List != null) List(this, new ItemDataEventArgs(items[j], readState.GetList(items[j]))); }
                                        break;
                                    case "message":
                                        items = readState.DirtyMessages;
                                        for (int j = 0; j < items.Count; j++) { if (Message != null) Message(this, new ItemDataEventArgs(items[j], readState.GetMessage(items[j]))); }
                                        break;
                                    case "meter":
                                        items = readState.DirtyMeters;
                                        for (int j = 0; j < items.Count; j++) { if (Meter != null) Meter(this, new ItemDataEventArgs(items[j], readState.GetMeter(items[j]))); }
                                        break;
                                    case "slider":
                                        items = readState.DirtySliders;
                                        for (int j = 0; j < items.Count; j++) { if (Slider != null) Slider(this, new ItemDataEventArgs(items[j], readState.GetSlider(items[j]))); }
                                        break;
                                    case "range":
                                        items = readState.DirtyRanges;
                                        for (int j = 0; j < items.Count; j++) { if (Range != null) Range(this, new ItemDataEventArgs(items[j], readState.GetRange(items[j]))); }
                                        break;
                                    case "status":
                                        items = readState.DirtyStatuses;
                                        for (int j = 0; j < items.Count; j++) { if (Status != null) Status(this, new ItemDataEventArgs(items[j], readState.GetStatus(items[j]))); }
                                        break;
                                    default:
                                        break;
                                }
                            }
                            // ClearDirty runs only after every category has been handled. If a
                            // handler throws, the catch below skips it, and the same flags raise
                            // their events again on the next pass.
                            if (readState != null) readState.ClearDirty();
                        }
                    }
                }
                catch { } // Don't let exceptions kill the thread...
                // Sleep and loop around again.
                Thread.Sleep(10);
                // The flag is checked after the sleep, so a stopped thread can still make one
                // final pass.
                if (!isRunning) thread = false;
            }
        }
        /// <summary>
        /// Loads an amplifier driver
        /// </summary>
        /// <param name="driver">Name of driver to load</param>
        /// <returns></returns>
        private object LoadDriver(Drivers driver)
        {
            // Each driver receives both state objects and the shared port; for any other value
            // this returns null, which makes the constructor throw.
            switch(driver){
              case Drivers.KPA1500:
                return new KPA1500(_com, readState, writeState, responseWaitTimeout, UseNetwork, Host, NetworkPort, MacAddress, WolPort);
              case Drivers.KPA500:
                return new KPA500(_com, readState, writeState, responseWaitTimeout);
              default:
                return null;
            }
        }
        #endregion

        #region Public Control Methods
        /// <summary>
        /// The name must already exist in readState, which is filled from the amp's reported
        /// values. Before that, every call returns false. A new value is stored only in writeState
        /// and flagged for the driver.
        /// </summary>
        public bool SetButton(string name, string value)
        {
            if (readState.HasButton(name))
            {
                writeState.button[name] = value;
                writeState.FlagDirtyButton(name);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Same rule as SetButton, checked against the dropdowns in readState.
        /// </summary>
        public bool SetDropdown(string name, string value)
        {
            if (readState.HasDropdown(name))
            {
                writeState.dropdown[name] = value;
                writeState.FlagDirtyDropdown(name);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Same rule as SetButton, checked against the sliders in readState.
        /// </summary>
        public bool SetSlider(string name, string value)
        {
            if (readState.HasSlider(name))
            {
                writeState.slider[name] = value;
                writeState.FlagDirtySlider(name);
                return true;
            }
            return false;
        }
        #endregion
    }
}
