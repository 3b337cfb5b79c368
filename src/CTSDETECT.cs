 /*
  * Watches the input lines of a serial port and mirrors the CTS level into the TX button of
  * RadioState. The constructor sets a fixed description and starts a thread that polls
  * RadioSetState every 50 ms for one-shot connect and close requests. Connect opens the port, sets
  * RTS from config, publishes the current CTS level and then subscribes to PinChanged; the handler
  * stores CD, CTS and DSR levels into small circular bit buffers and updates TX on each CTS
  * change. Close unsubscribes before closing and disposing the port.
  */
 using System;
using System.IO.Ports;
using System.Threading;
using System.Collections.Generic;
using System.Collections;
using System.Net.Sockets;


namespace IXVALIN
{
    public class CTSDETECT
    {

        #region "variables -> controller"

        Thread pollingSetChangesThread;

        private ComPort _serialPort;
        RadioConfig config;

        public RadioData RadioState
        {
            get
            {
                return _radioState;
            }
        }

        public RadioData RadioSetState
        {
            get
            {
                return _radioSetState;
            }
        }

        private volatile Boolean isRunning = false;
        private RadioData _radioState = new RadioData();
        private RadioData _radioSetState = new RadioData();

        /// <summary>
        /// Last sampled levels: CTS sets both _pttState and _keyState, CD sets _ditState, DSR sets
        /// _dahState.
        /// </summary>
        private Boolean _pttState = false;
        private Boolean _ditState = false;
        private Boolean _dahState = false;
        private Boolean _keyState = false;

        /// <summary>
        /// Each buffer records one entry per pin change and wraps its position at the buffer
        /// length; after the sixteenth CTS change _keyStreamPos returns to 0 and the oldest entry
        /// is overwritten, the CD and DSR buffers wrap after eight.
        /// </summary>
        private Int32 _keyStreamPos = 0;
        private BitArray _keyStream = new BitArray(16);

        private Int32 _ditStreamPos = 0;
        private BitArray _ditStream = new BitArray(8);

        private Int32 _dahStreamPos = 0;
        private BitArray _dahStream = new BitArray(8);

        #endregion

        public CTSDETECT(ComPort com, RadioConfig _config, RadioData radioState, RadioData radioSetState)
        {
            config = _config;

            _serialPort = com;
            _radioState = radioState;
            _radioSetState = radioSetState;

            isRunning = true;

            InitDriver(config);
            CheckForDirtySetState();
        }

        private void InitDriver(RadioConfig config)
        {
            RadioState.id = "CTS Detect";
            RadioState.version = "1.0";
            RadioState.radio = "CTS Detect";
            RadioState.buttons = "TX";
            AddItemsToList(RadioState.buttons, RadioState.button);
            RadioState.button["TX"] = "0";
        }

        private void AddItemsToList(string list, SortedList<string, string> addto)
        {
            for (int i = 0; i < RadioState.GetListCount(list); i++)
            {
                if (!addto.ContainsKey(RadioState.GetItemByKey(list, i)))
                {
                    addto.Add(RadioState.GetItemByKey(list, i), "");
                }
            }
        }

        /// <summary>
        /// Same request handling as the other drivers but with no dirty-key handling; it sleeps
        /// only when neither flag is set.
        /// </summary>
        private void CheckForDirtySetState()
        {
            if (pollingSetChangesThread != null)
            {
                if (pollingSetChangesThread.IsAlive)
                {
                    pollingSetChangesThread.Abort();
                }
            }
            pollingSetChangesThread = new Thread(() =>
            {
                while (isRunning)
                {
                    if (RadioSetState.connect)
                    {
                        RadioSetState.connect = false;
                        Connect();
                    }
                    else if (RadioSetState.close)
                    {
                        RadioSetState.close = false;
                        Close();
                    }
                    else Thread.Sleep(50);
                }
            });
            pollingSetChangesThread.IsBackground = true;
            pollingSetChangesThread.Start();
        }
        
        public void Connect()
        {
            isRunning = true;

            // Only the port name is taken from config here; baud rate and other settings are left
            // as the port already has them.
            if (_serialPort != null)
            {
                _serialPort.PortName = config.SerialPort;

                try
                {
                    if (!_serialPort.IsOpen) _serialPort.Open();
                }
                catch (Exception ex)
                {
                    RadioState.FlagError("Serial Port Fatal Exception -> " + ex.Message);
                    return;
                }

                // RTS is applied after opening, and a failed open returns before this and before
                // the handler is attached.
                _serialPort.RtsEnable = config.SerialRTS;

                RadioState.isConnected = true;
                RadioState.FlagDirty("id");
                RadioState.FlagDirty("version");
                RadioState.FlagDirty("radio");

                RadioState.FlagDirty("buttons");

                // Publishes the initial CTS level, so TX shows a line already raised at connect.
                _pttState = _serialPort.CtsHolding;
                RadioState.button["TX"] = Numeric.FromBool(_pttState);
                RadioState.FlagDirtyButton("TX");
                

                // Attached last, so pin events only arrive after the initial TX value has been
                // published.
                _serialPort.PinChanged += _serialPort_PinChanged;

            }
        }

        /// <summary>
        /// Levels are read from the port's Holding properties when the event is handled, not taken
        /// from the event itself.
        /// </summary>
        private void _serialPort_PinChanged(object sender, SerialPinChangedEventArgs e)
        {
            switch (e.EventType)
            {
                case SerialPinChange.CDChanged:
                    _ditState = _serialPort.CDHolding;
                    _ditStream[_ditStreamPos] = _ditState;
                    _ditStreamPos++;
                    if (_ditStreamPos >= _ditStream.Length) _ditStreamPos = 0;
                    break;
                case SerialPinChange.CtsChanged:
                    _keyState = _serialPort.CtsHolding;
                    _keyStream[_keyStreamPos] = _keyState;
                    _keyStreamPos++;
                    if (_keyStreamPos >= _keyStream.Length) _keyStreamPos = 0;

                    _pttState = _serialPort.CtsHolding;
                    // Comparing the stored string form means TX is flagged only when the level
                    // really changed.
                    if (RadioState.button["TX"] != Numeric.FromBool(_pttState))
                    {
                        RadioState.button["TX"] = Numeric.FromBool(_pttState);
                        RadioState.FlagDirtyButton("TX");
                    }

                    break;
                case SerialPinChange.DsrChanged:
                    _dahState = _serialPort.DsrHolding;
                    _dahStream[_dahStreamPos] = _dahState;
                    _dahStreamPos++;
                    if (_dahStreamPos >= _dahStream.Length) _dahStreamPos = 0;
                    break;
                default:
                    break;
            }
        }

        public BitArray KeyStream
        {
            get
            {
                return null;
            }
        }

        public BitArray PadStream
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Unsubscribes before closing so no pin events reach the handler once the port is disposed
        /// and cleared.
        /// </summary>
        public void Close()
        {
            isRunning = false;
            if (_serialPort != null)
            {
                _serialPort.PinChanged -= _serialPort_PinChanged;

                if (_serialPort.IsOpen) _serialPort.Close();
                _serialPort.Dispose();
            }
            _serialPort = null;
            RadioState.isConnected = false;
        }
    }
}
