using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Xunit;

namespace IXVALIN.Tests
{
    /// <summary>
    /// Amplifier (KPA500, KPA1500 serial and network) and Tuner (KAT500) through their own public
    /// calls, against the stand-ins. Find tries each port SerialPort.GetPortNames lists with
    /// new Amplifier/Tuner(driver, port, rate, timeout) and ConnectAndWait; a pseudo-terminal is not
    /// listed under mono, so the tests take that step with the stand-in's port.
    /// </summary>
    public class ElecraftAmpTunerTests
    {
        /// <summary>
        /// How long the drivers wait for each answer while they connect.
        /// </summary>
        private const int Timeout = 1000;

        /// <summary>
        /// Collects the events an Amplifier or Tuner raises, as "Name item=data".
        /// </summary>
        private class Events
        {
            /// <summary>
            /// Every read and write takes a lock on this list, because Saw counts entries while
            /// handlers may be adding them.
            /// </summary>
            private readonly List<string> seen = new List<string>();

            public void Add(string text) { lock (seen) seen.Add(text); }
            /// <summary>
            /// Builds "Name item=data"; when the item is empty this gives strings such as "Fault
            /// =HI TEMP" or "Firmware =01.54".
            /// </summary>
            public ItemDataEventHandler Handler(string name) { return (s, e) => Add(name + " " + e.Item + "=" + e.Data); }
            /// <summary>
            /// True once the event was raised the given number of times.
            /// </summary>
            public bool Saw(string text, int times = 1)
            {
                // Succeeds once at least `times` matching entries exist, waiting up to 10 s; with
                // times = 2, one earlier matching event is not enough.
                return HrdClient.WaitFor(() => { lock (seen) return seen.FindAll(x => x == text).Count >= times; }, 10000);
            }
        }

        /// <summary>
        /// Subscribes to every amplifier event the tests check; call it before ConnectAndWait so
        /// events raised during the connect are recorded.
        /// </summary>
        private static Events Watch(Amplifier amp)
        {
            Events events = new Events();
            // Connected carries no item or data, so it is recorded as the bare name "Connected".
            amp.Connected += (s, e) => events.Add("Connected");
            amp.Button += events.Handler("Button");
            amp.Dropdown += events.Handler("Dropdown");
            amp.Meter += events.Handler("Meter");
            amp.Fault += events.Handler("Fault");
            amp.FirmwareVer += events.Handler("Firmware");
            return events;
        }

        [Fact]
        public void KPA500IsFoundSwitchedOnAndReportsMetersBandAndFaults()
        {
            using (StandIn device = new StandIn("kpa500.py", "off"))
            {
                Amplifier amp = new Amplifier(Amplifier.Drivers.KPA500, device.Port, 38400, Timeout);
                Events events = Watch(amp);
                try
                {
                    Assert.True(amp.ConnectAndWait(10000));
                    // the powered-off amplifier answers the bare prompt and is switched on with "P"
                    Assert.True(device.Received("SET on True"));
                    Assert.True(events.Saw("Connected"));
                    Assert.True(events.Saw("Firmware =01.54"));
                    Assert.True(events.Saw("Dropdown Band=20m"));
                    device.Control("power 400");
                    device.Control("swr 1.3");
                    Assert.True(events.Saw("Meter Power=400"));
                    Assert.True(events.Saw("Meter SWR=13"));
                    device.Control("operate 1");
                    Assert.True(events.Saw("Button OPER=1"));
                    device.Control("fault 04");
                    Assert.True(events.Saw("Fault =HI TEMP"));
                    // Read straight from AmpState without a wait: after the fault the test expects
                    // OPER to be 0, even though operate was set to 1 above.
                    Assert.Equal("0", amp.AmpState.GetButton("OPER"));
                }
                finally { amp.Close(); }
                // Checked after Close and before Dispose, so isConnected must drop during Close
                // itself.
                Assert.False(amp.AmpState.isConnected);
                amp.Dispose();
            }
        }

        [Fact]
        public void KPA500SwitchesOperateStandbyBandAndClearsFaults()
        {
            using (StandIn device = new StandIn("kpa500.py"))
            {
                Amplifier amp = new Amplifier(Amplifier.Drivers.KPA500, device.Port, 38400, Timeout);
                Events events = Watch(amp);
                try
                {
                    Assert.True(amp.ConnectAndWait(10000));
                    // requests made before the driver is done with the connect are dropped with it
                    Assert.True(events.Saw("Connected"));
                    Assert.True(events.Saw("Dropdown Band=20m"));
                    Assert.True(amp.SetButton("OPER", "1"));
                    Assert.True(device.Received("SET operate True"));
                    Assert.True(events.Saw("Button OPER=1"));
                    Assert.True(amp.SetButton("STBY", "1"));
                    Assert.True(device.Received("SET operate False"));
                    // Two STBY=1 events are needed, because one raised before this request would
                    // otherwise satisfy the check on its own.
                    Assert.True(events.Saw("Button STBY=1", 2));
                    Assert.True(amp.SetDropdown("Band", "40m"));
                    Assert.True(device.Received("SET band 3"));
                    Assert.True(events.Saw("Dropdown Band=40m"));
                    device.Control("fault 02");
                    Assert.True(events.Saw("Fault =HI CURR"));
                    Assert.True(amp.SetButton("CLEAR", "1"));
                    Assert.True(device.Received("SET fault 00"));
                    // Clearing the fault is confirmed by a second "AMP ON" fault event, not only
                    // by the "SET fault 00" line.
                    Assert.True(events.Saw("Fault =AMP ON", 2));
                    // A button name the driver does not know makes SetButton return false instead
                    // of throwing.
                    Assert.False(amp.SetButton("No Such Button", "1"));
                }
                finally { amp.Close(); amp.Dispose(); }
            }
        }

        [Fact]
        public void KPA1500OnItsSerialPortSwitchesOperateAntennaAndBypass()
        {
            using (StandIn device = new StandIn("kpa1500.py", "off"))
            {
                Amplifier amp = new Amplifier(Amplifier.Drivers.KPA1500, device.Port, 38400, Timeout);
                Events events = Watch(amp);
                try
                {
                    Assert.True(amp.ConnectAndWait(10000));
                    Assert.True(device.Received("SET on True"));
                    Assert.True(events.Saw("Connected"));
                    Assert.True(events.Saw("Button ANT1=1"));
                    // each request is made once the one before it is done with: a request made
                    // while the driver works through others is dropped with them
                    Assert.True(amp.SetButton("OPER", "1"));
                    Assert.True(device.Received("SET operate True"));
                    Assert.True(events.Saw("Button OPER=1"));
                    Assert.True(amp.SetButton("ANT2", "1"));
                    Assert.True(device.Received("SET antenna 2"));
                    // ANT1 must be seen off twice, so a single earlier ANT1=0 event does not pass
                    // the check.
                    Assert.True(events.Saw("Button ANT1=0", 2));
                    Assert.True(amp.SetButton("BYP", "1"));
                    Assert.True(device.Received("SET bypass True"));
                    Assert.True(events.Saw("Button BYP=1"));
                    Assert.True(amp.SetDropdown("Band", "15m"));
                    Assert.True(device.Received("SET band 7"));
                    Assert.True(events.Saw("Dropdown Band=15m"));
                    Assert.True(amp.SetButton("STBY", "1"));
                    Assert.True(device.Received("SET operate False"));
                    device.Control("power 1200");
                    Assert.True(events.Saw("Meter Power=1200"));
                    device.Control("fault 91");
                    // The fault text is compared exactly as the driver raises it, including "hard"
                    // joined on with no space.
                    Assert.True(events.Saw("Fault =SWR HIGHhard"));
                }
                finally { amp.Close(); amp.Dispose(); }
            }
        }

        [Fact]
        public void KPA1500SerialCloseDisconnectsWithoutWaitingOutItsTimeout()
        {
            using (StandIn device = new StandIn("kpa1500.py"))
            {
                Amplifier amp = new Amplifier(Amplifier.Drivers.KPA1500, device.Port, 38400, Timeout);
                Events events = Watch(amp);
                try
                {
                    Assert.True(amp.ConnectAndWait(10000));
                    Assert.True(events.Saw("Connected"));
                    // The state object is kept before Close so it can be checked right after Close
                    // returns.
                    AmpState state = amp.AmpState;
                    Stopwatch watch = Stopwatch.StartNew();
                    amp.Close();
                    Assert.False(state.isConnected);
                    // 2000 ms is twice the 1000 ms per-answer Timeout, so Close must return
                    // without waiting out a full answer timeout.
                    Assert.True(watch.ElapsedMilliseconds < 2000, "Close took " + watch.ElapsedMilliseconds + " ms");
                }
                finally { amp.Dispose(); }
            }
        }

        [Fact]
        public void KPA1500OverTheNetworkConnectsSwitchesAndIsWokenOnLoopback()
        {
            using (StandIn device = new StandIn("kpa1500.py", "--tcp"))
            {
                int port = int.Parse(device.Port);
                Amplifier amp = new Amplifier(Amplifier.Drivers.KPA1500, "", 0, Timeout, true, "127.0.0.1", port);
                Events events = Watch(amp);
                try
                {
                    Assert.True(amp.ConnectAndWait(10000));
                    Assert.True(events.Saw("Connected"));
                    Assert.True(amp.SetButton("OPER", "1"));
                    Assert.True(device.Received("SET operate True"));
                    Assert.True(amp.SetButton("ANT2", "1"));
                    Assert.True(device.Received("SET antenna 2"));
                    Assert.True(events.Saw("Button ANT2=1"));
                }
                finally { amp.Close(); amp.Dispose(); }

                // the first connect kept the amplifier's MAC; switched off, it is woken before the
                // next connect, by a packet sent to 127.0.0.1 on its port
                device.Control("off");
                Assert.True(device.Received("SET on False"));
                // Counting the lines first means only lines logged after this point are searched
                // for the wake packet.
                int before = device.Lines.Count;
                amp = new Amplifier(Amplifier.Drivers.KPA1500, "", 0, Timeout, true, "127.0.0.1", port);
                try
                {
                    Assert.True(amp.ConnectAndWait(10000));
                    Assert.Contains(device.Lines.Skip(before), l => l.StartsWith("WAKE 00:1F:2E:3D:4C:5B"));
                    // PWR reads 1 after the connect, so the amplifier that was switched off is
                    // reported on again.
                    Assert.Equal("1", amp.AmpState.GetButton("PWR"));
                }
                finally { amp.Close(); amp.Dispose(); }
            }
        }

        [Fact]
        public void KAT500IsFoundAndSwitchesAntennaBypassAndTune()
        {
            using (StandIn device = new StandIn("kat500.py"))
            {
                Tuner tuner = new Tuner(Tuner.Drivers.KAT500, device.Port, 38400, Timeout);
                Events events = new Events();
                tuner.Connected += (s, e) => events.Add("Connected");
                tuner.Dropdown += events.Handler("Dropdown");
                tuner.Button += events.Handler("Button");
                tuner.Meter += events.Handler("Meter");
                tuner.Fault += events.Handler("Fault");
                try
                {
                    Assert.True(tuner.ConnectAndWait(10000));
                    Assert.True(events.Saw("Connected"));
                    Assert.True(events.Saw("Dropdown Band=20m"));
                    Assert.True(tuner.SetDropdown("Antenna", "Two"));
                    Assert.True(device.Received("SET antenna 2"));
                    Assert.True(events.Saw("Dropdown Antenna=Two"));
                    Assert.True(tuner.SetButton("BYP", "1"));
                    Assert.True(device.Received("SET bypass True"));
                    Assert.True(events.Saw("Button BYP=1"));
                    Assert.True(tuner.SetButton("Tune", "1"));
                    // A tune request must produce both lines, the tune being switched on and then
                    // off again.
                    Assert.True(device.Received("SET tune True"));
                    Assert.True(device.Received("SET tune False"));
                    device.Control("power 100");
                    device.Control("swr 1.25");
                    Assert.True(events.Saw("Meter VFWD=100"));
                    Assert.True(events.Saw("Meter VSWR=1.25"));
                    device.Control("fault 3");
                    Assert.True(events.Saw("Fault =3"));
                }
                finally { tuner.Close(); }
                // After Close the tuner must no longer report itself connected; Dispose follows
                // only once that has been checked.
                Assert.False(tuner.TunerState.isConnected);
                tuner.Dispose();
            }
        }
    }
}
