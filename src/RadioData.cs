/*
 * Holds the shared state of one radio link in public volatile fields: connection flags, login
 * data, radio identity, and comma-separated name lists with per-name values for buttons,
 * dropdowns, sliders, messages and statuses. Changes are announced through dirty sets. Every Flag
 * method records a name under dirtyLock and sets IsDirty. The GetDirty methods return copies of
 * those sets, and ClearDirty resets all of them together with the message texts. Lock and Unlock
 * expose the same monitor, so a caller can hold it across several calls. Helpers map names to
 * positions in the comma-separated lists through CommaSeparatedValues and turn labelled slider
 * values into raw integers using an offset code.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace IXVALIN
{
    public class RadioData
    {
        /// <summary>
        /// Each of these five texts grows by ". "-joined appends in its Flag method and is emptied
        /// only by ClearDirty within this class.
        /// </summary>
        public volatile string error = "";
        public volatile string warning = "";
        public volatile string info = "";
        public volatile string infoToClients = "";
        public volatile string infoToLastTuner = "";

        public string remtCodes = "";
        public string termCodes = "";

        public string stringToComPort = "";

        public volatile string[] RXFreqs = new string[] { "10000-2100000000" };
        public volatile string[] TXFreqs = new string[] { "10000-2100000000" };

        /// <summary>
        /// Set by FlagDirty and cleared in this class by ClearDirty. IsDirtyBusy reads it without
        /// taking the lock.
        /// </summary>
        public volatile bool IsDirty = false;
        private object dirtyLock = new object();
        /// <summary>
        /// volatile covers only the list references. The list contents are guarded by dirtyLock,
        /// which every method here takes before touching them.
        /// </summary>
        private volatile List<string> Dirty = new List<string>();
        private volatile List<string> DirtyButtons = new List<string>();
        private volatile List<string> DirtyDropdowns = new List<string>();
        private volatile List<string> DirtyLists = new List<string>();
        private volatile List<string> DirtySliders = new List<string>();
        private volatile List<string> DirtyRanges = new List<string>();
        private volatile List<string> DirtyMessages = new List<string>();
        private volatile List<string> DirtyStatuses = new List<string>();

        /// <summary>
        /// Polls IsDirty with a one-millisecond sleep between reads. Returns false as soon as a
        /// read finds the flag clear, and true once the flag is still set on the 1001st read, which
        /// comes after 1000 sleeps, so roughly a second or more.
        /// </summary>
        public bool IsDirtyBusy
        {
            get
            {
                int tries = 0;
                bool x = IsDirty;
                while (x)
                {
                    tries++;
                    x = IsDirty;
                    if (tries > 1000)
                        return true;
                    else
                        if (!x)
                            return false;
                    Thread.Sleep(1);
                };

                return false;
            }
        }

        /// <summary>
        /// Returns a copy taken under the lock, so the caller can enumerate it while other threads
        /// keep flagging. The other GetDirty methods work the same way.
        /// </summary>
        public List<string> GetDirty()
        {
            lock (dirtyLock)
            {
                return new List<string>(Dirty);
            }
        }
        
        public List<string> GetDirtyButtons()
        {
            lock (dirtyLock)
            {
                return new List<string>(DirtyButtons);
            }
        }

        public List<string> GetDirtyDropdowns()
        {
            lock (dirtyLock)
            {
                return new List<string>(DirtyDropdowns);
            }
        }

        public List<string> GetDirtySliders()
        {
            lock (dirtyLock)
            {
                return new List<string>(DirtySliders);
            }
        }

        public List<string> GetDirtyLists()
        {
            lock (dirtyLock)
            {
                return new List<string>(DirtyLists);
            }
        }

        public List<string> GetDirtyRanges()
        {
            lock (dirtyLock)
            {
                return new List<string>(DirtyRanges);
            }
        }

        public List<string> GetDirtyMessages()
        {
            lock (dirtyLock)
            {
                return new List<string>(DirtyMessages);
            }
        }

        public List<string> GetDirtyStatuses()
        {
            lock (dirtyLock)
            {
                return new List<string>(DirtyStatuses);
            }
        }

        public void Lock()
        {
            // Takes the same monitor as the lock statements. Because Monitor is re-entrant, the
            // holding thread can still call the Flag and Get methods. Each Lock needs a matching
            // Unlock on the same thread, or Monitor.Exit throws SynchronizationLockException.
            Monitor.Enter(dirtyLock);
        }

        public void Unlock()
        {
            Monitor.Exit(dirtyLock);
        }


        //------------------------
        // Clear all members
        //------------------------
        public void ClearDirty()
        {
            // The message texts are cleared in the same locked step as the sets, so a message and
            // its dirty name are always dropped together.
            lock (dirtyLock)
            {
                IsDirty = false;
                Dirty.Clear();
                DirtyButtons.Clear();
                DirtyDropdowns.Clear();
                DirtySliders.Clear();
                DirtyRanges.Clear();
                DirtyLists.Clear();
                DirtyMessages.Clear();
                DirtyStatuses.Clear();
                error = "";
                warning = "";
                info = "";
                infoToClients = "";
                infoToLastTuner = "";
            }
        }

        //------------------------
        // Errors keep flagging (Append errors)
        //------------------------
        public void FlagError(string mesg)
        {
            lock (dirtyLock)
            {
                // Appends are joined with ". ", so "A" followed by "B" gives "A. B". The lock
                // keeps the read-modify-write of the string from losing text when several threads
                // report at once.
                if (error.Length > 0)
                {
                    error += ". ";
                }
                error += mesg;
                FlagDirty("error");
            }
        }

        //------------------------
        // Warnings keep flagging (Append warnings)
        //------------------------
        public void FlagWarning(string mesg)
        {
            lock (dirtyLock)
            {
                if (warning.Length > 0)
                {
                    warning += ". ";
                }
                warning += mesg;
                FlagDirty("warning");
            }
        }

        //------------------------
        // Info keep flagging (Append info)
        //------------------------
        public void FlagInfo(string mesg)
        {
            lock (dirtyLock)
            {
                if (info.Length > 0)
                {
                    info += ". ";
                }
                info += mesg;
                FlagDirty("info");
            }
        }

        //------------------------
        // Info to clients keep flagging (Append info)
        //------------------------
        public void FlagInfoToClients(string mesg)
        {
            lock (dirtyLock)
            {
                if (infoToClients.Length > 0)
                {
                    infoToClients += ". ";
                }
                infoToClients += mesg;
                // The name placed in Dirty matches the field's name, so a reader of GetDirty knows
                // which text to take.
                FlagDirty("infoToClients");
            }
        }

        //------------------------
        // Info to last tuner (broadcast) keep flagging (Append info)
        //------------------------
        public void FlagInfoToLastTuner(string mesg)
        {
            lock (dirtyLock)
            {
                if (infoToLastTuner.Length > 0)
                {
                    infoToLastTuner += ". ";
                }
                infoToLastTuner += mesg;
                FlagDirty("infoToLastTuner");
            }
        }

        //------------------------
        // Dirty general
        //------------------------
        public void FlagDirty(string data)
        {
            lock (dirtyLock)
            {
                // Works as a set: a name already present is not added again. The lock is
                // re-entered here when another Flag method calls this one.
                if (!Dirty.Contains(data))
                    Dirty.Add(data);
                IsDirty = true;
            }
        }

        //------------------------
        // Dirty buttons
        //------------------------
        public void FlagDirtyButton(string data)
        {
            lock (dirtyLock)
            {
                // The item name goes into the category list, and the category "button" goes into
                // Dirty. GetDirty therefore shows that some button changed, and GetDirtyButtons
                // shows which one. The other category Flag methods below follow the same scheme.
                if (!DirtyButtons.Contains(data))
                    DirtyButtons.Add(data);
                FlagDirty("button");
            }
        }

        //------------------------
        // Dirty dropdowns
        //------------------------
        public void FlagDirtyDropdown(string data)
        {
            lock (dirtyLock)
            {
                if (!DirtyDropdowns.Contains(data))
                    DirtyDropdowns.Add(data);
                FlagDirty("dropdown");
            }
        }

        //------------------------
        // Dirty sliders
        //------------------------
        public void FlagDirtySlider(string data)
        {
            lock (dirtyLock)
            {
                if (!DirtySliders.Contains(data))
                    DirtySliders.Add(data);
                FlagDirty("slider");
            }
        }

        //------------------------
        // Dirty lists
        //------------------------
        public void FlagDirtyList(string data)
        {
            lock (dirtyLock)
            {
                if (!DirtyLists.Contains(data))
                    DirtyLists.Add(data);
                FlagDirty("list");
            }
        }

        //------------------------
        // Dirty Ranges
        //------------------------
        public void FlagDirtyRange(string data)
        {
            lock (dirtyLock)
            {
                if (!DirtyRanges.Contains(data))
                    DirtyRanges.Add(data);
                FlagDirty("range");
            }
        }

        //------------------------
        // Dirty messages
        //------------------------
        public void FlagDirtyMessage(string data)
        {
            lock (dirtyLock)
            {
                if (!DirtyMessages.Contains(data))
                    DirtyMessages.Add(data);
                FlagDirty("message");
            }
        }

        //------------------------
        // Dirty statuses
        //------------------------
        public void FlagDirtyStatus(string data)
        {
            lock (dirtyLock)
            {
                if (!DirtyStatuses.Contains(data))
                    DirtyStatuses.Add(data);
                FlagDirty("status");
            }
        }

        public volatile bool connect = false;
        public volatile bool close = false;
        public volatile bool isConnected = false;

        public volatile bool login = false;
        public volatile string user = "";
        public volatile string pass = "";
        public volatile string auth = "";

        public volatile string id = "";
        public volatile string version = "";
        public volatile string context = "";

        public volatile string radio = "";
        public volatile string radios = "";
        public volatile string vfos = "";
        public volatile string frequency = "";
        public volatile string frequencyB = "";
        public volatile string band = "";
        public volatile string smeter = "";
        public volatile string smeterB = "";
        public volatile string buttons = "";
        public volatile string dropdowns = "";
        public volatile string sliders = "";
        public volatile string messages = "";
        public volatile string statuses = "";

        public volatile string tx_related_buttons = "";
        public volatile string tx_related_dropdowns = "";
        public volatile string tx_related_sliders = "";
        public volatile string tx_related_messages = "";
        public volatile string tx_related_statuses = "";

        /// <summary>
        /// Keyed by item name with the current value as text. The list and range tables are keyed
        /// by dropdown or slider name and hold comma-separated text that is read through
        /// CommaSeparatedValues.
        /// </summary>
        public volatile SortedList<string, string> button = new SortedList<string, string>();
        public volatile SortedList<string, string> dropdown = new SortedList<string, string>();
        public volatile SortedList<string, string> list = new SortedList<string, string>();
        public volatile SortedList<string, string> slider = new SortedList<string, string>();
        public volatile SortedList<string, string> range = new SortedList<string, string>();
        public volatile SortedList<string, string> message = new SortedList<string, string>();
        public volatile SortedList<string, bool> messageClearOnDirty = new SortedList<string, bool>();
        public volatile SortedList<string, string> status = new SortedList<string, string>();

        public bool HasButton(string Name) { return button.ContainsKey(Name); }

        public bool HasDropdown(string Name) { return dropdown.ContainsKey(Name); }
        public bool HasDropdownList(string Name) { return list.ContainsKey(Name); }
        /// <summary>
        /// Returns false when the dropdown or its list entry is missing.
        /// </summary>
        public bool HasDropdownItem(string Dropdown, string Name)
        {
            if (HasDropdown(Dropdown) && HasDropdownList(Dropdown))
                return CommaSeparatedValues.Contains(list[Dropdown], Name);
            return false;
        }

        public bool HasSlider(string Name) { return slider.ContainsKey(Name); }

        public bool HasSliderRange(string Name) { return range.ContainsKey(Name); }
        /// <summary>
        /// The range text holds the low bound in element 0, the high bound in element 1, and in
        /// element 2 an offset code with an optional label. The value is converted to raw form
        /// first and then tested inclusively. With range "0,255,A10 dB", the value "20 dB" becomes
        /// 10, so the result is true.
        /// </summary>
        public bool HasSliderValue(string Slider, string Value)
        {
            if (HasSliderRange(Slider))
            {
                int val = GetSliderRawValue(Slider, Value);
                int lo = Numeric.ToInt(CommaSeparatedValues.ElementAt(range[Slider], 0));
                int hi = Numeric.ToInt(CommaSeparatedValues.ElementAt(range[Slider], 1));
                return ((val >= lo) && (val <= hi));
            }
            return false;
        }

        public int GetSliderRawValue(string Slider, string Value)
        {
            if (HasSliderRange(Slider))
            {
                // Element 2 is split on a space into an offset code such as "A10" and an optional
                // label such as "dB".
                string[] temp = CommaSeparatedValues.ElementAt(range[Slider], 2).Split(' ');
                string offset = temp[0];
                string label = "";
                if (temp.Length > 1)
                    label = temp[1];
                // No label or no split same as no offset
                if (Value.Split(' ').Length <= 1) return Numeric.ToInt(Value);

                // Not a number with label return as is
                if (label.Length == 0 || !Value.ToLower().Contains(label.ToLower())) return Numeric.ToInt(Value);

                // The label is removed without regard to case: "20 DB" becomes "20" and then 20.0.
                double inVal = Numeric.ToDouble(Value.ToLower().Replace(label.ToLower(),"").TrimEnd(' '));
                int d;
                // A subtracts, S adds, D multiplies and M divides by the number after the letter,
                // and an M divisor of 0 gives 0. Any other first letter falls out of the switch
                // and returns 0. Convert.ToInt32 rounds halves to even, so with code D1 the value
                // "2.5 x" gives 2, and with code M3 the value "10 x" gives 3.
                switch (offset[0])
                {
                    case 'A':
                        d = Numeric.ToInt(offset.TrimStart('A'));
                        return (Convert.ToInt32(inVal) - d);
                    case 'S':
                        d = Numeric.ToInt(offset.TrimStart('S'));
                        return (Convert.ToInt32(inVal) + d);
                    case 'D':
                        d = Numeric.ToInt(offset.TrimStart('D'));
                        return Convert.ToInt32(inVal * Convert.ToDouble(d));
                    case 'M':
                        d = Numeric.ToInt(offset.TrimStart('M'));
                        if (d != 0)
                            return Convert.ToInt32(inVal / Convert.ToDouble(d));
                        else
                            return 0;
                }
            }
            return 0;
        }

        public bool HasMessage(string Name) { return message.ContainsKey(Name); }
        /// <summary>
        /// An unknown name gives false.
        /// </summary>
        public bool ClearMessageOnDirty(string Name) { if (messageClearOnDirty.ContainsKey(Name)) return messageClearOnDirty[Name]; else return false; }

        public bool HasStatus(string Name) { return status.ContainsKey(Name); }

        //------------------------
        // Get name by key
        //------------------------
        public string GetButtonByKey(int key) { return GetItemByKey(buttons, key); }
        public int GetKeyByButton(string name) { return GetKeyByName(buttons, name); }

        public string GetDropdownByKey(int key) { return GetItemByKey(dropdowns, key); }
        public int GetKeyByDropdown(string name) { return GetKeyByName(dropdowns, name); }

        /// <summary>
        /// Returns the item's position within that dropdown's list. A dropdown with no list gives
        /// 0, the same as the first item, and -1 comes only from an exception during the lookup.
        /// </summary>
        public int GetKeyByDropdownList(string dpdw, string name)
        {
            try
            {
                if (list.ContainsKey(dpdw))
                {
                    return GetKeyByName(list[dpdw], name);
                }
            }
            catch (Exception)
            {
                return -1;
            }
            return 0;
        }

        public string GetSliderByKey(int key) { return GetItemByKey(sliders, key); }
        public int GetKeyBySlider(string name) { return GetKeyByName(sliders, name); }

        /// <summary>
        /// Same rules as GetKeyByDropdownList, applied to a slider's range text.
        /// </summary>
        public int GetKeyBySliderRange(string sldr, string name)
        {
            try
            {
                if (range.ContainsKey(sldr))
                {
                    return GetKeyByName(range[sldr], name);
                }
            }
            catch (Exception)
            {
                return -1;
            }
            return 0;
        }

        public string GetMessageByKey(int key) { return GetItemByKey(messages, key); }
        public int GetKeyByMessage(string name) { return GetKeyByName(messages, name); }

        public string GetStatusByKey(int key) { return GetItemByKey(statuses, key); }
        public int GetKeyByStatus(string name) { return GetKeyByName(statuses, name); }

        public int GetListCount(string list)
        {
            return CommaSeparatedValues.Count(list);
        }

        public string GetItemByKey(string list, int key)
        {
            // A null element is returned as "", so callers always get a string.
            string x = CommaSeparatedValues.ElementAt(list, key);
            if (x != null)
                return x;
            return "";
        }

        private int GetKeyByName(string list, string name)
        {
            return CommaSeparatedValues.KeyFrom(list, name);
        }

        /// <summary>
        /// Adds each name from the comma-separated list with an empty value. Names that are already
        /// keys keep their current values, and a name repeated in the list is added once.
        /// </summary>
        public void AddItemsToList(string list, SortedList<string, string> addto)
        {
            for (int i = 0; i < GetListCount(list); i++)
            {
                if (!addto.ContainsKey(GetItemByKey(list,i)))
                {
                    addto.Add(GetItemByKey(list,i), "");
                }
            }
        }

        public string GetSliderOffset(string name)
        {
            if (range.ContainsKey(name))
            {
                // Returns the whole code including its letter, such as "A10", and "0" when the
                // slider has no range.
                string[] temp = CommaSeparatedValues.ElementAt(range[name], 2).Split(' ');
                string offset = temp[0];
                return offset;
            }
            return "0";
        }

        public string GetSliderLabelValue(string name)
        {
            if (range.ContainsKey(name))
            {
                // Only the second space-separated word is the label: code "A10 dB" gives "dB".
                if (CommaSeparatedValues.ElementAt(range[name], 2).Split(' ').Length > 1)
                    return CommaSeparatedValues.ElementAt(range[name], 2).Split(' ')[1];
            }
            return "";
        }

        public double GetSliderOffsetValue(string name)
        {
            if (range.ContainsKey(name))
            {
                string[] temp = CommaSeparatedValues.ElementAt(range[name], 2).Split(' ');
                string offset = temp[0];
                // Drops the code letter, so "A10" gives 10. A non-numeric remainder or a slider
                // with no range gives 0.
                if (Numeric.IsNumeric(offset.Substring(1)))
                    return Numeric.ToDouble(offset.Substring(1));
            }
            return 0;
        }

        public string GetSliderValueFromOffset(string name, string value)
        {
            // Returns the raw value from GetSliderRawValue as text: with code "A10 dB", the value
            // "20 dB" gives "10".
            return GetSliderRawValue(name, value).ToString();
        }

    }

}
