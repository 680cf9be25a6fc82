/*
 * Lists the machine's audio endpoints from the Windows device enumerator and rebuilds card or
 * console views whenever endpoint notifications arrive, a view toggle changes or a command changes
 * device state. Rebuilds come through a 400 ms debounce timer after notifications. Each rebuilt
 * DeviceView is re-seeded from dictionaries and settings that outlive the views, so test playback,
 * the NEW highlight, input mode, mix and colour survive the teardown. A 40 ms meter timer ticks
 * every row and drives the top bar and the bottom studio strip (file player, test recorder,
 * master). The studio's device combos are refilled from the same list on each rebuild. Row
 * commands come back as strings through OnCommand, which dispatches to default setting,
 * visibility, tone tests, renaming and menus.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Text;
using System.Linq;
using System.Windows.Forms;

namespace CrazySound
{
    class MainForm : Form
    {
        /// <summary>
        /// Endpoint state flags as reported by the enumerator; the code compares a device's state
        /// to them by equality, so a state is expected to be exactly one of these values.
        /// </summary>
        const int DEVICE_STATE_ACTIVE = 1;
        const int DEVICE_STATE_DISABLED = 2;
        const int DEVICE_STATE_NOTPRESENT = 4;
        const int DEVICE_STATE_UNPLUGGED = 8;
        /// <summary>
        /// Combined COM class-context flags passed to IMMDevice.Activate in Attach.
        /// </summary>
        const int CLSCTX_ALL = 23;
        const int S_OK = 0;
        /// <summary>
        /// Role numbers handed to SetDefaultEndpoint; SetDefault applies them one by one in the
        /// order given.
        /// </summary>
        const int ROLE_CONSOLE = 0, ROLE_MULTIMEDIA = 1, ROLE_COMMUNICATIONS = 2;

        /// <summary>
        /// Created once in the constructor, used by Rebuild and Attach, and released only when the
        /// form closes, after the notification callback is unregistered.
        /// </summary>
        IMMDeviceEnumerator en;
        NotifClient notif;
        FlowLayoutPanel pOut, pIn;
        SectionHeader hOut, hIn;
        StatusBar status;
        TopBar top;
        Toggle chkAbsent;
        Toggle chkMeterIn;
        Toggle chkLoop;
        /// <summary>
        /// One tone player per device id at most, because Play stops the old one first; this map
        /// outlives Rebuild so a fresh view can show that a test is still running.
        /// </summary>
        Dictionary<string, TonePlayer> players = new Dictionary<string, TonePlayer>();
        Timer tMeter, tDebounce;
        /// <summary>
        /// Views currently on screen, walked by the meter timer; ClearRows disposes them and
        /// empties the list on every rebuild.
        /// </summary>
        List<DeviceView> rows = new List<DeviceView>();
        SplitContainer split;
        /// <summary>
        /// Copied from the view selector at the start of Rebuild, before FitRows reads it to decide
        /// between fitting heights and fitting widths.
        /// </summary>
        bool consoleMode;
        Segmented view;
        /// <summary>
        /// Null until the first Rebuild, so devices already present at startup are never flagged as
        /// new.
        /// </summary>
        Dictionary<string, int> lastState;
        /// <summary>
        /// Expiry time of the NEW highlight per device id; Setup copies it onto each rebuilt view,
        /// and entries are overwritten but not removed.
        /// </summary>
        Dictionary<string, DateTime> newUntil = new Dictionary<string, DateTime>();

        // Strip Studio
        Block bPlay, bRec, bMaster;
        PillButton btnOpen, btnPlay, btnStopFile, btnRec, btnListen, btnFolder, btnMute;
        SeekBar seek;
        Toggle tglLoop, tglFollow, tglMon;
        DarkCombo cbOut, cbIn;
        MiniMeter recMeter, masterMeter;
        HSlider masterVol;
        FilePlayer filePlayer;
        /// <summary>
        /// Path of the last file started; it stays set after playback ends so Play and the seek bar
        /// can restart it.
        /// </summary>
        string curFile;
        /// <summary>
        /// lastTake is the path of the last successful recording; takeSub is the subtitle shown for
        /// it once no recording is running.
        /// </summary>
        string lastTake, takeSub;
        /// <summary>
        /// Last known duration, kept after the player finishes so the seek bar can still show the
        /// length and allow seeking into a stopped file.
        /// </summary>
        double curDur;
        /// <summary>
        /// Non-null only while a recording runs; the recorder's completion callback clears it.
        /// </summary>
        Recorder recorder;
        /// <summary>
        /// True while FillCombo repopulates a combo, so the SelectedIndexChanged handlers ignore
        /// selections made by code rather than by the user.
        /// </summary>
        bool filling;
        LiveMonitor monitor;

        public MainForm()
        {
            Text = "CrazySound";
            Size = new Size(1300, 840);
            MinimumSize = new Size(1280, 720);
            // Settings must be loaded before the view selector and the follow toggle read their
            // saved values below.
            Settings.Load();
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.Bg;
            ForeColor = Theme.Text;
            Font = Theme.FUi;
            // Falls back to a generated icon if the executable's icon cannot be read, and to no
            // icon if that also fails.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch { try { Icon = Logo.MakeIcon(); } catch { } }
            // The dark title bar needs a window handle, so it is applied once the handle exists.
            HandleCreated += (s, e) => Native.DarkTitle(Handle);

            top = new TopBar { Dock = DockStyle.Top, Height = 78 };

            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, BackColor = Theme.Bar, Padding = new Padding(0, 22, 20, 0) };
            // Index 1 is the console view; any other saved value opens the cards view.
            view = new Segmented(new[] { "Cartes", "Console" }, Settings.Get("vue", "cartes") == "console" ? 1 : 0) { Margin = new Padding(0, 0, 24, 0) };
            view.Changed += (s, e) => { Settings.Set("vue", view.Selected == 1 ? "console" : "cartes"); Rebuild(); };
            chkMeterIn = new Toggle("Mesurer les entrées", true) { Margin = new Padding(0, 3, 18, 0) };
            chkMeterIn.CheckedChanged += (s, e) => Rebuild();
            chkAbsent = new Toggle("Afficher les absents", false) { Margin = new Padding(0, 3, 22, 0) };
            chkAbsent.CheckedChanged += (s, e) => Rebuild();
            chkLoop = new Toggle("Test en boucle", false) { Margin = new Padding(0, 3, 22, 0) };
            chkLoop.CheckedChanged += (s, e) =>
            {
                // Only running chime tests follow the loop switch; left/right and music tests keep
                // the loop setting they started with.
                foreach (var p in players.Values) if (p.Mode == "chime") p.Loop = chkLoop.Checked;
            };
            var btnRefresh = new PillButton("Actualiser", false, 7) { Margin = new Padding(0, 0, 8, 0) };
            btnRefresh.Click += (s, e) => { Rebuild(); SetStatus("Liste actualisée", false); };
            var btnSound = new PillButton("Windows", false, 8) { Margin = new Padding(0) };
            // Opens the Windows Sound control panel.
            btnSound.Click += (s, e) => Launch("control.exe", "mmsys.cpl");
            actions.Controls.Add(view);
            actions.Controls.Add(chkMeterIn);
            actions.Controls.Add(chkAbsent);
            actions.Controls.Add(chkLoop);
            actions.Controls.Add(btnRefresh);
            actions.Controls.Add(btnSound);
            top.Controls.Add(actions);

            // Panneaux simples (cartes) et console scrollable (console)
            split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical, SplitterWidth = 8, BackColor = Theme.Bg };
            split.Panel1.BackColor = Theme.Bg;
            split.Panel2.BackColor = Theme.Bg;
            split.Panel1.Padding = new Padding(20, 12, 4, 0);
            split.Panel2.Padding = new Padding(12, 12, 10, 0);
            // Draws a 2-pixel line centred in the splitter, inset 24 pixels at top and bottom;
            // Math.Max keeps the height at zero when the splitter is shorter than 48 pixels.
            split.Paint += (s, e) => {
                var r = split.SplitterRectangle;
                using (var b = new SolidBrush(Theme.Border)) e.Graphics.FillRectangle(b, r.X + r.Width / 2 - 1, r.Y + 24, 2, Math.Max(0, r.Height - 48));
            };
            hOut = new SectionHeader("Sorties", 0) { Dock = DockStyle.Top, Height = 52 };
            hIn = new SectionHeader("Entrées", 3) { Dock = DockStyle.Top, Height = 52 };
            pOut = MakePanel();
            pIn = MakePanel();
            // The Fill panel is added before its Top header because WinForms docks from the end of
            // the collection, so the header takes its strip first and the panel fills what is
            // left.
            split.Panel1.Controls.Add(pOut);
            split.Panel1.Controls.Add(hOut);
            split.Panel2.Controls.Add(pIn);
            split.Panel2.Controls.Add(hIn);

            status = new StatusBar { Dock = DockStyle.Bottom, Height = 32 };
            // Same docking order rule: the status bar, added last, takes the very bottom, the
            // studio sits above it, and the split fills the remaining space.
            Controls.Add(split);
            Controls.Add(BuildStudio());
            Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = Theme.Border });
            Controls.Add(top);
            Controls.Add(status);

            // Anti-rafale : les branchements USB émettent des dizaines d'événements
            tDebounce = new Timer { Interval = 400 };
            // Each notification restarts this timer, so a burst of events produces a single
            // Rebuild 400 ms after the last one.
            tDebounce.Tick += (s, e) => { tDebounce.Stop(); Rebuild(); };
            // 40 ms gives about 25 meter refreshes per second for the rows, the top bar pulse and
            // the studio strip.
            tMeter = new Timer { Interval = 40 };
            tMeter.Tick += (s, e) =>
            {
                float master = 0f;
                foreach (var r in rows)
                {
                    r.Tick();
                    // The top bar pulse follows the level of the default output row; it stays at
                    // zero when no such row is shown.
                    if (r.Info.Flow == EData.Render && r.Info.IsDefault) master = r.Level;
                }
                top.Pulse(master);
                // Redraws the top bar only when the server state has changed, not on every tick.
                if (top.Net != CsServer.State) { top.Net = CsServer.State; top.Invalidate(); }
                UpdateStudio();
            };

            try { Aliases.Load(); }
            catch (Exception ex) { SetStatus("Lecture des noms personnalisés impossible : " + ex.Message, true); }
            en = Core.NewEnumerator();
            notif = new NotifClient(() =>
            {
                // The callback runs on a thread other than the UI thread, so it is posted with
                // BeginInvoke; it is skipped when the handle is not yet created or the form is
                // disposed, and exceptions are swallowed because the form may be closing.
                try { if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(() => { tDebounce.Stop(); tDebounce.Start(); })); } catch { }
            });
            en.RegisterEndpointNotificationCallback(notif);
            // Opens the tickets window without preparing a ticket.
            top.NetClick += (s, e) => OpenTickets(null, null);
            CsServer.StartHeartbeat();
            Load += (s, e) =>
            {
                double partage;
                // The saved split ratio is parsed with the invariant culture; unreadable text
                // falls back to an even split.
                if (!double.TryParse(Settings.Get("partage", "0.5"), NumberStyles.Float, CultureInfo.InvariantCulture, out partage)) partage = 0.5;
                // Clamped to 20–80 %: a saved 0.9 becomes 0.8, placing the splitter at 80 % of the
                // split's width.
                partage = Math.Max(0.20, Math.Min(0.80, partage));
                try
                {
                    // Setting minimum sizes or the distance can throw when the split is narrower
                    // than the minimums allow; the window then keeps its default split.
                    split.Panel1MinSize = 320;
                    split.Panel2MinSize = 320;
                    split.SplitterDistance = (int)(split.Width * partage);
                }
                catch { }
                // Subscribed only after the initial distance is set, so only later moves are
                // saved.
                split.SplitterMoved += (s2, e2) =>
                {
                    if (split.Width > 0)
                        Settings.Set("partage", ((double)split.SplitterDistance / split.Width).ToString("0.000", CultureInfo.InvariantCulture));
                    split.Invalidate();
                };
                // Done once all fixed controls exist; device views built later get drag and drop
                // in Setup.
                EnableDrop(this);
                Rebuild();
                tMeter.Start();
            };
            FormClosing += (s, e) =>
            {
                // Timers stop first so no tick touches rows or players while they are being torn
                // down below.
                tMeter.Stop();
                tDebounce.Stop();
                foreach (var p in players.Values) p.Stop();
                StopFile();
                StopMonitor();
                // Waits up to 3 seconds for the recorder to finish.
                if (recorder != null) { recorder.Stop(); recorder.Join(3000); }
                // The callback is unregistered before ClearRows and the enumerator release, so no
                // further notification is queued against a closing form.
                try { en.UnregisterEndpointNotificationCallback(notif); } catch { }
                ClearRows();
                Core.Release(en);
            };
        }

        FlowLayoutPanel MakePanel()
        {
            // Fills its parent; rows flow vertically and scroll instead of wrapping.
            FlowLayoutPanel p = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                BackColor = Theme.Bg
            };
            Native.DarkScroll(p);
            // Refits every row whenever the panel changes size.
            p.Resize += (s, e) => FitRows(p);
            return p;
        }

        // Console : chaque tranche prend toute la hauteur, les cartes la largeur du panneau.
        void FitRows(FlowLayoutPanel p)
        {
            if (consoleMode)
            {
                // Strips take the panel height minus a margin and the horizontal scrollbar, but
                // never less than 600: a 700-pixel panel with a 17-pixel scrollbar gives 671.
                int h = Math.Max(600, p.Height - 12 - SystemInformation.HorizontalScrollBarHeight);
                foreach (Control c in p.Controls) c.Height = h;
            }
            else
            {
                // Cards take the client width minus 8; below 200 pixels nothing is resized.
                int w = p.ClientSize.Width - 8;
                if (w < 200) return;
                foreach (Control c in p.Controls) c.Width = w;
            }
        }

        // ------------------------------------------- Strip Studio (lecteur, enregistreur, master)
        static string RecDir
        {
            // A CrazySound folder inside the user's Music folder; it is created on demand by the
            // folder button, not here.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), "CrazySound"); }
        }

        void UI(Action a)
        {
            // Used by player, recorder and monitor callbacks to reach the UI thread; the action is
            // dropped when there is no handle or the form is disposed.
            try { if (IsHandleCreated && !IsDisposed) BeginInvoke(a); } catch { }
        }

        static string Fmt(double sec)
        {
            // Negative times show as 0:00, and minutes are not wrapped into hours: 125.7 s gives
            // "2:05" and 3700 s gives "61:40".
            int s = (int)Math.Max(0, sec);
            return (s / 60) + ":" + (s % 60).ToString("00");
        }

        Label MiniLabel(string t)
        {
            return new Label { Text = t, AutoSize = true, ForeColor = Theme.Dim, BackColor = Theme.Card, Font = Theme.FSub };
        }

        DeviceView MasterRow()
        {
            // The active default output, or null; the master controls, the monitor and the top
            // pulse all act on this row.
            return rows.FirstOrDefault(r => r.Info.Flow == EData.Render && r.Info.IsDefault && r.Info.State == DEVICE_STATE_ACTIVE);
        }

        Control BuildStudio()
        {
            // Fixed-height bottom strip split into player, recorder and master columns at 42, 36
            // and 22 % of the width.
            TableLayoutPanel host = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 168, ColumnCount = 3, RowCount = 1, Padding = new Padding(20, 4, 20, 10), BackColor = Theme.Bg };
            host.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42));
            host.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 36));
            host.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 22));
            host.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            // ---- Lecteur de fichier
            bPlay = new Block("LECTEUR") { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 10, 0) };
            // Subtitle shown until a file is played.
            bPlay.SetSub("glisser un MP3 / WAV dans la fenêtre, ou Ouvrir");
            btnOpen = new PillButton("Ouvrir", false, 16);
            btnPlay = new PillButton("", true, 9) { Size = new Size(42, 34) };
            btnStopFile = new PillButton("", false, 12) { Size = new Size(42, 34) };
            seek = new SeekBar();
            tglLoop = new Toggle("Boucle", false);
            cbOut = new DarkCombo();
            Label lOut = MiniLabel("Sortie");
            // Each control gets the card background so it blends into the block it sits in.
            foreach (Control c in new Control[] { btnOpen, btnPlay, btnStopFile, seek, tglLoop, lOut, cbOut }) { c.BackColor = Theme.Card; bPlay.Controls.Add(c); }
            cbOut.BackColor = Color.FromArgb(30, 32, 42);
            bPlay.Resize += (s, e) =>
            {
                // Controls are placed by hand on every resize: the seek bar fills the gap between
                // the stop button and the loop toggle (at least 60 pixels), and the output combo
                // is held between 120 and 380 pixels wide.
                int w = bPlay.Width;
                btnOpen.Location = new Point(16, 36);
                btnPlay.Location = new Point(btnOpen.Right + 10, 36);
                btnStopFile.Location = new Point(btnPlay.Right + 6, 36);
                tglLoop.Location = new Point(w - tglLoop.Width - 14, 39);
                seek.SetBounds(btnStopFile.Right + 12, 36, Math.Max(60, tglLoop.Left - btnStopFile.Right - 24), 34);
                lOut.Location = new Point(16, 85);
                cbOut.SetBounds(lOut.Right + 10, 81, Math.Max(120, Math.Min(380, w - lOut.Right - 26)), 24);
            };
            btnOpen.Click += (s, e) => OpenFile();
            btnPlay.Click += (s, e) =>
            {
                // Pauses or resumes when a player exists; otherwise replays the remembered file
                // from the start; with no file yet, asks for one.
                if (filePlayer != null) filePlayer.Paused = !filePlayer.Paused;
                else if (curFile != null) PlayFile(curFile, 0);
                else OpenFile();
            };
            btnStopFile.Click += (s, e) => StopFile();
            tglLoop.CheckedChanged += (s, e) => { if (filePlayer != null) filePlayer.Loop = tglLoop.Checked; };
            seek.Seek += v =>
            {
                // v is a fraction of the length: 0.5 on a 200-second file seeks to 100 s, or
                // restarts a stopped file at 100 s using the remembered duration.
                if (filePlayer != null) filePlayer.SeekTo(v * filePlayer.Duration);
                else if (curFile != null) PlayFile(curFile, v * curDur);
            };
            // Changing the output while playing restarts the same file on the new device at the
            // current position.
            cbOut.SelectedIndexChanged += (s, e) => { if (!filling && filePlayer != null) PlayFile(curFile, filePlayer.Position); };

            // ---- Enregistreur de test micro
            bRec = new Block("ENREGISTREUR TEST MICRO") { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 10, 0) };
            btnRec = new PillButton("REC", false, 15) { Accent = Color.FromArgb(220, 60, 60), Size = new Size(118, 34) };
            recMeter = new MiniMeter();
            cbIn = new DarkCombo();
            Label lIn = MiniLabel("Entrée");
            btnListen = new PillButton("Lire", false, 9) { Enabled = false, Height = 30 };
            // On by default; the saved "1"/"0" value restores the previous choice.
            tglFollow = new Toggle("Suivre la tranche (source, gain, pan)", Settings.Get("rec_tranche", "1") == "1");
            tglFollow.CheckedChanged += (s, e) =>
            {
                Settings.Set("rec_tranche", tglFollow.Checked ? "1" : "0");
                // A running monitor is restarted so it picks up or drops the channel's mix
                // settings.
                if (monitor != null) StartMonitor();
            };
            btnFolder = new PillButton("", false, 16) { Size = new Size(40, 30) };
            foreach (Control c in new Control[] { btnRec, recMeter, lIn, cbIn, btnListen, btnFolder, tglFollow }) { c.BackColor = Theme.Card; bRec.Controls.Add(c); }
            cbIn.BackColor = Color.FromArgb(30, 32, 42);
            bRec.Resize += (s, e) =>
            {
                int w = bRec.Width;
                btnRec.Location = new Point(16, 36);
                // The recording meter takes the rest of the top line, at least 80 pixels.
                recMeter.SetBounds(btnRec.Right + 12, 38, Math.Max(80, w - btnRec.Right - 28), 30);
                lIn.Location = new Point(16, 85);
                btnFolder.Location = new Point(w - 16 - btnFolder.Width, 78);
                btnListen.Location = new Point(btnFolder.Left - 6 - btnListen.Width, 78);
                cbIn.SetBounds(lIn.Right + 10, 81, Math.Max(100, btnListen.Left - lIn.Right - 22), 24);
                tglFollow.Location = new Point(14, 120);
            };
            // Stop only asks the recorder to end; the button and the recorder field are reset by
            // its completion callback.
            btnRec.Click += (s, e) => { if (recorder != null) recorder.Stop(); else StartRec(); };
            btnListen.Click += (s, e) => { if (lastTake != null) PlayFile(lastTake, 0); };
            btnFolder.Click += (s, e) =>
            {
                // Selects the last take in Explorer when it still exists; otherwise opens the
                // recordings folder, creating it first.
                if (lastTake != null && File.Exists(lastTake)) Launch("explorer.exe", "/select,\"" + lastTake + "\"");
                else { Directory.CreateDirectory(RecDir); Launch("explorer.exe", "\"" + RecDir + "\""); }
            };
            cbIn.SelectedIndexChanged += (s, e) =>
            {
                // A new input clears the clip indicator and moves a running monitor to that input.
                if (!filling) { recMeter.Clip = false; if (monitor != null) StartMonitor(); }
            };

            // ---- Master
            bMaster = new Block("MASTER") { Dock = DockStyle.Fill, Margin = new Padding(0) };
            masterMeter = new MiniMeter();
            masterVol = new HSlider();
            btnMute = new PillButton("MUTE", false, 11) { Height = 30 };
            tglMon = new Toggle("Écouter l'entrée (casque !)", false);
            // The toggle alone starts or stops listening; StartMonitor unticks it again when
            // listening cannot start.
            tglMon.CheckedChanged += (s, e) => { if (tglMon.Checked) StartMonitor(); else StopMonitor(); };
            foreach (Control c in new Control[] { masterMeter, masterVol, btnMute, tglMon }) { c.BackColor = Theme.Card; bMaster.Controls.Add(c); }
            bMaster.Resize += (s, e) =>
            {
                int w = bMaster.Width;
                masterMeter.SetBounds(16, 38, Math.Max(60, w - 32), 30);
                btnMute.Location = new Point(w - 16 - btnMute.Width, 78);
                masterVol.SetBounds(10, 78, Math.Max(60, btnMute.Left - 16), 30);
                tglMon.Location = new Point(14, 120);
            };
            // Slider and mute act on whichever row is the master at that moment and do nothing
            // when there is none.
            masterVol.Changed += v => { DeviceView m = MasterRow(); if (m != null) m.SetVolumeExt(v); };
            btnMute.Click += (s, e) => { DeviceView m = MasterRow(); if (m != null) m.ToggleMuteExt(); };

            host.Controls.Add(bPlay, 0, 0);
            host.Controls.Add(bRec, 1, 0);
            host.Controls.Add(bMaster, 2, 0);
            return host;
        }

        void UpdateStudio()
        {
            // Lecteur
            FilePlayer fp = filePlayer;
            // Reads the player once into a local and works on that copy for the rest of the player
            // section.
            if (fp != null)
            {
                if (fp.Duration > 0) curDur = fp.Duration;
                // The seek position is a fraction capped at 1: 30 s into a 120 s file gives 0.25;
                // an unknown zero duration shows 0 and disables seeking.
                seek.Value = fp.Duration > 0 ? Math.Min(1f, fp.Position / fp.Duration) : 0;
                seek.TLeft = Fmt(fp.Position);
                seek.TRight = Fmt(fp.Duration);
                seek.CanSeek = fp.Duration > 0;
                btnPlay.IconKind = fp.Paused ? 9 : 14;
            }
            else
            {
                seek.Value = 0;
                seek.TLeft = "0:00";
                // After playback ends, the right-hand time keeps showing the remembered duration
                // of the current file.
                seek.TRight = curFile != null ? Fmt(curDur) : "0:00";
                seek.CanSeek = curFile != null && curDur > 0;
                btnPlay.IconKind = 9;
            }
            seek.Invalidate();
            btnPlay.Invalidate();
            // Enregistreur
            if (recorder != null)
            {
                // While recording, the meter shows the recorder's own peak and the button shows
                // the elapsed time.
                recMeter.Push(recorder.TakePeak());
                btnRec.Text = "STOP " + Fmt(recorder.Seconds);
            }
            else
            {
                // Otherwise the meter previews the selected input's level from its row, and shows
                // zero when the row is missing or muted.
                Choice ci = cbIn.SelectedItem as Choice;
                DeviceView r = ci == null ? null : rows.FirstOrDefault(x => x.Info.Id == ci.Id);
                bool muted = r != null && r.IsMuted;
                recMeter.Push(r != null && !muted ? r.ModeLevel : 0f);
                // Subtitle priority: mute warning first, then a gain hint until a take exists,
                // then the last take's name and length.
                if (muted) bRec.SetSub("entrée coupée (MUTE) : l'enregistrement serait silencieux");
                else if (lastTake == null)
                    bRec.SetSub(chkMeterIn.Checked ? "réglage du gain : viser -12 dB sans allumer CLIP" : "niveau : activer « Mesurer les entrées »");
                else bRec.SetSub(takeSub);
            }
            // Master
            DeviceView mst = MasterRow();
            // The master block's subtitle shows the default output's name, or a notice when there
            // is none.
            bMaster.SetSub(mst == null ? "aucune sortie par défaut" : mst.Info.Display);
            masterMeter.Push(mst == null ? 0f : mst.Level);
            if (mst != null)
            {
                // A negative volume value shows as an empty slider.
                masterVol.Value = Math.Max(0f, mst.VolumeValue);
                masterVol.Muted = mst.IsMuted;
            }
            masterVol.Invalidate();
            // The mute button turns red only while the master is muted, and is redrawn only when
            // that colour changes.
            Color want = (mst != null && mst.IsMuted) ? Color.FromArgb(220, 60, 60) : Color.Empty;
            if (btnMute.Accent != want) { btnMute.Accent = want; btnMute.Invalidate(); }
        }

        // Remplit un menu déroulant avec les périphériques actifs en gardant la sélection,
        // sans déclencher d'action.
        void FillCombo(DarkCombo cb, IEnumerable<DeviceInfo> devs, Func<DeviceInfo, bool> isDef)
        {
            // The previous choice is read before the items are cleared so it can be selected
            // again.
            Choice keep = cb.SelectedItem as Choice;
            // Selecting an item below raises SelectedIndexChanged; the flag makes those handlers
            // ignore it, and finally resets it even if filling throws.
            filling = true;
            try
            {
                cb.Items.Clear();
                Choice pick = null, fallback = null;
                foreach (DeviceInfo d in devs)
                {
                    Choice ch = new Choice
                    {
                        Id = d.Id,
                        Name = (d.IsLoopback && string.IsNullOrEmpty(d.Alias)) ? "Son du PC (" + d.Display + ")" : d.Display
                    };
                    cb.Items.Add(ch);
                    if (keep != null && keep.Id == d.Id) pick = ch;
                    if (isDef(d) && fallback == null) fallback = ch;
                }
                // Selection order: the previously chosen device if still listed, else the first
                // default device, else the first item. If the chosen input disappears, the default
                // input takes its place.
                Choice sel = pick ?? fallback ?? (cb.Items.Count > 0 ? (Choice)cb.Items[0] : null);
                if (sel != null) cb.SelectedItem = sel;
            }
            finally { filling = false; }
        }

        void PlayFile(string path, double startSec)
        {
            // Playback needs an output selected in the combo; without one only an error is shown.
            Choice ch = cbOut.SelectedItem as Choice;
            if (ch == null) { SetStatus("Aucune sortie active pour le lecteur", true); return; }
            // Stopping first keeps a single file player running.
            StopFile();
            curFile = path;
            string name = Path.GetFileName(path);
            bPlay.SetSub(name + "   ->   " + ch.Name);
            FilePlayer fp = null;
            // fp is declared before Start so the completion callback can compare against it; the
            // error callback only reports.
            fp = FilePlayer.Start(path, ch.Id, tglLoop.Checked, startSec,
                (err) => UI(() => SetStatus("Lecture impossible (" + name + ") : " + err, true)),
                () => UI(() => { if (filePlayer == fp) { if (fp.Duration > 0) curDur = fp.Duration; filePlayer = null; } }));
            filePlayer = fp;
            SetStatus("Lecture : " + name + " sur " + ch.Name, false);
        }

        void StopFile()
        {
            // Clearing the field right away makes the stopped player's completion callback a
            // no-op.
            if (filePlayer != null) { filePlayer.Stop(); filePlayer = null; }
        }

        void OpenFile()
        {
            using (OpenFileDialog d = new OpenFileDialog())
            {
                d.Title = "Fichier audio à lire";
                d.Filter = "Audio (mp3, wav, flac, m4a, aac, wma)|*.mp3;*.wav;*.flac;*.m4a;*.aac;*.wma|Tous les fichiers|*.*";
                // Starts in the folder of the last file played; a path that cannot be parsed is
                // ignored.
                try { if (curFile != null) d.InitialDirectory = Path.GetDirectoryName(curFile); } catch { }
                if (d.ShowDialog(this) == DialogResult.OK) PlayFile(d.FileName, 0);
            }
        }

        void StartMonitor()
        {
            // Always stops the current monitor first, so restarting with new settings is just
            // another call.
            StopMonitor();
            Choice ci = cbIn.SelectedItem as Choice;
            DeviceView mst = MasterRow();
            // Needs both a selected input and a master output; otherwise the toggle is unticked,
            // which calls StopMonitor with nothing left to stop.
            if (ci == null || mst == null) { SetStatus("Écoute impossible : il faut une entrée active et une sortie Master", true); tglMon.Checked = false; return; }
            LiveMonitor mon = null;
            // With follow on, the input's mix settings are passed so the monitor applies the
            // channel's source, gain and pan; otherwise null is passed.
            mon = LiveMonitor.Start(ci.Id, mst.Info.Id, tglFollow.Checked ? MixEngine.Get(ci.Id) : null,
                (err) => UI(() => { SetStatus("Écoute impossible : " + err, true); if (monitor == mon) { monitor = null; tglMon.Checked = false; } }), null);
            monitor = mon;
            SetStatus("Écoute de " + ci.Name + " dans " + mst.Info.Display + "   ·   ATTENTION : casque obligatoire, sinon larsen (sifflement)", true);
        }

        void StopMonitor()
        {
            if (monitor != null) { monitor.Stop(); monitor = null; }
        }

        void StartRec()
        {
            Choice ch = cbIn.SelectedItem as Choice;
            if (ch == null) { SetStatus("Aucune entrée active à enregistrer", true); return; }
            // File name built from the current local time in yyyyMMdd-HHmmss form, so each take
            // gets its own file.
            string path = Path.Combine(RecDir, "test-micro-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".wav");
            DeviceView r = rows.FirstOrDefault(x => x.Info.Id == ch.Id);
            bool follow = tglFollow.Checked;
            // The channel's mix settings are fetched even when not following, because the status
            // text names the source mode.
            MixParams mp = MixEngine.Get(ch.Id);
            string how = follow ? " (suit la tranche : " + DeviceView.ModeLabel(mp.Mode, -1) + ", gain, pan ; fichier stéréo)" : " (stéréo brut, sans traitement)";
            // OneSide of 0 means only the left channel carries signal, any other value means only
            // the right.
            if (!follow && r != null && r.OneSide >= 0) how += " ; astuce : seul le canal " + (r.OneSide == 0 ? "gauche" : "droit") + " reçoit du son";
            Recorder rec = null;
            // With follow off, null settings are passed to Recorder.Start.
            rec = Recorder.Start(ch.Id, path, follow ? mp : null,
                (err) => UI(() => SetStatus("Enregistrement impossible : " + err, true)),
                () => UI(() =>
                {
                    // A completion from a recorder that is no longer current is ignored.
                    if (recorder != rec) return;
                    recorder = null;
                    btnRec.Text = "REC";
                    btnRec.IconKind = 15;
                    btnRec.Invalidate();
                    // Only a successful take replaces the last take and enables the listen button;
                    // a failed one leaves the previous take in place.
                    if (rec.Ok)
                    {
                        lastTake = path;
                        btnListen.Enabled = true;
                        takeSub = Path.GetFileName(path) + "  (" + Fmt(rec.Seconds) + ")";
                        bRec.SetSub(takeSub);
                        SetStatus("Enregistré" + how + " : " + path + "   ·   Lire pour vérifier", false);
                    }
                }));
            // The field is set after Start returns; the completion callback compares against the
            // captured local.
            recorder = rec;
            recMeter.Clip = false;
            btnRec.IconKind = 12;
            bRec.SetSub("enregistrement : " + ch.Name);
            // Recording still starts on a muted input, only with a warning.
            if (r != null && r.IsMuted) SetStatus("Attention : " + ch.Name + " est coupée (MUTE), l'enregistrement sera silencieux", true);
            else SetStatus("Enregistrement en cours sur " + ch.Name + how + " (STOP pour finir)", false);
        }

        // Glisser-déposer : tout le formulaire et ses enfants acceptent un fichier audio
        void EnableDrop(Control c)
        {
            // Applied recursively to the control and its current children; controls added later
            // need their own call.
            c.AllowDrop = true;
            // Only file drops are accepted, shown as a copy.
            c.DragEnter += (s, e) => { e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None; };
            c.DragDrop += (s, e) =>
            {
                string[] files = e.Data.GetData(DataFormats.FileDrop) as string[];
                // Only the first dropped file is played, on the output selected in the player.
                if (files != null && files.Length > 0) PlayFile(files[0], 0);
            };
            foreach (Control ch in c.Controls) EnableDrop(ch);
        }

        void SetStatus(string msg, bool error)
        {
            status.Set(msg, error);
        }

        void ClearRows()
        {
            // Views are disposed before the panels are emptied.
            foreach (DeviceView r in rows) r.Dispose();
            rows.Clear();
            pOut.Controls.Clear();
            pIn.Controls.Clear();
        }

        // Reprend l'état transitoire d'un périph (NEW, son en cours) sur une vue fraîchement
        // reconstruite, brancher les événements et ajouter la vue à la liste.
        void Setup(DeviceView v)
        {
            DateTime until;
            // Restores the NEW highlight and the running test mode that the previous view of this
            // device had.
            if (newUntil.TryGetValue(v.Info.Id, out until)) v.NewUntil = until;
            TonePlayer tp;
            if (players.TryGetValue(v.Info.Id, out tp)) v.Playing = tp.Mode;
            v.Command += OnCommand;
            // Source de signal CrazySound et réglages de mix mémorisés
            v.InputMode = Settings.Get("entree:" + v.Info.Id, "st");
            // MixEngine hands out the settings object for this id; the two halves of a split input
            // share it because they share the id.
            MixParams mp = MixEngine.Get(v.Info.Id);
            mp.Mode = v.InputMode;
            // The source mode is set first, then the saved mix string for the device is loaded on
            // top.
            MixEngine.Load(mp, Settings.Get("mix:" + v.Info.Id, ""));
            // Couleur de la voie (surcharge manuelle de la couleur auto du port)
            int ci;
            // The default of -1 means the theme colour; text that does not parse as a number
            // leaves the view's own colour.
            if (int.TryParse(Settings.Get("couleur:" + v.Info.Id, "-1"), out ci)) v.ColorIdx = ci;
            EnableDrop(v);
            // Only active devices get meters and volume control; others are shown without them.
            if (v.Info.State == DEVICE_STATE_ACTIVE) Attach(v);
            rows.Add(v);
        }

        // Actifs d'abord, ensuite branchés (déconnectés), puis désactivés, puis absents
        static int StateOrder(int s)
        {
            // Sort key: active 0, unplugged 1, disabled 2, anything else 3.
            switch (s)
            {
                case DEVICE_STATE_ACTIVE: return 0;
                case DEVICE_STATE_UNPLUGGED: return 1;
                case DEVICE_STATE_DISABLED: return 2;
                default: return 3;
            }
        }

        void Rebuild()
        {
            List<DeviceInfo> all;
            // If enumeration fails the current views stay on screen and only an error is shown.
            try { all = Core.List(en); }
            catch (Exception ex) { SetStatus("Lecture des périphériques impossible : " + ex.Message, true); return; }

            // Custom names are applied before anything below reads Display.
            foreach (DeviceInfo d in all) Aliases.Apply(d);
            lastList = all;

            // Publishes one text line per device that is not absent and signals the server to pick
            // them up.
            CsServer.Devices = all.Where(d => d.State != DEVICE_STATE_NOTPRESENT).Select(d => DeviceLine(d)).ToArray();
            CsServer.Wake.Set();

            // Nouveautés : actif après un premier relevé, mis en avant quelques secondes
            if (lastState != null)
            {
                // A device counts as new when it is active now and was either missing from the
                // last listing or not active then; it is highlighted for 30 seconds.
                foreach (DeviceInfo d in all)
                {
                    if (d.State == DEVICE_STATE_ACTIVE)
                    {
                        int prev;
                        if (!lastState.TryGetValue(d.Id, out prev) || prev != DEVICE_STATE_ACTIVE)
                            newUntil[d.Id] = DateTime.Now.AddSeconds(30);
                    }
                }
            }
            lastState = all.ToDictionary(d => d.Id, d => d.State);

            consoleMode = view.Selected == 1;
            // AutoScrollPosition reads back as negative offsets but is set with positive ones,
            // hence the negation when restoring after the rebuild.
            Point oPos = pOut.AutoScrollPosition, iPos = pIn.AutoScrollPosition;
            // Layout is suspended while all views are replaced, then resumed once, after rows have
            // been fitted.
            pOut.SuspendLayout();
            pIn.SuspendLayout();
            ClearRows();
            foreach (FlowLayoutPanel p in new[] { pOut, pIn })
            {
                // Console strips line up left to right; cards stack top to bottom.
                p.FlowDirection = consoleMode ? FlowDirection.LeftToRight : FlowDirection.TopDown;
                p.WrapContents = false;
            }

            // Absent devices are shown only when the switch is on.
            IEnumerable<DeviceInfo> shown = all.Where(d => chkAbsent.Checked || d.State != DEVICE_STATE_NOTPRESENT);

            // Order: real devices before loopbacks, then by state, default first, communications
            // default next, then by name.
            List<DeviceInfo> list = shown.OrderBy(d => d.IsLoopback).ThenBy(d => StateOrder(d.State))
                .ThenByDescending(d => d.IsDefault).ThenByDescending(d => d.IsComm).ThenBy(d => d.Display).ToList();
            int nOut = 0, nIn = 0;
            foreach (DeviceInfo d in list)
            {
                DeviceView v;
                if (consoleMode)
                    v = new ChannelStrip(d) { ChannelLabel = d.IsLoopback ? "RETOUR PC" : d.Flow == EData.Render ? "OUT " + (++nOut) : "IN " + (++nIn) };
                else
                    v = new DeviceRow(d);
                // Setup runs before the view joins its panel, so restored state and drag and drop
                // are in place when it first lays out.
                Setup(v);
                (d.Flow == EData.Render ? pOut : pIn).Controls.Add(v);
                // Mix personnalisé (Console) : la tranche d'entrée devient la voie gauche (G) et une
                // seconde tranche (D) s'ajoute à la suite, pour le gain et le pan indépendants.
                if (consoleMode && d.Flow == EData.Capture && v.InputMode == "split")
                {
                    // The input's own strip becomes the left half; the added strip is Sub 1 and
                    // keeps the same number, so both read "IN n" with G and D.
                    ChannelStrip s0 = (ChannelStrip)v;
                    s0.Sub = 0;
                    s0.ChannelLabel = s0.ChannelLabel + " · G";
                    s0.Margin = new Padding(0, 0, 0, 10);
                    ChannelStrip vR = new ChannelStrip(d) { Sub = 1, ChannelLabel = (d.IsLoopback ? "RETOUR PC" : "IN " + nIn) + " · D" };
                    Setup(vR);
                    pIn.Controls.Add(vR);
                }
            }
            // Rows are fitted after all were added, since FitRows only resizes existing children.
            FitRows(pOut);
            FitRows(pIn);
            pOut.ResumeLayout();
            pIn.ResumeLayout();
            pOut.AutoScrollPosition = new Point(-oPos.X, -oPos.Y);
            pIn.AutoScrollPosition = new Point(-iPos.X, -iPos.Y);

            // Section headers count all devices of their flow, including absent ones, whatever the
            // switch says.
            hOut.Set(all.Where(d => d.Flow == EData.Render));
            hIn.Set(all.Where(d => d.Flow == EData.Capture));

            // Studio : listes de périphériques actifs pour le lecteur et l'enregistreur
            FillCombo(cbOut, all.Where(d => d.Flow == EData.Render && d.State == DEVICE_STATE_ACTIVE), d => d.IsDefault);
            FillCombo(cbIn, all.Where(d => d.Flow == EData.Capture && d.State == DEVICE_STATE_ACTIVE).OrderBy(d => d.IsLoopback), d => d.IsDefault);
            // L'écoute suit un changement de sortie Master ou d'entrée
            if (monitor != null)
            {
                // A running monitor restarts when the master or the selected input changes; if
                // either is now missing, StartMonitor reports it and unticks the toggle.
                DeviceView m = MasterRow();
                Choice ic = cbIn.SelectedItem as Choice;
                if (m == null || ic == null || m.Info.Id != monitor.OutId || ic.Id != monitor.InId) StartMonitor();
            }
        }

        void Attach(DeviceView row)
        {
            IMMDevice dev;
            // If the device cannot be opened the view stays without meter or volume.
            if (en.GetDevice(row.Info.Id, out dev) != S_OK) return;
            try
            {
                if (row.Sub == 1)
                {
                    object o;
                    Guid iid = Core.IID_Meter;
                    // The right half of a split input gets only a meter; this return skips volume,
                    // capture and ReadVol, which belong to the left strip.
                    if (dev.Activate(ref iid, CLSCTX_ALL, IntPtr.Zero, out o) == S_OK) row.Meter = (IAudioMeterInformation)o;
                    return;
                }
                // obj is reused for both activations; each successful one is cast to its interface
                // and stored on the row.
                object obj;
                Guid meter = Core.IID_Meter;
                if (dev.Activate(ref meter, CLSCTX_ALL, IntPtr.Zero, out obj) == S_OK) row.Meter = (IAudioMeterInformation)obj;
                Guid vol = Core.IID_Volume;
                if (dev.Activate(ref vol, CLSCTX_ALL, IntPtr.Zero, out obj) == S_OK) row.Vol = (IAudioEndpointVolume)obj;
                if (row.Info.Flow == EData.Capture)
                {
                    // Entrées : niveau mesuré par capture, désactivable par l'interrupteur du haut
                    if (chkMeterIn.Checked)
                    {
                        // Input levels come from a capture monitor only while the measure switch
                        // is on; if it fails, the error is shown on the row and the monitor is
                        // disposed.
                        var cap = new CaptureMonitor(dev);
                        if (cap.Error != null) { row.Note = "Niveau indisponible : " + cap.Error; cap.Dispose(); }
                        else row.Cap = cap;
                    }
                    else row.Note = "Mesure des entrées coupée (interrupteur en haut)";
                }
            }
            finally { Core.Release(dev); }
            // ReadVol runs after the device has been released, using the volume interface now
            // stored on the row.
            row.ReadVol();
        }

        void OnCommand(DeviceView row, string cmd)
        {
            DeviceInfo d = row.Info;
            string kind = d.Flow == EData.Render ? "Sortie" : "Entrée";

            if (cmd.StartsWith("color:"))
            {
                // Commands come from the menus as "color:" followed by an index; -1 means the
                // theme colour.
                int ci = int.Parse(cmd.Substring(6));
                row.ColorIdx = ci;
                Settings.Set("couleur:" + d.Id, ci.ToString());
                row.Invalidate();
                SetStatus("Couleur " + (ci < 0 ? "du thème" : Theme.PaletteNames[ci].ToLowerInvariant()) + " : " + d.Display, false);
                return;
            }
            if (cmd.StartsWith("pan:"))
            {
                // The pan value is parsed with the invariant culture: -1 is full left, 0 centre, 1
                // full right.
                float cp = float.Parse(cmd.Substring(4), CultureInfo.InvariantCulture);
                row.SetPanExt(cp);
                SetStatus("Balance " + (cp < 0 ? "tout à gauche" : cp > 0 ? "tout à droite" : "au centre") + " : " + d.Display, false);
                return;
            }
            if (cmd == "mixsave")
            {
                // Saves the current mix settings of this device under its id.
                Settings.Set("mix:" + d.Id, MixEngine.Save(MixEngine.Get(d.Id)));
                return;
            }
            if (cmd == "inmode" || cmd.StartsWith("inmode:"))
            {
                string[] modes = { "st", "g", "d", "m", "split" };
                // A bare "inmode" cycles through the modes: "m" becomes "split", "split" wraps to
                // "st", and an unknown mode gives "st" because IndexOf returns -1.
                string nm = cmd == "inmode" ? modes[(Array.IndexOf(modes, row.InputMode) + 1) % modes.Length] : cmd.Substring(7);
                row.InputMode = nm;
                MixEngine.Get(d.Id).Mode = nm;
                Settings.Set("entree:" + d.Id, nm);
                // A rebuild is needed because split mode adds or removes a console strip.
                Rebuild();
                SetStatus("Source " + DeviceView.ModeLabel(nm, -1) + " : " + d.Display +
                    "   (enregistreur et écoute CrazySound ; les autres logiciels reçoivent le flux Windows brut)", false);
                return;
            }

            switch (cmd)
            {
                case "default":
                    // "default" sets all three roles, "default-media" only console and multimedia,
                    // "default-comm" only communications.
                    SetDefault(d, new[] { ROLE_CONSOLE, ROLE_MULTIMEDIA, ROLE_COMMUNICATIONS }, kind + " par défaut (tout) : " + d.Display);
                    break;
                case "default-media":
                    SetDefault(d, new[] { ROLE_CONSOLE, ROLE_MULTIMEDIA }, kind + " par défaut (multimédia) : " + d.Display);
                    break;
                case "default-comm":
                    SetDefault(d, new[] { ROLE_COMMUNICATIONS }, kind + " par défaut (communications) : " + d.Display);
                    break;
                case "enable":
                    SetVisible(d, true);
                    break;
                case "disable":
                    SetVisible(d, false);
                    break;
                case "test":
                    // The plain test loops only if the loop switch is on; left/right plays once;
                    // music always loops.
                    Play(row, "chime", chkLoop.Checked);
                    break;
                case "testlr":
                    Play(row, "lr", false);
                    break;
                case "music":
                    Play(row, "music", true);
                    break;
                case "stop":
                    StopPlay(d.Id);
                    break;
                case "rename":
                    Rename(d);
                    break;
                case "menu":
                    ShowMenu(row);
                    break;
            }
        }

        void Play(DeviceView row, string mode, bool loop)
        {
            DeviceInfo d = row.Info;
            // Any test already running on this device is stopped first.
            StopPlay(d.Id);
            TonePlayer pl = null;
            pl = TonePlayer.Start(d.Id, mode, loop,
                (err) => UI(() => SetStatus("Test impossible sur " + d.Display + " : " + err, true)),
                () => UI(() =>
                {
                    TonePlayer cur;
                    // The finish callback clears the entry only if it still holds this player, so
                    // an older player ending late leaves a newer test marked.
                    if (players.TryGetValue(d.Id, out cur) && cur == pl)
                    {
                        players.Remove(d.Id);
                        MarkPlaying(d.Id, null);
                    }
                }));
            players[d.Id] = pl;
            MarkPlaying(d.Id, mode);
            SetStatus(mode == "music" ? "Musique en boucle sur " + d.Display + " : Grieg, Dans l'antre du roi de la montagne (accélère à chaque tour)"
                : mode == "lr" ? "Test gauche puis droite sur " + d.Display
                : "Test" + (loop ? " en boucle" : "") + " sur " + d.Display, false);
        }

        /// <summary>
        /// Unknown ids are ignored; otherwise stops the player, forgets it and clears the playing
        /// mark.
        /// </summary>
        void StopPlay(string id)
        {
            TonePlayer pl;
            if (!players.TryGetValue(id, out pl)) return;
            pl.Stop();
            players.Remove(id);
            MarkPlaying(id, null);
        }

        void MarkPlaying(string id, string mode)
        {
            // Marks every view of the device, so both halves of a split input are updated.
            foreach (DeviceView r in rows)
            {
                if (r.Info.Id == id)
                {
                    r.Playing = mode;
                    r.Invalidate();
                }
            }
        }

        void SetDefault(DeviceInfo d, int[] roles, string ok)
        {
            // Roles are set in order and stop at the first failure; roles set before it stay set.
            int hr = Core.Policy(pc =>
            {
                int code = S_OK;
                foreach (int r in roles)
                {
                    code = pc.SetDefaultEndpoint(d.Id, r);
                    if (code != S_OK) break;
                }
                return code;
            });
            if (hr != S_OK) { SetStatus("Impossible de définir par défaut : " + Core.Hr(hr), true); return; }
            SetStatus(ok, false);
            // Rebuilds so the default flags, master row and combos follow the change.
            Rebuild();
        }

        void SetVisible(DeviceInfo d, bool on)
        {
            // Visibility 1 enables the device, 0 disables it.
            int hr = Core.Policy(pc => pc.SetEndpointVisibility(d.Id, on ? 1 : 0));
            if (hr != S_OK) { SetStatus((on ? "Activation" : "Désactivation") + " impossible : " + Core.Hr(hr), true); return; }
            SetStatus((on ? "Activé : " : "Désactivé : ") + d.Display, false);
            Rebuild();
        }

        void Rename(DeviceInfo d)
        {
            using (RenameDialog dlg = new RenameDialog(d))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // The original Windows description is the one remembered with the alias, or the
                // current one when none was remembered.
                string orig = d.OrigDesc ?? d.Desc;
                if (dlg.Restore)
                {
                    // Retour au nom d'origine : Windows d'abord, puis on oublie l'alias
                    int hr = (string.IsNullOrEmpty(orig) || orig == d.Desc) ? S_OK : Core.SetDesc(d.Id, orig);
                    Aliases.Map.Remove(d.Id);
                    Aliases.Save();
                    SetStatus(hr == S_OK ? "Nom d'origine rétabli : " + orig : "Alias supprimé, mais Windows refuse de rétablir le nom : " + Core.Hr(hr), hr != S_OK);
                }
                else
                {
                    // The new name is trimmed and tabs become spaces; an empty name ends here
                    // without a rebuild.
                    string name = dlg.Box.Text.Trim().Replace("\t", " ");
                    if (name == "") return;
                    // The alias keeps both the new name and the original description so the
                    // Windows name can be restored later.
                    Aliases.Map[d.Id] = new[] { name, orig };
                    Aliases.Save();
                    // Windows is renamed only when the box is ticked; if it refuses, the alias is
                    // kept and a warning is shown.
                    int wrote = dlg.Win.Checked ? Core.SetDesc(d.Id, name) : S_OK;
                    if (wrote != S_OK) SetStatus("Renommé dans CrazySound seulement, Windows refuse : " + Core.Hr(wrote), true);
                    else SetStatus("Renommé : " + name + (dlg.Win.Checked ? " (CrazySound + Windows)" : " (CrazySound seulement)"), false);
                }
                Rebuild();
            }
        }

        static Bitmap Swatch(Color c)
        {
            // A 16-pixel square with a filled circle inset by 1 pixel, used as the colour menu's
            // swatch.
            Bitmap b = new Bitmap(16, 16);
            using (Graphics g = Graphics.FromImage(b))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (SolidBrush br = new SolidBrush(c)) g.FillEllipse(br, 1, 1, 14, 14);
            }
            return b;
        }

        static string StateName(int s)
        {
            switch (s)
            {
                case DEVICE_STATE_UNPLUGGED: return "débranché";
                case DEVICE_STATE_DISABLED: return "désactivé";
                case DEVICE_STATE_ACTIVE: return "actif";
                default: return "absent";
            }
        }

        static string DeviceLine(DeviceInfo d)
        {
            // One line per device: direction, display name, the Windows name in brackets when it
            // differs, state, then the format when present.
            return (d.Flow == EData.Render ? "Sortie" : "Entrée") + " · " + d.Display + (d.Display != d.Name ? " (" + d.Name + ")" : "") + " · " + StateName(d.State) + (d.Format != "" ? " · " + d.Format : "");
        }

        /// <summary>
        /// A single tickets window, reused while it is open and created again after it is closed.
        /// </summary>
        TicketsForm ticketsForm;

        /// <summary>Ouvre la fenêtre des tickets ; si periph est donné, y prépare un nouveau ticket.</summary>
        void OpenTickets(string periph, string text)
        {
            // The window gets a function rather than a list, so it reads the latest device list
            // whenever it calls it.
            if (ticketsForm == null || ticketsForm.IsDisposed)
            {
                ticketsForm = new TicketsForm(() => lastList.Where(x => x.State != DEVICE_STATE_NOTPRESENT).Select(x => x.Display + (x.Display != x.Name ? " (" + x.Name + ")" : "")).ToList());
                ticketsForm.Show(this);
            }
            else
            {
                if (ticketsForm.WindowState == FormWindowState.Minimized) ticketsForm.WindowState = FormWindowState.Normal;
                ticketsForm.Activate();
            }
            if (periph != null)
            {
                TicketsForm tf = ticketsForm;
                // NewTicket is posted so it runs after the window has been shown or brought
                // forward; tf keeps the instance current at this point.
                BeginInvoke(new Action(() => tf.NewTicket(periph, text)));
            }
        }

        /// <summary>
        /// Starts empty and is replaced by each successful Rebuild.
        /// </summary>
        List<DeviceInfo> lastList = new List<DeviceInfo>();

        string Report(DeviceView row)
        {
            DeviceInfo d = row.Info;
            StringBuilder sb = new StringBuilder();
            // Two blank lines follow the heading to leave room for the user's own description
            // above the automatic report.
            sb.AppendLine("Ce qui se passe :");
            sb.AppendLine();
            sb.AppendLine();
            sb.AppendLine("--- relevé automatique CrazySound 0.6 ---");
            sb.AppendLine("Machine : " + (CsServer.Pseudo != "" ? CsServer.Pseudo + " (" + CsServer.PcName + ")" : CsServer.PcName) + " · " + CsServer.Model + " · " + CsServer.Os);
            sb.AppendLine((d.Flow == EData.Render ? "Sortie" : "Entrée") + " : " + d.Display + (d.Display != d.Name ? " (nom Windows : " + d.Name + ")" : ""));
            sb.AppendLine("Carte : " + d.Adapter + " · format : " + d.Format + " · état : " + StateName(d.State) + (d.IsDefault ? " · par défaut" : "") + (d.IsComm ? " · communications" : ""));
            // Volume is reported only for active devices with a known value; a pan within 0.04 of
            // zero counts as centre, and -0.25 reads "gauche 25".
            if (d.State == DEVICE_STATE_ACTIVE && row.VolumeValue >= 0)
                sb.AppendLine("Volume : " + (int)Math.Round(row.VolumeValue * 100) + " %" + (row.IsMuted ? " (coupé)" : "") + (row.CanPan ? " · balance Windows : " + (Math.Abs(row.Pan) < 0.04 ? "centre" : (row.Pan < 0 ? "gauche " : "droite ") + (int)Math.Round(Math.Abs(row.Pan) * 100)) : ""));
            if (d.Flow == EData.Capture)
            {
                sb.AppendLine("Source CrazySound : " + DeviceView.ModeLabel(row.InputMode, -1));
                // Noted only for inputs, when a single channel carries signal.
                if (row.OneSide >= 0) sb.AppendLine("Constat : un seul canal reçoit du son (" + (row.OneSide == 0 ? "gauche" : "droite") + ")");
            }
            return sb.ToString();
        }

        void ShowMenu(DeviceView row)
        {
            DeviceInfo d = row.Info;
            ContextMenuStrip m = new ContextMenuStrip();
            m.Renderer = new DarkRenderer();
            m.Font = new Font("Segoe UI", 9.5f);
            m.ShowImageMargin = false;
            m.BackColor = Color.FromArgb(26, 28, 36);

            // tx routes a menu item through OnCommand like a row command; ta runs an action
            // directly.
            Action<string, string> tx = (text, cmd) => { var t = m.Items.Add(text, null, (s, e) => OnCommand(row, cmd)); t.Padding = new Padding(6, 4, 6, 4); };
            Action<string, Action> ta = (text, act) => { var t = m.Items.Add(text, null, (s, e) => act()); t.Padding = new Padding(6, 4, 6, 4); };
            // Default and test items appear only for active devices, test items only for outputs;
            // the stop item only while a test runs.
            if (d.State == DEVICE_STATE_ACTIVE)
            {
                tx("Par défaut (tout)", "default");
                tx("Par défaut : multimédia seulement", "default-media");
                tx("Par défaut : communications seulement (Teams, Discord...)", "default-comm");
                if (d.Flow == EData.Render)
                {
                    m.Items.Add(new ToolStripSeparator());
                    tx("Tester", "test");
                    tx("Tester gauche puis droite", "testlr");
                    tx("Test long : musique en boucle", "music");
                    if (players.ContainsKey(d.Id)) tx("Arrêter le test", "stop");
                }
                m.Items.Add(new ToolStripSeparator());
                tx("Désactiver ce périphérique", "disable");
            }
            else if (d.State == DEVICE_STATE_DISABLED)
                tx("Activer ce périphérique", "enable");

            // Balance
            if (d.State == DEVICE_STATE_ACTIVE && row.CanPan)
            {
                // Balance items appear only when the active device supports pan.
                m.Items.Add(new ToolStripSeparator());
                tx("Balance : tout à gauche", "pan:-1");
                tx("Balance : centre", "pan:0");
                tx("Balance : tout à droite", "pan:1");
            }

            // Source d'entrée (traitement CrazySound)
            if (d.Flow == EData.Capture)
            {
                // Lists every source mode and marks the current one; picking one sends "inmode:"
                // with that mode.
                m.Items.Add(new ToolStripSeparator());
                string[] modes = { "st", "g", "d", "m", "split" };
                foreach (string md in modes)
                    tx("Source : " + DeviceView.ModeLabel(md, -1) + (row.InputMode == md ? "   (actuel)" : ""), "inmode:" + md);
            }

            m.Items.Add(new ToolStripSeparator());
            tx("Renommer...", "rename");
            ta("Signaler un problème (ticket)...", () => OpenTickets(row.Info.Display + (row.Info.Display != row.Info.Name ? " (" + row.Info.Name + ")" : ""), Report(row)));
            // A split input gets a Windows-wide mute item when the row holds a volume interface.
            if (d.Flow == EData.Capture && row.InputMode == "split" && row.Vol != null)
                ta(row.IsMuted ? "Rétablir le micro dans Windows" : "Couper le micro dans Windows (tous les logiciels)", () => row.ToggleMuteExt());

            // Couleur de la voie
            ToolStripMenuItem cm = new ToolStripMenuItem("Couleur de la voie") { Padding = new Padding(6, 4, 6, 4) };
            // Colour submenu from -1 (theme) to the last palette entry, marking the current one.
            cm.DropDown.Renderer = new DarkRenderer();
            cm.DropDown.BackColor = Color.FromArgb(26, 28, 36);
            cm.DropDown.Font = m.Font;
            for (int ci = -1; ci < Theme.Palette.Length; ci++)
            {
                // A copy of the loop variable is taken so each item's handler keeps its own index.
                int idx = ci;
                string nm = (ci < 0 ? "Aucune (thème)" : Theme.PaletteNames[ci]) + (row.ColorIdx == ci ? "   (actuelle)" : "");
                ToolStripMenuItem it = new ToolStripMenuItem(nm, ci < 0 ? null : Swatch(Theme.Palette[ci]), (s2, e2) => OnCommand(row, "color:" + idx)) { Padding = new Padding(2, 3, 2, 3) };
                cm.DropDownItems.Add(it);
            }
            m.Items.Add(cm);

            // Copies the display name, custom alias included.
            ta("Copier le nom", () => Clipboard.SetText(d.Display));
            m.Items.Add(new ToolStripSeparator());
            ta("Panneau Son Windows", () => Launch("control.exe", "mmsys.cpl"));
            // Opens the Windows microphone privacy settings page.
            if (d.Flow == EData.Capture) ta("Confidentialité du micro (Windows)", () => Launch("ms-settings:privacy-microphone", null));

            m.Closed += delegate
            {
                // Disposal is posted so the menu is not disposed while its own close event is
                // still running.
                BeginInvoke(new Action(() => m.Dispose()));
            };
            // The menu opens at the mouse pointer.
            m.Show(Cursor.Position);
        }

        void Launch(string file, string args)
        {
            // A null argument uses the single-argument Process.Start, which also opens settings
            // URIs; failures go to the status bar.
            try { if (args == null) Process.Start(file); else Process.Start(file, args); }
            catch (Exception ex) { SetStatus("Ouverture impossible : " + ex.Message, true); }
        }
    }
}
