// Stand-in for Windows' audio endpoint service (MMDevice API, WASAPI), used off Windows: endpoint
// volume, peak meter and shared-mode streams that play and capture in real time.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace CrazySound
{
    // Channel c is heard at Master * Bal[c]; the loudest channel has Bal 1, so the master scalar
    // is the loudest channel's scalar, as on Windows.
    class EndpointVolume : IAudioEndpointVolume
    {
        const float Floor = -65.25f;
        readonly Endpoint e;
        public EndpointVolume(Endpoint e) { this.e = e; }

        static float Db(float s) => s <= 0 ? Floor : Math.Max(Floor, 20 * (float)Math.Log10(s));
        static float Lin(float db) => db <= Floor ? 0 : Math.Min(1f, (float)Math.Pow(10, db / 20));

        public int RegisterControlChangeNotify(IntPtr notify) => Endpoints.E_NOTIMPL;
        public int UnregisterControlChangeNotify(IntPtr notify) => Endpoints.E_NOTIMPL;
        public int GetChannelCount(out int count) { count = e.Ch; return 0; }
        public int SetMasterVolumeLevel(float db, ref Guid context) => SetMasterVolumeLevelScalar(Lin(db), ref context);

        public int SetMasterVolumeLevelScalar(float level, ref Guid context)
        {
            if (level < 0 || level > 1) return Endpoints.E_INVALIDARG;
            lock (Endpoints.Lock) e.Master = level;
            return 0;
        }

        public int GetMasterVolumeLevel(out float db) { db = Db(e.Master); return 0; }
        public int GetMasterVolumeLevelScalar(out float level) { level = e.Master; return 0; }
        public int SetChannelVolumeLevel(int channel, float db, ref Guid context) => SetChannelVolumeLevelScalar(channel, Lin(db), ref context);

        public int SetChannelVolumeLevelScalar(int channel, float level, ref Guid context)
        {
            if (channel < 0 || channel >= e.Ch || level < 0 || level > 1) return Endpoints.E_INVALIDARG;
            lock (Endpoints.Lock)
            {
                float[] v = e.Bal.Select(b => b * e.Master).ToArray();
                v[channel] = level;
                e.Master = v.Max();
                if (e.Master > 0) e.Bal = v.Select(x => x / e.Master).ToArray();
            }
            return 0;
        }

        public int GetChannelVolumeLevel(int channel, out float db)
        {
            int hr = GetChannelVolumeLevelScalar(channel, out float s);
            db = Db(s);
            return hr;
        }

        public int GetChannelVolumeLevelScalar(int channel, out float level)
        {
            level = 0;
            if (channel < 0 || channel >= e.Ch) return Endpoints.E_INVALIDARG;
            lock (Endpoints.Lock) level = e.Master * e.Bal[channel];
            return 0;
        }

        public int SetMute(bool mute, ref Guid context) { e.Mute = mute; return 0; }
        public int GetMute(out bool mute) { mute = e.Mute; return 0; }
    }

    class Meter : IAudioMeterInformation
    {
        readonly Endpoint e;
        public Meter(Endpoint e) { this.e = e; }

        public int GetPeakValue(out float peak)
        {
            lock (Endpoints.Lock) peak = e.Peaks().Max();
            return 0;
        }

        public int GetMeteringChannelCount(out int count) { count = e.Ch; return 0; }

        public int GetChannelsPeakValues(int count, float[] peaks)
        {
            if (count != e.Ch) return Endpoints.E_INVALIDARG;
            lock (Endpoints.Lock) Array.Copy(e.Peaks(), peaks, count);
            return 0;
        }

        public int QueryHardwareSupport(out int mask) { mask = 0; return Endpoints.E_NOTIMPL; }
    }

    // A shared-mode stream. Render: frames queued by ReleaseBuffer play at the stream's rate from
    // Start, worked out whenever the stream or the output's meter is queried. Capture: the
    // input's tone, in 10 ms packets, in the mix format; an output's loopback: what it plays.
    class AudioClient : IAudioClient, IAudioRenderClient, IAudioCaptureClient
    {
        const int NotInit = unchecked((int)0x88890001), AlreadyInit = unchecked((int)0x88890002), NotStopped = unchecked((int)0x88890005),
            TooLarge = unchecked((int)0x88890006), BadFormat = unchecked((int)0x88890008), Empty = 0x08890001;
        readonly Endpoint e;
        int ch, rate, block, bits, size, packet;
        bool fl, init, started, gap, loop;
        IntPtr buf;
        byte[] raw;
        float[] q, prev;
        readonly Queue<float> heard = new Queue<float>();
        int head, count;
        long pos;
        double last, carry, run, since, rpos;

        public AudioClient(Endpoint e) { this.e = e; }
        ~AudioClient() { Marshal.FreeHGlobal(buf); }

        public static IntPtr Format(int ch, int rate, int bits, bool fl)
        {
            IntPtr p = Marshal.AllocCoTaskMem(40);
            int block = ch * bits / 8;
            Marshal.WriteInt16(p, 0, unchecked((short)0xFFFE));
            Marshal.WriteInt16(p, 2, (short)ch);
            Marshal.WriteInt32(p, 4, rate);
            Marshal.WriteInt32(p, 8, rate * block);
            Marshal.WriteInt16(p, 12, (short)block);
            Marshal.WriteInt16(p, 14, (short)bits);
            Marshal.WriteInt16(p, 16, 22);
            Marshal.WriteInt16(p, 18, (short)bits);
            Marshal.WriteInt32(p, 20, ch == 1 ? 4 : (1 << ch) - 1);
            Marshal.Copy(new Guid(fl ? 3 : 1, 0, 0x10, 0x80, 0, 0, 0xaa, 0, 0x38, 0x9b, 0x71).ToByteArray(), 0, p + 24, 16);
            return p;
        }

        int Check() => !init ? NotInit : e.State != DeviceState.Active ? Endpoints.INVALIDATED : 0;

        public int Initialize(int shareMode, int streamFlags, long bufferDuration, long periodicity, IntPtr format, IntPtr sessionGuid)
        {
            lock (Endpoints.Lock)
            {
                if (e.State != DeviceState.Active) return Endpoints.INVALIDATED;
                if (init) return AlreadyInit;
                int tag = Marshal.ReadInt16(format, 0) & 0xFFFF;
                if (tag == 0xFFFE) tag = Marshal.ReadInt32(format, 24);
                ch = Marshal.ReadInt16(format, 2); rate = Marshal.ReadInt32(format, 4);
                block = Marshal.ReadInt16(format, 12); bits = Marshal.ReadInt16(format, 14);
                fl = tag == 3;
                loop = e.Flow == EData.Render && (streamFlags & 0x20000) != 0;
                bool ok = (fl ? bits == 32 : tag == 1 && (bits == 16 || bits == 24 || bits == 32)) && ch > 0 && rate > 0 && block == ch * bits / 8;
                if (!ok || (e.Flow == EData.Capture || loop) && (!fl || ch != e.Ch || rate != e.Rate)) return BadFormat;
                packet = rate / 100;
                size = Math.Max(packet, (int)(bufferDuration * rate / 10000000));
                buf = Marshal.AllocHGlobal(size * block);
                raw = new byte[size * block];
                q = new float[size * ch];
                init = true;
                return 0;
            }
        }

        public int GetBufferSize(out int frames) { frames = size; return Check(); }
        public int GetStreamLatency(out long latency) { latency = 0; return Endpoints.E_NOTIMPL; }

        public int GetCurrentPadding(out int frames)
        {
            lock (Endpoints.Lock)
            {
                Advance();
                frames = e.Flow == EData.Render ? count : (int)Avail();
                return Check();
            }
        }

        public int IsFormatSupported(int shareMode, IntPtr format, out IntPtr closest) { closest = IntPtr.Zero; return Endpoints.E_NOTIMPL; }

        public int GetMixFormat(out IntPtr format)
        {
            format = e.State == DeviceState.Active ? Format(e.Ch, e.Rate, 32, true) : IntPtr.Zero;
            return format == IntPtr.Zero ? Endpoints.INVALIDATED : 0;
        }

        public int GetDevicePeriod(out long defaultPeriod, out long minimumPeriod) { defaultPeriod = 100000; minimumPeriod = 30000; return 0; }

        public int Start()
        {
            lock (Endpoints.Lock)
            {
                int hr = Check();
                if (hr != 0) return hr;
                if (started) return NotStopped;
                started = true;
                last = since = Endpoints.Now;
                carry = 0;
                e.Started.Add(this);
                return 0;
            }
        }

        public int Stop()
        {
            lock (Endpoints.Lock)
            {
                if (!init) return NotInit;
                if (!started) return 1;
                Advance();
                started = false;
                run += Endpoints.Now - since;
                e.Started.Remove(this);
                return 0;
            }
        }

        public int Reset()
        {
            lock (Endpoints.Lock)
            {
                if (!init) return NotInit;
                if (started) return NotStopped;
                head = count = 0;
                pos = 0;
                run = 0;
                return 0;
            }
        }

        public int SetEventHandle(IntPtr handle) => Endpoints.E_NOTIMPL;

        public int GetService(ref Guid iid, out object service)
        {
            service = null;
            int hr = Check();
            if (hr != 0) return hr;
            if (iid == (e.Flow == EData.Render && !loop ? typeof(IAudioRenderClient) : typeof(IAudioCaptureClient)).GUID) service = this;
            return service == null ? Endpoints.E_NOINTERFACE : 0;
        }

        // Render

        public int GetBuffer(int frames, out IntPtr data)
        {
            lock (Endpoints.Lock)
            {
                data = IntPtr.Zero;
                int hr = Check();
                if (hr != 0) return hr;
                Advance();
                if (frames > size - count) return TooLarge;
                data = buf;
                return 0;
            }
        }

        public int ReleaseBuffer(int frames, int flags)
        {
            lock (Endpoints.Lock)
            {
                int hr = Check();
                if (hr != 0) return hr;
                if (frames > size - count) return Endpoints.E_INVALIDARG;
                Marshal.Copy(buf, raw, 0, frames * block);
                int bps = bits / 8;
                for (int f = 0; f < frames; f++)
                {
                    int at = (head + count + f) % size * ch;
                    for (int c = 0; c < ch; c++)
                    {
                        int i = f * block + c * bps;
                        q[at + c] = (flags & 2) != 0 ? 0 : (float)Recorder.ReadS(raw, i, bps, fl);
                    }
                }
                count += frames;
                return 0;
            }
        }

        // Plays the frames due since the last call; an empty queue loses the time, as an underrun.
        public void Advance()
        {
            if (!started || loop || e.Flow != EData.Render || e.State != DeviceState.Active) return;
            double now = Endpoints.Now, due = (now - last) * rate + carry;
            int n = (int)Math.Min(count, due);
            carry = n == count ? 0 : due - n;
            last = now;
            if (n == 0) return;
            int ec = e.Ch;
            float[] g = e.Gains(), o = new float[n * ec];
            for (int f = 0; f < n; f++)
            {
                int at = (head + f) % size * ch;
                for (int c = 0; c < ec; c++) o[f * ec + c] = (ch == 1 ? q[at] : c < ch ? q[at + c] : 0) * g[c];
            }
            head = (head + n) % size;
            count -= n;
            for (int s = 0; s < n; s += packet)
            {
                int end = Math.Min(n, s + packet);
                float[] pk = new float[ec];
                for (int i = s * ec; i < end * ec; i++) pk[i % ec] = Math.Max(pk[i % ec], Math.Abs(o[i]));
                e.Recent.Enqueue(new KeyValuePair<double, float[]>(now - (double)(n - end) / rate, pk));
            }
            e.Trim(now);
            float[] r = Resample(o, n, ec);
            if (!string.IsNullOrEmpty(Endpoints.Sink)) e.Write(Endpoints.Sink, r);
            foreach (AudioClient c in e.Started)
                if (c.loop) foreach (float v in r) c.heard.Enqueue(v);
        }

        // Linear interpolation to the output's rate, carrying the position and last frame over.
        float[] Resample(float[] o, int n, int ec)
        {
            if (rate == e.Rate) return o;
            if (prev == null) prev = new float[ec];
            var r = new List<float>();
            for (; rpos < n - 1; rpos += (double)rate / e.Rate)
            {
                int i = (int)Math.Floor(rpos);
                double t = rpos - i;
                for (int c = 0; c < ec; c++)
                {
                    float a = i < 0 ? prev[c] : o[i * ec + c];
                    r.Add((float)(a + (o[(i + 1) * ec + c] - a) * t));
                }
            }
            rpos -= n;
            Array.Copy(o, (n - 1) * ec, prev, 0, ec);
            return r.ToArray();
        }

        // Capture

        // Frames ready to capture: a loopback gets what the output's streams have played.
        long Ready()
        {
            if (!loop) return Avail();
            e.Play();
            return heard.Count / ch;
        }

        long Avail()
        {
            long due = (long)((run + (started ? Endpoints.Now - since : 0)) * rate);
            if (due - pos > size) { pos = due - size; gap = true; }
            return due - pos;
        }

        public int GetBuffer(out IntPtr data, out int frames, out int flags, out long devicePosition, out long qpcPosition)
        {
            lock (Endpoints.Lock)
            {
                data = IntPtr.Zero; frames = flags = 0; devicePosition = qpcPosition = 0;
                int hr = Check();
                if (hr != 0) return hr;
                if (Ready() < packet) return Empty;
                float[] g = e.Gains(), s = loop ? heard.Take(packet * ch).ToArray() : new float[packet * ch];
                double w = 2 * Math.PI * e.Freq / rate;
                for (int f = 0; f < packet && !loop; f++)
                    for (int c = 0; c < ch; c++) s[f * ch + c] = (float)(Math.Sin(w * (pos + f)) * e.Amp(c) * g[c]);
                Marshal.Copy(s, 0, buf, s.Length);
                data = buf; frames = packet; flags = gap ? 1 : 0; devicePosition = pos;
                qpcPosition = (long)(Endpoints.Now * 1e7);
                gap = false;
                return 0;
            }
        }

        public int ReleaseBuffer(int frames)
        {
            lock (Endpoints.Lock)
            {
                int hr = Check();
                if (hr == 0) pos += frames;
                for (int i = 0; hr == 0 && loop && i < frames * ch && heard.Count > 0; i++) heard.Dequeue();
                return hr;
            }
        }

        public int GetNextPacketSize(out int frames)
        {
            lock (Endpoints.Lock)
            {
                int hr = Check();
                frames = hr == 0 && Ready() >= packet ? packet : 0;
                return hr;
            }
        }
    }
}
