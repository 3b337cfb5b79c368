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
	/// Driver that uses the RTS and DTR lines and break on the data line of a COM port as switch
	/// outputs. It sends no data, so it runs no polling thread.
	/// </summary>
	public class COMSWITCH : IDisposable
	{ 
		private bool _disposed;
		private volatile bool isRunning;
		private ComPort	com;

		/// <summary>
		/// The constructor always overwrites this field, and its parameter defaults to false.
		/// </summary>
		private bool threeSwitch = true;

		private string defaultNames = "RTS,DTR,TD"; //comma separated list of default names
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
			   
		/// <summary>
		/// With _threeSwitch set, the three lines act as a one-of-three selector. Without it, RTS
		/// and DTR work as two independent switches.
		/// </summary>
		public COMSWITCH(RadioConfig _config, RadioData _RadioState, RadioData _RadioSetState, bool _threeSwitch = false)
		{
			RadioConfig = _config;
			RadioState = _RadioState;
			RadioSetState = _RadioSetState;

			threeSwitch = _threeSwitch;

			_customNames = CommaSeparatedValues.Split(_config.GetValue("Names"));

            RadioState.id = "Switch";
			RadioState.version = "1.01";
			RadioState.radio = "ComSwitch";

			isRunning = true;
			MonitorForSetRequests();
		}

		~COMSWITCH()
		{
			if (isRunning) {
				isRunning = false;  // stop backround threads
				Disconnect();
			}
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
		/// Returns the key of the first button whose name matches, so duplicate custom names
		/// resolve to the first one. When nothing matches, the result falls outside every case in
		/// SetButton.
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
				sb.Append(GetCustomName(defaultNames,name) + ",");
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
											// Unlike the relay drivers, every dirty button known
											// to RadioState is passed to SetButton, even if its
											// value already matches. SetButton may rewrite the
											// requested value, which is then copied into
											// RadioState here.
											if (RadioState.button.ContainsKey(ls2[i2]))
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


		private bool _breakState = false;

		/// <summary>
		/// Does nothing while the port is closed. Keys 0, 1 and 2 map to RTS, DTR and TD.
		/// </summary>
		private void SetButton(string Name, string Data)
		{
			//if the com port is open
			if (com != null && com.IsOpen)
			{
				int BtnNumber = GetKeyFromCustomName(Name);
				//bool that says the data is true
				bool IsOn = Numeric.ToBool(Data);
				//if a 2 way switch
				if (!threeSwitch)
                {
					//switch with the case argument being the index of 'BtnNumber'
					switch (BtnNumber)
					{
						//if the value is 0, 
						case 0:
							//set RTS from the data
							com.RtsEnable = Numeric.ToBool(Data);
							//display 'Set Switch RTS'
							RadioState.FlagInfo("Set Switch RTS = " + Numeric.ToBool(Data).ToString());
							break;
						case 1:
							com.DtrEnable = Numeric.ToBool(Data);
							RadioState.FlagInfo("Set Switch DTR = " + Numeric.ToBool(Data).ToString());
							break;
					}
                }
				else
                {
					// Only an "on" request for a line that is not already on changes anything. Any
					// other request resets the requested value to "1", and that value is then
					// copied back into RadioState. A line is therefore turned off only by
					// selecting another one; pressing RTS while it is on leaves RTS on.
					switch (BtnNumber)
					{
						case 0:
							// Selecting a line forces the other two buttons to "0" in RadioState
							// and flags them so the UI updates.
							if (IsOn && !(com.RtsEnable == IsOn))
							{
								com.RtsEnable = IsOn;
								com.DtrEnable = false;
								com.BreakState = false;
								_breakState = false;
								RadioState.FlagInfo("Set Switch RTS = " + IsOn.ToString());
								// forcibly set the othe lines off (DTR or Break)
								RadioState.button[GetCustomNameFromKey(defaultNames, 1)] = "0";
								RadioState.button[GetCustomNameFromKey(defaultNames, 2)] = "0";
								RadioState.FlagDirtyButton(GetCustomNameFromKey(defaultNames, 1));
								RadioState.FlagDirtyButton(GetCustomNameFromKey(defaultNames, 2));
							} 
							else
							{
								// not able to change state for whatever reason - keep the requested state on
								RadioSetState.button[GetCustomNameFromKey(defaultNames, 0)] = "1";
							}
							break;
						case 1:
							if (IsOn && !(com.DtrEnable == IsOn))
							{
								com.DtrEnable = IsOn;
								com.RtsEnable = false;
								com.BreakState = false;
								_breakState = false;
								RadioState.FlagInfo("Set Switch DTR = " + IsOn.ToString());
								// forcibly set the othe lines off (RTS or Break)
								RadioState.button[GetCustomNameFromKey(defaultNames, 0)] = "0";
								RadioState.button[GetCustomNameFromKey(defaultNames, 2)] = "0";
								RadioState.FlagDirtyButton(GetCustomNameFromKey(defaultNames, 0));
								RadioState.FlagDirtyButton(GetCustomNameFromKey(defaultNames, 2));
							}
							else
							{
								// not able to change state for whatever reason - keep the requested state on
								RadioSetState.button[GetCustomNameFromKey(defaultNames, 1)] = "1";
							}
							break;
						case 2:
							// Break is tracked in _breakState rather than read back from the port.
							if (IsOn && !(_breakState == IsOn))
							{
								com.DtrEnable = false;
								com.RtsEnable = false;
								// Setting BreakState to true holds the transmit data line in the
								// break condition.
								com.BreakState = IsOn;
								_breakState = IsOn;
								RadioState.FlagInfo("Set Switch TD = " + IsOn.ToString());
								// forcibly set the othe lines off (RTS or DTR)
								RadioState.button[GetCustomNameFromKey(defaultNames, 0)] = "0";
								RadioState.button[GetCustomNameFromKey(defaultNames, 1)] = "0";
								RadioState.FlagDirtyButton(GetCustomNameFromKey(defaultNames, 0));
								RadioState.FlagDirtyButton(GetCustomNameFromKey(defaultNames, 1));
							}
							else
							{
								// not able to change state for whatever reason - keep the requested state on
								RadioSetState.button[GetCustomNameFromKey(defaultNames, 2)] = "1";
							}
							break;
					}
                }

			}
		}

		private bool Connect()
		{
			//create new COM port connection
			try
			{
				// Only the port name, handshake and parity are set, and the other port settings
				// keep their defaults.
				com = new ComPort(RadioConfig.SerialPort);
				com.Handshake = Handshake.None;
				com.Parity = Parity.None;
			}
			catch (Exception)
			{
				// A port that cannot be created returns false without any error message.
				return false;
			}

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

            //init new radio info
            InitDriverFeatures();
            // InitDriverFeatures above settles defaultNames to two or three names, so the name
            // lookups below must come after it.
            RadioState.isConnected = true;
            RadioState.FlagInfo("Connected COM Switch");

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

			// In three-way mode RTS is selected at connect, so one line is always active.
			if (threeSwitch)
			{
				// default to ant1
				com.RtsEnable = true;
				RadioState.button[GetCustomNameFromKey(defaultNames, 0)] = "1";
				RadioState.FlagDirtyButton(GetCustomNameFromKey(defaultNames, 0));
			}

			return true;
		}

		private void Disconnect()
		{
			//rad info
			if (isRunning) {
				// No sleep is needed here because this driver starts no polling thread.
				isRunning = false;				// Stop the monitor thread
				try
				{
					if (com != null && com.IsOpen)
					{
						//close the connection
						com.Close();
					}
					com = null;
				}
				catch (Exception)
				{
					com = null;
				}
				if (RadioState!=null) RadioState.isConnected = false;
			}
		}


		private void InitDriverFeatures()
		{
			// The two-way mode drops TD, so only RTS and DTR appear as buttons.
			if (threeSwitch) defaultNames = "RTS,DTR,TD"; else defaultNames = "RTS,DTR";
			RadioState.buttons = BuildButtonsList();

			//Build button datas
			AddItemsToList(RadioState.buttons, RadioState.button);
		}


	}
}
