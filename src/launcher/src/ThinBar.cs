/*
 * Draws a thin progress bar: a proportional fill when Percent is zero or more, or a 140-pixel
 * block sweeping left to right while it is negative, moved by a 30 ms timer that runs only in that
 * state.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace QuareVik
{
    // Thin progress bar drawn by hand.
    // Percent is negative for an indeterminate sweep, >= 0 for a percentage.
    internal sealed class ThinBar : Control
    {
        private readonly Color fill;
        private readonly Timer timer = new Timer();
        private int percent;
        private int phase;

        public ThinBar(Color track, Color fill)
        {
            this.fill = fill;
            BackColor = track;
            DoubleBuffered = true;
            timer.Interval = 30;
            timer.Tick += delegate
            {
                // Phase cycles through 0 to Width + 139 in 8-pixel steps; the block is drawn at
                // phase - 140, so with Width 200 it enters off the left edge and leaves past the
                // right over a 340-pixel cycle.
                phase = (phase + 8) % (Width + 140);
                Invalidate();
            };
        }

        public int Percent
        {
            get { return percent; }
            set
            {
                percent = value;
                // Switching to a percentage stops the animation; the phase is kept for the next
                // sweep.
                timer.Enabled = value < 0;
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (SolidBrush brush = new SolidBrush(fill))
            {
                if (percent < 0)
                    e.Graphics.FillRectangle(brush, phase - 140, 0, 140, Height);
                else if (percent > 0)
                    e.Graphics.FillRectangle(brush, 0, 0, Width * Math.Min(percent, 100) / 100, Height);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The timer belongs to the control and is disposed with it.
            if (disposing)
                timer.Dispose();
            base.Dispose(disposing);
        }
    }
}
