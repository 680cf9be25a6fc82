using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace CrazySound
{
    // Test sounds synthesized on the fly and rendered to one output.
    class TonePlayer
    {
        const int Rate = 48000;
        // Grieg, In the Hall of the Mountain King (1875): MIDI note, length in eighths.
        static readonly int[] Theme =
        {
            59,1, 61,1, 62,1, 64,1, 66,1, 62,1, 66,2, 65,1, 61,1, 65,2, 64,1, 60,1, 64,2,
            59,1, 61,1, 62,1, 64,1, 66,1, 62,1, 66,1, 71,1, 69,1, 66,1, 62,1, 66,1, 69,4,
            66,1, 68,1, 70,1, 71,1, 73,1, 70,1, 73,2, 74,1, 70,1, 74,2, 73,1, 70,1, 73,2,
            66,1, 68,1, 70,1, 71,1, 73,1, 70,1, 73,2, 74,1, 70,1, 74,2, 73,4
        };
        public readonly string Mode;
        public volatile bool Loop;
        volatile bool stop;
        readonly string id;

        TonePlayer(string id, string mode, bool loop) { this.id = id; Mode = mode; Loop = loop; }

        public void Stop() { stop = true; }

        public static TonePlayer Start(string deviceId, string mode, bool loop, Action<string> onError, Action onEnd)
        {
            var tp = new TonePlayer(deviceId, mode, loop);
            var th = new Thread(delegate()
            {
                try { tp.Run(); }
                catch (Exception e) { if (onError != null) onError(e.Message); }
                finally { if (onEnd != null) onEnd(); }
            });
            th.IsBackground = true;
            th.Start();
            return tp;
        }

        // A decaying tone (midi 0 = silence) as interleaved stereo, with the given side gains.
        static float[] Note(int midi, double sec, float l, float r)
        {
            int n = (int)(sec * Rate);
            float[] b = new float[n * 2];
            if (midi == 0) return b;
            double w = 2 * Math.PI * 440 * Math.Pow(2, (midi - 69) / 12.0) / Rate;
            for (int i = 0; i < n; i++)
            {
                // 5 ms attack and 10 ms release avoid clicks.
                double env = Math.Min(1, i / (0.005 * Rate)) * Math.Min(1, (n - i) / (0.01 * Rate)) * Math.Exp(-4.0 * i / n);
                float v = (float)(0.3 * env * (Math.Sin(w * i) + 0.25 * Math.Sin(2 * w * i)));
                b[2 * i] = v * l;
                b[2 * i + 1] = v * r;
            }
            return b;
        }

        // The next block of sound, one note at a time, until the mode is done.
        IEnumerable<float[]> Blocks()
        {
            if (Mode == "lr")
            {
                yield return Note(69, 0.8, 1, 0);
                yield return Note(69, 0.8, 0, 1);
                yield break;
            }
            if (Mode == "music")
            {
                // Each pass is 15 % faster than the previous one, down to 70 ms eighths.
                for (double e = 0.2; ; e = Math.Max(0.07, e * 0.85))
                {
                    for (int i = 0; i < Theme.Length; i += 2) yield return Note(Theme[i], Theme[i + 1] * e, 1, 1);
                    if (!Loop) yield break;
                }
            }
            for (;;)
            {
                yield return Note(72, 0.3, 1, 1);
                yield return Note(76, 0.3, 1, 1);
                yield return Note(79, 0.5, 1, 1);
                if (!Loop) yield break;
                yield return Note(0, 0.6, 0, 0);
            }
        }

        void Run()
        {
            IMMDeviceEnumerator en = Core.NewEnumerator();
            IMMDevice d = null;
            IAudioClient client = null;
            IAudioRenderClient rc = null;
            IntPtr fmt = IntPtr.Zero;
            try
            {
                Core.Check(en.GetDevice(id, out d));
                object o;
                Guid g = Core.IID_AudioClient;
                Core.Check(d.Activate(ref g, 23, IntPtr.Zero, out o));
                client = (IAudioClient)o;
                // Float 32 bits stereo; the engine converts to the device's own format.
                fmt = Marshal.AllocHGlobal(18);
                Marshal.WriteInt16(fmt, 0, 3);
                Marshal.WriteInt16(fmt, 2, 2);
                Marshal.WriteInt32(fmt, 4, Rate);
                Marshal.WriteInt32(fmt, 8, Rate * 8);
                Marshal.WriteInt16(fmt, 12, 8);
                Marshal.WriteInt16(fmt, 14, 32);
                Marshal.WriteInt16(fmt, 16, 0);
                Core.Check(client.Initialize(0, unchecked((int)0x88000000), 2000000, 0, fmt, IntPtr.Zero));
                int cap;
                Core.Check(client.GetBufferSize(out cap));
                Guid g2 = Core.IID_RenderClient;
                Core.Check(client.GetService(ref g2, out o));
                rc = (IAudioRenderClient)o;
                IEnumerator<float[]> src = Blocks().GetEnumerator();
                float[] cur = new float[0];
                int pos = 0;
                bool started = false, eof = false;
                while (!stop)
                {
                    int pad;
                    Core.Check(client.GetCurrentPadding(out pad));
                    int free = cap - pad;
                    if (free > 0 && !eof)
                    {
                        float[] outF = new float[free * 2];
                        int w = 0;
                        while (w < free)
                        {
                            if (pos >= cur.Length)
                            {
                                if (!src.MoveNext()) { eof = true; break; }
                                cur = src.Current; pos = 0;
                                continue;
                            }
                            int n = Math.Min(free - w, (cur.Length - pos) / 2);
                            Array.Copy(cur, pos, outF, w * 2, n * 2);
                            pos += n * 2; w += n;
                        }
                        if (w > 0)
                        {
                            IntPtr b;
                            Core.Check(rc.GetBuffer(w, out b));
                            Marshal.Copy(outF, 0, b, w * 2);
                            Core.Check(rc.ReleaseBuffer(w, 0));
                        }
                    }
                    if (!started) { Core.Check(client.Start()); started = true; }
                    // At the end, wait until the device has played what is queued.
                    if (eof)
                    {
                        int p2;
                        if (client.GetCurrentPadding(out p2) != 0 || p2 == 0) break;
                    }
                    Thread.Sleep(15);
                }
                if (started) client.Stop();
            }
            finally
            {
                if (fmt != IntPtr.Zero) Marshal.FreeHGlobal(fmt);
                Core.Release(rc); Core.Release(client); Core.Release(d); Core.Release(en);
            }
        }
    }
}
