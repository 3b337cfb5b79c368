/*
 * Runs a TCP server on the loopback address that hands each line a client sends to
 * HrdIpServerClient.ProcessCommand, along with the shared radio and Context. Start creates the
 * listener and a background listener thread, and that thread gives each accepted client its own
 * background thread, which reads in the v4 or v5 style chosen at construction. Stop clears
 * isRunning, stops the listener, aborts the listener thread and closes every client. The listener
 * thread, the client threads and Stop all share _clients and _clientThreads under _clientsLock.
 * Every event except Started and Stopped raised by Stop can fire on a background thread.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace IXVALIN
{
    public class HrdIpServer
    {
        private bool _disposed;
        /// <summary>
        /// Stops a running server only when called with disposing true, and sets _disposed either
        /// way, so later calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    if (IsStarted) Stop();
                }
                _disposed = true;
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private IRadio _radio;

        public event EventHandler Error;
        public event EventHandler Started;
        public event EventHandler Stopped;
        public event EventHandler UserIn;
        public event EventHandler UserOut;
        public event EventHandler UserThreadStarted;
        public event EventHandler UserThreadStopped;
        /// <summary>
        /// Error is raised with the message string as its sender, so handlers read the text by
        /// casting sender to string.
        /// </summary>
        private void OnError(string error)
        { if (Error != null) Error(error, EventArgs.Empty); }
        private void OnStarted() { if (Started != null) Started(null, EventArgs.Empty); }
        private void OnStopped() { if (Stopped != null) Stopped(null, EventArgs.Empty); }
        private void OnUserThreadStarted() { if (UserThreadStarted != null) UserThreadStarted(null, EventArgs.Empty); }
        private void OnUserThreadStopped() { if (UserThreadStopped != null) UserThreadStopped(null, EventArgs.Empty); }
        /// <summary>
        /// UserIn and UserOut pass the affected TcpClient as the sender.
        /// </summary>
        private void OnUserIn(TcpClient obj) { if (UserIn != null) UserIn(obj, EventArgs.Empty); }
        private void OnUserOut(TcpClient obj) { if (UserOut != null) UserOut(obj, EventArgs.Empty); }

        public enum EmulateVersion
        {
            v4,
            v5
        }

        /// <summary>
        /// Volatile because Stop writes it on the caller's thread while the listener loop reads it
        /// on its own thread.
        /// </summary>
        private volatile bool isRunning = false;

        private EmulateVersion _version;
        private TcpListener _tcpListener;
        private Thread _listenerThread;

        /// <summary>
        /// The listener thread adds a client here before starting its thread, but the client only
        /// joins _clients once its own thread runs, so for a short time it can be in one collection
        /// and not the other.
        /// </summary>
        private Dictionary<TcpClient, Thread> _clientThreads = new Dictionary<TcpClient, Thread>();
        private List<TcpClient> _clients = new List<TcpClient>();
        private readonly object _clientsLock = new object();
        private char[] trimNewLines = { '\n', '\r', '\n' };

        public HrdIpServer(IRadio radio, EmulateVersion version)
        {
            _radio = radio;
            _version = version;

            // Context is passed unchanged to every ProcessCommand call, and MaxConnections caps
            // the accepted clients.
            Context = 1;
            MaxConnections = 10;
        }

        // Properties ..................

        public bool IsStarted
        {
            // True only while isRunning is set and the listener or its thread still exists; Stop
            // and the listener's own cleanup null both.
            get { return (_listenerThread != null || _tcpListener != null) ? isRunning : false; }
        }
        public int Connected
        {
            // _clients is created with the object, so in practice this is its Count, read without
            // taking _clientsLock.
            get { return (Clients != null) ? Clients.Count : 0; }
        }
        public int MaxConnections { get; set; }
        /// <summary>
        /// Returns the same list instance that client threads add to and remove from under
        /// _clientsLock.
        /// </summary>
        public List<TcpClient> Clients
        {
            get { return _clients; }
        }
        public int Context { get; set; }

        // Public functions ..................

        public bool Start(int port)
        {
            // A second Start while running returns false and leaves the running listener
            // untouched.
            if (IsStarted) return false;
            return StartListening(port);
        }
        public void Stop()
        {
            // Cleared first so the listener loop ends at its next idle check even if the abort
            // below does not stop it.
            isRunning = false;

            try { if (_tcpListener != null) _tcpListener.Stop(); }
            catch (Exception) { OnError("Unable to stop TcpListener."); }

            if (_listenerThread != null)
            {
                if (_listenerThread.IsAlive)
                {
                    try { _listenerThread.Abort(); }
                    catch (ThreadAbortException) { }
                }
            }

            // Closing each client makes its thread's connection check fail, so that thread leaves
            // its read loop and runs its own cleanup.
            DropAllClients();

            _listenerThread = null;
            _tcpListener = null;

            OnStopped();
        }

        // Private Functions ............

        private bool StartListening(int port)
        {
            try
            {
                // Bound to IPAddress.Loopback, so only connections from the same machine reach the
                // server.
                _tcpListener = new TcpListener(IPAddress.Loopback, port);
            }
            catch (Exception e)
            {
                OnError("Could not create a new TcpListener. " + e.Message);
                return false;
            }

            try { _tcpListener.Start(); }
            catch (SocketException e)
            {
                OnError("Could not start the TcpListener. " + e.Message);
                return false;
            }

            // Set before the thread starts so the loop's first idle check does not see false and
            // exit at once.
            isRunning = true;

            _listenerThread = new Thread(new ThreadStart(ListenForClientsThread));
            _listenerThread.IsBackground = true;
            _listenerThread.Start();

            return true;
        }
        private void ListenForClientsThread()
        {
            // Started is raised from the listener thread, not from the thread that called Start.
            OnStarted();

            TcpClient client;
            Thread clientThread;

            bool keepGoing = true;

            while (keepGoing)
            {
                client = null;

                try
                {
                    // Pending is polled with a 50 ms sleep instead of blocking in AcceptTcpClient,
                    // so a cleared isRunning is noticed within about one sleep.
                    if (isRunning && _tcpListener.Pending())
                    {
                        try { client = _tcpListener.AcceptTcpClient(); }
                        catch (Exception e) { OnError("Could not accept new client. " + e.Message); }

                        try
                        {
                            if (client != null)
                            {
                                // This count covers only clients whose threads have already added
                                // themselves to _clients, not ones only just placed in
                                // _clientThreads.
                                if (_clients.Count < MaxConnections)
                                {
                                    clientThread = new Thread(new ParameterizedThreadStart(HandleTcpClientThread));
                                    clientThread.IsBackground = true;
                                    lock (_clientsLock) _clientThreads.Add(client, clientThread);
                                    clientThread.Start(client);
                                }
                                else
                                {
                                    // A connection over the limit is closed right after accept,
                                    // and no UserIn or UserOut event is raised for it.
                                    client.Close();
                                }
                            }
                        }
                        catch (Exception e) { OnError("Could not start thread for accepted TcpClient. " + e.Message); }
                    }
                    else
                    {
                        // keepGoing changes only on this idle path, so once isRunning is false the
                        // loop stops accepting, sleeps once and exits.
                        keepGoing = isRunning;
                        Thread.Sleep(50);
                    }
                }
                catch (Exception) { }
            }

            // This cleanup runs when the loop ends by itself; the null check covers Stop having
            // already set the listener to null.
            try { if (_tcpListener != null) _tcpListener.Stop(); }
            catch (Exception e) { OnError("Unable to stop TcpListener." + e.Message); }

            DropAllClients();

            _tcpListener = null;
            _listenerThread = null;

            OnStopped();
        }

        /// <summary>
        /// Walks backwards because DropClient removes entries from _clients. DropClient's nested
        /// lock is allowed because Monitor locks are re-entrant on the same thread.
        /// </summary>
        private void DropAllClients()
        {
            lock (_clientsLock)
            {
                for (int i = _clients.Count - 1; i >= 0; i--)
                {
                    DropClient(_clients[i]);
                }

                _clientThreads.Clear();
                _clients.Clear();
            }
        }
        /// <summary>
        /// Each step has its own try, so a failure removing or closing still lets the remaining
        /// steps run.
        /// </summary>
        private void DropClient(TcpClient client)
        {
            try
            {
                lock (_clientsLock) if (_clients.Contains(client)) _clients.Remove(client);
            }
            catch (Exception e) { OnError("Unable to remove TcpClient thread from dictionary. " + e.Message); }

            try
            {
                lock (_clientsLock) if (_clientThreads.ContainsKey(client)) _clientThreads.Remove(client);
            }
            catch (Exception e) { OnError("Unable to remove TcpClient thread from dictionary. " + e.Message); }

            try { if (client != null) client.Close(); }
            catch (Exception e) { OnError("Unable to close TcpClient connection. " + e.Message); }
        }

        /// <summary>
        /// Body of each client thread: it registers the client, reads and processes lines until the
        /// connection ends or a read returns nothing, then unregisters and closes the client.
        /// </summary>
        private void HandleTcpClientThread(object obj)
        {
            OnUserThreadStarted();

            TcpClient client = (TcpClient)obj;

            // Add to active pool

            lock (_clientsLock) _clients.Add(client);
            OnUserIn(client);

            // Create a client instance

            HrdIpServerClient User = new HrdIpServerClient(_version);

            // Read loop

            bool keepGoing = true;
            // The non-short-circuit & still evaluates keepGoing; both parts must be true for the
            // loop to run.
            bool isActive = (client != null && client.Client != null && client.Connected) & keepGoing;
            string readData = "";
            string message = "";

            try
            {
                switch (_version)
                {
                    case EmulateVersion.v4:

                        while (isActive)
                        {
                            // Checked again each pass, so a socket closed by DropClient or by the
                            // peer ends the loop before the next read.
                            isActive = (client != null && client.Client != null && client.Connected) & keepGoing;

                            if (!isActive)
                            {
                                break;
                            }

                            // Handle reading

                            readData = User.ReadLine(client, 512);

                            // An empty read sets keepGoing false, and the loop then ends at the
                            // next check.
                            if (readData.Length > 0)
                                User.ProcessCommand(_radio, client, Context, readData, out message);
                            else
                                keepGoing = false;

                            // Any message set by ProcessCommand is reported through Error, then
                            // cleared so it is not raised again on a pass that skips
                            // ProcessCommand.
                            if (message.Length > 0)
                            {
                                OnError(message);
                                message = "";
                            }

                            Thread.Sleep(50);
                        }
                        break;
                    // Same loop as v4, except that lines are read with ReadLine_HRD5, which takes
                    // no length argument.
                    case EmulateVersion.v5:

                        while (isActive)
                        {
                            isActive = (client != null && client.Client != null && client.Connected) & keepGoing;

                            if (!isActive)
                            {
                                break;
                            }

                            // Handle reading

                            readData = User.ReadLine_HRD5(client);

                            if (readData.Length > 0)
                                User.ProcessCommand(_radio, client, Context, readData, out message);
                            else
                                keepGoing = false;

                            if (message.Length > 0)
                            {
                                OnError(message);
                                message = "";
                            }

                            Thread.Sleep(50);
                        }
                        break;
                    // Any other enum value skips reading entirely and goes straight to cleanup.
                    default: break;
                }
            }
            catch (Exception e) { OnError("Error handling client. " + e.Message); }

            // Cleanup runs after a normal exit or a caught exception. The Contains and ContainsKey
            // checks keep it harmless when DropClient has already removed the client.
            OnUserOut(client);

            try { lock (_clientsLock) if (_clients.Contains(client)) _clients.Remove(client); }
            catch (Exception e) { OnError("Unable to remove client thread from dictionary. " + e.Message); }

            try { lock (_clientsLock) if (_clientThreads.ContainsKey(client)) _clientThreads.Remove(client); }
            catch (Exception e) { OnError("Unable to remove client thread from dictionary. " + e.Message); }

            try { if (client != null) client.Close(); }
            catch (Exception e) { OnError("Unable to close VoipServerClient connection. " + e.Message); }

            client = null;

            OnUserThreadStopped();
        }
    }
}
