using System;
using System.Collections.Generic;

namespace IXVALIN
{
    /// <summary>
    /// Defines the objects to track the status of Radio state, of the attached Transceiver/Receiver.
    /// <para>This object was designed to be treated as a 'read-only' type object. Please do not try to write methods against this and make permanent changes via this object.</para>
    /// </summary>
	public class RadioState : IDisposable
	{
		// is this object disposed?
		private bool _disposed = false;

		/// <summary>
		/// Standard dispose pattern. This class holds no resources, so disposing only sets the
		/// flag, and repeat calls do nothing.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!_disposed)
			{
				if (disposing)
				{
					// dispose of resources.
				}

				_disposed = true;
			}
		}

		public void Dispose()
		{
			Dispose(true);
			// Tells the runtime that no finalizer needs to run for this instance; this class
			// declares none, but a derived class may.
			GC.SuppressFinalize(this);
		}
        /// <summary>
        /// Locks memory access while reading and writing to data.
        /// </summary>
        public object multiThreadLock = new object();

        /// <summary>
        /// True if process is/was trying to connect to the radio.
        /// </summary>
        public bool connecting = false;

        /// <summary>
        /// True if connected to a functioning radio.
        /// </summary>
        public Boolean isConnected = false;

        /// <summary>
        /// Unique ID of Radio mainframe.
        /// </summary>
        public string id = "Dummy";

        /// <summary>
        /// Model of Radio mainframe.
        /// </summary>
        public string model = "Radio";

        /// <summary>
        /// Mainframe version or ident of radio mainframe.
        /// </summary>
        public string version = "1.0";

        /// <summary>
        /// Firmware revision.
        /// </summary>
        public string firmware = "";

        /// <summary>
        /// Unique serial number of radio.
        /// </summary>
        public string serial = "";

        /// <summary>
        /// Faults list.
        /// </summary>
        public string faults = "";

        /// <summary>
        /// Information list.
        /// </summary>
        public string info = "";

        /// <summary>
        /// Bugs list.
        /// </summary>
        public string bugs = "";

        /// <summary>
        /// K3 Remote Server program data.
        /// </summary>
        public string K3RemoteData = "";

        /// <summary>
        /// K3 Term program data.
        /// </summary>
        public String K3TermData = "";

        /// <summary>
        /// True if in K3 term mode.
        /// </summary>
        public Boolean K3InTermMode = false;

        /// <summary>
        /// Main radio Frequency or RF field.
        /// </summary>
        public string frequency = "";

        /// <summary>
        /// Subradio Frequency or RF field.
        /// </summary>
        public string frequencyb = "";

        /// <summary>
        /// Main radio S-Meter field.
        /// </summary>
        public string smeter = "";

        /// <summary>
        /// Subradio S-Meter field.
        /// </summary>
        public string smeterb = "";



        /// <summary>
        /// All known buttons, comma separated.
        /// </summary>
        public string buttons = "";
        
        /// <summary>
        /// All known dropdowns, comma separated.
        /// </summary>
        public string dropdowns = "";
        
        /// <summary>
        /// All known message fields, comma separated.
        /// </summary>
        public string messages = "";
        
        /// <summary>
        /// All known meter fields, comma separated.
        /// </summary>
        public string meters = "";
        
        /// <summary>
        /// All known slider fields, comma separated.
        /// </summary>
        public string sliders = "";
        
        /// <summary>
        /// All known status fields, comma separated.
        /// </summary>
        public string statuses = "";



        /// <summary>
        /// Sorted dictionary of all radio buttons.
        /// </summary>
        public SortedList<string, string> button = new SortedList<string, string>();
        
        /// <summary>
        /// Sorted dictionary of all dropdown lists.
        /// </summary>
        public SortedList<string, string> dropdown = new SortedList<string, string>();
        
        /// <summary>
        /// Sorted dictionary of all list items within dropdown lists.
        /// </summary>
        public SortedList<string, string> list = new SortedList<string, string>();
        
        /// <summary>
        /// Sorted dictionary of all message fields.
        /// </summary>
        public SortedList<string, string> message = new SortedList<string, string>();
        
        /// <summary>
        /// Sorted dictionary of all meter fields.
        /// </summary>
        public SortedList<string, string> meter = new SortedList<string, string>();
        
        /// <summary>
        /// Sorted dictionary of all slider (value) fields.
        /// </summary>
        public SortedList<string, string> slider = new SortedList<string, string>();
        
        /// <summary>
        /// Sorted dictionary of all slider (value) list fields.
        /// </summary>
        public SortedList<string, string> range = new SortedList<string, string>();
        
        /// <summary>
        /// Sorted dictionary of all status fields.
        /// </summary>
        public SortedList<string, string> status = new SortedList<string, string>();



        /// <summary>
        /// Return true if dirty values exist that have not been sent yet.
        /// </summary>
        public Boolean IsDirty = false;

        /// <summary>
        /// Fields that have been touched since last update.
        /// </summary>
        public List<string> Dirty = new List<string>();

        /// <summary>
        /// Buttons that have been touched since last update.
        /// </summary>
        public List<string> DirtyButtons = new List<string>();
        
        /// <summary>
        /// Dropdowns that have been touched since last update.
        /// </summary>
        public List<string> DirtyDropdowns = new List<string>();
        
        /// <summary>
        /// Lists that have been touched since last update.
        /// </summary>
        public List<string> DirtyLists = new List<string>();
        
        /// <summary>
        /// Messages that have been touched since last update.
        /// </summary>
        public List<string> DirtyMessages = new List<string>();
        
        /// <summary>
        /// Meters that have been touched since last update.
        /// </summary>
        public List<string> DirtyMeters = new List<string>();
        
        /// <summary>
        /// Sliders that have been touched since last update.
        /// </summary>
        public List<string> DirtySliders = new List<string>();

        /// <summary>
        /// Slider Ranges that have been touched since last update.
        /// </summary>
        public List<string> DirtyRanges = new List<string>();
        
        /// <summary>
        /// Statuses that have been touched since last update.
        /// </summary>
        public List<string> DirtyStatuses = new List<string>();



        /// <summary>
        /// Checks to see if a button exists.
        /// </summary>
        /// <param name="Name">Name of button.</param>
        /// <returns>True if exists.</returns>
        public Boolean HasButton(string Name) {
            // Keys use the default culture-sensitive, case-sensitive string comparer, and a null
            // name throws ArgumentNullException. The same applies to the other Has and Get
            // methods.
            return button.ContainsKey(Name);
        }

        /// <summary>
        /// Checks to see if a dropdown exists.
        /// </summary>
        /// <param name="Name">Name of dropdown.</param>
        /// <returns>True if exists.</returns>
        public Boolean HasDropdown(string Name) {
            return dropdown.ContainsKey(Name);
        }

        /// <summary>
        /// Checks to see if a dropdown has a particular item.
        /// </summary>
        /// <param name="Name">Name of dropdown.</param>
        /// <param name="Item">Name of list item.</param>
        /// <returns>True if exists.</returns>
        public Boolean HasDropdownItem(string Name, string Item) {
            // Dropdown items are kept in list, keyed by the dropdown name, not in dropdown. A
            // dropdown with no entry in list has no items.
            if (list.ContainsKey(Name))
                return CommaSeparatedValues.Contains(list[Name], Item);
            else
                return false;
        }

        /// <summary>
        /// Checks to see if a message exists.
        /// </summary>
        /// <param name="Name">Name of message.</param>
        /// <returns>True if exists.</returns>
        public Boolean HasMessage(string Name) {
            return message.ContainsKey(Name);
        }

        /// <summary>
        /// Checks to see if a meter exists.
        /// </summary>
        /// <param name="Name">Name of meter.</param>
        /// <returns>True if exists.</returns>
        public Boolean HasMeter(string Name) {
            return meter.ContainsKey(Name);
        }

        /// <summary>
        /// Checks to see if a slider exists.
        /// </summary>
        /// <param name="Name">Name of slider.</param>
        /// <returns>True if exists.</returns>
        public Boolean HasSlider(string Name) {
            return slider.ContainsKey(Name);
        }

        /// <summary>
        /// Checks to see if a status exists.
        /// </summary>
        /// <param name="Name">Name of status.</param>
        /// <returns>True if exists.</returns>
        public Boolean HasStatus(string Name) {
            return status.ContainsKey(Name);
        }



        /// <summary>
        /// Sets all values to dirty, which ensures values will be transmitted to client(s) on next update.
        /// </summary>
        /// <param name="extendedData">Sets dirty state for id, model, version, firmware, serial, buttons, dropdowns, sliders, and statuses.</param>
        public void FlagAllDirty(Boolean extendedData) {
            // extendedData controls the identity fields, the comma-separated name lists, dropdown
            // items and slider ranges. Current values are flagged either way.
            if (extendedData) {
                // Empty fields are skipped. id, model and version start as "Dummy", "Radio" and
                // "1.0", so they are flagged even before a radio answers.
                if (this.id.Length > 0)
                    this.FlagDirty("id");

                if (this.model.Length > 0)
                    this.FlagDirty("model");

                if (this.version.Length > 0)
                    this.FlagDirty("version");

                if (this.firmware.Length > 0)
                    this.FlagDirty("firmware");

                if (this.serial.Length > 0)
                    this.FlagDirty("serial");
            }

            if (this.bugs.Length > 0)
                this.FlagDirty("bug");

            if (this.faults.Length > 0)
                this.FlagDirty("fault");

            if (this.info.Length > 0)
                this.FlagDirty("info");

            if (extendedData) {
                if (this.buttons.Length > 0)
                    this.FlagDirty("buttons");

                if (this.dropdowns.Length > 0)
                    this.FlagDirty("dropdowns");

                if (this.messages.Length > 0)
                    this.FlagDirty("messages");

                if (this.meters.Length > 0)
                    this.FlagDirty("meters");

                if (this.sliders.Length > 0)
                    this.FlagDirty("sliders");

                if (this.statuses.Length > 0)
                    this.FlagDirty("statuses");
            }

            // Frequency and S-meter values are flagged whenever they are non-empty, regardless of
            // extendedData.
            if (this.frequency.Length > 0)
                this.FlagDirty("frequency");

            if (this.frequencyb.Length > 0)
                this.FlagDirty("frequencyb");

            if (this.smeter.Length > 0)
                this.FlagDirty("smeter");

            if (this.smeterb.Length > 0)
                this.FlagDirty("smeterb");

            // Every name in the comma-separated list is flagged whether or not its value changed,
            // so the next update resends all of them.
            foreach (string Item in CommaSeparatedValues.Split(this.buttons)) {
                this.FlagDirtyButton(Item);
            }

            foreach (string Item in CommaSeparatedValues.Split(this.dropdowns)) {
                // A dropdown's items and a slider's range go out only with extended data; their
                // current values go out every time.
                if (extendedData)
                    this.FlagDirtyList(Item);

                this.FlagDirtyDropdown(Item);
            }

            // Messages, meters and statuses have no extended part and are flagged in full on every
            // call.
            foreach (string Item in CommaSeparatedValues.Split(this.messages)) {
                this.FlagDirtyMessage(Item);
            }

            foreach (string Item in CommaSeparatedValues.Split(this.meters)) {
                this.FlagDirtyMeter(Item);
            }

            foreach (string Item in CommaSeparatedValues.Split(this.sliders)) {
                if (extendedData)
                    this.FlagDirtyRange(Item);

                this.FlagDirtySlider(Item);
            }

            foreach (string Item in CommaSeparatedValues.Split(this.statuses)) {
                this.FlagDirtyStatus(Item);
            }
        }

        /// <summary>
        /// Flag all changed since last clearDirty().
        /// </summary>
        /// <param name="data"></param>
        public void FlagDirty(string data) {
            // IsDirty is set on every call, even for a name that is already pending. Names keep
            // the order in which they were first flagged, and the Contains check is a linear
            // search.
            this.IsDirty = true;

            if (!this.Dirty.Contains(data)) {
                this.Dirty.Add(data);
            }
        }

        /// <summary>
        /// Adds a message line to the current remote data message output.
        /// </summary>
        /// <param name="data"></param>
        public void FlagDirtyK3RemoteData(string data) {
            // Text accumulates until ClearDirty, so several lines in one cycle are sent together
            // under "k3remote".
            this.K3RemoteData += data;
            this.FlagDirty("k3remote");
        }

        /// <summary>
        /// Adds a message line to the current K3 Term message output.
        /// </summary>
        /// <param name="data"></param>
        public void FlagDirtyK3TermData(string data) {
            // Accumulates in the same way as K3RemoteData, under "k3term".
            this.K3TermData += data;
            this.FlagDirty("k3term");
        }

        /// <summary>
        /// Adds a bug message to the current list of bugs.
        /// </summary>
        /// <param name="data"></param>
        public void FlagDirtyBug(string data) {
            // Entries are joined with a trailing space, not commas: "a" then "b" gives "a b ".
            this.bugs = this.bugs + data + " ";
            this.FlagDirty("bug");
        }

        /// <summary>
        /// Adds a fault message to the current list of faults.
        /// </summary>
        /// <param name="data"></param>
        public void FlagDirtyFault(string data) {
            // Built the same way as bugs, under "fault".
            this.faults = this.faults + data + " ";
            this.FlagDirty("fault");
        }

        /// <summary>
        /// Adds an information message to the current list of information.
        /// </summary>
        /// <param name="data"></param>
        public void FlagDirtyInfo(string data) {
            // Built the same way as bugs, under "info".
            this.info = this.info + data + " ";
            this.FlagDirty("info");
        }

        /// <summary>
        /// Flag a button as changed for next engine loop operation.
        /// </summary>
        /// <param name="data"></param>
        public void FlagDirtyButton(string data) {
            // Each name is queued once per cycle, and the category is flagged with the first one.
            // The other per-kind methods below follow the same rule.
            if (!this.DirtyButtons.Contains(data)) {
                this.DirtyButtons.Add(data);
                // Runs only for a newly queued name; FlagDirty would ignore a repeated category
                // anyway.
                this.FlagDirty("button");
            }
        }

        /// <summary>
        /// Flag a dropdown as changed for next engine loop operation.
        /// </summary>
        /// <param name="data"></param>
        public void FlagDirtyDropdown(string data) {
            if (!this.DirtyDropdowns.Contains(data)) {
                this.DirtyDropdowns.Add(data);
                this.FlagDirty("dropdown");
            }
        }

        /// <summary>
        /// Flag a list as changed for next engine loop operation.
        /// </summary>
        /// <param name="data"></param>
        public void FlagDirtyList(string data) {
            if (!this.DirtyLists.Contains(data)) {
                this.DirtyLists.Add(data);
                this.FlagDirty("list");
            }
        }

        /// <summary>
        /// Flag a message as changed for next engine loop operation.
        /// </summary>
        /// <param name="data"></param>
        public void FlagDirtyMessage(string data) {
            if (!this.DirtyMessages.Contains(data)) {
                this.DirtyMessages.Add(data);
                this.FlagDirty("message");
            }
        }

        /// <summary>
        /// Flag a meter as changed for next engine loop operation.
        /// </summary>
        /// <param name="data"></param>
        public void FlagDirtyMeter(string data) {
            if (!this.DirtyMeters.Contains(data)) {
                this.DirtyMeters.Add(data);
                this.FlagDirty("meter");
            }
        }

        /// <summary>
        /// Flag a slider as changed for next engine loop operation.
        /// </summary>
        /// <param name="data"></param>
        public void FlagDirtySlider(string data) {
            if (!this.DirtySliders.Contains(data)) {
                this.DirtySliders.Add(data);
                this.FlagDirty("slider");
            }
        }

        /// <summary>
        /// Flag a slider range as changed for next engine loop operation.
        /// </summary>
        /// <param name="data"></param>
        public void FlagDirtyRange(string data) {
            if (!this.DirtyRanges.Contains(data)) {
                this.DirtyRanges.Add(data);
                this.FlagDirty("range");
            }
        }

        /// <summary>
        /// Flag a status as changed for next engine loop operation.
        /// </summary>
        /// <param name="data"></param>
        public void FlagDirtyStatus(string data) {
            if (!this.DirtyStatuses.Contains(data)) {
                this.DirtyStatuses.Add(data);
                this.FlagDirty("status");
            }
        }



        /// <summary>
        /// Clean all memory including button, dropdowns, lists, messages, meters, sliders, and statuses.
        /// Flag all cleaned since last flagDirty().
        /// </summary>
        public void ClearDirty() {
            // Resets only the pending-change state and the accumulated message text; the value
            // maps and name lists keep their contents. Call this after pending changes have been
            // sent, or they are dropped.
            this.IsDirty = false;

            // Faults, bugs and info hold only entries raised since the last clear, so they are
            // emptied along with the dirty sets.
            this.faults = "";
            this.bugs = "";
            this.info = "";

            // The terminal text is cleared too, so each line goes out only once.
            this.K3RemoteData = "";
            this.K3TermData = "";

            // The category list and the per-kind lists must be cleared together. Otherwise a name
            // left in a per-kind list would make the next flag call skip re-flagging its category.
            this.Dirty.Clear();
            this.DirtyButtons.Clear();
            this.DirtyDropdowns.Clear();
            this.DirtyLists.Clear();
            this.DirtyMessages.Clear();
            this.DirtyMeters.Clear();
            this.DirtySliders.Clear();
            this.DirtyRanges.Clear();
            this.DirtyStatuses.Clear();
        }



        /// <summary>
        /// Returns the comma-separated list of active bug information or occurences.
        /// </summary>
        /// <returns></returns>
        public string GetBugs() {
            // Returns space-separated text with a trailing space, as built by FlagDirtyBug.
            return this.bugs;
        }

        /// <summary>
        /// Returns the comma-separated list of active informational messages.
        /// </summary>
        /// <returns></returns>
        public string GetInfo() {
            return this.info;
        }

        /// <summary>
        /// Returns the comma-separated list of active fault or error messages.
        /// </summary>
        /// <returns></returns>
        public string GetFaults() {
            return this.faults;
        }

        /// <summary>
        /// Returns the value of the main radio RF field.
        /// </summary>
        /// <returns></returns>
        public string GetFrequency() {
            return this.frequency;
        }

        /// <summary>
        /// Returns the value of the subradio RF field.
        /// </summary>
        /// <returns></returns>
        public string GetFrequencyB() {
            return this.frequencyb;
        }

        /// <summary>
        /// Returns the value of the main radio S-Meter field.
        /// </summary>
        /// <returns></returns>
        public string GetSmeter() {
            return this.smeter;
        }

        /// <summary>
        /// Returns the value of the subradio S-Meter.
        /// </summary>
        /// <returns></returns>
        public string GetSmeterB() {
            return this.smeterb;
        }

        /// <summary>
        /// Get the value of a button.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public string GetButton(string name) {
            // Unknown buttons read as "0", unlike the other getters, which return "" for unknown
            // names.
            if (this.button.ContainsKey(name)) {
                return this.button[name];
            } else
                return "0";
        }

        /// <summary>
        /// Get the value of a dropdown.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public string GetDropdown(string name) {
            if (this.dropdown.ContainsKey(name)) {
                return this.dropdown[name];
            } else
                return "";
        }

        /// <summary>
        /// Get the in-memory representation of a list (they are read-only).
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public string GetList(string name) {
            // Returns the raw comma-separated item text for that dropdown.
            if (this.list.ContainsKey(name)) {
                return this.list[name];
            } else
                return "";
        }

        /// <summary>
        /// Get the value of a message field.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public string GetMessage(string name) {
            if (this.message.ContainsKey(name)) {
                return this.message[name];
            } else
                return "";
        }

        /// <summary>
        /// Get the value of a meter field.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public string GetMeter(string name) {
            if (this.meter.ContainsKey(name)) {
                return this.meter[name];
            } else
                return "";
        }

        /// <summary>
        /// Get the value of a slider field.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public string GetSlider(string name) {
            if (this.slider.ContainsKey(name)) {
                return this.slider[name];
            } else
                return "";
        }

        /// <summary>
        /// Get the in-memory representation of a list (they are read-only).
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public string GetRange(string name) {
            // Returns the range text as stored, without parsing it.
            if (this.range.ContainsKey(name)) {
                return this.range[name];
            } else
                return "";
        }

        /// <summary>
        /// Get the value of a status field.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public string GetStatus(string name) {
            if (this.status.ContainsKey(name)) {
                return this.status[name];
            } else
                return "";
        }



        /// <summary>
        /// Get the number of items in a comma-separated list.
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        public int GetListCount(string list) {
            // The argument is comma-separated text, not a name from these maps.
            return CommaSeparatedValues.Count(list);
        }

        /// <summary>
        /// Returns the list item at key position.
        /// </summary>
        /// <param name="list"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public string GetItemByKey(string list, int key) {
            // A null result becomes "", so callers never receive null.
            string value = CommaSeparatedValues.ElementAt(list, key);

            if (value != null)
                return value;
            else
                return "";
        }

        /// <summary>
        /// Returns the key location of named item in comma-separated lists.
        /// </summary>
        /// <param name="list"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        private int GetKeyByName(string list, string name) {
            return CommaSeparatedValues.KeyFrom(list, name);
        }

        /// <summary>
        /// Adds items from a comma-separated list to the specified SortedList.
        /// </summary>
        /// <param name="list"></param>
        /// <param name="addto"></param>
        public void AddItemsToList(string list, SortedList<string, string> addto) {
            // Each name is added with an empty value. Names already present keep their value, and
            // a name repeated in the text is added once. The count is recomputed on every pass.
            for (int c = 0; c < GetListCount(list); c++) {
                if (!addto.ContainsKey(GetItemByKey(list, c))) {
                    addto.Add(GetItemByKey(list, c), "");
                }
            }
        }
	}
}
