/*
 * A card for one audio device that lays out its clickable areas on resize, hit-tests them on mouse
 * events and paints them. Mouse handlers check these areas in a fixed order, then either drag the
 * volume or raise a named action through Fire. OnPaint draws the card from the same rectangles.
 * Layout rectangles come from OnResize, but rName is set during OnPaint, so name clicks use the
 * last painted size. The hovered rectangle is kept in hover and matched by value while painting. A
 * volume drag holds mouse capture from button press to release.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace CrazySound
{
    internal class DeviceRow : DeviceView
    {
        /// <summary>
        /// Badge spans x 18 to 60, so text starts 14 px to its right.
        /// </summary>
        const int TX = 74; // texte / détails commencent à droite du badge

        /// <summary>
        /// dragVol is true from a left press on the volume zone until release; hot is true while
        /// the pointer is over the card.
        /// </summary>
        bool dragVol, hot;
        /// <summary>
        /// hover holds a copy of the hovered rectangle, and painting compares it by value with each
        /// field; hover stays empty when nothing is under the pointer.
        /// </summary>
        Rectangle rBtn1, rBtn2, rBtn3, rPower, rMeter, rVol, rMute, rName, hover;
        string btn1, btn2;
        int iconKind;
        /// <summary>
        /// When false, the first button gets no hover or clicks.
        /// </summary>
        bool btn1On = true;

        /// <summary>
        /// Only active devices get "Par défaut", plus "Tester" for output devices; disabled ones
        /// get "Activer"; any other state leaves both captions null, so no button is hit-tested.
        /// </summary>
        public DeviceRow(DeviceInfo i) : base(i)
        {
            Height = 112;
            Margin = new Padding(0, 0, 8, 10);
            iconKind = Icons.ForDevice(i);
            if (i.State == DeviceState.Active)
            {
                btn1 = "Par défaut";
                // The default button is off only when the device is already both default and
                // communications default.
                btn1On = !i.IsDefault || !i.IsComm;
                if (i.Flow == EData.Render) btn2 = "Tester";
            }
            else if (i.State == DeviceState.Disabled) btn1 = "Activer";
        }

        /// <summary>
        /// Repaints only the meter and volume band, y 64 to 110, width at least 10, instead of the
        /// whole card.
        /// </summary>
        protected override void InvalidateMeters()
        {
            Invalidate(new Rectangle(68, 64, Math.Max(10, rBtn1.Left - TX), 46));
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Buttons sit 18 px from the right edge but never left of x 214. With Width 500: bx
            // 354, rBtn2 is 84 wide, rBtn3 spans 444 to 482, power sits at 318, mw is 306, the
            // meter is 174 wide and the volume track 146.
            int bw = 128, bx = Math.Max(214, Width - bw - 18);
            rBtn1 = new Rectangle(bx, 20, bw, 34);
            rBtn2 = new Rectangle(bx, 62, bw - 44, 34);
            rBtn3 = new Rectangle(bx + bw - 38, 62, 38, 34);
            rPower = new Rectangle(bx - 36, 26, 24, 24);
            int mw = bx - 48;
            rMeter = new Rectangle(TX, 70, Math.Max(40, mw - TX - 58), 8);
            rMute = new Rectangle(71, 84, 22, 22);
            rVol = new Rectangle(102, 93, Math.Max(40, mw - TX - 28 - 58), 4);
        }

        /// <summary>
        /// While something plays, the two lower buttons merge into one stop button.
        /// </summary>
        Rectangle Btn2Rect => Playing == null ? rBtn2 : Rectangle.Union(rBtn2, rBtn3);

        /// <summary>
        /// Widens the 4 px track so it is easy to grab.
        /// </summary>
        Rectangle VolHit => Rectangle.Inflate(rVol, 8, 9);
        /// <summary>
        /// Maps x to a track fraction: x 175 on a track at 102, 146 wide, gives 0.5.
        /// </summary>
        void SetVolFromX(int x) => SetVolume((float)(x - rVol.X) / rVol.Width);

        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hot = true; Invalidate(); }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            hot = false;
            hover = Rectangle.Empty;
            Cursor = Cursors.Default;
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Right-click opens the menu wherever it lands.
            if (e.Button == MouseButtons.Right)
            {
                Fire("menu");
                return;
            }
            if (e.Button != MouseButtons.Left) return;
            if (Active && Vol != null && VolHit.Contains(e.Location))
            {
                dragVol = true;
                // Capture keeps move events arriving after the pointer leaves the card, so the
                // drag continues.
                Capture = true;
                SetVolFromX(e.X);
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // During a drag the hover target is frozen.
            if (dragVol)
            {
                SetVolFromX(e.X);
                return;
            }
            Rectangle h = Rectangle.Empty;
            // The order matches OnMouseUp so the highlighted target is the one that acts. Volume
            // hover stores rVol, not VolHit, because painting compares against rVol.
            if (btn1 != null && btn1On && rBtn1.Contains(e.Location)) h = rBtn1;
            else if (btn2 != null && Btn2Rect.Contains(e.Location)) h = Btn2Rect;
            else if (btn2 != null && Playing == null && rBtn3.Contains(e.Location)) h = rBtn3;
            else if (CanPower && rPower.Contains(e.Location)) h = rPower;
            else if (Active && Vol != null && rMute.Contains(e.Location)) h = rMute;
            else if (Active && Vol != null && VolHit.Contains(e.Location)) h = rVol;
            else if (rName.Contains(e.Location)) h = rName;
            // Repaint only when the hovered target changes, not on every move.
            if (h != hover)
            {
                hover = h;
                Cursor = h.IsEmpty ? Cursors.Default : Cursors.Hand;
                Invalidate();
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Ending a drag consumes the release, so letting go over a button does not press it.
            if (dragVol)
            {
                dragVol = false;
                Capture = false;
                Invalidate();
                return;
            }
            if (e.Button != MouseButtons.Left) return;
            // Actions fire on release without checking where the press started. The first button
            // and the power icon send "enable" when the device is inactive.
            if (btn1 != null && btn1On && rBtn1.Contains(e.Location)) Fire(Active ? "default" : "enable");
            else if (btn2 != null && Btn2Rect.Contains(e.Location)) Fire(Playing != null ? "stop" : "test");
            else if (btn2 != null && Playing == null && rBtn3.Contains(e.Location)) Fire("music");
            else if (CanPower && rPower.Contains(e.Location)) Fire(Active ? "disable" : "enable");
            else if (Active && Vol != null && rMute.Contains(e.Location)) ToggleMute();
            else if (rName.Contains(e.Location)) Fire("rename");
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            // Double-clicking empty card space left of the buttons, with a 10 px margin, makes the
            // device default; the volume, mute and name zones are excluded.
            if (e.Button == MouseButtons.Left && Active && e.X < rBtn1.Left - 10
                && !VolHit.Contains(e.Location) && !rMute.Contains(e.Location) && !rName.Contains(e.Location))
                Fire("default");
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Theme.Bg);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            bool on = Active;
            var card = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            // Active cards use the hot colour under the pointer; an active default device gets a
            // brand outline instead of the plain border.
            Theme.Fill(g, card, 14f, on ? (hot ? Theme.CardHot : Theme.Card) : Theme.CardOff);
            if (on && Info.IsDefault) Theme.StrokeBrand(g, card, 14f, 1.6f);
            else Theme.Stroke(g, card, 14f, hot ? Color.FromArgb(52, 56, 70) : Theme.Border, 1f);

            RectangleF badge = new RectangleF(18, 20, 42, 42);
            // Any ColorIdx outside the palette, negative included, means no custom colour.
            bool cust = ColorIdx >= 0 && ColorIdx < Theme.Palette.Length;
            Color cc = cust ? Theme.Palette[ColorIdx] : Color.Empty;
            // The custom colour fills a left edge strip and the badge, faded to alpha 80 and 60
            // when inactive.
            if (cust) Theme.Fill(g, new RectangleF(1.5f, 16, 4, Height - 32), 2, on ? cc : Color.FromArgb(80, cc));
            if (cust) Theme.Fill(g, badge, 12, on ? cc : Color.FromArgb(60, cc));
            else if (on && Info.IsDefault) Theme.FillBrand(g, badge, 12);
            else Theme.Fill(g, badge, 12, on ? Color.FromArgb(34, 37, 50) : Color.FromArgb(25, 27, 34));
            Icons.Draw(g, iconKind, badge.X + 10, badge.Y + 10, 22,
                cust && on ? Theme.OnColor(cc) : (on && Info.IsDefault) ? Color.White : on ? Theme.BrandB : Theme.Faint);

            // The LED is green when active, orange when unplugged, faint otherwise. A ring in the
            // card colour is drawn first so the LED stands apart from the badge corner.
            Color ledColor = on ? Theme.Green : Info.State == DeviceState.Unplugged ? Theme.Orange : Theme.Faint;
            using (var ring = new SolidBrush(on ? (hot ? Theme.CardHot : Theme.Card) : Theme.CardOff))
                g.FillEllipse(ring, badge.Right - 9, badge.Bottom - 9, 14, 14);
            using (var led = new SolidBrush(ledColor)) g.FillEllipse(led, badge.Right - 6.5f, badge.Bottom - 6.5f, 9, 9);

            // ---- nom (cliquable pour renommer) + étiquettes
            int bx = rBtn1.Left - 48;
            // Each tag is text, background, text colour and whether it uses the brand fill, which
            // only the active default tag does.
            var tags = new List<Tuple<string, Color, Color, bool>>();
            if (Info.IsDefault) tags.Add(Tuple.Create("PAR DÉFAUT", Theme.BrandA, Color.White, on));
            if (Info.IsComm) tags.Add(Tuple.Create("COMM.", Color.FromArgb(46, 38, 84), Color.FromArgb(196, 181, 253), false));
            // Checked only at paint time, so the tag vanishes on the first repaint after NewUntil.
            if (DateTime.Now < NewUntil) tags.Add(Tuple.Create("NOUVEAU", Color.FromArgb(72, 42, 14), Theme.Orange, false));
            if (OneSide >= 0) tags.Add(Tuple.Create(OneSide == 0 ? "CANAL G SEUL" : "CANAL D SEUL", Color.FromArgb(72, 42, 14), Theme.Orange, false));
            // Capture devices show their input mode unless it is "st" or "auto".
            if (Info.Flow == EData.Capture && InputMode != "st" && InputMode != "auto")
                tags.Add(Tuple.Create(ModeLabel(InputMode, -1), Color.FromArgb(46, 38, 84), Color.FromArgb(196, 181, 253), false));
            // Tag width is text plus 16 px padding, and each tag adds a 6 px gap. Example: bx 306
            // and tags 66 and 56 wide give sumW 134, so nameMax is max(40, 306-74-134-8) = 90.
            var tw = tags.Select(t => Theme.Measure(g, t.Item1, Theme.FSmall) + 16).ToList();
            int sumW = tw.Sum(w => w + 6);
            int nameMax = Math.Max(40, bx - TX - sumW - 8);
            int nameW = Math.Min(nameMax, Theme.Measure(g, Info.Display, Theme.FName));
            // rName covers only the measured text, capped at nameMax, so clicks and the underline
            // stay on the name.
            rName = new Rectangle(TX, 16, nameW, 24);
            Theme.Draw(g, Info.Display, Theme.FName, new Rectangle(TX, 16, nameMax, 24),
                on ? Theme.Text : Theme.Dim,
                TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            if (hover == rName)
            {
                using (var p = new Pen(Theme.BrandB)) g.DrawLine(p, rName.X, rName.Bottom - 2, rName.Right, rName.Bottom - 2);
            }
            // Tags follow the name's measured width, not nameMax.
            int x = TX + nameW + 10;
            for (int i = 0; i < tags.Count; i++)
            {
                var r = new RectangleF(x, 19, tw[i], 18);
                if (tags[i].Item4) Theme.FillBrand(g, r, 9f);
                else Theme.Fill(g, r, 9f, on ? tags[i].Item2 : Color.FromArgb(32, 34, 42));
                Theme.Draw(g, tags[i].Item1, Theme.FSmall, Rectangle.Round(r), on ? tags[i].Item3 : Theme.Dim,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                x += tw[i] + 6;
            }

            // ligne détails + (actif) mesure / (inactif) statut
            string pre = Info.IsLoopback ? "Enregistre le son joué par le PC  ·  " : "";
            // OrigDesc takes the place of Desc when set. Empty parts and any part equal to the
            // shown name are dropped before joining.
            string details = pre + string.Join("  ·  ", new[] { Info.OrigDesc ?? Info.Desc, Info.Adapter, Info.Format }
                .Where(s => !string.IsNullOrEmpty(s) && s != Info.Display).ToArray());
            Theme.Draw(g, details, Theme.FSub, new Rectangle(TX, 41, bx - TX, 18),
                Theme.Dim, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            if (on)
            {
                // An input device without Cap but with a Note shows that note in orange instead of
                // the meter.
                if (Info.Flow == EData.Capture && Cap == null && Note != null)
                    Theme.Draw(g, Note, Theme.FSub, new Rectangle(TX, 64, bx - TX, 18),
                        Theme.Orange, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                else DrawMeter(g);
                DrawVol(g);
            }
            else
            {
                // Inactive cards show a status line instead of meter and volume; any state besides
                // disabled and unplugged reads as absent.
                string msg = Info.State == DeviceState.Disabled
                    ? "Désactivé  ·  bouton Activer pour le rendre disponible"
                    : Info.State == DeviceState.Unplugged
                        ? "Débranché  ·  brancher le câble ou la prise jack"
                        : "Absent  ·  pilote présent, matériel non détecté";
                Theme.Draw(g, msg, Theme.FSub, new Rectangle(TX, 66, bx - TX, 18),
                    Info.State == DeviceState.Unplugged ? Theme.Orange : Theme.Faint,
                    TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            }

            // boutons
            DrawBtn(g, rBtn1, btn1, btn1On, true, btn1On ? -1 : 10, hover == rBtn1);
            // The power icon is green while active and brightens when hovered.
            if (CanPower)
                Icons.Draw(g, 17, rPower.X + 3, rPower.Y + 3, 18, hover == rPower ? Theme.Text : on ? Theme.Green : Theme.Faint);
            if (btn2 != null)
            {
                // The merged stop button names music playback separately.
                if (Playing != null) DrawBtn(g, Btn2Rect, Playing == "music" ? "Arrêter la musique" : "Arrêter", true, true, 12, hover == Btn2Rect);
                else
                {
                    DrawBtn(g, rBtn2, btn2, true, false, 9, hover == rBtn2);
                    // The third button gets an empty caption.
                    DrawBtn(g, rBtn3, "", true, false, 13, hover == rBtn3);
                }
            }
        }

        void DrawMeter(Graphics g)
        {
            const int barW = 4, gap = 2;
            Rectangle r = rMeter;
            // Each segment is a 4 px bar plus a 2 px gap; width 174 gives 176 / 6 = 29 segments,
            // at least 8.
            int segs = Math.Max(8, (r.Width + gap) / (barW + gap));
            float f = Theme.DbFrac(level), hf = Theme.DbFrac(hold);
            // The held level lights one segment, capped at the last; -1 means no peak mark.
            int peakSeg = hf > 0 ? Math.Min(segs - 1, (int)(hf * segs)) : -1;
            var sm = g.SmoothingMode;
            // Antialiasing is turned off for crisp bars and restored after.
            g.SmoothingMode = SmoothingMode.None;
            for (int i = 0; i < segs; i++)
            {
                // Segments are tested at their centre: with 29 segments and f 0.5, indexes 0 to 14
                // light. Zones are green below 0.7, yellow below 0.9, red above, and all faint
                // when muted. Unlit segments are alpha 26, the peak alpha 220.
                float p = (i + 0.5f) / segs;
                Color baseC = muted ? Theme.Faint : (p < 0.7f ? Theme.Green : p < 0.9f ? Theme.Yellow : Theme.Red);
                Color c = p <= f ? baseC : (i == peakSeg ? Color.FromArgb(220, baseC) : Color.FromArgb(26, baseC));
                using (var b = new SolidBrush(c)) g.FillRectangle(b, r.X + i * (barW + gap), r.Y, barW, r.Height);
            }
            g.SmoothingMode = sm;
            // hold is a linear amplitude: 0.1 reads -20 dB, and anything at or below 0.001 (-60
            // dB) reads "silence".
            bool any = hold > 0.001f;
            string lab = any ? (20 * Math.Log10(hold)).ToString("0") + " dB" : "silence";
            Theme.Draw(g, lab, Theme.FSub, new Rectangle(r.Right + 10, r.Y - 6, 56, 20),
                any ? Theme.Text : Theme.Faint,
                TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        }

        void DrawVol(Graphics g)
        {
            // Without a volume control, or with a negative volume, nothing is drawn.
            if (Vol == null || volume < 0) return;
            Icons.Draw(g, muted ? 11 : 0, rMute.X + 3, rMute.Y + 3, 16,
                muted ? Theme.Red : hover == rMute ? Theme.Text : Theme.Dim);
            Rectangle r = rVol;
            Theme.Fill(g, r, 2, Theme.Track);
            // Example: volume 0.5 on a 146 px track fills 73 px.
            int fw = (int)(volume * r.Width);
            if (fw > 0)
            {
                var fr = new RectangleF(r.X, r.Y, fw, r.Height);
                if (muted) Theme.Fill(g, fr, 2, Theme.Faint);
                else Theme.FillBrand(g, fr, 2);
            }
            // The knob grows from 13 to 16 px while dragged or hovered, over a shadow offset 1.5
            // px down.
            bool big = dragVol || hover == rVol;
            float ph = big ? 16 : 13;
            float px = r.X + fw, py = r.Y + r.Height / 2f;
            using (var shadow = new SolidBrush(Color.FromArgb(70, 0, 0, 0)))
                g.FillEllipse(shadow, px - ph / 2, py - ph / 2 + 1.5f, ph, ph);
            using (var h = new SolidBrush(muted ? Theme.Dim : Color.White)) g.FillEllipse(h, px - ph / 2, py - ph / 2, ph, ph);
            // The percentage is rounded: 0.456 shows 46 %.
            Theme.Draw(g, muted ? "muet" : ((int)Math.Round(volume * 100)) + " %", Theme.FSub, new Rectangle(r.Right + 14, r.Y - 8, 48, 20),
                muted ? Theme.Red : Theme.Text,
                TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        }
    }
}
