/*
 * Handles the serial side of the radio link. A background loop takes queued CW text, sends it in
 * 24-character KY commands once the radio reports its buffer empty, and mirrors each chunk into
 * RadioState's "CW" and "Elements" messages. Every port access goes through wrappers that hold
 * _sendPollLock so commands and replies from different threads never interleave. Each wrapper
 * returns false or "" when the port is closed, the lock is not obtained within one second, or the
 * call throws. The file also has a text splitter, a rounding helper that works on a log scale, and
 * a routine that resets filter slider ranges when the mode changes.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO.Ports;
using System.Threading;
using System.Media;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Linq;

namespace IXVALIN
{
    public partial class Kenwood : IDisposable
    {
        #region Functions

        private void ProcessKYCommandThread()
        {
            string _toSend = "", _packet;
            // start records the last chunk sent, so the loop ends after more than one idle second.
            DateTime start = DateTime.Now;
            bool _running = _kyRunThread && isRunning;

            while (_running)
            {
                // The shared queue is taken and cleared under the lock, so text added by other
                // threads while this batch is sent stays queued for the next pass.
                lock (_kyStringLock)
                {
                    _toSend = "";
                    if (_kyToSend.Length > 0)
                    {
                        _toSend = _kyToSend;
                        _kyToSend = "";
                    }
                }

                if (_toSend.Length > 0)
                {
                    // A 30-character string, for example, goes out as a 24-character chunk and
                    // then a 6-character one.
                    foreach (string _toSendSt in SplitByLength(_toSend, 24))
                    {
                        // This method only ever clears _kyEmpty, so it waits for something else to
                        // set it again, re-sending the "KY;" query on each pass (about 13 ms per
                        // pass with myComSend's pause).
                        while (!_kyEmpty && _kyRunThread && isRunning)
                        {
                            Thread.Sleep(3);
                            myComSend("KY;");
                        }
                        if (_kyRunThread && isRunning)
                        {
                            // Padding keeps every KY payload exactly 24 characters, so "CQ" is
                            // sent followed by 22 spaces.
                            _packet = _toSendSt.PadRight(24, ' ');
                            if (_packet.Trim().Length > 0)
                            {
                                // The display drops the padding but keeps one trailing space when
                                // the chunk ended in a space, so a word gap that falls on a chunk
                                // boundary still shows.
                                RadioState.message["CW"] = _packet.TrimEnd(' ') + (_toSendSt.EndsWith(" ") ? " " : "");
                                RadioState.FlagDirtyMessage("CW");
                                RadioState.message["Elements"] = CWKeying.TranslateCW(_packet.TrimEnd(' ')) + " " + (_toSendSt.EndsWith(" ") ? " " : "");
                                RadioState.FlagDirtyMessage("Elements");
                                myComSend("KY " + _packet + ";");
                                _kyEmpty = false;
                            }
                            else
                            {
                                // A chunk of only spaces is not sent; only the display is blanked.
                                RadioState.message["CW"] = " ";
                                RadioState.FlagDirtyMessage("CW");
                                RadioState.message["Elements"] = "  ";
                                RadioState.FlagDirtyMessage("Elements");
                            }
                            // Queries buffer status after each chunk and restarts the idle timer.
                            myComSend("KY;");
                            start = DateTime.Now;
                        }
                    }
                }
                Thread.Sleep(3);
                _running = _kyRunThread && isRunning;
                // With no new text for over a second the thread ends itself.
                if ((DateTime.Now - start).TotalSeconds > 1) _running = false;
            }
            // Clearing both fields on exit marks that no sender thread is running.
            _kyRunThread = false;
            _kyThread = null;
        }

        /// <summary>
        /// The pause after sending is 100 ms with wait and 10 ms otherwise. It happens after the
        /// lock is released, so it paces this caller without blocking other port users.
        /// </summary>
        private bool myComSend(string data, bool wait = false)
        {
            bool _retval;
            if (isRunning && com != null && com.IsOpen)
                if (Monitor.TryEnter(_sendPollLock, 1000))
                {
                    try
                    {
                        _retval = com.Send(data);
                    }
                    catch (Exception) { _retval = false; }
                    Monitor.Exit(_sendPollLock);
                    Thread.Sleep(wait ? 100 : 10);
                    return _retval;
                }
            return false;
        }

        /// <summary>
        /// An empty result cannot be told apart from a failure, a closed port or a lock timeout.
        /// </summary>
        private string myComReadTo(string readTo)
        {
            if (isRunning && com != null && com.IsOpen)
                if (Monitor.TryEnter(_sendPollLock, 1000))
                {
                    string _retval;
                    try
                    {
                        _retval = com.ReadTo(readTo);
                    }
                    catch (Exception) { _retval = ""; }
                    Monitor.Exit(_sendPollLock);
                    return _retval;
                }
            return "";
        }

        /// <summary>
        /// The lock is held across both the send and the reply, so no other command can slip in
        /// between; timeout and append go straight to com.SendAndReadTo.
        /// </summary>
        private string myComSendAndReadTo(string data, string readTo, int timeout = 300, bool append = false)
        {
            if (isRunning && com != null && com.IsOpen)
                if (Monitor.TryEnter(_sendPollLock, 1000))
                {
                    string _retval;
                    try
                    {
                        _retval = com.SendAndReadTo(data, readTo, timeout, append);
                    }
                    catch (Exception) { _retval = ""; }
                    Monitor.Exit(_sendPollLock);
                    return _retval;
                }
            return "";
        }

        /// <summary>
        /// Same locking as the other wrappers; minBytes and wait are passed through to
        /// com.SendAndRead unchanged.
        /// </summary>
        private string myComSendAndRead(string data, int minBytes, int wait = 300)
        {
            if (isRunning && com != null && com.IsOpen)
                if (Monitor.TryEnter(_sendPollLock, 1000))
                {
                    string _retval;
                    try
                    {
                        _retval = com.SendAndRead(data, minBytes, wait);
                    }
                    catch (Exception) { _retval = ""; }
                    Monitor.Exit(_sendPollLock);
                    return _retval;
                }
            return "";
        }

        /// <summary>
        /// Any exception is ignored and nothing is returned.
        /// </summary>
        private void myComReadAllBytes()
        {
            if (isRunning && com != null && com.IsOpen)
                if (Monitor.TryEnter(_sendPollLock, 1000))
                {
                    try
                    {
                        com.ReadAllBytes();
                    }
                    catch (Exception) { }
                    Monitor.Exit(_sendPollLock);
                }
        }

        // usefull functions
        // =================
        public IEnumerable<string> SplitByLength(string str, int maxLength)
        {
            // The iterator is lazy and the last chunk may be shorter: "ABCDEFG" with 3 yields
            // "ABC", "DEF", "G". An empty string yields nothing.
            for (int index = 0; index < str.Length; index += maxLength)
            {
                yield return str.Substring(index, Math.Min(maxLength, str.Length - index));
            }
        }

        /// <summary>
        /// expected must be in ascending order. The result is the nearer neighbour by ratio rather
        /// than by difference. For {10,20,50} and data 30, log(30/20)≈0.405 is less than
        /// log(50/30)≈0.511, so 20 is returned.
        /// </summary>
        private int RoundToScale(int[] expected, int data)
        {
            int _lower = expected[0], _higher = expected[expected.Length - 1];
            double _lowerDist, _higherDist;

            foreach (int _toTest in expected)
            {
                if (_toTest == data) return _toTest;
                // In ascending order this leaves _lower as the largest value not above data, or
                // the first value if all are above.
                if (_toTest <= data) _lower = _toTest;
            }
            for (int _index = expected.Length - 1; _index >= 0; _index--)
            {
                // Scanning downward leaves _higher as the smallest value not below data, or the
                // last value if all are below.
                if (expected[_index] >= data) _higher = expected[_index];
            }

            if (Math.Log(_lower) < Math.Log(data)) _lowerDist = Math.Log(data) - Math.Log(_lower);
            else _lowerDist = Math.Log(_lower) - Math.Log(data);
            _higherDist = 0;
            if (Math.Log(_higher) < Math.Log(data)) _higherDist = Math.Log(data) - Math.Log(_higher);
            else _higherDist = Math.Log(_higher) - Math.Log(data);
            // Ties go to the higher value, and data below the whole scale returns the first entry.
            if (Math.Min(_lowerDist, _higherDist) == _higherDist) return _higher;
            else return _lower;
        }

        // parsing reply commands
        // ======================
        private void ResetTS870Sliders(string _mode)
        {
            // Modes are matched by substring, and the first branch that matches wins, so the order
            // of these checks decides which mode applies.
            if (_mode.Contains("SB")) // LSB or USB
            {
                // A range and slider are written and flagged dirty only when the range actually
                // differs. The slider resets to the range minimum on a real mode change, not on
                // every reply.
                if (RadioState.range["Low Cut"] != "0,100,M10 Hz")
                {
                    RadioState.range["Low Cut"] = "0,100,M10 Hz";
                    RadioState.FlagDirtyRange("Low Cut");
                    RadioState.slider["Low Cut"] = "0";
                    RadioState.FlagDirtySlider("Low Cut");
                }
                if (RadioState.range["High Cut"] != "1400,6000, Hz")
                {
                    RadioState.range["High Cut"] = "1400,6000, Hz";
                    RadioState.FlagDirtyRange("High Cut");
                    RadioState.slider["High Cut"] = "1400";
                    RadioState.FlagDirtySlider("High Cut");
                }
            }
            else if (_mode.Contains("AM")) // AM
            {
                if (RadioState.range["Low Cut"] != "0,50,M10 Hz")
                {
                    RadioState.range["Low Cut"] = "0,50,M10 Hz";
                    RadioState.FlagDirtyRange("Low Cut");
                    RadioState.slider["Low Cut"] = "0";
                    RadioState.FlagDirtySlider("Low Cut");
                }
                if (RadioState.range["High Cut"] != "2500,7000, Hz")
                {
                    RadioState.range["High Cut"] = "2500,7000, Hz";
                    RadioState.FlagDirtyRange("High Cut");
                    RadioState.slider["High Cut"] = "2500";
                    RadioState.FlagDirtySlider("High Cut");
                }
            }
            else if (_mode.Contains("CW")) // CW or CW-R
            {
                if (RadioState.range["Fltr Width"] != "5,100,M10 Hz")
                {
                    RadioState.range["Fltr Width"] = "5,100,M10 Hz";
                    RadioState.FlagDirtyRange("Fltr Width");
                    RadioState.slider["Fltr Width"] = "5";
                    RadioState.FlagDirtySlider("Fltr Width");
                }
                if (RadioState.range["IF Shift"] != "400,1000, Hz")
                {
                    RadioState.range["IF Shift"] = "400,1000, Hz";
                    RadioState.FlagDirtyRange("IF Shift");
                    RadioState.slider["IF Shift"] = "400";
                    RadioState.FlagDirtySlider("IF Shift");
                }
            }
            else if (_mode.Contains("FSK")) // FSK or FSK-R
            {
                // FSK and FM change only "Fltr Width", so "IF Shift" keeps whatever range it
                // already had.
                if (RadioState.range["Fltr Width"] != "25,150,M10 Hz")
                {
                    RadioState.range["Fltr Width"] = "25,150,M10 Hz";
                    RadioState.FlagDirtyRange("Fltr Width");
                    RadioState.slider["Fltr Width"] = "25";
                    RadioState.FlagDirtySlider("Fltr Width");
                }
            }
            else if (_mode.Contains("FM")) // FM
            {
                if (RadioState.range["Fltr Width"] != "500,1400,M10 Hz")
                {
                    RadioState.range["Fltr Width"] = "500,1400,M10 Hz";
                    RadioState.FlagDirtyRange("Fltr Width");
                    RadioState.slider["Fltr Width"] = "500";
                    RadioState.FlagDirtySlider("Fltr Width");
                }
            }
        }

        #endregion
    }
}
