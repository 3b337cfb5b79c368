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
	/// Driver for the ADR2200 relay board, which has eight buttons, SW 1 to SW 8. Relay commands
	/// use the key directly as the relay number.
	/// </summary>
	public class ADR2200 : IDisposable
	{
		private bool _disposed;
		private volatile bool isRunning;
		private ComPort	com;
		private Thread pollRadio;
        /// <summary>
        /// When this is false, SW 1-SW 4 form a group in which exactly one relay is meant to be on.
        /// SW 5-SW 8 are always independent.
        /// </summary>
        private bool SwitchesIndependent = false;
        private object _sendPollLock = new object();
		private int iPoll = 0;

		private string defaultNames = "SW 1,SW 2,SW 3,SW 4,SW 5,SW 6,SW 7,SW 8"; //comma separated list of default names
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

        public ADR2200(RadioConfig _config, RadioData _RadioState, RadioData _RadioSetState, bool _switchesIndependent)
		{
			RadioConfig = _config; RadioState = _RadioState; RadioSetState = _RadioSetState;
			SwitchesIndependent = _switchesIndependent;
			_customNames = CommaSeparatedValues.Split(_config.GetValue("Names"));
			RadioState.id = "Switch"; RadioState.version = "0.2"; RadioState.radio = "ADR2200";
			isRunning = true;
			MonitorForSetRequests();
		}

		~ADR2200()
		{
			isRunning = false;  // stop backround threads
			Disconnect();
		}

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
		/// Returns the key of the first button whose name matches. When nothing matches it returns
		/// 8, and SetButton then sends commands with that number.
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
											if (RadioState.button.ContainsKey(ls2[i2]))
												if ( RadioState.button[ls2[i2]] != RadioSetState.button[ls2[i2]])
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
		/// Names containing "disable" in any letter case are never sent. The lock keeps commands
		/// from interleaving with the RPK query in Poll.
		/// </summary>
		private void SetButton(string Name, string Data)
		{
			//if not disabled
			if (!( Name.ToLower().Contains("disable")))
			{
				lock (_sendPollLock)
				{
					//get the button numer
					int BtnNumber = GetKeyFromCustomName(Name);

					//Turn on
					//if the data is 'true'
					if (Numeric.ToBool(Data))
					{
						//if the Independent switches mode is false
						if ((SwitchesIndependent == false) && (BtnNumber >= 0) && (BtnNumber <= 3))
						{
                            // In grouped mode, switching on a relay in SW 1-SW 4 first turns off
                            // all four and then turns on the requested one.
                            for (int i = 0; i < 4; i++)
                            {
                                //RK<n>\r can be used to determine the status of the relay and also to disable (turn off) a relay.
                                com.Send("RK" + i.ToString() + "\r");
								// The four clears hold the lock for at least 200 ms, so polling
								// waits during this time.
								Thread.Sleep(50);
							}
						}

                        RadioState.FlagInfo("Setting relay : " + GetCustomNameFromKey(defaultNames, BtnNumber) + " on");
                        // For example, SW 1 has key 0 and sends "SK0\r".
                        com.Send("SK" + BtnNumber.ToString() + "\r");
					}
					else
					//Turn off
					{
                        //SK<n>\r can be used to set the status of the relay to OFF or ON. Where makes n relay number 
                        //starting from 0 to 3.
                        //Relay 1 : SK0\r
                        //Relay 2 : SK1\r

                        //RK<n>\r can be used to determine the status of the relay and also to disable (turn off) a relay.
                        RadioState.FlagInfo("Setting relay : " + GetCustomNameFromKey(defaultNames, BtnNumber) + " off");
                        com.Send("RK" + BtnNumber.ToString() + "\r");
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

			// Discards leftover input so that stale bytes are not read as the identity reply.
			com.ReadAllBytes();

			// Check for valid response;
			Model = com.SendAndReadTo("*IDN?\r", "\r", 400);
			// A reply shorter than 4 characters, including an empty reply after the 400 ms
			// timeout, counts as no board present.
			if (Model.Length < 4)
			{
			    RadioState.FlagError("Unable to determine model number");
				Disconnect();
				return false;
			}

			RadioState.FlagInfo("Connected ADR " + Model);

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
			RadioState.radio = "ADR " + Model;
			RadioState.version = "0.1";// don't have serial for this
			RadioState.buttons = BuildButtonsList();

			//Build button datas
			AddItemsToList(RadioState.buttons, RadioState.button);
		}

		/// <summary>
		/// An exception, including one from Poll, is logged and polling continues on the next
		/// cycle.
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
			

		/// <summary>
		/// Case 0 runs only on the first call. After that, calls alternate between case 1 and the
		/// default case, which only resets the counter, so the relays are read every other 200 ms
		/// cycle.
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
						for (int i = 0; i < 8; i++)
                        {
							RadioState.FlagDirtyButton(GetCustomNameFromKey(defaultNames, i));
                        }
						break;
				case 1:
                        com.ReadAllBytes();
                        // read out the state of the output relays
                        response = com.SendAndReadTo("RPK\r", "\r", 200);

                        // Only a reply that is exactly 8 characters once spaces are removed
                        // updates the button states.
                        response = response.Replace(" ", "");

                        //“Space” 1 2 4 8 16 32 64 128 256 512 R 0 0 1 0 0 0 0 0 0 0 0 R 

						// 0- OFF / 1- ON. The bit order is reversed, so we flip the order of the string
						if (response.Length == 8) {
							// After reversal, character i belongs to key i. For example,
							// "00000101" becomes "10100000", which means SW 1 and SW 3 are on.
							char[] charArray = response.ToCharArray();
							Array.Reverse(charArray);
							response = new string(charArray);

							for (int i = 0; i < 8; i++) {
								string IO = response.Substring(i, 1);
								string name = GetCustomNameFromKey(defaultNames, i);
								if (RadioState.button.ContainsKey(name))
								{
									if (IO != RadioState.button[name])
									{
										RadioState.button[name] = IO;
										RadioState.FlagDirtyButton(name);
									}
								}
							}
						}
						// In grouped mode, when none of SW 1-SW 4 reads as on, SW 1 is switched on
						// and recorded as "1" without reading it back. The next valid reply
						// overwrites this record if it differs.
						if (!SwitchesIndependent && response.Substring(0, 4).Contains("1") == false)
						{
							// Forgiving mode on and none of the first 4 arms switches are on. Turn on just the first.
							// Send the "on" command for the first arm.
							com.Send("SK0\r");

							// Update our local array, trusting that the command worked.

							RadioState.button[GetCustomNameFromKey(defaultNames, 0)] = "1";
							RadioState.FlagDirtyButton(GetCustomNameFromKey(defaultNames, 0));
							RadioState.FlagInfo("Setting default relay : " + GetCustomNameFromKey(defaultNames, 0) + " on");
						}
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
