/*
 * Talks to the HRD server as a logging client over loopback TCP, with one request and one reply
 * per Send, in the v4 line form or the v5 framed UTF-16 form. It also supplies the polling wait
 * and the port numbering the tests share.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace IXVALIN.Tests
{
    /// <summary>
    /// A logging program's side of the HRD IP protocol: v4 sends text lines, v5 framed UTF-16.
    /// </summary>
    public sealed class HrdClient : IDisposable
    {
        private readonly TcpClient tcp;
        private readonly HrdIpServer.EmulateVersion version;

        public HrdClient(int port, HrdIpServer.EmulateVersion version)
        {
            this.version = version;
            tcp = new TcpClient("127.0.0.1", port);
            // A read that gets nothing for 5 s throws instead of hanging the test.
            tcp.ReceiveTimeout = 5000;
        }

        public string Send(string command)
        {
            NetworkStream stream = tcp.GetStream();
            if (version == HrdIpServer.EmulateVersion.v4)
            {
                byte[] line = Encoding.ASCII.GetBytes(command + "\n");
                stream.Write(line, 0, line.Length);
                StringBuilder sb = new StringBuilder();
                int b;
                // The reply is read byte by byte up to the newline, which is not kept; end of
                // stream also ends it.
                while ((b = stream.ReadByte()) > -1 && b != '\n')
                    sb.Append((char)b);
                return sb.ToString();
            }
            byte[] text = Encoding.Unicode.GetBytes(command);
            // For "get frequency", 13 characters or 26 bytes of UTF-16, the frame is 26 + 21 = 47
            // bytes: a 4-byte length, eight fixed bytes, zeros, the text from offset 16, then five
            // zero bytes.
            byte[] frame = new byte[15 + text.Length + 6];
            BitConverter.GetBytes(frame.Length).CopyTo(frame, 0);
            new byte[] { 0xCD, 0xAB, 0x34, 0x12, 0x34, 0x12, 0xCD, 0xAB }.CopyTo(frame, 4);
            text.CopyTo(frame, 16);
            stream.Write(frame, 0, frame.Length);
            byte[] head = ReadExactly(stream, 4);
            // The length field counts itself, so 4 bytes fewer are read; the text starts 12 bytes
            // into the rest, and an odd trailing byte is dropped.
            byte[] body = ReadExactly(stream, BitConverter.ToInt32(head, 0) - 4);
            return Encoding.Unicode.GetString(body, 12, (body.Length - 12) / 2 * 2).TrimEnd('\0');
        }

        private static byte[] ReadExactly(NetworkStream stream, int count)
        {
            byte[] buffer = new byte[count];
            for (int got = 0; got < count;)
            {
                int n = stream.Read(buffer, got, count - got);
                // A read of zero means the server closed the connection, which is raised as an
                // exception.
                if (n <= 0) throw new SocketException();
                got += n;
            }
            return buffer;
        }

        public void Dispose()
        {
            tcp.Close();
        }

        /// <summary>
        /// Waits up to timeoutMs for a condition that another thread makes true.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int timeoutMs = 5000)
        {
            // Polls every 50 ms and checks once more after the deadline, so even a timeout of 0
            // tests the condition once.
            for (DateTime end = DateTime.Now.AddMilliseconds(timeoutMs); DateTime.Now < end; Thread.Sleep(50))
                if (condition()) return true;
            return condition();
        }

        /// <summary>
        /// Starts somewhere between 17800 and 18823, taken from the tick count; FreePort hands out
        /// the next number atomically without probing it.
        /// </summary>
        private static int nextPort = 17800 + (Environment.TickCount & 0x3FF);

        public static int FreePort()
        {
            return Interlocked.Increment(ref nextPort);
        }
    }
}
