/*
 * Header strip that paints an animated logo, the title and subtitle, and a colored status chip
 * driven by Net. Pulse is meant to be called repeatedly: it holds a decaying peak level, advances
 * a time value, and repaints only the logo area. OnPaint records the chip's rectangle, and the
 * mouse handlers use it for the hand cursor and for raising NetClick. Until the first paint that
 * rectangle is empty, so the chip cannot be clicked.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CrazySound
{
    /* Top bar: animated mark + title, subtitle,
       connection chip (online / offline / key state) next to the title. */
    class TopBar : Control
    {
        float lvl;
        double t;
        /* -1: offline   0: connecting   1: online
           -2: key refused   -3: no key configured */
        public int Net = 0;
        public event EventHandler NetClick;
        Rectangle rNet;

        public TopBar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Bar;
        }

        public void Pulse(float level)
        {
            // The new level replaces the stored one only if it is higher; otherwise the stored
            // level falls by 15% per call. For example, 0.8 followed by calls at 0 gives 0.68,
            // then 0.578.
            lvl = Math.Max(level, lvl * 0.85f);
            t += 0.04;
            // This 50 px square at (16,14) covers the 44 px logo drawn at (20,17), so pulses leave
            // the text regions unpainted.
            Invalidate(new Rectangle(16, 14, 50, 50));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            const TextFormatFlags tf = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
            Graphics g = e.Graphics;
            g.Clear(Theme.Bar);
            Logo.Draw(g, 20, 17, 44, lvl, t);
            Theme.Draw(g, "CrazySound", Theme.FTitle, new Rectangle(78, 15, 300, 28), Theme.Text, tf);
            Theme.Draw(g, "Entrées & sorties audio", Theme.FSub, new Rectangle(79, 43, 300, 18), Theme.Dim, tf);

            int x = 78 + Theme.Measure(g, "CrazySound", Theme.FTitle) + 16;
            // Any value not listed here, including 0, shows the connecting label. On the color
            // line, every value other than 1, -1 and 0 is drawn in orange.
            string nm = Net == 1 ? "en ligne" : Net == -1 ? "hors ligne" : Net == -2 ? "clé refusée" : Net == -3 ? "clé absente" : "connexion...";
            Color nc = Net == 1 ? Theme.Green : Net == -1 ? Theme.Red : Net == 0 ? Theme.Faint : Theme.Orange;
            int nw = Theme.Measure(g, nm, Theme.FSub);
            // The hit area starts 4 px left of the dot's halo and spans the label width plus 26
            // px, so it covers both the dot and the text.
            rNet = new Rectangle(x - 4, 18, nw + 26, 22);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (var dot = new SolidBrush(Color.FromArgb(60, nc)))
                g.FillEllipse(dot, x - 2, 23, 13, 13);
            using (var dot = new SolidBrush(nc))
                g.FillEllipse(dot, x + 1, 26, 7, 7);
            Theme.Draw(g, nm, Theme.FSub, new Rectangle(x + 14, 20, nw + 4, 18), nc, tf);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Cursor = rNet.Contains(e.Location) ? Cursors.Hand : Cursors.Default;
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Only a left-button release inside the chip raises NetClick.
            if (e.Button == MouseButtons.Left && rNet.Contains(e.Location) && NetClick != null)
                NetClick(this, EventArgs.Empty);
        }
    }
}
