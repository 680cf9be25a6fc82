/*
 * Base control for one audio endpoint that polls a peak meter and an endpoint-volume interface on
 * each Tick. It smooths readings into decaying peak and hold values, both overall and per channel.
 * Tick drains the capture monitor, reads peaks, re-reads volume, mute and pan every twelfth call,
 * and then lets the subclass repaint through InvalidateMeters. MeterCols turns the per-channel
 * state into display columns using routing settings from MixEngine. User actions leave through
 * Fire and the Command event, and Dispose releases Cap, Meter and Vol.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace CrazySound {

// Vue commune d'un périphérique : meters (peak+hold), volume, muet, panoramique.
abstract class DeviceView : Control {
    public DeviceInfo Info;
    public IAudioMeterInformation Meter;
    public IAudioEndpointVolume Vol;
    public CaptureMonitor Cap;
    public string Note, Playing;
    protected float level, hold;

    /// <summary>
    /// Stays -1 until a successful ReadVol, and VolumeValue exposes that value unchanged.
    /// </summary>
    protected float volume = -1;
    protected float volDb;
    protected int holdTicks;
    protected int tick;
    protected bool muted;
    public float Pan;
    protected bool PanOk;
    public event Action<DeviceView, string> Command;

    protected DeviceView(DeviceInfo i) {
        Info = i;
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Theme.Bg;
    }
    protected bool Active => Info.State == DeviceState.Active;
    public DateTime NewUntil = DateTime.MinValue;
    /// <summary>
    /// When Sub is 1 (the view MeterCols maps to the D channel and GainB in split mode), power is
    /// never offered, whatever the device state.
    /// </summary>
    protected bool CanPower => Sub != 1 && (Info.State == DeviceState.Active || Info.State == DeviceState.Disabled);
    protected virtual bool WantChannels => Info.Flow == EData.Capture;

    protected void Fire(string cmd) {
        if (Command != null) Command(this, cmd);
    }

    // Chaque voie a son propre peak et son propre hold.
    protected float[] chPeak = new float[2], chHold = new float[2];
    int[] chHoldTicks = new int[2];
    float[] chLong = new float[2];                 // marqueurs très lents : occupation des côtés
    int shownSide = -1;
    // Occupation des côtés d'après les marqueurs très lents : 0 (G), 1 (D) ou -1.
    public int OneSide = -1;
    float[] tmp = new float[16];
    /// <summary>
    /// Each tick the slow markers lose 0.5%. One side wins only when the louder marker is more than
    /// ten times the other: for example, G 0.5 and D 0.04 gives 0, and D 0.06 gives -1. While both
    /// markers stay at or below 0.01, OneSide keeps its last value.
    /// </summary>
    void TrackSides(float l, float r) {
        chLong[0] = Math.Max(l, chLong[0] * 0.995f);            // décroissance très lente
        chLong[1] = Math.Max(r, chLong[1] * 0.995f);
        float gg = chLong[0], dd = chLong[1];
        float mx = Math.Max(gg, dd), st = Math.Min(gg, dd);
        if (mx > 0.01f)
            OneSide = mx > 10 * Math.Max(st, 1e-6f) ? (gg > dd ? 0 : 1) : -1;
    }

    // Niveau affiché pour le mode actif.
    public float ModeLevel {
        get {
            // Non-channel views report the smoothed overall peak; channel views report the loudest
            // routed column.
            if (!WantChannels) return level;
            MeterCols(out var pk, out _, out _);
            return pk.Max();
        }
    }

    // Libellé du mode de routage.
    public static string ModeLabel(string m, int oneSide) => m switch {
        "g" => "MONO G", "d" => "MONO D", "m" => "MERGE G+D", "split" => "SPLIT G | D", _ => "STÉRÉO"
    };
    // Colonnes de meters selon le mode de routage et les gains en cours.
    public void MeterCols(out float[] pk, out float[] hd, out string[] lab) {
        // Render endpoints always get the raw G/D pair, with no routing gains applied.
        if (Info.Flow != EData.Capture) { pk = new float[] { chPeak[0], chPeak[1] }; hd = new float[] { chHold[0], chHold[1] }; lab = new[] { "G", "D" }; return; }
        var p = MixEngine.Get(Info.Id);
        float ga = MixEngine.Lin(p.GainA), gb = MixEngine.Lin(p.GainB);
        string m = p.Mode;
        // In split mode, Sub 1 shows the right channel scaled by GainB; any other Sub shows the
        // left channel scaled by GainA.
        if (m == "split") { int c = Sub == 1 ? 1 : 0; float gain = Sub == 1 ? gb : ga; pk = new[] { chPeak[c] * gain }; hd = new[] { chHold[c] * gain }; lab = new[] { c == 0 ? "G" : "D" }; return; }
        if (m == "g") { pk = new[] { chPeak[0] * ga }; hd = new[] { chHold[0] * ga }; lab = new[] { "G" }; return; }
        if (m == "d") { pk = new[] { chPeak[1] * ga }; hd = new[] { chHold[1] * ga }; lab = new[] { "D" }; return; }
        if (m == "m") { pk = new[] { (chPeak[0] + chPeak[1]) / 2 * ga }; hd = new[] { (chHold[0] + chHold[1]) / 2 * ga }; lab = new[] { "G+D" }; return; }
        // In stereo, PanA attenuates only the side it moves away from: PanA 0.3 gives lo 0.7 and
        // hi 1.
        float lo = Math.Min(1, 1 - p.PanA), hi = Math.Min(1, 1 + p.PanA);
        pk = new[] { chPeak[0] * ga * lo, chPeak[1] * ga * hi };
        hd = new[] { chHold[0] * ga * lo, chHold[1] * ga * hi };
        lab = new[] { "G", "D" };
    }
    public float Level => level;
    /// <summary>
    /// The pan is applied on top of the current master scalar. With master 0.8 and p 0.5, the left
    /// channel gets 0.4 and the right gets 0.8. If the master read fails, nothing changes.
    /// </summary>
    protected void SetPan(float p) {
        if (Vol == null || !PanOk) return;
        p = Math.Max(-1f, Math.Min(1f, p));
        // Values within ±0.04 snap to the exact centre.
        if (Math.Abs(p) < 0.04f) p = 0;
        if (Vol.GetMasterVolumeLevelScalar(out float m) != 0) return;
        var none = Guid.Empty;
        Vol.SetChannelVolumeLevelScalar(0, m * (1 - Math.Max(0, p)), ref none);
        Vol.SetChannelVolumeLevelScalar(1, m * (1 - Math.Max(0, -p)), ref none);
        Pan = p;
        Invalidate();
    }
    public bool CanPan => PanOk;
    public float VolumeValue => volume;
    public bool IsMuted => muted;
    public void SetPanExt(float p) { SetPan(p); }
    public void SetVolumeExt(float v) { SetVolume(v); }
    public void ToggleMuteExt() { ToggleMute(); }

    /// <summary>
    /// Each reading is stored only when its call returns 0, so a failed read keeps the previous
    /// value.
    /// </summary>
    public void ReadVol() {
        if (Vol == null) return;
        if (Vol.GetMasterVolumeLevelScalar(out float v) == 0) volume = v;
        if (Vol.GetMasterVolumeLevel(out float d) == 0) volDb = d;
        if (Vol.GetMute(out bool m) == 0) muted = m;
        // Deux canaux seulement : le panoramique n'a de sens qu'en stéréo.
        if (Vol.GetChannelCount(out int cc) == 0 && cc == 2
            && Vol.GetChannelVolumeLevelScalar(0, out float cg) == 0 && Vol.GetChannelVolumeLevelScalar(1, out float cd) == 0) {
            PanOk = true;
            // This inverts SetPan's split. For cg 0.4 and cd 0.8, cd is not below cg, so Pan
            // becomes 1 - 0.4/0.8 = 0.5. When both channels are silent, Pan is 0.
            Pan = Math.Max(cg, cd) <= 0.0001f ? 0f : cd < cg ? -(1f - cd / cg) : 1f - cg / Math.Max(cd, 1e-6f);
        }
    }
    protected void SetVolume(float v) {
        if (Vol == null) return;
        v = Math.Max(0f, Math.Min(1f, v));
        var none = Guid.Empty;
        // The local value and the dB reading update without checking the set call's result.
        Vol.SetMasterVolumeLevelScalar(v, ref none);
        volume = v;
        if (Vol.GetMasterVolumeLevel(out float d) == 0) volDb = d;
        Invalidate();
    }
    protected void ToggleMute() {
        if (Vol == null) return;
        var none = Guid.Empty;
        // The flag flips even if SetMute fails; the next ReadVol brings it back in line.
        Vol.SetMute(!muted, ref none);
        muted = !muted;
        Invalidate();
    }
    /// <summary>
    /// The peak falls by 18% per tick. The hold stays for 35 ticks after a new maximum, then falls
    /// 8% per tick but never below the current peak.
    /// </summary>
    void Upd(int c, float p) {
        chPeak[c] = Math.Max(p, chPeak[c] * 0.82f);
        if (p >= chHold[c]) { chHold[c] = p; chHoldTicks[c] = 35; } else if (--chHoldTicks[c] < 0) chHold[c] = Math.Max(p, chHold[c] * 0.92f);
    }
    public void Tick() {
        if (!Active) return;
        try {
            if (Cap != null) Cap.Drain();
            float p = 0;
            // A failed read counts as silence.
            if (Meter != null && Meter.GetPeakValue(out p) != 0) p = 0;
            level = Math.Max(p, level * 0.82f);
            if (p >= hold) { hold = p; holdTicks = 35; } else if (--holdTicks < 0) hold = Math.Max(p, hold * 0.92f);
            // On garde le pic général (`level`) et, quand c'est stéréo, les vrais canaux,
            // atténués selon la balance.
            if (WantChannels) {
                int cc = 0; float g = p, d = p;
                // If the per-channel read fails, both sides use the overall peak. A mono endpoint
                // copies channel 0 to D. At most 16 channels are read into tmp.
                if (Meter != null && Meter.GetMeteringChannelCount(out cc) == 0 && cc > 0
                    && Meter.GetChannelsPeakValues(Math.Min(cc, 16), tmp) == 0) { g = tmp[0]; d = cc > 1 ? tmp[1] : tmp[0]; }
                // The bars follow the balance: Pan 0.5 gives G a factor of 0.5 and D a factor of
                // 1.
                float gf = PanOk ? 1 - Math.Max(0, Pan) : 1f, df = PanOk ? 1 - Math.Max(0, -Pan) : 1f;
                Upd(0, g * gf);
                Upd(1, d * df);
                if (cc > 1) TrackSides(g, d);   // vrais côtés du signal, pas la barre G/D
            }
            // Volume is polled on ticks 0, 12, 24 and so on, rather than on every tick.
            if (tick++ % 12 == 0) ReadVol();
        } catch { Meter = null; }
        // A full repaint happens only when the side marker changes; otherwise only the meters are
        // invalidated.
        if (OneSide != shownSide) { shownSide = OneSide; Invalidate(); }
        InvalidateMeters();
    }
    protected abstract void InvalidateMeters();

    protected override void Dispose(bool disposing) {
        if (Cap != null) { Cap.Dispose(); Cap = null; }
        Core.Release(Meter); Core.Release(Vol); Meter = null; Vol = null;
        base.Dispose(disposing);
    }

    public int Sub = -1;
    // Mode d'entrée d'un canal : "st" (paire), "g" ou "d".
    public string InputMode = "st";
    /// <summary>
    /// Null text draws nothing, and empty text draws the icon alone. Hover shading applies only to
    /// enabled buttons. The text plus the icon slot (21 pixels, or 14 with no text) is centred, and
    /// the corner radius is capped at 17.
    /// </summary>
    protected void DrawBtn(Graphics g, Rectangle r, string text, bool on, bool primary, int icon, bool h) {
        if (text == null) return;
        h = h && on;
        var rr = new RectangleF(r.X + 0.5f, r.Y + 0.5f, r.Width - 1, r.Height - 1);
        float rad = Math.Min(r.Height / 2f - 1, 17);
        Color fg;
        if (!on) {
            Theme.Fill(g, rr, rad, Color.FromArgb(30, 32, 42));
            fg = Theme.Dim;
        } else if (primary) {
            Theme.FillBrand(g, rr, rad);
            if (h) Theme.Fill(g, rr, rad, Color.FromArgb(34, 255, 255, 255));
            fg = Color.White;
        } else {
            Theme.Fill(g, rr, rad, h ? Color.FromArgb(40, 43, 57) : Color.FromArgb(29, 31, 40));
            Theme.Stroke(g, rr, rad, h ? Color.FromArgb(72, 77, 98) : Theme.Border, 1f);
            fg = Theme.Text;
        }
        int w = text == "" ? 0 : Theme.Measure(g, text, Theme.FBtn);
        int iw = icon >= 0 ? (text == "" ? 14 : 21) : 0;
        int x = r.X + (r.Width - w - iw) / 2;
        if (icon >= 0) Icons.Draw(g, icon, x, r.Y + (r.Height - 14) / 2f, 14f, on ? (primary ? Color.White : Theme.BrandB) : Theme.BrandB);
        if (text != "") Theme.Draw(g, text, Theme.FBtn, new Rectangle(x + iw, r.Y, w + 4, r.Height), fg,
            TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }
    public int ColorIdx = -1;

}
}
