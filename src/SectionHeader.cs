/*
 * Paints a section title row: a rounded tile holding an icon, the title text, and a row of count
 * chips. Set rebuilds the chips from a device list and invalidates the control. OnPaint then lays
 * the chips out left to right, starting after the title's measured width.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace CrazySound
{
    class SectionHeader : Control
    {
        string title;
        int icon;
        List<KeyValuePair<string, Color>> chips = new List<KeyValuePair<string, Color>>();

        public SectionHeader(string t, int i)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            title = t; icon = i;
            BackColor = Theme.Bg;
        }

        public void Set(IEnumerable<DeviceInfo> l)
        {
            chips.Clear();
            // The sequence is enumerated three times, once per count. Devices in states other than
            // these three add to no chip.
            int act = l.Count(d => d.State == DeviceState.Active), idl = l.Count(d => d.State == DeviceState.Disabled), dc = l.Count(d => d.State == DeviceState.Unplugged);
            // After Set, the row always starts with the active chip, even at zero. The other two
            // chips appear only when their count is positive, so 2 active and 0 unplugged gives
            // just "2 actifs".
            chips.Add(new KeyValuePair<string, Color>(act + " actif" + (act > 1 ? "s" : ""), Theme.Green));
            if (dc > 0) chips.Add(new KeyValuePair<string, Color>(dc + " débranché" + (dc > 1 ? "s" : ""), Theme.Orange));
            if (idl > 0) chips.Add(new KeyValuePair<string, Color>(idl + " désactivé" + (idl > 1 ? "s" : ""), Theme.Faint));
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            const TextFormatFlags tf = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
            Graphics g = e.Graphics;
            g.Clear(Theme.Bg);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int mid = Height / 2;

            Theme.Fill(g, new RectangleF(0, mid - 15, 30, 30), 9, Theme.Card);
            Icons.Draw(g, icon, 6, mid - 9, 18, Theme.BrandB);

            int tw = Theme.Measure(g, title, Theme.FSection);
            Theme.Draw(g, title, Theme.FSection, new Rectangle(42, mid - 12, tw + 4, 24), Theme.Text, tf);

            // Chips start 14 px after the measured title width, not after the title's draw box,
            // which is 4 px wider.
            int x = 42 + tw + 14;
            foreach (var c in chips)
            {
                // Each chip is its text width plus 26 px: the 7 px dot sits 9 px in, and the text
                // starts 20 px in. x then advances by the chip width plus an 8 px gap.
                int w = Theme.Measure(g, c.Key, Theme.FSub) + 26;
                Theme.Fill(g, new RectangleF(x, mid - 11, w, 22), 11, Theme.Card);
                using (var br = new SolidBrush(c.Value)) g.FillEllipse(br, x + 9, mid - 3, 7, 7);
                Theme.Draw(g, c.Key, Theme.FSub, new Rectangle(x + 20, mid - 10, w - 20, 20), Theme.Dim, tf);
                x += w + 8;
            }
        }
    }
}
