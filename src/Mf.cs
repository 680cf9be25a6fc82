/*
 * Decodes an audio file into interleaved 32-bit float frames and plays it, and routes a live input
 * to an output with optional mixing. MfReader asks a Media Foundation source reader for float
 * output and reads back the channel count and rate it negotiated. FilePlayer builds a WASAPI
 * render format from those values, then pulls blocks on a background thread to keep the device
 * buffer full. MixEngine keeps one shared MixParams per id and applies gain, pan and mode to
 * stereo blocks. LiveMonitor uses it between a capture client and a render client. Both players
 * are controlled through volatile fields that their loops poll, and onEnd runs once the thread's
 * Run returns or throws.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace CrazySound
{
    // Lecteur via Media Foundation : tout format décodable (mp3, wav, flac, m4a…) → float 32 bits LE.
    public class MfReader : IDisposable
    {
        /// <summary>
        /// These keys must stay writable fields because the interop calls below take them by ref,
        /// which the language forbids for readonly fields.
        /// </summary>
        static Guid MT_MAJOR = new Guid("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
        static Guid MT_SUB = new Guid("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
        static Guid AUDIO = new Guid("73647561-0000-0010-8000-00AA00389B71");
        static Guid FLOAT = new Guid("00000003-0000-0010-8000-00AA00389B71");
        static Guid CHANNELS = new Guid("37e48bf5-645e-4c5b-89de-ada9e29b696a");
        static Guid RATE = new Guid("5faeeae7-0290-4c31-9e8a-c534f68d9dba");
        static Guid DURATION = new Guid("6c990d33-bb8e-477a-8598-0d5d96fcd88a");
        const int FIRST_AUDIO = unchecked((int)0xFFFFFFFD);
        const int ALL_STREAMS = unchecked((int)0xFFFFFFFE);
        const int MEDIASOURCE = unchecked((int)0xFFFFFFFF);
        /// <summary>
        /// Process-wide guard: the lock ensures startup runs once, even when readers are created on
        /// several threads at the same time.
        /// </summary>
        static readonly object lk = new object();
        static bool started;
        /// <summary>
        /// Null after Dispose; any later Read or Seek then fails.
        /// </summary>
        IMFSourceReader r;
        /// <summary>
        /// Filled from the type the reader actually negotiated, not from the request; Duration
        /// stays 0 when the source reports no duration.
        /// </summary>
        public int Channels;
        public int Rate;
        public double Duration;

        [DllImport("mfplat.dll")] static extern int MFStartup(int version, int flags);
        [DllImport("mfplat.dll")] static extern int MFCreateMediaType(out IMFMediaType type);
        [DllImport("mfreadwrite.dll", CharSet = CharSet.Unicode)]
        static extern int MFCreateSourceReaderFromURL(string url, IntPtr attrs, out IMFSourceReader reader);

        /// <summary>
        /// Any negative HRESULT becomes an exception carrying its hex code; for example hr = -1
        /// gives "what (0xFFFFFFFF)".
        /// </summary>
        static void Check(int hr, string what)
        {
            if (hr < 0) throw new Exception(what + " (0x" + ((uint)hr).ToString("X8") + ")");
        }

        public MfReader(string path)
        {
            lock (lk)
                if (!started) { Check(MFStartup(0x00020070, 0), "Media Foundation indisponible"); started = true; }
            Check(MFCreateSourceReaderFromURL(path, IntPtr.Zero, out r), "fichier illisible");
            // A reader that fails a later check is released here, since no caller gets it to dispose.
            try
            {
                // All streams are deselected first so that only the chosen audio stream is
                // decoded; a failure here is ignored.
                r.SetStreamSelection(ALL_STREAMS, 0);
                Check(r.SetStreamSelection(FIRST_AUDIO, 1), "aucune piste audio");
                IMFMediaType t;
                Check(MFCreateMediaType(out t), "MFCreateMediaType");
                try
                {
                    // Only the major type and the float subtype are set, so the reader picks the
                    // channel count and rate; they are read back below.
                    t.SetGUID(ref MT_MAJOR, ref AUDIO);
                    t.SetGUID(ref MT_SUB, ref FLOAT);
                    Check(r.SetCurrentMediaType(FIRST_AUDIO, IntPtr.Zero, t), "décodage non pris en charge");
                }
                finally { Core.Release(t); }
                IMFMediaType cur;
                // The current type is queried again because the values requested above do not
                // include channels or rate.
                Check(r.GetCurrentMediaType(FIRST_AUDIO, out cur), "format");
                cur.GetUINT32(ref CHANNELS, out Channels);
                cur.GetUINT32(ref RATE, out Rate);
                Core.Release(cur);
                // A zero channel count would later divide by zero and a zero rate would give an
                // empty device format, so both are rejected.
                if (Channels <= 0 || Rate <= 0) throw new Exception("format audio inconnu");
                PROPVARIANT pv;
                // The duration counts 100-ns units and is used only when the call returns 0 with
                // the expected variant type; for example 1,800,000,000 gives 180 s.
                if (r.GetPresentationAttribute(MEDIASOURCE, ref DURATION, out pv) == 0 && pv.vt == 21)
                    Duration = pv.p.ToInt64() / 1e7;
            }
            catch { Dispose(); throw; }
        }

        // Bloc suivant (floats entrelacés), ou null en fin de fichier.
        public float[] Read()
        {
            int idx, fl; long ts; IMFSample s;
            // The call blocks until a sample, a gap or the end of the stream is available.
            Check(r.ReadSample(FIRST_AUDIO, 0, out idx, out fl, out ts, out s), "lecture");
            // Flag bit 2 marks the end of the stream; the sample is released and null is returned
            // so that callers can stop or loop.
            if ((fl & 2) != 0) { Core.Release(s); return null; }
            // A successful read can carry no sample; the empty array tells callers to read again,
            // not to stop.
            if (s == null) return new float[0];
            IMFMediaBuffer b = null;
            try
            {
                Check(s.ConvertToContiguousBuffer(out b), "tampon");
                IntPtr p; int max, cur;
                Check(b.Lock(out p, out max, out cur), "tampon");
                // The locked length is in bytes, so 4 bytes make one float; for example 4096 bytes
                // give 1024 floats, which is 512 stereo frames.
                float[] o = new float[cur / 4];
                Marshal.Copy(p, o, 0, o.Length);
                b.Unlock();
                return o;
            }
            finally { Core.Release(b); Core.Release(s); }
        }

        public void Seek(double sec)
        {
            // Seconds are converted to 100-ns units and negatives are clamped to 0; for example
            // 2.5 s becomes 25,000,000. The empty GUID selects the default time format.
            PROPVARIANT p = new PROPVARIANT { vt = 20, p = new IntPtr((long)(Math.Max(0d, sec) * 1e7)) };
            Guid g = Guid.Empty;
            r.SetCurrentPosition(ref g, ref p);
        }

        public void Dispose() { Core.Release(r); r = null; }
    }

    // Lecteur de fichier audio vers une sortie. Boucle pour les musiques de fond.
    public class FilePlayer
    {
        /// <summary>
        /// These fields are written by the caller's thread and read by the playback thread, hence
        /// volatile; Position and Duration are in seconds.
        /// </summary>
        public volatile bool Paused;
        public volatile bool Loop;
        public volatile float Position;
        public volatile float Duration;
        public readonly string File;
        public readonly string DeviceId;
        volatile bool stop;
        /// <summary>
        /// A value of -1 means no seek is pending; any value of 0 or more is consumed once by the
        /// playback loop.
        /// </summary>
        volatile float seekTo = -1;

        /// <summary>
        /// Instances are created only through Start, which also launches the thread.
        /// </summary>
        FilePlayer(string f, string id) { File = f; DeviceId = id; }

        public void Stop() { stop = true; }

        public void SeekTo(double sec) { seekTo = (float)Math.Max(0d, sec); }

        /// <summary>
        /// Returns at once; onError receives the message of any exception from Run, and onEnd runs
        /// after every exit, failed or not.
        /// </summary>
        public static FilePlayer Start(string file, string deviceId, bool loop, double startSec, Action<string> onError, Action onEnd)
        {
            var fp = new FilePlayer(file, deviceId) { Loop = loop };
            // A start offset is stored as a pending seek, so the first loop pass repositions the
            // reader before filling the device.
            if (startSec > 0) fp.seekTo = (float)startSec;
            var th = new Thread(delegate()
            {
                try { fp.Run(); }
                catch (Exception e) { if (onError != null) onError(e.Message); }
                finally { if (onEnd != null) onEnd(); }
            });
            th.IsBackground = true;
            th.Start();
            return fp;
        }

        static void Check(int hr)
        {
            if (hr < 0) throw new Exception(Core.Hr(hr));
        }

        void Run()
        {
            MfReader reader = null;
            IMMDeviceEnumerator en = Core.NewEnumerator();
            IMMDevice d = null;
            IAudioClient client = null;
            IAudioRenderClient rc = null;
            IntPtr fmt = IntPtr.Zero;
            try
            {
                reader = new MfReader(File);
                Duration = (float)reader.Duration;
                // block is bytes per frame for 32-bit floats; for example 2 channels give 8.
                int ch = reader.Channels, rate = reader.Rate, block = ch * 4;
                Check(en.GetDevice(DeviceId, out d));
                object o;
                Guid g = Core.IID_AudioClient;
                Check(d.Activate(ref g, 23, IntPtr.Zero, out o));
                client = (IAudioClient)o;
                // An 18-byte WAVEFORMATEX for IEEE float at the file's own channel count and rate;
                // for stereo at 48000 Hz, the average is 384000 bytes per second and the block is
                // 8.
                fmt = Marshal.AllocHGlobal(18);
                Marshal.WriteInt16(fmt, 0, 3); // IEEE float
                Marshal.WriteInt16(fmt, 2, (short)ch);
                Marshal.WriteInt32(fmt, 4, rate);
                Marshal.WriteInt32(fmt, 8, rate * block);
                Marshal.WriteInt16(fmt, 12, (short)block);
                Marshal.WriteInt16(fmt, 14, 32);
                Marshal.WriteInt16(fmt, 16, 0);
                // A requested buffer of 2,000,000 × 100 ns, which is 200 ms; the device reports
                // its real size in frames next.
                Check(client.Initialize(0, unchecked((int)0x88000000), 2000000, 0, fmt, IntPtr.Zero));
                int cap;
                Check(client.GetBufferSize(out cap));
                Guid g2 = Core.IID_RenderClient;
                Check(client.GetService(ref g2, out o));
                rc = (IAudioRenderClient)o;
                float[] cur = null;
                int pos = 0;
                long outSent = 0; // en frames : depuis le début de la source (compense le tampon WASAPI)
                bool started = false;
                bool eof = false;
                while (!stop)
                {
                    // Seek demandé : vide l'appareil, repositionne, repart.
                    if (seekTo >= 0)
                    {
                        // The request is cleared before acting, so a newer SeekTo during this step
                        // is handled on the next pass. Stop and Reset flush queued audio, so the
                        // old position is not heard. outSent restarts at the target frame; for
                        // example 2.5 s at 44100 Hz gives 110250.
                        double t = seekTo; seekTo = -1;
                        if (started) { client.Stop(); started = false; }
                        client.Reset();
                        reader.Seek(t);
                        cur = null; eof = false;
                        outSent = (long)(t * rate);
                    }
                    // While paused the device is stopped but keeps its queued frames, so playback
                    // resumes without losing audio.
                    if (Paused)
                    {
                        if (started) { client.Stop(); started = false; }
                        Thread.Sleep(20);
                        continue;
                    }
                    int pad;
                    Check(client.GetCurrentPadding(out pad));
                    // Frames sent minus frames still queued gives the frame being heard; for
                    // example 96000 sent, 4800 queued at 48000 Hz gives 1.9 s.
                    Position = (float)(outSent - pad) / rate;
                    // free is the number of frames the device can accept now; no data is requested
                    // after end of file.
                    int free = cap - pad;
                    if (free > 0 && !eof)
                    {
                        // One pass fills up to free frames, joining as many decoded blocks as it
                        // needs.
                        float[] outF = new float[free * ch];
                        int w = 0;
                        while (w < free)
                        {
                            if (cur == null || pos >= cur.Length)
                            {
                                cur = reader.Read(); pos = 0;
                                if (cur == null)
                                {
                                    // With Loop set, end of file rewinds and keeps filling the
                                    // same buffer, so there is no gap between passes. A file that
                                    // gave no frame since the last rewind ends instead.
                                    if (Loop && (w > 0 || outSent > 0)) { reader.Seek(0); outSent = 0; continue; }
                                    eof = true;
                                    break;
                                }
                                // Empty blocks from the reader are skipped by reading again.
                                if (cur.Length == 0) { cur = null; continue; }
                            }
                            // Whole frames only; for example free = 480, w = 0, a 1000-float
                            // stereo block at pos 0 gives min(480, 500) = 480.
                            int n = Math.Min(free - w, (cur.Length - pos) / ch);
                            // A block tail shorter than one frame gives n = 0 and is dropped so
                            // that the next block is read.
                            if (n <= 0) { cur = null; continue; }
                            Array.Copy(cur, pos, outF, w * ch, n * ch);
                            pos += n * ch; w += n;
                        }
                        if (w > 0)
                        {
                            IntPtr b;
                            // Exactly w frames are requested, which never exceeds free, so the
                            // device can always supply them.
                            Check(rc.GetBuffer(w, out b));
                            Marshal.Copy(outF, 0, b, w * ch);
                            Check(rc.ReleaseBuffer(w, 0));
                            outSent += w;
                        }
                    }
                    // The device starts only once it has a buffer, and restarts this way after a
                    // pause or a seek.
                    if (!started && pad + free > 0) { client.Start(); started = true; }
                    // Fin : vide le tampon pour ne pas couper la queue.
                    if (eof)
                    {
                        int p2;
                        // After end of file the loop waits until the queued frames have played,
                        // and it also exits if padding can no longer be read.
                        if (client.GetCurrentPadding(out p2) != 0 || p2 == 0) break;
                    }
                    Thread.Sleep(15);
                }
                if (started) client.Stop();
            }
            finally
            {
                // Native memory and COM objects are released even when setup throws partway.
                if (fmt != IntPtr.Zero) Marshal.FreeHGlobal(fmt);
                Core.Release(rc); Core.Release(client); Core.Release(d); Core.Release(en);
                if (reader != null) reader.Dispose();
            }
        }
    }
    // Réglages d'un canal live (modifiés à chaud par les curseurs).
    public class MixParams
    {
        /// <summary>
        /// Slider threads write these volatile fields while audio threads read them without a lock.
        /// Gains are in dB, and pans run from -1 (left) to 1 (right).
        /// </summary>
        public volatile float GainA, PanA, GainB, PanB;
        public volatile bool MuteA, MuteB;
        /// <summary>
        /// Any value not listed is handled as "st" by ProcessBlock.
        /// </summary>
        public volatile string Mode = "st"; // st | d | g | m | split
    }

    public static class MixEngine
    {
        /// <summary>
        /// One settings object per id, created when first asked for, so the UI and every audio
        /// thread using that id share it.
        /// </summary>
        static readonly Dictionary<string, MixParams> map = new Dictionary<string, MixParams>();

        /// <summary>
        /// The lock covers the lookup and the insert together, so two threads asking for the same
        /// new id get the same instance.
        /// </summary>
        public static MixParams Get(string id)
        {
            lock (map)
            {
                MixParams m;
                if (!map.TryGetValue(id, out m)) { m = new MixParams(); map[id] = m; }
                return m;
            }
        }

        /// <summary>
        /// Converts decibels to a linear factor: 0 dB gives 1, -6 dB gives about 0.501, and 20 dB
        /// gives 10.
        /// </summary>
        public static float Lin(float db) { return (float)Math.Pow(10, db / 20); }

        /// <summary>
        /// Constant-power pan: pan -1 gives l = 1, r = 0; pan 0 gives about 0.707 each; pan 1 gives
        /// l = 0, r = 1.
        /// </summary>
        static void PanGains(float pan, out float l, out float r)
        {
            double a = (Math.Max(-1f, Math.Min(1f, pan)) + 1) * Math.PI / 4;
            l = (float)Math.Cos(a); r = (float)Math.Sin(a);
        }

        // Applique les réglages (effets, gain, pan) à un bloc : inL/inR en entrée, floats L,R entrelacés en sortie.
        public static void ProcessBlock(MixParams p, float[] inL, float[] inR, int n, float[] outLR)
        {
            // Settings are read once per block, so a slider move applies from the next block on,
            // never halfway through one.
            string mode = p.Mode;
            float gA = p.MuteA ? 0 : Lin(p.GainA), gB = p.MuteB ? 0 : Lin(p.GainB);
            float lA, rA, lB, rB;
            PanGains(p.PanA, out lA, out rA);
            PanGains(p.PanB, out lB, out rB);
            // Stereo mode uses a balance law instead of PanGains. PanA = 0.5 gives 0.5 on the left
            // and 1 on the right, and PanA = -0.5 gives 1 and 0.5.
            float mix = Math.Min(1, 1 - p.PanA), rgt = Math.Min(1, 1 + p.PanA);
            for (int i = 0; i < n; i++)
            {
                float l, r;
                switch (mode)
                {
                    // "g" uses only the left input and "d" uses only the right, both panned as
                    // channel A. "m" averages the two inputs. "split" sends the left input through
                    // A and the right input through B, each with its own gain and pan.
                    case "g": { float v = inL[i] * gA; l = v * lA; r = v * rA; break; }
                    case "d": { float v = inR[i] * gA; l = v * lA; r = v * rA; break; }
                    case "m": { float v = (inL[i] + inR[i]) * 0.5f * gA; l = v * lA; r = v * rA; break; }
                    case "split":
                        { float vA = inL[i] * gA, vB = inR[i] * gB; l = vA * lA + vB * lB; r = vA * rA + vB * rB; break; }
                    default: l = inL[i] * gA * mix; r = inR[i] * gA * rgt; break; // st
                }
                // Each output sample is clamped to [-1, 1] after gain, so a large dB boost
                // saturates instead of wrapping.
                outLR[2 * i] = Math.Max(-1f, Math.Min(1f, l));
                outLR[2 * i + 1] = Math.Max(-1f, Math.Min(1f, r));
            }
        }

        /// <summary>
        /// Six fields in a fixed order, separated by pipes and written in invariant culture; Mode
        /// is not included.
        /// </summary>
        public static string Save(MixParams p)
        {
            var iv = System.Globalization.CultureInfo.InvariantCulture;
            return p.GainA.ToString(iv) + "|" + p.PanA.ToString(iv) + "|" + p.GainB.ToString(iv) + "|" +
                p.PanB.ToString(iv) + "|" + (p.MuteA ? 1 : 0) + "|" + (p.MuteB ? 1 : 0);
        }

        // Valeurs invalides : 0 (état neutre) plutôt que NaN propagé à l'audio.
        public static void Load(MixParams p, string s)
        {
            var iv = System.Globalization.CultureInfo.InvariantCulture;
            // Missing or unreadable fields fall back to 0 or false; for example "-6|0.5" sets
            // GainA -6 and PanA 0.5, and leaves the rest neutral. Null reads as one empty field.
            string[] a = (s ?? "").Split('|');
            float f;
            p.GainA = a.Length > 0 && float.TryParse(a[0], System.Globalization.NumberStyles.Float, iv, out f) ? f : 0;
            p.PanA = a.Length > 1 && float.TryParse(a[1], System.Globalization.NumberStyles.Float, iv, out f) ? f : 0;
            p.GainB = a.Length > 2 && float.TryParse(a[2], System.Globalization.NumberStyles.Float, iv, out f) ? f : 0;
            p.PanB = a.Length > 3 && float.TryParse(a[3], System.Globalization.NumberStyles.Float, iv, out f) ? f : 0;
            p.MuteA = a.Length > 4 && a[4] == "1";
            p.MuteB = a.Length > 5 && a[5] == "1";
        }
    }

    // Ecoute live entrée → sortie (minimum de latence).
    public class LiveMonitor
    {
        public readonly string InId, OutId;
        public readonly MixParams Mix;
        volatile bool stop;

        LiveMonitor(string i, string o, MixParams m) { InId = i; OutId = o; Mix = m; }

        public void Stop() { stop = true; }

        public static LiveMonitor Start(string inId, string outId, MixParams mix, Action<string> onError, Action onEnd)
        {
            var m = new LiveMonitor(inId, outId, mix);
            var t = new Thread(delegate()
            {
                try { m.Run(); }
                catch (Exception e) { if (onError != null) onError(e.Message); }
                finally { if (onEnd != null) onEnd(); }
            });
            t.IsBackground = true;
            t.Start();
            return m;
        }

        static void Check(int hr)
        {
            if (hr < 0) throw new Exception(Core.Hr(hr));
        }

        void Run()
        {
            IMMDeviceEnumerator en = Core.NewEnumerator();
            IMMDevice dIn = null, dOut = null;
            IAudioClient ain = null, aout = null;
            IAudioCaptureClient cap = null;
            IAudioRenderClient ren = null;
            IntPtr fmt = IntPtr.Zero;
            try
            {
                object o;
                Guid g1 = Core.IID_AudioClient;
                Check(en.GetDevice(InId, out dIn));
                Check(dIn.Activate(ref g1, 23, IntPtr.Zero, out o));
                ain = (IAudioClient)o;
                IntPtr mx;
                Check(ain.GetMixFormat(out mx));
                // Reads the tag, channels, rate and block align from the device's mix format. A
                // float tag, or an extensible tag whose subformat starts with 3, means float
                // samples.
                int tag = Marshal.ReadInt16(mx, 0) & 0xFFFF, chIn = Marshal.ReadInt16(mx, 2),
                    rate = Marshal.ReadInt32(mx, 4), blockIn = Marshal.ReadInt16(mx, 12);
                bool flIn = tag == 3 || (tag == 0xFFFE && Marshal.ReadInt32(mx, 24) == 3);
                int bpsIn = blockIn / chIn;
                // Capture uses the device's own mix format in shared mode with a 200 ms buffer.
                // The format is freed before the result is checked so it is not leaked when
                // Initialize fails.
                int hr = ain.Initialize(0, 0, 2000000, 0, mx, IntPtr.Zero);
                Marshal.FreeCoTaskMem(mx);
                Check(hr);
                Guid g2 = Core.IID_CaptureClient;
                Check(ain.GetService(ref g2, out o));
                cap = (IAudioCaptureClient)o;

                Check(en.GetDevice(OutId, out dOut));
                Check(dOut.Activate(ref g1, 23, IntPtr.Zero, out o));
                aout = (IAudioClient)o;
                // Float 32 en sortie pour que les effets soient exacts.
                fmt = Marshal.AllocHGlobal(18);
                // A fixed stereo output at the capture rate takes 8 bytes per frame, so 48000 Hz
                // gives 384000 bytes per second.
                Marshal.WriteInt16(fmt, 0, 3);
                Marshal.WriteInt16(fmt, 2, 2);
                Marshal.WriteInt32(fmt, 4, rate);
                Marshal.WriteInt32(fmt, 8, rate * 8);
                Marshal.WriteInt16(fmt, 12, 8);
                Marshal.WriteInt16(fmt, 14, 32);
                Marshal.WriteInt16(fmt, 16, 0);
                // A small output buffer of 300,000 × 100 ns, which is 30 ms, keeps the delay low.
                Check(aout.Initialize(0, unchecked((int)0x88000000), 300000, 0, fmt, IntPtr.Zero));
                int outCap;
                Check(aout.GetBufferSize(out outCap));
                // Garde à viser en avance : couvre au moins 5 ms.
                long defPeriod, minPeriod;
                aout.GetDevicePeriod(out defPeriod, out minPeriod);
                // The target is at least rate / 200 frames, which is 5 ms (240 frames at 48000
                // Hz), or twice the default device period. For a 3 ms period at 48000 Hz, that
                // gives 144 × 2 = 288.
                int target = Math.Max(rate / 200, (int)(defPeriod * rate / 10000000) * 2);
                // ceiling caps the queued frames at the target plus another 5 ms; with the target
                // of 288 at 48000 Hz, this is 528, unless the device buffer is smaller.
                int ceiling = Math.Min(outCap, target + rate / 200);
                Guid g3 = Core.IID_RenderClient;
                Check(aout.GetService(ref g3, out o));
                ren = (IAudioRenderClient)o;

                // Only capture starts here; output starts once enough frames are queued.
                Check(ain.Start());
                bool startedOut = false;
                byte[] inB = new byte[0];
                float[] L = new float[0], R = new float[0], outLR = new float[0];
                while (!stop)
                {
                    // A short 2 ms poll, after which every pending capture packet is drained.
                    Thread.Sleep(2);
                    int pkt;
                    while (cap.GetNextPacketSize(out pkt) == 0 && pkt > 0)
                    {
                        IntPtr ptr;
                        int n, flags;
                        long devPos, qpc;
                        if (cap.GetBuffer(out ptr, out n, out flags, out devPos, out qpc) != 0) break;
                        int bytes = n * blockIn;
                        if (inB.Length < bytes) inB = new byte[bytes];
                        // Flag bit 2 marks a silent packet, which is written as zeros instead of
                        // copying device memory.
                        if ((flags & 2) != 0) Array.Clear(inB, 0, bytes);
                        else Marshal.Copy(ptr, inB, 0, bytes);
                        cap.ReleaseBuffer(n);
                        if (L.Length < n)
                        {
                            L = new float[n]; R = new float[n]; outLR = new float[n * 2];
                        }
                        for (int f = 0; f < n; f++)
                        {
                            L[f] = (float)Recorder.ReadS(inB, f * blockIn, bpsIn, flIn);
                            // A mono input is copied to both sides; inputs with more than two
                            // channels use only the first two.
                            R[f] = chIn > 1 ? (float)Recorder.ReadS(inB, f * blockIn + bpsIn, bpsIn, flIn) : L[f];
                        }
                        if (Mix != null) MixEngine.ProcessBlock(Mix, L, R, n, outLR);
                        else for (int f = 0; f < n; f++) { outLR[2 * f] = L[f]; outLR[2 * f + 1] = R[f]; }
                        // Écrire plus que la garde est audible en retard : petits paquets
                        // jusqu'à viser la garde, puis plus du tout.
                        int pad;
                        if (aout.GetCurrentPadding(out pad) != 0) continue;
                        // Only the newest w frames are written, which drops the older part of the
                        // packet. For example, n = 480, pad = 200 and ceiling = 528 give w = 328
                        // and off = 152.
                        int w = Math.Min(n, ceiling - pad);
                        if (w <= 0) continue;
                        int off = n - w;
                        IntPtr buf;
                        if (ren.GetBuffer(w, out buf) != 0) continue;
                        Marshal.Copy(outLR, off * 2, buf, w * 2);
                        ren.ReleaseBuffer(w, 0);
                        // Output starts once about half the target is queued; with a target of
                        // 288, that is 144 frames.
                        if (!startedOut && pad + w >= target / 2) { aout.Start(); startedOut = true; }
                    }
                }
                // Reached only through Stop; errors leave through the exception and the finally
                // block.
                ain.Stop();
                if (startedOut) aout.Stop();
            }
            finally
            {
                if (fmt != IntPtr.Zero) Marshal.FreeHGlobal(fmt);
                Core.Release(ren); Core.Release(cap); Core.Release(aout);
                Core.Release(ain); Core.Release(dOut); Core.Release(dIn); Core.Release(en);
            }
        }
    }
}
