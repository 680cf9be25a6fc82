/*
 * Checks Core's device listing, its format strings, the order-dependent default-role loop in
 * MainForm, alias persistence and two TonePlayer runs, all against the endpoints file TestEnv
 * copies into a temporary folder. List and Dev enumerate again on every call, so each assertion
 * reads the current device set. Wait polls without pumping messages, which suits code that doesn't
 * need the UI thread. Any test that edits the endpoints file restores the saved lines in a finally
 * block, because every test class shares that file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

namespace CrazySound.Tests
{
    // Core's endpoint list and policy calls, the aliases file and the test tones, on the stand-in.
    public class CoreTests
    {
        /// <summary>
        /// Touching TestEnv runs its static constructor, which sets the environment variables
        /// before any program type reads them.
        /// </summary>
        public CoreTests() { TestEnv.Init(); }

        /// <summary>
        /// Creates a new enumerator on every call rather than keeping one, so no state carries over
        /// between calls.
        /// </summary>
        static DeviceInfo[] List() { return Core.List(Core.NewEnumerator()).ToArray(); }
        /// <summary>
        /// First throws if no device has that description, and takes the first match if several do.
        /// </summary>
        static DeviceInfo Dev(string desc) { return List().First(d => d.Desc == desc); }

        /// <summary>
        /// Polls every 20 ms until the time runs out, then returns a fresh check, so a condition
        /// that turns true at the deadline still passes.
        /// </summary>
        static bool Wait(Func<bool> done, int ms)
        {
            var sw = Stopwatch.StartNew();
            while (!done() && sw.ElapsedMilliseconds < ms) Thread.Sleep(20);
            return done();
        }

        [Fact]
        public void ListsEveryEndpointWithItsFlagsAndFormat()
        {
            // Skips lines starting with '#' and lines without '|'. Fields as used below: 0 id, 1
            // in/out, 2 state, 3 description, 4 adapter, 5 to 7 channels, rate and bits (see the
            // line appended in the next test), 8 roles.
            var lines = File.ReadAllLines(TestEnv.Endpoints).Where(l => !l.StartsWith("#") && l.Contains("|"))
                .Select(l => l.Split('|').Select(s => s.Trim()).ToArray()).ToArray();
            var all = List();
            // Compared as sequences, so the listing must keep the file's order.
            Assert.Equal(lines.Select(p => p[0]), all.Select(d => d.Id));
            foreach (var p in lines)
            {
                DeviceInfo d = all.First(x => x.Id == p[0]);
                Assert.Equal(p[1] == "in" ? 1 : 0, d.Flow);
                // State is a single flag 1, 2, 4 or 8, and log2 turns it into an index. For
                // example, State 8 gives log2 = 3, which is "unplugged".
                Assert.Equal(new[] { "active", "disabled", "absent", "unplugged" }[(int)Math.Log(d.State, 2)], p[2]);
                Assert.Equal(p[3] + " (" + p[4] + ")", d.Name);
                Assert.Equal(p[4], d.Adapter);
                // The roles field names "console" for the default device and "communications" for
                // the communications one, and may hold both.
                Assert.Equal(p[8].Contains("console"), d.IsDefault);
                Assert.Equal(p[8].Contains("communications"), d.IsComm);
                // Loopback is tied here to this one description only.
                Assert.Equal(p[3] == "Mixage stéréo", d.IsLoopback);
            }
            Assert.Equal("48 kHz · 24 bits · stéréo", Dev("Haut-parleurs").Format);
            Assert.Equal("48 kHz · 16 bits", Dev("Micro du casque").FormatShort);
            Assert.Equal("48 kHz · 16 bits · mono", Dev("Micro du casque").Format);
        }

        [Fact]
        public void FormatsOddRatesAndLayouts()
        {
            string[] before = File.ReadAllLines(TestEnv.Endpoints);
            // Adds an unplugged output with 6 channels at 44100 Hz and 16 bits, with "-" for the
            // roles field.
            File.AppendAllText(TestEnv.Endpoints, "\n{test-51} | out | unplugged | Ampli | HDMI | 6 | 44100 | 16 | - | -\n");
            try { Assert.True(Wait(() => List().Any(d => d.Id == "{test-51}"), 5000)); }
            finally { File.WriteAllLines(TestEnv.Endpoints, before); }
            // A 44100 rate prints as "44,1" with a comma decimal, and 6 channels print as the
            // "5.1" layout.
            Assert.Equal("44,1 kHz · 16 bits · 5.1", Dev("Ampli").Format);
            Assert.True(Wait(() => !List().Any(d => d.Id == "{test-51}"), 5000));
        }

        [Fact]
        public void SetDefaultStopsAtTheFirstFailingRole()
        {
            // The current default speakers id is saved so finally can put the console role back.
            string hp = Dev("Haut-parleurs").Id;
            using (var f = new MainForm())
            {
                try
                {
                    // SetDefault is private, so it is reached through reflection. It gets the
                    // roles 0, 9 and 1 in that order. After the run, role 0 has moved to Casque,
                    // but role 1 is unchanged because the loop stopped at the failing middle
                    // entry.
                    typeof(MainForm).GetMethod("SetDefault", BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(f, new object[] { Dev("Casque"), new[] { 0, 9, 1 }, "ok" });
                    IMMDevice m;
                    string id;
                    // Asks Core Audio for the render (0) communications (1) default, which must
                    // still be the speakers.
                    Core.NewEnumerator().GetDefaultAudioEndpoint(0, 1, out m);
                    m.GetId(out id);
                    Assert.Equal(hp, id);
                    Assert.True(Dev("Casque").IsDefault);
                }
                finally { Core.Policy(pc => pc.SetDefaultEndpoint(hp, 0)); }
            }
            // Policy returns an exception from the callback as an HRESULT:
            // UnauthorizedAccessException gives E_ACCESSDENIED. unchecked is needed because
            // 0x80070005 is above int.MaxValue.
            Assert.Equal(unchecked((int)0x80070005), Core.Policy(pc => { throw new UnauthorizedAccessException(); }));
        }

        [Fact]
        public void AliasesSurviveSaveAndLoad()
        {
            // Map is static, so it is emptied before and after the test to keep entries from
            // leaking through the saved file.
            Aliases.Map.Clear();
            // Each entry holds the alias first and the device's original description second.
            Aliases.Map["{a}"] = new[] { "Mes enceintes", "Haut-parleurs" };
            Aliases.Save();
            Aliases.Map.Clear();
            // Clearing the map before Load proves the entry comes back from disk, not from memory.
            Aliases.Load();
            var d = new DeviceInfo { Id = "{a}", Desc = "Autre", Name = "Nom" };
            Aliases.Apply(d);
            // With a map entry, Display takes the alias and ignores the device's own Desc
            // ("Autre").
            Assert.Equal(new[] { "Mes enceintes", "Haut-parleurs", "Mes enceintes" }, new[] { d.Alias, d.OrigDesc, d.Display });
            d = new DeviceInfo { Id = "{b}", Desc = "", Name = "Nom" };
            Aliases.Apply(d);
            // With no entry, Alias and OrigDesc stay null, and an empty Desc makes Display fall
            // back to Name.
            Assert.Equal(new[] { null, null, "Nom" }, new[] { d.Alias, d.OrigDesc, d.Display });
            Aliases.Map.Clear();
            Aliases.Save();
        }

        [Fact]
        public void LeftRightTestPlaysLeftThenRightAndEnds()
        {
            string sink = Path.Combine(TestEnv.Sink, "Casque.wav");
            // Reading starts after the bytes already in the file, or after a 44-byte header when
            // the file is new.
            long at = File.Exists(sink) ? new FileInfo(sink).Length : 44;
            var done = new ManualResetEventSlim();
            string err = null;
            TonePlayer.Start(Dev("Casque").Id, "lr", false, e => err = e, done.Set);
            Assert.True(done.Wait(8000));
            Assert.Null(err);
            var b = new byte[new FileInfo(sink).Length];
            // Opened with FileShare.ReadWrite because the file may still be open for writing.
            using (var fs = new FileStream(sink, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) fs.Read(b, 0, b.Length);
            // The data is interleaved stereo 32-bit float: s[2i] is left and s[2i+1] is right.
            float[] s = new float[(b.Length - at) / 4];
            Buffer.BlockCopy(b, (int)at, s, 0, s.Length * 4);
            // Peak over 24000 frames starting at frame `from`, on channel c.
            Func<int, int, float> peak = (from, c) => Enumerable.Range(from, 24000).Max(i => Math.Abs(s[2 * i + c]));
            int n = s.Length / 2;
            // Early on (frames 2400 to 26399) the left channel sounds and the right is exactly
            // zero.
            Assert.True(peak(2400, 0) > 0.1f && peak(2400, 1) == 0);
            // The window ends 12000 frames before the end, and in it only the right channel
            // sounds.
            Assert.True(peak(n - 36000, 1) > 0.1f && peak(n - 36000, 0) == 0);
        }

        [Fact]
        public void UnknownDeviceReportsAnErrorAndEnds()
        {
            var done = new ManualResetEventSlim();
            string err = null;
            TonePlayer.Start("{inconnu}", "chime", false, e => err = e, done.Set);
            Assert.True(done.Wait(5000));
            // The error callback gets the ERROR_NOT_FOUND HRESULT in its text, and done still
            // fires.
            Assert.Equal("périphérique introuvable (0x80070490)", err);
        }
    }
}
