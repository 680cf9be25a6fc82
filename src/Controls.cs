using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace CrazySound
{
    /* Base of the painted controls: double-buffered, and every click is a Click (no double-click
       swallowing the second one). */
    class Painted : Control
    {
        protected const TextFormatFlags TF = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
        public Painted()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.StandardDoubleClick, false);
        }
    }

    /* Switch with its label. */
    class Toggle : Painted
    {
        bool on;
        public event EventHandler CheckedChanged;

        public Toggle(string text, bool on)
        {
            this.on = on;
            Text = text;
            Font = Theme.FSub;
            Cursor = Cursors.Hand;
            Size = new Size(Theme.Measure(text, Font) + 46, 28);
        }

        public bool Checked
        {
            get { return on; }
            set { if (on == value) return; on = value; Invalidate(); if (CheckedChanged != null) CheckedChanged(this, EventArgs.Empty); }
        }

        protected override void OnClick(EventArgs e) { Checked = !on; base.OnClick(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var tr = new RectangleF(1, Height / 2f - 9, 34, 18);
            if (on) Theme.FillBrand(g, tr, 9);
            else { Theme.Fill(g, tr, 9, Theme.Track); Theme.Stroke(g, tr, 9, Theme.Border); }
            using (var b = new SolidBrush(on ? Color.White : Theme.Dim)) g.FillEllipse(b, on ? 19 : 4, tr.Y + 3, 12, 12);
            Theme.Draw(g, Text, Font, new Rectangle(44, 0, Width - 44, Height), on ? Theme.Text : Theme.Dim, TF);
        }
    }

    /* Rounded button: brand gradient when primary, tinted by Accent when set, icon and/or text. */
    class PillButton : Painted
    {
        bool primary, hot;
        public int IconKind;
        public Color Accent = Color.Empty;

        public PillButton(string text, bool primary, int icon)
        {
            this.primary = primary;
            IconKind = icon;
            Text = text;
            Font = Theme.FBtn;
            Cursor = Cursors.Hand;
            int tw = text == "" ? 0 : Theme.Measure(text, Font);
            Size = new Size(tw + (icon < 0 ? 0 : text == "" ? 14 : 21) + (text == "" ? 20 : 32), 34);
        }

        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hot = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hot = false; Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var r = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
            float rad = Height / 2f - 1;
            Color fg = Theme.Text, ic = Theme.BrandB;
            if (!Enabled)
            {
                Theme.Fill(g, r, rad, Color.FromArgb(27, 29, 37));
                fg = ic = Theme.Faint;
            }
            else if (Accent != Color.Empty)
            {
                Theme.Fill(g, r, rad, Color.FromArgb(hot ? 80 : 50, Accent));
                Theme.Stroke(g, r, rad, Color.FromArgb(170, Accent));
                ic = Accent;
            }
            else if (primary)
            {
                Theme.FillBrand(g, r, rad);
                if (hot) Theme.Fill(g, r, rad, Color.FromArgb(34, 255, 255, 255));
                fg = ic = Color.White;
            }
            else
            {
                Theme.Fill(g, r, rad, hot ? Color.FromArgb(40, 43, 57) : Color.FromArgb(29, 31, 40));
                Theme.Stroke(g, r, rad, hot ? Color.FromArgb(72, 77, 98) : Theme.Border);
            }
            // Icon and text are centred together as one block, as DeviceView.DrawBtn does.
            int tw = Text == "" ? 0 : Theme.Measure(g, Text, Font);
            int iw = IconKind < 0 ? 0 : Text == "" ? 14 : 21;
            int x = (Width - tw - iw) / 2;
            Icons.Draw(g, IconKind, x, (Height - 14) / 2f, 14, ic);
            if (tw > 0) Theme.Draw(g, Text, Font, new Rectangle(x + iw, 0, tw + 4, Height), fg, TF);
        }
    }

    /* A studio card: rounded panel with its title and a dim line beside it. */
    class Block : Painted
    {
        string title, sub;

        public Block(string title)
        {
            this.title = title;
            BackColor = Theme.Bg;
        }

        public void SetSub(string s)
        {
            if (s == sub) return;
            sub = s;
            Invalidate(new Rectangle(0, 0, Width, 34));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var r = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
            Theme.Fill(g, r, 12, Theme.Card);
            Theme.Stroke(g, r, 12, Theme.Border);
            int tw = Theme.Measure(g, title, Theme.FSmall);
            Theme.Draw(g, title, Theme.FSmall, new Rectangle(16, 8, tw + 4, 22), Theme.Dim, TF);
            if (sub != null)
                Theme.Draw(g, sub, Theme.FSub, new Rectangle(28 + tw, 8, Math.Max(10, Width - tw - 42), 22), Theme.Faint, TF);
        }
    }

    /* Playback position with the times at both ends; a click or drag seeks on release. */
    class SeekBar : Painted
    {
        const int M = 46;
        public float Value;
        public string TLeft = "0:00", TRight = "0:00";
        public bool CanSeek;
        public event Action<float> Seek;
        bool drag;
        float dv;

        float Frac(int x) { return Math.Max(0f, Math.Min(1f, (x - M) / (float)Math.Max(1, Width - 2 * M))); }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (!CanSeek || e.Button != MouseButtons.Left) return;
            drag = true;
            Capture = true;
            dv = Frac(e.X);
            Invalidate();
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Cursor = CanSeek ? Cursors.Hand : Cursors.Default;
            if (drag) { dv = Frac(e.X); Invalidate(); }
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (!drag) return;
            drag = false;
            Capture = false;
            dv = Frac(e.X);
            if (CanSeek && Seek != null) Seek(dv);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Theme.Draw(g, TLeft, Theme.FSub, new Rectangle(0, 0, M - 8, Height), Theme.Dim, TF);
            Theme.Draw(g, TRight, Theme.FSub, new Rectangle(Width - M + 8, 0, M - 8, Height), Theme.Dim, TF | TextFormatFlags.Right);
            float w = Math.Max(1, Width - 2 * M), cy = Height / 2f, v = drag ? dv : Math.Max(0f, Math.Min(1f, Value));
            Theme.Fill(g, new RectangleF(M, cy - 2, w, 4), 2, Theme.Track);
            if (v > 0) Theme.FillBrand(g, new RectangleF(M, cy - 2, v * w, 4), 2);
            if (CanSeek)
                using (var b = new SolidBrush(drag ? Theme.BrandB : Color.White)) g.FillEllipse(b, M + v * w - 6, cy - 6, 12, 12);
        }
    }

    /* Dark drop-down list drawing each item's text. */
    class DarkCombo : ComboBox
    {
        public DarkCombo()
        {
            DropDownStyle = ComboBoxStyle.DropDownList;
            FlatStyle = FlatStyle.Flat;
            DrawMode = DrawMode.OwnerDrawFixed;
            BackColor = Color.FromArgb(30, 32, 42);
            ForeColor = Theme.Text;
            Font = Theme.FUi;
            ItemHeight = 20;
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            bool sel = (e.State & DrawItemState.Selected) != 0 && (e.State & DrawItemState.ComboBoxEdit) == 0;
            using (var b = new SolidBrush(sel ? Color.FromArgb(48, 42, 88) : BackColor)) e.Graphics.FillRectangle(b, e.Bounds);
            if (e.Index >= 0)
                Theme.Draw(e.Graphics, Items[e.Index].ToString(), Font, new Rectangle(e.Bounds.X + 6, e.Bounds.Y, e.Bounds.Width - 8, e.Bounds.Height), Theme.Text,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }

    /* An item of the studio's combos. */
    class Choice
    {
        public string Id, Name;
        public override string ToString() { return Name; }
    }

    /* Horizontal level meter with peak hold, dB scale and a CLIP lamp that stays lit until reset. */
    class MiniMeter : Painted
    {
        static readonly Font fScale = new Font("Segoe UI", 7f);
        static readonly int[] marks = { -48, -24, -12, -6, 0 };
        // Set by a peak at full scale (0.999: a clipped 16-bit source peaks at 32767/32768), cleared
        // by the caller.
        public bool Clip;
        float level, hold;
        int holdTicks;

        public void Push(float p)
        {
            level = Math.Max(p, level * 0.82f);
            if (p >= hold) { hold = p; holdTicks = 35; } else if (--holdTicks < 0) hold = Math.Max(p, hold * 0.92f);
            if (p >= 0.999f) Clip = true;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            int bw = Math.Max(20, Width - 50);
            const int barW = 4, gap = 2;
            int segs = Math.Max(4, (bw + gap) / (barW + gap));
            float f = Theme.DbFrac(level), hf = Theme.DbFrac(hold);
            int peakSeg = hf > 0 ? Math.Min(segs - 1, (int)(hf * segs)) : -1;
            for (int i = 0; i < segs; i++)
            {
                float p = (i + 0.5f) / segs;
                Color c = p < 0.7f ? Theme.Green : p < 0.9f ? Theme.Yellow : Theme.Red;
                using (var b = new SolidBrush(p <= f ? c : i == peakSeg ? Color.FromArgb(220, c) : Color.FromArgb(26, c)))
                    g.FillRectangle(b, i * (barW + gap), 1, barW, 11);
            }
            int sw = segs * (barW + gap) - gap;
            using (var pen = new Pen(Theme.Faint))
                foreach (int db in marks)
                {
                    int x = (int)((db + 60) / 60f * sw);
                    g.DrawLine(pen, Math.Min(x, sw - 1), 14, Math.Min(x, sw - 1), 16);
                    string s = db.ToString();
                    int w = Theme.Measure(g, s, fScale);
                    Theme.Draw(g, s, fScale, new Rectangle(Math.Min(x - w / 2, sw - w), 17, w + 2, 12), Theme.Faint, TF);
                }
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var lamp = new RectangleF(Width - 42, 0, 42, 16);
            Theme.Fill(g, lamp, 4, Clip ? Theme.Red : Color.FromArgb(36, 30, 36));
            Theme.Draw(g, "CLIP", Theme.FSmall, Rectangle.Round(lamp), Clip ? Color.White : Theme.Faint, TF | TextFormatFlags.HorizontalCenter);
        }
    }

    /* Horizontal volume slider with its value; Changed follows clicks and drags. */
    class HSlider : Painted
    {
        public float Value;
        public bool Muted;
        public event Action<float> Changed;
        bool drag;

        public HSlider() { Cursor = Cursors.Hand; }

        int TrackW { get { return Math.Max(10, Width - 64); } }

        void Set(int x)
        {
            Value = Math.Max(0f, Math.Min(1f, (x - 8f) / TrackW));
            Invalidate();
            if (Changed != null) Changed(Value);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            drag = true;
            Capture = true;
            Set(e.X);
        }
        protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); if (drag) Set(e.X); }
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); drag = false; Capture = false; }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float cy = Height / 2f, v = Math.Max(0f, Math.Min(1f, Value)), fw = v * TrackW;
            Theme.Fill(g, new RectangleF(8, cy - 2, TrackW, 4), 2, Theme.Track);
            if (fw > 0)
            {
                if (Muted) Theme.Fill(g, new RectangleF(8, cy - 2, fw, 4), 2, Theme.Faint);
                else Theme.FillBrand(g, new RectangleF(8, cy - 2, fw, 4), 2);
            }
            using (var b = new SolidBrush(Muted ? Theme.Dim : drag ? Theme.BrandB : Color.White)) g.FillEllipse(b, 8 + fw - 7, cy - 7, 14, 14);
            Theme.Draw(g, Muted ? "muet" : (int)Math.Round(v * 100) + " %", Theme.FSub, new Rectangle(TrackW + 20, 0, 44, Height), Muted ? Theme.Red : Theme.Text, TF);
        }
    }
}
