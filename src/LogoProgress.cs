/*
 * Shows a logo as a vertical progress bar. The whole logo is first painted gray and faded, then a
 * bottom strip sized by Value is repainted in full color. The logo bitmap is loaded once from an
 * embedded resource.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace Multifus.Launcher
{
    internal sealed class LogoProgress : Control
    {
        private readonly Bitmap _logo;
        private int _value;

        public int Value
        {
            get { return _value; }
            set
            {
                // Out-of-range input is clamped to 0–100, not rejected, and a repaint is requested
                // only when the stored value changes.
                int bounded = Math.Max(0, Math.Min(100, value));
                if (_value != bounded)
                {
                    _value = bounded;
                    Invalidate();
                }
            }
        }

        public LogoProgress()
        {
            DoubleBuffered = true;
            SetStyle(ControlStyles.ResizeRedraw, true);
            // The decoded image is copied into a new Bitmap so the resource stream can be closed
            // without the bitmap depending on it.
            using (System.IO.Stream stream = typeof(LogoProgress).Assembly.GetManifestResourceStream("Multifus.Logo.png"))
            using (Image decoded = Image.FromStream(stream))
                _logo = new Bitmap(decoded);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            Rectangle area = ClientRectangle;
            using (ImageAttributes attributes = new ImageAttributes())
            {
                // Each color channel gets the pixel's weighted luminance, which turns the logo
                // gray, and alpha is scaled to 23 percent.
                attributes.SetColorMatrix(new ColorMatrix(new[]
                {
                    new[] { .299f, .299f, .299f, 0f, 0f },
                    new[] { .587f, .587f, .587f, 0f, 0f },
                    new[] { .114f, .114f, .114f, 0f, 0f },
                    new[] { 0f, 0f, 0f, .23f, 0f },
                    new[] { 0f, 0f, 0f, 0f, 1f }
                }));
                e.Graphics.DrawImage(_logo, area, 0, 0, _logo.Width, _logo.Height, GraphicsUnit.Pixel, attributes);
            }
            if (_value > 0)
            {
                var previous = e.Graphics.Save();
                // Rounding up means any nonzero value shows at least one row; a height of 50 with
                // Value 33 gives 16.5, so 17 rows. The clip limits the full-color redraw to that
                // bottom strip, so the color fills upward.
                int filledHeight = (int)Math.Ceiling(area.Height * _value / 100.0);
                e.Graphics.SetClip(new Rectangle(0, area.Bottom - filledHeight, area.Width, filledHeight), System.Drawing.Drawing2D.CombineMode.Intersect);
                e.Graphics.DrawImage(_logo, area);
                e.Graphics.Restore(previous);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _logo.Dispose();
            base.Dispose(disposing);
        }
    }
}
