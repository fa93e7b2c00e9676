using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace SynoRa
{
    // Farben und Schriften der App.
    public static class Theme
    {
        public static readonly Color Navy = Color.FromArgb(16, 42, 84);
        public static readonly Color Blue = Color.FromArgb(0, 103, 192);
        public static readonly Color Muted = Color.FromArgb(102, 112, 128);
        public static readonly Color Ink = Color.FromArgb(33, 37, 41);
        public static readonly Color Soft = Color.FromArgb(243, 246, 250);
        public static readonly Color Line = Color.FromArgb(214, 221, 230);
        public static readonly Color Red = Color.FromArgb(200, 40, 40);
        public static readonly Color Green = Color.FromArgb(46, 160, 67);
        public static readonly Color Amber = Color.FromArgb(230, 150, 0);
        public static readonly Color WhatsApp = Color.FromArgb(37, 170, 90);
        public static readonly Color Gold = Color.FromArgb(201, 162, 74);
        public static readonly Color GoldLight = Color.FromArgb(236, 211, 150);

        public static Font Font(float size) { return Cached(size, FontStyle.Regular); }
        public static Font Bold(float size) { return Cached(size, FontStyle.Bold); }

        // Jede Schrift nur einmal anlegen, Fenster bauen ihre Zeilen oft neu
        private static readonly Dictionary<string, Font> fonts = new Dictionary<string, Font>();
        private static Font Cached(float size, FontStyle style)
        {
            string key = size + "/" + style;
            Font f;
            if (!fonts.TryGetValue(key, out f)) fonts[key] = f = new Font("Segoe UI", size, style);
            return f;
        }
    }

    // Grundform aller Fenster: weiß, feste Größe, ohne Maximieren.
    public class BrandForm : Form
    {
        public BrandForm()
        {
            BackColor = Color.White;
            Font = Theme.Font(9.5f);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
        }

        // Umbrechendes Label mit fester Breite und passender Höhe.
        protected Label AddLabel(Control parent, string text, Font font, Color color, int x, int y, int width)
        {
            Label l = new WrapLabel();
            l.Text = text;
            l.Font = font;
            l.ForeColor = color;
            l.BackColor = Color.Transparent;
            l.AutoSize = true;
            l.MaximumSize = new Size(width, 0);
            l.Location = new Point(x, y);
            parent.Controls.Add(l);
            return l;
        }

        // Misst die Höhe stets bei der Höchstbreite, damit der Text auch unter Mono umbricht.
        private class WrapLabel : Label
        {
            public override Size GetPreferredSize(Size proposed)
            {
                if (MaximumSize.Width > 0 && (proposed.Width <= 0 || proposed.Width > MaximumSize.Width)) proposed = new Size(MaximumSize.Width, 0);
                return base.GetPreferredSize(proposed);
            }
        }
    }
}
