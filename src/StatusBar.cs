/*
 * Bottom status strip. It shows a fixed usage hint, aligned right in faint text, and an optional
 * message, aligned left after a green or orange dot. Set stores the message and the error flag,
 * then invalidates the control. OnPaint measures the hint first so that the message box can stop
 * short of it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace CrazySound
{
    class StatusBar : Control
    {
        const string HINT = "Double-clic : par défaut   ·   clic sur le nom : renommer   ·   clic droit : options   ·   Maj + molette : défiler";
        string msg;
        bool err;

        public StatusBar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        public void Set(string m, bool e) { msg = m; err = e; Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            const TextFormatFlags tf = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
            Graphics g = e.Graphics;
            g.Clear(Theme.Bar);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (Pen p = new Pen(Theme.Border))
                g.DrawLine(p, 0, 0, Width, 0);

            int hw = Theme.Measure(g, HINT, Theme.FSub);
            // When the message is null, neither the dot nor the message text is drawn, leaving
            // only the hint.
            if (msg != null)
            {
                using (var br = new SolidBrush(err ? Theme.Orange : Theme.Green))
                    g.FillEllipse(br, 20, Height / 2 - 3, 7, 7);
                // The message box never goes below 50 px wide. For example, a 600 px bar with a
                // 400 px hint gives a 130 px box, and longer text is trimmed with an ellipsis.
                Theme.Draw(g, msg, Theme.FSub, new Rectangle(34, 0, Math.Max(50, Width - hw - 70), Height), err ? Theme.Orange : Theme.Text, tf);
            }
            Theme.Draw(g, HINT, Theme.FSub, new Rectangle(Width - hw - 20, 0, hw + 4, Height), Theme.Faint, tf);
        }
    }
}
