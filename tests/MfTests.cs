/*
 * Exercises MfReader on generated WAV files: it must decode to interleaved floats, seek, end with
 * null and reject non-audio. FilePlayer is played end to end to the active default output, and the
 * sink files are then scanned for signal. Wav writes each file into TestEnv.Dir, with the right
 * channel carrying the left negated so the two can be told apart.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace CrazySound.Tests
{
    // MfReader and FilePlayer through the Media Foundation stand-in (stubs/mf) and the audio one.
    public class MfTests
    {
        public MfTests() { TestEnv.Init(); }

        // 16-bit stereo PCM; the right channel is the left one negated.
        static string Wav(string name, int rate, int frames, Func<int, short> left)
        {
            string path = Path.Combine(TestEnv.Dir, name);
            using (var w = new BinaryWriter(File.Create(path)))
            {
                // Write(char[]) stores the ASCII tags one byte per character. The header gives
                // byte rate rate × 4 and block align 4 for 16-bit stereo.
                w.Write("RIFF".ToCharArray()); w.Write(36 + frames * 4); w.Write("WAVEfmt ".ToCharArray());
                w.Write(16); w.Write((short)1); w.Write((short)2); w.Write(rate); w.Write(rate * 4);
                w.Write((short)4); w.Write((short)16); w.Write("data".ToCharArray()); w.Write(frames * 4);
                for (int i = 0; i < frames; i++) { w.Write(left(i)); w.Write((short)-left(i)); }
            }
            return path;
        }

        /// <summary>
        /// Repeats every 1000 frames between 0 and 15984, so negating it always stays within a
        /// short.
        /// </summary>
        static short Ramp(int i) { return (short)(i % 1000 * 16); }

        [Fact]
        public void ReadsSeeksAndEnds()
        {
            using (var r = new MfReader(Wav("ramp.wav", 8000, 12000, Ramp)))
            {
                Assert.Equal(2, r.Channels);
                Assert.Equal(8000, r.Rate);
                // 12000 frames at 8000 Hz is 1.5 s.
                Assert.Equal(1.5, r.Duration, 6);
                var all = new float[0];
                float[] b;
                while ((b = r.Read()) != null) all = all.Concat(b).ToArray();
                Assert.Equal(24000, all.Length);
                for (int i = 0; i < 12000; i++)
                {
                    // Samples are scaled by 1/32768, so 16 becomes 0.00048828125.
                    Assert.Equal(Ramp(i) / 32768f, all[2 * i]);
                    Assert.Equal(-Ramp(i) / 32768f, all[2 * i + 1]);
                }
                Assert.Null(r.Read());
                // 1.25 s at 8000 Hz is frame 10000. The remaining 2000 frames come back as 4000
                // floats in one Read, starting with Ramp(10000) = 0.
                r.Seek(1.25);
                b = r.Read();
                Assert.Equal(2000 * 2, b.Length);
                Assert.Equal(Ramp(10000) / 32768f, b[0]);
                Assert.Null(r.Read());
            }
        }

        [Fact]
        public void RejectsNonAudio()
        {
            string path = Path.Combine(TestEnv.Dir, "note.txt");
            File.WriteAllText(path, "pas du son");
            // Assert.Throws needs exactly Exception, not a subclass, and the message carries the
            // HRESULT in hex.
            var e = Assert.Throws<Exception>(() => new MfReader(path));
            Assert.StartsWith("fichier illisible (0x", e.Message);
        }

        [Fact]
        public void PlaysFileToDefaultOutput()
        {
            string wav = Wav("sine.wav", 48000, 24000, i => (short)(16000 * Math.Sin(i * 0.05)));
            // Plays to the active render device that holds the default console role.
            string id = Core.List(Core.NewEnumerator()).First(d => d.Flow == EData.Render && d.IsDefault && d.State == DeviceState.Active).Id;
            // The stand-in appends each output's sound to one float WAV per output, so only the
            // part written after the start is looked at.
            var before = Directory.GetFiles(TestEnv.Sink).ToDictionary(f => f, f => new FileInfo(f).Length);
            string error = null;
            var end = new ManualResetEvent(false);
            // The arguments are path, device, false, a start of 0, the error callback and the end
            // callback, which sets the event.
            FilePlayer.Start(wav, id, false, 0, m => error = m, () => end.Set());
            Assert.True(end.WaitOne(5000));
            Assert.Null(error);
            float peak = 0;
            foreach (string f in Directory.GetFiles(TestEnv.Sink))
                using (var s = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    long from;
                    before.TryGetValue(f, out from);
                    // Starts at 44 for files created during playback (TryGetValue leaves from at
                    // 0), or at the old length otherwise.
                    s.Position = Math.Max(44, from);
                    var r = new BinaryReader(s);
                    while (s.Position + 4 <= s.Length) peak = Math.Max(peak, Math.Abs(r.ReadSingle()));
                }
            Assert.True(peak > 0.01f);
        }
    }
}
