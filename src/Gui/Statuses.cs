/*
 * A user control that builds one Status child per entry of a comma-separated list, each tagged and
 * labelled with that entry, then sets their checked states by name. ParseList must run first,
 * since SetItem looks up children by their Tag among whatever ParseList last created.
 */
#region

using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

#endregion

namespace IXVALIN.Gui
{
    public class Statuses : UserControl
    {
        private IContainer components = null;

        public Statuses()
        {
            InitializeComponent();
            // Defaults new items to dock right; the property is read only inside ParseList, so a
            // later change affects the next parse only.
            FlowDirection = FlowDirection.RightToLeft;
        }

        [Browsable(false)]
        public new FlowDirection FlowDirection { get; set; }

        public void ParseList(string csvList)
        {
            Controls.Clear();

            var list = CommaSeparatedValues.Split(csvList);
            for (var i = 0; i < list.Length; i++)
            {
                var control = new Status();
                control.Tag = list[i];
                control.DisplayText = list[i];
                control.Checked = false;

                switch (FlowDirection)
                {
                    case FlowDirection.LeftToRight:
                        control.Dock = DockStyle.Left;
                        break;
                    case FlowDirection.RightToLeft:
                        control.Dock = DockStyle.Right;
                        break;
                    case FlowDirection.TopDown:
                        control.Dock = DockStyle.Top;
                        break;
                    case FlowDirection.BottomUp:
                        control.Dock = DockStyle.Bottom;
                        break;
                }

                Controls.Add(control);
                // Moving each new control to the front of the z-order makes earlier items dock
                // first, so they stay nearest the dock edge and the items keep list order.
                control.BringToFront();
            }
            Invalidate();
        }

        public void SetItem(string name, string data)
        {
            var control = GetControlByName(name) as Status;
            // A name with no matching item is ignored.
            if (control != null) control.Checked = Numeric.ToBool(data);
        }

        private Control GetControlByName(string name)
        {
            foreach (Control control in Controls)
            {
                // The comparison is exact and case-sensitive, and with duplicate entries the first
                // match is returned.
                if (control.Tag.ToString() == name)
                    return control;
            }
            return null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            SuspendLayout();
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            AutoScroll = true;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            MinimumSize = new Size(50, 20);
            Name = "Statuses";
            Size = new Size(50, 20);
            ResumeLayout(false);
        }
    }
}
