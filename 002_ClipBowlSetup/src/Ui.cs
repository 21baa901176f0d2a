/*
 * Custom-drawn controls for the setup window. BufferedPanel turns on double-buffered user
 * painting, and ProgressStrip builds on it to draw a progress bar. The bar's Value is clamped to
 * the range 0 to 100, and it repaints only when that value changes.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ClipBowl.Setup
{
    /// <summary>A panel with flicker-free drawing.</summary>
    internal class BufferedPanel : Panel
    {
        public BufferedPanel()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }
    }

    /// <summary>The install progress bar: a rounded track with a gradient fill.</summary>
    internal class ProgressStrip : BufferedPanel
    {
        private int _value;
        public int Value
        {
            get { return _value; }
            set
            {
                // Out-of-range values are clamped, so -5 stores 0 and 130 stores 100.
                int v = value < 0 ? 0 : (value > 100 ? 100 : value);
                if (v == _value) return;
                _value = v;
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(BackColor);

            Rectangle track = new Rectangle(0, 0, Width - 1, Height - 1);
            // The corner radius is half the height, which rounds the ends fully.
            using (GraphicsPath path = Gfx.RoundRect(track, Height / 2))
            using (SolidBrush brush = new SolidBrush(Theme.Field))
                g.FillPath(brush, path);

            // The fill width scales with the value: on a 301-pixel strip, 40 percent gives 120
            // pixels. Below 2 pixels only the empty track is drawn.
            int fill = (int)Math.Round((Width - 1) * (_value / 100.0));
            if (fill < 2) return;
            Rectangle bar = new Rectangle(0, 0, fill, Height - 1);
            using (GraphicsPath path = Gfx.RoundRect(bar, Height / 2))
            using (LinearGradientBrush brush = new LinearGradientBrush(new Rectangle(0, 0, Math.Max(2, fill), Height), Theme.AccentBright, Theme.Accent, LinearGradientMode.Horizontal))
                g.FillPath(brush, path);
        }
    }
}
