/*
 * Draws one audio device as a 140-pixel card and turns mouse input on it into changes. The card
 * holds a name plate, a power icon, status LEDs, test or input-mode buttons, balance and mix
 * sliders, a vertical volume fader, a segmented level meter with a numeric readout, and mute and
 * default buttons. OnResize lays out the control rectangles from the device's flow and the card
 * height, and HitAt, the mouse handlers and OnPaint all share them. Volume and Windows balance go
 * through the base-class setters. Microphone gain, mix pan and per-voice mute are written straight
 * into the device's MixEngine entry, followed by a "mixsave" event. Host actions such as rename,
 * enable, default or test are only announced through Fire with a keyword.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace CrazySound {

    /// <summary>Carte “une chaîne” : un appareil = un fader, des meters, peak, mute, par défaut.</summary>
    class ChannelStrip : DeviceView {
        /// <summary>
        /// Card width in pixels; the layout rectangles are sized for it, and both InvalidateMeters
        /// and the bottom label span the full W.
        /// </summary>
        public const int W = 140;

        /// <summary>
        /// Drag flags for the fader, the Windows balance, the mic gain and the mix pan. OnMouseDown
        /// sets at most one of them and returns, and OnMouseUp clears all four together. hot is
        /// true while the pointer is over the card and selects the highlighted card colours.
        /// </summary>
        bool drag, dragPan, dragGain, dragEPan, hot;

        /// <summary>
        /// Rebuilt in OnResize. rTest, rStop and rMode share one row; which of them is live depends
        /// on HasTest, Playing and the capture flow.
        /// </summary>
        Rectangle rScrib, rPower, rTest, rMusic, rStop, rMode, rGain, rEPan, rPan, rMute, rDef;
        // Mesure d'appareil (vue appareil) : fader vertical + meter vidéo + chiffres + mute d'appareil.
        Rectangle rFader, rMeters, rRead;

        /// <summary>
        /// Rectangle returned by HitAt for the pointer, or Rectangle.Empty. Paint code compares it
        /// by value with each control rectangle to draw hover states.
        /// </summary>
        Rectangle hover;

        /// <summary>
        /// Both are fixed at construction from the DeviceInfo, so later changes to it do not reach
        /// them.
        /// </summary>
        int iconKind;
        string shortName;
        public string ChannelLabel = ""; // « Canal 2 » : l'ID matériel d'une entrée, discret, en bas

        /// <summary>
        /// These fonts are static, so every strip shares one instance of each.
        /// </summary>
        static Font fLed = new Font("Segoe UI Semibold", 7f);
        static Font fScale = new Font("Segoe UI", 7f);
        static Font fRead = new Font("Segoe UI Semibold", 10f);
        static Font fVert = new Font("Segoe UI Semibold", 12f);
        static Font fMute = new Font("Segoe UI Semibold", 9.5f);

        /// <summary>
        /// Selectable lets the card take focus. The display name prefers the alias, then a fixed
        /// label for loopback devices, then the description, and finally the raw name.
        /// </summary>
        public ChannelStrip(DeviceInfo i) : base(i) {
            Width = W;
            Margin = new Padding(0, 0, 10, 10);
            SetStyle(ControlStyles.Selectable, true);
            iconKind = Icons.ForDevice(i);
            shortName = !string.IsNullOrEmpty(i.Alias) ? i.Alias :
                        i.IsLoopback ? "Son du PC" :
                        !string.IsNullOrEmpty(i.Desc) ? i.Desc : i.Name;
        }

        protected override bool WantChannels { get { return true; } } // la chaîne A/D d'une entrée appartient à la carte

        // Zone de fader verticale (sous le titre, au-dessus des boutons)
        int FTop { get { return Info.Flow == EData.Capture ? 284 : 194; } }
        /// <summary>
        /// The fader zone starts at 284 for capture devices, leaving room for the gain, mix-pan and
        /// balance sliders, and at 194 otherwise. Its bottom leaves 162 px for the readout, mute
        /// and default buttons, but the zone is never shorter than 120 px. Example: a render card
        /// 600 px tall gives FTop 194 and FBot 438.
        /// </summary>
        int FBot { get { return Math.Max(FTop + 120, Height - 162); } }
        int SlotX { get { return 60; } }   // fader + jauge réunis en bloc centré
        /// <summary>
        /// Knob travel leaves 14 px at each end, so the knob centre goes from FBot-14 at volume 0
        /// to FTop+14 at volume 1. With FTop 194 and FBot 438, Travel is 216 and volume 0.5 sits at
        /// y 316. VolFromY is the exact inverse and does not clamp, so clicks beyond the travel
        /// hand SetVolume values outside 0–1.
        /// </summary>
        float Travel { get { return FBot - FTop - 28; } }
        float KnobY(float v) { return FBot - 14 - v * Travel; }
        float VolFromY(int y) { return (FBot - 14 - y) / Travel; }

        protected override void OnResize(EventArgs e) {
            base.OnResize(e);
            // Positions are absolute within the card. rPower lies inside rScrib, which is why
            // HitAt tests it first. Rectangles are only rebuilt here, so the parts that depend on
            // Height or Info.Flow update on resize.
            rScrib = new Rectangle(10, 10, 120, 60);
            rPower = new Rectangle(104, 13, 22, 22);
            rTest = new Rectangle(10, 110, 78, 30);
            rMusic = new Rectangle(94, 110, 36, 30);
            rStop = new Rectangle(10, 110, 120, 30);
            rMode = new Rectangle(10, 110, 120, 30);
            rGain = new Rectangle(12, 166, 116, 20);   // micros : remplace l'en-tête (plus de VU là)
            rEPan = new Rectangle(12, 210, 116, 20);
            // Balance : sous les curseurs du mixeur, sinon sous la scribble (sources)
            rPan = new Rectangle(12, Info.Flow == EData.Capture ? 254 : 164, 116, 20);
            // The fader block spans x 34–88 around SlotX 60 and the meters sit at x 106–130. The
            // readout box lies 10 px below the fader zone, and the mute and default buttons hang
            // from the bottom edge.
            rFader = new Rectangle(34, FTop, 54, FBot - FTop);
            // 3 px d'actif + 1 de blanc, largeur fixe, serré dans le slot : rien ne déborde
            rMeters = new Rectangle(106, FTop, 24, FBot - FTop);
            rRead = new Rectangle(10, FBot + 10, 120, 30);
            rMute = new Rectangle(10, Height - 114, 120, 36);
            rDef = new Rectangle(10, Height - 70, 120, 32);
        }

        protected override void InvalidateMeters() {
            // Repaints the band from 4 px above the fader zone down to FBot+46. That band covers
            // the fader, the meter bars with their labels, and the readout box, which ends at
            // FBot+40.
            Invalidate(new Rectangle(0, FTop - 4, W, FBot - FTop + 50));
        }

        protected override void OnMouseEnter(EventArgs e) {
            base.OnMouseEnter(e);
            hot = true;
            // Focusing an active card on hover lets it receive wheel events without a click first.
            if (Active) Focus();
            Invalidate();
        }
        protected override void OnMouseLeave(EventArgs e) {
            base.OnMouseLeave(e);
            // Clearing hover keeps a control from staying highlighted after the pointer leaves.
            hot = false; hover = Rectangle.Empty; Cursor = Cursors.Default;
            Invalidate();
        }

        /// <summary>
        /// Test and music buttons exist only on active render devices.
        /// </summary>
        bool HasTest { get { return Active && Info.Flow == EData.Render; } }
        /// <summary>
        /// False for the right voice of a split input (Sub 1). Otherwise it holds for an active
        /// device that is not yet both default and communications default, or for a disabled
        /// device, where the click enables it.
        /// </summary>
        bool DefClickable { get { return Sub != 1 && ((Active && (!Info.IsDefault || !Info.IsComm)) || Info.State == DeviceState.Disabled); } }

        /// <summary>
        /// The first match wins, so the order sets priority where rectangles overlap. The gain,
        /// mix-pan and balance strips are inflated by 4 px vertically, so a 20 px slider is 28 px
        /// tall to hit. OnMouseDown and OnMouseDoubleClick use the same inflation.
        /// </summary>
        Rectangle HitAt(Point p) {
            if (CanPower && rPower.Contains(p)) return rPower;
            if (rScrib.Contains(p)) return rScrib;
            if (HasTest && Playing != null && rStop.Contains(p)) return rStop;
            if (HasTest && Playing == null && rTest.Contains(p)) return rTest;
            if (HasTest && Playing == null && rMusic.Contains(p)) return rMusic;
            if (Active && Info.Flow == EData.Capture && rMode.Contains(p)) return rMode;
            if (IsMixIn) { var g = Rectangle.Inflate(rGain, 0, 4); if (g.Contains(p)) return rGain; }
            if (IsMixIn) { var e = Rectangle.Inflate(rEPan, 0, 4); if (e.Contains(p)) return rEPan; }
            if (Active && PanOk && Sub != 1) { var r = Rectangle.Inflate(rPan, 0, 4); if (r.Contains(p)) return rPan; }
            if (Active && Vol != null && rFader.Contains(p)) return rFader;
            if (Active && (IsSplit || Vol != null) && rMute.Contains(p)) return rMute;
            if (DefClickable && rDef.Contains(p)) return rDef;
            return Rectangle.Empty;
        }

        /// <summary>
        /// The right button always opens the menu. A left press checks gain, mix pan, Windows
        /// balance and then the fader, and sets one drag flag. It captures the mouse so moves
        /// outside the card keep arriving, and applies the value under the pointer at once, so a
        /// plain click jumps there.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Right) { Fire("menu"); return; }
            if (e.Button == MouseButtons.Left && IsMixIn) {
                var rg = Rectangle.Inflate(rGain, 0, 4);
                if (rg.Contains(e.Location)) { dragGain = true; Capture = true; SetGain(GainFromX(e.X)); return; }
            }
            if (e.Button == MouseButtons.Left && IsMixIn) {
                var re = Rectangle.Inflate(rEPan, 0, 4);
                if (re.Contains(e.Location)) { dragEPan = true; Capture = true; SetEPan(SliderPan(rEPan, e.X)); return; }
            }
            if (e.Button == MouseButtons.Left && Active && PanOk && Sub != 1) {
                var rp = Rectangle.Inflate(rPan, 0, 4);
                if (rp.Contains(e.Location)) { dragPan = true; Capture = true; SetPan(PanFromX(e.X)); return; }
            }
            if (e.Button == MouseButtons.Left && Active && Vol != null && rFader.Contains(e.Location)) {
                drag = true; Capture = true;
                SetVolume(VolFromY(e.Y));
            }
        }
        /// <summary>
        /// While a drag flag is set, a move only updates that value. Otherwise it tracks hover,
        /// repainting and swapping the cursor only when the hovered target changes: vertical resize
        /// over the fader, a hand over other controls.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            if (drag) { SetVolume(VolFromY(e.Y)); return; }
            if (dragPan) { SetPan(PanFromX(e.X)); return; }
            if (dragGain) { SetGain(GainFromX(e.X)); return; }
            if (dragEPan) { SetEPan(SliderPan(rEPan, e.X)); return; }
            var h = HitAt(e.Location);
            if (h != hover) { hover = h; Cursor = h.IsEmpty ? Cursors.Default : (h == rFader ? Cursors.SizeNS : Cursors.Hand); Invalidate(); }
        }
        /// <summary>
        /// Releasing any drag ends it and is not treated as a click. Only gain and mix-pan drags
        /// fire mixsave, once at release, because SetGain and SetEPan only write MixEngine and
        /// repaint.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e) {
            base.OnMouseUp(e);
            if (drag || dragPan || dragGain || dragEPan) {
                bool mixdrag = dragGain || dragEPan;
                drag = dragPan = dragGain = dragEPan = false; Capture = false; Invalidate();
                if (mixdrag) Fire("mixsave");
                return;
            }
            if (e.Button != MouseButtons.Left) return;
            var h = HitAt(e.Location);
            // Rectangle equality is by value, and rStop and rMode have identical bounds, so the
            // Playing check is what separates Stop from the input-mode button below.
            if (h == rPower) Fire(Active ? "disable" : "enable");
            else if (h == rScrib) Fire("rename");
            else if (h == rStop && Playing != null) Fire("stop");       // même caisse que Test/Musique
            else if (h == rTest) Fire("test");
            else if (h == rMusic) Fire("music");
            else if (h == rMode) Fire("inmode");       // micro : G+D → Stéréo → G seul → D seul
            else if (h == rMute) {
                // In split mode, mute toggles only this voice's MixEngine flag (MuteB for Sub 1,
                // MuteA otherwise) and saves, leaving the device mute untouched.
                if (IsSplit) {
                    var mm = MixEngine.Get(Info.Id);
                    if (Sub == 1) mm.MuteB = !mm.MuteB; else mm.MuteA = !mm.MuteA;
                    Invalidate(); Fire("mixsave");
                } else ToggleMute();
            }
            else if (h == rDef) Fire(Active ? "default" : "enable");
        }
        /// <summary>
        /// A double-click resets the control under the pointer: the fader to 1 (100%), the Windows
        /// balance to centre, gain to 0 dB and mix pan to centre. The mix resets save at once. The
        /// press events of the double-click have already applied the pointer's value; this
        /// overrides it.
        /// </summary>
        protected override void OnMouseDoubleClick(MouseEventArgs e) {
            base.OnMouseDoubleClick(e);
            if (e.Button == MouseButtons.Left && Active && Vol != null && rFader.Contains(e.Location)) SetVolume(1f);
            if (e.Button == MouseButtons.Left && Active && PanOk && Sub != 1
                && Rectangle.Inflate(rPan, 0, 4).Contains(e.Location)) SetPan(0);
            if (e.Button == MouseButtons.Left && IsMixIn && Rectangle.Inflate(rGain, 0, 4).Contains(e.Location)) { SetGain(0f); Fire("mixsave"); }
            if (e.Button == MouseButtons.Left && IsMixIn && Rectangle.Inflate(rEPan, 0, 4).Contains(e.Location)) { SetEPan(0f); Fire("mixsave"); }
        }
        protected override void OnMouseWheel(MouseEventArgs e) {
            base.OnMouseWheel(e);
            // Shift + molette : défile la rangée, comme ailleurs
            var sc = Parent as ScrollableControl;
            // Shift+wheel scrolls the parent row instead. AutoScrollPosition reads back negative,
            // so -X is the current offset; one notch down (Delta -120) moves 120 px right, floored
            // at 0.
            if ((ModifierKeys & Keys.Shift) != 0 && sc != null) {
                sc.AutoScrollPosition = new Point(Math.Max(0, -sc.AutoScrollPosition.X - e.Delta), 0);
                return;
            }
            // Each 120-unit notch changes volume by 0.02 (2%). It is skipped while volume is
            // negative.
            if (Active && Vol != null && volume >= 0f) SetVolume(volume + (e.Delta / 120f) * 0.02f);
        }

        // ============ paint ============

        protected override void OnPaint(PaintEventArgs e) {
            // Repaints the whole card each time, back to front: background, card body and border,
            // name plate, status rows, controls, fader, meters and labels. The default device gets
            // the brand stroke in place of the plain border.
            Graphics g = e.Graphics;
            g.Clear(Theme.Bg);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            bool on = Active, def = on && Info.IsDefault;
            var card = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            Theme.Fill(g, card, 14, on ? (hot ? Theme.CardHot : Theme.Card) : Theme.CardOff);
            if (def) Theme.StrokeBrand(g, card, 14, 1.6f);
            else Theme.Stroke(g, card, 14, hot ? Color.FromArgb(52, 56, 70) : Theme.Border);

            // A ColorIdx outside the palette, negative included, means no custom colour. onC comes
            // from Theme.OnColor and colours text and icons on a coloured plate.
            bool hasColor = ColorIdx >= 0 && ColorIdx < Theme.Palette.Length;
            Color colC = hasColor ? Theme.Palette[ColorIdx] : Color.Empty;
            Color onC = hasColor ? Theme.OnColor(colC) : Color.White;

            // Scribble (couleur + icône + nom + format)
            if (hasColor) Theme.Fill(g, rScrib, 10, on ? colC : Color.FromArgb(60, colC));
            else if (def) Theme.FillBrand(g, rScrib, 10);
            else Theme.Fill(g, rScrib, 10, on ? Color.FromArgb(36, 39, 54) : Color.FromArgb(24, 26, 33));
            if (hover == rScrib) Theme.Stroke(g, rScrib, 10, Theme.BrandB, 1.2f);
            // An 18 px icon at x 61 is centred on the card's middle at 70.
            Icons.Draw(g, iconKind, 61, rScrib.Y + 7, 18, (hasColor && on) ? onC : (def ? Color.White : (on ? Theme.BrandB : Theme.Faint)));

            // Power (coin sup. droit) : désactive/active l'appareil comme Windows — visible en entrée ET sortie
            if (CanPower)
                Icons.Draw(g, 17, rPower.X + 3, rPower.Y + 3, 16, hover == rPower ? ((hasColor && on) ? onC : Color.White) : (on ? ((hasColor && on) ? onC : (def ? Color.FromArgb(230, 255, 255, 255) : Theme.Green)) : Theme.Faint));

            // Split inputs add a side tag after the name: D for Sub 1, G otherwise.
            string tag = (Info.Flow == EData.Capture && InputMode == "split") ? (Sub == 1 ? " · D" : " · G") : "";
            TextRenderer.DrawText(g, shortName + tag, Theme.FBtn,
                new Rectangle(rScrib.X + 6, rScrib.Y + 27, rScrib.Width - 12, 32),
                (hasColor && on) ? onC : (def ? Color.White : (on ? Theme.Text : Theme.Dim)),
                TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);

            // OneSide 0 or 1 replaces the format line with a warning naming that side. Otherwise
            // loopback devices get a fixed caption and others show their short format, or a blank.
            if (OneSide >= 0)
                Theme.Draw(g, "un seul canal : " + (OneSide == 0 ? "gauche" : "droite"), fScale, new Rectangle(10, 74, 120, 14), Theme.Orange, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            else
                Theme.Draw(g, Info.IsLoopback ? "ce que le PC joue" : (string.IsNullOrEmpty(Info.FormatShort) ? " " : Info.FormatShort),
                    fScale, new Rectangle(10, 74, 120, 14), Info.IsLoopback ? Theme.BrandB : Theme.Faint, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);

            // DÉF lights for an active default device; COM lights for an active communications
            // default.
            DrawLed(g, 22, 94, "DÉF", def, Theme.BrandB);
            DrawLed(g, 76, 94, "COM", on && Info.IsComm, Color.FromArgb(167, 139, 250));

            // Barre d'action : test sortie (mono/stéréo) et consommation micro (G+D / stéréo / G / D)
            if (HasTest) {
                // While something plays, Test and the music button give way to one Stop button on
                // the same row.
                if (Playing != null) DrawBtn(g, rStop, "Stop", true, true, 12, hover == rStop);
                else { DrawBtn(g, rTest, "Test", true, false, 9, hover == rTest); DrawBtn(g, rMusic, "", true, false, 13, hover == rMusic); }
            }
            if (on && Info.Flow == EData.Capture) DrawBtn(g, rMode, DeviceView.ModeLabel(InputMode, OneSide), true, false, -1, hover == rMode);

            // Gain + balance du micro (le VU est dans l'en-tête : la jauge de point est partie)
            if (IsMixIn) {
                // Reads this voice's gain and mix pan (B for Sub 1, A otherwise). Gain maps
                // -12..+24 dB to 0..1, so 0 dB lands on the zero mark at 1/3 and +6 dB draws at
                // 0.5. Mix pan maps -1..+1 to 0..1 with the mark at the middle.
                var q = MixEngine.Get(Info.Id);
                float gdb = Sub == 1 ? q.GainB : q.GainA;
                float ep = Sub == 1 ? q.PanB : q.PanA;
                DrawSlider(g, rGain, "GAIN", (gdb > 0.05f ? "+" : "") + gdb.ToString("0.0") + " dB",
                    (gdb + 12f) / 36f, 1f / 3f, hover == rGain || dragGain, false);
                DrawSlider(g, rEPan, q.Mode == "st" ? "BALANCE MIX" : "PAN MIX", PanTxt(ep), (ep + 1f) / 2f, 0.5f,
                    hover == rEPan || dragEPan, true);
            }
            // Balance Windows (IAudioEndpointVolume) — pas du pan MixEngine
            if (on && PanOk && Sub != 1) DrawPan(g);

            // Without a usable fader the zone shows rotated text. An active card shows CANAL D for
            // the right voice, MESURE OFF for a capture device with a Note, or a dash; an inactive
            // card shows its state.
            if (on && Vol != null && volume >= 0f) DrawFader(g);
            else DrawVertical(g, on ? (Sub == 1 ? "CANAL D" : (Info.Flow == EData.Capture && Note != null ? "MESURE OFF" : "—"))
                                  : (Info.State == DeviceState.Disabled ? "DÉSACTIVÉ" : (Info.State == DeviceState.Unplugged ? "DÉBRANCHÉ" : "ABSENT")),
                                Info.State == DeviceState.Unplugged ? Theme.Orange : Theme.Faint);

            // Mesure d'appareil (vue appareil) : meter vidéo + chiffres + mute d'appareil
            if (on) DrawMeters(g);
            if (on) DrawReadout(g);
            // Split mode shows the voice mute; otherwise the device mute is shown.
            if (on && (IsSplit || Vol != null)) {
                bool hm = hover == rMute;
                bool mut = IsSplit ? VoiceMuted : muted;
                string lab = IsSplit ? "MUTE VOIE" : "MUTE";
                if (mut) Theme.Fill(g, rMute, 10, hm ? Color.FromArgb(240, 90, 90) : Color.FromArgb(220, 60, 60));
                else { Theme.Fill(g, rMute, 10, hm ? Color.FromArgb(46, 30, 34) : Color.FromArgb(32, 26, 30));
                    Theme.Stroke(g, rMute, 10, Color.FromArgb(90, 248, 113, 113)); }
                // The 16 px icon plus a 6 px gap take 22 px before the text, and sx centres icon
                // and text together in the button.
                int tw = Theme.Measure(g, lab, fMute), sx = rMute.X + (rMute.Width - tw - 22) / 2;
                Icons.Draw(g, 11, sx, rMute.Y + (rMute.Height - 16) / 2f, 16, mut ? Color.White : Theme.Red);
                Theme.Draw(g, lab, fMute, new Rectangle(sx + 22, rMute.Y, tw + 4, rMute.Height), mut ? Color.White : Theme.Red, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            }

            // Voie micro : liseré + bandeau G/D, comme au Mixeur — fond d'encoche pour surligner sur le halo
            if (IsSplit && Sub >= 0) {
                // Split voices get a gradient strip along the top, with colours reversed per side.
                // The SPLIT badge sits at the right for the left voice and at the left for the
                // right voice. Its background patch masks the strip where they overlap.
                var seg = Sub == 0 ? new RectangleF(24, 1, 116, 5) : new RectangleF(0, 1, 116, 5);
                using (var seb = new LinearGradientBrush(new RectangleF(seg.X - 1, 0, seg.Width + 2, 7),
                    Sub == 0 ? Theme.BrandA : Theme.BrandB, Sub == 0 ? Theme.BrandB : Theme.BrandA, 0f))
                    g.FillRectangle(seb, seg);
                Theme.Fill(g, new RectangleF(Sub == 0 ? 110 : 0, 0, 30, 14), 3, Theme.Bg);
                Theme.Draw(g, "SPLIT", fLed, new Rectangle(Sub == 0 ? 110 : 0, 0, 30, 12), Theme.BrandB,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            }

            // Active cards read Défaut when they hold both default roles and Par défaut otherwise,
            // greyed out when not clickable. Disabled cards show Activer. Other inactive states
            // draw no button.
            if (on) DrawBtn(g, rDef, (Info.IsDefault && Info.IsComm) ? "Défaut" : "Par défaut", DefClickable, true, DefClickable ? -1 : 10, hover == rDef);
            else if (Info.State == DeviceState.Disabled) DrawBtn(g, rDef, "Activer", true, true, -1, hover == rDef);

            // Repère discret : « Canal n » (ordre des appareils sous cette clé), ou NOUVEAU
            bool flash = DateTime.Now < NewUntil;
            // While the current time is before NewUntil the label shows NOUVEAU; it reverts only
            // on a later repaint.
            Theme.Draw(g, flash ? "NOUVEAU" : ChannelLabel, Theme.FSmall,
                new Rectangle(0, Height - 32, W, 22), flash ? Theme.Orange : (hasColor ? colC : Theme.Faint),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        }

        // --- micro : modèle + contrôles ---
        bool IsMixIn { get { return Active && Info.Flow == EData.Capture; } }
        /// <summary>
        /// Holds for capture devices in split mode even when inactive, unlike IsMixIn, which needs
        /// Active.
        /// </summary>
        bool IsSplit { get { return Info.Flow == EData.Capture && InputMode == "split"; } }
        bool VoiceMuted { get { var m = MixEngine.Get(Info.Id); return Sub == 1 ? m.MuteB : m.MuteA; } }
        /// <summary>
        /// Within 0.04 of centre the text is C; otherwise it is a side letter and a percent, so
        /// -0.35 gives "G 35".
        /// </summary>
        static string PanTxt(float p) { return Math.Abs(p) < 0.04f ? "C" : (p < 0 ? "G " : "D ") + (int)Math.Round(Math.Abs(p) * 100); }

        /// <summary>
        /// Maps x to 0–1 across the track and clamps. The track is inset 14 px on balance sliders,
        /// leaving room for the G and D letters, and 4 px otherwise. For rGain it runs from 16 to
        /// 124, so x 52 gives 1/3.
        /// </summary>
        float SliderT(Rectangle r, int x, bool lr) {
            int a = r.X + (lr ? 14 : 4), b = r.Right - (lr ? 14 : 4);
            return Math.Max(0f, Math.Min(1f, (x - a) / (float)(b - a)));
        }
        float GainFromX(int x) {
            // x 88 gives 2/3, which is +12 dB. Values round to 0.5 dB steps (3.3 becomes 3.5), and
            // anything within 0.7 dB of zero snaps to 0.
            float db = SliderT(rGain, x, false) * 36f - 12f;   // -12 à +24 dB, centre = 0 dB
            return Math.Abs(db) < 0.7f ? 0f : (float)Math.Round(db * 2) / 2f;   // pas de 0,5 dB, 0 aux abords du centre
        }
        float SliderPan(Rectangle r, int x) {
            // For rEPan the track runs from 26 to 114, so x 70 gives 0. Anything within 0.04 of
            // centre snaps to 0.
            float p = SliderT(r, x, true) * 2f - 1f;   // -1 = G … +1 = D, accrochage au centre
            return Math.Abs(p) < 0.04f ? 0f : p;
        }
        /// <summary>
        /// Writes only this voice's value into the shared MixEngine entry and repaints. Saving is
        /// left to the callers through mixsave.
        /// </summary>
        void SetGain(float db) { var m = MixEngine.Get(Info.Id); if (Sub == 1) m.GainB = db; else m.GainA = db; Invalidate(); }
        void SetEPan(float p) { var m = MixEngine.Get(Info.Id); if (Sub == 1) m.PanB = p; else m.PanA = p; Invalidate(); }

        // Glisseur horizontal avec repère central (curseur blanc, ligne fine)
        void DrawSlider(Graphics g, Rectangle r, string label, string val, float t, float zero, bool hot, bool lr) {
            // t is clamped only for drawing, and the value text dims when the knob sits on the
            // zero mark. The brand fill runs from the zero mark to the knob and is drawn only when
            // they are more than 1 px apart. The knob's shadow is offset 1.5 px down.
            t = Math.Max(0f, Math.Min(1f, t));
            bool atZero = Math.Abs(t - zero) < 0.005f;
            Theme.Draw(g, label, fLed, new Rectangle(r.X + 2, r.Y - 17, 80, 14), Theme.Faint,
                TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
            Theme.Draw(g, val, fLed, new Rectangle(r.Right - 60, r.Y - 17, 58, 14), atZero ? Theme.Dim : Theme.BrandB,
                TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.Right | TextFormatFlags.NoPadding);
            int cy = r.Y + r.Height / 2;
            int x0 = r.X + (lr ? 14 : 4), x1 = r.Right - (lr ? 14 : 4);
            if (lr) {
                Theme.Draw(g, "G", fScale, new Rectangle(r.X, r.Y, 12, r.Height), Theme.Faint, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                Theme.Draw(g, "D", fScale, new Rectangle(r.Right - 12, r.Y, 12, r.Height), Theme.Faint, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            }
            Theme.Fill(g, new RectangleF(x0, cy - 2, x1 - x0, 4), 2, Color.FromArgb(8, 9, 12));
            float zx = x0 + zero * (x1 - x0), kx = x0 + t * (x1 - x0);
            if (Math.Abs(kx - zx) > 1f) Theme.FillBrand(g, new RectangleF(Math.Min(zx, kx), cy - 2, Math.Abs(kx - zx), 4), 2);
            using (var pen = new Pen(Color.FromArgb(90, 96, 116))) g.DrawLine(pen, zx, cy - 6, zx, cy + 6);
            using (var sh = new SolidBrush(Color.FromArgb(70, 0, 0, 0))) g.FillEllipse(sh, kx - 6, cy - 4.5f, 12, 12);
            using (var kb = new SolidBrush(hot ? Theme.BrandB : Color.White)) g.FillEllipse(kb, kx - 6, cy - 6, 12, 12);
        }

        // Glisseur horizontal de balance : -1 (G) … +1 (D). Double-clic = centre.
        float PanFromX(int x) {
            // Centre-based mapping on the 26–114 track: x 92 gives (92-70)/44 = 0.5. The result is
            // clamped to ±1 and, unlike SliderPan, does not snap to centre.
            int x0 = rPan.X + 14, x1 = rPan.Right - 14;
            return Math.Max(-1, Math.Min(1, (x - (x0 + x1) / 2f) / ((x1 - x0) / 2f)));
        }
        void DrawPan(Graphics g) {
            // Draws the base-class Pan. Capture devices label it as the Windows balance to set it
            // apart from the mix pan. The knob sits at centre plus Pan times half the track, so
            // Pan -1 lands at x0.
            Rectangle r = rPan;
            bool atC = Math.Abs(Pan) < 0.04f;
            string val = atC ? "C" : ((Pan < 0 ? "G " : "D ") + (int)Math.Round(Math.Abs(Pan) * 100));
            Theme.Draw(g, Info.Flow == EData.Capture ? "BAL. WINDOWS" : "BALANCE", fLed, new Rectangle(r.X + 2, r.Y - 17, 80, 14), Theme.Faint,
                TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
            Theme.Draw(g, val, fLed, new Rectangle(r.Right - 44, r.Y - 17, 42, 14), atC ? Theme.Dim : Theme.BrandB,
                TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.Right | TextFormatFlags.NoPadding);
            int cy = r.Y + r.Height / 2, x0 = r.X + 14, x1 = r.Right - 14, cx = (x0 + x1) / 2;
            Theme.Draw(g, "G", fScale, new Rectangle(r.X, r.Y, 12, r.Height), Theme.Faint,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            Theme.Draw(g, "D", fScale, new Rectangle(r.Right - 12, r.Y, 12, r.Height), Theme.Faint,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            Theme.Fill(g, new RectangleF(x0, cy - 2, x1 - x0, 4), 2, Color.FromArgb(8, 9, 12));
            float kx = cx + Pan * (x1 - x0) / 2f;
            if (Math.Abs(kx - cx) > 1f) Theme.FillBrand(g, new RectangleF(Math.Min(cx, kx), cy - 2, Math.Abs(kx - cx), 4), 2);
            using (var pen = new Pen(Color.FromArgb(90, 96, 116))) g.DrawLine(pen, cx, cy - 6, cx, cy + 6);
            bool kh = hover == rPan || dragPan;
            using (var sh = new SolidBrush(Color.FromArgb(70, 0, 0, 0))) g.FillEllipse(sh, kx - 6, cy - 4.5f, 12, 12);
            using (var kb = new SolidBrush(kh ? Theme.BrandB : Color.White)) g.FillEllipse(kb, kx - 6, cy - 6, 12, 12);
        }

        void DrawLed(Graphics g, int x, int y, string text, bool on, Color c) {
            // A 14 px halo centred on the 8 px dot, drawn only when lit.
            if (on) using (var halo = new SolidBrush(Color.FromArgb(60, c))) g.FillEllipse(halo, x - 3, y - 3, 14, 14);
            using (var dot = new SolidBrush(on ? c : Color.FromArgb(45, 48, 60))) g.FillEllipse(dot, x, y, 8, 8);
            Theme.Draw(g, text, fLed, new Rectangle(x + 12, y - 4, 36, 16), on ? Theme.Text : Theme.Faint,
                TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
        }

        /// <summary>Texte vertical centré sur la zone du fader.</summary>
        void DrawVertical(Graphics g, string text, Color c) {
            // Saving and restoring the graphics state confines the translation and -90° rotation
            // to this text. The text reads bottom to top, centred at x 70 and the middle of the
            // fader zone.
            var st = g.Save();
            g.TranslateTransform(70, (FTop + FBot) / 2f);
            g.RotateTransform(-90);
            using (var b = new SolidBrush(c))
            using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                g.DrawString(text, fVert, b, 0, 0, sf);
            g.Restore(st);
        }

        void DrawFader(Graphics g) {
            int cx = SlotX;   // axe de l'épée, aussi l'axe du meter

            // graduations de part et d'autre de la gorge (côté fader exclusivement)
            using (var tk = new Pen(Color.FromArgb(60, 64, 80)))
                for (int i = 0; i <= 16; i++) {
                    // 17 ticks in steps of 1/16; every fourth is long, so the long ticks fall at
                    // 0, 25, 50, 75 and 100, matching the numbers drawn next.
                    float y = KnobY(i / 16f);
                    bool major = i % 4 == 0;
                    g.DrawLine(tk, major ? 36 : 40, y, 44, y);
                    g.DrawLine(tk, cx + 16, y, major ? cx + 24 : cx + 20, y);
                }
            float[] ticks = new float[] { 1f, 0.75f, 0.5f, 0.25f, 0f };
            foreach (float t in ticks) {
                Theme.Draw(g, ((int)(t * 100)).ToString(), fScale, new Rectangle(6, (int)KnobY(t) - 7, 28, 14), Theme.Faint,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.Right | TextFormatFlags.NoPadding);
            }

            // The track sits 8 px inside the zone and knob centres stay 14 px inside, so the 26 px
            // knob never leaves the zone.
            float y0 = FTop + 8, y1 = FBot - 8;
            float knobY = KnobY(volume);

            Theme.Fill(g, new RectangleF(cx - 3, y0, 6, y1 - y0), 3, Color.FromArgb(8, 9, 12));
            // Fills from the knob centre down to 2 px above the track end. It is skipped at 1 px
            // or less, and drawn grey while muted.
            var active = new RectangleF(cx - 2, knobY, 4, (y1 - knobY) - 2);
            if (active.Height > 1) {
                if (muted) Theme.Fill(g, active, 2, Theme.Faint);
                else using (var p = Theme.RR(active, 2))
                using (var b = new LinearGradientBrush(new RectangleF(active.X, active.Y - 1, active.Width, active.Height + 2), Theme.BrandB, Theme.BrandA, 90f))
                    g.FillPath(b, p);
            }

            // The knob spans x 39–81 around 60 with its shadow 3 px lower. Its centre line turns
            // red while muted.
            var kr = new RectangleF(cx - 21, knobY - 13, 42, 26);   // plus large : épaules dépassant la gorge
            Theme.Fill(g, new RectangleF(kr.X, kr.Y + 3, kr.Width, kr.Height), 6, Color.FromArgb(90, 0, 0, 0));
            using (var p = Theme.RR(kr, 6))
            using (var b = new LinearGradientBrush(kr, Color.FromArgb(96, 101, 120), Color.FromArgb(44, 47, 58), 90f)) {
                g.FillPath(b, p);
                Theme.Stroke(g, kr, 6, (drag || hover == rFader) ? Theme.BrandB : Color.FromArgb(110, 116, 136));
                using (var pen = new Pen(Color.FromArgb(40, 255, 255, 255))) {   // stries de poignée
                    g.DrawLine(pen, kr.X + 6, knobY - 6, kr.Right - 6, knobY - 6);
                    g.DrawLine(pen, kr.X + 6, knobY + 6, kr.Right - 6, knobY + 6);
                }
                using (var pen = new Pen(muted ? Theme.Red : Color.White, 2f))
                    g.DrawLine(pen, kr.X + 5, knobY, kr.Right - 5, knobY);
            }
        }

        /// <summary>Vu-mètre vidéo : paliers verts/jaunes/rouges, peak-hold en palier vif, mute = paliers éteints.
        /// Opaque ET plein cadre : on efface à la couleur du fond (pas de transparence qui montre la carte).</summary>
        void DrawMeters(Graphics g) {
            // Fits 3 px segments with 1 px gaps into the track, with a minimum of 10; a track from
            // 202 to 430 gives (228+1)/4 = 57. MeterCols supplies level, peak and label per
            // column. A single column draws 22 px wide; more columns draw 9 px with 4 px spacing,
            // so two fit the 24 px slot.
            int y0 = FTop + 8, y1 = FBot - 8;
            int segH = 3, gap = 1, segs = Math.Max(10, (y1 - y0 + gap) / (segH + gap));
            float[] cur, pk; string[] lab; MeterCols(out cur, out pk, out lab);
            int n = cur.Length, barW = n == 1 ? 22 : 9;
            var sm = g.SmoothingMode;   // carrés nets, pas de halo d'anticrénelage
            g.SmoothingMode = SmoothingMode.None;
            for (int c = 0; c < n; c++) {
                int bx = rMeters.X + c * (barW + gap * 4);
                // Theme.DbFrac turns each level into the fraction of bar height that the segment
                // positions are compared with.
                float lit = Theme.DbFrac(cur[c]);   // log, jamais linéaire (une barre linéaire = mesure fantôme)
                float pkL = Theme.DbFrac(pk[c]);
                // The peak-hold segment floors the fraction, capped at the top segment, and is -1
                // when there is no peak.
                int pkI = pkL > 0 ? Math.Min(segs - 1, (int)(pkL * segs)) : -1;
                // Clearing to the track colour first keeps the meter opaque over the card.
                using (var clr = new SolidBrush(Color.FromArgb(8, 9, 12)))
                    g.FillRectangle(clr, bx - 1, y0 - 1, barW + 2, y1 - y0 + 2);
                for (int i = 0; i < segs; i++) {
                    // Colour depends on segment position: centre under 70% green, under 90%
                    // yellow, red above. Everything turns grey when the device or the voice is
                    // muted. Lit segments take full colour, the peak segment alpha 230, the rest
                    // alpha 22.
                    float frac = (i + 0.5f) / segs;
                    Color col = (muted || (IsSplit && VoiceMuted)) ? Theme.Faint
                        : (frac < 0.70f ? Theme.Green : (frac < 0.90f ? Theme.Yellow : Theme.Red));
                    Color cc = frac <= lit ? col : (i == pkI ? Color.FromArgb(230, col) : Color.FromArgb(22, col));
                    using (var b = new SolidBrush(cc))
                        g.FillRectangle(b, bx, y1 - (i + 1) * (segH + gap) + gap, barW, segH);
                }
            }
            g.SmoothingMode = sm;
            // One column centres its label under the wide bar and highlights it for capture
            // devices not in st mode. Several columns label each 13 px step.
            if (n == 1)
                Theme.Draw(g, lab[0], fScale, new Rectangle(rMeters.X - 6, FBot - 6, 36, 12),
                    Info.Flow == EData.Capture && InputMode != "st" ? Theme.BrandB : Theme.Faint, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            else for (int c = 0; c < n; c++)
                Theme.Draw(g, lab[c], fScale, new Rectangle(rMeters.X - 1 + c * 13, FBot - 6, 11, 12), Theme.Faint,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        }

        /// <summary>Chiffres de mesure sous la barre : dB lus (log, comme le vu) + % du fader.</summary>
        void DrawReadout(Graphics g) {
            // The left half shows the rounded volume percent, MUTE while muted, or a dash when
            // there is no volume but a Note. The right half shows the loudest peak across columns
            // as 20·log10, so 0.5 reads -6 dB, and 0.001 or less reads -∞. Colour thresholds 0.7
            // and 0.9 match the meter.
            var r = rRead;
            Theme.Fill(g, r, 7, Color.FromArgb(9, 10, 14));
            Theme.Stroke(g, r, 7, Theme.Border);
            var l = new Rectangle(r.X + 8, r.Y, r.Width / 2 - 8, r.Height);
            var ri = new Rectangle(r.X + r.Width / 2, r.Y, r.Width / 2 - 8, r.Height);
            if (Vol != null && volume >= 0f)
                Theme.Draw(g, muted ? "MUTE" : ((int)Math.Round(volume * 100) + "%"), fRead, l, muted ? Theme.Red : Theme.BrandB,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
            else if (Note != null)
                Theme.Draw(g, "—", fRead, l, Theme.Faint, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
            float[] c, pk; string[] lab; MeterCols(out c, out pk, out lab);
            float peak = System.Linq.Enumerable.Max(pk);
            bool any = peak > 0.001f; float pkf = Theme.DbFrac(peak);
            Theme.Draw(g, any ? (20.0 * Math.Log10(peak)).ToString("0") + " dB" : "-∞", Theme.FSub, ri, !any ? Theme.Faint : (pkf > 0.9f ? Theme.Red : (pkf > 0.7f ? Theme.Yellow : Theme.Green)),
                TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.Right | TextFormatFlags.NoPadding);
        }
    }
}
