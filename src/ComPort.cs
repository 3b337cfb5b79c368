using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;

namespace IXVALIN {
    /// <summary>
    /// Extended serial port class.
    /// </summary>
    public class ComPort : SerialPort {
        internal int _readToByte;

        internal byte[] _sendAndReadBuffer;
        internal int _sendAndRecvWait;
        internal bool _doReadAllBytes = false;

        internal bool _readToDoRead = false;
        internal int _readToBytesRead = 0;

        /// <summary>
        /// Returns an ordered list of available ComPort names sorted by trailing end integer, displaying in COM1, COM2, ... ordering.
        /// </summary>
        /// <returns>String array.</returns>
        public static string[] OrderedPortNames() {
            int i;
            // Sorts by the number after the first three characters, so "COM10" follows "COM2".
            // Names of three characters or less, or with a non-numeric tail, sort as 0, ahead of
            // the rest. OrderBy is stable, so ties keep GetPortNames order.
            return (from a in SerialPort.GetPortNames() orderby (a.Length > 3 && int.TryParse(a.Substring(3), out i) ? i : 0) select a).ToArray<string>();
        }

        /// <summary>
        /// Determines if COM ports exist, true if so.
        /// </summary>
        public static bool IsAvailable {
            get {
                // Queries the system on every read; nothing is cached.
                return SerialPort.GetPortNames().Length != 0;
            }
        }

        #region ".NET behaviour under mono"

        /// <summary>
        /// Raised from a monitor thread while the port is open, when bytes arrive (at least
        /// ReceivedBytesThreshold of them) or CTS/DSR/CD change, as .NET's SerialPort does; mono's
        /// SerialPort never raises its own.
        /// </summary>
        public new event SerialDataReceivedEventHandler DataReceived;
        public new event SerialPinChangedEventHandler PinChanged;

        /// <summary>
        /// Kept here because setting them on mono's SerialPort throws NotImplementedException.
        /// </summary>
        public new bool DiscardNull { get; set; }
        public new int ReceivedBytesThreshold { get; set; } = 1;

        private Thread _monitor;

        public new void Open() {
            base.Open();
            _monitor = new Thread(MonitorPort) { IsBackground = true, Name = "ComPort " + PortName };
            _monitor.Start();
        }

        private void MonitorPort() {
            int seen = 0;
            bool cts = false, dsr = false, cd = false;
            try { cts = CtsHolding; dsr = DsrHolding; cd = CDHolding; } catch (Exception) { }
            while (IsOpen) {
                try {
                    int count = base.BytesToRead;
                    if (count >= Math.Max(1, ReceivedBytesThreshold) && count != seen) {
                        DataReceived?.Invoke(this, (SerialDataReceivedEventArgs)NewEventArgs(typeof(SerialDataReceivedEventArgs), SerialData.Chars));
                        count = base.BytesToRead;
                    }
                    seen = count;
                    if (cts != CtsHolding) { cts = !cts; RaisePinChanged(SerialPinChange.CtsChanged); }
                    if (dsr != DsrHolding) { dsr = !dsr; RaisePinChanged(SerialPinChange.DsrChanged); }
                    if (cd != CDHolding) { cd = !cd; RaisePinChanged(SerialPinChange.CDChanged); }
                } catch (Exception) {
                    // a handler's fault or a port closing under us: .NET's event thread goes on too
                }
                Thread.Sleep(5);
            }
        }

        private void RaisePinChanged(SerialPinChange change) {
            PinChanged?.Invoke(this, (SerialPinChangedEventArgs)NewEventArgs(typeof(SerialPinChangedEventArgs), change));
        }

        private static object NewEventArgs(Type type, object value) {
            return type.GetConstructor(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance, null, new[] { value.GetType() }, null).Invoke(new[] { value });
        }

        /// <summary>
        /// Returns "" when nothing is buffered, as .NET does, where mono waits ReadTimeout and throws.
        /// </summary>
        public new string ReadExisting() {
            return base.BytesToRead > 0 ? base.ReadExisting() : "";
        }

        #endregion

        /// <summary>
        /// Default constructor.
        /// </summary>
        public ComPort() {
        }

        /// <summary>
        /// Comport constructor.
        /// </summary>
        /// <param name="portName">String</param>
        public ComPort(string portName)
            : base(portName) {
        }

        /// <summary>
        /// Comport constructor.
        /// </summary>
        /// <param name="portName">String</param>
        /// <param name="baudRate">Int</param>
        public ComPort(string portName, int baudRate)
            : base(portName, baudRate) {
        }

        /// <summary>
        /// Comport constructor.
        /// </summary>
        /// <param name="portName">String</param>
        /// <param name="baudRate">Int</param>
        /// <param name="parity">Parity</param>
        public ComPort(string portName, int baudRate, Parity parity)
            : base(portName, baudRate, parity) {
        }

        /// <summary>
        /// Comport constructor.
        /// </summary>
        /// <param name="portName">String</param>
        /// <param name="baudRate">Int</param>
        /// <param name="parity">Parity</param>
        /// <param name="dataBits">Int</param>
        public ComPort(string portName, int baudRate, Parity parity, int dataBits)
            : base(portName, baudRate, parity, dataBits) {
        }

        /// <summary>
        /// Comport constructor.
        /// </summary>
        /// <param name="portName">String</param>
        /// <param name="baudRate">Int</param>
        /// <param name="parity">Parity</param>
        /// <param name="dataBits">Int</param>
        /// <param name="stopBits">StopBits</param>
        public ComPort(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits)
            : base(portName, baudRate, parity, dataBits, stopBits) {
        }

        /// <summary>
        /// Used by system for descriptive display name.
        /// </summary>
        public string DisplayName {
            get;
            set;
        }

        /// <summary>
        /// Gives a user defined string name/value/description to the Comport.
        /// </summary>
        public string Tag {
            get;
            set;
        }

        /// <summary>
        /// Returns true is bit is on in incoming byte.
        /// </summary>
        /// <param name="b">incoming byte</param>
        /// <param name="bitNumber">int 0-7</param>
        /// <returns>true or false</returns>
        public Boolean GetBit(byte b, int bitNumber) {
            // Bit 0 is the least significant, so for 0x05 bits 0 and 2 are on. Bit numbers 8 to 31
            // always read as off for a byte.
            return (b & (1 << bitNumber)) != 0;
        }

        /// <summary>
        /// Reads all bytes in queue until BytesToRead is 0.
        /// </summary>
        public void ReadAllBytes() {
            // Discards pending input. ReadByte is only called while BytesToRead is positive, so
            // this never waits on ReadTimeout. Bytes arriving during the loop are discarded as
            // well.
            _doReadAllBytes = true;

            while (_doReadAllBytes) {
                try {
                    if (BytesToRead <= 0)
                        _doReadAllBytes = false;
                    else if (ReadByte() < 0)
                        _doReadAllBytes = false;
                } catch (Exception) {
                    _doReadAllBytes = false;
                }
            }
        }

        /// <summary>
        /// Reads until byte is encountered.
        /// </summary>
        /// <param name="buffer">byte buffer</param>
        /// <param name="readToByte">byte</param>
        /// <param name="maxBytesToRead">int</param>
        /// <returns>number of bytes read</returns>
        public int ReadTo(byte[] buffer, byte readToByte, int maxBytesToRead) {
            // The buffer must be longer than maxBytesToRead, because the byte at index
            // maxBytesToRead is stored before the limit is checked.
            _readToDoRead = true;
            _readToBytesRead = 0;

            while (_readToDoRead) {
                try {
                    // Blocks up to ReadTimeout for each byte; with the default infinite timeout, a
                    // silent line blocks here indefinitely. Only InvalidOperationException and
                    // TimeoutException are caught; other exceptions reach the caller.
                    _readToByte = ReadByte();

                    if (_readToByte > -1 && _readToByte < 256) {
                        buffer[_readToBytesRead] = (byte)(_readToByte);
                    } else {
                        _readToDoRead = false;
                        break;
                    }
                } catch (InvalidOperationException) {
                    _readToDoRead = false;
                    break;
                } catch (TimeoutException) {
                    _readToDoRead = false;
                    break;
                }

                if (_readToBytesRead >= maxBytesToRead) {
                    _readToDoRead = false;
                    break;
                }

                // The terminator is stored but not counted: reading "AB;" up to ';' leaves A, B
                // and ';' in the buffer and returns 2. A timeout or a closed port returns the
                // count so far, and the count alone does not show which of these happened.
                if (buffer[_readToBytesRead] == readToByte) {
                    _readToDoRead = false;
                    break;
                }

                _readToBytesRead++;
            }

            return _readToBytesRead;
        }

        /// <summary>
        /// Reads until char is encountered.
        /// </summary>
        /// <param name="buffer">byte buffer</param>
        /// <param name="readToChar">char</param>
        /// <param name="maxBytesToRead">int</param>
        /// <returns>number of bytes read</returns>
        public int ReadTo(byte[] buffer, char readToChar, int maxBytesToRead) {
            _readToDoRead = true;
            _readToBytesRead = 0;

            while (_readToDoRead) {
                try {
                    _readToByte = ReadByte();

                    if (_readToByte > -1 && _readToByte < 256) {
                        buffer[_readToBytesRead] = (byte)(_readToByte);
                    } else {
                        _readToDoRead = false;
                        break;
                    }
                } catch (InvalidOperationException) {
                    _readToDoRead = false;
                    break;
                } catch (TimeoutException) {
                    _readToDoRead = false;
                    break;
                }

                if (_readToBytesRead >= maxBytesToRead) {
                    _readToDoRead = false;
                    break;
                }

                // Only the low byte of the char is compared, so the terminator must be a
                // single-byte character.
                if (buffer[_readToBytesRead] == (byte)readToChar) {
                    _readToDoRead = false;
                    break;
                }

                _readToBytesRead++;
            }

            return _readToBytesRead;
        }

        /// <summary>
        /// Sends data out comport.
        /// </summary>
        /// <param name="data">Byte[] data</param>
        /// <returns>true if successful</returns>
        public Boolean Send(byte[] data, int offset, int count) {
            // Returns false both when the port is closed and when Write throws, for example on a
            // WriteTimeout.
            try {
                if (base.IsOpen) {
                    base.Write(data, offset, count);
                    return true;
                }
            } catch (Exception) {
                return false;
            }

            return false;
        }

        /// <summary>
        /// Sends byte[] out comport.
        /// </summary>
        /// <param name="buffer">byte[] buffer</param>
        /// <returns>true if successful</returns>
        public Boolean Send(byte[] buffer) {
            // A null buffer throws here, outside the try block in Send.
            return Send(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Sends data out comport.
        /// </summary>
        /// <param name="data">String data</param>
        /// <returns>true if successful</returns>
        public Boolean Send(string data) {
            try {
                if (base.IsOpen) {
                    // The string is encoded with the port's Encoding, which is ASCII unless
                    // changed.
                    base.Write(data);
                    return true;
                }
            } catch (Exception) {
                return false;
            }

            return false;
        }


        /// <summary>
        /// Sends data out comport, then attempts to read that amount of data back in.
        /// <para>Good for range pokes where value is echoed back to sender.</para>
        /// </summary>
        /// <param name="buffer">byte[] data.</param>
        /// <returns>bytes in return, zero filled if no data was returned.</returns>
        public byte[] SendAndRead(byte[] buffer) {
            return SendAndRead(buffer, buffer.Length);
        }

        /// <summary>
        /// Sends data out comport, then attempts to read that amount of data back in.
        /// <para>Good for range pokes where value is echoed back to sender.</para>
        /// </summary>
        /// <param name="buffer">byte[] data.</param>
        /// <param name="recvLength">amount of bytes to read</param>
        /// <returns>bytes in return, zero filled if no data was returned.</returns>
        public byte[] SendAndRead(byte[] buffer, int recvLength) {
            // The buffer is reused while recvLength stays the same. Every call therefore returns
            // the same array, and the next call overwrites the previous result, so callers that
            // keep a reply must copy it.
            if (_sendAndReadBuffer == null || _sendAndReadBuffer.Length < recvLength || _sendAndReadBuffer.Length > recvLength)
                _sendAndReadBuffer = new byte[recvLength];

            //clear buffer first to make certain results are good
            ClearBuffer(_sendAndReadBuffer);

            //send data, then read back recvLength
            if (Send(buffer)) {
                // Uses ReadTimeout as the wait limit. With the default infinite timeout (-1), the
                // wait is skipped and Read alone decides how long to block.
                WaitForDataToBecomeAvailable(recvLength, ReadTimeout);

                try {
                    // Read may return fewer than recvLength bytes, and its count is not kept.
                    // Unfilled positions stay zero and cannot be told apart from received zeros.
                    if (IsOpen)
                        base.Read(_sendAndReadBuffer, 0, recvLength);
                } catch (Exception) {
                    return _sendAndReadBuffer;
                }
            }

            return _sendAndReadBuffer;
        }



        /// <summary>
        /// Sends data, then reads recvLength bytes, waiting up to maxWaitMillisecs for all of
        /// them. The result always has recvLength bytes, zero filled where nothing came.
        /// </summary>
        public byte[] SendAndRead(byte[] buffer, int recvLength, int maxWaitMillisecs) {
            byte[] result = new byte[recvLength];
            if (Send(buffer)) {
                DateTime end = DateTime.Now.AddMilliseconds(maxWaitMillisecs);
                int got = 0;
                try {
                    while (got < recvLength && IsOpen) {
                        if (base.BytesToRead > 0)
                            got += base.Read(result, got, Math.Min(base.BytesToRead, recvLength - got));
                        else if (DateTime.Now < end)
                            Thread.Sleep(5);
                        else
                            break;
                    }
                } catch (Exception) { }
            }
            return result;
        }

        /// <summary>
        /// Reads up to and including a terminator, waiting up to timeoutMillisecs in all.
        /// Returns the count read, the terminator counted; at most maxBytesToRead bytes are stored.
        /// </summary>
        public int ReadTo(byte[] buffer, byte readToByte, int maxBytesToRead, int timeoutMillisecs) {
            DateTime end = DateTime.Now.AddMilliseconds(timeoutMillisecs);
            int count = 0;
            try {
                while (count < maxBytesToRead && count < buffer.Length && IsOpen) {
                    if (base.BytesToRead > 0) {
                        int b = base.ReadByte();
                        if (b < 0) break;
                        buffer[count++] = (byte)b;
                        if (b == readToByte) break;
                    } else if (DateTime.Now < end) {
                        Thread.Sleep(2);
                    } else {
                        break;
                    }
                }
            } catch (Exception) { }
            return count;
        }

        public int ReadTo(byte[] buffer, char readToChar, int maxBytesToRead, int timeoutMillisecs) {
            return ReadTo(buffer, (byte)readToChar, maxBytesToRead, timeoutMillisecs);
        }

        internal void WaitForDataToBecomeAvailable(int length, int maxWaitMillisecs) {
            if (maxWaitMillisecs > 0) {
                // The counter is a field, so two threads waiting on the same port share it and
                // reset it.
                _sendAndRecvWait = 0;

                // A failure reading BytesToRead, such as on a closed port, ends the wait silently
                // and the caller reads anyway.
                try {
                    while (base.BytesToRead < length) {
                        // Counts 10 ms sleeps, so the limit is about maxWaitMillisecs plus one
                        // step. A limit of 500 allows up to 51 sleeps, and values from 1 to 9
                        // still allow one. Thread.Sleep can oversleep, so the real wait may be
                        // longer.
                        if (_sendAndRecvWait > (maxWaitMillisecs / 10)) {
                            break;
                        }

                        Thread.Sleep(10);
                        _sendAndRecvWait++;
                    }
                } catch (Exception) {
                    //do nothing
                }
            }
        }



        /// <summary>
        /// Sends data out comport, then attempts to read string up until specified ending.
        /// <para>Good for instances where response is terminated at a specific ending.</para>
        /// </summary>
        /// <param name="send">String data</param>
        /// <param name="readTo">String terminator</param>
        /// <returns>String</returns>
        public string SendAndReadTo(string send, string readTo) {
            return SendAndReadTo(send, readTo, 0);
        }

        /// <summary>
        /// Sends data out comport, then attempts to read string up until specified ending.
        /// <para>Good for instances where response is terminated at a specific ending.</para>
        /// </summary>
        /// <param name="send">String data</param>
        /// <param name="readTo">String terminator</param>
        /// <param name="waitToReadMillisecs">int milliseconds to wait before reading</param>
        /// <returns>String</returns>
        public string SendAndReadTo(string send, string readTo, int waitToReadMillisecs) {
            if (Send(send)) {
                if (waitToReadMillisecs > 0)
                    Thread.Sleep(waitToReadMillisecs);

                try {
                    // ReadTo returns the text without the terminator and honours ReadTimeout. A
                    // timeout or any error yields "", the same as a failed send. Text already
                    // buffered before the send counts as part of the reply.
                    if (IsOpen)
                        return base.ReadTo(readTo);
                } catch (Exception) {
                    return "";
                }
            }

            return "";
        }



        /// <summary>
        /// Sends data, then reads up to the terminator, waiting up to timeoutMillisecs; the reply
        /// comes back without the terminator, "" on a timeout. Unless append is set, input that
        /// came before the send is dropped first.
        /// </summary>
        public string SendAndReadTo(string send, string readTo, int timeoutMillisecs, bool append) {
            int readTimeout = ReadTimeout;
            try {
                if (!append && IsOpen)
                    DiscardInBuffer();
                ReadTimeout = timeoutMillisecs;
                return SendAndReadTo(send, readTo);
            } catch (Exception) {
                return "";
            } finally {
                try { ReadTimeout = readTimeout; } catch (Exception) { }
            }
        }

        /// <summary>
        /// Sends data, then waits up to waitMillisecs for at least minBytes to arrive, and
        /// returns what has arrived.
        /// </summary>
        public string SendAndRead(string send, int minBytes, int waitMillisecs) {
            if (Send(send)) {
                WaitForDataToBecomeAvailable(minBytes, waitMillisecs);
                try {
                    if (IsOpen)
                        return ReadExisting();
                } catch (Exception) { }
            }
            return "";
        }

        /// <summary>
        /// Sends data out comport, then attempts to read string up until number of bytes have been read in.
        /// <para>Good for instances where the response length is known.</para>
        /// </summary>
        /// <param name="send">string data</param>
        /// <param name="waitToReadMillisecs">int</param>
        /// <returns>string</returns>
        public string SendAndRead(string send, int waitToReadMillisecs) {
            if (Send(send)) {
                if (waitToReadMillisecs > 0)
                    Thread.Sleep(waitToReadMillisecs);

                try {
                    // ReadExisting returns whatever has arrived at that moment, possibly a partial
                    // reply or nothing. The delay before it is the only time the radio gets to
                    // answer.
                    if (IsOpen)
                        return ReadExisting();
                } catch (Exception) {
                    return "";
                }
            }

            return "";
        }



        /// <summary>
        /// Sends data out comport, then attempts to read SendAndRead() data, up until number of bytes have been read in.
        /// </summary>
        /// <param name="send"></param>
        /// <param name="offset"></param>
        /// <param name="length"></param>
        /// <param name="read"></param>
        /// <param name="readOffset"></param>
        /// <param name="readLength"></param>
        /// <returns>number of bytes read</returns>
        public int SendAndRead(byte[] send, int offset, int length, byte[] read, int readOffset, int readLength) {
            // Uses ReadTimeout as the polling limit, so an infinite ReadTimeout skips the polling.
            return SendAndRead(send, offset, length, read, readOffset, readLength, ReadTimeout);
        }

        /// <summary>
        /// Sends data out comport, then attempts to read SendAndRead() data, up until number of bytes have been read in.
        /// </summary>
        /// <param name="send"></param>
        /// <param name="offset"></param>
        /// <param name="length"></param>
        /// <param name="read"></param>
        /// <param name="readOffset"></param>
        /// <param name="readLength"></param>
        /// <param name="maxWaitForDataMillisecs"></param>
        /// <returns>number of bytes read</returns>
        public int SendAndRead(byte[] send, int offset, int length, byte[] read, int readOffset, int readLength, int maxWaitForDataMillisecs) {
            // Returns -1 when the send fails or the read throws; otherwise it returns Read's
            // count, which can be less than readLength. A non-positive wait skips polling, and
            // Read then blocks for at least one byte, up to ReadTimeout.
            if (Send(send, offset, length)) {
                if (maxWaitForDataMillisecs > 0)
                    WaitForDataToBecomeAvailable(readLength, maxWaitForDataMillisecs);

                try {
                    if (IsOpen)
                        return Read(read, readOffset, readLength);
                } catch (Exception) {
                    return -1;
                }
            }

            return -1;
        }



        #region "Pins / Lines"

        /// <summary>
        /// Returns the status of the Carrier Detect line.  Have to enable in BIOS.
        /// </summary>
        public bool PinOne {
            get {
                return this.CDHolding;
            }
        }

        /// <summary>
        /// Not supported by IBM COM drivers.
        /// </summary>
        public bool PinTwo {
            get {
                // Always reports true; no line is read.
                return true;
            }
        }

        /// <summary>
        /// Get or sets the break state to start sending data. (Sometimes just called BREAK)
        /// </summary>
        public bool PinThree {
            get {
                return this.BreakState;
            }

            set {
                // While true, the line is held in break and no data goes out. SerialPort rejects
                // this setting on a closed port.
                this.BreakState = value;
            }
        }

        /// <summary>
        /// Gets or sets whether the Data Terminal Ready (DTR) signal is enabled during serial communication.
        /// </summary>
        public bool PinFour {
            get {
                return this.DtrEnable;
            }

            set {
                this.DtrEnable = value;
            }
        }

        /// <summary>
        /// Not supported by IBM COM drivers.
        /// </summary>
        public bool PinFive {
            get {
                // As with PinTwo, always reports true.
                return true;
            }
        }

        /// <summary>
        /// Returns the status of the Data Set Ready (DSR) signal.
        /// </summary>
        public bool PinSix {
            get {
                return this.DsrHolding;
            }
        }

        /// <summary>
        /// Gets or sets whether the RTS signal is enabled during serial communication.
        /// </summary>
        public bool PinSeven {
            get {
                return this.RtsEnable;
            }

            set {
                this.RtsEnable = value;
            }
        }

        /// <summary>
        /// Gets a value indicating the state of the Clear-to-Send line.
        /// </summary>
        public bool PinEight {
            get {
                return this.CtsHolding;
            }
        }
        #endregion

        /// <summary>
        /// Clears in memory byte buffer with nulls.
        /// </summary>
        /// <param name="data">byte buffer</param>
        public void ClearBuffer(byte[] data) {
            // A null buffer throws NullReferenceException.
            for (int k = 0; k < data.Length; k++) {
                data[k] = 0;
            }
        }

        /// <summary>
        /// Converts text hex-designated bytes into real hex bytes.
        /// <para>Text bytes are " 00 00 FF FB" or "000000FFFB".</para>
        /// <para>Each byte is separated or not separated by a space, and each byte requires 2 bytes in hex text, and 2 bytes as real hex.</para>
        /// </summary>
        /// <param name="s">Text designation of hex bytes to convert into real bytes.</param>
        /// <returns>byte[]</returns>
        public static byte[] HexStringToByteArray(string s) {
            // Only spaces are removed, so the input must then hold an even number of hex digits.
            // "0A FF" gives {0x0A, 0xFF}. An odd count throws on the last pair, and a non-hex
            // character throws FormatException.
            s = s.Replace(" ", "");
            byte[] buffer = new byte[s.Length / 2];

            for (int i = 0; i < s.Length; i += 2)
                buffer[i / 2] = System.Convert.ToByte(s.Substring(i, 2), 16);

            return buffer;
        }

        /// <summary>
        /// Converts bytes into a string representation of the bytes in hex expression.
        /// </summary>
        /// <param name="data">(byte[] ) incoming bytes to convert</param>
        /// <returns> string in hex representing bytes in text.  [" 00 00 FF FB"]</returns>
        public static string ByteArrayToHexString(byte[] data) {
            StringBuilder sb = new StringBuilder((data.Length * 3));

            foreach (byte b in data)
                sb.Append(Convert.ToString(b, 16).PadLeft(2, '0').PadRight(3, ' '));

            return sb.ToString().ToUpper();
        }

        /// <summary>
        /// Correctly closes any open port connections and shuts down/releases underlying stream, thereby preventing a ReadEvent lock.
        /// </summary>
        public new void Close() {
            // BaseStream can only be read while the port is open, so this check also guards that
            // call. Close is hidden with new, not overridden: a call through a SerialPort
            // reference, or Dispose, does not reach this method.
            if (IsOpen)
                SafeClose(this, base.BaseStream);
            if (_monitor != null && _monitor != Thread.CurrentThread)
                _monitor.Join(1000);
        }

        /// <summary>
        /// Closes a SerialPort to stop further stream and event reads from it.
        /// <para>SerialPort.Stream.eventRunner hangs indefinately if port closes/dispose is called too quickly.  This fixes.</para>
        /// <para>Takes internal stream as a parameter because it may indefinately hang if we access the .BaseStream property from a dead SerialPort object.</para>
        /// <para>Only call Close() from your thread processing quit. Else you may hang the current thread.</para>
        /// </summary>
        /// <param name="port">the SerialPort to close in a safe and responsive manner</param>
        /// <param name="internalSerialStream">initial gotten on SerialPort.BaseStream call</param>
        public static void SafeClose(SerialPort port, Stream internalSerialStream) {
            // Close a SerialPort to stop further stream and event reads from it
            // SerialPort.Stream.eventRunner hangs indefinately if you close/dispose the port too quickly
            // Need internal stream because it hangs indefinately if you ask for it off a dead SerialPort
            // Only call this from your thread processing quit, else you'll hang your current thread

            GC.SuppressFinalize(port);
            // Suppresses finalization of both objects, so closing happens only through the calls
            // below.
            GC.SuppressFinalize(internalSerialStream);

            // The event loop is stopped before the stream is closed.
            ShutdownEventLoopHandler(internalSerialStream);

            // The stream is closed first, then the port; exceptions from either are ignored.
            try { internalSerialStream.Close(); }
            catch { }

            try { port.Close(); }
            catch { }
        }

        private static void ShutdownEventLoopHandler(Stream internalSerialStream) {
            try {
                // Reads private fields of the framework's internal serial stream by name. When any
                // field is absent, or anything throws, nothing is done and the close continues.
                FieldInfo fieldInfo = internalSerialStream.GetType().GetField("eventRunner", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (fieldInfo != null) {
                    object serialStreamEventRunnerInstance = fieldInfo.GetValue(internalSerialStream);
                    Type eventRunnerType = serialStreamEventRunnerInstance.GetType();

                    FieldInfo endEventLoopFieldInfo = eventRunnerType.GetField("endEventLoop", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    FieldInfo eventLoopEndedSignalFieldInfo = eventRunnerType.GetField("eventLoopEndedSignal", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    FieldInfo waitCommEventWaitHandleFieldInfo = eventRunnerType.GetField("waitCommEventWaitHandle", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

                    if (endEventLoopFieldInfo != null && eventLoopEndedSignalFieldInfo != null && waitCommEventWaitHandleFieldInfo != null) {
                        WaitHandle eventLoopEndedSignal = (WaitHandle)eventLoopEndedSignalFieldInfo.GetValue(serialStreamEventRunnerInstance);
                        ManualResetEvent waitCommEventWaitHandle = (ManualResetEvent)waitCommEventWaitHandleFieldInfo.GetValue(serialStreamEventRunnerInstance);
                        // Sets the end flag, then signals the wait handle every 2 seconds until
                        // the loop reports that it has ended. If the loop never reports, this call
                        // never returns.
                        endEventLoopFieldInfo.SetValue(serialStreamEventRunnerInstance, true);

                        do {
                            waitCommEventWaitHandle.Set();
                        } while (!eventLoopEndedSignal.WaitOne(2000));
                    }
                }
            } catch (Exception) {
                //do nothing
            }
        }
    }
}
