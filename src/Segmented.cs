/*
 * Paints a row of pill-shaped segments and tracks one selected index and one hovered index. Each
 * segment's width is its measured text plus 32 px. The constructor uses that width to size the
 * control, Seg uses it for layout and hit testing, and OnPaint uses it to draw. A mouse-up on a
 * segment sets Selected, which repaints the control and raises Changed.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace CrazySound
{
    /* Pill switcher. */
    class Segmented : Control
    {
        string[] items;
        /// <summary>
        /// hot is -1 while the pointer is over no segment, so no label gets the hover color.
        /// </summary>
        int sel, hot = -1;
        public event EventHandler Changed;

        public Segmented(string[] it, int s)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            items = it; sel = s;
            Font = Theme.FBtn;
            Cursor = Cursors.Hand;
            // The width is the sum of all segment widths plus 3 px of padding on each side, and
            // the height is fixed at 34. Both are set only here.
            Size = new Size(items.Sum(x => SegW(x)) + 6, 34);
        }
        static int SegW(string s) { return Theme.Measure(s, Theme.FBtn) + 32; }

        public int Selected
        {
            get { return sel; }
            // Assigning the current index returns early with no repaint and no event. Assignments
            // from code raise Changed just as clicks do.
            set { if (sel == value) return; sel = value; Invalidate(); if (Changed != null) Changed(this, EventArgs.Empty); }
        }

        /// <summary>
        /// Seg sums the widths of all earlier segments on every call. For example, with labels
        /// measuring 10 and 20 px, segment 1 starts at 3 + 42 = 45 and is 52 px wide.
        /// </summary>
        Rectangle Seg(int i)
        {
            int x = 3;
            for (int k = 0; k < i; k++) x += SegW(items[k]);
            return new Rectangle(x, 3, SegW(items[i]), Height - 6);
        }
        int HitIndex(Point p)
        {
            for (int i = 0; i < items.Length; i++) if (Seg(i).Contains(p)) return i;
            return -1;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int i = HitIndex(e.Location);
            if (i != hot) { hot = i; Invalidate(); }
        }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hot = -1; Invalidate(); }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            int i = HitIndex(e.Location);
            // A release between or outside the segments gives -1, which leaves the selection
            // unchanged.
            if (i >= 0) Selected = i;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;

            RectangleF r = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
            Theme.Fill(g, r, Height / 2f - 1, Color.FromArgb(27, 29, 37));
            Theme.Stroke(g, r, Height / 2f - 1, Theme.Border, 1f);

            for (int i = 0; i < items.Length; i++)
            {
                Rectangle sg = Seg(i);
                // Only the selected segment gets the brand fill. The hovered segment changes only
                // its text color.
                if (i == sel) Theme.FillBrand(g, sg, sg.Height / 2f);
                Theme.Draw(g, items[i], Font, sg, i == sel ? Color.White : (i == hot ? Theme.Text : Theme.Dim),
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }
    }
}
