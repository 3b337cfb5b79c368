/*
 * Drives a serial-port tuner by pairing a ComPort with a driver object and two TunerState
 * instances. readState holds what the driver reports, and writeState holds changes the caller
 * requests. The constructor creates both states and the port and passes all of them, with the
 * response timeout, to the driver. It then starts a background thread that polls readState every
 * 10 ms, raises one event per dirty category and clears the flags. Connect, Close, SetButton and
 * SetDropdown do not touch the port directly; they flag writeState and, where they wait, poll
 * readState's connection fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using System.Threading;

namespace IXVALIN
{
    public class Tuner : IDisposable
    {
        private bool _disposed;

        /// <summary>
        /// Clearing isRunning first lets the monitor thread leave its loop within about one 10 ms
        /// pass. With disposing true, the port is closed, ignoring any exception from Close, and
        /// both states are disposed. The _disposed flag makes every later call a no-op.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this._disposed)
            {
                isRunning = false;

                if (disposing)
                {
                    try
                    {
                        if (_com != null && _com.IsOpen)
                            _com.Close();
                    }
                    catch (Exception) { };

                    if (readState != null)
                        readState.Dispose();

                    if (writeState != null)
                        writeState.Dispose();
                }

                _disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        // Properties
        public TunerState TunerState { get { return readState; } }
        public ComPort ComPort { get { return _com; } }

        // Events
        public event EventHandler Connected;
        public event EventHandler Disconnected;
        /// <summary>
        /// Item events carry a name and a value. FirmwareVer and Fault pass an empty name with the
        /// whole firmware or faults string. Button, Dropdown, List and Meter fire once for each
        /// dirty item name.
        /// </summary>
        public event ItemDataEventHandler FirmwareVer;
        public event ItemDataEventHandler Fault;
        public event ItemDataEventHandler Button;
        public event ItemDataEventHandler Dropdown;
        public event ItemDataEventHandler List;
        public event ItemDataEventHandler Meter;

        // Containers
        private object _tuner;
        private ComPort _com;
        /// <summary>
        /// readState is the object the monitor thread reads and clears, and the one the TunerState
        /// property returns; this class only ever writes to writeState.
        /// </summary>
        private TunerState readState;
        private TunerState writeState;

        // Drivers (Makes)
        public enum Drivers
        {
            KAT500 = 500
        }

        // Internal Runtime Variables
        private bool isRunning = false;
        private int responseWaitTimeout = 100;  // milliseconds

        // Constructors
        public Tuner(Drivers driver, string portName, int baudRate, int responseTimeout = 500)
        {
            responseWaitTimeout = responseTimeout;

            readState = new TunerState();
            writeState = new TunerState();

            _com = new ComPort();
            _com.PortName = portName;
            _com.BaudRate = baudRate;
            // LoadDriver reads _com, readState, writeState and responseWaitTimeout, so all four
            // must be assigned before this call. A null result makes the constructor throw before
            // any monitor thread exists.
            _tuner = LoadDriver(driver);

            if (_tuner != null)
            {
                isRunning = true;
                StartMonitoringForDirtyData();
            }
            else
                throw new Exception("Unable to load specified tuner driver.");
        }

        ~Tuner()
        {
            Dispose(true);
        }

        // Monitor For Dirty State Changes
        private void StartMonitoringForDirtyData()
        {
            _monitorForDirtyDataThread = new System.Threading.Thread(new ThreadStart(MonitorForDirtyDataThread));
            _monitorForDirtyDataThread.Priority = ThreadPriority.BelowNormal;
            _monitorForDirtyDataThread.IsBackground = true;
            _monitorForDirtyDataThread.Start();
        }
        private System.Threading.Thread _monitorForDirtyDataThread;
        private void MonitorForDirtyDataThread()
        {
            List<string> data;
            bool run = true;

            while (run)
            {
                if (readState.IsDirty)
                {
                    lock (readState.multiThreadLock)
                    {
                        // data is the live Dirty list, not a copy, which is why the walk and
                        // ClearDirty both stay inside the lock. Event handlers run on this
                        // background thread while the lock is held.
                        data = readState.Dirty;

                        for (int i = 0; i < data.Count; i++)
                        {
                            // Only these eight keys raise events. Any other flagged key, such as
                            // "id", "bug" or "slider", is dropped by ClearDirty at the end of the
                            // pass.
                            switch (data[i])
                            {
                                case "connected":
                                    if (Connected != null)
                                        Connected(this, EventArgs.Empty);
                                    break;
                                case "disconnected":
                                    if (Disconnected != null)
                                        Disconnected(this, EventArgs.Empty);
                                    break;
                                case "firmware":
                                    if (FirmwareVer != null)
                                        FirmwareVer(this, new ItemDataEventArgs(String.Empty, readState.firmware));
                                    break;
                                case "fault":
                                    if (Fault != null)
                                        Fault(this, new ItemDataEventArgs(String.Empty, readState.faults));
                                    break;
                                case "button":
                                    // DirtyButtons holds every button name flagged since the last
                                    // clear. Each one is reported with its current value from
                                    // GetButton, which yields "0" for an unknown name.
                                    List<string> buttons = readState.DirtyButtons;
                                    for (int j = 0; j < buttons.Count; j++)
                                    {
                                        if (Button != null)
                                            Button(this, new ItemDataEventArgs(buttons[j], readState.GetButton(buttons[j])));
                                    }
                                    break;
                                case "dropdown":
                                    List<string> dropdowns = readState.DirtyDropdowns;
                                    for (int j = 0; j < dropdowns.Count; j++)
                                    {
                                        if (Dropdown != null)
                                            Dropdown(this, new ItemDataEventArgs(dropdowns[j], readState.GetDropdown(dropdowns[j])));
                                    }
                                    break;
                                case "list":
                                    List<string> lists = readState.DirtyLists;
                                    for (int j = 0; j < lists.Count; j++)
                                    {
                                        if (List != null)
                                            List(this, new ItemDataEventArgs(lists[j], readState.GetList(lists[j])));
                                    }
                                    break;
                                case "meter":
                                    List<string> meters = readState.DirtyMeters;
                                    for (int j = 0; j < meters.Count; j++)
                                    {
                                        if (Meter != null)
                                            Meter(this, new ItemDataEventArgs(meters[j], readState.GetMeter(meters[j])));
                                    }
                                    break;
                            }
                        }

                        readState.ClearDirty();
                    }
                }

                Thread.Sleep(10);

                // The exit test follows the sleep, so the loop ends at most one pass after
                // isRunning is cleared; flags set after that pass are never reported.
                if (!isRunning)
                    run = false;
            }
        }

        // Connection
        public bool Connect()
        {
            // Returns true only when a request was queued. Setting readState.connecting gives
            // ConnectAndWait a pending state to watch, and "connect" is flagged in writeState for
            // the driver. An already open port returns false.
            if (_com != null)
            {
                if (!_com.IsOpen)
                {
                    readState.connecting = true;
                    writeState.FlagDirty("connect");
                    return true;
                }
            }

            return false;
        }
        public bool ConnectAndWait(int timeoutMilliseconds)
        {
            if (Connect())
            {
                // Polls every 10 ms until isConnected is set (true), connecting is cleared without
                // a connection (false), or count passes timeoutMilliseconds / 10. With 500 the
                // limit is 50, so it gives up when count reaches 51, after about 510 ms of sleeps.
                // Any value under 10 gives a limit of 0 and a single sleep.
                int count = 0;
                bool run = true;
                while (run)
                {
                    if (readState.isConnected) // connected
                        return true;
                    else if (!readState.connecting) // disconnected
                        return false;
                    else if (count > (timeoutMilliseconds / 10)) // time-out
                        return false;
                    else
                        Thread.Sleep(10);

                    count++;
                }
            }

            return false;
        }
        public void Close(bool wait = true)
        {
            // Clearing isRunning first stops the monitor thread, so this instance raises no events
            // after its current pass, including for the disconnection requested below.
            isRunning = false;

            if (_com != null)
            {
                if (_com.IsOpen)
                    writeState.FlagDirty("disconnect");
            }

            if (wait)
            {
                // Waits in 10 ms steps for isConnected to clear. The count > 200 test gives up
                // after 201 sleeps, roughly 2 seconds, and logs to the console; either way the
                // method returns normally.
                int count = 0;
                bool run = true;
                while (run)
                {
                    if (!readState.isConnected)
                    {
                        run = false;
                        break;
                    }
                    else if (count > 200) // Time-Out After 2 Seconds
                    {
                        Console.WriteLine("Disconnection timed-out.");
                        run = false;
                        break;
                    }
                    else
                        Thread.Sleep(10);

                    count++;
                }
            }
        }

        // Status
        public static event EventHandler LookingForTuner;
        public static event EventHandler FoundTuner;
        /// <summary>
        /// Returns null at once when there are no port names. Otherwise it tries each port in the
        /// reverse of OrderedPortNames, at 38400, 19200, 9600 and 4800 baud in that order. Each
        /// attempt builds a full Tuner with its own thread and driver, and a failed one is closed
        /// and disposed before the next. The static events pass an object array of port name and
        /// rate as the sender, not a Tuner.
        /// </summary>
        public static Tuner Find(Drivers driver, int timeoutMilliseconds)
        {
            // There are no com ports, stop
            if (ComPort.OrderedPortNames().Length == 0)
                return null;

            int[] rates = new int[] { 38400, 19200, 9600, 4800 };
            foreach (string portName in ComPort.OrderedPortNames().Reverse())
            {
                foreach (int rate in rates)
                {
                    if (LookingForTuner != null)
                        LookingForTuner(new object[] { portName, rate }, EventArgs.Empty);

                    // The driver response timeout is fixed at 500 ms while probing;
                    // timeoutMilliseconds bounds only the connect wait.
                    Tuner t = new Tuner(driver, portName, rate, 500);
                    if (t.ConnectAndWait(timeoutMilliseconds))
                    {
                        if (FoundTuner != null)
                            FoundTuner(new object[] { portName, rate }, EventArgs.Empty);

                        return t;
                    }
                    else
                    {
                        t.Close(true);
                        t.Dispose();
                    }
                }
            }

            return null;
        }

        // Setters
        public bool SetButton(string name, string value)
        {
            // Only names already present in readState.button are accepted. The value goes into
            // writeState with its name flagged there. A false return means the name was unknown
            // and nothing was queued.
            if (readState.HasButton(name))
            {
                writeState.button[name] = value;
                writeState.FlagDirtyButton(name);
                return true;
            }

            return false;
        }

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

        // Private/Helper Methods
        private object LoadDriver(Drivers driver)
        {
            // The one enum member maps to its driver class, which receives the port, both states
            // and the timeout. Any other value falls through to null and makes the constructor
            // throw.
            switch (driver)
            {
                case Drivers.KAT500:
                    return new IXVALIN.Drivers.Tuners.Elecraft.KAT500(_com, readState, writeState, responseWaitTimeout);
            }

            return null;
        }
    }
}
