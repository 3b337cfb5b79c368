using System;
using System.Threading;

namespace IXVALIN
{
    /// <summary>
    /// The start: IXVALIN.exe config.xml [port] [v4|v5]. Loads the radio's config, connects the
    /// radio and serves it to logging programs on the HRD port until it is stopped.
    /// </summary>
    public static class Program
    {
        public const int DefaultPort = 7809;

        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: IXVALIN.exe config.xml [port] [v4|v5]");
                return 2;
            }
            RadioConfig config = new RadioConfig(args[0]);
            int port = args.Length > 1 ? Numeric.ToInt(args[1]) : DefaultPort;
            HrdIpServer.EmulateVersion version = (args.Length > 2 && args[2].ToLower() == "v4") ? HrdIpServer.EmulateVersion.v4 : HrdIpServer.EmulateVersion.v5;

            Radio radio = new Radio(config);
            radio.Connected += (s, e) => Console.WriteLine("connected: " + radio.GetRadio());
            radio.Disconnected += (s, e) => Console.WriteLine("disconnected");
            radio.Info += (s, e) => Console.WriteLine("info: " + e.Data);
            radio.Warning += (s, e) => Console.WriteLine("warning: " + e.Data);
            radio.Error += (s, e) => Console.WriteLine("error: " + e.Data);

            HrdIpServer server = new HrdIpServer(radio, version);
            server.Error += (s, e) => Console.WriteLine("server error: " + s);
            if (!server.Start(port))
                return 1;
            Console.WriteLine("serving " + radio.RadioType + " on HRD port " + port + " (" + version + ")");
            radio.Connect();

            ManualResetEvent stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            stop.WaitOne();
            server.Stop();
            radio.Close();
            return 0;
        }
    }
}
