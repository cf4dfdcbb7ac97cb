using System.Numerics;
using System.Runtime.InteropServices;
using WindowsNotch.Interop;

namespace WindowsNotch.Services;

/// <summary>
/// Real-time audio analysis for the notch: what the island is playing right now, as numbers.
/// WASAPI loopback capture of the default render device feeds a small FFT; eight frequency
/// bands drive the equalizer face and the media halo, and its own beat detector drives the
/// object that appears with the beat. No media process enumeration, no per-app session
/// walking anywhere in this path.
/// </summary>
public sealed class AudioPulse : IDisposable
{
    public static AudioPulse? Current { get; private set; }

    public const int BandCount = 8;
    private const int FftSize = 2048;

    private readonly float[] _bands = new float[BandCount];
    private float _bass;
    private int _beats;
    /// <summary>
    /// Starts far in the past so HasSignal is false until the first audible frame; halving keeps
    /// TickCount64 minus this value from overflowing.
    /// </summary>
    private long _lastSignal = long.MinValue / 2;

    private CancellationTokenSource? _run;
    /// <summary>
    /// Written by the caller's thread and read by the capture thread between packets, so it must be
    /// volatile.
    /// </summary>
    private volatile bool _reattach;

    public AudioPulse() => Current = this;

    /// <summary>A capture thread is running (the engine is enabled).</summary>
    public bool IsRunning => _run != null;

    /// <summary>Audio actually reached us recently — false when the machine is silent or playing elsewhere.</summary>
    public bool HasSignal => _run != null && Environment.TickCount64 - Interlocked.Read(ref _lastSignal) < 400;

    /// <summary>Normalized [0..1] levels, low to high frequency, gently decayed.</summary>
    public float BarLevel(int index, int count)
    {
        // Maps display bar index onto the eight bands. With count 4, bar 1 covers bands 2..3; with
        // count 16, hi is forced to lo + 1 so every bar reads at least one band.
        int lo = Math.Clamp(index * BandCount / Math.Max(1, count), 0, BandCount - 1);
        int hi = Math.Clamp((index + 1) * BandCount / Math.Max(1, count), lo + 1, BandCount);
        float sum = 0;
        for (int p = lo; p < hi; p++) sum += Volatile.Read(ref _bands[p]);
        return sum / (hi - lo);
    }

    /// <summary>Low-frequency energy, 0..1 — drives the halo's pulse.</summary>
    public float Bass => Volatile.Read(ref _bass);

    /// <summary>Monotonic beat counter, bumped on each detected kick — the cue for the object that flies off.</summary>
    public int BeatCount => Volatile.Read(ref _beats);

    public void Start()
    {
        if (_run != null) return;

        // The token is captured into a local so a later Stop/Start pair cannot hand the new token
        // to the old thread.
        var run = _run = new CancellationTokenSource();
        var thread = new Thread(() => Run(run.Token))
        {
            IsBackground = true,
            Name = "Island audio pulse",
            Priority = ThreadPriority.AboveNormal,
        };
        // The capture loop uses Core Audio COM objects from its own thread; MTA avoids needing a
        // message pump.
        thread.SetApartmentState(ApartmentState.MTA);
        thread.Start();
    }

    public void Stop()
    {
        var run = _run;
        if (run == null) return;
        // Cleared before Cancel so IsRunning and HasSignal read false at once, while the thread
        // may still finish its current pass.
        _run = null;
        run.Cancel();
        Array.Clear(_bands);
        Volatile.Write(ref _bass, 0);
    }

    /// <summary>Jump the capture loop off its current endpoint to pick up a new default device.</summary>
    public void Reattach() => _reattach = true;

    // ------------------------------------------------------------------
    // Capture (own MTA thread): shared-mode loopback over the mix format.
    // ------------------------------------------------------------------

    private void Run(CancellationToken ct)
    {
        var analyser = new Analyzer(this);
        int backoff = 0;

        while (!ct.IsCancellationRequested)
        {
            bool ok = false;
            try { ok = Capture(analyser, ct); }
            catch (Exception) { }

            // Re-bind when the default device changes, immediately; on error, with a
            // growing gap so a broken adapter doesn't spin.
            backoff = ok ? 0 : Math.Min(backoff + 1, 10);
            // Each step is 100 ms: a success waits 1 s before rebinding, and each failure grows
            // the wait up to 10 s. A reattach request or cancellation cuts the wait short.
            for (int s = 0; s < 10 * Math.Max(1, backoff) && !ct.IsCancellationRequested && !_reattach; s++)
                Thread.Sleep(100);
            // Reset only after the wait, so a request arriving during capture both ends the pass
            // and skips the delay.
            _reattach = false;
        }
    }

    /// <summary>One bind-and-capture pass. Returns false when the bind itself failed.</summary>
    private bool Capture(Analyzer analyser, CancellationToken ct)
    {
        IMMDeviceEnumerator? enumerator = null;
        IMMDevice? device = null;
        IAudioClient? client = null;
        IAudioCaptureClient? capture = null;
        IntPtr format = IntPtr.Zero;

        try
        {
            enumerator = (IMMDeviceEnumerator)new MMDeviceEnumeratorComObject();
            if (enumerator.GetDefaultAudioEndpoint(EDataFlow.eRender, ERole.eMultimedia, out device) != 0 || device == null)
                return false;

            var iid = CoreAudioConstants.IID_IAudioClient;
            if (device.Activate(ref iid, CoreAudioConstants.CLSCTX_ALL, IntPtr.Zero, out object? obj) != 0) return false;
            client = (IAudioClient)obj!;

            if (client.GetMixFormat(out format) != 0 || format == IntPtr.Zero) return false;
            // WAVEFORMATEX: tag, channels, sample rate, bits per sample; the extensible form carries a subtype GUID.
            ushort tag = (ushort)Marshal.ReadInt16(format, 0);
            int channels = Math.Max(1, (int)Marshal.ReadInt16(format, 2));
            int sampleRate = Marshal.ReadInt32(format, 4);
            short bits = Marshal.ReadInt16(format, 14);
            // Tag 3 is plain float; 0xFFFE is the extensible form, whose subtype GUID sits at
            // offset 24.
            bool floatSamples = tag == 3 || (tag == 0xFFFE
                && Marshal.PtrToStructure<Guid>(format + 24) == CoreAudioConstants.KSDATAFORMAT_SUBTYPE_IEEE_FLOAT);
            if (floatSamples ? bits != 32 : bits != 16) return false; // exotic mix formats (24/32-bit PCM) aren't worth the code

            // Shared-mode loopback with a session hidden from the mixer that expires with its owner;
            // plain loopback if those session flags are refused. The loop below polls on a short timer.
            int hr = client.Initialize(0, 0x30020000u, 2_000_000, 0, format, IntPtr.Zero);
            if (hr != 0)
                hr = client.Initialize(0, 0x00020000u, 2_000_000, 0, format, IntPtr.Zero);
            if (hr != 0) return false;

            iid = CoreAudioConstants.IID_IAudioCaptureClient;
            if (client.GetService(ref iid, out object? capObj) != 0) return false;
            capture = (IAudioCaptureClient)capObj!;
            if (client.Start() != 0) return false;

            analyser.Reset(sampleRate);
            float[] mono = new float[8192];
            short[] pcm = Array.Empty<short>();

            while (!ct.IsCancellationRequested && !_reattach)
            {
                Thread.Sleep(10);
                while (true)
                {
                    // A failed call mid-stream ends the pass as a success, so the outer loop
                    // rebinds after 1 s instead of backing off.
                    if (capture.GetNextPacketSize(out uint packet) != 0) return true;
                    if (packet == 0) break;

                    if (capture.GetBuffer(out IntPtr data, out uint frames, out uint flags, out _, out _) != 0) return true;
                    // Interleaved sample count; the buffer grows to fit and is never shrunk.
                    int count = (int)frames * channels;
                    if (mono.Length < count) mono = new float[count];

                    if ((flags & CoreAudioConstants.AUDCLNT_BUFFERFLAGS_SILENT) != 0 || data == IntPtr.Zero)
                    {
                        Array.Clear(mono, 0, count);
                    }
                    else if (floatSamples)
                    {
                        Marshal.Copy(data, mono, 0, count);
                    }
                    else
                    {
                        if (pcm.Length < count) pcm = new short[count];
                        Marshal.Copy(data, pcm, 0, count);
                        for (int i = 0; i < count; i++) mono[i] = pcm[i] / 32768f;
                    }
                    // Released before analysis: the data has already been copied into mono, so the
                    // device buffer is returned as soon as possible.
                    capture.ReleaseBuffer(frames);
                    analyser.Push(mono, (int)frames, channels);
                }
            }

            client.Stop();
            return true;
        }
        finally
        {
            if (format != IntPtr.Zero) Marshal.FreeCoTaskMem(format);
            foreach (object? c in new object?[] { capture, client, device, enumerator })
                if (c != null) Marshal.ReleaseComObject(c);
        }
    }

    public void Dispose()
    {
        Stop();
        if (ReferenceEquals(Current, this)) Current = null;
    }

    /// <summary>Test hook: feed samples through the analysis without capture. Returns beat count, bands, bass.</summary>
    internal static (int Beats, float[] Bands, float Bass) Analyse(float[] mono, int rate)
    {
        var previous = Current;
        var pulse = new AudioPulse();
        // Constructing an AudioPulse overwrites Current, so the previous instance is restored to
        // keep the test hook from hijacking it.
        Current = previous;
        var analyser = new Analyzer(pulse);
        analyser.Reset(rate);
        analyser.Push(mono, mono.Length, 1);
        return (pulse._beats, (float[])pulse._bands.Clone(), pulse._bass);
    }

    /// <summary>Owns the ring buffer and the FFT; writes the results back onto the pulse.</summary>
    private sealed class Analyzer
    {
        private readonly AudioPulse _owner;
        private readonly float[] _ring;
        private readonly double[] _window;
        private readonly Complex[] _fft;
        private readonly double[] _bandPeak;
        private readonly int[] _edges;
        private int _pos, _sinceHop;
        /// <summary>
        /// Defaults only matter before Reset; Reset recomputes all of them from the device rate.
        /// </summary>
        private int _hop = 800, _bassLo = 2, _bassHi = 6;
        private int _rate = 48_000;
        private double _decay = 0.996;
        private double _bassAvg, _bassPeak = 0.004, _lastBass;
        private long _clock, _lastBeat = long.MinValue / 2;

        public Analyzer(AudioPulse owner)
        {
            _owner = owner;
            _ring = new float[FftSize];
            _window = BuildWindow();
            _fft = new Complex[FftSize];
            _bandPeak = new double[BandCount];
            _edges = new int[BandCount + 1];
        }

        // Band edges (FFT bins) are log-spaced 40 Hz–12 kHz, so the meters move with
        // bass/mid/treble the way people read an equalizer; the hop interval tracks the
        // device rate so band decay and beat cool-down are rate-independent; the
        // running peaks decay over ~2.5 s so the level cap always belongs to the last
        // couple of seconds of music — the same source that produced the visible bars,
        // whatever else the system played before it.
        public void Reset(int rate)
        {
            _rate = rate;
            double hz = (double)rate / FftSize;
            // At 48 kHz the hop is 800 samples, about 60 analyses per second; the 256 floor limits
            // work at very low rates.
            _hop = Math.Max(256, rate / 60);
            for (int b = 0; b <= BandCount; b++)
            {
                // 40·300^(b/8) spans 40 Hz to 12 kHz. At 48 kHz, with about 23.4 Hz per bin, edge
                // 0 is bin 2 and edge 8 is bin 512.
                double f = 40.0 * Math.Pow(300, (double)b / BandCount);
                _edges[b] = Math.Clamp((int)Math.Round(f / hz), 1, FftSize / 2);
            }
            for (int b = 1; b <= BandCount; b++)
                if (_edges[b] <= _edges[b - 1]) _edges[b] = Math.Min(FftSize / 2, _edges[b - 1] + 1);
            _bassLo = Math.Max(1, (int)Math.Floor(45 / hz));
            _bassHi = Math.Max(_bassLo + 1, (int)Math.Ceiling(140 / hz));
            // Per-hop factor that halves a peak in 2.5 s. At 48 kHz with an 800 hop it is about
            // 0.9954.
            _decay = Math.Pow(0.5, (double)_hop / rate / 2.5);
            Array.Clear(_bandPeak);
            _bassAvg = _lastBass = 0;
            // Nonzero floor so the bass ratio never divides by zero.
            _bassPeak = 0.004;
        }

        public void Push(float[] samples, int frames, int channels)
        {
            for (int i = 0; i < frames; i++)
            {
                float sum = 0;
                int baseIndex = i * channels;
                for (int c = 0; c < channels; c++) sum += samples[baseIndex + c];
                _ring[_pos] = sum / channels;
                // The mask wraparound relies on FftSize being a power of two.
                _pos = (_pos + 1) & (FftSize - 1);

                if (++_sinceHop >= _hop) { _sinceHop = 0; Analyze(); }
            }
        }

        private void Analyze()
        {
            _clock += _hop;

            // Windowed copy of the latest FftSize samples, oldest first.
            double energy = 0;
            for (int i = 0; i < FftSize; i++)
            {
                // Starting at _pos reads the ring from oldest to newest sample.
                float v = _ring[(_pos + i) & (FftSize - 1)];
                energy += v * v;
                _fft[i] = new Complex(v * _window[i], 0);
            }
            double rms = Math.Sqrt(energy / FftSize);
            if (rms < 0.0002) // dead silence: let everything settle to zero
            {
                for (int b = 0; b < BandCount; b++) Volatile.Write(ref _owner._bands[b], 0);
                Volatile.Write(ref _owner._bass, 0);
                return;
            }
            Interlocked.Exchange(ref _owner._lastSignal, Environment.TickCount64);

            Fft(_fft);

            // Bands.
            for (int b = 0; b < BandCount; b++)
            {
                double sum = 0;
                for (int k = _edges[b]; k < _edges[b + 1]; k++) sum += _fft[k].Magnitude;
                double amp = sum / (_edges[b + 1] - _edges[b]) * (2.0 / FftSize);
                // Each band is normalized to its own decaying peak; the 0.002 floor keeps faint
                // noise from being stretched to full scale.
                _bandPeak[b] = Math.Max(amp, Math.Max(_bandPeak[b] * _decay, 0.002));
                // The square root lifts quiet bands so the bars read closer to perceived loudness.
                Volatile.Write(ref _owner._bands[b], (float)Math.Clamp(Math.Sqrt(amp / _bandPeak[b]), 0.0, 1.0));
            }

            // Bass energy + beat detection: a kick is low-band energy well above its own
            // recent average, on a rising edge, with a cool-down — nothing fires on a cut.
            double bass = 0;
            for (int k = _bassLo; k <= _bassHi; k++)
            {
                double m = _fft[k].Magnitude * (2.0 / FftSize);
                bass += m * m;
            }
            bass = Math.Sqrt(bass);
            _bassPeak = Math.Max(bass, Math.Max(_bassPeak * _decay, 0.004));
            Volatile.Write(ref _owner._bass, (float)Math.Clamp(bass / _bassPeak, 0.0, 1.0));

            double rmsAmp = Math.Sqrt(2 * energy / FftSize);
            // A kick must exceed 1.45× the running average, still be rising, be a real share of
            // its own peak and of the overall level, come after half a second of audio, and fall
            // at least 230 ms after the last beat.
            if (bass > _bassAvg * 1.45 && bass > _lastBass && bass > 0.30 * _bassPeak && bass > 0.22 * rmsAmp
                && _clock > _rate / 2 && _clock - _lastBeat > _rate * 0.23)
            {
                _lastBeat = _clock;
                Interlocked.Increment(ref _owner._beats);
            }
            // Slow moving average, about 3.5% per hop, so a sustained bass line raises its own
            // bar.
            _bassAvg += (bass - _bassAvg) * 0.035;
            _lastBass = bass;
        }

        private static double[] BuildWindow()
        {
            const int n = FftSize;
            var w = new double[n];
            // A Hann window that reduces spectral leakage between the band bins.
            for (int i = 0; i < n; i++) w[i] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (n - 1));
            return w;
        }

        /// <summary>In-place radix-2 Cooley-Tukey; length must be a power of two.</summary>
        private static void Fft(Complex[] a)
        {
            int n = a.Length;
            // Bit-reversal permutation puts the input in the order the butterflies below expect.
            for (int i = 1, j = 0; i < n; i++)
            {
                int bit = n >> 1;
                for (; (j & bit) != 0; bit >>= 1) j ^= bit;
                j ^= bit;
                if (i < j) (a[i], a[j]) = (a[j], a[i]);
            }
            for (int len = 2; len <= n; len <<= 1)
            {
                double ang = -2 * Math.PI / len;
                var wlen = new Complex(Math.Cos(ang), Math.Sin(ang));
                for (int i = 0; i < n; i += len)
                {
                    var w = Complex.One;
                    int half = len / 2;
                    for (int j = 0; j < half; j++)
                    {
                        var u = a[i + j];
                        var v = a[i + j + half] * w;
                        a[i + j] = u + v;
                        a[i + j + half] = u - v;
                        w *= wlen;
                    }
                }
            }
        }
    }
}
