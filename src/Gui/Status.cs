/*
 * A bordered label that works as one status lamp: setting Checked stores the flag and recolors it,
 * lime green with black text when on and dim gray with silver text when off.
 */
#region

using System.Drawing;
using System.Windows.Forms;

#endregion

namespace IXVALIN.Gui
{
    /// <summary>
    /// One status lamp: its name, lit green while Checked.
    /// </summary>
    public class Status : Label
    {
        private bool isChecked;

        public Status()
        {
            AutoSize = true;
            Padding = new Padding(3, 0, 3, 0);
            Margin = new Padding(2);
            TextAlign = ContentAlignment.MiddleCenter;
            BorderStyle = BorderStyle.FixedSingle;
            // Goes through the setter so a new lamp starts with the off colors.
            Checked = false;
        }

        public string DisplayText
        {
            get { return Text; }
            set { Text = value; }
        }

        public bool Checked
        {
            get { return isChecked; }
            set
            {
                isChecked = value;
                BackColor = value ? Color.LimeGreen : Color.DimGray;
                ForeColor = value ? Color.Black : Color.Silver;
            }
        }
    }
}
