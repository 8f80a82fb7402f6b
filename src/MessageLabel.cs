/*
 * A minimal control that paints its own text string at the top-left corner in the default system
 * font and a chosen colour, repainting whenever the text or the colour changes.
 */
using System.Windows.Forms;
using System.Drawing;

namespace ElreRia.UpgradePackage
{
    class MessageLabel : Control
    {
        private string _text;

        private Color _textColor;

        public MessageLabel()
        {
            _text = "label";
            _textColor = Color.Black;
        }

        /// <summary>
        /// This declaration hides Control.Text rather than overriding it. Setting Text through a
        /// Control reference changes the base property, which OnPaint does not draw. A null value
        /// is stored as an empty string.
        /// </summary>
        public string Text
        {
            get
            {
                return _text;
            }
            set
            {
                _text = value == null ? string.Empty : value;
                Invalidate();
            }
        }

        public Color TextColor
        {
            get
            {
                return _textColor;
            }
            set
            {
                _textColor = value;
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            using (Brush brush = new SolidBrush(_textColor))
            {
                e.Graphics.DrawString(_text, SystemFonts.DefaultFont, brush, 0, 0);
            }
            base.OnPaint(e);
        }
    }
}
