using System;
using System.IO;
using System.IO.Ports;
using System.Threading;
using Xunit;

namespace IXVALIN.Tests
{
    public class ComPortTests : IDisposable
    {
        private readonly StandIn device = new StandIn(Path.Combine("..", "tests", "IXVALIN.Tests", "scripted_device.py"));
        private readonly ComPort com;

        public ComPortTests()
        {
            com = new ComPort(device.Port, 9600) { ReadTimeout = 1000 };
            com.Open();
        }

        public void Dispose()
        {
            com.Close();
            device.Dispose();
        }

        private void Reply(string parts)
        {
            device.Control("reply " + parts);
            Assert.True(device.Received("OK reply"));
        }

        [Fact]
        public void SendAndReadGathersAReplySplitAcrossReads()
        {
            Reply("FEFEE094 w150 030000100700FD");
            // The two reply parts add up to 4 + 7 = 11 bytes, the count asked for, so the bytes
            // from both reads must be gathered.
            byte[] reply = com.SendAndRead(new byte[] { 0xFE, 0xFE, 0x94, 0xE0, 0x03, 0xFD }, 11, 2000);
            Assert.Equal(ComPort.HexStringToByteArray("FEFEE094030000100700FD"), reply);
            // nothing comes: the result keeps its length, zero filled
            Assert.Equal(new byte[3], com.SendAndRead(new byte[] { 1 }, 3, 200));
        }

        [Fact]
        public void ReadToCountsTheTerminatorAndStopsAtTheLimit()
        {
            device.Control("send 41423B");
            byte[] buffer = new byte[8];
            Assert.Equal(3, com.ReadTo(buffer, (byte)';', 8, 1000));
            Assert.Equal((byte)';', buffer[2]);
            device.Control("send 5A5A5A5A5A0D");
            // With a limit of 4 the first read stops short of the terminator. The next read takes
            // the remaining two bytes, the last being the terminator, and a third read finds
            // nothing within 200 ms.
            Assert.Equal(4, com.ReadTo(buffer, '\r', 4, 1000));
            Assert.Equal(2, com.ReadTo(buffer, '\r', 8, 1000));
            Assert.Equal(0, com.ReadTo(buffer, '\r', 8, 200));
        }

        [Fact]
        public void SendAndReadToReturnsTheReplyWithoutTerminator()
        {
            device.Control("send 5858583B");
            Assert.True(device.Received("OK send"));
            // The pause lets the stale bytes arrive before the request is sent.
            Thread.Sleep(100);
            Reply("4641 w100 30303030373037343030303B");
            // the stale "XXX;" is dropped unless append is asked for
            Assert.Equal("FA00007074000", com.SendAndReadTo("FA;", ";", 1000, false));
            Assert.Equal("", com.SendAndReadTo("FA;", ";", 200, false));
        }

        [Fact]
        public void SendAndReadWaitsForTheMinimumBytes()
        {
            Reply("414D w100 50310D0A");
            // Six bytes are asked for, so both reply parts are waited for, and nothing is left
            // over afterwards.
            Assert.Equal("AMP1\r\n", com.SendAndRead("AC\r\n", 6, 1000));
            Assert.Equal("", com.ReadExisting());
        }

        [Fact]
        public void DataReceivedAndPinChangedAreRaisedUnderMono()
        {
            com.DiscardNull = true;
            com.ReceivedBytesThreshold = 1;
            string received = "";
            SerialPinChange pins = 0;
            com.DataReceived += (s, e) => received += com.ReadExisting();
            com.PinChanged += (s, e) => pins |= e.EventType;
            device.Control("send 49443031393B");
            Assert.True(HrdClient.WaitFor(() => received == "ID019;"));
            device.Control("lines cts=1 dsr=1");
            Assert.True(HrdClient.WaitFor(() => pins == (SerialPinChange.CtsChanged | SerialPinChange.DsrChanged)));
            Assert.True(com.CtsHolding);
        }

        [Fact]
        public void K3ClosesThePortWhenTheRadioDoesNotAnswerSoConnectCanRetry()
        {
            // The port is closed first so the K3 driver opens it itself. No reply is set up, and
            // after the failed connect the port is closed again, so the second attempt reopens it
            // and sends its request once more.
            com.Close();
            var k3 = new Drivers.Radios.Elecraft.K3(com, new RadioState(), new RadioState());
            Assert.False(k3.Connect());
            Assert.False(com.IsOpen);
            Assert.False(k3.Connect());
            Assert.True(HrdClient.WaitFor(() => device.Lines.FindAll(l => l.StartsWith("RX 52 52 4E 3B")).Count == 2));
        }
    }
}
