using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Diagnostics;
using System.Threading;

namespace IXVALIN.Drivers.Switch
{
	/// <summary>
	/// Driver for the EDC SC-2R. One background thread serves UI requests from RadioSetState, and a
	/// second thread, started by Connect, reads relay states into RadioState. Both threads run
	/// while isRunning is true.
	/// </summary>
	public class EDCSC2R : IDisposable
	{
		private bool _disposed;
		private volatile bool isRunning;
		private ComPort	com;
		private Thread pollRadio;
		private object _sendPollLock = new object();
		private int iPoll = 0;

		/// <summary>
		/// The position in this list is the button key used by SetButton and Poll. Keys 0-3 are
		/// PWR1-4, keys 4-7 are SW1-4, and keys 8-11 are the combo buttons RT1L, RT1R, RT2L and
		/// RT2R.
		/// </summary>
		private string defaultNames = "PWR1,PWR2,PWR3,PWR4,SW1,SW2,SW3,SW4,RT1L,RT1R,RT2L,RT2R"; //comma separated list of default names
		private string[] _customNames;

		// Use C# destructors to ensure the connection is cleanly closed.
		// By convention, never assume the destructor has been called. Code should work 
		// as if the object was not disposed. However, add code to the destructor so that
		// if it is called (and the object was not disposed), the connection can be closed
		// independently. 
		
		protected virtual void Dispose(bool disposing)
		{ 
			if (!_disposed)
			{
				if (disposing && RadioState.isConnected)
				{
					Disconnect();
				}
				isRunning = false;  // stop backround threads
				_disposed = true;
			}
		}

		public void Dispose() // Implement IDisposable
		{ 
			Dispose(disposing: true); GC.SuppressFinalize(this);
		}

		private RadioData RadioState { get; set; }

		private RadioData RadioSetState { get; set; }

		private RadioConfig RadioConfig { get; set; }

		public EDCSC2R(RadioConfig _config, RadioData _RadioState, RadioData _RadioSetState)
		{
			RadioConfig = _config; RadioState = _RadioState; RadioSetState = _RadioSetState;
			_customNames = CommaSeparatedValues.Split(_config.GetValue("Names"));
			RadioState.id = "Switch"; RadioState.version = "0.1"; RadioState.radio = "EDC SC-2R";
			isRunning = true;
			MonitorForSetRequests();
		}

		~EDCSC2R()
		{
			isRunning = false;  // stop backround threads
			Disconnect();
		}

		/// <summary>
		/// A custom name replaces the default name at the same position. Positions past the end of
		/// the configured Names list keep their default name.
		/// </summary>
		private string GetCustomName(string defaultList, string defaultName)
		{
			if ((_customNames.Length != 0) && (_customNames.Length > CommaSeparatedValues.KeyFrom(defaultList, defaultName)))
				return _customNames[CommaSeparatedValues.KeyFrom(defaultList, defaultName)];

			return defaultName;
		}

		private string GetCustomNameFromKey(string defaultList, int key)
		{
			//get default name from key
			string DefaultName = CommaSeparatedValues.ElementAt(defaultList, key);

			//Return the custom name
			return GetCustomName(defaultList, DefaultName);
		}

		/// <summary>
		/// Returns the key of the first button whose current name matches, so with duplicate custom
		/// names the first one wins. When nothing matches it returns the count of default names
		/// (12), which falls outside every range in SetButton.
		/// </summary>
		private int GetKeyFromCustomName(string name)
		{
			int ret = 0;

			for (int i = 0; i < CommaSeparatedValues.Count(defaultNames); i++)
            {
				//get default name
				if (GetCustomNameFromKey(defaultNames, i) == name)
					return ret;

				ret++;
            }

			return ret;		
		}

		/// <summary>
		/// For example, Names "A,B" gives "A,B,PWR3,PWR4,SW1,...,RT2R".
		/// </summary>
		private string BuildButtonsList()
		{
			//create list of custom button names in a comma separated list
			StringBuilder sb = new StringBuilder();

			int i = 0;
			foreach (string name in CommaSeparatedValues.Split(defaultNames))
			{
				sb.Append(GetCustomName(defaultNames, name) + ",");
				i++;
			}
			return sb.ToString().TrimEnd(',');
		}

		/// <summary>
		/// The checks run in priority order: connect, then close, then pending sets. The thread
		/// sleeps only when none of these applied, so a burst of requests is handled back to back.
		/// </summary>
		private void MonitorForSetRequests()
		{
			Thread t = new Thread(delegate ()
			{
				//loop forever, wait for cmd to tell us to connect/disconnect
				while (isRunning)
				{
					//If the data from the UI Says Conect
					if (RadioSetState.connect)
					{
						// The flag is cleared before Connect runs, so a failed connect is not
						// retried every cycle.
						RadioSetState.connect = false;
						Connect();
					}
					//if the data from the UI says disconect
					else if (RadioSetState.close)
					{
						RadioSetState.close = false;
						Disconnect();
					}
					//if the program is running and the com port is open and the radio has been set
					else if (isRunning && com != null && com.IsOpen && RadioSetState.IsDirty)
					{
						//loop through all the things that were contained in the list...
						List<string> ls = RadioSetState.GetDirty();
						// Any exception abandons the rest of the batch. ClearDirty below still
						// runs, so the unsent requests are dropped.
						try
						{
							for (int i = 0; i < ls.Count; i++)
							{
								//If the program is running and the com port is open
								if (isRunning && com != null && com.IsOpen)
								{
									//if the object is a UI button then...
									if (ls[i] == "button")
									{
										List<string> ls2 = RadioSetState.GetDirtyButtons();
										for (int i2 = 0; i2 < ls2.Count; i2++)
										{
											// A request is sent only for a known button whose
											// requested value differs from the reported one. The
											// reported state is then updated and flagged so the UI
											// sees the change.
											if (RadioState.button.ContainsKey(ls2[i2]))
												if (RadioState.button[ls2[i2]] != RadioSetState.button[ls2[i2]])
												{
													SetButton(ls2[i2], RadioSetState.button[ls2[i2]]);
													RadioState.button[ls2[i2]] = RadioSetState.button[ls2[i2]];
													RadioState.FlagDirtyButton(ls2[i2]);
												}
										}
									}									
								}
							}                            
						}
						catch
						{
						}


						//Clear all the set flags
						RadioSetState.ClearDirty();
					}
					else
					{
						Thread.Sleep(100);
					}
				}
			});
			t.IsBackground = true;
			t.Priority = ThreadPriority.Normal;
			t.Start();
		}

		/// <summary>
		/// Only names not already present are added, each set to "0", so states already recorded
		/// are kept across reconnects.
		/// </summary>
		private void AddItemsToList(string list, SortedList<string, string> addto)
		{
			for (int i=0; i < RadioState.GetListCount(list); i++ )
            {
				if (!addto.ContainsKey(RadioState.GetItemByKey(list, i)))
				{
					// If this is a button, we don't have To Do anything special
					addto.Add(RadioState.GetItemByKey(list, i), "0");
				}
			}
		}


		/// <summary>
		/// Names containing "disable" in any letter case are never sent.
		/// </summary>
		private void SetButton(string Name, string Data)
		{
			//if not disabled
			if (!( Name.ToLower().Contains("disable")))
			{
				// This lock is shared with the polling thread, so a relay command never lands
				// between an "I" query and its reply.
				lock (_sendPollLock)
				{
					//get the button numer
					int BtnNumber = GetKeyFromCustomName(Name);

					//Turn on
					//if the data is 'true'
					if (Numeric.ToBool(Data))
					{
						// Combo Switch Logic
						if ((BtnNumber >= 8) && (BtnNumber <= 9))
						{
							// Each combo button sends two commands in this fixed order. Turning it
							// off sends only the first of the pair.
							if (BtnNumber == 8)
							{
								com.Send("R2");
								com.Send("R3");
							}
							else
							{
								com.Send("R4");
								com.Send("R1");
							}
						}

						// Combo Switch Logic
						if ((BtnNumber >= 10) && (BtnNumber <= 11))
						{
							if (BtnNumber == 10)
							{
								com.Send("R6");
								com.Send("R7");
							}
							else
							{
								com.Send("R8");
								com.Send("R5");
							}
						}
						//button is mapped as buttons 5,6,7,8 on EDC
						if ((BtnNumber >= 4) && (BtnNumber <= 7))
						{							
							// SW1-4 (keys 4-7) drive relays 1-4. For example, SW1 has key 4 and
							// sends "O1" to turn on.
							int index = BtnNumber - 3;
							//send the command to the switch
							com.Send("O" + index.ToString());
						}

						//button is mapped as buttons 1,2,3,4 on EDC
						if ((BtnNumber >= 0) && (BtnNumber <= 3))
						{
							// PWR1-4 (keys 0-3) drive relays 5-8. For example, PWR1 has key 0 and
							// sends "O5" to turn on.
							int index = BtnNumber + 5;
							//send the command to the switch
							com.Send("O" + index.ToString());
						}

						RadioState.FlagInfo("Setting relay : " + GetCustomNameFromKey(defaultNames, BtnNumber) + " on");

					}
					else
					// Turn off
					{
						// Combo Switch Logic
						if ((BtnNumber >= 8) && (BtnNumber <= 9))
						{
							// Off sends only the first command of the pair that the on path sends.
							if (BtnNumber == 8)
							{
								com.Send("R2");
							}
							else
							{
								com.Send("R4");
							}
						}

						// Combo Switch Logic
						if ((BtnNumber >= 10) && (BtnNumber <= 11))
						{
							if (BtnNumber == 10)
							{
								com.Send("R6");
							}
							else
							{
								com.Send("R8");
							}
						}

						//button is mapped as buttons 5,6,7,8 on EDC
						if ((BtnNumber >= 4) && (BtnNumber <= 7))
						{							
							int index = BtnNumber - 3;

							//send the command to the switch
							com.Send("F" + index.ToString());
						}

						//button is mapped as buttons 1,2,3,4 on EDC
						if ((BtnNumber >= 0) && (BtnNumber <= 3))
						{
							int index = BtnNumber + 5;
							//send the command to the switch
							com.Send("F" + index.ToString());
						}

						RadioState.FlagInfo("Setting relay : " + GetCustomNameFromKey(defaultNames, BtnNumber) + " off");
					}
				}
            }
            else
                RadioState.FlagInfo("Switch set command ignored, switch disabled");
        }

		private bool Connect()
		{
			//create new COM port connection
			com = new ComPort();
			com.PortName = RadioConfig.SerialPort;
			com.BaudRate = RadioConfig.SerialBaudRate;
			com.Handshake = Handshake.None;
			com.Parity = Parity.None;
			com.DataBits = 8;
			com.StopBits = StopBits.One;
			com.ReadBufferSize = 1024;
			com.WriteBufferSize = 1024;
			com.ReadTimeout = 1000;
			com.WriteTimeout = 1000;
			com.Encoding = Encoding.ASCII;
			com.DiscardNull = false;

			//Try to open it
			try
			{
				if (!com.IsOpen)
					com.Open();
			}
			catch (Exception e)
			{

                RadioState.FlagError("Serial Port Fatal Exception -> " + e.Message);
                return false;
			}

			// Discards leftover input so that stale bytes are not read as the reply to "QV".
			com.ReadAllBytes();

			// Check for valid response;
			Model = com.SendAndReadTo("QV", "*", 1000);
			// A reply shorter than 4 characters, including an empty reply after the timeout,
			// counts as no controller present.
			if (Model.Length < 4 )
			{
			    RadioState.FlagError("Unable to connect to EDC USB Shack Controller.");
				Disconnect();
				return false;
			}
			
			// Report the firmware version
			RadioState.FlagInfo("Connected EDC USB Shack Controller rev " + Model.Replace("QV", ""));

			//init new radio info
			InitDriverFeatures();
			
	        		
			// This must be set before the polling thread starts, because that loop exits at once
			// while isConnected is false.
			RadioState.isConnected = true;
            com.ReceivedBytesThreshold = 1;

			// Poll update thread
			pollRadio = new Thread(delegate () { PollingThread(); });
			pollRadio.Priority = ThreadPriority.Normal;
			pollRadio.IsBackground = true;
			pollRadio.Start();

			return true;
		}

		private void Disconnect()
		{
			//rad info
			if (isRunning) {
				//close the connection
				isRunning = false;				// Stop the polling thread
				// Gives the polling thread, which sleeps 200 ms per cycle, time to see isRunning
				// cleared before the port is closed.
				Thread.Sleep(200); // wait for threads to exit
				if (com != null)
				{
					try
					{
						com.Close();
					}
					catch (Exception)
					{ }
				}
				com = null;

				if (RadioState != null) RadioState.isConnected = false;
			}
		}


		private string Model = "";

		private void InitDriverFeatures()
		{
			RadioState.radio = "SC-2R " + Model;
			RadioState.version = "0.1";// don't have serial for this
			RadioState.buttons = BuildButtonsList();

			//Build button datas
			AddItemsToList(RadioState.buttons, RadioState.button);
		}

		/// <summary>
		/// An exception is logged and polling continues on the next cycle.
		/// </summary>
		private void PollingThread()
		{
            while (isRunning && RadioState != null && RadioState.isConnected)
            {
                try
                {
                    if (com != null && com.IsOpen)
                    {
                        lock (_sendPollLock)
                        {
                            Poll();
                        }
                    }
                }
                catch (Exception e)
                {
                    RadioState.FlagInfo("Polling Exception Message: " + e.Message);
                }

                Thread.Sleep(200);
			}
		}
			

		//rotator command counter
		int nextI_cmdPoll = 1;

		/// <summary>
		/// Case 0 runs only on the first call. After that, calls alternate between case 1 and the
		/// default case, which only resets the counter. Each relay is therefore read every other
		/// cycle, so all 8 take at least 16 cycles of 200 ms, about 3.2 s. The combo buttons (keys
		/// 8-11) are never read back.
		/// </summary>
		private void Poll()
		{
			//the responses to go here
			string response = "";

			//iPoll is the nth command. iterate thought them
			switch (iPoll)
			{
				case 0:

						//flag all things that should be polled once as polled.
						RadioState.FlagDirty("id");
						RadioState.FlagDirty("version");
						RadioState.FlagDirty("radio");
						RadioState.FlagDirty("buttons");

						//Set all bits dirty
						for (int i = 0; i < CommaSeparatedValues.Count(defaultNames); i++)
                        {
							RadioState.FlagDirtyButton(GetCustomNameFromKey(defaultNames, i));
                        }
						break;
				case 1:
						com.ReadAllBytes();
 
						// read out the state of the output relays
						// Response is like 'I87'. switch number followed by open/close (0,1)
						response = com.SendAndReadTo("I" + nextI_cmdPoll, "*", 1000);

						// Only a 6-character reply is used, and its last character is the relay
						// state.
						if (response.Length == 6)
						{
							// Extract open state
							string IO = response.Substring(response.Length - 1);
							// Extract switch number
							string name;
							// This mirrors the SetButton mapping. Relays 5-8 map to keys 0-3
							// (PWR1-4), and relays 1-4 map to keys 4-7 (SW1-4).
							if (nextI_cmdPoll > 4)
								name = GetCustomNameFromKey(defaultNames, nextI_cmdPoll-5);
							else
								name = GetCustomNameFromKey(defaultNames, nextI_cmdPoll+3);

							if (RadioState.button.ContainsKey(name))
                            {								
								if (IO != RadioState.button[name])
									{
										RadioState.button[name] = IO;
										RadioState.FlagDirtyButton(name);
									}
							}
                        }
						// The counter advances even after a bad reply, so that relay is skipped
						// until the next round. It cycles 1 to 8.
						nextI_cmdPoll++;
						if (nextI_cmdPoll > 8) nextI_cmdPoll = 1;
						break;
				default:
						iPoll = 0;
						break;
			}

			//next poll
			iPoll++;
		}
	}
}
