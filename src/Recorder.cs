/*
 * Records an input device, or the loopback stream of an output, to a WAV file on a background
 * thread. Run opens the endpoint and reads its mix format, then builds the fmt chunk. The chunk is
 * the device format as it stands, or stereo 32-bit float when MixParams are given, and capture
 * uses the same choice. The file is created only after the device is ready, and it starts with
 * zero size fields. Captured packets are drained every 10 ms, optionally passed through MixEngine,
 * then appended. The loop updates Seconds and the peak, and the header sizes are patched once Stop
 * ends the loop.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace CrazySound
{
    // Enregistrement depuis une entrée (micro, ou loopback d'une sortie) en WAV.
    public class Recorder
    {
        public readonly string Path, DeviceId;
        public readonly int MonoChannel; // >=0 : enregistre ce canal seul (Mono gauche si 0, Mono droit si 1, mixage si 2)
        public readonly MixParams Mix; // si défini : effets + gain enregistrés à la place
        volatile bool stop;
        /// <summary>
        /// Seconds is written by the capture thread and read by the UI; peak is the largest
        /// absolute sample since the last TakePeak.
        /// </summary>
        public volatile float Seconds;
        public bool Ok;
        float peak;
        Thread th;

        Recorder(string id, string path, MixParams mix) { DeviceId = id; Path = path; MonoChannel = -1; Mix = mix; }

        public void Stop() { stop = true; }

        /// <summary>
        /// Waits up to ms milliseconds for the capture thread to finish, for example after Stop.
        /// </summary>
        public void Join(int ms) { if (th != null) th.Join(ms); }

        /// <summary>
        /// Returns the peak and resets it, so each call reports only the packets since the previous
        /// call.
        /// </summary>
        public float TakePeak() { float p = peak; peak = 0; return p; }

        // Échantillon normalisé [-1,1] depuis b[o] selon le format (float ou PCM 16/24/32).
        public static double ReadS(byte[] b, int o, int bps, bool fl)
        {
            // Float only when the width is 4 bytes. 24-bit samples go into the top three bytes of
            // an int so the sign carries, then are divided by 2^31, so bytes 00 00 80 give -1.0.
            // 16-bit -32768 gives -1.0. Other widths read as 0.
            if (fl && bps == 4) return BitConverter.ToSingle(b, o);
            if (bps == 2) return BitConverter.ToInt16(b, o) / 32768.0;
            if (bps == 3) return ((b[o] << 8) | (b[o + 1] << 16) | (b[o + 2] << 24)) / 2147483648.0;
            if (bps == 4) return BitConverter.ToInt32(b, o) / 2147483648.0;
            return 0.0;
        }

        /// <summary>
        /// Clamps to [-1, 1], then scales by the largest positive value for the width; for example
        /// 0.5 in 16-bit gives 16383. 24-bit writes the low three bytes in little-endian order.
        /// Other widths write nothing.
        /// </summary>
        static void WriteS(byte[] b, int o, double v, int bps, bool fl)
        {
            v = Math.Max(-1, Math.Min(1, v));
            if (fl && bps == 4) { BitConverter.GetBytes((float)v).CopyTo(b, o); return; }
            if (bps == 2) { BitConverter.GetBytes((short)(v * 32767)).CopyTo(b, o); return; }
            if (bps == 3)
            {
                int x = (int)(v * 8388607.0);
                b[o] = (byte)x; b[o + 1] = (byte)(x >> 8); b[o + 2] = (byte)(x >> 16);
                return;
            }
            if (bps == 4) BitConverter.GetBytes((int)(v * 2147483646.0)).CopyTo(b, o);
        }

        /// <summary>
        /// Returns at once; onError gets the message of any exception from Run, and onEnd runs
        /// after every exit.
        /// </summary>
        public static Recorder Start(string deviceId, string path, MixParams mix, Action<string> onError, Action onEnd)
        {
            var rec = new Recorder(deviceId, path, mix);
            rec.th = new Thread(delegate()
            {
                try { rec.Run(); }
                catch (Exception x) { if (onError != null) onError(x.Message); }
                finally { if (onEnd != null) onEnd(); }
            });
            rec.th.IsBackground = true;
            rec.th.Start();
            return rec;
        }

        static void Check(int hr)
        {
            if (hr < 0) throw new Exception(Core.Hr(hr));
        }

        void Run()
        {
            IMMDeviceEnumerator en = Core.NewEnumerator();
            IMMDevice d = null;
            IAudioClient client = null;
            IAudioCaptureClient cap = null;
            FileStream fs = null;
            try
            {
                Check(en.GetDevice(DeviceId, out d));
                // An output is recorded through its loopback stream (AUDCLNT_STREAMFLAGS_LOOPBACK).
                int flow;
                // The data flow decides whether capture opens in loopback mode.
                Check(((IMMEndpoint)d).GetDataFlow(out flow));
                object o;
                Guid g = Core.IID_AudioClient;
                Check(d.Activate(ref g, 0x17, IntPtr.Zero, out o));
                client = (IAudioClient)o;
                IntPtr mx;
                Check(client.GetMixFormat(out mx));
                // Tag, channels, rate and block align come from fixed offsets in the mix format;
                // bps is the bytes per sample of one channel.
                int tag = Marshal.ReadInt16(mx, 0) & 0xFFFF;
                int ch = Marshal.ReadInt16(mx, 2), rate = Marshal.ReadInt32(mx, 4);
                int block = Marshal.ReadInt16(mx, 12);
                int bps = block / ch;
                bool fl = tag == 3 || (tag == 0xFFFE && Marshal.ReadInt32(mx, 24) == 3);
                // En-tête WAV : format réel de l'appareil.
                int cbs = Marshal.ReadInt16(mx, 16);
                // WAVEFORMATEX/EXTENSIBLE tels quels (18 octets + extension éventuelle).
                int vsz = (tag == 1 || tag == 3) ? 0 : cbs;
                byte[] hdr = new byte[18 + vsz];
                Marshal.Copy(mx, hdr, 0, hdr.Length);
                if (hdr.Length == 18) { hdr[16] = 0; hdr[17] = 0; } // cbSize à 0
                bool mono = ch > 1 && (MonoChannel == 2 || (MonoChannel >= 0 && MonoChannel < ch));
                if (mono)
                {
                    // Un seul canal (Mono gauche/droit ou mixage des deux) : un échantillon par image.
                    hdr = new byte[18];
                    BitConverter.GetBytes((short)(fl ? 3 : 1)).CopyTo(hdr, 0);
                    BitConverter.GetBytes((short)1).CopyTo(hdr, 2);
                    BitConverter.GetBytes(rate).CopyTo(hdr, 4);
                    BitConverter.GetBytes(rate * bps).CopyTo(hdr, 8);
                    BitConverter.GetBytes((short)bps).CopyTo(hdr, 12);
                    BitConverter.GetBytes((short)(bps * 8)).CopyTo(hdr, 14);
                }
                if (Mix != null)
                {
                    // Effets : format fixe stéréo float 32 bits.
                    hdr = new byte[18];
                    BitConverter.GetBytes((short)3).CopyTo(hdr, 0);
                    BitConverter.GetBytes((short)2).CopyTo(hdr, 2);
                    BitConverter.GetBytes(rate).CopyTo(hdr, 4);
                    BitConverter.GetBytes(rate * 8).CopyTo(hdr, 8);
                    BitConverter.GetBytes((short)8).CopyTo(hdr, 12);
                    BitConverter.GetBytes((short)32).CopyTo(hdr, 14);
                }
                // Loopback flag only for an output endpoint; the 1 s buffer (10,000,000 × 100 ns)
                // covers the 10 ms polling gaps.
                int hr = client.Initialize(0, flow == EData.Render ? 0x20000 : 0, 10000000, 0, mx, IntPtr.Zero);
                Marshal.FreeCoTaskMem(mx);
                Check(hr);
                Guid g2 = Core.IID_CaptureClient;
                Check(client.GetService(ref g2, out o));
                cap = (IAudioCaptureClient)o;

                // Attend que tout soit prêt, PUIS ouvre le fichier : aucun fichier n'est créé en cas d'échec.
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
                fs = new FileStream(Path, FileMode.Create, FileAccess.Write);
                BinaryWriter w = new BinaryWriter(fs);
                // Both size fields are written as 0 for now; ds remembers where the data size goes
                // so it can be patched after recording.
                w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(0);
                w.Write(Encoding.ASCII.GetBytes("WAVE"));
                w.Write(Encoding.ASCII.GetBytes("fmt ")); w.Write(hdr.Length); w.Write(hdr);
                w.Write(Encoding.ASCII.GetBytes("data")); long ds = fs.Position; w.Write(0);
                Check(client.Start());

                long dataBytes = 0;
                long framesOut = 0; // images écrites dans le WAV
                byte[] raw = new byte[0], outB = new byte[0];
                float[] L = new float[0], R = new float[0], outLR = new float[0];
                while (!stop)
                {
                    Thread.Sleep(10);
                    int pkt;
                    while (cap.GetNextPacketSize(out pkt) == 0 && pkt > 0)
                    {
                        IntPtr ptr; int n, flags; long dp, qpc;
                        if (cap.GetBuffer(out ptr, out n, out flags, out dp, out qpc) != 0) break;
                        int rawBytes = n * block;
                        if (raw.Length < rawBytes) raw = new byte[rawBytes];
                        // A packet flagged silent is recorded as zeros rather than copied.
                        if ((flags & 2) != 0) Array.Clear(raw, 0, rawBytes);
                        else Marshal.Copy(ptr, raw, 0, rawBytes);
                        cap.ReleaseBuffer(n);

                        byte[] outv = raw;
                        int obps = bps;
                        bool oFl = fl;
                        if (Mix != null)
                        {
                            // Effets : lectures des deux premiers canaux, sortie stéréo float 32 bits.
                            if (L.Length < n) { L = new float[n]; R = new float[n]; outLR = new float[n * 2]; }
                            for (int f = 0; f < n; f++)
                            {
                                L[f] = (float)ReadS(raw, f * block, bps, fl);
                                R[f] = ch > 1 ? (float)ReadS(raw, f * block + bps, bps, fl) : L[f];
                            }
                            MixEngine.ProcessBlock(Mix, L, R, n, outLR);
                            if (outB.Length < n * 8) outB = new byte[n * 8];
                            // The floats are copied as raw bytes, 8 per stereo frame, to match the
                            // fmt chunk written above.
                            Buffer.BlockCopy(outLR, 0, outB, 0, n * 8);
                            outv = outB; rawBytes = n * 8; obps = 4; oFl = true;
                        }
                        else if (mono)
                        {
                            // Gauche (0), Droit (1) ou mixage des deux ((L+R)/2).
                            if (outB.Length < n * bps) outB = new byte[n * bps];
                            for (int f = 0; f < n; f++)
                                if (MonoChannel == 2)
                                    WriteS(outB, f * bps, (ReadS(raw, f * block, bps, fl) + ReadS(raw, f * block + bps, bps, fl)) / 2, bps, fl);
                                else
                                    Buffer.BlockCopy(raw, f * block + MonoChannel * bps, outB, f * bps, bps);
                            outv = outB; rawBytes = n * bps;
                        }
                        w.Write(outv, 0, rawBytes); dataBytes += rawBytes; framesOut += n;

                        float pk = 0;
                        // The peak is taken over the bytes actually written, at their output width
                        // and format.
                        for (int i = 0; i + obps <= rawBytes; i += obps)
                        {
                            float av;
                            if (oFl && obps == 4) av = Math.Abs(BitConverter.ToSingle(outv, i));
                            else if (obps == 2) av = Math.Abs(BitConverter.ToInt16(outv, i) / 32768f);
                            else if (obps == 3) av = Math.Abs(((outv[i] << 8) | (outv[i + 1] << 16) | (outv[i + 2] << 24)) / 2147483648f);
                            else if (obps == 4) av = Math.Abs(BitConverter.ToInt32(outv, i) / 2147483648f);
                            else av = 0;
                            if (av > pk) pk = av;
                        }
                        if (pk > peak) peak = pk;
                        // Frames written divided by the rate; for example 96000 frames at 48000 Hz
                        // gives 2 s.
                        Seconds = (float)framesOut / rate;
                    }
                }
                client.Stop();
                w.Flush();
                // Patches both sizes: the data chunk gets dataBytes, and RIFF gets 20 + fmt length
                // + dataBytes, which is the file size minus 8.
                fs.Position = ds; w.Write((int)dataBytes);
                fs.Position = 4;
                w.Write((int)(12 + hdr.Length + 8 + dataBytes)); // RIFF : 12 + (8 + fmt) + (8 + data)
                w.Flush();
                // A recording that captured no data reports failure even though the file exists.
                Ok = dataBytes > 0;
            }
            finally
            {
                // The file is closed and the COM objects released even when setup or capture
                // throws.
                if (fs != null) fs.Dispose();
                Core.Release(cap); Core.Release(client); Core.Release(d); Core.Release(en);
            }
        }
    }

}
