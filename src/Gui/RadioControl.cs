/*
 * Shows an IRadio's state and turns the user's edits back into events. Each ShowRadio call reads
 * the whole state, but a control is written only when the string for its key differs from the one
 * recorded in the shown map. Button, dropdown, slider and message controls are rebuilt only when
 * their name lists change. While ShowRadio runs, the showing flag makes Raise drop every event, so
 * values written by the code are not echoed back as edits. Callers such as a timer must call
 * ShowRadio again to pick up new state.
 */
#region

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

#endregion

namespace IXVALIN.Gui
{
    /// <summary>
    /// Shows one radio's state (name, frequencies, S-meter, statuses, buttons, dropdowns, sliders
    /// and messages) and raises an event when the user changes one of them: FrequencyChanged,
    /// ButtonChanged, ItemChanged (dropdowns), ValueChanged (sliders) and MessageChanged (sent with
    /// Enter), each with ItemDataEventArgs(name, value). It is given the state to show by ShowRadio;
    /// changes it shows itself raise no event.
    /// </summary>
    public class RadioControl : UserControl
    {
        public event ItemDataEventHandler FrequencyChanged;
        public event ItemDataEventHandler ButtonChanged;
        public event ItemDataEventHandler ItemChanged;
        public event ItemDataEventHandler ValueChanged;
        public event ItemDataEventHandler MessageChanged;

        private readonly Label radioName = new Label { AutoSize = true, Font = new Font(FontFamily.GenericSansSerif, 12F, FontStyle.Bold) };
        private readonly NumericUpDown frequency = new NumericUpDown { Name = "frequency", Maximum = 2100000000, Increment = 100, ThousandsSeparator = true, Width = 140 };
        private readonly Label frequencyB = new Label { AutoSize = true };
        private readonly ProgressBarEx smeter = new ProgressBarEx { Name = "smeter", Width = 200, Height = 16, ForeColor = Color.LimeGreen };
        private readonly Label smeterText = new Label { AutoSize = true };
        private readonly Statuses statuses = new Statuses();
        private readonly FlowLayoutPanel buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = true, MaximumSize = new Size(760, 0) };
        private readonly FlowLayoutPanel items = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown };

        // what each name last showed, so only changed values are set and the user's edits stay
        private readonly Dictionary<string, string> shown = new Dictionary<string, string>();
        /// <summary>
        /// True only while ShowRadio runs, in a try/finally; Raise checks it to drop events caused
        /// by values set in code.
        /// </summary>
        private bool showing;

        public RadioControl()
        {
            FlowLayoutPanel top = new FlowLayoutPanel { AutoSize = true };
            top.Controls.Add(radioName);
            top.Controls.Add(frequency);
            top.Controls.Add(frequencyB);
            top.Controls.Add(smeter);
            top.Controls.Add(smeterText);
            top.Controls.Add(statuses);
            FlowLayoutPanel all = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, AutoScroll = true, WrapContents = false };
            all.Controls.Add(top);
            all.Controls.Add(buttons);
            all.Controls.Add(items);
            Controls.Add(all);
            statuses.FlowDirection = FlowDirection.LeftToRight;
            smeter.SetWarning(Color.Yellow, Color.DarkGoldenrod, 128);
            smeter.SetOverload(Color.Red, Color.DarkRed, 200);
            // Sends the value as a whole number string, e.g. 14074000. Values set by ShowRadio
            // also fire ValueChanged, but the showing flag drops them.
            frequency.ValueChanged += (s, e) => Raise(FrequencyChanged, "frequency", ((long)frequency.Value).ToString());
            Size = new Size(780, 420);
        }

        /// <summary>
        /// Shows the radio's present state; call it on the control's thread.
        /// </summary>
        public void ShowRadio(IRadio radio)
        {
            showing = true;
            try
            {
                radioName.Text = radio.GetRadio();
                // Compares the raw frequency string, so the box is written only when the radio's
                // value changes. The value is clamped to 0..Maximum, e.g. a negative reading shows
                // as 0.
                if (Changed("frequency", radio.GetFrequency()))
                    frequency.Value = Math.Max(0, Math.Min(frequency.Maximum, (decimal)Numeric.ToDouble(radio.GetFrequency())));
                frequencyB.Text = "VFO B " + radio.GetFrequencyB();
                string meter = radio.GetSmeter();
                // The meter string is a comma list "text,value,maximum", e.g. "S5,64,255" gives
                // Maximum 255, Value 64 and text S5. Maximum is at least 1 and is set before Value
                // so the value is clamped to the new maximum.
                smeter.Maximum = Math.Max(1, Numeric.ToInt(CommaSeparatedValues.ElementAt(meter, 2)));
                smeter.Value = Math.Max(0, Math.Min(smeter.Maximum, Numeric.ToInt(CommaSeparatedValues.ElementAt(meter, 1))));
                smeterText.Text = CommaSeparatedValues.ElementAt(meter, 0);
                // The lamps are rebuilt only when the list of status names changes. Each lamp's
                // state is then set on every call, with no change check.
                if (Changed("statuses", radio.GetStatuses()))
                    statuses.ParseList(radio.GetStatuses());
                foreach (string name in CommaSeparatedValues.Split(radio.GetStatuses()))
                    statuses.SetItem(name, radio.GetStatus(name));
                ShowButtons(radio);
                ShowItems(radio);
            }
            finally { showing = false; }
        }

        private void ShowButtons(IRadio radio)
        {
            // Joining the name list as one key means adding, removing or reordering a name
            // rebuilds every button.
            if (Changed("buttons", radio.GetButtons()))
            {
                buttons.Controls.Clear();
                foreach (string name in CommaSeparatedValues.Split(radio.GetButtons()))
                {
                    CheckBox button = new CheckBox { Name = "button:" + name, Text = name, Appearance = Appearance.Button, AutoSize = true };
                    string item = name;
                    button.CheckedChanged += (s, e) => Raise(ButtonChanged, item, button.Checked ? "1" : "0");
                    buttons.Controls.Add(button);
                    // Forgets the last value shown for this name, so the loop below sets the new
                    // button's state even when the radio's value is unchanged.
                    shown.Remove("button:" + name);
                }
            }
            // Buttons are found by Name "button:" plus the item name. Setting Checked fires
            // CheckedChanged, which Raise drops while showing.
            foreach (string name in CommaSeparatedValues.Split(radio.GetButtons()))
                if (Changed("button:" + name, radio.GetButton(name)))
                    ((CheckBox)buttons.Controls["button:" + name]).Checked = Numeric.ToBool(radio.GetButton(name));
        }

        private void ShowItems(IRadio radio)
        {
            // The three name lists are joined with "|" into one key, e.g. "MODE|AF,RF|CW". A
            // change to any of them clears and rebuilds every row.
            string names = radio.GetDropdowns() + "|" + radio.GetSliders() + "|" + radio.GetMessages();
            if (Changed("items", names))
            {
                items.Controls.Clear();
                foreach (string name in CommaSeparatedValues.Split(radio.GetDropdowns()))
                {
                    ComboBox box = new ComboBox { Name = "dropdown:" + name, DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };
                    string item = name;
                    // SelectedItem is null when nothing is selected, and Raise drops null values.
                    box.SelectedIndexChanged += (s, e) => Raise(ItemChanged, item, box.SelectedItem as string);
                    AddRow(name, box);
                }
                foreach (string name in CommaSeparatedValues.Split(radio.GetSliders()))
                {
                    TrackBar bar = new TrackBar { Name = "slider:" + name, Width = 240, TickStyle = TickStyle.None };
                    string item = name;
                    bar.ValueChanged += (s, e) => Raise(ValueChanged, item, bar.Value.ToString());
                    AddRow(name, bar);
                }
                foreach (string name in CommaSeparatedValues.Split(radio.GetMessages()))
                {
                    TextBox text = new TextBox { Name = "message:" + name, Width = 300 };
                    string item = name;
                    // Only Enter sends the text; typing alone raises nothing.
                    text.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) Raise(MessageChanged, item, text.Text); };
                    AddRow(name, text);
                }
                // Walks a copy of the keys because the dictionary cannot be changed while it is
                // enumerated. It forgets the list, range and value keys so the new controls are
                // filled by the loops below.
                foreach (string key in new List<string>(shown.Keys))
                    if (key.StartsWith("dropdown:") || key.StartsWith("list:") || key.StartsWith("slider:") || key.StartsWith("range:") || key.StartsWith("message:"))
                        shown.Remove(key);
            }
            foreach (string name in CommaSeparatedValues.Split(radio.GetDropdowns()))
            {
                // The search must be recursive because AddRow places each control inside its own
                // row panel.
                ComboBox box = (ComboBox)items.Controls.Find("dropdown:" + name, true)[0];
                if (Changed("list:" + name, radio.GetList(name)))
                {
                    box.Items.Clear();
                    box.Items.AddRange(CommaSeparatedValues.Split(radio.GetList(name)));
                    // Replacing the items drops the selection, so the dropdown's key is forgotten
                    // and the selection is set again below.
                    shown.Remove("dropdown:" + name);
                }
                if (Changed("dropdown:" + name, radio.GetDropdown(name)))
                    box.SelectedItem = radio.GetDropdown(name);
            }
            foreach (string name in CommaSeparatedValues.Split(radio.GetSliders()))
            {
                TrackBar bar = (TrackBar)items.Controls.Find("slider:" + name, true)[0];
                if (Changed("range:" + name, radio.GetRange(name)))
                {
                    // The range is "min,max". Maximum is kept at least Minimum, and LargeChange is
                    // a tenth of the span, at least 1, e.g. "0,255" gives 25.
                    bar.Minimum = Numeric.ToInt(CommaSeparatedValues.ElementAt(radio.GetRange(name), 0));
                    bar.Maximum = Math.Max(bar.Minimum, Numeric.ToInt(CommaSeparatedValues.ElementAt(radio.GetRange(name), 1)));
                    bar.LargeChange = Math.Max(1, (bar.Maximum - bar.Minimum) / 10);
                    shown.Remove("slider:" + name);
                }
                if (Changed("slider:" + name, radio.GetSlider(name)))
                    bar.Value = Math.Max(bar.Minimum, Math.Min(bar.Maximum, Numeric.ToInt(radio.GetSlider(name))));
            }
            foreach (string name in CommaSeparatedValues.Split(radio.GetMessages()))
                if (Changed("message:" + name, radio.GetMessage(name)))
                    items.Controls.Find("message:" + name, true)[0].Text = radio.GetMessage(name);
        }

        /// <summary>
        /// Adds a row to the items panel: a label of fixed width with the name, then the control,
        /// on one line that does not wrap.
        /// </summary>
        private void AddRow(string name, Control control)
        {
            FlowLayoutPanel row = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            row.Controls.Add(new Label { Text = name, Width = 90, TextAlign = ContentAlignment.MiddleLeft, Height = 24 });
            row.Controls.Add(control);
            items.Controls.Add(row);
        }

        /// <summary>
        /// Records the value and returns true when the key is new or its value differs. The first
        /// call for a key always returns true, which is why forgetting a key forces the next write.
        /// </summary>
        private bool Changed(string key, string value)
        {
            string old;
            if (shown.TryGetValue(key, out old) && old == value) return false;
            shown[key] = value;
            return true;
        }

        /// <summary>
        /// Drops the event while ShowRadio runs, when nothing is subscribed, or when the value is
        /// null.
        /// </summary>
        private void Raise(ItemDataEventHandler handler, string name, string value)
        {
            if (!showing && handler != null && value != null)
                handler(this, new ItemDataEventArgs(name, value));
        }
    }
}
