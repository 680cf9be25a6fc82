/*
 * Drives MainForm through reflection. It reads private fields by name (rows, status, panels,
 * toggles, the enumerator en) and calls private methods such as OnCommand, Rebuild, PlayFile and
 * StopFile directly. Each test gets a new, shown form from the constructor, and Dispose closes it.
 * Pump keeps the WinForms message loop running while it waits, so timers and posted work on this
 * thread can finish. Rows are found by description: Id maps the description to an id through the
 * endpoints file, then Row picks that id's main strip. Tests that change volume, mute, pan, colour
 * or mode set them back at the end, because the temporary folder is shared by the whole run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace CrazySound.Tests
{
    // The jobs of the main window, through MainForm as the program builds it, against the audio
    // stand-in and its shipped endpoint list.
    public class MainFormTests : IDisposable
    {
        /// <summary>
        /// Get and Call use these flags to find instance members of any visibility.
        /// </summary>
        const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance;
        MainForm f;

        /// <summary>
        /// The constructor waits up to 8 s for the first rows and fails the test if none appear.
        /// </summary>
        public MainFormTests()
        {
            TestEnv.Init();
            f = new MainForm();
            f.Show();
            Assert.True(Pump(() => Rows.Count > 0));
        }

        public void Dispose() { f.Close(); f.Dispose(); }

        /// <summary>
        /// Unlike a plain sleep loop, this calls Application.DoEvents so UI-thread timers and
        /// callbacks run while it waits.
        /// </summary>
        internal static bool Pump(Func<bool> done, int ms = 8000)
        {
            var sw = Stopwatch.StartNew();
            while (!done() && sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); }
            return done();
        }
        /// <summary>
        /// Looks the name up on the runtime type. An unknown name makes GetField return null, and
        /// the following GetValue call then throws.
        /// </summary>
        static object Get(object o, string name) { return o.GetType().GetField(name, Any).GetValue(o); }
        static object Call(object o, string name, params object[] a) { return o.GetType().GetMethod(name, Any).Invoke(o, a); }
        T Field<T>(string name) { return (T)Get(f, name); }
        List<DeviceView> Rows { get { return Field<List<DeviceView>>("rows"); } }
        /// <summary>
        /// Reads the message from the StatusBar's private msg field.
        /// </summary>
        string Status { get { return (string)Get(Field<StatusBar>("status"), "msg"); } }
        static string Id(string desc)
        {
            // The p.Length > 3 check skips comment and blank lines, which split into fewer fields,
            // before field 3 is compared.
            return File.ReadAllLines(TestEnv.Endpoints).Select(l => l.Split('|').Select(s => s.Trim()).ToArray())
                .First(p => p.Length > 3 && p[3] == desc)[0];
        }
        /// <summary>
        /// Sub == 1 marks the second strip of a split input, so it is excluded to get the main row.
        /// </summary>
        DeviceView Row(string desc) { string id = Id(desc); return Rows.First(r => r.Info.Id == id && r.Sub != 1); }
        /// <summary>
        /// Commands are plain strings, some with an argument after a colon, such as "pan:-1" or
        /// "color:2".
        /// </summary>
        void Cmd(string desc, string cmd) { Call(f, "OnCommand", Row(desc), cmd); }
        /// <summary>
        /// Lists again through the form's own enumerator, so the result shows the device's current
        /// state rather than a row's cached Info.
        /// </summary>
        DeviceInfo Fresh(string desc) { string id = Id(desc); return Core.List(Field<IMMDeviceEnumerator>("en")).First(d => d.Id == id); }

        // Answers the next modal dialog of type T, from inside its own message loop.
        static void Answer<T>(Action<T> act) where T : Form
        {
            // A WinForms timer ticks on the UI thread, including inside the nested loop of
            // ShowDialog. So Answer must be called before the command that opens the dialog, since
            // that command blocks until the dialog closes.
            var t = new System.Windows.Forms.Timer { Interval = 50 };
            t.Tick += (s, e) =>
            {
                T dlg = Application.OpenForms.OfType<T>().FirstOrDefault(x => x.Visible);
                if (dlg == null) return;
                // The timer is disposed before acting, so it answers one dialog only.
                t.Dispose();
                act(dlg);
            };
            t.Start();
        }

        [Fact]
        public void ListsDevicesByStateWithSectionCounts()
        {
            var outs = Field<FlowLayoutPanel>("pOut").Controls.Cast<DeviceView>().Select(v => v.Info.Desc).ToArray();
            // Only these four outputs are expected in the panel, in this order, because absent
            // devices are hidden by default.
            Assert.Equal(new[] { "Haut-parleurs", "Casque", "Casque avant", "Sortie numérique" }, outs);
            var ins = Field<FlowLayoutPanel>("pIn").Controls.Cast<DeviceView>().Select(v => v.Info.Desc).ToArray();
            Assert.Equal("Mixage stéréo", ins.Last());
            var chips = ((List<KeyValuePair<string, System.Drawing.Color>>)Get(Field<SectionHeader>("hOut"), "chips")).Select(c => c.Key);
            // The header chips count the outputs by state: 2 active, 1 unplugged, 1 disabled.
            Assert.Equal(new[] { "2 actifs", "1 débranché", "1 désactivé" }, chips);
        }

        [Fact]
        public void RefreshAndAbsentToggle()
        {
            Field<Toggle>("chkAbsent").Checked = true;
            // The absent-device toggle rebuilds at once, since the rows are checked right after
            // Checked changes.
            Assert.Contains(Rows, r => r.Info.Desc == "Écran HDMI" && r.Info.State == DeviceState.NotPresent);
            Field<Toggle>("chkAbsent").Checked = false;
            Assert.DoesNotContain(Rows, r => r.Info.Desc == "Écran HDMI");
            // The button is found by its label among the PillButtons of the top bar's first child,
            // then clicked by invoking OnClick.
            var refresh = Field<TopBar>("top").Controls[0].Controls.OfType<PillButton>().First(b => b.Text == "Actualiser");
            Call(refresh, "OnClick", EventArgs.Empty);
            Assert.Equal("Liste actualisée", Status);
        }

        [Fact]
        public void DeviceAddedToTheFileShowsAsNew()
        {
            string[] before = File.ReadAllLines(TestEnv.Endpoints);
            const string id = "{0.0.0.00000000}.{test-nouveau}";
            File.AppendAllText(TestEnv.Endpoints, "\n" + id + " | out | active | Enceinte Bluetooth | Bluetooth | 2 | 48000 | 16 | - | -\n");
            // A device added to the file must show up with NewUntil still in the future, allowing
            // up to 15 s.
            try { Assert.True(Pump(() => Rows.Any(r => r.Info.Id == id && r.NewUntil > DateTime.Now), 15000)); }
            finally { File.WriteAllLines(TestEnv.Endpoints, before); }
            Assert.True(Pump(() => !Rows.Any(r => r.Info.Id == id), 15000));
        }

        [Fact]
        public void SetsDefaultForAllMultimediaAndCommunications()
        {
            // "default" sets both the console and communications roles, "default-media" only
            // console, and "default-comm" only communications.
            Cmd("Casque", "default");
            Assert.True(Fresh("Casque").IsDefault && Fresh("Casque").IsComm);
            Assert.Equal("Sortie par défaut (tout) : Casque", Status);
            Cmd("Haut-parleurs", "default-media");
            // Changing only the media role leaves Casque holding communications.
            Assert.True(Fresh("Haut-parleurs").IsDefault && !Fresh("Haut-parleurs").IsComm && Fresh("Casque").IsComm);
            Cmd("Haut-parleurs", "default-comm");
            Assert.True(Fresh("Haut-parleurs").IsComm);
            Cmd("Casque", "default-comm");
            // The row's Info shows the roles without a manual Rebuild, so commands refresh the
            // rows.
            Assert.True(Row("Haut-parleurs").Info.IsDefault && Row("Casque").Info.IsComm);
        }

        [Fact]
        public void DisablesAndEnables()
        {
            Cmd("Casque", "disable");
            Assert.Equal(DeviceState.Disabled, Row("Casque").Info.State);
            // The row state and the status text are already updated when OnCommand returns.
            Assert.Equal("Désactivé : Casque", Status);
            Cmd("Casque", "enable");
            Assert.Equal(DeviceState.Active, Row("Casque").Info.State);
        }

        [Fact]
        public void RenamesWithAndWithoutWindowsAndRestores()
        {
            // A name without the Win box checked sets only the alias, and the Windows description
            // stays "Haut-parleurs".
            Answer<RenameDialog>(d => { d.Box.Text = "Enceintes"; d.DialogResult = DialogResult.OK; });
            Cmd("Haut-parleurs", "rename");
            Assert.Equal("Enceintes", Row("Haut-parleurs").Info.Display);
            Assert.Equal("Haut-parleurs", Fresh("Haut-parleurs").Desc);
            // With Win checked, the new name reaches the device's Windows description.
            Answer<RenameDialog>(d => { d.Box.Text = "Moniteurs"; d.Win.Checked = true; d.DialogResult = DialogResult.OK; });
            Cmd("Haut-parleurs", "rename");
            Assert.Equal("Moniteurs", Fresh("Haut-parleurs").Desc);
            // Restore brings the Windows description back, drops the alias from the map, and
            // Display shows the original again.
            Answer<RenameDialog>(d => { d.Restore = true; d.DialogResult = DialogResult.OK; });
            Cmd("Haut-parleurs", "rename");
            Assert.Equal("Haut-parleurs", Fresh("Haut-parleurs").Desc);
            Assert.Equal("Haut-parleurs", Row("Haut-parleurs").Info.Display);
            Assert.False(Aliases.Map.ContainsKey(Id("Haut-parleurs")));
        }

        [Fact]
        public void VolumeMuteAndBalanceReachTheDevice()
        {
            Row("Casque").SetVolumeExt(0.4f);
            Row("Casque").ToggleMuteExt();
            Cmd("Casque", "pan:-1");
            Assert.Equal("Balance tout à gauche : Casque", Status);
            // Rebuild makes new rows, so reading after it shows the values were kept on the device
            // and not only on the old row.
            Call(f, "Rebuild");
            var r = Row("Casque");
            Assert.Equal(0.4f, r.VolumeValue, 2);
            Assert.True(r.IsMuted);
            Assert.Equal(-1f, r.Pan, 2);
            // Mute, pan and volume are set back for the tests that follow.
            r.ToggleMuteExt();
            Cmd("Casque", "pan:0");
            r.SetVolumeExt(1f);
        }

        [Fact]
        public void MetersInputsWithToggleAndOneSidedBadge()
        {
            // Before trying the toggle, the microphone must show a level above 0.1 with OneSide at
            // 0.
            Assert.True(Pump(() => Row("Microphone").OneSide == 0 && Row("Microphone").Level > 0.1f));
            Field<Toggle>("chkMeterIn").Checked = false;
            // Turning input metering off drops the capture (Cap becomes null) and puts the
            // explanation in the row's Note.
            Assert.Null(Row("Microphone").Cap);
            Assert.Equal("Mesure des entrées coupée (interrupteur en haut)", Row("Microphone").Note);
            Field<Toggle>("chkMeterIn").Checked = true;
            Assert.NotNull(Row("Microphone").Cap);
        }

        [Fact]
        public void PlaysTheThreeTestsAndStops()
        {
            Cmd("Haut-parleurs", "test");
            // "test" plays the chime, and the meter of the same row must rise above 0.05.
            Assert.Equal("chime", Row("Haut-parleurs").Playing);
            Assert.True(Pump(() => Row("Haut-parleurs").Level > 0.05f));
            Cmd("Haut-parleurs", "stop");
            Assert.Null(Row("Haut-parleurs").Playing);
            Cmd("Haut-parleurs", "music");
            Assert.Contains("Grieg", Status);
            Cmd("Haut-parleurs", "testlr");
            Assert.Equal("lr", Row("Haut-parleurs").Playing);
            // The left/right test ends by itself, and Playing clears within 10 s.
            Assert.True(Pump(() => Row("Haut-parleurs").Playing == null, 10000));
        }

        [Fact]
        public void InputModesGainPanAndVoiceMuteSurviveARestart()
        {
            string id = Id("Microphone");
            // Each explicit mode is kept on the row as given.
            foreach (string m in new[] { "g", "d", "m", "st" })
            {
                Cmd("Microphone", "inmode:" + m);
                Assert.Equal(m, Row("Microphone").InputMode);
            }
            // After "st", a bare "inmode" moves on to "g", as the engine's stored Mode shows.
            Cmd("Microphone", "inmode");
            Assert.Equal("g", MixEngine.Get(id).Mode);
            // The split mode is sent after switching the view to index 1, and the input then has
            // two rows with the same id.
            Field<Segmented>("view").Selected = 1;
            Cmd("Microphone", "inmode:split");
            Assert.Equal(2, Rows.Count(r => r.Info.Id == id));
            MixParams p = MixEngine.Get(id);
            // The params are changed, saved from the second strip with "mixsave", then zeroed in
            // memory. After the restart, the same MixParams object shows the saved values, so
            // loading writes back into the instance MixEngine returns.
            p.GainA = 6; p.PanB = -0.5f; p.MuteB = true;
            Call(f, "OnCommand", Rows.First(r => r.Info.Id == id && r.Sub == 1), "mixsave");
            p.GainA = 0; p.PanB = 0; p.MuteB = false;
            // Disposes the form by hand. The test's own Dispose later closes the new form held in
            // f.
            Dispose();
            f = new MainForm();
            f.Show();
            Assert.True(Pump(() => Rows.Count > 0));
            Assert.Equal("split", Row("Microphone").InputMode);
            Assert.True(p.GainA == 6 && p.PanB == -0.5f && p.MuteB);
            Cmd("Microphone", "inmode:st");
            Field<Segmented>("view").Selected = 0;
        }

        [Fact]
        public void StripColourIsKept()
        {
            Cmd("Casque", "color:2");
            Call(f, "Rebuild");
            Assert.Equal(2, Row("Casque").ColorIdx);
            Assert.Equal("Couleur " + Theme.PaletteNames[2].ToLowerInvariant() + " : Casque", Status);
            // A colour index of -1 takes the custom colour off again.
            Cmd("Casque", "color:-1");
        }

        [Fact]
        public void RecorderWritesTheTone()
        {
            var cb = Field<DarkCombo>("cbIn");
            // Recording uses the device selected in cbIn. The first click starts it, the second,
            // about 1 s later, stops it, and lastTake is set once the file is written.
            cb.SelectedItem = cb.Items.Cast<Choice>().First(c => c.Id == Id("Microphone"));
            var rec = Field<PillButton>("btnRec");
            Call(rec, "OnClick", EventArgs.Empty);
            Pump(() => false, 1000);
            Call(rec, "OnClick", EventArgs.Empty);
            Assert.True(Pump(() => Field<string>("lastTake") != null));
            byte[] wav = File.ReadAllBytes(Field<string>("lastTake"));
            float peak = 0;
            // Reads 32-bit floats from byte 46 onward, and the tone must peak between 0.1 and 1.
            for (int i = 46; i + 4 <= wav.Length; i += 4) peak = Math.Max(peak, Math.Abs(BitConverter.ToSingle(wav, i)));
            Assert.InRange(peak, 0.1f, 1f);
            Call(Field<PillButton>("btnListen"), "OnClick", EventArgs.Empty);
            // Listen plays the last take, which becomes curFile, and StopFile ends it.
            Assert.Equal(Field<string>("lastTake"), Field<string>("curFile"));
            Call(f, "StopFile");
            // The loopback of an output records what it plays.
            Cmd("Haut-parleurs", "test");
            // Recording the output's id while its chime plays must capture a peak above 0.05. Join
            // waits up to 2 s after Stop before Ok and TakePeak are read.
            Recorder lb = Recorder.Start(Id("Haut-parleurs"), Path.Combine(TestEnv.Dir, "boucle.wav"), null, null, null);
            Pump(() => false, 600);
            lb.Stop(); lb.Join(2000);
            Cmd("Haut-parleurs", "stop");
            Assert.True(lb.Ok);
            Assert.InRange(lb.TakePeak(), 0.05f, 1f);
        }

        [Fact]
        public void MonitorPlaysTheInputOnTheMaster()
        {
            string sink = Path.Combine(TestEnv.Sink, "Haut-parleurs.wav");
            long before = File.Exists(sink) ? new FileInfo(sink).Length : 0;
            Field<Toggle>("tglMon").Checked = true;
            Assert.NotNull(Get(f, "monitor"));
            // While monitoring is on, the speakers' sink file must grow by more than 48000 bytes.
            Assert.True(Pump(() => File.Exists(sink) && new FileInfo(sink).Length > before + 48000));
            Field<Toggle>("tglMon").Checked = false;
            Assert.Null(Get(f, "monitor"));
        }

        [Fact]
        public void MasterSectionDrivesTheDefaultOutput()
        {
            var slider = Field<HSlider>("masterVol");
            ((Action<float>)Get(slider, "Changed"))(0.3f);
            Call(f, "UpdateStudio");
            Assert.Equal(0.3f, Row("Haut-parleurs").VolumeValue, 2);
            Call(Field<PillButton>("btnMute"), "OnClick", EventArgs.Empty);
            Call(f, "UpdateStudio");
            Assert.True(Row("Haut-parleurs").IsMuted);
            // A muted master gives the mute button an accent colour, and the second click unmutes
            // it.
            Assert.NotEqual(System.Drawing.Color.Empty, Field<PillButton>("btnMute").Accent);
            Call(Field<PillButton>("btnMute"), "OnClick", EventArgs.Empty);
            Row("Haut-parleurs").SetVolumeExt(1f);
        }

        [Fact]
        public void FilePlayerPlaysFollowsTheOutputAndReportsAnUnreadableFile()
        {
            string wav = Path.Combine(TestEnv.Dir, "la.wav");
            // Builds a 3 s mono 16-bit PCM file at 44100 Hz. It has a 44-byte header, a byte rate
            // of 88200 (44100 × 2) and a block align of 2.
            using (var w = new BinaryWriter(File.Create(wav)))
            {
                int n = 44100 * 3;
                w.Write(System.Text.Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + n * 2);
                w.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt ")); w.Write(16); w.Write((short)1); w.Write((short)1);
                w.Write(44100); w.Write(88200); w.Write((short)2); w.Write((short)16);
                w.Write(System.Text.Encoding.ASCII.GetBytes("data")); w.Write(n * 2);
                for (int i = 0; i < n; i++) w.Write((short)(8000 * Math.Sin(i * 0.0627)));
            }
            // The second argument is the start position, here 0.
            Call(f, "PlayFile", wav, 0.0);
            Assert.True(Pump(() => Field<FilePlayer>("filePlayer").Position > 0.5f));
            var cb = Field<DarkCombo>("cbOut");
            // Choosing Casque in cbOut must move the running player there, and it keeps playing
            // past the 0.5 mark.
            cb.SelectedItem = cb.Items.Cast<Choice>().First(c => c.Id == Id("Casque"));
            FilePlayer fp = Field<FilePlayer>("filePlayer");
            Assert.Equal(Id("Casque"), fp.DeviceId);
            Assert.True(Pump(() => fp.Position > 0.5f, 1000));
            Call(f, "StopFile");
            string bad = Path.Combine(TestEnv.Dir, "pas-un-son.wav");
            File.WriteAllText(bad, "rien");
            Call(f, "PlayFile", bad, 0.0);
            // A text file named .wav fails, and the status names the file.
            Assert.True(Pump(() => Status.StartsWith("Lecture impossible (pas-un-son.wav)")));
        }
    }
}
