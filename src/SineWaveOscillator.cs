/*
 * Plays a continuous sine tone through NAudio on one static background thread. The first
 * PlaySineWave call builds a WaveOut or DirectSoundOut player fed by an oscillator wrapped in a
 * VolumeWaveProvider16, and calls made while that thread is alive only retune it. StopSineWave and
 * Dispose clear isRunning; the thread's 100 ms poll then exits, disposes the player and nulls the
 * shared statics. The Volume setter fades the wrapper's level up or down according to
 * SinewaveTransition.
 */
using System;
using System.Threading;
using NAudio.Wave;

namespace IXVALIN
{
    public class SineWaveOscillator : WaveProvider16
    {
        public static int DeviceNumber = 0;  // WaveOut uses device number
        public static Guid PlaybackDevice = DirectSoundOut.DSDEVID_DefaultPlayback; // DirectSoundOut uses guid (not NAudio default playout device)
        public static volatile bool UseDirectSound = false;
        public static volatile bool LowLatencySideTone = true;
        private static Thread _playbackThread = null;
        private static SineWaveOscillator osc;
        private static VolumeWaveProvider16 vwp = null;
        private static bool isRunning = false;
        private static IWavePlayer waveOut;
        private static object waveOutLock = new object();

        public static void PlaySineWave(int frequencyHz)
        {
            // Full-scale 32767 for DirectSound, half-scale 16384 for WaveOut.
            short amplitude = UseDirectSound ? System.Convert.ToInt16(32767) : System.Convert.ToInt16(16384);

            // Only the first call creates the thread; later calls while it runs just retune
            // the running oscillator. A thread that is stopping is waited for first.
            Thread previousThread = _playbackThread;
            // The stopping thread sets _playbackThread to null as its last step, so after Join the
            // null check below starts a fresh thread.
            if (previousThread != null && !isRunning)
                previousThread.Join();
            if (_playbackThread == null)
            {
                isRunning = true;
                _playbackThread = new Thread(() =>
                {
                    // Creating and disposing the device can throw where there is no Windows audio;
                    // that ends this thread, not the process.
                    try
                    {
                    if (UseDirectSound)
                        waveOut = new DirectSoundOut(PlaybackDevice, LowLatencySideTone ? 40:80);
                    else
                    {
                        waveOut = new WaveOut();
                        ((WaveOut)waveOut).DeviceNumber = DeviceNumber;
                        if (LowLatencySideTone)
                        {
                            ((WaveOut)waveOut).NumberOfBuffers = 3;
                            ((WaveOut)waveOut).DesiredLatency = 60;
                        }
                        else
                        {
                            ((WaveOut)waveOut).NumberOfBuffers = 3;
                            ((WaveOut)waveOut).DesiredLatency = 100;
                        }
                    }
                    // The using block disposes the player whether the loop ends normally or
                    // throws.
                    using (waveOut)
                    {
                        try
                        {
                            System.Diagnostics.Debug.WriteLine("SideTone created, volume = 0, starting");
                            osc = new SineWaveOscillator(8000); // lower sample rate for lower CPU
                            vwp = new VolumeWaveProvider16(osc);
                            // The tone stays silent until the Volume setter runs with
                            // SinewaveTransition false and raises this level to 1.
                            vwp.Volume = 0.0f; // prevent pop
                            waveOut.Init(vwp);
                            waveOut.Play();   // kick the player alive it will only wake up when there is a sample to be played
                            osc.Amplitude = amplitude;
                            osc.Frequency = frequencyHz;
                            waveOut.Volume = 1.0f;
                            while (isRunning == true)
                            {
                                Thread.Sleep(100); //thread exit latency
                                lock (waveOutLock)
                                {
                                    // Checked under waveOutLock so that Stop or Dispose on another
                                    // thread cannot change waveOut midway through this test;
                                    // StopSineWave's Stop makes the state Stopped, ending the loop
                                    // within about 100 ms.
                                    if (!isRunning || waveOut == null || waveOut.PlaybackState == PlaybackState.Stopped)
                                        break;
                                }

                            }
                        }
                        catch (Exception ex1)
                        {
                            System.Diagnostics.Debug.WriteLine("SideTone Various exception: {0}", ex1.Message);
                        }
                    }
                    }
                    catch (Exception ex2)
                    {
                        System.Diagnostics.Debug.WriteLine("SideTone device exception: {0}", ex2.Message);
                    }
                    // Clearing these statics lets the next PlaySineWave create a new thread, and
                    // makes the Volume setter skip its work.
                    waveOut = null;
                    osc = null;
                    vwp = null;
                    _playbackThread = null;
                    System.Diagnostics.Debug.WriteLine("SideTone ended");
                });
                _playbackThread.Name = "SideToneDeviceThread";
                _playbackThread.Priority = ThreadPriority.Normal;
                // A background thread does not keep the process alive at exit.
                _playbackThread.IsBackground = true;
                _playbackThread.Start();
            }
            else
            {
                // thread is already running just change frequency
                if (_playbackThread.IsAlive)
                {
                    // osc is null between thread start and its construction, so a retune arriving
                    // that early is dropped.
                    if (osc != null)
                    {
                        osc.Frequency = frequencyHz;
                        osc.Amplitude = amplitude;
                        System.Diagnostics.Debug.WriteLine("SideTone frequency = {0}", frequencyHz);
                    }
                }
            }
        }


        public static void StopSineWave()
        {
            lock (waveOutLock)
            {
                if (waveOut != null)
                    waveOut.Stop();
            }
            isRunning = false;
        }

        public static void Dispose()
        {
            lock (waveOutLock)
            {
                if (waveOut!=null)
                {
                    // Setting waveOut to null makes the playback loop break at its next check.
                    waveOut.Dispose();
                    waveOut = null;
                }
            }            
            isRunning = false;
        }

        static private object _sinewaveLock = new object();
        static private bool _sinewaveTransition = false;
        /// <summary>
        /// Selects the Volume setter's direction: true fades the wrapper to 0, false raises it to
        /// 1.
        /// </summary>
        public static bool SinewaveTransition 
        {
            get
            {
                lock (_sinewaveLock)
                    return _sinewaveTransition;
            }
            set
            {
                lock (_sinewaveLock)
                    _sinewaveTransition = value;
            }
        }

        /// <summary>
        /// There is a bug with Japanese Sound drivers that loud pops like a static discharge into microphone when sidetone starts
        /// we can eleviate some of that problem by transitioning the volume from 0 to 1
        /// </summary>
        public static float Volume
        {
            set
            {
                if (!SinewaveTransition)
                {    
                    // Raising the wrapper to 1 and sleeping 20 or 40 ms lets the buffered silence
                    // drain before the device volume is set; value is applied only while the
                    // player is Playing.
                    if (waveOut != null && osc != null  && vwp!=null && vwp.Volume != 1.0f)
                    {
                        System.Diagnostics.Debug.WriteLine("SideTone transitioning volume from {0} to 1", vwp.Volume);
                        vwp.Volume = 1.0f;
                        System.Threading.Thread.Sleep(LowLatencySideTone?20:40);
                    }
                    if (waveOut != null && waveOut.PlaybackState == PlaybackState.Playing)
                        waveOut.Volume = value;
                }
                else
                {
                    // Dropping the wrapper to 0 and waiting 80 or 120 ms mutes the tone in the
                    // source. Device volume is then reset to 1, so the next raise starts at full
                    // device level behind a silent source.
                    if (waveOut != null && osc != null  && vwp.Volume != 0.0f)
                    {
                        System.Diagnostics.Debug.WriteLine("SideTone transitioning volume from {0} to 0", vwp.Volume);
                        vwp.Volume = 0.0f;
                        System.Threading.Thread.Sleep(LowLatencySideTone?80:120);
                        
                        lock (waveOutLock)
                        {
                            if (waveOut != null)
                                waveOut.Volume = 1.0f;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Mono 16-bit format at the given sample rate.
        /// </summary>
        public SineWaveOscillator(int sampleRate)
            : base(sampleRate, 1)
        {
        }

        public double Frequency { get; set; }

        public short Amplitude { get; set; }

        double phaseAngle;
        public override int Read(short[] buffer, int offset, int sampleCount)
        {
            for (int n = 0; n < sampleCount; n++)
            {
                buffer[offset + n] = (short)(Amplitude * Math.Sin(phaseAngle));
                // Per-sample phase step is 2π·Frequency/SampleRate, e.g. 800 Hz at 8000 Hz gives
                // 0.628 rad, ten samples per cycle. Phase is kept across calls, so changing
                // Frequency does not break the waveform; subtracting 2π keeps the angle small.
                phaseAngle += 2 * Math.PI * Frequency / WaveFormat.SampleRate;
                if (phaseAngle > 2 * Math.PI)
                    phaseAngle -= 2 * Math.PI;
            }
            // The full requested count is returned each time, so the stream never signals its end.
            return sampleCount;
        }
    }
}
