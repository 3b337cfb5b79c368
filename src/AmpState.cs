using System;
using System.Linq;
using System.Collections.Generic;

namespace IXVALIN
{
    /// <summary>
    /// A class to manage an amplifier's state.
    /// </summary>
    public class AmpState : IDisposable
    {
        #region Variables
        private bool _disposed = false;                           // Used to signal if we disposed of our object
        /// <summary>
        /// Amplifier's monitor thread holds this lock for a whole pass, from reading the dirty
        /// lists until ClearDirty. Changes made under the same lock cannot fall between the raised
        /// events and that clear.
        /// </summary>
        public object multiThreadLock = new object();             // A lock object for thread safe functions.
        public bool connecting = false;                            // If we are attempting to connect
        public bool isConnected = false;                          // If the amplifier is connected
        /// <summary>
        /// These three start non-empty, so FlagAllDirty(true) flags id, model and version unless
        /// they are set to empty strings.
        /// </summary>
        public string id = "Dummy";                              // Device id, constant
        public string model = "Amp";                            // Device model, constant
        public string version = "1.0";                            // Amp driver version, constant
        public string firmware = "";                              // Firmware version
        public string serial = "";                                // Serial number
        public string bugs = "";                                  // List of bugs found by device
        public string faults = "";                                // List of faults data for device
        public string info = "";                                  // Data to help operator
        /// <summary>
        /// FlagAllDirty walks the names in these six strings. A name with an entry in button but
        /// not in buttons is never re-flagged by FlagAllDirty.
        /// </summary>
        public string buttons = "";                               // Comma-delimited list of button names
        public string dropdowns = "";                             // Comma-delimited list of dropdown names
        public string messages = "";                              // Comma-delimited list of message names
        public string meters = "";                                // Comma-delimited list of meter names
        public string sliders = "";                               // Comma-delimited list of slider names
        public string statuses = "";                              // Comma-delimited list of status names
        /// <summary>
        /// Keyed by name. GetButton returns "0" for a name that is not here, while the other
        /// getters return an empty string.
        /// </summary>
        public SortedList<string, string> button = new SortedList<string, string>();     // Buttons, 1/0
        public SortedList<string, string> dropdown = new SortedList<string, string>();   // Dropdowns
        /// <summary>
        /// Keyed by dropdown name; each value is that dropdown's comma-delimited item list, which
        /// HasDropdownItem searches.
        /// </summary>
        public SortedList<string, string> list = new SortedList<string, string>();       // Dropdown item lists
        public SortedList<string, string> message = new SortedList<string, string>();    // Messages
        public SortedList<string, string> meter = new SortedList<string, string>();      // Meters
        public SortedList<string, string> slider = new SortedList<string, string>();     // Sliders
        /// <summary>
        /// Keyed by slider name, in parallel with slider.
        /// </summary>
        public SortedList<string, string> range = new SortedList<string, string>();       // Slider item ranges
        public SortedList<string, string> status = new SortedList<string, string>();     // Statuses
        /// <summary>
        /// Set by every FlagDirty call and cleared only by ClearDirty. The monitor thread tests it
        /// before taking the lock.
        /// </summary>
        public bool IsDirty = false;
        /// <summary>
        /// Holds category keys such as "button", "fault" or "connect"; the lists below hold item
        /// names. The monitor dispatches on the category key and then walks the matching name list,
        /// so a name added without its key is not raised. The FlagDirtyX methods add both together.
        /// </summary>
        public List<string> Dirty = new List<string>();           // List of objects that have dirty data
        public List<string> DirtyButtons = new List<string>();    // List of buttons that have dirty data
        public List<string> DirtyDropdowns = new List<string>();  // List of dropdowns that have dirty data
        public List<string> DirtyLists = new List<string>();      // List of lists that have dirty data
        public List<string> DirtyMessages = new List<string>();   // List of messages that have dirty data
        public List<string> DirtyMeters = new List<string>();     // List of meters that have dirty data
        public List<string> DirtySliders = new List<string>();    // List of sliders that have dirty data
        public List<string> DirtyRanges = new List<string>();     // List of ranges that have dirty data
        public List<string> DirtyStatuses = new List<string>();   // List of statuses that have dirty data
        #endregion

        /// <summary>
        /// Disposes the object's managed and unmanaged resources.
        /// 
        /// This method is called by both the Dispose public method
        ///  and the finalizer.
        /// </summary>
        /// <param name="disposing">If we are disposing</param>
        protected virtual void Dispose(bool disposing)
        {
            // Repeated Dispose calls do nothing after the first.
            if (!_disposed)
            {
                // If we're disposing of the state...
                if (disposing)
                {
                    // Dispose of managed resources...
                }
                _disposed = true;
            }
        }
        /// <summary>
        /// Disposes the object's resources and suppresses the finalizer.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #region Public Methods
        public bool HasButton(string Name)
        {
            return button.ContainsKey(Name);
        }
        public bool HasDropdown(string Name)
        {
            return dropdown.ContainsKey(Name);
        }
        public bool HasDropdownItem(string Name, string Item)
        {
            // An unknown dropdown name gives false rather than throwing.
            if (list.ContainsKey(Name))
                return CommaSeparatedValues.Contains(list[Name], Item);
            return false;
        }
        public bool HasMessage(string Name)
        {
            return message.ContainsKey(Name);
        }
        public bool HasMeter(string Name)
        {
            return meter.ContainsKey(Name);
        }
        public bool HasSlider(string Name)
        {
            return slider.ContainsKey(Name);
        }
        public bool HasStatus(string Name)
        {
            return status.ContainsKey(Name);
        }
        /// <summary>
        /// Flags all values as dirty.
        /// </summary>
        public void FlagAllDirty(bool extendedData)
        {
            // Identity strings are only re-sent when extendedData is set. Empty strings are
            // skipped, so no event fires with an empty payload.
            if (extendedData)
            {
                if (id.Length > 0) FlagDirty("id");
                if (model.Length > 0) FlagDirty("model");
                if (version.Length > 0) FlagDirty("version");
                if (firmware.Length > 0) FlagDirty("firmware");
                if (serial.Length > 0) FlagDirty("serial");
            }
            // The keys are "bug" and "fault", singular, to match the cases in the monitor thread's
            // switch.
            if (bugs.Length > 0) FlagDirty("bug");
            if (faults.Length > 0) FlagDirty("fault");
            if (info.Length > 0) FlagDirty("info");
            
            if (extendedData)
            {
                if (buttons.Length > 0) FlagDirty("buttons");
                if (dropdowns.Length > 0) FlagDirty("dropdowns");
                if (messages.Length > 0) FlagDirty("messages");
                if (meters.Length > 0) FlagDirty("meters");
                if (sliders.Length > 0) FlagDirty("sliders");
                if (statuses.Length > 0) FlagDirty("statuses");
            }
            foreach (string item in CommaSeparatedValues.Split(buttons))
            {
                FlagDirtyButton(item);
            }
            foreach (string item in CommaSeparatedValues.Split(dropdowns))
            {
                // When neither key is already present, "list" enters Dirty before "dropdown". The
                // item lists are then raised before the selected values in the same pass.
                if (extendedData) FlagDirtyList(item);
                FlagDirtyDropdown(item);
            }
            foreach (string item in CommaSeparatedValues.Split(messages))
            {
                FlagDirtyMessage(item);
            }
            foreach (string item in CommaSeparatedValues.Split(meters))
            {
                FlagDirtyMeter(item);
            }
            foreach (string item in CommaSeparatedValues.Split(sliders))
            {
                // Same ordering as dropdowns: "range" is queued before "slider", so ranges are
                // raised before values.
                if (extendedData) FlagDirtyRange(item);
                FlagDirtySlider(item);
            }
            foreach (string item in CommaSeparatedValues.Split(statuses))
            {
                FlagDirtyStatus(item);
            }
        }
        /// <summary>
        /// Marks a particlar field as dirty.
        /// </summary>
        /// <param name="data"></param>
        public void FlagDirty(string data)
        {
            IsDirty = true;
            // Dirty stays free of duplicates, so each category is dispatched at most once per
            // pass.
            if (!Dirty.Contains(data))
            {
                Dirty.Add(data);
            }
        }
        /// <summary>
        /// Marks the faults data as dirty
        /// </summary>
        /// <param name="data">Data to set</param>
        public void FlagDirtyFault(string data)
        {
            // The field is set before the key is flagged, so a reader that sees "fault" also sees
            // the new text.
            faults = data;
            FlagDirty("fault");
        }
        /// <summary>
        /// Marks the info data as dirty.
        /// </summary>
        /// <param name="data">Data to set</param>
        public void FlagDirtyInfo(string data)
        {
            info = data;
            FlagDirty("info");
        }
        /// <summary>
        /// Marks the bugs data as dirty.
        /// </summary>
        /// <param name="data">Data to set</param>
        public void FlagDirtyBug(string data)
        {
            bugs = data;
            FlagDirty("bug");
        }
        /// <summary>
        /// Marks a particlar button as dirty.
        /// </summary>
        /// <param name="data"></param>
        public void FlagDirtyButton(string data)
        {
            // Only the first flag for a name before ClearDirty adds anything. The event carries
            // the value read when it is raised, not the value at flag time.
            if (!DirtyButtons.Contains(data))
            {
                DirtyButtons.Add(data);
                FlagDirty("button");
            }
        }
        /// <summary>
        /// Marks a particlar dropdown as dirty.
        /// </summary>
        /// <param name="data"></param>
        public void FlagDirtyDropdown(string data)
        {
            if (!DirtyDropdowns.Contains(data))
            {
                DirtyDropdowns.Add(data);
                FlagDirty("dropdown");
            }
        }
        /// <summary>
        /// Marks a particlar dropdown list as dirty.
        /// </summary>
        /// <param name="data"></param>
        public void FlagDirtyList(string data)
        {
            if (!DirtyLists.Contains(data))
            {
                DirtyLists.Add(data);
                FlagDirty("list");
            }
        }
        /// <summary>
        /// Marks a particlar message as dirty.
        /// </summary>
        /// <param name="data"></param>
        public void FlagDirtyMessage(string data)
        {
            if (!DirtyMessages.Contains(data))
            {
                DirtyMessages.Add(data);
                FlagDirty("message");
            }
        }
        /// <summary>
        /// Marks a particlar meter as dirty.
        /// </summary>
        /// <param name="data"></param>
        public void FlagDirtyMeter(string data)
        {
            if (!DirtyMeters.Contains(data))
            {
                DirtyMeters.Add(data);
                FlagDirty("meter");
            } 
        }
        /// <summary>
        /// Marks a particlar slider as dirty.
        /// </summary>
        /// <param name="data"></param>
        public void FlagDirtySlider(string data)
        {
            if (!DirtySliders.Contains(data))
            {
                DirtySliders.Add(data);
                FlagDirty("slider");
            }
        }
        /// <summary>
        /// Marks a particlar slider range as dirty.
        /// </summary>
        /// <param name="data"></param>
        public void FlagDirtyRange(string data)
        {
            if (!DirtyRanges.Contains(data))
            {
                DirtyRanges.Add(data);
                FlagDirty("range");
            }
        }
        /// <summary>
        /// Marks a particlar status as dirty.
        /// </summary>
        /// <param name="data"></param>
        public void FlagDirtyStatus(string data)
        {
            if (!DirtyStatuses.Contains(data))
            {
                DirtyStatuses.Add(data);
                FlagDirty("status");
            }
        }
        /// <summary>
        /// Clears the dirty flags.
        /// </summary>
        public void ClearDirty()
        {
            // Every list is cleared together. If only Dirty were cleared, names left in a per-item
            // list would be raised again the next time any item of that category is flagged.
            IsDirty = false;
            Dirty.Clear();
            DirtyButtons.Clear();
            DirtyDropdowns.Clear();
            DirtyLists.Clear();
            DirtyMessages.Clear();
            DirtyMeters.Clear();
            DirtySliders.Clear();
            DirtyRanges.Clear();
            DirtyStatuses.Clear();
        }
       /// <summary>
        /// Gets the serial number of the device.
        /// </summary>
        /// <returns></returns>
        public string GetSerialNumber()
        {
            return serial;
        }
        /// <summary>
        /// Gets the firmware version of the device.
        /// </summary>
        /// <returns></returns>
        public string GetFirmwareVersion()
        {
            return firmware;
        }
        /// <summary>
        /// Gets the bug list data.
        /// </summary>
        /// <returns></returns>
        public string GetBugs()
        {
            return bugs;
        }
        /// <summary>
        /// Gets the help info data.
        /// </summary>
        /// <returns></returns>
        public string GetInfo()
        {
            return info;
        }
        /// <summary>
        /// Gets the faults data.
        /// </summary>
        /// <returns></returns>
        public string GetFaults()
        {
            return faults;
        }
        /// <summary>
        /// Gets a button value from a button name.
        /// </summary>
        /// <param name="name">Name of button</param>
        /// <returns></returns>
        public string GetButton(string name)
        {
            if (button.ContainsKey(name))
            {
                return button[name];
            }
            // A missing button reads as "0".
            return "0";
        }
        /// <summary>
        /// Gets the item value of a dropdown by dropdown name.
        /// </summary>
        /// <param name="name">Name of dropdown</param>
        /// <returns></returns>
        public string GetDropdown(string name)
        {
            if (dropdown.ContainsKey(name))
            {
                return dropdown[name];
            }
            return "";
        }
        /// <summary>
        /// Gets list of comma-delimited values from a dropdown list by dropdown name.
        /// </summary>
        /// <param name="name">Name of dropdown</param>
        /// <returns></returns>
        public string GetList(string name)
        {
            if (list.ContainsKey(name))
            {
                return list[name];
            }
            return "";
        }
        /// <summary>
        /// Gets message data by message name.
        /// </summary>
        /// <param name="name">Name of message</param>
        /// <returns></returns>
        public string GetMessage(string name)
        {
            if (message.ContainsKey(name))
            {
                return message[name];
            }
            return "";
        }
        /// <summary>
        /// Gets data by meter name.
        /// </summary>
        /// <param name="name">Name of meter</param>
        /// <returns></returns>
        public string GetMeter(string name)
        {
            if (meter.ContainsKey(name))
            {
                return meter[name];
            }
            return "";
        }
        /// <summary>
        /// Gets value of slider by name.
        /// </summary>
        /// <param name="name">Name of slider</param>
        /// <returns></returns>
        public string GetSlider(string name)
        {
            if (slider.ContainsKey(name))
            {
                return slider[name];
            }
            return "";
        }
        /// <summary>
        /// Gets list of comma-delimited values from a slider list by slider name.
        /// </summary>
        /// <param name="name">Name of slider</param>
        /// <returns></returns>
        public string GetRange(string name)
        {
            if (range.ContainsKey(name))
            {
                return range[name];
            }
            return "";
        }
        /// <summary>
        /// Gets data by status name.
        /// </summary>
        /// <param name="name">Name of status</param>
        /// <returns></returns>
        public string GetStatus(string name)
        {
            if (status.ContainsKey(name))
            {
                return status[name];
            }
            return "";
        }
        /// <summary>
        /// Gets the number of comma-delimited values in a list.
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        public int GetListCount(string list)
        {
            return CommaSeparatedValues.Count(list);
        }
        /// <summary>
        /// Gets a value from a comma-delimited list by index number.
        /// </summary>
        /// <param name="list">List of comma-delimited values</param>
        /// <param name="key">Index of item to return (zero-based)</param>
        /// <returns></returns>
        public string GetItemByKey(string list, int key)
        {
            string item = CommaSeparatedValues.ElementAt(list, key);
            // A null result is returned as an empty string, so callers never receive null.
            if(item != null) return item;
            return "";
        }
        /// <summary>
        /// Gets the index (key) of an item in a comma-delimited list by the item's name.
        /// </summary>
        /// <param name="list">List of comma-delimited values</param>
        /// <param name="name">Name of item to search for</param>
        /// <returns></returns>
        private int GetKeyByName(string list, string name)
        {
            return CommaSeparatedValues.KeyFrom(list, name);
        }
        /// <summary>
        /// Adds unique items (empty values) from a comma-delimited list to a sorted list.
        /// </summary>
        /// <param name="list">List of comma-delimited values</param>
        /// <param name="addto">Current sorted list</param>
        public void AddItemsToList(string list, SortedList<string, string> addto)
        {
            // Existing keys keep their values; only new names are added with "". For example,
            // "A,B" merged into {A:"1"} gives {A:"1", B:""}.
            for (int i = 0; i < GetListCount(list); i++)
            {
                if (!addto.ContainsKey(GetItemByKey(list, i)))
                {
                    addto.Add(GetItemByKey(list, i), "");
                }
            }
        }
        #endregion
    }
}
