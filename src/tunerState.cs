/*
 * Holds one side of a tuner's state as public fields shared between a Tuner and its driver. It
 * keeps scalar strings for identity and faults, comma-separated name strings, and per-item values
 * in SortedLists keyed by name. Changes are announced by flagging: FlagDirty records a category
 * key once and sets IsDirty, and each per-item flag method records the item name once and flags
 * its category. ClearDirty resets everything after a reader has consumed the batch. None of these
 * methods lock; the public multiThreadLock is what the Tuner monitor takes while it reads and
 * clears.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IXVALIN
{
    public class TunerState : IDisposable
    {
        private bool _disposed;

        /// <summary>
        /// Holds no resources, so the only effect of Dispose is setting _disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this._disposed)
            {
                if (disposing)
                {
                }

                _disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// No method in this class takes this lock. Tuner's monitor thread holds it while it walks
        /// the dirty lists and calls ClearDirty.
        /// </summary>
        public object multiThreadLock = new object();

        /// <summary>
        /// ConnectAndWait in Tuner treats connecting cleared while isConnected is still false as a
        /// failed attempt, so a driver must clear connecting on failure and set isConnected on
        /// success.
        /// </summary>
        public bool connecting = false;
        public bool isConnected = false;

        public string id = "Dummy";
        public string model = "Tuner";
        public string version = "1.0";
        public string firmware = "";
        public string serial = "";
        public string bugs = "";
        public string faults = "";   // Faults and alerts
        public string info = "";

        /// <summary>
        /// These strings hold comma-separated item names. FlagAllDirty splits them to decide which
        /// per-item entries to flag.
        /// </summary>
        public string buttons = "";   // External Only
        public string dropdowns = "";   // External Only
        public string messages = "";   // External Only
        public string meters = "";
        public string sliders = "";   // External Only
        public string statuses = "";

        public SortedList<string, string> button = new SortedList<string, string>();      // buttonName, value
        public SortedList<string, string> dropdown = new SortedList<string, string>();    // dropName, value
        /// <summary>
        /// list uses the same keys as dropdown and holds the comma-separated choices for each
        /// dropdown, which HasDropdownItem searches.
        /// </summary>
        public SortedList<string, string> list = new SortedList<string, string>();        // dropName, values
        public SortedList<string, string> message = new SortedList<string, string>();     // messageName, value
        public SortedList<string, string> meter = new SortedList<string, string>();       // meterName, value (from list)
        public SortedList<string, string> slider = new SortedList<string, string>();      // sliderName, value (from range)
        public SortedList<string, string> range = new SortedList<string, string>();       // sliderName, minimum;maximum;stepsize
        public SortedList<string, string> status = new SortedList<string, string>();      // statusName, value

        // Has Methods
        public bool HasButton(string Name)
        {
            return button.ContainsKey(Name);
        }

        public bool HasDropdown(string Name)
        {
            return dropdown.ContainsKey(Name);
        }

        /// <summary>
        /// A dropdown with no entry in list yields false rather than an exception; otherwise
        /// membership is tested on its choice string through CommaSeparatedValues.
        /// </summary>
        public bool HasDropdownItem(string Name, string Item)
        {
            if (list.ContainsKey(Name))
                return CommaSeparatedValues.Contains(list[Name], Item);
            else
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

        // Flags the elements as dirty
        public void FlagAllDirty(bool extendedData)
        {
            // Marks everything currently held as changed so a reader can replay the whole state,
            // and scalar strings are flagged only when non-empty. extendedData adds the identity
            // fields, the name-string keys, and the list and range entries for each dropdown and
            // slider. Item names come from the comma-separated strings, not from the SortedLists,
            // so an item present only in a SortedList is not flagged.
            if (extendedData)
            {
                if (id.Length > 0)
                    FlagDirty("id");
                if (model.Length > 0)
                    FlagDirty("model");
                if (version.Length > 0)
                    FlagDirty("version");
                if (firmware.Length > 0)
                    FlagDirty("firmware");
                if (serial.Length > 0)
                    FlagDirty("serial");
            }

            // The key for bugs is "bug" and for faults "fault", singular, and readers must match
            // these exact strings.
            if (bugs.Length > 0)
                FlagDirty("bug");
            if (faults.Length > 0)
                FlagDirty("fault");
            if (info.Length > 0)
                FlagDirty("info");

            if (extendedData)
            {
                if (buttons.Length > 0)
                    FlagDirty("buttons");
                if (dropdowns.Length > 0)
                    FlagDirty("dropdowns");
                if (messages.Length > 0)
                    FlagDirty("messages");
                if (meters.Length > 0)
                    FlagDirty("meters");
                if (sliders.Length > 0)
                    FlagDirty("sliders");
                if (statuses.Length > 0)
                    FlagDirty("statuses");
            }

            foreach (string button in CommaSeparatedValues.Split(buttons))
            {
                FlagDirtyButton(button);
            }

            foreach (string drop in CommaSeparatedValues.Split(dropdowns))
            {
                if (extendedData)
                    FlagDirtyList(drop);

                FlagDirtyDropdown(drop);
            }

            foreach (string msg in CommaSeparatedValues.Split(messages))
            {
                FlagDirtyMessage(msg);
            }

            foreach (string mtr in CommaSeparatedValues.Split(meters))
            {
                FlagDirtyMeter(mtr);
            }

            foreach (string sli in CommaSeparatedValues.Split(sliders))
            {
                if (extendedData)
                    FlagDirtyRange(sli);

                FlagDirtySlider(sli);
            }

            foreach (string stat in CommaSeparatedValues.Split(statuses))
            {
                FlagDirtyStatus(stat);
            }
        }

        // Dirty States
        public bool IsDirty = false;
        /// <summary>
        /// IsDirty is set by every flag method and cleared only by ClearDirty. Dirty holds category
        /// keys and the lists below hold item names per category; each list holds any value at most
        /// once.
        /// </summary>
        public List<string> Dirty = new List<string>();
        public List<string> DirtyButtons = new List<string>();
        public List<string> DirtyDropdowns = new List<string>();
        public List<string> DirtyLists = new List<string>();
        public List<string> DirtyMessages = new List<string>();
        public List<string> DirtyMeters = new List<string>();
        public List<string> DirtySliders = new List<string>();
        public List<string> DirtyRanges = new List<string>();
        public List<string> DirtyStatuses = new List<string>();

        // there are no events, so we track changes with getters
        public void FlagDirty(string data)
        {
            // IsDirty is set even when the key is already listed, while Contains keeps each key
            // once. Flagging ten buttons still leaves a single "button" entry.
            IsDirty = true;
            if (!Dirty.Contains(data))
            {
                Dirty.Add(data);
            }
        }

        public void FlagDirtyFault(string data)
        {
            // The fault text is stored before flagging, so a reader handling "fault" sees the new
            // string.
            faults = data;
            FlagDirty("fault");
        }

        public void FlagDirtyButton(string data)
        {
            // Calling FlagDirtyButton("A") twice and then FlagDirtyButton("B") leaves DirtyButtons
            // as A, B and Dirty with one "button". The category is flagged only when a new name is
            // added, and the other per-item flag methods below follow the same rule with their own
            // list and key.
            if (!DirtyButtons.Contains(data))
            {
                DirtyButtons.Add(data);
                FlagDirty("button");
            }
        }

        public void FlagDirtyDropdown(string data)
        {
            if (!DirtyDropdowns.Contains(data))
            {
                DirtyDropdowns.Add(data);
                FlagDirty("dropdown");
            }
        }

        public void FlagDirtyList(string data)
        {
            if (!DirtyLists.Contains(data))
            {
                DirtyLists.Add(data);
                FlagDirty("list");
            }
        }

        public void FlagDirtyMessage(string data)
        {
            if (!DirtyMessages.Contains(data))
            {
                DirtyMessages.Add(data);
                FlagDirty("message");
            }
        }

        public void FlagDirtyMeter(string data)
        {
            if (!DirtyMeters.Contains(data))
            {
                DirtyMeters.Add(data);
                FlagDirty("meter");
            }
        }

        public void FlagDirtySlider(string data)
        {
            if (!DirtySliders.Contains(data))
            {
                DirtySliders.Add(data);
                FlagDirty("slider");
            }
        }

        public void FlagDirtyRange(string data)
        {
            if (!DirtyRanges.Contains(data))
            {
                DirtyRanges.Add(data);
                FlagDirty("range");
            }
        }

        public void FlagDirtyStatus(string data)
        {
            if (!DirtyStatuses.Contains(data))
            {
                DirtyStatuses.Add(data);
                FlagDirty("status");
            }
        }

        public void ClearDirty()
        {
            // Every list is emptied together, including categories no reader acted on.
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

        // Getters
        public string GetFirmwareVersion()
        {
            return firmware;
        }

        public string GetSerialNumber()
        {
            return serial;
        }

        public string GetBugs()
        {
            return bugs;
        }

        public string GetInfo()
        {
            return info;
        }

        public string GetFaults() // Faults and Alerts
        {
            return faults;
        }

        public string GetButton(string name)
        {
            // An unknown button name reads as "0", unlike every other item getter here, which
            // return "".
            if (button.ContainsKey(name))
            {
                return button[name];
            }

            return "0";
        }

        public string GetDropdown(string name)
        {
            if (dropdown.ContainsKey(name))
            {
                return dropdown[name];
            }

            return "";
        }

        public string GetList(string name)
        {
            if (list.ContainsKey(name))
            {
                return list[name];
            }

            return "";
        }

        public string GetMessage(string name)
        {
            if (message.ContainsKey(name))
            {
                return message[name];
            }

            return "";
        }

        public string GetMeter(string name)
        {
            if (meter.ContainsKey(name))
            {
                return meter[name];
            }

            return "";
        }

        public string GetSlider(string name)
        {
            if (slider.ContainsKey(name))
            {
                return slider[name];
            }

            return "";
        }

        public string GetRange(string name)
        {
            if (range.ContainsKey(name))
            {
                return range[name];
            }

            return "";
        }

        public string GetStatus(string name)
        {
            if (status.ContainsKey(name))
            {
                return status[name];
            }

            return "";
        }

        // Csv utility methods to avoid always having to use csv
        // utils
        public int GetListCount(string list)
        {
            // The parameter named list is a comma-separated string and hides the list field in
            // this method and in the ones below that take it.
            return CommaSeparatedValues.Count(list);
        }

        public string GetItemByKey(string list, int key)
        {
            string value = CommaSeparatedValues.ElementAt(list, key);

            // A null from ElementAt becomes an empty string, so callers never receive null.
            if (value != null)
                return value;

            return "";
        }

        private int GetKeyByName(string list, string name)
        {
            return CommaSeparatedValues.KeyFrom(list, name);
        }

        /// <summary>
        /// Adds each name from the comma-separated string as a key with an empty value. Names
        /// already present are skipped, so their existing values are kept. GetListCount and
        /// GetItemByKey are evaluated again on every pass.
        /// </summary>
        public void AddItemsToList(string list, SortedList<string, string> addto)
        {
            for (int i = 0; i < GetListCount(list); i++)
            {
                if (!addto.ContainsKey(GetItemByKey(list, i)))
                {
                    addto.Add(GetItemByKey(list, i), "");
                }
            }
        }
    }
}
