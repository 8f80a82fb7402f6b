/*
 * A custom control that draws a moving progress indicator: a rounded outline with a
 * highlight-coloured block that a timer moves 10 pixels right every 100 ms, wrapping back to the
 * left. Start must be called once the control has its final size, because it fixes the end
 * position and the block size from Width and Height at that moment. Stop only halts the timer and
 * leaves the block where it is.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing;

namespace ElreRia.UpgradePackage
{
    class Marquee : Control
    {
        private int _startX = 1;
        private int _startY = 1;
        public int _currentX = 1;
        private int _endX;

        private int _blockWidth;
        private int _blockHeight;

        private Timer _timer;
        private Brush _brush;

        private int _actualWidth;

        public Marquee()
        {
            this.MinimumSize = new Size(80, 10);
            this.Size = new Size(300, 20);

            _timer = new Timer();
            _timer.Tick += new EventHandler(_timer_Tick);
            _timer.Interval = 100;

            this.SetStyle(ControlStyles.OptimizedDoubleBuffer, true);

            _brush = new SolidBrush(SystemColors.Highlight);
        }

        public void Start()
        {
            // For Width 300 and Height 20, the block runs to x 299 and measures 30 by 18.
            _endX = this.Width - 1;
            _timer.Enabled = true;
            _blockWidth = this.Width / 10;
            _blockHeight = this.Height - 2;
        }

        public void Stop()
        {
            _timer.Enabled = false;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _timer.Dispose();
                _brush.Dispose();
            }
            base.Dispose(disposing);
        }

        private void _timer_Tick(object sender, EventArgs e)
        {
            _currentX += 10;
            // Invalidate only queues a repaint, so the wrap below runs before OnPaint. A block
            // that passes _endX is drawn back at 1.
            Invalidate();
            if (_currentX > _endX) _currentX = 1;
        }

        [DllImport("Gdi32.dll")]
        public static extern bool RoundRect(IntPtr hdc, int nLeftRect, int nTopRect, int nRightRect, int nBottomRect, int nWidth, int nHeight);

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;

            IntPtr hdc = g.GetHdc();
            // The rounded outline is drawn through GDI on the raw HDC. The HDC must be released
            // before the Graphics object is used again.
            RoundRect(hdc, 0, 0, this.Width, this.Height, 5, 5);
            g.ReleaseHdc(hdc);

            // Near the right edge the block is cut to end at Width - 1. With Width 300 and
            // _currentX 281, 281 + 30 is not below 297, so the width becomes 300 - 1 - 281 = 18.
            if (_currentX + _blockWidth < this.Width - 3)
                _actualWidth = _blockWidth;
            else
                _actualWidth = this.Width - 1 - _currentX;
            g.FillRectangle(_brush, new Rectangle(_currentX, 1, _actualWidth, _blockHeight));
        }
    }
}
