/*
 * Holds the connection and working state for a radio driver: a ComPort, a RadioConfig and two
 * RadioData objects passed in by the caller, plus the flags, timers and lookup tables shared
 * across this partial class. The constructor stores these references, marks the instance running
 * and then calls MonitorForSetRequests. Teardown follows the standard dispose pattern, which calls
 * Disconnect once on explicit disposal.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using NAudio.Wave;
using NAudio.CoreAudioApi;
using HidSharp;

namespace IXVALIN
{
    public partial class YAESU_NEW : IDisposable
    {
        /// <summary>
        /// The finalizer does nothing, so an instance that is never disposed is not disconnected
        /// when it is collected.
        /// </summary>
        ~YAESU_NEW()
        {
        }

        #region Dispose
        private bool _disposed;
        /// <summary>
        /// Only the first call does any work, and later calls see _disposed and return. When
        /// disposing is false nothing is released, yet the object is still marked disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this._disposed)
            {
                if (disposing)
                {
                    // Disconnect clears isRunning itself once the port is closed.
                    this.Disconnect();
                }

                _disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Because the finalizer is empty, suppressing it only spares the collector from
            // running it.
            GC.SuppressFinalize(this);
        }
        #endregion

        /// <summary>
        /// Volatile fields in this class are read without locks. Volatile makes each write visible
        /// to other threads but does not make a read-then-write sequence atomic.
        /// </summary>
        private volatile bool isRunning;
        private RadioData RadioState { get; set; }
        private RadioData RadioSetState { get; set; }
        private RadioConfig RadioConfig { get; set; }

        private volatile string RadioModel = "";
        private volatile string RxVFO = "0";
        private volatile string TxVFO = "";

        private volatile string NoiseBlankerMode = "";
        private volatile string NoiseBlankerModeSub = "";

        private System.Threading.Timer TimerDisplayMessage;
        private System.Threading.Timer TimerFault;
        private System.Threading.Timer TimerExternalTune;

        private volatile bool _isTuning = false;
        private volatile bool _isMTuning = false;

        private long TxStartTime = 0;
        private volatile bool TxError = false;
        private volatile bool TxFromClient = false;
        private volatile string SerialPTTState = "0";
        private volatile string RxStatus = "";

        private object _sendPollLock = new object();

        /// <summary>
        /// Keys are strings, so these dictionaries sort by text rather than by number, for example
        /// "10" sorts before "9".
        /// </summary>
        private SortedDictionary<string, string> SidebandFilterIndexToFreq;
        private SortedDictionary<string, string> CwFilterIndexToFreq;
        private SortedDictionary<string, string> SidebandFilterFreqToIndex;
        private SortedDictionary<string, string> CwFilterFreqToIndex;

        private volatile string FreqDisplayedMessage = "";
        private volatile string FreqDisplayedMessageB = "";

        private volatile bool RotatorMoving = false;
        private volatile string CurrentRotatorPostion = "000";
        private volatile string DesiredRotatorPostion = "000";
        private volatile string RotatorStartPostion = "";

        private volatile bool ProcOn = false;
        private volatile bool FullBreakIn101 = false;
        private volatile bool isNew991Firmware = false;

        private volatile string LastPowerSetting = "";
        private volatile string CwBfo = "0";
        private volatile string RttyBfo = "0";
        private volatile string DataBfo = "0";
        private volatile string SsbBfo = "0";

        private volatile string OriginalCwBfo = "";
        private volatile string OriginalRttyBfo = "";
        private volatile string OriginalDataBfo = "";
        private volatile string OriginalSsbBfo = "";

        private int MyWait = 50;

        private bool _comEventAttached = false;
        int iPoll = 0;
        internal bool dataRecvd = false;
        private bool _ignorePoll = false;

        private ComPort com;

        private System.DateTime LastDataReceived = DateTime.Now;

        private volatile bool _txPwrError = false;
        private DateTime _lastHighSwr = System.DateTime.Now;

        Thread pollRadio;
        Thread pollTransitory;

        private volatile bool _monitorOn = false;
        private Object _powerlock = new Object();
        /// <summary>
        /// Starts 16 seconds in the past, so right after construction the time elapsed since this
        /// value already exceeds 16 seconds.
        /// </summary>
        private System.DateTime _lastPwrButn = System.DateTime.Now - TimeSpan.FromSeconds(16);

        string _orgMode = "";
        string _org_pwr = "";
        string _orgFSKPower = "";

        private bool PcCommandAnswered = false;

        private volatile bool FrontMicDisabled = false;

        public YAESU_NEW(ComPort _port, RadioConfig _config, RadioData _RadioState, RadioData _RadioSetState)
        {
            this.RadioConfig = _config;
            RadioState = _RadioState;
            RadioSetState = _RadioSetState;
            com = _port;

            // Set before MonitorForSetRequests is called, so the flag is already true for anything
            // that call starts. The port, config and state fields are assigned above for the same
            // reason.
            isRunning = true;

            this.MonitorForSetRequests();
        }
    }
}
