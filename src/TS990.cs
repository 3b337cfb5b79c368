/*
 * Drives one transceiver over a serial port. It opens the port and probes handshaking, then polls
 * the radio in batches. It parses each ';'-terminated reply into RadioState, and turns client
 * requests found in RadioSetState into outgoing commands. Three background threads cooperate: the
 * set-request monitor started by the constructor, the polling thread started by Connect, and a CW
 * sender thread started on demand, while the serial DataReceived handler feeds ParseCommand. All
 * port access goes through the myCom helpers, which serialise on _sendPollLock, and the handler
 * sets dataRecvd so the poller sends its next batch only after input has arrived. Changes reach
 * the client as RadioState values plus FlagDirty calls, and Disconnect stops every loop by
 * clearing isRunning.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Threading;
using System.Collections.Generic;
using System.Text;
namespace IXVALIN
{
	/// <summary>
	/// Kenwood TS-990 protocol driver
	/// </summary>
	public class TS990 : IDisposable
	{
		#region Properties
		#region Private
		/// <summary>
		/// Reported state of the radio; ParseCommand and the set methods write values here and call
		/// its FlagDirty methods so the client sees each change.
		/// </summary>
		private RadioData RadioState { get; set; }
		/// <summary>
		/// Requests from the client: MonitorForSetRequests reads its connect and close flags and
		/// its dirty lists, and SetFrequency writes the current value back into it when VFO lock
		/// refuses a change.
		/// </summary>
		private RadioData RadioSetState { get; set; }
		/// <summary>
		/// Serial settings (port, baud rate, DTR and RTS use) read only by Connect.
		/// </summary>
		private RadioConfig RadioConfig { get; set; }
		#endregion
		#region Private Flags

		/// <summary>
		/// When not empty, FA replies show this text instead of the parsed frequency; SetFrequency
		/// sets it to "LOCKED", ParseRM sets it to "HIGHSWR", and TimerEventDisplay clears it.
		/// </summary>
		private volatile string FreqDisplayError = "";
		/// <summary>
		/// Same role as FreqDisplayError for FB replies and frequencyB; only SetFrequencyB sets it.
		/// </summary>
		private volatile string FreqDisplayErrorB = "";
		/// <summary>
		/// Set by the high-SWR abort in ParseRM; while true, TX and RX replies are ignored so the
		/// button states written by the abort stay as they are until TimerEventDisplay clears the
		/// flag.
		/// </summary>
		private volatile bool TxError = false;
		/// <summary>
		/// True while the client keyed the transmitter through the TX or TXd button; ParseRM aborts
		/// for high SWR only when this is set.
		/// </summary>
		private volatile bool TxFromClient = false;
		#endregion
		#endregion
		#region Fields
		#region Miscellaneous
		/// <summary>
		/// Master run flag read by every loop and by each myCom helper; Disconnect clears it, which
		/// ends the monitor, polling and CW threads and makes later sends return false without
		/// touching the port.
		/// </summary>
		private volatile bool isRunning;
		/// <summary>
		/// Port wrapper; Disconnect sets it to null, so every use checks it first.
		/// </summary>
		private ComPort com;
		private System.Threading.Thread pollRadio;
		/// <summary>
		/// Serialises all port reads and writes; the DataReceived handler holds it while it drains
		/// and parses input, so sends from other threads wait until that parsing is done.
		/// </summary>
		private object _sendPollLock = new object();
		/// <summary>Flag indicating that handshaking will be used</summary>
		private bool _handshakingRequired = false;
		/// <summary>
		/// Tracks whether com_DataReceived is subscribed, so the attach and detach steps in
		/// Connect, Disconnect, PollingThread and SetButnPWR each run once; a detached handler is
		/// also part of the powered-off state that PollingThread watches for.
		/// </summary>
		private bool _comEventAttached = false;
		/// <summary>
		/// Timer whose callback clears display errors and the Faults message; created disarmed in
		/// InitDriverFeatures and stopped again by its own callback.
		/// </summary>
		private System.Threading.Timer ErrDisplayTimer = null;
		/// <summary>
		/// Timer that ends a TXt transmission 15 seconds after SetButnTXt starts it.
		/// </summary>
		private System.Threading.Timer TimerTXtButn = null;
		#endregion
		#region Internal Indexers
		/// <summary>
		/// Index of the next Poll step; Poll advances it after each call and its default case wraps
		/// it to start a new cycle.
		/// </summary>
		internal int iPoll = 0;
		/// <summary>
		/// Set by com_DataReceived once input has been parsed; PollingThread sends the next Poll
		/// batch only while it is true and clears it before sending.
		/// </summary>
		internal bool dataRecvd = false;
		/// <summary>
		/// True while a power change runs or the radio has been switched off; PollingThread then
		/// sends no Poll batches.
		/// </summary>
		internal bool _ignorePoll = false;
		/// <summary>
		/// Counts 100 ms polling ticks without input; past 15 the poller forces dataRecvd so a lost
		/// reply cannot stall polling.
		/// </summary>
		internal int _pollWait = 0;
		/// <summary>
		/// True until the first full poll cycle ends, so the ready message is reported once per
		/// Connect.
		/// </summary>
		internal bool _initialPoll = true;
		/// <summary>
		/// Counts full poll cycles that found the Faults message still set; Poll clears the message
		/// when the count passes 10.
		/// </summary>
		private int _faultCount = 0;
		internal object resultLock = new object();
		/// <summary>
		/// Shared out target for the Parse methods called by ParseCommand; only the DataReceived
		/// handler uses it, while holding _sendPollLock.
		/// </summary>
		internal string result;
		#endregion
		#region Support for varying TX meter values
		/// <summary>
		/// Raw full-scale TX meter reading that ParseRM scales SWR, Comp and ALC against.
		/// </summary>
		private double txmeterMax = 70;
		/// <summary>
		/// Raw S-meter full scale, kept as text because ParseSM appends it to every meter string;
		/// DetectRadioModel sets it to "65".
		/// </summary>
		private string smeterMax = "70";
		#endregion
		#region Protocol Indexers
		private string _lastFreq = "";
		/// <summary>
		/// Set from the sixth character of MS replies and by SetButnTXd; while false, SetButnTXd
		/// sends the MS command instead of TX.
		/// </summary>
		private bool isUSBArmed = false;
		#endregion
		#region Power Switch
		/// <summary>
		/// Held by SetButnPWR and by the power-on check in PollingThread so a power change and that
		/// check never overlap.
		/// </summary>
		private object _powerLock = new object();
		/// <summary>
		/// Set for the length of a power-on sequence; SetButnPWR returns at once while it is set.
		/// </summary>
		private bool _powerup = false;
		#endregion
		#region KY Command
		/// <summary>
		/// The CW sender thread, or null when none runs; SetMsgCW starts a new one only when this
		/// is null.
		/// </summary>
		private Thread _kyThread;
		/// <summary>
		/// Stop request for the CW thread; SetButnStop clears it, and the thread clears it itself
		/// on exit.
		/// </summary>
		private volatile bool _kyRunThread = false;
		/// <summary>
		/// True once a KY0 reply has been seen; the CW thread waits for it before sending each
		/// chunk and clears it after sending.
		/// </summary>
		private volatile bool _kyEmpty = true;
		/// <summary>
		/// Text waiting to be keyed; SetMsgCW appends to it and the CW thread takes all of it at
		/// once, both under _kyStringLock.
		/// </summary>
		private string _kyToSend = "";
		private object _kyStringLock = new object();
		#endregion
		#endregion
		#region Constructor
		/// <summary>
		/// Driver Constructor
		/// </summary>
		/// <param name="_port">ComPort object</param>
		/// <param name="_config">RadioConfig object</param>
		/// <param name="_RadioState">RadioState object</param>
		/// <param name="_RadioSetState">RadioSetState object</param>
		public TS990(ComPort _port, RadioConfig _config, RadioData _RadioState, RadioData _RadioSetState)
		{
			RadioConfig = _config;
			RadioState = _RadioState;
			RadioSetState = _RadioSetState;
			com = _port;
			// Identity fields that the first poll step flags dirty as "id", "version" and "radio"
			// so the client receives them.
			RadioState.id = "Kenwood";
			RadioState.version = "1.0";
			RadioState.radio = "TS-990";
			// Must be set before the monitor thread starts, because that thread's loop exits at
			// once while the flag is false.
			isRunning = true;
			// The port is not opened here; Connect runs later, when the client sets
			// RadioSetState.connect and the monitor thread picks it up.
			MonitorForSetRequests();
		}
		#endregion
		#region IDisposable
		private bool _disposed;
		protected virtual void Dispose(bool disposing)
		{

			// Check to see if Dispose has already been called.
			if (!_disposed)
			{
				// Marked before Disconnect runs, so a second Dispose call does nothing.
				_disposed = true;
				// If disposing equals true, dispose all managed
				// and unmanaged resources.
				if (disposing) Disconnect();
			}
		}
		/// <summary>
		/// Dispose method
		/// </summary>
		public void Dispose()
		{
			// Dispose of unmanaged resources.
			Dispose(true);
			// Suppress finalization.
			GC.SuppressFinalize(this);
		}
		~TS990()
		{
			if (!_disposed)
			{
				if (isRunning)
				{
					isRunning = false;
					Dispose(true);
				}
			}
		}
		#endregion
		#region Methods
		#region Set Monitor
		/// <summary>
		/// Starts the background thread that carries client requests to the radio: connect and
		/// close flags are handled first, and otherwise, while the port is open, it takes a
		/// snapshot of every dirty value and sends each through the matching Set method, then
		/// copies most of them into RadioState.
		/// </summary>
		private void MonitorForSetRequests()
		{
			System.Threading.Thread t = new System.Threading.Thread(() =>
			{
				// Runs until Disconnect clears isRunning or Dispose has run; each idle pass sleeps
				// 10 ms.
				while (isRunning && RadioSetState != null && !_disposed)
				{
					if (!isRunning || RadioSetState == null || RadioState == null) break;

					try
					{
						// connect and close are one-shot flags, each cleared before acting, so a
						// request runs once even if Connect or Disconnect throws.
						if (RadioSetState.connect)
						{
							RadioSetState.connect = false;
							Connect();
						}
						else if (RadioSetState.close)
						{
							RadioSetState.close = false;
							Disconnect();
						}

						//Top priority is setting the frequency so update it ASAP
						else if (isRunning && com != null && com.IsOpen && !_disposed && RadioSetState.IsDirty)
						{
							// Acquire a lock while we modify and fetch this info
							RadioSetState.Lock();
							// The five lists are copied while RadioSetState is locked and
							// ClearDirty runs before unlocking, so a change the client makes while
							// the sends below run is flagged again and handled on the next pass
							// instead of being lost.
							List<string> dirtyValueTypes = RadioSetState.GetDirty();
							List<string> dirtyButtons = RadioSetState.GetDirtyButtons();
							List<string> dirtyDropdowns = RadioSetState.GetDirtyDropdowns();
							List<string> dirtySliders = RadioSetState.GetDirtySliders();
							List<string> dirtyMessages = RadioSetState.GetDirtyMessages();

							if (RadioSetState != null) RadioSetState.ClearDirty();

							// Release the lock
							RadioSetState.Unlock();

							// Start setting values
							for (int i = 0; i < dirtyValueTypes.Count; i++)
							{

								// The port is rechecked for each item because a close request or
								// port failure can end the connection part-way through a batch.
								if (isRunning && com != null && com.IsOpen)
								{
									if (dirtyValueTypes[i] == "frequency")
									{
										SetFrequency(RadioSetState.frequency);
										// RadioState takes the requested value right after
										// sending; when VFO lock refused the change, SetFrequency
										// has already reset RadioSetState.frequency to the current
										// value, so nothing changes here.
										RadioState.frequency = RadioSetState.frequency;
										RadioState.FlagDirty("frequency");
									}
									else if (dirtyValueTypes[i] == "frequencyB")
									{
										SetFrequencyB(RadioSetState.frequencyB);
										RadioState.frequencyB = RadioSetState.frequencyB;
										RadioState.FlagDirty("frequencyB");
									}
									else if (dirtyValueTypes[i] == "button")
									{
										// Every dirty button is sent, not only the one that set
										// the "button" type.
										foreach (string _button in dirtyButtons)
										{
											SetButton(_button, RadioSetState.button[_button]);
											// Stop, PWR, M>S and M><S are not copied into
											// RadioState: SetButnPWR writes PWR itself, and the
											// other three only send a command with no state of
											// their own.
											if (!_button.StartsWith("Stop") && !_button.StartsWith("PWR") && !_button.StartsWith("M>S") && !_button.StartsWith("M><S"))
											{
												RadioState.button[_button] = RadioSetState.button[_button];
												RadioState.FlagDirtyButton(_button);
											}
										}
									}
									else if (dirtyValueTypes[i] == "dropdown")
									{
										foreach (string _dpd in dirtyDropdowns)
										{
											SetDropdown(_dpd, RadioSetState.dropdown[_dpd]);
											RadioState.dropdown[_dpd] = RadioSetState.dropdown[_dpd];
											RadioState.FlagDirtyDropdown(_dpd);
										}
									}
									else if (dirtyValueTypes[i] == "slider")
									{
										foreach (string _slider in dirtySliders)
										{
											SetSlider(_slider, RadioSetState.slider[_slider]);
											RadioState.slider[_slider] = RadioSetState.slider[_slider];
											RadioState.FlagDirtySlider(_slider);
										}
									}
									else if (dirtyValueTypes[i] == "message")
									{
										foreach (string _message in dirtyMessages)
										{
											// Messages are only sent, not copied into RadioState;
											// the CW text shown to the client is written by the CW
											// thread as it keys each chunk.
											SetMessage(_message, RadioSetState.message[_message]);
										}
									}
								}
							}
						}
						else
						{
							// Sleeps only on idle passes, so a burst of requests is worked through
							// without delay.
							Thread.Sleep(10);
						}
					}
					catch (Exception ex) { /*Squelch*/ }
					if (!isRunning || RadioSetState == null) break;
				}
			});
			// A background thread does not keep the process alive if Disconnect is never called.
			t.IsBackground = true;
			t.Priority = System.Threading.ThreadPriority.Normal;
			t.Start();
		}
		#endregion
		#region Connect / Disconnect

		/// <summary>
		/// Adds each name of the comma list as a key with value "0" unless the key already exists,
		/// so values set earlier survive and a second call adds nothing.
		/// </summary>
		private void AddItemsToList(string list, SortedList<string, string> addto)
		{
			for (int i = 0; i < RadioState.GetListCount(list); i++)
			{
				if (!addto.ContainsKey(RadioState.GetItemByKey(list, i)))
				{
					addto.Add(RadioState.GetItemByKey(list, i), "0");
				}
			}
		}
		/// <summary>
		/// Configures and opens the port, then finds a line setup the radio answers on and checks
		/// the model. It returns false with the port closed when no setup works or the model is
		/// unknown, and returns false without opening when the port is missing or already open. On
		/// success it sets up the feature lists, subscribes to DataReceived, sends AI2 and starts
		/// the polling thread.
		/// </summary>
		private bool Connect()
		{
			bool tryit = true;
			int attempt = 0;

			/*****************************************************************
			 * Attempt both Handshaking On and Off to see which works.       *
			 *****************************************************************/
			if (com == null || com.IsOpen) return false;
			// Reset here and set again by whichever probe below succeeds.
			_handshakingRequired = false;
			com.PortName = this.RadioConfig.SerialPort;
			com.BaudRate = this.RadioConfig.SerialBaudRate;
			// DTR and RTS are set from the config only when that pin is not configured for CW or
			// PTT; otherwise the pin is left as it is.
			if (!this.RadioConfig.IsDTRpinUsedForCWorPTTonRadioComPort) com.DtrEnable = this.RadioConfig.SerialDTR;
			if (!this.RadioConfig.IsRTSpinUsedForCWorPTTonRadioComPort) com.RtsEnable = this.RadioConfig.SerialRTS;
			com.Parity = Parity.None;
			com.DataBits = 8;
			// Two stop bits at 4800 baud and below, one above: 9600 gives One, 4800 gives Two.
			if (com.BaudRate > 4800)
				com.StopBits = StopBits.One;
			else
				com.StopBits = StopBits.Two;
			com.ReadBufferSize = 8192;
			com.WriteBufferSize = 8192;
			com.ReadTimeout = 1000;
			com.WriteTimeout = 1000;
			// Replies are ASCII text ending in ';', which com_DataReceived splits on.
			com.Encoding = System.Text.Encoding.ASCII;
			com.DiscardNull = false;
			System.Threading.Thread.Sleep(50);
			try
			{
				if (!com.IsOpen) com.Open();
			}
			catch (Exception ex)
			{
				RadioState.FlagError("Serial Port Fatal Exception -> " + ex.Message);
				return false;
			}

			tryit = true;
			attempt = 0;
			// With RTS configured on or reserved for keying, the RequestToSend probe (attempt 0)
			// is skipped, because under that handshake the serial driver takes control of the RTS
			// line.
			if (this.RadioConfig.SerialRTS || this.RadioConfig.IsRTSpinUsedForCWorPTTonRadioComPort) attempt = 1;
			// Each setup is probed twice; a second failure moves on to the next setup, and the
			// default case closes the port and gives up.
			while (tryit)
			{
				switch (attempt)
				{
					#region Detect radio with Handshaking Required
					case 0:
						// The serial port is more complex to use than a command/response,  you have to test for handshaking as well,
						// use request to send as the handshaking.
						com.Handshake = Handshake.RequestToSend;
						System.Threading.Thread.Sleep(100);
						if (!AttemptConnectionToRadio())
						{
							if (!AttemptConnectionToRadio())
								attempt++;
							else
							{
								_handshakingRequired = true;
								tryit = false;
							}
						}
						else
						{
							_handshakingRequired = true;
							tryit = false;
						}
						break;
					#endregion
					#region Detect radio without Handshaking
					case 1:
						com.Handshake = Handshake.None;
						Thread.Sleep(100);
						if (!AttemptConnectionToRadio())
						{
							if (!AttemptConnectionToRadio())
								attempt++;
							else
							{
								_handshakingRequired = false;
								tryit = false;
							}
						}
						else
						{
							_handshakingRequired = false;
							tryit = false;
						}
						break;
					#endregion
					#region Detect radio without Handshaking but with RTS on
					case 2:
						// Also try with the RTS set on even though handshaking is turned off.
						if (!this.RadioConfig.IsRTSpinUsedForCWorPTTonRadioComPort) com.RtsEnable = true;
						com.Handshake = Handshake.None;
						System.Threading.Thread.Sleep(100);
						if (!AttemptConnectionToRadio())
						{
							if (!AttemptConnectionToRadio())
								attempt++;
							else
							{
								_handshakingRequired = false;
								tryit = false;
							}
						}
						else
						{
							_handshakingRequired = false;
							tryit = false;
						}
						break;
					#endregion
					// Attempt 3 means all three setups failed. The port is closed.
					default:
						//All 3 options failed, cancel.
						com.Close();
						return false;
				}
			}
			// Reports which handshake the successful probe left in place.
			RadioState.FlagInfo("Connected " + (com.Handshake == Handshake.RequestToSend ? "using handshaking" : "without handshaking") + ".");
			// Now detect what type of radio this actually is.
			if (!DetectRadioModel()) { com.Close(); return false; }

			// The feature dictionaries must exist before polling starts, because Poll and
			// ParseCommand index buttons, dropdowns and sliders by name without checking for them.
			InitDriverFeatures();
			System.Threading.Thread.Sleep(100);
			// Finally store a flag that we are connected
			RadioState.isConnected = true;
			// One byte is enough to raise DataReceived; the handler then reads whole
			// ';'-terminated replies.
			com.ReceivedBytesThreshold = 1;
			com.DataReceived += new SerialDataReceivedEventHandler(com_DataReceived);
			_comEventAttached = true;
			// Switches the radio to AI2; the AI query at the end of each poll cycle lets
			// ParseCommand send it again if the reply shows another setting.
			myComSend("AI2;");

			// Start a thread to handle polling
			iPoll = 0;
			_initialPoll = true;
			// Starts true so the first Poll step is sent without waiting for input.
			dataRecvd = true;
			pollRadio = new System.Threading.Thread(() =>
			{
				PollingThread();
			});
			pollRadio.Priority = System.Threading.ThreadPriority.Normal;
			pollRadio.IsBackground = true;
			pollRadio.Start();
			return true;
		}
		/// <summary>
		/// Probes the radio on the current line setup: FA twice, and if neither answers it asks for
		/// the power state and, when that is not PS1, sends the power-on sequence and asks again.
		/// It returns true when an FA reply or a PS1 report arrives.
		/// </summary>
		private bool AttemptConnectionToRadio()
		{
			myComSend("AI0;");  //Bugfix: if the radio is left in polling mode from a previous connection it wrecks the serial port
			System.Threading.Thread.Sleep(100);
			// Discards anything already buffered so the FA probe reads only its own reply.
			myComReadAllBytes();
			bool tryit = myComSendAndRead("FA;", 3, 300).Contains("FA");
			if (!tryit) tryit = myComSendAndRead("FA;", 3, 300).Contains("FA");
			if (!tryit)
			{
				// The power-on sequence is sent with handshaking off, and the original handshake
				// is restored before the power state is checked again.
				if (!myComSendAndRead("PS;", 3, 300).Contains("PS1"))
				{
					RadioState.FlagInfo("Turning radio on.");
					bool usinghand = (com.Handshake != Handshake.None);
					if (usinghand) com.Handshake = Handshake.None;
					System.Threading.Thread.Sleep(100);
					myComSend(";;;");
					System.Threading.Thread.Sleep(100);
					myComSend("PS1;");
					// Waits 2 seconds after PS1 before checking the power state.
					System.Threading.Thread.Sleep(2000);
					if (usinghand) com.Handshake = Handshake.RequestToSend;
					System.Threading.Thread.Sleep(100);
					tryit = myComSendAndRead("PS;", 3, 300).Contains("PS1");
					if (!tryit) tryit = myComSendAndRead("PS;", 3, 300).Contains("PS1");
				}
			}
			return tryit;
		}
		/// <summary>
		/// Reads the model with ID and accepts it only when the trimmed reply is "22", in which
		/// case it also sets the S-meter and TX meter full scale; any other reply, or none, returns
		/// false and Connect closes the port.
		/// </summary>
		private bool DetectRadioModel()
		{
			// Two flushes with a pause between discard replies still arriving from the probes.
			myComReadAllBytes();
			System.Threading.Thread.Sleep(100);
			myComReadAllBytes();
			// TrimStart removes all leading I, D and 0 characters, so a reply "ID022" becomes
			// "22".
			string model = myComSendAndReadTo("ID;", ";", 300).TrimStart('I').TrimStart('D').TrimStart('0');
			if (model.Length > 0)
			{
				switch (model)
				{
					case "22":
						RadioState.radio = "TS-990";
						smeterMax = "65";
						txmeterMax = 70;
						RadioState.FlagInfo("Detected TS-990");
						return true;
					default:
						RadioState.FlagInfo("Unknown Radio ID " + model);
						return false;
				}
			}
			return false;
		}
		/// <summary>
		/// Stops everything in order: clears isRunning, detaches the handler, waits up to 5 seconds
		/// for the polling thread, disposes both timers, closes and drops the port and marks
		/// RadioState disconnected. It is gated on isRunning, so only the first call does anything.
		/// </summary>
		private void Disconnect()
		{
			if (isRunning)
			{
				// Cleared first so the monitor, polling and CW loops exit and the myCom helpers
				// stop using the port.
				isRunning = false;

				if (com != null)
				{
					if (_comEventAttached)
					{
						_comEventAttached = false;
						// Removing a new delegate instance works because delegates compare equal
						// by target and method.
						com.DataReceived -= new SerialDataReceivedEventHandler(com_DataReceived);
					}
				}
				myComSend("AI0;"); //Bugfix: if radio stays in polling mode, it wrecks serial port completely.

				System.Threading.Thread.Sleep(200);
				try
				{
					if (pollRadio != null && pollRadio.IsAlive)
					{
						// Join waits up to 5 seconds; the polling loop sleeps 100 ms per pass and
						// exits once isRunning is false.
						if (!pollRadio.Join(5000))
							if (pollRadio != null) pollRadio.Abort();
					}
				}
				catch (Exception ex)
				{
					pollRadio = null;
				}
				try
				{
					if (ErrDisplayTimer != null)
					{
						// The timer is disarmed before it is disposed.
						ErrDisplayTimer.Change(-1, -1);
						ErrDisplayTimer.Dispose();
						ErrDisplayTimer = null;
					}
				}
				catch (Exception ex)
				{
					ErrDisplayTimer = null;
				}
				if (RadioState.button.ContainsKey("TXt"))
				{
					try
					{
						if (TimerTXtButn != null)
						{
							TimerTXtButn.Change(-1, -1);
							TimerTXtButn.Dispose();
							TimerTXtButn = null;
						}
					}
					catch (Exception ex)
					{
						TimerTXtButn = null;
					}
				}
				if (com != null)
				{
					try
					{
						if (com != null && com.IsOpen)
							com.Close();

						// Once com is null, Connect returns false at its first check.
						com = null;
					}
					catch (Exception ex)
					{
						com = null;
					}
				}
				if (RadioState != null) RadioState.isConnected = false;
			}
		}
		#endregion

		/// <summary>
		/// Declares what the client can show and control: buttons, dropdowns with their choice
		/// lists, sliders with their ranges, messages and statuses, each with a starting value; it
		/// also creates both timers disarmed.
		/// </summary>
		private void InitDriverFeatures()
		{
			#region Init Buttons
			// Comma-separated button names; AddItemsToList makes each one a key of
			// RadioState.button with value "0".
			RadioState.buttons = "TX,TXd,TXt,PWR,ATU,Tune,Test,M/S,M>S,M><S,Sub On,Split,Pre,Pre(s),BC1,BC1(s),BC2,BC2(s),NB1,NB1(s),NB2,NB2(s),NR1,NR1(s),NR2,NR2(s),VOX,Stop,Proc,Lock,BS On";
			AddItemsToList(RadioState.buttons, RadioState.button);
			// PWR starts on because Connect reaches this point only after the radio has answered.
			RadioState.button["PWR"] = "1";
			// Timeout.Infinite for both due time and period creates the timers stopped; Change
			// starts them later.
			ErrDisplayTimer = new System.Threading.Timer(TimerEventDisplay, null, Timeout.Infinite, Timeout.Infinite);
			TimerTXtButn = new System.Threading.Timer(TXtTimerEvent, null, Timeout.Infinite, Timeout.Infinite);
			#endregion
			#region Init DropDowns
			// Each dropdown needs both a choice list (list) and a current value (dropdown).
			RadioState.dropdowns = "Mode,Mode(s),RxFltr,RxFltr(s),TxFltr,Ant,Ant(s),AGC,AGC(s),Tx Meter,ATT,ATT(s),Notch,Notch(s),BRK-IN,BS Type,BS M/S,BS Mode,BS Span";
			AddItemsToList(RadioState.dropdowns, RadioState.list);
			AddItemsToList(RadioState.dropdowns, RadioState.dropdown);
			// Mode names are matched by name in ParseOM and SetDpdwMode, not by their position in
			// this list.
			RadioState.list["Mode"] = "AM,CW,LSB,USB,FM,FSK,CW-R,FSK-R,PSK,PSK-R,LSB-D1,USB-D1,FM-D1,AM-D1,LSB-D2,USB-D2,FM-D2,AM-D2,LSB-D3,USB-D3,FM-D3,AM-D3";
			RadioState.list["Mode(s)"] = "AM,CW,LSB,USB,FM,FSK,CW-R,FSK-R,PSK,PSK-R,LSB-D1,USB-D1,FM-D1,AM-D1,LSB-D2,USB-D2,FM-D2,AM-D2,LSB-D3,USB-D3,FM-D3,AM-D3";
			RadioState.list["RxFltr"] = "A,B,C";
			RadioState.list["RxFltr(s)"] = "A,B,C";
			RadioState.list["TxFltr"] = "A,B,C";
			RadioState.list["Ant"] = "One,Two,Three,Four";
			RadioState.list["Ant(s)"] = "One,Two,Three,Four";
			RadioState.list["AGC"] = "Off,Slow,Mid,Fast";
			RadioState.list["AGC(s)"] = "Off,Slow,Mid,Fast";
			RadioState.list["ATT"] = "Off,-6,-12,-18";
			RadioState.list["ATT(s)"] = "Off,-6,-12,-18";
			RadioState.list["Notch"] = "Off,Auto,Manual,BEF";
			RadioState.list["Notch(s)"] = "Off,Auto,Manual,BEF";
			RadioState.list["BRK-IN"] = "Off,Semi,Full";
			// The bandscope lists are used by position: ParseCommand picks an entry by the digit
			// of a BS1 to BS4 reply and SetDropdown sends the entry's index back, so "BS Span"
			// index 3 is "30 kHz" in both directions.
			RadioState.list["BS Type"] = "Bandscope,Waterfall,Audio";
			RadioState.list["BS M/S"] = "Main,Sub";
			RadioState.list["BS Mode"] = "Center,Fixed Band,Fixed Auto Scroll";
			RadioState.list["BS Span"] = "5 kHz,10 kHz,20 kHz,30 kHz,50 kHz,100 kHz,200 kHz,500 kHz";
			// Decides which reply feeds the meter while transmitting: Power uses SM replies, the
			// other choices use RM.
			RadioState.list["Tx Meter"] = "Power,SWR,Comp,ALC";
			RadioState.dropdown["Mode"] = "LSB";
			RadioState.dropdown["RxFltr"] = "A";
			RadioState.dropdown["RxFltr(s)"] = "A";
			RadioState.dropdown["TxFltr"] = "A";
			RadioState.dropdown["Ant"] = "One";
			RadioState.dropdown["Ant(s)"] = "One";
			RadioState.dropdown["AGC"] = "Off";
			RadioState.dropdown["AGC(s)"] = "Off";
			RadioState.dropdown["Tx Meter"] = "Power";
			RadioState.dropdown["ATT"] = "Off";
			RadioState.dropdown["ATT(s)"] = "Off";
			RadioState.dropdown["Notch"] = "Off";
			RadioState.dropdown["Notch(s)"] = "Off";
			RadioState.dropdown["BRK-IN"] = "Off";
			RadioState.dropdown["BS Type"] = "Bandscope";
			RadioState.dropdown["BS M/S"] = "Main";
			RadioState.dropdown["BS Mode"] = "Center";
			RadioState.dropdown["BS Span"] = "5 kHz";
			#endregion
			#region Init Sliders
			// Each range string starts with the slider's minimum and maximum; the first poll step
			// sets every slider to the first field.
			RadioState.sliders = "RF Gain,RF Gain(s),NR1 Lvl,NR1 Lvl(s),NR2 Lvl,NR2 Lvl(s),NB1 Lvl,NB1 Lvl(s),NB2 Lvl,NB2 Lvl(s),RF Power,Sql,Sql(s),Proc In,Proc Out,CW Speed,Low Cut,Low Cut(s),High Cut,High Cut(s),Notch,Notch(s),BRK-IN Delay,AF Gain,AF Gain(s),Mic Gain,BS Gain";
			AddItemsToList(RadioState.sliders, RadioState.range);
			AddItemsToList(RadioState.sliders, RadioState.slider);
			RadioState.range["RF Gain"] = "0,255,0";
			RadioState.range["RF Gain(s)"] = "0,255,0";
			RadioState.range["AF Gain"] = "0,255,0";
			RadioState.range["AF Gain(s)"] = "0,255,0";
			RadioState.range["NR1 Lvl"] = "1,10,0";
			RadioState.range["NR1 Lvl(s)"] = "1,10,0";
			RadioState.range["NR2 Lvl"] = "0,9,0";
			RadioState.range["NR2 Lvl(s)"] = "0,9,0";
			RadioState.range["NB1 Lvl"] = "1,32,1";
			RadioState.range["NB1 Lvl(s)"] = "1,10,0";
			RadioState.range["NB2 Lvl"] = "1,10,1";
			RadioState.range["NB2 Lvl(s)"] = "1,10,0";
			RadioState.range["RF Power"] = "5,200,0 W";
			RadioState.range["Sql"] = "0,255,0";
			RadioState.range["Sql(s)"] = "0,255,0";
			RadioState.range["Proc In"] = "0,255,0";
			RadioState.range["Proc Out"] = "0,255,0";
			RadioState.range["CW Speed"] = "4,60,0";
			RadioState.range["Low Cut"] = "0,1000, Hz";
			RadioState.range["Low Cut(s)"] = "0,1000,0 Hz";
			RadioState.range["High Cut"] = "1000,5000,1000 Hz";
			RadioState.range["High Cut(s)"] = "1000,5000, Hz";
			RadioState.range["Notch"] = "0,127,0";
			RadioState.range["Notch(s)"] = "0,127,0";
			RadioState.range["BRK-IN Delay"] = "50,1000, ms";
			RadioState.range["Mic Gain"] = "0,255,0";
			RadioState.range["BS Gain"] = "0,60,S40 ";
			// These starting values are replaced in the first poll step, where each slider is set
			// to the first field of its range; RF Power, for example, reads "5" until a PC reply
			// arrives.
			RadioState.slider["RF Gain"] = "0";
			RadioState.slider["RF Gain(s)"] = "0";
			RadioState.slider["AF Gain"] = "0";
			RadioState.slider["AF Gain(s)"] = "0";
			RadioState.slider["NR1 Lvl"] = "1";
			RadioState.slider["NR1 Lvl(s)"] = "1";
			RadioState.slider["NR2 Lvl"] = "0";
			RadioState.slider["NR2 Lvl(s)"] = "0";
			RadioState.slider["RF Power"] = "200";
			RadioState.slider["Sql"] = "0";
			RadioState.slider["Sql(s)"] = "0";
			RadioState.slider["Proc In"] = "0";
			RadioState.slider["Proc Out"] = "0";
			RadioState.slider["CW Speed"] = "4";
			RadioState.slider["Low Cut"] = "0";
			RadioState.slider["Low Cut(s)"] = "0";
			RadioState.slider["High Cut"] = "1000";
			RadioState.slider["High Cut(s)"] = "1000";
			RadioState.slider["Notch"] = "0";
			RadioState.slider["Notch(s)"] = "0";
			RadioState.slider["BRK-IN Delay"] = "50";
			RadioState.slider["Mic Gain"] = "0";
			RadioState.slider["BS Gain"] = "0";
			#endregion
			#region Init Messages
			// Faults is also written by DetectProtocolError, the set methods, ParseRM and the
			// timers; CW shows the chunk currently being keyed.
			RadioState.messages = "CW,Faults";
			AddItemsToList(RadioState.messages, RadioState.message);
			RadioState.message["CW"] = "";
			RadioState.message["Faults"] = "";
			#endregion
			#region Init Status
			// The CB reply handler keeps these two opposite, so exactly one reads "1" after a CB
			// reply.
			RadioState.statuses = "Main Band,Sub Band";
			if (RadioState.statuses.Length > 0)
				AddItemsToList(RadioState.statuses, RadioState.status);
			RadioState.status["Main Band"] = "1";
			RadioState.status["Sub Band"] = "0";
			#endregion
		}
		/// <summary>
		/// Timer callback that clears display errors: FA and FB replies show the real frequencies
		/// again, TX and RX replies are handled again and a non-empty Faults message is emptied; it
		/// then disarms its own timer, so it fires once per Change call.
		/// </summary>
		private void TimerEventDisplay(object t)
		{
			if (RadioState != null && RadioSetState != null && isRunning)
			{
				FreqDisplayError = "";
				FreqDisplayErrorB = "";
				TxError = false;
				if (RadioState.message["Faults"] != "")
				{
					RadioState.message["Faults"] = "";
					RadioState.FlagDirtyMessage("Faults");
				}
				// Run once and quit.
				ErrDisplayTimer.Change(Timeout.Infinite, Timeout.Infinite);
			}
		}
		/// <summary>
		/// Ends a TXt transmission when TimerTXtButn fires: if TXt still reads on it sends RX
		/// through SetButnTXt(false) and reports TXt off, then disarms the timer.
		/// </summary>
		private void TXtTimerEvent(object t)
		{
			if (RadioState != null && RadioSetState != null && isRunning && RadioState.button.ContainsKey("TXt"))
			{

				if (Numeric.ToBool(RadioState.button["TXt"]))
				{
					SetButnTXt(false);
					RadioState.button["TXt"] = "0";
					RadioState.FlagDirtyButton("TXt");
				}
				//Should only run once,
				TimerTXtButn.Change(Timeout.Infinite, Timeout.Infinite);
			}
		}
	
		#region Main Timing Loops
		/// <summary>
		/// Runs until disconnect, one pass per 100 ms. In the powered-off state it checks whether
		/// the radio has been switched on; otherwise it sends the next Poll batch once the previous
		/// one produced input. After 16 passes without input it forces the next batch and
		/// re-attaches the handler if it was left detached.
		/// </summary>
		private void PollingThread()
		{
			while (isRunning && RadioState != null && RadioState.isConnected)
			{
				if (!isRunning || RadioState == null || !RadioState.isConnected) break;
				// This branch applies only to the state SetButnPWR(false) leaves behind: PWR "0",
				// polling paused and the handler detached.
				if (RadioState != null && RadioState.button.ContainsKey("PWR") && RadioState.button["PWR"] == "0" && _ignorePoll && !_comEventAttached)
				{
					lock (_powerLock)
					{
						// Asks with a direct PS query because the DataReceived handler is detached
						// in this state.
						if (RadioState != null && isRunning && com != null && com.IsOpen && myComSendAndReadTo("PS;", ";", 200).Contains("PS1"))
						{
							_pollWait = 0;
							if (RadioState != null && isRunning && com != null && com.IsOpen)
							{
								RadioState.FlagInfo("Detected radio being turned on...");
								// SetButnPWR takes _powerLock again on the same thread, which
								// Monitor allows.
								SetButnPWR(true);
							}
							dataRecvd = isRunning;
						}
					}
					System.Threading.Thread.Sleep(100);
				}
				else
				{
					// No batch is sent while a power change runs or the radio is off.
					if (!_ignorePoll)
					{
						if (dataRecvd)
						{
							// Cleared before Poll so input that arrives during the batch marks the
							// next batch ready.
							dataRecvd = false;
							try
							{
								if (com != null && com.IsOpen) Poll();
							}
							catch (Exception x)
							{
								RadioState.FlagInfo("Polling Exception @ iPoll: " + iPoll.ToString() + " Message: " + x.Message);
							}
							_pollWait = 0;
						}
						else
						{
							if (_pollWait > 15)
							{
								// iPoll - 1 names the step that got no reply, since Poll already
								// advanced the index.
								RadioState.FlagInfo("PollWait Read Timeout, Resuming Polling. Poll Index: " + (iPoll - 1).ToString());
								dataRecvd = true;
								_pollWait = 0;
								// A power change may have left the handler detached; without it no
								// input would ever set dataRecvd again.
								if (!_comEventAttached)
								{
									com.DataReceived += new SerialDataReceivedEventHandler(com_DataReceived);
									_comEventAttached = true;
								}
							}
						}
					}
				}
				System.Threading.Thread.Sleep(100);
				// Capped at 1000 so the counter cannot grow without end.
				if (_pollWait < 1000) _pollWait++;
				if (!isRunning || RadioState == null || !RadioState.isConnected) break;
			}
			// Clears the reference so Disconnect finds no live thread to wait for.
			pollRadio = null;
		}
		/// <summary>
		/// Sends one batch of queries chosen by iPoll, then advances it; replies come back through
		/// com_DataReceived. Steps 1 to 18 each have a case and the default ends the cycle, so one
		/// cycle is steps 1 to 18 plus the default, nineteen batches in all.
		/// </summary>
		private void Poll()
		{
			switch (iPoll)
			{
				#region 0:  Capabilites Polling
				// Step 0 runs only once per Connect: the default case sets iPoll to 0 and the
				// increment at the end makes it 1, so later cycles start at step 1.
				case 0:
					RadioState.FlagInfo("Kenwood TS-990 Driver v" + RadioState.version + " by ELMERIX");
					RadioState.FlagDirty("id");
					RadioState.FlagDirty("version");
					RadioState.FlagDirty("context");
					RadioState.FlagDirty("radio");
					RadioState.FlagDirty("buttons");
					RadioState.FlagDirty("dropdowns");
					RadioState.FlagDirty("sliders");
					RadioState.FlagDirty("messages");
					RadioState.FlagDirty("statuses");
					RadioState.FlagDirty("frequency");

					for (int i = 0; i < RadioState.GetListCount(RadioState.buttons); i++)
					{
						string _button = RadioState.GetButtonByKey(i);
						RadioState.FlagDirtyButton(_button);
					}
					for (int i = 0; i < RadioState.GetListCount(RadioState.statuses); i++)
					{
						string _status = RadioState.GetStatusByKey(i);
						RadioState.FlagDirtyStatus(_status);
					}
					for (int i = 0; i < RadioState.GetListCount(RadioState.sliders); i++)
					{
						string _slider = RadioState.GetSliderByKey(i);
						// Each slider starts at the first field of its range; "RF Gain" with range
						// "0,255,0" becomes "0".
						RadioState.slider[_slider] = RadioState.GetItemByKey(RadioState.range[_slider], 0);
						RadioState.FlagDirtySlider(_slider);
						RadioState.FlagDirtyRange(_slider);
					}
					for (int i = 0; i < RadioState.GetListCount(RadioState.dropdowns); i++)
					{
						string _dpd = RadioState.GetDropdownByKey(i);
						RadioState.FlagDirtyDropdown(_dpd);
					}
					for (int i = 0; i < RadioState.GetListCount(RadioState.messages); i++)
					{
						string _msg = RadioState.GetMessageByKey(i);
						RadioState.FlagDirtyMessage(_msg);
					}
					myComSend("FA;", true);
					RadioState.FlagInfo("Please set Menu 0-07-16 to 'Mixed'.");

					break;
				#endregion
				#region 1:  Fast Polling (Freq and Status)
				case 1:
					// The true flag adds a 50 ms pause after each send, so this three-query step
					// takes at least 150 ms.
					myComSend("FA;", true);
					myComSend("FB;", true);
					myComSend("KS;", true);
					break;
				#endregion
				#region 2:  Bandscope Polling
				case 2:
					myComSend("BS0;", true);
					myComSend("BS1;", true);
					myComSend("BS2;", true);
					myComSend("BS3;", true);
					myComSend("BS4;", true);
					myComSend("BSC;", true);
					break;
				#endregion
				#region 3:  Filter Polling
				case 3:
					myComSend("CB;", true);
					myComSend("OM0;", true);
					myComSend("OM1;", true);
					myComSend("SL0;", true);
					myComSend("SL1;", true);
					myComSend("SH0;", true);
					myComSend("SH1;", true);
					break;
				#endregion
				#region 4:  TX Meter, TX Filter, Mic Gain
				case 4:
					// A TX meter query is sent only while TX reads "1" and the current smeter text
					// contains "in tx"; RM serves the SWR, Comp and ALC choices and SM serves
					// Power.
					if (RadioState.button["TX"] == "1" && RadioState.smeter.ToLower().Contains("in tx"))
					{
						if (RadioState.dropdown["Tx Meter"] != "Power")
							myComSend("RM;", true);
						else
							myComSend("SM;", true);
					}
					myComSend("TF0;", true);
					// FA is queried in steps 0, 1, 4 and 13, so the main frequency refreshes
					// several times per cycle.
					myComSend("FA;", true);
					myComSend("MG;", true);
					break;
				#endregion
				#region 5:  Anciliary
				case 5:
					myComSend("VX;", true);
					myComSend("SD;", true);
					myComSend("BI;", true);
					break;
				#endregion
				#region 6:  ATU Polling
				case 6:
					myComSend("AC;", true);
					break;
				#endregion
				#region 7:  AF Gain Polling
				case 7:
					myComSend("AG0;", true);
					myComSend("AG1;", true);
					break;
				#endregion
				#region 8:  RF Power
				case 8:
					myComSend("PC;", true);
					break;
				#endregion
				#region 9:  RF Gain Polling
				case 9:
					myComSend("RG0;", true);
					myComSend("RG1;", true);
					break;
				#endregion
				#region 10: Squelch and Antenna Polling
				case 10:
					myComSend("SQ0;", true);
					myComSend("SQ1;", true);
					myComSend("AN00;", true);
					myComSend("AN01;", true);
					break;
				#endregion
				#region 11: Preamp and Attenuator Polling
				case 11:
					myComSend("PA0;", true);
					myComSend("PA1;", true);
					myComSend("RA0;", true);
					myComSend("RA1;", true);
					break;
				#endregion
				#region 12: Lock Polling
				case 12:
					myComSend("LK;", true);
					myComSend("FL00;", true);
					myComSend("FL01;", true);
					break;
				#endregion
				#region 13: AGC polling
				case 13:
					// skip in FM
					if (!RadioState.dropdown["Mode"].Contains("FM"))
					{
						// Matches SetDpdwAGC, which refuses AGC changes in FM modes.
						myComSend("GC0;", true);
						myComSend("GC1;", true);
					}
					myComSend("FA;", true);
					break;
				#endregion
				#region 14: NR Level, NR1 or NR2
				case 14:
					myComSend("NR0;", true);
					myComSend("NR1;", true);
					myComSend("RL10;", true);
					myComSend("RL11;", true);
					myComSend("RL20;", true);
					myComSend("RL21;", true);
					// The step marks itself ready, so the next step is sent without waiting for
					// these replies.
					dataRecvd = true;
					break;
				#endregion
				#region 15: Proc In/Out
				case 15:
					myComSend("PR0;", true);
					myComSend("PL;", true);
					dataRecvd = true;
					break;
				#endregion
				#region 16: NB Level Polling
				case 16:
					myComSend("NB10;", true);
					myComSend("NB11;", true);
					myComSend("NB20;", true);
					myComSend("NB21;", true);
					myComSend("NL10;", true);
					myComSend("NL11;", true);
					myComSend("NL20;", true);
					myComSend("NL21;", true);
					break;
				#endregion
				#region 17: BC Status
				case 17:
					myComSend("BC0;", true);
					myComSend("BC1;", true);
					break;
				#endregion
				#region 18: Notch Status
				case 18:
					myComSend("NT0;", true);
					myComSend("NT1;", true);
					myComSend("BP0;", true);
					myComSend("BP1;", true);
					myComSend("MS0;", true);
					break;
				#endregion
				#region Default: Status Polling and Reset
				default:
					//The default ends the polling cycle and resets the index to start again.
					iPoll = 0;
					// The AI reply lets ParseCommand send AI2 again if the radio's setting has
					// changed.
					myComSend("AI;", true);
					if (_initialPoll)
					{
						_initialPoll = false;
						RadioState.FlagInfo(RadioState.radio + " is ready.");
					}
					// A Faults message is cleared on the twelfth cycle that finds it set: the
					// count rises from 0 to 11, the next cycle clears the message and resets the
					// count, which the increment then makes 1. The count is not reset when Faults
					// is empty, so an earlier fault shortens the wait for the next one.
					if (RadioState.message.ContainsKey("Faults"))
					{
						if (RadioState.message["Faults"].Length > 0)
						{
							if (_faultCount > 10)
							{
								RadioState.message["Faults"] = "";
								RadioState.FlagDirtyMessage("Faults");
								_faultCount = 0;
							}
							_faultCount++;
						}
					}
					break;
				#endregion
			}
			iPoll++;

		}
		#endregion
		/// <summary>
		/// Serial event handler: under _sendPollLock it reads ';'-terminated replies while bytes
		/// remain and hands each to ParseCommand, then sets dataRecvd so the poller may send its
		/// next batch. ReadTo removes the ';', so every string ParseCommand sees lacks it.
		/// </summary>
		void com_DataReceived(object sender, SerialDataReceivedEventArgs e)
		{
			string data = "";
			if (isRunning && com != null)
			{
				lock (_sendPollLock)
				{
					try
					{
						char _term = ';';
						// Loops while bytes remain, since one event can carry several replies or
						// the rest of an earlier one.
						while (isRunning && com != null && com.IsOpen && !_disposed && com.BytesToRead > 0)
						{
							if (com != null)
							{
								try
								{
									// A partial reply with no ';' yet waits up to ReadTimeout
									// (1000 ms, set in Connect) and then raises TimeoutException,
									// which is only logged.
									data = com.ReadTo(_term.ToString());
									ParseCommand(data); //parse out the received command
								}
								catch (TimeoutException ex)
								{
									RadioState.FlagInfo("Serial Port Timeout.");
								}
								catch (Exception ex)
								{
									RadioState.FlagInfo("Serial Port Exception Data: " + data);
								}
							}
						} //while comport has data
					}
					catch (Exception ex)
					{ }
					// Set even after a failed read, so polling carries on.
					dataRecvd = true;
				}
			}
		}
		#region Protocol Parser
		/// <summary>
		/// Dispatches one reply by its two-letter prefix, parses it with the matching Parse method
		/// and writes the value into RadioState, flagging it dirty only when it differs. Prefixes
		/// with empty cases and unknown prefixes are ignored.
		/// </summary>
		private void ParseCommand(string data)
		{
			// Shorter replies cannot carry a prefix and are dropped; replies too short for a later
			// Substring throw, and the handler's catch logs them.
			if (data.Length < 2) return;
			switch (data.Substring(0, 2))
			{
				#region Antenna Tuner
				case "AC":
					// One AC reply carries both the ATU state and the tune state, read from
					// different digits by ParseATU and ParseAC.
					if (ParseATU(data, out result))
					{
						if (result != RadioState.button["ATU"])
						{
							RadioState.button["ATU"] = result;
							RadioState.FlagDirtyButton("ATU");
						}
					}
					if (ParseAC(data, out result))
					{
						if (result != RadioState.button["Tune"])
						{
							RadioState.button["Tune"] = result;
							RadioState.FlagDirtyButton("Tune");
						}
					}
					break;
				#endregion
				#region AF Gain
				case "AG":
					// The third character picks the receiver: "1" is sub, anything else main;
					// "AG1100" sets AF Gain(s) to "100".
					switch (data.Substring(2, 1))
					{
						case "1":
							if (ParseAG(data, out result))
							{
								if (result != RadioState.slider["AF Gain(s)"])
								{
									RadioState.slider["AF Gain(s)"] = result;
									RadioState.FlagDirtySlider("AF Gain(s)");
								}
							}
							break;
						default:
							if (ParseAG(data, out result))
							{
								if (result != RadioState.slider["AF Gain"])
								{
									RadioState.slider["AF Gain"] = result;
									RadioState.FlagDirtySlider("AF Gain");
								}
							}
							break;
					}
					break;
				#endregion
				#region Auto Information
				case "AI":
					// Any AI reply other than AI2, such as "AI0", makes the driver send AI2 again.
					if (!data.Contains("AI2"))
					{
						RadioState.FlagInfo(RadioState.radio + " in " + data + " mode, switching to AI2.");
						myComSend("AI2;");
					}
					break;
				#endregion
				case "AL":
					break;
				#region Antenna Selection
				case "AN":
					// The fourth character picks main ("0") or sub ("1"); other values change
					// nothing.
					switch (data.Substring(3, 1))
					{
						case "0":
							if (ParseAN(data, out result))
							{
								if (result != RadioState.dropdown["Ant"])
								{
									RadioState.dropdown["Ant"] = result;
									RadioState.FlagDirtyDropdown("Ant");
								}
							}
							break;
						case "1":
							if (ParseAN(data, out result))
							{
								if (result != RadioState.dropdown["Ant(s)"])
								{
									RadioState.dropdown["Ant(s)"] = result;
									RadioState.FlagDirtyDropdown("Ant(s)");
								}
							}
							break;
					}
					break;
				#endregion
				case "AS":
					break;
				#region BC1, BC2
				case "BC":
					switch (data.Substring(2, 1))
					{
						case "0":
							// The reply digit sets both buttons together: "0" turns BC1 and BC2
							// off, "1" turns BC1 on and BC2 off, "2" turns BC2 on and BC1 off, so
							// at most one of the pair reads on.
							if (ParseBC_NR(data, out result))
							{
								if (result == "0")
								{
									if (RadioState.button["BC1"] != result)
									{
										RadioState.button["BC1"] = result;
										RadioState.FlagDirtyButton("BC1");
									}
									if (RadioState.button["BC2"] != result)
									{
										RadioState.button["BC2"] = result;
										RadioState.FlagDirtyButton("BC2");
									}
								}
								else if (result == "1")
								{
									if (RadioState.button["BC1"] != result)
									{
										RadioState.button["BC1"] = result;
										RadioState.FlagDirtyButton("BC1");
									}
									if (RadioState.button["BC2"] != "0")
									{
										RadioState.button["BC2"] = "0";
										RadioState.FlagDirtyButton("BC2");
									}
								}
								else if (result == "2")
								{
									if (RadioState.button["BC1"] == "1")
									{
										RadioState.button["BC1"] = "0";
										RadioState.FlagDirtyButton("BC1");
									}
									if (RadioState.button["BC2"] != "1")
									{
										RadioState.button["BC2"] = "1";
										RadioState.FlagDirtyButton("BC2");
									}
								}
							}
							break;
						// Same three-way mapping for the sub receiver's buttons.
						case "1":
							if (ParseBC_NR(data, out result))
							{
								if (result == "0")
								{
									if (RadioState.button["BC1(s)"] != result)
									{
										RadioState.button["BC1(s)"] = result;
										RadioState.FlagDirtyButton("BC1(s)");
									}
									if (RadioState.button["BC2(s)"] != result)
									{
										RadioState.button["BC2(s)"] = result;
										RadioState.FlagDirtyButton("BC2(s)");
									}
								}
								else if (result == "1")
								{
									if (RadioState.button["BC1(s)"] != result)
									{
										RadioState.button["BC1(s)"] = result;
										RadioState.FlagDirtyButton("BC1(s)");
									}
									if (RadioState.button["BC2(s)"] != "0")
									{
										RadioState.button["BC2(s)"] = "0";
										RadioState.FlagDirtyButton("BC2(s)");
									}
								}
								else if (result == "2")
								{
									if (RadioState.button["BC1(s)"] == "1")
									{
										RadioState.button["BC1(s)"] = "0";
										RadioState.FlagDirtyButton("BC1(s)");
									}
									if (RadioState.button["BC2(s)"] != "1")
									{
										RadioState.button["BC2(s)"] = "1";
										RadioState.FlagDirtyButton("BC2(s)");
									}
								}
							}
							break;
					}
					break;
				#endregion
				case "BI":
					if (ParseBI(data, out result))
					{
						if (result != RadioState.dropdown["BRK-IN"])
						{
							RadioState.dropdown["BRK-IN"] = result;
							RadioState.FlagDirtyDropdown("BRK-IN");
						}
					}
					break;
				#region Notch Filter Parameters
				case "BP":
					// BP0 sets the main notch position and BP1 the sub one; the value keeps its
					// leading zeros, so "BP0064" stores "064".
					switch (data.Substring(0, 3))
					{
						case "BP0":
							if (ParseBP(data, out result))
							{
								if (result != RadioState.slider["Notch"])
								{
									RadioState.slider["Notch"] = result;
									RadioState.FlagDirtySlider("Notch");
								}
							}
							break;
						case "BP1":
							if (ParseBP(data, out result))
							{
								if (result != RadioState.slider["Notch(s)"])
								{
									RadioState.slider["Notch(s)"] = result;
									RadioState.FlagDirtySlider("Notch(s)");
								}
							}
							break;
					}
					break;
				#endregion
				#region Bandscope Driver Info
				case "BS":
					// Only four-character replies (BS0 to BS4 with one digit) and the
					// six-character BSC gain reply are handled; any other length is ignored.
					if (data.Length == 4 || (data.Length == 6 && data.Substring(0, 3) == "BSC"))
					{
						try
						{
							switch (data.Substring(0, 3))
							{
								case "BS0": // BS On/Off (Button)
									if (RadioState.button["BS On"] != data.Substring(3, 1))
									{
										RadioState.button["BS On"] = data.Substring(3, 1);
										RadioState.FlagDirtyButton("BS On");
									}
									break;
								case "BS1": // BS Function Drop Down
									// The reply digit indexes the choice list, so "BS12" selects
									// "Audio"; a digit past the end throws and the empty catch
									// below ignores the reply.
									string tmp1 = RadioState.list["BS Type"].Split(',')[Numeric.ToInt(data.Substring(3, 1))];
									if (RadioState.dropdown["BS Type"] != tmp1)
									{
										RadioState.dropdown["BS Type"] = tmp1;
										RadioState.FlagDirtyDropdown("BS Type");
									}
									break;
								case "BS2": // BS MAIN/SUB Band
									string tmp2 = RadioState.list["BS M/S"].Split(',')[Numeric.ToInt(data.Substring(3, 1))];
									if (RadioState.dropdown["BS M/S"] != tmp2)
									{
										RadioState.dropdown["BS M/S"] = tmp2;
										RadioState.FlagDirtyDropdown("BS M/S");
									}
									break;
								case "BS3": // BS DISPLAY SCROLL
									string tmp3 = RadioState.list["BS Mode"].Split(',')[Numeric.ToInt(data.Substring(3, 1))];
									if (RadioState.dropdown["BS Mode"] != tmp3)
									{
										RadioState.dropdown["BS Mode"] = tmp3;
										RadioState.FlagDirtyDropdown("BS Mode");
									}
									break;
								case "BS4": // BS SPAN Band
									string tmp4 = RadioState.list["BS Span"].Split(',')[Numeric.ToInt(data.Substring(3, 1))];
									if (RadioState.dropdown["BS Span"] != tmp4)
									{
										RadioState.dropdown["BS Span"] = tmp4;
										RadioState.FlagDirtyDropdown("BS Span");
									}
									break;
								case "BSC": // BS Value Control
									// Leading zeros are dropped but zero stays "0": "BSC040" gives
									// "40" and "BSC000" gives "0".
									string tmp5 = data.Substring(3, 3).TrimStart('0');
									if (tmp5.Length == 0) tmp5 = "0";
									if (RadioState.slider["BS Gain"] != tmp5)
									{
										RadioState.slider["BS Gain"] = tmp5;
										RadioState.FlagDirtySlider("BS Gain");
									}
									break;
							}
						}
						catch
						{
						}
					}
					break;
				#endregion
				case "BY":
					break;
				#region Main/Sub Band Selection
				case "CB":
					// "0" means the main band is selected and "1" the sub band; both statuses and
					// the M/S button are set to match.
					if (ParseSB(data, out result))
					{
						if (result == "0")
						{
							if (RadioState.status["Main Band"] != "1")
							{
								RadioState.status["Main Band"] = "1";
								RadioState.FlagDirtyStatus("Main Band");
							}
							if (RadioState.status["Sub Band"] != "0")
							{
								RadioState.status["Sub Band"] = "0";
								RadioState.FlagDirtyStatus("Sub Band");
							}
							if (RadioState.button["M/S"] != "0")
							{
								RadioState.button["M/S"] = "0";
								RadioState.FlagDirtyButton("M/S");
							}
						}
						else if (result == "1")
						{
							if (RadioState.status["Main Band"] != "0")
							{
								RadioState.status["Main Band"] = "0";
								RadioState.FlagDirtyStatus("Main Band");
							}
							if (RadioState.status["Sub Band"] != "1")
							{
								RadioState.status["Sub Band"] = "1";
								RadioState.FlagDirtyStatus("Sub Band");
							}
							if (RadioState.button["M/S"] != "1")
							{
								RadioState.button["M/S"] = "1";
								RadioState.FlagDirtyButton("M/S");
							}
						}
					}
					break;
				#endregion
				#region Sub Receiver
				case "SB":
					// SB replies share ParseSB, which takes the third character, so "SB1" turns
					// Sub On on.
					if (ParseSB(data, out result))
					{
						if (RadioState.button["Sub On"] != result)
						{
							RadioState.button["Sub On"] = result;
							RadioState.FlagDirtyButton("Sub On");
						}
					}
					break;
				#endregion
				#region Filter Width
				case "CG":
					break;
				#endregion
				#region CTCSS Tone Parameters
				case "CN":
					break;
				#endregion
				#region CTCSS Tone Paramters
				case "CT":
					break;
				#endregion
				case "DA":
					break;
				#region DCS Parameters
				case "DC":
					break;
				#endregion
				case "DL":
					break;
				case "DQ":
					break;
				case "EX":
					switch (RadioState.radio)
					{
						case "TS-2000":
							break;
					}
					break;
				#region Frequency Handling
				case "FA":
					// While a display error is set, FA replies show that text (such as "LOCKED")
					// instead of the frequency; the first FA after TimerEventDisplay clears it
					// shows the real value again.
					if (FreqDisplayError != "")
					{
						if (RadioState.frequency != FreqDisplayError)
						{
							RadioState.frequency = FreqDisplayError;
							RadioState.FlagDirty("frequency");
						}
					}
					else
					{
						// "FA00014074000" parses to "14074000".
						if (ParseFA(data, out result))
						{
							if (result != RadioState.frequency)
							{
								RadioState.frequency = result;
								RadioState.FlagDirty("frequency");
							}
						}
					}
					break;
				case "FB":
					if (FreqDisplayErrorB != "")
					{
						if (RadioState.frequencyB != FreqDisplayErrorB)
						{
							RadioState.frequencyB = FreqDisplayErrorB;
							RadioState.FlagDirty("frequencyB");
						}
					}
					else
					{
						// FB replies reuse ParseFA, whose TrimStart('B') removes the B.
						if (ParseFA(data, out result))
						{
							if (result != RadioState.frequencyB)
							{
								RadioState.frequencyB = result;
								RadioState.FlagDirty("frequencyB");
							}
						}
					}
					break;
				#endregion
				#region Filter Shape Parameters
				case "FD":
					break;
				#endregion
				#region Filter Select
				case "FL":
					// FL00 sets the main receive filter and FL01 the sub one; the digit 0, 1 or 2
					// becomes A, B or C.
					switch (data.Substring(0, 4))
					{
						case "FL00":
							if (ParseFL0(data, out result))
							{
								if (RadioState.dropdown["RxFltr"] != result)
								{
									RadioState.dropdown["RxFltr"] = result;
									RadioState.FlagDirtyDropdown("RxFltr");
								}
							}
							break;
						case "FL01":
							if (ParseFL0(data, out result))
							{
								if (RadioState.dropdown["RxFltr(s)"] != result)
								{
									RadioState.dropdown["RxFltr(s)"] = result;
									RadioState.FlagDirtyDropdown("RxFltr(s)");
								}
							}
							break;
					}
					break;
				#endregion
				case "FR":
				case "FT":
					break;
				case "FS":
					break;
				#region CW Wide Narrow
				case "FW":
					break;
				#endregion
				#region AGC
				case "GC":
					// GC0 is the main AGC and GC1 the sub; ParseGC maps 0 to 3 onto Off, Slow, Mid
					// and Fast.
					switch (data.Substring(0, 3))
					{
						case "GC0":
							if (ParseGC(data, out result))
							{
								if (result != RadioState.dropdown["AGC"])
								{
									RadioState.dropdown["AGC"] = result;
									RadioState.FlagDirtyDropdown("AGC");
								}
							}
							break;
						case "GC1":
							if (ParseGC(data, out result))
							{
								if (result != RadioState.dropdown["AGC(s)"])
								{
									RadioState.dropdown["AGC(s)"] = result;
									RadioState.FlagDirtyDropdown("AGC(s)");
								}
							}
							break;
					}
					break;
				#endregion
				case "GT":
					break;
				case "IF":
					break;
				case "IS":
					break;
				#region CW Speed
				case "KS":
					if (ParseKS(data, out result))
					{
						if (result != RadioState.slider["CW Speed"])
						{
							RadioState.slider["CW Speed"] = result;
							RadioState.FlagDirtySlider("CW Speed");
						}
					}
					break;
				#endregion
				#region KY
				case "KY":
					// A KY0 reply is taken as the radio's CW buffer being empty; the CW thread
					// waits on this flag before sending its next chunk.
					if (data.Contains("KY0"))
					{
						_kyEmpty = true;
					}
					break;
				#endregion
				#region VFO Lock
				case "LK":
					if (ParseLK(data, out result))
					{
						if (RadioState.button["Lock"] != result)
						{
							RadioState.button["Lock"] = result;
							RadioState.FlagDirtyButton("Lock");
						}
					}
					break;
				#endregion
				case "MC":
					break;
				case "ME":
					break;
				#region MIC Gain
				case "MG":
					//MG000; and MG255;
					if (data.Length == 5)
					{
						// The three digits are stored with their leading zeros, so "MG045" stores
						// "045".
						if (RadioState.slider["Mic Gain"] != data.Substring(2))
						{
							RadioState.slider["Mic Gain"] = data.Substring(2);
							RadioState.FlagDirtySlider("Mic Gain");
						}
					}
					break;
				#endregion
				case "ML":
					break;
				#region MS (Poll only) - Detecting USB ARMED State
				case "MS":
					// The sixth character of a seven-character MS reply sets isUSBArmed; other
					// lengths change nothing.
					if (data.Length == 7)
						isUSBArmed = data.Substring(5, 1) == "1";
					break;
				#endregion
				case "MX":
					break;
				#region NB Status
				case "NB":
					// The four-character prefix picks NB1 or NB2 on main or sub, and ParseNB reads
					// the fifth character as the on/off value.
					switch (data.Substring(0, 4))
					{
						case "NB10":
							if (ParseNB(data, out result))
							{
								if (RadioState.button["NB1"] != result)
								{
									RadioState.button["NB1"] = result;
									RadioState.FlagDirtyButton("NB1");
								}
							}
							break;
						case "NB11":
							if (ParseNB(data, out result))
							{
								if (RadioState.button["NB1(s)"] != result)
								{
									RadioState.button["NB1(s)"] = result;
									RadioState.FlagDirtyButton("NB1(s)");
								}
							}
							break;
						case "NB20":
							if (ParseNB(data, out result))
							{
								if (RadioState.button["NB2"] != result)
								{
									RadioState.button["NB2"] = result;
									RadioState.FlagDirtyButton("NB2");
								}
							}
							break;
						case "NB21":
							if (ParseNB(data, out result))
							{
								if (RadioState.button["NB2(s)"] != result)
								{
									RadioState.button["NB2(s)"] = result;
									RadioState.FlagDirtyButton("NB2(s)");
								}
							}
							break;
					}
					break;
				#endregion
				#region NB Level
				case "NL":
					// In "NL10005" the third character picks NB1 or NB2, the fourth picks main or
					// sub, and the last three digits lose their leading zeros, giving "5".
					if (data.Length == 7)
					{
						string tmp = data.Substring(4).TrimStart('0');
						if (data.Substring(2, 1) == "1")
						{
							switch (data.Substring(3, 1))
							{
								case "0":
									//NB1
									if (RadioState.slider["NB1 Lvl"] != tmp)
									{
										RadioState.slider["NB1 Lvl"] = tmp;
										RadioState.FlagDirtySlider("NB1 Lvl");
									}
									break;
								case "1":
									//NB1(s)
									if (RadioState.slider["NB1 Lvl(s)"] != tmp)
									{
										RadioState.slider["NB1 Lvl(s)"] = tmp;
										RadioState.FlagDirtySlider("NB1 Lvl(s)");
									}
									break;
							}
						}
						else if (data.Substring(2, 1) == "2")
						{
							switch (data.Substring(3, 1))
							{
								case "0":
									//NB2
									if (RadioState.slider["NB2 Lvl"] != tmp)
									{
										RadioState.slider["NB2 Lvl"] = tmp;
										RadioState.FlagDirtySlider("NB2 Lvl");
									}
									break;
								case "1":
									//NB2(s)
									if (RadioState.slider["NB2 Lvl(s)"] != tmp)
									{
										RadioState.slider["NB2 Lvl(s)"] = tmp;
										RadioState.FlagDirtySlider("NB2 Lvl(s)");
									}
									break;
							}
						}
					}
					break;
				#endregion
				#region NR (NR1|NR2)
				case "NR":
					// Same three-way mapping as BC: "0" turns NR1 and NR2 off, "1" turns NR1 on,
					// "2" turns NR2 on.
					switch (data.Substring(2, 1))
					{
						case "0":
							if (ParseBC_NR(data, out result))
							{
								if (result == "0")
								{
									if (RadioState.button["NR1"] != result)
									{
										RadioState.button["NR1"] = result;
										RadioState.FlagDirtyButton("NR1");
									}
									if (RadioState.button["NR2"] != result)
									{
										RadioState.button["NR2"] = result;
										RadioState.FlagDirtyButton("NR2");
									}
								}
								else if (result == "1")
								{
									if (RadioState.button["NR1"] != result)
									{
										RadioState.button["NR1"] = result;
										RadioState.FlagDirtyButton("NR1");
									}
									if (RadioState.button["NR2"] != "0")
									{
										RadioState.button["NR2"] = "0";
										RadioState.FlagDirtyButton("NR2");
									}

								}
								else if (result == "2")
								{
									if (RadioState.button["NR1"] == "1")
									{
										RadioState.button["NR1"] = "0";
										RadioState.FlagDirtyButton("NR1");
									}
									if (RadioState.button["NR2"] != "1")
									{
										RadioState.button["NR2"] = "1";
										RadioState.FlagDirtyButton("NR2");
									}
								}
							}
							break;
						case "1":
							if (ParseBC_NR(data, out result))
							{
								if (result == "0")
								{
									if (RadioState.button["NR1(s)"] != result)
									{
										RadioState.button["NR1(s)"] = result;
										RadioState.FlagDirtyButton("NR1(s)");
									}
									if (RadioState.button["NR2(s)"] != result)
									{
										RadioState.button["NR2(s)"] = result;
										RadioState.FlagDirtyButton("NR2(s)");
									}
								}
								else if (result == "1")
								{
									if (RadioState.button["NR1(s)"] != result)
									{
										RadioState.button["NR1(s)"] = result;
										RadioState.FlagDirtyButton("NR1(s)");
									}
									if (RadioState.button["NR2(s)"] != "0")
									{
										RadioState.button["NR2(s)"] = "0";
										RadioState.FlagDirtyButton("NR2(s)");
									}
								}
								else if (result == "2")
								{
									if (RadioState.button["NR1(s)"] == "1")
									{
										RadioState.button["NR1(s)"] = "0";
										RadioState.FlagDirtyButton("NR1(s)");
									}
									if (RadioState.button["NR2(s)"] != "1")
									{
										RadioState.button["NR2(s)"] = "1";
										RadioState.FlagDirtyButton("NR2(s)");
									}
								}
							}
							break;
					}
					break;
				#endregion
				#region Notch Filter
				case "NT":
					switch (data.Substring(0, 3))
					{
						case "NT0":
							if (ParseNT(data, out result))
							{
								if (RadioState.dropdown["Notch"] != result)
								{
									RadioState.dropdown["Notch"] = result;
									RadioState.FlagDirtyDropdown("Notch");
								}
							}
							break;
						case "NT1":
							if (ParseNT(data, out result))
							{
								if (RadioState.dropdown["Notch(s)"] != result)
								{
									RadioState.dropdown["Notch(s)"] = result;
									RadioState.FlagDirtyDropdown("Notch(s)");
								}
							}
							break;
					}
					break;
				#endregion
				#region Operating Mode
				case "MD":
					break;
				case "OM":
					// OM0 sets the main mode and OM1 the sub mode.
					switch (data.Substring(0, 3))
					{
						case "OM0":
							if (ParseOM(data, out result))
							{
								if (result != RadioState.dropdown["Mode"])
								{
									RadioState.dropdown["Mode"] = result;
									RadioState.FlagDirtyDropdown("Mode");
								}
							}
							break;
						case "OM1":
							if (ParseOM(data, out result))
							{
								if (result != RadioState.dropdown["Mode(s)"])
								{
									RadioState.dropdown["Mode(s)"] = result;
									RadioState.FlagDirtyDropdown("Mode(s)");
								}
							}
							break;
					}
					break;
				#endregion
				case "OS":
					break;
				case "OF":
					break;
				#region Preamp Status
				case "PA":
					switch (data.Substring(0, 3))
					{
						case "PA0":
							if (ParsePA(data, out result))
							{
								if (RadioState.button["Pre"] != result)
								{
									RadioState.button["Pre"] = result;
									RadioState.FlagDirtyButton("Pre");
								}
							}
							break;
						case "PA1":
							if (ParsePA(data, out result))
							{
								if (RadioState.button["Pre(s)"] != result)
								{
									RadioState.button["Pre(s)"] = result;
									RadioState.FlagDirtyButton("Pre(s)");
								}
							}
							break;
					}
					break;
				#endregion
				case "PB":
					break;
				#region Power RF Output Power
				case "PC":
					if (ParsePC(data, out result))
					{
						if (result != RadioState.slider["RF Power"])
						{
							RadioState.slider["RF Power"] = result;
							RadioState.FlagDirtySlider("RF Power");
						}
					}
					break;
				#endregion
				#region Speech Processor
				case "PL":
					// Strips "PL" by trimming, so "PL040120" leaves six digits: Proc In "040" and
					// Proc Out "120".
					data = data.TrimStart('P').TrimStart('L').TrimEnd(';');
					if (data.Length == 6)
					{
						if (RadioState.slider.ContainsKey("Proc In"))
						{
							if (data.Substring(0, 3) != RadioState.slider["Proc In"])
							{
								RadioState.slider["Proc In"] = data.Substring(0, 3);
								RadioState.FlagDirtySlider("Proc In");
							}
						}
						if (RadioState.slider.ContainsKey("Proc Out"))
						{
							if (data.Substring(3, 3) != RadioState.slider["Proc Out"])
							{
								RadioState.slider["Proc Out"] = data.Substring(3, 3);
								RadioState.FlagDirtySlider("Proc Out");
							}
						}
					}
					break;
				#endregion
				#region Processor ON|OFF
				case "PR":
					if (ParsePR(data, out result))
					{
						if (result != RadioState.button["Proc"])
						{
							RadioState.button["Proc"] = result;
							RadioState.FlagDirtyButton("Proc");
						}
					}
					break;
				#endregion
				#region Power Status
				case "PS":
					// A PS0 reply while the driver still shows power on runs the power-off path,
					// which detaches this handler and marks PWR off.
					if (data.Length == 3 && data.Substring(2, 1) == "0" && RadioState.button["PWR"] == "1")
						SetButnPWR(false);
					break;
				#endregion
				case "QC":
					break;
				case "QR":
					break;
				#region RF Attenuator
				case "RA":
					switch (data.Substring(0, 3))
					{
						case "RA0":
							if (ParseRA(data, out result))
							{
								if (RadioState.dropdown["ATT"] != result)
								{
									RadioState.dropdown["ATT"] = result;
									RadioState.FlagDirtyDropdown("ATT");
								}
							}
							break;
						case "RA1":
							if (ParseRA(data, out result))
							{
								if (RadioState.dropdown["ATT(s)"] != result)
								{
									RadioState.dropdown["ATT(s)"] = result;
									RadioState.FlagDirtyDropdown("ATT(s)");
								}
							}
							break;
					}
					break;
				#endregion
				#region RF Gain
				case "RG":
					switch (data.Substring(0, 3))
					{
						case "RG0":
							if (ParseRG(data, out result))
							{
								if (result != RadioState.slider["RF Gain"])
								{
									RadioState.slider["RF Gain"] = result;
									RadioState.FlagDirtySlider("RF Gain");
								}
							}
							break;
						case "RG1":
							if (ParseRG(data, out result))
							{
								if (result != RadioState.slider["RF Gain(s)"])
								{
									RadioState.slider["RF Gain(s)"] = result;
									RadioState.FlagDirtySlider("RF Gain(s)");
								}
							}
							break;
					}
					break;
				#endregion
				#region NR Level
				case "RL":
					switch (data.Substring(0, 4))
					{
						case "RL10":
							if (ParseRL(data, out result))
							{
								if (RadioState.slider["NR1 Lvl"] != result)
								{
									RadioState.slider["NR1 Lvl"] = result;
									RadioState.FlagDirtySlider("NR1 Lvl");
								}
							}
							break;
						case "RL11":
							if (ParseRL(data, out result))
							{
								if (RadioState.slider["NR1 Lvl(s)"] != result)
								{
									RadioState.slider["NR1 Lvl(s)"] = result;
									RadioState.FlagDirtySlider("NR1 Lvl(s)");
								}
							}
							break;
						case "RL20":
							if (ParseRL(data, out result))
							{
								if (RadioState.slider["NR2 Lvl"] != result)
								{
									RadioState.slider["NR2 Lvl"] = result;
									RadioState.FlagDirtySlider("NR2 Lvl");
								}
							}
							break;
						case "RL21":
							if (ParseRL(data, out result))
							{
								if (RadioState.slider["NR2 Lvl(s)"] != result)
								{
									RadioState.slider["NR2 Lvl(s)"] = result;
									RadioState.FlagDirtySlider("NR2 Lvl(s)");
								}
							}
							break;
					}
					break;
				#endregion
				case "MT":
					break;
				#region TX Meter
				case "RM":
					// RM replies count only while transmitting; ParseRM may also abort the
					// transmission on high SWR.
					if (RadioState.dropdown.ContainsKey("Tx Meter") && Numeric.ToBool(RadioState.button["TX"]))
					{
						if (ParseRM(data, out result))
						{
							// RM results are shown only when Tx Meter is not Power; Power readings
							// come from SM replies instead.
							if (RadioState.dropdown["Tx Meter"] != "Power" && result != RadioState.smeter)
							{
								RadioState.smeter = result;
								RadioState.FlagDirty("smeter");
							}
						}
					}
					break;
				#endregion
				case "RS":
					break;
				case "RT":
					break;
				#region RX
				case "RX":
					// While a high-SWR abort is shown, RX replies are ignored, and while Test
					// reads "1" the TX buttons are left to SetButnTest.
					if (TxError) { break; }
					if (RadioState.button["Test"] != "1")
					{
						if ("0" != RadioState.button["TX"])
						{
							RadioState.button["TX"] = "0";
							RadioState.FlagDirtyButton("TX");
						}
						if (RadioState.button.ContainsKey("TXd"))
						{
							if ("0" != RadioState.button["TXd"])
							{
								RadioState.button["TXd"] = "0";
								RadioState.FlagDirtyButton("TXd");
							}
						}
						if (RadioState.button.ContainsKey("TXt"))
						{
							if ("0" != RadioState.button["TXt"])
							{
								RadioState.button["TXt"] = "0";
								RadioState.FlagDirtyButton("TXt");
							}
						}
					}
					break;
				#endregion
				case "SC":
					break;
				#region BRK-IN Delay
				case "SD":
					if (data.Length == 6)
					{
						// "SD0050" stores "50".
						data = data.Substring(2).TrimStart('0');
						if (RadioState.slider["BRK-IN Delay"] != data)
						{
							RadioState.slider["BRK-IN Delay"] = data;
							RadioState.FlagDirtySlider("BRK-IN Delay");
						}
					}
					break;
				#endregion
				#region High Cut
				case "SH":
					// SH0 is the main high cut and SH1 the sub; ParseSH turns the filter index
					// into hertz using the main Mode.
					switch (data.Substring(0, 3))
					{
						case "SH0":
							if (ParseSH(data, out result))
							{
								if (RadioState.slider.ContainsKey("High Cut"))
								{
									if (RadioState.slider["High Cut"] != result)
									{
										RadioState.slider["High Cut"] = result;
										RadioState.FlagDirtySlider("High Cut");
									}
								}
							}
							break;
						case "SH1":
							if (ParseSH(data, out result))
							{
								if (RadioState.slider.ContainsKey("High Cut(s)"))
								{
									if (RadioState.slider["High Cut(s)"] != result)
									{
										RadioState.slider["High Cut(s)"] = result;
										RadioState.FlagDirtySlider("High Cut(s)");
									}
								}
							}
							break;
					}
					break;
				#endregion
				#region Low Cut
				case "SL":
					switch (data.Substring(0, 3))
					{
						case "SL0":
							if (ParseSL(data, out result))
							{
								if (RadioState.slider.ContainsKey("Low Cut"))
								{
									if (RadioState.slider["Low Cut"] != result)
									{
										RadioState.slider["Low Cut"] = result;
										RadioState.FlagDirtySlider("Low Cut");
									}
								}
							}
							break;
						case "SL1":
							if (ParseSL(data, out result))
							{
								if (RadioState.slider.ContainsKey("Low Cut(s)"))
								{
									if (RadioState.slider["Low Cut(s)"] != result)
									{
										RadioState.slider["Low Cut(s)"] = result;
										RadioState.FlagDirtySlider("Low Cut(s)");
									}
								}
							}
							break;
					}
					break;
				#endregion
				#region S Meter
				case "SM":
					// SM replies are shown while receiving, or while transmitting with the Power
					// meter chosen.
					if (RadioState.button["TX"] == "0" || (RadioState.button["TX"] == "1" && RadioState.dropdown["Tx Meter"] == "Power"))
					{
						if (data.Length == 7)
						{
							switch (data.Substring(0, 3))
							{
								case "SM0":
									if (ParseSM(data, out result))
									{
										if (result != RadioState.smeter)
										{
											RadioState.smeter = result;
											RadioState.FlagDirty("smeter");
										}
									}
									break;
								case "SM1":
									// While transmitting, the sub meter is blanked instead of
									// updated.
									if (RadioState.button["TX"] == "0")
									{
										if (ParseSM(data, out result))
										{
											if (result != RadioState.smeterB)
											{
												RadioState.smeterB = result;
												RadioState.FlagDirty("smeterB");
											}
										}
									}
									else
									{
										if (RadioState.smeterB != "")
										{
											RadioState.smeterB = "";
											RadioState.FlagDirty("smeterB");
										}
									}
									break;
							}
						}
					}
					break;
				#endregion
				#region Squelch Level
				case "SQ":
					switch (data.Substring(0, 3))
					{
						case "SQ0":
							if (ParseSQ(data, out result))
							{
								if (result != RadioState.slider["Sql"])
								{
									RadioState.slider["Sql"] = result;
									RadioState.FlagDirtySlider("Sql");
								}
							}
							break;
						case "SQ1":
							if (ParseSQ(data, out result))
							{
								if (result != RadioState.slider["Sql(s)"])
								{
									RadioState.slider["Sql(s)"] = result;
									RadioState.FlagDirtySlider("Sql(s)");
								}
							}
							break;
					}
					break;
				#endregion
				case "ST":
					break;
				#region Split
				case "TB":
					// Split is written and flagged on every TB reply, even when it is unchanged.
					if (data.Length == 3)
					{
						RadioState.button["Split"] = data.Substring(2, 1);
						RadioState.FlagDirtyButton("Split");
					}
					break;
				#endregion
				#region TX Bandwidth
				case "TF":
					// "TF0" plus one digit: 0, 1 and 2 become A, B and C; any other digit indexes
					// past the array and the catch ignores it.
					if (data.Length == 4 && data.StartsWith("TF0"))
					{
						string[] tfoptions = { "A", "B", "C" };
						try
						{
							string tfval = tfoptions[Numeric.ToInt(data.Substring(3, 1))];
							if (RadioState.dropdown["TxFltr"] != tfval)
							{
								RadioState.dropdown["TxFltr"] = tfval;
								RadioState.FlagDirtyDropdown("TxFltr");
							}
						}
						catch
						{
                            //Squelch
						}
					}
					break;
				#endregion
				case "TN":
					break;
				case "TO":
					break;
				#region TX
				case "TX":
					// TX1 also sets TXd and TX2 sets TXt, but only when TX was off, so later TX
					// replies while transmitting leave those buttons as they are.
					if (TxError) { break; }
					if (RadioState.button["Test"] != "1")
					{
						if (RadioState.button["TX"] != "1")
						{
							RadioState.button["TX"] = "1";
							RadioState.FlagDirtyButton("TX");
							if (data.Contains("TX1"))
							{
								RadioState.button["TXd"] = "1";
								RadioState.FlagDirtyButton("TXd");
							}
							if (data.Contains("TX2"))
							{
								RadioState.button["TXt"] = "1";
								RadioState.FlagDirtyButton("TXt");
							}
						}
					}
					break;
				#endregion
				case "UR":
					break;
				case "VD":
					break;
				case "VG":
					break;
				#region VOX
				case "VX":
					// ParseVX accepts any numeric text after "VX" and returns it as it stands.
					if (ParseVX(data, out result))
					{
						if (result != RadioState.button["VOX"])
						{
							RadioState.button["VOX"] = result;
							RadioState.FlagDirtyButton("VOX");
						}
					}
					break;
				#endregion
				case "XI":
					break;

			}
		}
		/// <summary>
		/// Detect any error response codes returned by the radio
		/// Use as first line in Parse<Command> procedures
		/// </summary>
		/// <param name="data"></param>
		/// <returns></returns>
		private bool DetectProtocolError(string data)
		{
			// A reply that starts with "?" or is exactly "E" or "O" counts as an error: its text
			// goes into the Faults message and the caller's parse fails. The match on "E" and "O"
			// works because ReadTo has already removed the ';'.
			if (data.StartsWith("?") || (data == "E") || (data == "O"))
			{
				RadioState.message["Faults"] = "Error code from radio: " + data;
				RadioState.FlagDirtyMessage("Faults");
				return true;
			}
			return false;
		}
		/// <summary>
		/// Takes the middle of the three digits after "AC" as the ATU state, so "AC110" gives "1".
		/// </summary>
		private bool ParseATU(string data, out string answer)
		{
			answer = "0";
			if (DetectProtocolError(data)) return false;
			data = data.TrimStart('A').TrimStart('C').TrimEnd(';');
			if (data.Length == 3)
			{
				answer = data.Substring(1, 1);
				return true;
			}
			else return false;
		}
		/// <summary>
		/// Takes the last of the three digits after "AC" as the tune state, so "AC111" gives "1"
		/// and "AC110" gives "0".
		/// </summary>
		private bool ParseAC(string data, out string answer)
		{
			answer = "0";
			if (DetectProtocolError(data)) return false;
			data = data.TrimStart('A').TrimStart('C').TrimEnd(';');
			if (data.Length == 3)
			{
				answer = data.Substring(2, 1);
				return true;
			}
			else return false;
		}
		/// <summary>
		/// After "AG" is removed, the first digit is the receiver and the next three the level, so
		/// "AG0128" gives "128"; a non-numeric level returns false.
		/// </summary>
		private bool ParseAG(string data, out string answer)
		{
			answer = "0";
			if (data.Length < 4 || DetectProtocolError(data))
			{
				return false;
			}
			data = data.TrimStart('A').TrimStart('G').TrimEnd(';');
			if (data.Length < 4) return false;
			data = data.Substring(1, 3);
			if (data.Length == 0)
				data = "0";
			if (Numeric.IsNumeric(data))
			{
				answer = data;
				return true;
			}
			else return false;
		}
		/// <summary>
		/// Takes the three digits after the three-character prefix; a reply shorter than six
		/// characters throws inside Substring and the catch returns false.
		/// </summary>
		private bool ParseBP(string data, out string answer)
		{
			answer = "0";
			if (data.Length < 4 || DetectProtocolError(data)) return false;
			try
			{
				data = data.Substring(3, 3);
				if (Numeric.IsNumeric(data))
				{
					answer = data;
					return true;
				}
			}
			catch
			{
			}
			return false;
		}
		/// <summary>
		/// Reads the antenna digit at index 4 of an AN0 reply and maps 1 to 4 onto One to Four; any
		/// other character, or a reply too short, returns false with the current main antenna as
		/// the value.
		/// </summary>
		private bool ParseAN(string data, out string antenna)
		{
			if (DetectProtocolError(data) || !data.StartsWith("AN0"))
			{
				antenna = "One";
				return false;
			}
			try
			{
				switch (data[4])
				{
					case '1':
						antenna = "One";
						return true;
					case '2':
						antenna = "Two";
						return true;
					case '3':
						antenna = "Three";
						return true;
					case '4':
						antenna = "Four";
						return true;
				}
			}
			catch
			{
			}
			antenna = RadioState.dropdown["Ant"];
			return false;
		}
		/// <summary>
		/// Returns the fourth character without checking it, so "NR02" gives "2"; only a reply
		/// shorter than four characters fails.
		/// </summary>
		private bool ParseBC_NR(string data, out string answer)
		{
			try
			{
				answer = data.Substring(3, 1);
				return true;
			}
			catch (Exception ex)
			{
			}
			answer = "0";
			return false;
		}
		/// <summary>
		/// Returns the third character without checking it, used for CB and SB replies: "CB1" gives
		/// "1".
		/// </summary>
		private bool ParseSB(string data, out string answer)
		{
			try
			{
				answer = data.Substring(2, 1);
				return true;
			}
			catch (Exception ex)
			{
			}
			answer = "0";
			return false;
		}
		/// <summary>
		/// Turns a tone reply into an entry of the "CTCSS" choice list; the two model names in the
		/// first case count the tone number from zero, other models from one. Without a "CTCSS"
		/// list it returns false and an empty string.
		/// </summary>
		private bool ParseCN(string data, out string result)
		{
			if (RadioState.list.ContainsKey("CTCSS"))
			{
				result = data.TrimStart('C').TrimStart('T').TrimStart('N').TrimEnd(';');
				switch (RadioState.radio)
				{
					case "TS-590":
					case "TS-480":
						result = CommaSeparatedValues.ElementAt(RadioState.list["CTCSS"], Numeric.ToInt(result.TrimStart('0')));
						return true;
					default:
						result = CommaSeparatedValues.ElementAt(RadioState.list["CTCSS"], Numeric.ToInt(result.TrimStart('0')) - 1);
						return true;
				}

			}
			result = "";
			return false;
		}
		/// <summary>
		/// Returns the text after "DC" as it stands and always reports success.
		/// </summary>
		private bool ParseDC(string data, out string result)
		{
			result = data.TrimStart('D').TrimStart('C').TrimEnd(';');
			return true;
		}
		/// <summary>
		/// Removes the prefix letters and the leading zeros, so both "FA00014074000" and
		/// "FB00014074000" give "14074000".
		/// </summary>
		private bool ParseFA(string data, out string freq)
		{
			if (DetectProtocolError(data))
			{
				freq = "0";
				return false;
			}
			try
			{
				freq = data.TrimStart('F').TrimStart('A').TrimStart('B').TrimEnd(';').TrimStart('0');
				return true;
			}
			catch (Exception ex)
			{
				freq = "0";
				return false;
			}
		}
		/// <summary>
		/// The fifth character 0, 1 or 2 maps to A, B or C; anything else gives "A" and false.
		/// </summary>
		private bool ParseFL0(string data, out string answer)
		{
			try
			{
				answer = data.Substring(4, 1);
				switch (answer)
				{
					case "0":
						answer = "A";
						return true;
					case "1":
						answer = "B";
						return true;
					case "2":
						answer = "C";
						return true;
				}
			}
			catch (Exception ex)
			{ }
			answer = "A";
			return false;
		}
		/// <summary>
		/// The fourth character 0 to 3 maps to Off, Slow, Mid or Fast; anything else gives "Off"
		/// and false.
		/// </summary>
		private bool ParseGC(string data, out string result)
		{
			try
			{
				switch (data.Substring(3, 1))
				{
					case "0":
						result = "Off";
						return true;
					case "1":
						result = "Slow";
						return true;
					case "2":
						result = "Mid";
						return true;
					case "3":
						result = "Fast";
						return true;
				}
			}
			catch
			{
			}
			result = "Off";
			return false;
		}
		/// <summary>
		/// "KS020" gives "20" and all zeros give "0"; it always reports success.
		/// </summary>
		private bool ParseKS(string data, out string result)
		{
			result = data.TrimStart('K').TrimStart('S').TrimEnd(';').TrimStart('0');
			if (result.Length == 0) result = "0";
			return true;
		}

		/// <summary>
		/// Lock counts as on when either the third or the fourth character is "1", so "LK10" and
		/// "LK01" both give "1".
		/// </summary>
		private bool ParseLK(string data, out string result)
		{
			if (DetectProtocolError(data))
			{
				result = "0";
				return false;
			}
			try
			{
				if (data.Substring(2, 1) == "1" || data.Substring(3, 1) == "1")
				{
					result = "1";
					return true;
				}
				else
				{
					result = "0";
					return true;
				}
			}
			catch
			{
				result = "0";
				return false;
			}
		}
		/// <summary>
		/// Maps the fourth character to a mode name, the reverse of the table in SetDpdwMode; code
		/// 8 has no name in either.
		/// </summary>
		private bool ParseOM(string data, out string mode)
		{
			if (DetectProtocolError(data))
			{
				mode = "0";
				return false;
			}
			try
			{
				switch (data.Substring(3, 1))
				{
					case "1":
						mode = "LSB";
						return true;
					case "2":
						mode = "USB";
						return true;
					case "3":
						mode = "CW";
						return true;
					case "4":
						mode = "FM";
						return true;
					case "5":
						mode = "AM";
						return true;
					case "6":
						mode = "FSK";
						return true;
					case "7":
						mode = "CW-R";
						return true;
					case "9":
						mode = "FSK-R";
						return true;
					case "A":
						mode = "PSK";
						return true;
					case "B":
						mode = "PSK-R";
						return true;
					case "C":
						mode = "LSB-D1";
						return true;
					case "D":
						mode = "USB-D1";
						return true;
					case "E":
						mode = "FM-D1";
						return true;
					case "F":
						mode = "AM-D1";
						return true;
					case "G":
						mode = "LSB-D2";
						return true;
					case "H":
						mode = "USB-D2";
						return true;
					case "I":
						mode = "FM-D2";
						return true;
					case "J":
						mode = "AM-D2";
						return true;
					case "K":
						mode = "LSB-D3";
						return true;
					case "L":
						mode = "USB-D3";
						return true;
					case "M":
						mode = "FM-D3";
						return true;
					case "N":
						mode = "AM-D3";
						return true;
				}
			}
			catch (Exception ex)
			{
				mode = "LSB";
				return false;
			}
			mode = "LSB";
			return true;
		}
		/// <summary>
		/// Returns the fifth character as the on/off state, so "NB101" gives "1".
		/// </summary>
		private bool ParseNB(string data, out string result)
		{
			if (DetectProtocolError(data))
			{
				result = "0";
				return false;
			}
			try
			{
				result = data.Substring(4, 1);
				return true;
			}
			catch
			{
				result = "0";
				return false;
			}
		}
		/// <summary>
		/// The fourth character 0 to 3 maps to Off, Auto, Manual or BEF; any other value gives
		/// "Off" and false.
		/// </summary>
		private bool ParseNT(string data, out string result)
		{
			if (DetectProtocolError(data))
			{
				result = "0";
				return false;
			}
			try
			{
				switch (data.Substring(3, 1))
				{
					case "0":
						result = "Off";
						return true;
					case "1":
						result = "Auto";
						return true;
					case "2":
						result = "Manual";
						return true;
					case "3":
						result = "BEF";
						return true;
				}
			}
			catch
			{
				result = "Off";
				return false;
			}
			result = "Off";
			return false;
		}
		/// <summary>
		/// Returns the fourth character as the preamp state, so "PA01" gives "1".
		/// </summary>
		private bool ParsePA(string data, out string result)
		{
			if (DetectProtocolError(data))
			{
				result = "0";
				return false;
			}
			try
			{
				result = data.Substring(3, 1);
				return true;
			}
			catch
			{
				result = "0";
				return false;
			}
		}
		/// <summary>
		/// "PC100" gives "100" and "PC005" gives "5"; "PC000" trims to nothing and becomes "0".
		/// </summary>
		private bool ParsePC(string data, out string answer)
		{
			answer = "0";
			if (DetectProtocolError(data))
			{
				answer = "0";
				return false;
			}
			data = data.TrimStart('P').TrimStart('C').TrimStart('0').TrimEnd(';');
			if (data.Length == 0)
				data = "0";
			if (Numeric.IsNumeric(data))
			{
				answer = data;
				return true;
			}
			else return false;
		}
		/// <summary>
		/// Only PR0 replies count; their fourth character is the processor state.
		/// </summary>
		private bool ParsePR(string data, out string answer)
		{
			answer = "0";
			if (DetectProtocolError(data)) return false;
			try
			{
				if (data.StartsWith("PR0"))
				{
					answer = data.Substring(3, 1);
					return true;
				}
			}
			catch
			{
			}
			return false;
		}
		/// <summary>
		/// The fourth character 0 to 3 maps to Off, -6, -12 or -18, the same names as the ATT list.
		/// </summary>
		private bool ParseRA(string data, out string result)
		{
			result = "Off";
			if (DetectProtocolError(data)) return false;
			try
			{
				switch (data.Substring(3, 1))
				{
					case "0":
						result = "Off";
						return true;
					case "1":
						result = "-6";
						return true;
					case "2":
						result = "-12";
						return true;
					case "3":
						result = "-18";
						return true;
				}
			}
			catch
			{
			}
			return false;
		}
		/// <summary>
		/// Takes the second character after "QR" (or the only one) and returns "CH0" to "CH9":
		/// "QR15" gives "CH5"; non-numeric text gives "Off" and false.
		/// </summary>
		private bool ParseQR(string data, out string answer)
		{
			answer = "Off";
			if (DetectProtocolError(data))
			{
				return false;
			}
			data = data.TrimStart('Q').TrimStart('R').TrimEnd(';');
			if (data.Length >= 2)
				data = data[1].ToString();
			if (Numeric.IsNumeric(data))
			{
				switch (Numeric.ToInt(data))
				{
					case 0:
						answer = "CH0";
						return true;
					case 1:
						answer = "CH1";
						return true;
					case 2:
						answer = "CH2";
						return true;
					case 3:
						answer = "CH3";
						return true;
					case 4:
						answer = "CH4";
						return true;
					case 5:
						answer = "CH5";
						return true;
					case 6:
						answer = "CH6";
						return true;
					case 7:
						answer = "CH7";
						return true;
					case 8:
						answer = "CH8";
						return true;
					case 9:
						answer = "CH9";
						return true;
				}
			}
			return false;
		}
		/// <summary>
		/// Takes the three digits after the prefix, so "RG0128" gives "128".
		/// </summary>
		private bool ParseRG(string data, out string result)
		{
			result = "0";
			if (DetectProtocolError(data)) return false;
			try
			{
				result = data.Substring(3, 3);
				return true;
			}
			catch
			{
				return false;
			}
		}
		/// <summary>
		/// Turns a seven-character RM reply into a "label,raw,max" meter string: the third
		/// character picks the meter and the last four digits are the raw value. SWR is always
		/// evaluated, so a high reading can abort a transmission even while another meter is shown,
		/// but it is reported as a change only when SWR is the chosen meter.
		/// </summary>
		private bool ParseRM(string data, out string answer)
		{
			if (DetectProtocolError(data))
			{
				answer = "0";
				return false;
			}
			else if (data.Length != 7 || !Numeric.IsNumeric(data.Substring(3, 4)))
			{
				answer = "";
				return false;
			}
			double val = Convert.ToDouble(data.Substring(3, 4));
			if (data[2] == '2')
			{
				// Readings up to 70% of full scale are scaled so that point shows 3.0: with
				// txmeterMax 70, raw 49 gives 3.0, raw 30 gives round(30 × 30/49 / 10, 1) = 1.8
				// and "SWR 1.8 to 1,30,70", and anything rounding below 1.3 shows "SWR < 1.2 to
				// 1".
				if (val <= txmeterMax * 0.7)
				{
					double mult = 30.0 / (txmeterMax * 0.7);
					double display = Math.Round(val * mult / 10, 1);
					if (display >= 1.3)
						answer = "SWR " + display + " to 1," + val + "," + txmeterMax;
					else
						answer = "SWR < 1.2 to 1," + val + "," + txmeterMax;
				}
				else
				{
					// Above 70% of scale, a client-keyed transmission that is not a tune is
					// stopped: RX is sent, TX and TXd are reported off, FA replies show "HIGHSWR",
					// and a fault is raised that ErrDisplayTimer clears after 10 seconds.
					bool isTune = false;
					if (RadioState.button.ContainsKey("Tune") && RadioState.button["Tune"] == "1") isTune = true;
					if (RadioState.button.ContainsKey("TXt") && RadioState.button["TXt"] == "1") isTune = true;
					if (!isTune && TxFromClient)
					{
						TxError = true;
						myComSend("RX;");
						RadioState.button["TX"] = "0";
						RadioState.FlagDirtyButton("TX");
						if (RadioState.button.ContainsKey("TXd") && RadioState.button["TXd"] != "0")
						{
							RadioState.button["TXd"] = "0";
							RadioState.FlagDirtyButton("TXd");
						}
						FreqDisplayError = "HIGHSWR";
						RadioState.FlagDirty("frequency");
						RadioState.message["Faults"] = "HIGH SWR";
						RadioState.FlagDirtyMessage("Faults");
						RadioState.FlagInfo("TX aborted. High SWR.");
						ErrDisplayTimer.Change(TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));
					}
					answer = "HIGH SWR," + Math.Round(val) + "," + Math.Round(txmeterMax);
				}
				// Only report as changed when SWR is the current TX Meter display choice.
				if (RadioState.dropdown["Tx Meter"] == "SWR") return true;
				return false;
			}
			else if (data[2] == '3' && RadioState.dropdown["Tx Meter"] == "Comp")
			{
				// Full scale maps to 20 dB: 20 / txmeterMax per raw step, so with the default 70
				// raw 35 reads "Comp : 10dB".
				double step = 20 / txmeterMax;
				answer = "Comp : " + Math.Round(val * step) + "dB," + val + "," + Math.Round(txmeterMax);
				return true;
			}
			else if (data[2] == '1' && RadioState.dropdown["Tx Meter"] == "ALC")
			{
				// Below half scale ALC shows a percentage of half scale: with 70, raw 14 gives
				// "ALC 40%,14,70"; raw 35 and above gives "ALC HIGH".
				if (val < txmeterMax / 2)
					answer = "ALC " + Math.Round(val / (txmeterMax / 2) * 100) + "%," + Math.Round(val) + "," + Math.Round(txmeterMax);
				else
					answer = "ALC HIGH," + Math.Round(val) + "," + txmeterMax;
				return true;
			}
			else
			{
				answer = "";
				return false;
			}
		}
		/// <summary>
		/// Takes the two digits after the four-character prefix and keeps the leading zero, so
		/// "RL1005" gives "05".
		/// </summary>
		private bool ParseRL(string data, out string result)
		{
			result = "0";
			if (DetectProtocolError(data)) return false;
			try
			{
				result = data.Substring(4, 2);
				return true;
			}
			catch
			{
				return false;
			}
		}
		/// <summary>
		/// Turns the two-digit filter index into a high cut in hertz, using the AM table when the
		/// main Mode contains "AM" and the longer table otherwise; "SH012" gives 4000 outside AM,
		/// and an index past the table end throws, giving "0" and false.
		/// </summary>
		private bool ParseSH(string data, out string answer)
		{
			try
			{
				answer = data.Substring(3, 2);
				if (RadioState.dropdown["Mode"].Contains("AM"))
				{
					int[] am = { 2500, 3000, 4000, 5000 };
					answer = am[Numeric.ToInt(answer)].ToString();
				}
				else
				{
					int[] lsb = { 1000, 1200, 1400, 1600, 1800, 2000, 2200, 2400, 2600, 2800, 3000, 3400, 4000, 5000 };
					answer = lsb[Numeric.ToInt(answer)].ToString();
				}
				return true;
			}
			catch
			{
				answer = "0";
				return false;
			}
		}
		/// <summary>
		/// Same method for the low cut: the AM table runs 0 to 300 Hz and the other 0 to 1000 Hz,
		/// so "SL003" gives 200 outside AM.
		/// </summary>
		private bool ParseSL(string data, out string answer)
		{
			try
			{
				answer = data.Substring(3, 2);
				if (RadioState.dropdown["Mode"].Contains("AM"))
				{
					int[] am = { 0, 100, 200, 300 };
					answer = am[Numeric.ToInt(answer)].ToString();
				}
				else
				{
					int[] lsb = { 0, 50, 100, 200, 300, 400, 500, 600, 700, 800, 900, 1000 };
					answer = lsb[Numeric.ToInt(answer)].ToString();
				}
				return true;
			}
			catch
			{
				answer = "0";
				return false;
			}
		}
		/// <summary>
		/// Builds a "display,raw,max" string. Receiving, raw "0015" becomes "15" and the display
		/// text comes from Radio.SmeterRawToStr(15, 65). Transmitting, power is a percentage of raw
		/// 65, so "0032" gives "PWR 49.2 %,0032,65", and with Test on it reports "PWR 0%,0,0".
		/// Errors give "ERR,0," plus the maximum.
		/// </summary>
		private bool ParseSM(string data, out string smeter)
		{
			if (DetectProtocolError(data))
			{
				smeter = "ERR,0," + smeterMax;
				return false;
			}
			try
			{
				smeter = data.Substring(3, 4);
				if (!Numeric.ToBool(RadioState.button["TX"]))
				{
					//Receive Power
					//Strip leading 0s for correct range display
					smeter = smeter.TrimStart('0');
					if (smeter.Length == 0) smeter = "0";
					smeter = Radio.SmeterRawToStr(Numeric.ToInt(smeter), Numeric.ToInt(smeterMax)) + "," + smeter + "," + smeterMax;
				}
				else
				{
					double mult = 65;
					//TX Meter power reporting.
					if (!Numeric.ToBool(RadioState.button["Test"]))
						smeter = "PWR " + Math.Round(Numeric.ToDouble(smeter) / mult * 100, 1).ToString() + " %," + smeter + "," + smeterMax;
					else
						smeter = "PWR 0%,0,0";
				}
				return true;
			}
			catch (Exception ex)
			{
				smeter = "ERR,0," + smeterMax;
				return false;
			}
		}
		/// <summary>
		/// Takes the three digits after the prefix, so "SQ0050" gives "050".
		/// </summary>
		private bool ParseSQ(string data, out string answer)
		{
			answer = "0";
			if (DetectProtocolError(data)) return false;
			try
			{
				answer = data.Substring(3, 3);
				return true;
			}
			catch
			{
				return false;
			}
		}
		/// <summary>
		/// Same conversion as ParseCN, applied to TN replies.
		/// </summary>
		private bool ParseTN(string data, out string result)
		{
			if (RadioState.list.ContainsKey("CTCSS"))
			{
				result = data.TrimStart('C').TrimStart('T').TrimStart('N').TrimEnd(';');
				switch (RadioState.radio)
				{
					case "TS-590":
					case "TS-480":
						result = CommaSeparatedValues.ElementAt(RadioState.list["CTCSS"], Numeric.ToInt(result.TrimStart('0')));
						return true;
					default:
						result = CommaSeparatedValues.ElementAt(RadioState.list["CTCSS"], Numeric.ToInt(result.TrimStart('0')) - 1);
						return true;
				}

			}
			result = "";
			return false;
		}
		/// <summary>
		/// The text after "VX" must be numeric and is returned as it stands.
		/// </summary>
		private bool ParseVX(string data, out string answer)
		{
			answer = "0";
			if (DetectProtocolError(data))
			{
				answer = "0";
				return false;
			}
			data = data.TrimStart('V').TrimStart('X').TrimEnd(';');
			if (Numeric.IsNumeric(data))
			{
				answer = data;
				return true;
			}
			else return false;
		}

		private bool ParseBI(string data, out string answer)
		{
			answer = "0";
			try
			{
				if (DetectProtocolError(data))
				{
					answer = "0";
					return false;
				}
				data = data.TrimStart('B').TrimStart('I').TrimEnd(';');
				switch (data)
				{
					case "0":
						result = "Off";
						return true;
					case "1":
						result = "Semi";
						return true;
					case "2":
						result = "Full";
						return true;
				}
			}
			catch
			{
			}
			return false;
		}
		#endregion
		#region Set Radio Parameters
		/// <summary>
		/// True only when a PWR button exists and reads off; without that key the driver treats the
		/// radio as on.
		/// </summary>
		private bool IsPoweredOff
		{
			get
			{
				if (RadioState.button.ContainsKey("PWR"))
					return !Numeric.ToBool(RadioState.button["PWR"]);
				else
					return false;
			}
		}
		/// <summary>
		/// Sends the main frequency unless the radio is off or VFO lock is on. With lock on,
		/// RadioSetState.frequency is reset to the current value so the monitor copies back the
		/// unchanged frequency, and FA replies show "LOCKED" until ErrDisplayTimer fires 4 seconds
		/// later.
		/// </summary>
		private void SetFrequency(string _value)
		{
			if (IsPoweredOff)
			{
				RadioState.message["Faults"] = "PWR is OFF";
				RadioState.FlagDirtyMessage("Faults");
			}
			else if (RadioState.button.ContainsKey("Lock") && RadioState.button["Lock"] == "1")
			{
				RadioSetState.frequency = RadioState.frequency;  //ignore in driver, save for later display.
				FreqDisplayError = "LOCKED";  //This will not hit flag dirty, just stores the string for later processing, but we don't flag until display timer runs.
				ErrDisplayTimer.Change(4000, 4000);
				RadioState.FlagInfo("VFO Lock is on. Set frequency ignored by radio driver.");

			}
			else
			{
				SetFreqA(_value);

			}
		}
		/// <summary>
		/// Sub VFO counterpart of SetFrequency, using FB and FreqDisplayErrorB.
		/// </summary>
		private void SetFrequencyB(string _value)
		{
			if (IsPoweredOff)
			{
				RadioState.message["Faults"] = "PWR is OFF";
				RadioState.FlagDirtyMessage("Faults");
			}
			else if (RadioState.button.ContainsKey("Lock") && RadioState.button["Lock"] == "1")
			{
				RadioSetState.frequencyB = RadioState.frequencyB;  //ignore in driver, save for later display.
				ErrDisplayTimer.Change(4000, 4000);
				FreqDisplayErrorB = "LOCKED";  //This will not hit flag dirty, just stores the string for later processing, but we don't flag until display timer runs.
				RadioState.FlagInfo("VFO Lock is on. Set frequency ignored by radio driver.");

			}
			else
			{
				SetFreqB(_value);

			}
		}
		/// <summary>
		/// Maps a button name to its command. Every button except PWR is refused with a Faults
		/// message while the radio is off, so PWR can still switch it on; unknown names only raise
		/// a warning.
		/// </summary>
		private void SetButton(string name, string data)
		{
			if (IsPoweredOff && name != "PWR")
			{
				RadioState.message["Faults"] = "PWR is OFF";
				RadioState.FlagDirtyMessage("Faults");
			}
			else
			{
				switch (name)
				{
					case "ATU":
						// AC110 turns the ATU on; AC100 turns it off and is also the command
						// SetButnTune uses to end a tune.
						if (Numeric.ToBool(data))
							myComSend("AC110;", false);
						else
							myComSend("AC100;", false);
						break;
					case "TX":
						SetButnTX(Numeric.ToBool(data));
						break;
					case "TXd":
						SetButnTXd(Numeric.ToBool(data));
						break;
					case "TXt":
						SetButnTXt(Numeric.ToBool(data));
						break;
					case "Tune":
						SetButnTune(Numeric.ToBool(data));
						break;
					case "PWR":
						SetButnPWR(Numeric.ToBool(data));
						break;
					case "M/S":
						SetButnMain(Numeric.ToBool(data));
						break;
					case "M>S":
						SetButnMainToSub(Numeric.ToBool(data));
						break;
					case "Sub On":
						SetButnSub(Numeric.ToBool(data));
						break;
					case "SB":
						SetButnSB(Numeric.ToBool(data));
						break;
					case "Split":
						SetButnSplit(Numeric.ToBool(data));
						break;
					case "Pre":
						SetButnPreAmp(Numeric.ToBool(data), "0");
						break;
					case "Pre(s)":
						SetButnPreAmp(Numeric.ToBool(data), "1");
						break;
					case "BC1":
						SetButnBC1(Numeric.ToBool(data), "0");
						break;
					case "BC1(s)":
						SetButnBC1(Numeric.ToBool(data), "1");
						break;
					case "BC2":
						SetButnBC2(Numeric.ToBool(data), "0");
						break;
					case "BC2(s)":
						SetButnBC2(Numeric.ToBool(data), "1");
						break;
					case "NR1":
						SetButnNR(Numeric.ToBool(data), "0");
						break;
					case "NR1(s)":
						SetButnNR(Numeric.ToBool(data), "1");
						break;
					case "NR2":
						SetButnNR2(Numeric.ToBool(data), "0");
						break;
					case "NR2(s)":
						SetButnNR2(Numeric.ToBool(data), "1");
						break;
					case "NB1":
						SetButnNB1(Numeric.ToBool(data), "0");
						break;
					case "NB1(s)":
						SetButnNB1(Numeric.ToBool(data), "1");
						break;
					case "NB2":
						SetButnNB2(Numeric.ToBool(data), "0");
						break;
					case "NB2(s)":
						SetButnNB2(Numeric.ToBool(data), "1");
						break;
					case "VOX":
						SetButnVOX(Numeric.ToBool(data));
						break;
					case "Stop":
						SetButnStop(Numeric.ToBool(data));
						break;
					case "Proc":
						SetButnProc(Numeric.ToBool(data));
						break;
					case "Lock":
						SetButnLock(Numeric.ToBool(data));
						break;
					case "Test":
						SetButnTest();
						break;
					case "BS On":
						// BS0 followed by 1 or 0 turns the bandscope on or off.
						if (Numeric.ToBool(data))
							myComSend("BS01;", false);
						else
							myComSend("BS00;", false);
						break;
					case "M><S":
						// M><S sends EC, with no button state of its own.
						myComSend("EC;", false);
						break;
					default:
						RadioState.FlagWarning("Invalid button (" + name + ") ignored by radio driver.");
						break;
				}
			}
		}
		/// <summary>
		/// Maps a dropdown change to its command; it is refused with a Faults message while the
		/// radio is off, and unknown names only raise a warning.
		/// </summary>
		private void SetDropdown(string Name, string Data)
		{
			if (IsPoweredOff)
			{
				RadioState.message["Faults"] = "PWR is OFF";
				RadioState.FlagDirtyMessage("Faults");
			}
			else
			{
				switch (Name)
				{
					/////Operating Mode
					case "Mode":
						SetDpdwMode(Data, "0");
						break;
					case "Mode(s)":
						SetDpdwMode(Data, "1");
						break;
					/////Filters
					case "RxFltr":
						SetDpdwRxFltr(Data, "0");
						break;
					case "RxFltr(s)":
						SetDpdwRxFltr(Data, "1");
						break;
					case "TxFltr":
						SetDpdwTxFltr(Data);
						break;
					/////Automatic Gain Control
					case "AGC":
						SetDpdwAGC(Data, "0");
						break;
					case "AGC(s)":
						SetDpdwAGC(Data, "1");
						break;
					/////Antenna Choices
					case "Ant":
						SetDpdwAntenna(Data, "0");
						break;
					case "Ant(s)":
						SetDpdwAntenna(Data, "1");
						break;
					/////Notches
					case "Notch":
						SetDpdwNotch(Data, "0");
						break;
					case "Notch(s)":
						SetDpdwNotch(Data, "1");
						break;
					/////Attenuator
					case "ATT":
						SetDpdwATT(Data, "0");
						break;
					case "ATT(s)":
						SetDpdwATT(Data, "1");
						break;
					/////Break In (QSK)
					case "BRK-IN":
						SetDpdwBreakIn(Data);
						break;
					/////Bandscope Controls
					case "BS Type":
						string[] BStype = RadioState.list["BS Type"].Split(',');

						// The value sent is the position in the choice list, so "Waterfall" sends
						// "BS11;".
						int bstypeval = Array.IndexOf(BStype, Data);
						myComSend("BS1" + bstypeval.ToString() + ";", false);
						break;
					case "BS M/S":
						string[] BSms = RadioState.list["BS M/S"].Split(',');
						int bsmsval = Array.IndexOf(BSms, Data);
						myComSend("BS2" + bsmsval.ToString() + ";", false);
						break;
					case "BS Mode":
						string[] BSmode = RadioState.list["BS Mode"].Split(',');
						int bsmodeval = Array.IndexOf(BSmode, Data);
						myComSend("BS3" + bsmodeval.ToString() + ";", false);
						break;
					case "BS Span":
						string[] BSspan = RadioState.list["BS Span"].Split(',');
						int bsspanval = Array.IndexOf(BSspan, Data);
						myComSend("BS4" + bsspanval.ToString() + ";", false);
						// Have to force a resend of Frequency or the display goes blank in the client.
						string _freq = RadioState.frequency;
						// With frequency "14074000" this sends "FA00014074001;" and then
						// "FA00014074000;".
						int freqx = Numeric.ToInt(RadioState.frequency) + 1;
						myComSend("FA" + freqx.ToString().PadLeft(11, '0') + ";", false);
						myComSend("FA" + _freq.PadLeft(11, '0') + ";", false);
						break;
					case "Tx Meter":
						SetDpdwTxMeter(Data);
						break;
					default:
						RadioState.FlagWarning("Invalid dropdown (" + Name + ") ignored by radio driver.");
						break;
				}
			}
		}
		/// <summary>
		/// Maps a slider change to its command after checking the value is numeric. Most helpers
		/// drop values outside their range, while Mic Gain, the NB levels, BRK-IN Delay and BS Gain
		/// are zero-padded and sent as given.
		/// </summary>
		private void SetSlider(string Name, string Data)
		{
			if (IsPoweredOff)
			{
				RadioState.message["Faults"] = "PWR is OFF";
				RadioState.FlagDirtyMessage("Faults");
			}
			else
			{
				if (Numeric.IsNumeric(Data))
				{
					switch (Name)
					{
						/////Audio
						//Volume Main
						case "AF Gain":
							SetSldrAfGain(Numeric.ToInt(Data), "0");
							break;
						//Volume Sub
						case "AF Gain(s)":
							SetSldrAfGain(Numeric.ToInt(Data), "1");
							break;
						//RF Gain Main
						case "RF Gain":
							SetSldrRfGain(Numeric.ToInt(Data), "0");
							break;
						//RF Gain Sub
						case "RF Gain(s)":
							SetSldrRfGain(Numeric.ToInt(Data), "1");
							break;
						//Squelch
						case "Sql":
							SetSldrSquelch(Numeric.ToInt(Data), "0");
							break;
						//Squelch Sub
						case "Sql(s)":
							SetSldrSquelch(Numeric.ToInt(Data), "1");
							break;
						/////Transmitter
						//RF Power
						case "RF Power":
							SetSldrRfPower(Numeric.ToInt(Data));
							break;
						//Mic Gain
						case "Mic Gain":
							// "45" sends "MG045;".
							myComSend("MG" + Data.PadLeft(3, '0') + ";", false);
							break;
						//Processor Input
						case "Proc In":
							SetSldrProcIn(Numeric.ToInt(Data));
							break;
						//Processor Output
						case "Proc Out":
							SetSldrProcOut(Numeric.ToInt(Data));
							break;
						/////Noise Reduction
						//NR1 Main
						case "NR1 Lvl":
							SetSldrNR1(Numeric.ToInt(Data), "0");
							break;
						//NR1 Sub
						case "NR1 Lvl(s)":
							SetSldrNR1(Numeric.ToInt(Data), "1");
							break;
						//NR2 Main
						case "NR2 Lvl":
							SetSldrNR2(Numeric.ToInt(Data), "0");
							break;
						//NR2 Sub
						case "NR2 Lvl(s)":
							SetSldrNR2(Numeric.ToInt(Data), "1");
							break;
						//NB1 Main
						case "NB1 Lvl":
							myComSend("NL10" + Data.PadLeft(3, '0') + ";", false);
							break;
						//NB1 Sub
						case "NB1 Lvl(s)":
							myComSend("NL11" + Data.PadLeft(3, '0') + ";", false);
							break;
						//NB2 Main
						case "NB2 Lvl":
							myComSend("NL20" + Data.PadLeft(3, '0') + ";", false);
							break;
						//NB2 Sub
						case "NB2 Lvl(s)":
							myComSend("NL21" + Data.PadLeft(3, '0') + ";", false);
							break;
						/////Keyer
						//CW Keyer Speed
						case "CW Speed":
							SetSldrCWSpeed(Numeric.ToInt(Data));
							break;
						/////Filters
						//Low cut
						case "Low Cut":
							SetSldrLowCut(Numeric.ToInt(Data), "0");
							break;
						case "Low Cut(s)":
							SetSldrLowCut(Numeric.ToInt(Data), "1");
							break;
						//High cut
						case "High Cut":
							SetSldrHighCut(Numeric.ToInt(Data), "0");
							break;
						case "High Cut(s)":
							SetSldrHighCut(Numeric.ToInt(Data), "1");
							break;
						//Notch manual set
						case "Notch":
							SetSldrNotch(Numeric.ToInt(Data), "0");
							break;
						case "Notch(s)":
							SetSldrNotch(Numeric.ToInt(Data), "1");
							break;
						//Break in Delay
						case "BRK-IN Delay":
							// "300" sends "SD0300;".
							myComSend("SD" + Data.PadLeft(4, '0') + ";", false);
							break;
						case "BS Gain":
							myComSend("BSC" + Data.PadLeft(3, '0') + ";", false);
							break;
						default:
							RadioState.FlagWarning("Invalid slider (" + Name + ") ignored by radio driver.");
							break;
					}
				}
				else
				{
					RadioState.FlagWarning("Invalid slider data (" + Data + ") ignored by radio driver.");
				}

			}
		}
		/// <summary>
		/// Only CW messages are handled; they are queued for the CW thread.
		/// </summary>
		private void SetMessage(string Name, string Data)
		{
			if (IsPoweredOff)
			{
				RadioState.message["Faults"] = "PWR is OFF";
				RadioState.FlagDirtyMessage("Faults");
			}
			else
			{
				switch (Name)
				{
					case "CW":
						SetMsgCW(Data);
						break;
					default:
						RadioState.FlagWarning("Invalid message (" + Name + ") ignored by radio driver.");
						break;
				}
			}
		}

		/// <summary>
		/// Accepts only numeric strings strictly between 30000 and 1300000000: "14074000" passes
		/// and "30000" fails.
		/// </summary>
		private bool IsSafeFrequency(string data)
		{
			int iTemp = Numeric.ToInt(data);
			if (Numeric.IsNumeric(data) && iTemp < 1300000000 && iTemp > 30000)
			{
				return true;
			}
			else return false;
		}
		/// <summary>
		/// Pads to 11 digits, so "14074000" sends "FA00014074000;"; the Lock check repeats the one
		/// in SetFrequency.
		/// </summary>
		private void SetFreqA(string data)
		{
			if (RadioState.button["Lock"] != "1")
			{
				if (IsSafeFrequency(data))
					myComSend("FA" + data.PadLeft(11, '0') + ";", false);
				else
					RadioState.FlagWarning("Invalid frequency (" + data + ") ignored by radio driver.");
			}
		}
		/// <summary>
		/// Sub VFO counterpart of SetFreqA, sending FB.
		/// </summary>
		private void SetFreqB(string data)
		{
			if (RadioState.button["Lock"] != "1")
			{
				if (IsSafeFrequency(data))
					myComSend("FB" + data.PadLeft(11, '0') + ";", false);
				else
					RadioState.FlagWarning("Invalid frequency (" + data + ") ignored by radio driver.");
			}
		}
		/// <summary>
		/// Anything other than a TX request with Test off sends RX, so a TX request while Test is
		/// on also ends transmission.
		/// </summary>
		private void SetButnTX(bool data)
		{
			if ((data == true) && (RadioState.button["Test"] == "0"))
			{
				TxFromClient = true;
				myComSend("TX;", false);
			}
			else
			{
				TxFromClient = false;
				myComSend("RX;", false);
			}
		}
		/// <summary>
		/// Keys for data transmission: while isUSBArmed is false it sends the MS command instead of
		/// TX and sets the flag, and MS replies from poll step 18 can clear it again. The TX button
		/// in RadioState is then made to match the request.
		/// </summary>
		private void SetButnTXd(bool data)
		{
			if ((data == true) && (RadioState.button["Test"] == "0"))
			{
				TxFromClient = true;
				if (!isUSBArmed)
				{
					myComSend("MS01010;", false);
					System.Threading.Thread.Sleep(100);
					isUSBArmed = true;
				}
				else
				{
					myComSend("TX;", false);
				}
			}
			else
			{
				myComSend("RX;", false);
				TxFromClient = false;
			}

			if (RadioState.button["TX"] != Numeric.FromBool(data).ToString())
			{
				RadioState.button["TX"] = Numeric.FromBool(data).ToString();
				RadioState.FlagDirtyButton("TX");
			}
		}
		/// <summary>
		/// Starts a tune transmission with TX2 and arms the 15-second timer whose callback sends
		/// RX; turning it off sends RX and disarms the timer.
		/// </summary>
		private void SetButnTXt(bool data)
		{
			if ((data == true) && (RadioState.button["Test"] == "0"))
			{
				myComSend("TX2;", false);
				TimerTXtButn.Change(TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(15));
			}
			else
			{
				myComSend("RX;", false);
				TimerTXtButn.Change(Timeout.Infinite, Timeout.Infinite);
			}

		}
		/// <summary>
		/// AC111 starts a tune and AC100 ends it; both are ignored while Test reads "1".
		/// </summary>
		private void SetButnTune(bool data)
		{
			if (RadioState.button["Test"] != "1")
			{
				if (data)
					myComSend("AC111;", false);
				else
					myComSend("AC100;", false);
			}
		}
		/// <summary>
		/// Switches power under _powerLock. On: detaches the handler, pauses polling, sends ";"
		/// three times and PS1 with handshaking off, waits 6 seconds, restores handshaking if
		/// Connect needed it, then checks with FA. Off: detaches the handler, sends PS0 and marks
		/// PWR off, leaving polling paused so PollingThread watches for the radio coming back on.
		/// </summary>
		private void SetButnPWR(bool data)
		{
			// Returns without taking the lock while a power-on runs, so a PWR request or the
			// poller's check does not wait behind the 6-second sequence.
			if (_powerup) return;

			lock (_powerLock)
			{
				if (RadioState.button.ContainsKey("PWR"))
				{
					if (data && RadioState.button["PWR"] == "0")
					{
						_ignorePoll = true;
						_powerup = true;
						if (_comEventAttached)
						{
							_comEventAttached = false;
							com.DataReceived -= new SerialDataReceivedEventHandler(com_DataReceived);
						}

						// The frequency field reads "PWR ON" until an FA reply or a failure
						// replaces it.
						RadioState.frequency = "PWR ON";
						RadioState.FlagDirty("frequency");
						RadioState.FlagInfo("Turning Radio On");
						// Turn off Handshake if its on.
						com.Handshake = Handshake.None;
						// Wait for a little settle time
						System.Threading.Thread.Sleep(100);
						// The first couple of commands sent after power on may get ignored by the radio.
						myComSend(";");
						System.Threading.Thread.Sleep(50);
						myComSend(";");
						System.Threading.Thread.Sleep(50);
						myComSend(";");
						System.Threading.Thread.Sleep(500);
						//Turn the radio on.
						myComSend("PS1;");
						RadioState.FlagInfo("Waiting 6 seconds for radio to power on...");
						System.Threading.Thread.Sleep(6000);
						if (_handshakingRequired)
						{
							com.Handshake = Handshake.RequestToSend;
							System.Threading.Thread.Sleep(200);
						}
						myComReadAllBytes();  //bugfix - sending command before reading all bytes is unreliable.
											  // Check if the radio is awake yet
						string lastFreq = myComSendAndReadTo("FA;", ";", 500).Trim();
						// This flush discards the answer to the first FA query; only the second
						// query's reply is kept.
						myComReadAllBytes();
						lastFreq = myComSendAndReadTo("FA;", ";", 500).Trim();
						if (lastFreq.Length > 0)
						{
							string freq;
							if (ParseFA(lastFreq, out freq))
							{
								RadioState.frequency = freq;
								RadioState.FlagDirty("frequency");
							}
							if (!_comEventAttached)
							{
								com.DataReceived += new SerialDataReceivedEventHandler(com_DataReceived);
								_comEventAttached = true;
							}
							// Polling resumes only on success; after a failure _ignorePoll stays
							// set and the handler stays detached, so PollingThread keeps asking PS
							// until the radio comes on.
							_ignorePoll = false;
							RadioState.FlagInfo("Done.");
							RadioState.button["PWR"] = "1";
							RadioState.FlagDirtyButton("PWR");
							_powerup = false;
						}
						else
						{
							com.Handshake = Handshake.None;
							RadioState.FlagInfo("Radio failed to turn on.");
							RadioState.frequency = "PWROFF";
							RadioState.FlagDirty("frequency");
							RadioState.button["PWR"] = "0";
							RadioState.FlagDirtyButton("PWR");
							RadioState.message["Faults"] = "Failed to PWR On.";
							RadioState.FlagDirtyMessage("Faults");
							_powerup = false;
						}
					}
					else if (data == false && RadioState.button["PWR"] == "1")
					{
						_ignorePoll = true;
						if (_comEventAttached)
						{
							_comEventAttached = false;
							com.DataReceived -= new SerialDataReceivedEventHandler(com_DataReceived);
						}
						RadioState.FlagInfo("Turning Radio Off");
						// Read all bytes /before/ sending the power off command
						myComReadAllBytes();
						myComSend("PS0;");

						//Read all the bytes /after/ sending the power off command.
						myComReadAllBytes();
						//Wait a sec...
						Thread.Sleep(1000);

						RadioState.button["PWR"] = "0";
						RadioState.FlagDirtyButton("PWR");
						RadioState.frequency = "PWROFF";
						RadioState.FlagDirty("frequency");
					}
					else
					{
						// Reached when the request matches the current state, such as PWR on while
						// PWR already reads "1".
						RadioState.message["Faults"] = "PWR button ignored, radio not ready.";
						RadioState.FlagDirtyMessage("Faults");
					}
				}
			}
		}
		private void SetButnMain(bool data)
		{
			if (data)
				myComSend("CB1;", false);
			else
				myComSend("CB0;", false);
		}
		/// <summary>
		/// Turns the sub receiver on or off, then queries SB and the main mode so the replies
		/// refresh the display.
		/// </summary>
		private void SetButnSub(bool data)
		{
			if (data)
				myComSend("SB1;", false);
			else
				myComSend("SB0;", false);
			System.Threading.Thread.Sleep(100);
			myComSend("SB;", false);
			myComSend("OM0;", false);
		}
		/// <summary>
		/// Like SetButnSub without the queries; turning it off also blanks the sub meter.
		/// </summary>
		private void SetButnSB(bool data)
		{
			if (data)
				myComSend("SB1;", false);
			else
			{
				myComSend("SB0;", false);
				RadioState.smeterB = "";
				RadioState.FlagDirty("smeterB");
			}
		}
		/// <summary>
		/// Sends VV whatever the value is.
		/// </summary>
		private void SetButnMainToSub(bool data)
		{
			myComSend("VV;", false);
		}
		private void SetButnSplit(bool data)
		{
			if (data)
				myComSend("TB1;", false);
			else
				myComSend("TB0;", false);
		}
		private void SetButnPreAmp(bool data, string vfo)
		{
			if (data)
				myComSend("PA" + vfo + "1;", false);
			else
				myComSend("PA" + vfo + "0;", false);
		}
		/// <summary>
		/// Sends BC plus the receiver digit and "1" for on or "0" for off, then a BC query; BC2
		/// uses "2" for on and the same "0", so turning either one off clears both, matching the
		/// parser's three-way state.
		/// </summary>
		private void SetButnBC1(bool data, string vfo)
		{
			if (data)
				myComSend("BC" + vfo + "1;", false);
			else
				myComSend("BC" + vfo + "0;", false);
			System.Threading.Thread.Sleep(100);
			myComSend("BC;", false);
		}
		private void SetButnBC2(bool data, string vfo)
		{
			if (data)
				myComSend("BC" + vfo + "2;", false);
			else
				myComSend("BC" + vfo + "0;", false);
			System.Threading.Thread.Sleep(100);
			myComSend("BC;", false);
		}
		/// <summary>
		/// NR1 uses "1" for on and NR2 uses "2", with "0" turning both off, then an NR query
		/// follows.
		/// </summary>
		private void SetButnNR(bool data, string vfo)
		{
			if (data)
				myComSend("NR" + vfo + "1;", false);
			else
				myComSend("NR" + vfo + "0;", false);
			System.Threading.Thread.Sleep(100);
			myComSend("NR;", false);
		}
		private void SetButnNR2(bool data, string vfo)
		{
			if (data)
				myComSend("NR" + vfo + "2;", false);
			else
				myComSend("NR" + vfo + "0;", false);
			System.Threading.Thread.Sleep(100);
			myComSend("NR;", false);
		}
		/// <summary>
		/// LK11 turns lock on and LK00 off, and the LK query then refreshes the Lock button.
		/// </summary>
		private void SetButnLock(bool data)
		{
			if (data)
				myComSend("LK11;", false);
			else
				myComSend("LK00;", false);
			System.Threading.Thread.Sleep(100);
			myComSend("LK;", false);
		}
		private void SetButnNB1(bool data, string vfo)
		{
			if (data)
				myComSend("NB1" + vfo + "1;", false);
			else
				myComSend("NB1" + vfo + "0;", false);
			System.Threading.Thread.Sleep(100);
			myComSend("NB1;", false);
		}
		private void SetButnNB2(bool data, string vfo)
		{
			if (data)
				myComSend("NB2" + vfo + "1;", false);
			else
				myComSend("NB2" + vfo + "0;", false);
			System.Threading.Thread.Sleep(100);
			myComSend("NB2;", false);
		}
		/// <summary>
		/// Sends RX and clears TX, TXd and TXt; while Test reads "1", ParseCommand ignores TX and
		/// RX replies and the TX, TXd, TXt and Tune setters refuse to transmit.
		/// </summary>
		private void SetButnTest()
		{
			myComSend("RX;", false);
			if (RadioState.button["TX"] != "0")
			{
				RadioState.button["TX"] = "0";
				RadioState.FlagDirtyButton("TX");
			}
			if (RadioState.button["TXd"] != "0")
			{
				RadioState.button["TXd"] = "0";
				RadioState.FlagDirtyButton("TXd");
			}
			if (RadioState.button["TXt"] != "0")
			{
				RadioState.button["TXt"] = "0";
				RadioState.FlagDirtyButton("TXt");
			}
		}
		private void SetButnVOX(bool data)
		{
			if (data)
				myComSend("VX1;", false);
			else
				myComSend("VX0;", false);
		}
		/// <summary>
		/// Stops CW keying: ends the CW thread (waiting up to a second), empties the queue, sends
		/// KY0 and then RX.
		/// </summary>
		private void SetButnStop(bool data)
		{
			//cancel _kyThread first, if it's still there.
			_kyRunThread = false;
			if (_kyThread != null)
			{
				if (_kyThread.IsAlive)
				{
					if (!_kyThread.Join(1000))
						_kyThread.Abort();
				}
			}
			_kyThread = null;
			//Now send the cancel command directly.
			_kyEmpty = true;
			lock (_kyStringLock)
			{
				_kyToSend = "";
			}
			myComSend("KY0;", false);
			//And ensure there's no TX condition...
			myComSend("RX;", false);

		}
		private void SetButnProc(bool data)
		{
			if (data)
				myComSend("PR01;", false);
			else
				myComSend("PR00;", false);
		}
		/// <summary>
		/// Reverse of the ParseOM table, with the vfo digit picking main or sub: "USB-D1" on main
		/// sends "OM0D;"; unknown names only raise a warning.
		/// </summary>
		private void SetDpdwMode(string data, string vfo)
		{
			string toSend = "";
			switch (data)
			{
				case "LSB":
					toSend = "1";
					break;
				case "USB":
					toSend = "2";
					break;
				case "CW":
					toSend = "3";
					break;
				case "FM":
					toSend = "4";
					break;
				case "AM":
					toSend = "5";
					break;
				case "FSK":
					toSend = "6";
					break;
				case "CW-R":
					toSend = "7";
					break;
				case "FSK-R":
					toSend = "9";
					break;
				case "PSK":
					toSend = "A";
					break;
				case "PSK-R":
					toSend = "B";
					break;
				case "LSB-D1":
					toSend = "C";
					break;
				case "USB-D1":
					toSend = "D";
					break;
				case "FM-D1":
					toSend = "E";
					break;
				case "AM-D1":
					toSend = "F";
					break;
				case "LSB-D2":
					toSend = "G";
					break;
				case "USB-D2":
					toSend = "H";
					break;
				case "FM-D2":
					toSend = "I";
					break;
				case "AM-D2":
					toSend = "J";
					break;
				case "LSB-D3":
					toSend = "K";
					break;
				case "USB-D3":
					toSend = "L";
					break;
				case "FM-D3":
					toSend = "M";
					break;
				case "AM-D3":
					toSend = "N";
					break;
			}
			if (toSend != "")
				myComSend("OM" + vfo + toSend + ";", false);
			else
				RadioState.FlagWarning("Invalid mode (" + data + ") ignored by radio driver.");
		}
		/// <summary>
		/// "Two" on the sub receiver sends "AN012" followed by "99;".
		/// </summary>
		private void SetDpdwAntenna(string data, string vfo)
		{
			string toSend = "";
			switch (data)
			{
				case "One":
					toSend = "1";
					break;
				case "Two":
					toSend = "2";
					break;
				case "Three":
					toSend = "3";
					break;
				case "Four":
					toSend = "4";
					break;
			}
			if (toSend != "")
				myComSend("AN0" + vfo + toSend + "99;", false);
			else
				RadioState.FlagWarning("Invalid Antenna (" + data + ") ignored by radio driver.");
		}
		/// <summary>
		/// Outside FM, Fast, Mid and Slow send "GC" plus the vfo and "4;" followed by the level in
		/// one write, so Mid on main sends "GC04;GC02;", while Off sends only "GC00;". In FM modes
		/// the request is refused with a Faults message.
		/// </summary>
		private void SetDpdwAGC(string data, string vfo)
		{
			string toSend = "GC" + vfo + "4;";
			if (!RadioState.dropdown["Mode"].Contains("FM"))
			{
				switch (data)
				{
					case "Fast":
						myComSend(toSend + "GC" + vfo + "3;", false);
						break;
					case "Mid":
						myComSend(toSend + "GC" + vfo + "2;", false);
						break;
					case "Slow":
						myComSend(toSend + "GC" + vfo + "1;", false);
						break;
					case "Off":
						myComSend("GC" + vfo + "0;", false);
						break;
				}
			}
			else
			{
				RadioState.message["Faults"] = "AGG N/A in FM";
				RadioState.FlagDirtyMessage("Faults");
			}
		}
		/// <summary>
		/// "-12" on the sub receiver sends "RA12;".
		/// </summary>
		private void SetDpdwATT(string data, string vfo)
		{
			string toSend = "";
			switch (data)
			{
				case "Off":
					toSend = "0";
					break;
				case "-6":
					toSend = "1";
					break;
				case "-12":
					toSend = "2";
					break;
				case "-18":
					toSend = "3";
					break;
			}
			if (toSend != "")
				myComSend("RA" + vfo + toSend + ";", false);
			else
				RadioState.FlagWarning("Invalid  Attenuator (" + data + ") ignored by radio driver.");
		}
		/// <summary>
		/// Off, Semi and Full send BI0, BI1 and BI2.
		/// </summary>
		private void SetDpdwBreakIn(string data)
		{
			string toSend = "";
			switch (data)
			{
				case "Off":
					toSend = "0";
					break;
				case "Semi":
					toSend = "1";
					break;
				case "Full":
					toSend = "2";
					break;
			}
			if (toSend != "")
				myComSend("BI" + toSend + ";", false);
			else
				RadioState.FlagWarning("Invalid BRK-IN (" + data + ") ignored by radio driver.");
		}
		/// <summary>
		/// "B" on the main receiver sends "FL001;".
		/// </summary>
		private void SetDpdwRxFltr(string data, string vfo)
		{
			string toSend = "";
			switch (data)
			{
				case "A":
					toSend = "0";
					break;
				case "B":
					toSend = "1";
					break;
				case "C":
					toSend = "2";
					break;
			}
			if (toSend != "")
				myComSend("FL0" + vfo + toSend + ";", false);
			else
				RadioState.FlagWarning("Invalid Filter (" + data + ") ignored by radio driver.");
		}
		/// <summary>
		/// "C" sends "TF02;".
		/// </summary>
		private void SetDpdwTxFltr(string data)
		{
			string toSend = "";
			switch (data)
			{
				case "A":
					toSend = "0";
					break;
				case "B":
					toSend = "1";
					break;
				case "C":
					toSend = "2";
					break;
			}
			if (toSend != "")
				myComSend("TF0" + toSend + ";", false);
			else
				RadioState.FlagWarning("Invalid Filter (" + data + ") ignored by radio driver.");
		}
		/// <summary>
		/// "Auto" on the sub receiver sends "NT11;".
		/// </summary>
		private void SetDpdwNotch(string data, string vfo)
		{
			string toSend = "";
			switch (data)
			{
				case "Off":
					toSend = "0";
					break;
				case "Auto":
					toSend = "1";
					break;
				case "Manual":
					toSend = "2";
					break;
				case "BEF":
					toSend = "3";
					break;
			}
			if (toSend != "")
				myComSend("NT" + vfo + toSend + ";", false);
			else
				RadioState.FlagWarning("Invalid Notch (" + data + ") ignored by radio driver.");
		}
		/// <summary>
		/// Power sends nothing because SM readings serve it; the other choices select RM meters.
		/// </summary>
		private void SetDpdwTxMeter(string Data)
		{
			switch (Data)
			{
				case "SWR":
					myComSend("RM21;", false);
					break;
				case "Comp":
					myComSend("RM31;", false);
					break;
				case "ALC":
					myComSend("RM11;", false);
					break;
			}
		}
		/// <summary>
		/// Snaps the value to the nearest table entry with RoundToScale and sends its index: 75
		/// outside AM snaps to 100, index 2, which sends "SL002;" for the main receiver.
		/// </summary>
		private void SetSldrLowCut(int data, string vfo)
		{
			int expected = -1;
			if (RadioState.dropdown["Mode"].Contains("AM"))
			{
				int[] expectedAM = { 0, 100, 200, 300 };
				data = RoundToScale(expectedAM, data);
				expected = Array.IndexOf(expectedAM, data);
			}
			else
			{
				int[] expectedSSB = { 0, 50, 100, 200, 300, 400, 500, 600, 700, 800, 900, 1000 };
				data = RoundToScale(expectedSSB, data);
				expected = Array.IndexOf(expectedSSB, data);
			}
			if (expected != -1)
			{
				string send = expected.ToString();
				myComSend("SL" + vfo + send.PadLeft(2, '0') + ";", false);
			}
			else
				RadioState.FlagInfo("Error setting Low Cut filter setting.");
		}
		/// <summary>
		/// 2500 outside AM lies between 2400 and 2600; ln(2600/2500) ≈ 0.039 is below ln(2500/2400)
		/// ≈ 0.041, so it snaps to 2600, index 8, sending "SH008;" for main.
		/// </summary>
		private void SetSldrHighCut(int data, string vfo)
		{
			int expected = -1;
			if (RadioState.dropdown["Mode"].Contains("AM"))
			{
				int[] expectedAM = { 2500, 3000, 4000, 5000 };
				data = RoundToScale(expectedAM, data);
				expected = Array.IndexOf(expectedAM, data);
			}
			else
			{
				int[] expectedSSB = { 1000, 1200, 1400, 1600, 1800, 2000, 2200, 2400, 2600, 2800, 3000, 3400, 4000, 5000 };
				data = RoundToScale(expectedSSB, data);
				expected = Array.IndexOf(expectedSSB, data);
			}
			if (expected != -1)
			{
				myComSend("SH" + vfo + expected.ToString().PadLeft(2, '0') + ";", false);
			}
			else
				RadioState.FlagInfo("Error setting High Cut filter setting.");
		}
		/// <summary>
		/// Accepts 0 to 255, padded to three digits: 80 on sub sends "AG1080;".
		/// </summary>
		private void SetSldrAfGain(int data, string vfo)
		{
			if (data >= 0 && data <= 255)
			{
				string toSend = data.ToString().PadLeft(3, '0');
				myComSend("AG" + vfo + toSend + ";", false);
			}
		}
		/// <summary>
		/// Accepts 0 to 127: 64 on main sends "BP0064;".
		/// </summary>
		private void SetSldrNotch(int data, string vfo)
		{
			if (data >= 0 && data <= 127)
			{
				string toSend = data.ToString().PadLeft(3, '0');
				myComSend("BP" + vfo + toSend + ";", false);
			}
		}
		/// <summary>
		/// Accepts 4 to 60: 25 sends "KS025;".
		/// </summary>
		private void SetSldrCWSpeed(int data)
		{
			if (data >= 4 && data <= 60)
			{
				string toSend = data.ToString().PadLeft(3, '0');
				myComSend("KS" + toSend + ";", false);
			}
		}
		/// <summary>
		/// Accepts 0 to 255: 128 on main sends "RG0128;".
		/// </summary>
		private void SetSldrRfGain(int data, string vfo)
		{
			if (data >= 0 && data <= 255)
			{
				string toSend = data.ToString().PadLeft(3, '0');
				myComSend("RG" + vfo + toSend + ";", false);
			}
		}
		/// <summary>
		/// Caps the value at 50 in AM modes and otherwise sends it as given: 100 in AM sends
		/// "PC050;".
		/// </summary>
		private void SetSldrRfPower(int data)
		{
			if (RadioState.dropdown["Mode"].Contains("AM") && data > 50)
				data = 50;
			string toSend = data.ToString().PadLeft(3, '0');
			myComSend("PC" + toSend + ";", false);
		}
		/// <summary>
		/// Accepts 0 to 255: 50 on sub sends "SQ1050;".
		/// </summary>
		private void SetSldrSquelch(int data, string vfo)
		{
			if (data >= 0 && data <= 255)
			{
				string toSend = data.ToString().PadLeft(3, '0');
				myComSend("SQ" + vfo + toSend + ";", false);
			}
		}
		/// <summary>
		/// PL carries both levels, so the new input level goes with the current Proc Out value: 40
		/// with Proc Out "120" sends "PL040120;".
		/// </summary>
		private void SetSldrProcIn(int data)
		{
			if (data >= 0 && data <= 255)
			{
				string tmp = data.ToString();
				myComSend("PL" + tmp.PadLeft(3, '0') + RadioState.slider["Proc Out"].PadLeft(3, '0') + ";", false);
			}
		}
		/// <summary>
		/// Same as SetSldrProcIn with the roles swapped: Proc In "040" and 120 send "PL040120;".
		/// </summary>
		private void SetSldrProcOut(int data)
		{
			if (data >= 0 && data <= 255)
			{
				myComSend("PL" + RadioState.slider["Proc In"].PadLeft(3, '0') + data.ToString().PadLeft(3, '0') + ";", false);
			}
		}
		/// <summary>
		/// Accepts 1 to 10, padded to two digits: 5 on main sends "RL1005;".
		/// </summary>
		private void SetSldrNR1(int data, string vfo)
		{
			if (data >= 1 && data <= 10)
			{
				string toSend = data.ToString().PadLeft(2, '0');
				myComSend("RL1" + vfo + toSend + ";", false);
			}
		}
		/// <summary>
		/// Accepts 0 to 9: 3 on sub sends "RL2103;".
		/// </summary>
		private void SetSldrNR2(int data, string vfo)
		{
			if (data >= 0 && data <= 9)
			{
				string toSend = data.ToString().PadLeft(2, '0');
				myComSend("RL2" + vfo + toSend + ";", false);
			}
		}
		/// <summary>
		/// Queues CW text unless Test reads "1" and starts the sender thread when none runs; text
		/// added while it runs is picked up on its next pass.
		/// </summary>
		private void SetMsgCW(string data)
		{
			if (RadioState.button["Test"] != "1")
			{
				lock (_kyStringLock)
				{
					_kyToSend += data;
				}
				if (_kyThread == null)
				{
					_kyRunThread = true;
					_kyThread = new Thread(ProcessKYCommandThread);
					_kyThread.Name = "Kenwood_kyThread";
					_kyThread.IsBackground = true;
					_kyThread.Priority = ThreadPriority.Normal;
					_kyThread.Start();
				}
			}
		}
		/// <summary>
		/// Keys queued CW text. It takes the whole queue, splits it into 24-character chunks, waits
		/// for a KY0 reply before each chunk, sends it padded with spaces, and exits after a second
		/// with nothing sent. "HELLO WORLD" goes out as "KY HELLO WORLD" plus 13 spaces and ";".
		/// </summary>
		private void ProcessKYCommandThread()
		{
			//Needs 24 characters unless KY0;
			string toSend;
			string atBuffer = "";
			DateTime tmrWatchdog = System.DateTime.Now;
			bool tryit = _kyRunThread && isRunning;
			while (tryit)
			{
				//Copy the string we need to send to atBuffer, then empty out _kyToSend.
				lock (_kyStringLock)
				{
					atBuffer = "";
					if (_kyToSend.Length > 0)
					{
						atBuffer = _kyToSend;
						_kyToSend = "";
					}
				}

				if (atBuffer.Length > 0)
				{
					//split the buffer into chunks of 24 and send them one at a time.
					foreach (string str in SplitByLength(atBuffer, 24))
					{
						// Queries KY every few milliseconds until ParseCommand sees KY0 and sets
						// _kyEmpty.
						while (!_kyEmpty && _kyRunThread && isRunning)
						{
							Thread.Sleep(3);
							//Query till ready for next batch.
							myComSend("KY;");
						}
						if (_kyRunThread && isRunning)
						{
							toSend = str.PadRight(24, ' ');
							// An all-space chunk is not sent; only the CW display is blanked.
							if (toSend.Trim().Length > 0)
							{
								RadioState.message["CW"] = toSend.TrimEnd(' ') + (str.EndsWith(" ")?" ": "");
								RadioState.FlagDirtyMessage("CW");
								RadioState.message["Elements"] = CWKeying.TranslateCW(toSend.TrimEnd(' ')) + " " + (str.EndsWith(" ")?" ":"");
								RadioState.FlagDirtyMessage("Elements");

								// Cleared before sending so the next chunk waits until the radio
								// reports empty again.
								_kyEmpty = false;
								myComSend("KY " + toSend + ";");
							}
							else
							{
								RadioState.message["CW"] = " ";
								RadioState.FlagDirtyMessage("CW");
								RadioState.message["Elements"] = "  ";
								RadioState.FlagDirtyMessage("Elements");
							}
							//Check if next packet is already ready to go, resets watchdog.
							myComSend("KY;");
							// Each chunk resets the idle watchdog.
							tmrWatchdog = System.DateTime.Now;
						}
					}
				}
				Thread.Sleep(3);
				tryit = _kyRunThread && isRunning;
				//End this thread when idle for more than a second.
				if ((System.DateTime.Now - tmrWatchdog).TotalSeconds > 1) tryit = false;
			}
			_kyRunThread = false;
			// Clearing the reference lets SetMsgCW start a fresh thread for later text.
			_kyThread = null;
		}
		#endregion
		#region myComX methods
		/// <summary>
		/// Send data to the serial port
		/// </summary>
		/// <param name="data">data to send</param> 
		/// <param name="wait">Adds 50ms wait if true, 25ms if false, defaults to 25ms</param>
		private bool myComSend(string data, bool wait = false)
		{
			// Sends only while running with an open port; the lock is released before the pause,
			// so other threads can use the port during the 50 or 25 ms wait. Returns false when
			// the port is closed or the send throws.
			if (isRunning && com != null && com.IsOpen)
			{
				bool sendResult;
				lock (_sendPollLock)
				{
					try
					{
						sendResult = com.Send(data);
					}
					catch (Exception ex)
					{
						RadioState.FlagInfo("Exception in mySend: " + ex.Message);
						sendResult = false;
					}
				}

				Thread.Sleep(wait ? 50 : 25);
				return sendResult;
			}
			else return false;
		}
		/// <summary>
		/// Read from the serial port into a string
		/// </summary>
		/// <param name="readTo">The deliminator to read to</param> 
		/// <returns>The data read from the port</returns>
		private string myComReadTo(string readTo)
		{
			// Returns an empty string when not running, when the port is closed, or on any read
			// error such as a timeout.
			if (isRunning && com != null && com.IsOpen)
			{
				lock (_sendPollLock)
				{
					string dataOut;
					try
					{
						dataOut = com.ReadTo(readTo);
					}
					catch (Exception ex)
					{
						dataOut = "";
					}
					return dataOut;
				}
			}
			else
				return "";
		}
		/// <summary>
		/// Send data to the serial port then read the response to the a string
		/// </summary>
		/// <param name="data">data to send</param>
		/// <param name="readTo">The deliminator to read to</param>
		/// <param name="timeout">Max time to wait in ms, default to 300</param>
		/// <param name="append">Appends any previous data already input to the result</param> 
		/// <returns>The data read from the port</returns>
		private string myComSendAndReadTo(string data, string readTo, int timeout = 300, bool append = false)
		{
			if (isRunning && com != null && com.IsOpen)
			{
				// Waits at most a second for the port lock, which the DataReceived handler may
				// hold while parsing; without it nothing is sent and an empty string comes back.
				if (System.Threading.Monitor.TryEnter(_sendPollLock, 1000))
				{
					string dataOut;
					try
					{
						dataOut = com.SendAndReadTo(data, readTo, timeout, append);
					}
					catch (Exception ex)
					{
						dataOut = "";
					}
					System.Threading.Monitor.Exit(_sendPollLock);
					return dataOut;
				}
			}
			return "";
		}
		/// <summary>
		/// Send data to the serial port then read the response to the a string
		/// </summary>
		/// <param name="data">Data to send</param>
		/// <param name="minBytes">Minimum number of bytes to read before returning</param>
		/// <returns>The data read from the port</returns>
		private string myComSendAndRead(string data, int minBytes, int wait = 300)
		{
			if (isRunning && com != null && com.IsOpen)
			{
				// Same lock rule as myComSendAndReadTo: without the lock within a second it
				// returns an empty string and sends nothing.
				if (System.Threading.Monitor.TryEnter(_sendPollLock, 1000))
				{
					string dataOut;
					try
					{
						dataOut = com.SendAndRead(data, minBytes, wait);
					}
					catch (Exception ex)
					{
						dataOut = "";
					}
					System.Threading.Monitor.Exit(_sendPollLock);
					return dataOut;
				}
			}
			return "";
		}
		/// <summary>
		/// Read all available data from the serial port and discard it
		/// </summary>
		private void myComReadAllBytes()
		{
			if (isRunning && com != null && com.IsOpen)
			{
				// Skips the flush if the lock is not free within a second.
				if (System.Threading.Monitor.TryEnter(_sendPollLock, 1000))
				{
					try
					{
						com.ReadAllBytes();
					}
					catch (Exception ex)
					{
					}
					System.Threading.Monitor.Exit(_sendPollLock);
				}
			}
		}
		#endregion
		/// <summary>
		/// Split a string into chunks of certain size
		/// </summary>
		/// <example>SplitByLength("this is a test",4) returns "this"," is ","a te","st"</example>
		/// <param name="str">The string to split</param>
		/// <param name="maxLength">The max length for each chunk of data</param>
		/// <returns>Iterator that returns the split chunks</returns>
		public IEnumerable<String> SplitByLength(String str, int maxLength)
		{
			// An empty string yields no chunks.
			for (int index = 0; index < str.Length; index += maxLength)
			{
				yield return str.Substring(index, Math.Min(maxLength, str.Length - index));
			}
		}

		/// <summary>
		/// Snaps data to an entry of an ascending table: an exact match returns at once; otherwise
		/// it finds the largest entry below (lo) and the smallest above (hi) and returns the one
		/// closer on a log scale, taking hi on a tie. Values beyond either end give that end entry,
		/// so 6000 in the high-cut table gives 5000 and 500 gives 1000.
		/// </summary>
		private int RoundToScale(int[] expected, int data)
		{
			//Loop each
			int lo = expected[0];
			int hi = expected[expected.Length - 1];
			foreach (int i in expected)
			{
				if (i == data)
					return i;
				if (i <= data)
					lo = i;
			}
			for (int i = expected.Length - 1; i >= 0; i--)
			{
				if (expected[i] >= data)
					hi = expected[i];
			}
			double loVal;
			double hiVal;
			// When lo is 0, Math.Log(0) is negative infinity, so loVal is infinite and hi wins: 20
			// in the low-cut table gives 50.
			if (Math.Log(lo) < Math.Log(data)) loVal = Math.Log(data) - Math.Log(lo);
			else loVal = Math.Log(lo) - Math.Log(data);
			hiVal = 0;
			if (Math.Log(hi) < Math.Log(data)) hiVal = Math.Log(data) - Math.Log(hi);
			else hiVal = Math.Log(hi) - Math.Log(data);

			if (Math.Min(loVal, hiVal) == hiVal) return hi;
			return lo;
		}
		#endregion
	}
}
