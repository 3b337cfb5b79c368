/*
 * Watches one modem-status input of a serial port (CTS, DSR or DCD) and raises PTTOn or PTTOff as
 * that line is asserted or released. Start opens the port, subscribes to pin-change events and may
 * raise RTS. A one-shot timer re-arms itself every 100 ms to release PTT when a release edge was
 * missed. The pin handler and the timer callback, which runs on a thread-pool thread, share
 * _pttState and the timestamps. Stop detaches and closes the port, and the finalizer disposes the
 * timer.
 */
using System;
using System.IO.Ports;
using System.Threading;

namespace IXVALIN
{
    public class PTTDetect
    {
        public enum PTTPin : int
        {
            CTS = 0,
            DSR = 1,
            DCD = 2
        }

        public event EventHandler PTTOn = null;
        public event EventHandler PTTOff = null;
        /// <summary>
        /// When false, pin changes are not reported; any pin event while PTT is held releases it,
        /// and the timer check does nothing.
        /// </summary>
        public bool Enabled = false;

        private ComPort _port;
        private PTTPin _pinToUse;
        public Object _pttStateLock = new Object();
        private volatile bool _pttState = false;
        private System.Timers.Timer _timerSanityCheck;
        private bool eventsAttached = false;
        private bool _signalWithRTSPin = false;
        private bool _timerSanityCheckEventAttached = false;

        private Exception _lastException = null;
        private DateTime _lastPttOn = DateTime.Now;
        /// <summary>
        /// The timer never releases PTT within this time after the last PTT-on.
        /// </summary>
        private TimeSpan _pttOnDelay = TimeSpan.FromMilliseconds(500);
        private TimeSpan _debounceDelay = TimeSpan.FromMilliseconds(25); // this is a bit high, but at least protects against micro changes
        /// <summary>
        /// Updated on every pin event, including pins not being watched; the timer acts only once
        /// it is at least the debounce delay old.
        /// </summary>
        private DateTime _lastPinChanged = DateTime.Now;

        public PTTDetect(ComPort port, PTTPin pinToUse, bool signalWithRTSPin = false)
        {
            Enabled = true;
            _port = port;
            _pinToUse = pinToUse;
            _signalWithRTSPin = signalWithRTSPin;

            // The timer starts ticking here, before Start is called; its checks do nothing while
            // _pttState is false.
            _timerSanityCheck = new System.Timers.Timer(100);
            _timerSanityCheck.AutoReset = false; // we aren't guaranteed that the sanity check will continue to be scheduled, with the high load some applications are going to be experiencing
            _timerSanityCheck.Enabled = true;
            _timerSanityCheck.Elapsed += new System.Timers.ElapsedEventHandler(_timerSanityCheck_Elapsed);
            _timerSanityCheckEventAttached = true;
        }

        ~PTTDetect()
        {
            // Detaches and disposes the timer at most once.
            if (_timerSanityCheckEventAttached)
            {
                _timerSanityCheckEventAttached = false;
                _timerSanityCheck.Elapsed -= new System.Timers.ElapsedEventHandler(_timerSanityCheck_Elapsed);
                _timerSanityCheck.Enabled = false;
                _timerSanityCheck.Dispose();
            }
        }

        public bool IsStarted
        {
            get { return eventsAttached; }
        }

        public Exception LastException
        {
            get { return _lastException; }
        }

        public bool Start()
        {
            try
            {
                // An open failure is kept in LastException and reported as false.
                if (!_port.IsOpen)
                    _port.Open();
            }
            catch (Exception e1)
            {
                _lastException = e1;
                return false;
            }

            // Returns true only when this call newly attaches the pin handler and starts the
            // timer; a second call while started returns false.
            if (!eventsAttached)
            {
                Thread.Sleep(100);
                _port.PinChanged += new SerialPinChangedEventHandler(_port_PinChanged);
                eventsAttached = true;
                
                try
                {
                    if (_signalWithRTSPin)
                        _port.RtsEnable = true;

                    _timerSanityCheck.Interval = 100;
                    _timerSanityCheck.Start();
                    return true;
                }
                catch (Exception exCatch)
                {
                    _lastException = exCatch;
                    // If raising RTS or starting the timer fails, Stop detaches the handler and
                    // closes the port again.
                    Stop();
                    return false;
                }
            }

            return false;
        }

        private void HitPTT(bool on)
        {
            // Events fire on every call, even if the state is unchanged, on the thread that
            // reported the change; the PTT-on time starts the hold used by the timer check.
            if (on)
            {
                _pttState = true;
                _lastPttOn = DateTime.Now;
                if (PTTOn != null)
                    PTTOn.Invoke(this, EventArgs.Empty);
            }
            else
            {
                _pttState = false;
                if (PTTOff != null)
                    PTTOff.Invoke(this, EventArgs.Empty);
            }
        }

        private void _port_PinChanged(object sender, SerialPinChangedEventArgs e)
        {
            if (Enabled)
            {
                // Only changes of the chosen pin are reported, with that pin's current level. For
                // example, with CTS chosen, a CtsChanged event while CtsHolding is true raises
                // PTTOn.
                switch (e.EventType)
                {
                    case SerialPinChange.CtsChanged:
                        if (_pinToUse == PTTPin.CTS)
                            HitPTT(_port.CtsHolding);
                        break;
                    case SerialPinChange.CDChanged:
                        if (_pinToUse == PTTPin.DCD)
                            HitPTT(_port.CDHolding);
                        break;
                    case SerialPinChange.DsrChanged:
                        if (_pinToUse == PTTPin.DSR)
                            HitPTT(_port.DsrHolding);
                        break;
                }
            }
            else if (_pttState)
            {
                HitPTT(false);
            }

            _lastPinChanged = DateTime.Now;
        }

        private void _timerSanityCheck_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (Enabled)
            {
                // Catches a missed release edge. For example, PTT goes on at t=0 and the pin then
                // drops without an event; the first tick after 500 ms with no pin event in the
                // last 25 ms finds the pin not holding and raises PTTOff.
                if (_pttState && DateTime.Now - _lastPttOn > _pttOnDelay)
                {
                    if (DateTime.Now - _lastPinChanged > _debounceDelay)
                    {
                        switch (_pinToUse)
                        {
                            case PTTPin.CTS:
                                if (!_port.CtsHolding)
                                    HitPTT(false);
                                break;
                            case PTTPin.DCD:
                                if (!_port.CDHolding)
                                    HitPTT(false);
                                break;
                            case PTTPin.DSR:
                                if (!_port.DsrHolding)
                                    HitPTT(false);
                                break;
                        }
                    }
                }
            }

            // Re-armed on every tick, even while disabled or stopped, so the check keeps running
            // until the finalizer disposes the timer.
            _timerSanityCheck.Interval = 100;
            _timerSanityCheck.Start();
        }

        public void Stop()
        {
            // Does nothing unless started; the timer is left running.
            if (eventsAttached)
            {
                eventsAttached = false;
                _port.PinChanged -= new SerialPinChangedEventHandler(_port_PinChanged);
                if (_port != null)
                {
                    if (_port.IsOpen)
                        _port.Close();
                }
            }
        }
    }
}
