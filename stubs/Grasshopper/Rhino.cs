/*
 * STAND-IN, not RhinoCommon: RhinoApp's Idle event, raised over and over by a WinForms timer while
 * the editor's message loop runs, Closing as the application exits, and its command line, which is
 * standard output here. Rhino.UI holds the painter of the letter icons that the stand-in's
 * components show.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Rhino
{
    public static class RhinoApp
    {
        private static EventHandler _idle;
        private static Timer _timer;

        public static event EventHandler Idle
        {
            add
            {
                _idle += value;
                if (_timer != null) return;
                _timer = new Timer { Interval = 10 };
                _timer.Tick += delegate { if (_idle != null) _idle(null, EventArgs.Empty); };
                _timer.Start();
            }
            remove { _idle -= value; }
        }

        /// <summary>Raised as the application exits.</summary>
        public static event EventHandler Closing
        {
            add { Application.ApplicationExit += value; }
            remove { Application.ApplicationExit -= value; }
        }

        public static void WriteLine(string message)
        {
            Console.WriteLine(message);
        }
    }
}

namespace Rhino.UI
{
    /// <summary>A 24 px icon with the initials of a name on a colour taken from the name.</summary>
    public static class IconPainter
    {
        private static readonly Dictionary<string, Bitmap> _cache = new Dictionary<string, Bitmap>();

        public static Bitmap Letters(string name)
        {
            Bitmap bmp;
            if (_cache.TryGetValue(name, out bmp)) return bmp;
            string initials = "";
            foreach (string word in name.Split(' ')) if (word.Length > 0 && initials.Length < 2) initials += word[0];
            int hash = 0;
            foreach (char c in name) hash = hash * 31 + c;
            Color color = Color.FromArgb(255, 60 + (hash & 0x7F), 60 + ((hash >> 7) & 0x7F), 60 + ((hash >> 14) & 0x7F));
            bmp = new Bitmap(24, 24);
            using (Graphics g = Graphics.FromImage(bmp))
            using (Brush b = new SolidBrush(color))
            using (Font f = new Font(FontFamily.GenericSansSerif, 8f, FontStyle.Bold))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.FillEllipse(b, 1, 1, 22, 22);
                var centre = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                g.DrawString(initials, f, Brushes.White, new RectangleF(0, 0, 24, 24), centre);
            }
            _cache[name] = bmp;
            return bmp;
        }
    }
}
