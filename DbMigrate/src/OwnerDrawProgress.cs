/*
 * Replaces the standard progress bar drawing with a gradient fill and optional centered caption.
 * Each paint builds the whole picture in an offscreen bitmap: the themed bar frame when visual
 * styles allow it, a background fill inset by 2 pixels, a gradient sized by Value over Maximum,
 * then the text. The bitmap is copied to the screen in one call. Background painting is
 * suppressed, so OnPaint draws everything. The public color, text and gradient fields are read on
 * each paint.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DbMigrate
{
    // owner draw progress
    public class OwnerDrawProgress : ProgressBar
    {
        public Color _color1;
        public Color _color2;
        public Color _backColor;
        public Color _colorText;

        public string _text;

        public System.Drawing.Drawing2D.LinearGradientMode _gradientMode;

        public OwnerDrawProgress()
        {
            _backColor = Color.White;
            // The gradient colors take a copy of the BackColor and ForeColor present at
            // construction.
            _color1 = this.BackColor;
            _color2 = this.ForeColor;
            _colorText = Color.Black;
            _text = "";
            _gradientMode = System.Drawing.Drawing2D.LinearGradientMode.Horizontal;

            // With UserPaint set, the control draws itself through OnPaint instead of leaving it
            // to the native control.
            this.SetStyle(ControlStyles.UserPaint, true);
        }
        protected override void OnPaintBackground(PaintEventArgs pevent)
        {
            //don't use base.OnPaintBackground(pevent); because it actually makes the control flicker more,
            // no OnPaintBackground means entire drawing is within OnPaint.
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            using (Image image = new Bitmap(this.Width, this.Height))
            using (Graphics offScreen = Graphics.FromImage(image))
            {
                Rectangle rect = new Rectangle(0, 0, this.Width, this.Height);
                if (ProgressBarRenderer.IsSupported)
                {
                    ProgressBarRenderer.DrawHorizontalBar(offScreen, rect);
                }

                SolidBrush bkBrush = new SolidBrush(this._backColor);
                // The 2-pixel inset keeps the themed frame border visible around the fill.
                offScreen.FillRectangle(bkBrush, 2, 2, rect.Width - 4, rect.Height - 4);
                bkBrush.Dispose();

                rect.Inflate(new Size(-2, -2));
                // Example: a control 204 wide shrinks to 200 after Inflate; with Value 30 and
                // Maximum 100 the fill is 200 * 0.3 = 60 pixels.
                rect.Width = (int)(rect.Width * ((double)this.Value / this.Maximum));
                if (rect.Width == 0) { rect.Width = 1; } // Can't draw rec with width of 0.

                System.Drawing.Drawing2D.LinearGradientBrush brush = new System.Drawing.Drawing2D.LinearGradientBrush(rect, this._color1, this._color2, this._gradientMode);
                offScreen.FillRectangle(brush, 2, 2, rect.Width, rect.Height);
                brush.Dispose();

                if (!string.IsNullOrEmpty(this._text))
                {
                    using (SolidBrush textBrush = new SolidBrush(this._colorText))
                    {
                        // Measure string.
                        SizeF sizeOfString = e.Graphics.MeasureString(this._text, this.Font);

                        // Draw the text on top of Progress bar
                        offScreen.DrawString(this._text, this.Font, textBrush, new PointF((this.Width - sizeOfString.Width) / 2, (this.Height - sizeOfString.Height) / 2));
                    }
                }
                
                // Copying the finished bitmap in one step means no partly drawn state reaches the
                // screen.
                e.Graphics.DrawImage(image, 0, 0);
                image.Dispose();
            }
        }
    }
}
