using System;
using Xunit;

namespace IXVALIN.Tests
{
    /// <summary>
    /// A Radio served by an HrdIpServer on a free port: Start starts the server, Client opens an
    /// HRD client on it, Dispose stops the server and closes the radio. The static members make
    /// and connect the Radio the tests drive.
    /// </summary>
    public sealed class ServedRadio : IDisposable
    {
        private readonly Radio radio;
        private readonly HrdIpServer server;
        private readonly HrdIpServer.EmulateVersion version;
        private readonly int port = HrdClient.FreePort();

        public ServedRadio(Radio radio, HrdIpServer.EmulateVersion version)
        {
            this.radio = radio;
            this.version = version;
            server = new HrdIpServer(radio, version);
        }

        public void Start()
        {
            Assert.True(server.Start(port));
        }

        public HrdClient Client()
        {
            return new HrdClient(port, version);
        }

        public void Dispose()
        {
            server.Stop();
            radio.Close();
        }

        /// <summary>
        /// A Radio of the given type on the stand-in's serial port, DTR and RTS off.
        /// </summary>
        public static Radio OnStandIn(StandIn device, Radio.Type type, int baud = 9600)
        {
            return new Radio(RadioConfig.NewRadio((int)type, device.Port, baud, false, false));
        }

        /// <summary>
        /// Connects the radio and waits (10 s unless told) until it is connected and, if given, ready.
        /// </summary>
        public static Radio Connect(Radio radio, Func<Radio, bool> ready = null, int timeoutMs = 10000)
        {
            Assert.True(radio.Connect());
            Assert.True(HrdClient.WaitFor(() => radio.IsConnected && (ready == null || ready(radio)), timeoutMs), "not connected");
            return radio;
        }

        public static Radio Connect(StandIn device, Radio.Type type, int baud = 9600)
        {
            return Connect(OnStandIn(device, type, baud));
        }
    }
}
