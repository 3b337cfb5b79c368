/*
 * Draws a horizontal progress bar that switches to warning and overload colours past set
 * thresholds. The constructor turns on user painting, so both paint handlers below do all the
 * drawing. OnPaintBackground draws only the empty track while Value is at or below Minimum, and
 * otherwise hands off to OnPaint. OnPaint draws into an offscreen bitmap in this order: the track,
 * a gradient bar, the warning segment, then the overload segment, and copies the bitmap to the
 * screen at the end. The Set methods only store colours and thresholds, which are used on the next
 * repaint.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;


namespace IXVALIN.Gui
{
    public class ProgressBarEx : ProgressBar
    {
        /// <summary>
        /// When true, the overload gradient covers the whole bar from the left edge instead of only
        /// the part past minOverload.
        /// </summary>
        private bool fillOnOverload = false;
        /// <summary>
        /// A threshold of 0 turns the overload segment off, because OnPaint only checks it when it
        /// is above 0.
        /// </summary>
        private int minOverload = 0;
        /// <summary>
        /// Element 0 is the top colour and element 1 the bottom colour of the vertical gradient.
        /// </summary>
        private Color[] colorOverload = new Color[] { Color.Red, Color.DarkRed };
        /// <summary>
        /// A threshold of 0 turns the warning segment off, the same way as minOverload.
        /// </summary>
        private int minWarning = 0;
        private Color[] colorWarning = new Color[] { Color.Yellow, Color.DarkGoldenrod };

        public ProgressBarEx()
        {
            // Without UserPaint the native control draws itself, and the overrides below would not
            // run.
            this.SetStyle(ControlStyles.UserPaint, true);
        }

        public void SetOverloadMode(bool fillBar)
        {
            fillOnOverload = fillBar;
        }

        public void SetOverload(Color top, Color bottom, int minValue)
        {
            colorOverload = new Color[] { top, bottom };
            minOverload = minValue;
        }

        public void SetWarning(Color top, Color bottom, int minValue)
        {
            colorWarning = new Color[] { top, bottom };
            minWarning = minValue;
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // An empty bar needs only the track. Any other value is drawn in full here, so the
            // background pass already shows the bar.
            if (Value <= Minimum)
            {
                using (Image offscreenImage = new Bitmap(this.Width, this.Height))
                {
                    using (Graphics offscreen = Graphics.FromImage(offscreenImage))
                    {
                        Rectangle rect = new Rectangle(0, 0, this.Width, this.Height);
                        if (ProgressBarRenderer.IsSupported)
                        {
                            ProgressBarRenderer.DrawHorizontalBar(offscreen, rect);
                        }
                        else
                        {
                            offscreen.FillRectangle(SystemBrushes.ControlDarkDark, 0, 0, this.Width, this.Height);
                            // The inner fill leaves a one-pixel dark border, and its size is kept
                            // at 1 or more so a tiny control still gets a valid rectangle.
                            offscreen.FillRectangle(SystemBrushes.ControlLight, 1, 1, (this.Width - 2 >  0) ? this.Width - 2 : 1, (this.Height - 2 > 0) ? this.Height - 2 : 1);
                        }
                        e.Graphics.DrawImage(offscreenImage, 0, 0);
                    }
                }
            }
            else
            {
                this.OnPaint(e);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Everything is drawn offscreen first and copied in one call, so a partly drawn bar
            // does not flicker on screen.
            using (Image offscreenImage = new Bitmap(this.Width, this.Height))
            {
                using (Graphics offscreen = Graphics.FromImage(offscreenImage))
                {
                    Rectangle rectBar = new Rectangle(0, 0, this.Width, this.Height);
                    Rectangle rectWarn = new Rectangle(0, 0, this.Width, this.Height);
                    Rectangle rectOver = new Rectangle(0, 0, this.Width, this.Height);

                    // The main bar fades from BackColor at the top to ForeColor at the bottom.
                    var brushBar = new LinearGradientBrush(rectBar, BackColor, ForeColor, LinearGradientMode.Vertical);
                    var brushWarn = new LinearGradientBrush(rectWarn, colorWarning[0], colorWarning[1], LinearGradientMode.Vertical);
                    var brushOver = new LinearGradientBrush(rectOver, colorOverload[0], colorOverload[1], LinearGradientMode.Vertical);

                    if (ProgressBarRenderer.IsSupported)
                    {
                        ProgressBarRenderer.DrawHorizontalBar(offscreen, rectBar);
                    }
                    else
                    {
                        offscreen.FillRectangle(SystemBrushes.ControlDarkDark, 0, 0, this.Width, this.Height);
                        offscreen.FillRectangle(SystemBrushes.ControlLight, 1, 1, (this.Width - 2 > 0) ? this.Width - 2 : 1, (this.Height - 2 > 0) ? this.Height - 2 : 1);
                    }

                    // Shrinking by 2 on each side keeps the fills inside the track's border.
                    rectBar.Inflate(new Size(-2, -2));
                    rectWarn.Inflate(new Size(-2, -2));
                    rectOver.Inflate(new Size(-2, -2));

                    rectWarn.Width = 0;
                    rectOver.Width = 0;

                    // The bar takes the same share of the width as Value does of Maximum, minus 4
                    // for the borders, and never goes below 0. Example: Width 204, Value 50,
                    // Maximum 100 gives 102 - 4 = 98.
                    rectBar.Width = (int)(this.Width * ((double)this.Value / (double)this.Maximum)) - 4 > 0 ? 
                        (int)(this.Width * ((double)this.Value / (double)this.Maximum)) - 4 : 0;

                    int offsetWarn = 0;
                    int offsetOver = 0;

                    // A disabled control, an empty bar or an out-of-range Value leaves only the
                    // track.
                    if (this.Enabled && rectBar.Width > 0 && this.Value >= this.Minimum && this.Value <= this.Maximum)
                    {
                        if (minWarning > 0 && Value > minWarning)
                        {
                            // offsetWarn is where the threshold falls on the bar. Example: Width
                            // 204, minWarning 60, Maximum 100 gives 122. With Value 80 the warning
                            // width is (204 - 122 + 2) * 20/40 - 4 = 38, and it is never less than
                            // 1.
                            offsetWarn = (int)((double)this.Width * (double)minWarning / Maximum);
                            rectWarn.Width = (int)((this.Width - offsetWarn + 2) * ((double)(Value - minWarning) / (double)(Maximum - minWarning))) - 4 > 0 ?
                                (int)((this.Width - offsetWarn + 2) * ((double)(Value - minWarning) / (double)(Maximum - minWarning))) - 4 : 1;
                        }
                        if (minOverload > 0 && Value > minOverload)
                        {
                            offsetOver = (int)((double)this.Width * (double)minOverload / Maximum);
                            if (rectWarn.Width > 0)
                                rectWarn.Width = offsetOver - offsetWarn;
                            if (fillOnOverload)
                                rectOver.Width = (int)(this.Width * ((double)this.Value / (double)this.Maximum));
                            else
                                rectOver.Width = (int)((this.Width - offsetOver + 2) * ((double)(Value - minOverload) / (double)(Maximum - minOverload))) - 4 > 0 ?
                                    (int)((this.Width - offsetOver + 2) * ((double)(Value - minOverload) / (double)(Maximum - minOverload))) - 4 : 1;
                        }

                        // Each later fill paints over the earlier ones, so overload covers
                        // warning, and warning covers the base bar.
                        offscreen.FillRectangle(brushBar, 2, 2, rectBar.Width, rectBar.Height);

                        if (rectWarn.Width > 0)
                        {
                            // Segments start one pixel past their threshold offset plus the
                            // border, and are drawn one pixel wider than their computed width.
                            offscreen.FillRectangle(brushWarn, offsetWarn + 2 + 1, 2, rectWarn.Width + 1, rectWarn.Height);
                        }
                        if (rectOver.Width > 0)
                        {
                            if (fillOnOverload) offscreen.FillRectangle(brushOver, 2, 2, rectOver.Width, rectOver.Height);//Added to allow pb bar to change color instead of stopping at max
                            else offscreen.FillRectangle(brushOver, offsetOver + 2 + 1, 2, rectOver.Width + 1, rectOver.Height);
                        }
                    }

                    e.Graphics.DrawImageUnscaled(offscreenImage, 0, 0);

                }
            }
        }
    }
}
