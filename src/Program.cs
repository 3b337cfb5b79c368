/*
 * Runs the radio server from the command line: reads the config path and the optional port,
 * protocol version and database path, starts an HrdIpServer over a Radio, then connects the radio.
 * It opens the database for memories and events, and when an event fires it hands that event to
 * Events.TuneRadioToEvent. The main thread then blocks until Ctrl+C and shuts down the server, the
 * radio and the database, in that order. It exits with 2 when arguments are missing, 1 when the
 * server cannot start and 0 after a normal stop.
 */
using System;
using System.IO;
using System.Threading;

namespace IXVALIN
{
    /// <summary>
    /// The start: IXVALIN.exe config.xml [port] [v4|v5] [database]. Loads the radio's config, connects the
    /// radio and serves it to logging programs on the HRD port until it is stopped; tunes the radio
    /// to each scheduled event's memory when the event comes due (database default: Database.db
    /// beside the exe).
    /// </summary>
    public static class Program
    {
        public const int DefaultPort = 7809;

        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: IXVALIN.exe config.xml [port] [v4|v5] [database]");
                return 2;
            }
            RadioConfig config = new RadioConfig(args[0]);
            int port = args.Length > 1 ? Numeric.ToInt(args[1]) : DefaultPort;
            // Only "v4", in any case, selects v4; any other third argument, or none, gives v5.
            HrdIpServer.EmulateVersion version = (args.Length > 2 && args[2].ToLower() == "v4") ? HrdIpServer.EmulateVersion.v4 : HrdIpServer.EmulateVersion.v5;

            Radio radio = new Radio(config);
            radio.Connected += (s, e) => Console.WriteLine("connected: " + radio.GetRadio());
            radio.Disconnected += (s, e) => Console.WriteLine("disconnected");
            radio.Info += (s, e) => Console.WriteLine("info: " + e.Data);
            radio.Warning += (s, e) => Console.WriteLine("warning: " + e.Data);
            radio.Error += (s, e) => Console.WriteLine("error: " + e.Data);

            HrdIpServer server = new HrdIpServer(radio, version);
            // Prints the sender object that the server passes with its error.
            server.Error += (s, e) => Console.WriteLine("server: " + s);
            // The server is listening before radio.Connect, so clients can attach while the radio
            // is still connecting.
            if (!server.Start(port))
                return 1;
            Console.WriteLine("serving " + radio.RadioType + " on HRD port " + port + " (" + version + ")");
            radio.Connect();

            string dbFile = args.Length > 3 ? args[3] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Database.db");
            Database db = new Database();
            db.Error += (s, e) => Console.WriteLine("database error: " + s);
            // A database that fails to open is reported but does not stop the program. Events is
            // told whether the database is open, and the count line below is skipped.
            if (!db.Load(dbFile))
                Console.WriteLine("database error: unable to open " + dbFile);
            Memories memories = new Memories(db);
            Events events = new Events(db, Database.IsOpen(db));
            events.EventChanged += (s, e) =>
            {
                // The sender is the event that came due.
                Event due = (Event)s;
                Console.WriteLine("event: " + due.Name + " -> memory " + due.MemID + " (" + due.Memory.Frequency + " " + due.Memory.Mode + ")");
                Events.TuneRadioToEvent(radio, due);
            };
            if (Database.IsOpen(db))
                Console.WriteLine("database " + dbFile + ": " + memories.GetMemories().Rows.Count + " memories, " + events.GetTodaysEvents().Rows.Count + " events today");

            ManualResetEvent stop = new ManualResetEvent(false);
            // Setting Cancel stops Ctrl+C from ending the process, so the shutdown code after
            // WaitOne still runs.
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            stop.WaitOne();
            server.Stop();
            radio.Close();
            db.Close();
            return 0;
        }
    }
}
