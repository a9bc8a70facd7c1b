using System.IO;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace WelriLor.Services;

/// <summary>
/// Microphone capture at 16 kHz mono (the rate both transcription engines take), optionally mixed
/// with the loopback of an output device for the diary.
/// </summary>
public class AudioService : IDisposable
{
    public const int SampleRate = 16000;

    /// <summary>
    /// The RMS level of each captured buffer, raised on the capture thread.
    /// </summary>
    public event Action<float>? AudioLevelChanged;

    private readonly object _lock = new();
    private readonly List<float> _buffer = new();
    private readonly List<float> _loopbackBuffer = new();
    private int _deviceIndex = -1;
    private WaveIn? _waveIn;
    private WaveIn? _monitor;
    private WasapiLoopbackCapture? _loopback;
    private System.Diagnostics.Stopwatch _loopbackClock = new();

    public static List<string> GetInputDevices()
    {
        var names = new List<string>();
        for (int i = 0; i < WaveIn.DeviceCount; i++)
            names.Add(WaveIn.GetCapabilities(i).ProductName);
        return names;
    }

    /// <summary>
    /// -1 is the system's default input device.
    /// </summary>
    public void SetDevice(int index) => _deviceIndex = index;

    /// <summary>
    /// The samples recorded so far from offset on, while recording goes on.
    /// </summary>
    public float[] GetBufferFrom(int offset)
    {
        lock (_lock)
            return offset >= _buffer.Count ? Array.Empty<float>() : _buffer.GetRange(offset, _buffer.Count - offset).ToArray();
    }

    public void StartRecording()
    {
        lock (_lock) _buffer.Clear();
        _waveIn = StartMicrophone(keepSamples: true);
    }

    public (float[] samples, double seconds) StopRecording()
    {
        if (_waveIn == null) return (Array.Empty<float>(), 0);
        Stop(_waveIn);
        _waveIn = null;
        float[] samples;
        lock (_lock) samples = _buffer.ToArray();
        return (samples, samples.Length / (double)SampleRate);
    }

    /// <summary>
    /// Records the microphone and, at the same time, what the output device plays (an empty id is
    /// the default output device).
    /// </summary>
    public void StartMixedRecording(string outputDeviceId)
    {
        StartRecording();
        lock (_lock) _loopbackBuffer.Clear();
        try
        {
            _loopback = WithoutSyncContext(() =>
            {
                if (string.IsNullOrEmpty(outputDeviceId)) return new WasapiLoopbackCapture();
                using var enumerator = new MMDeviceEnumerator();
                return new WasapiLoopbackCapture(enumerator.GetDevice(outputDeviceId));
            });
            var format = _loopback.WaveFormat;
            _loopback.DataAvailable += (_, e) =>
            {
                var mono = ToMono(e.Buffer, e.BytesRecorded, format);
                lock (_lock)
                {
                    // Loopback sends nothing while the device is silent, so the gap is filled with
                    // silence to keep the output in time with the microphone.
                    var expected = (long)(_loopbackClock.Elapsed.TotalSeconds * format.SampleRate) - mono.Length;
                    while (_loopbackBuffer.Count < expected) _loopbackBuffer.Add(0f);
                    _loopbackBuffer.AddRange(mono);
                }
            };
            _loopbackClock = System.Diagnostics.Stopwatch.StartNew();
            _loopback.StartRecording();
        }
        catch
        {
            // Without a usable output device the diary records the microphone alone.
            _loopback?.Dispose();
            _loopback = null;
        }
    }

    public (float[] samples, double seconds) StopMixedRecording()
    {
        var (mic, _) = StopRecording();
        if (_loopback == null) return (mic, mic.Length / (double)SampleRate);

        var rate = _loopback.WaveFormat.SampleRate;
        Stop(_loopback);
        _loopback = null;
        float[] output;
        lock (_lock) output = _loopbackBuffer.ToArray();

        var resampled = Resample(output, rate);
        var mixed = new float[Math.Max(mic.Length, resampled.Length)];
        for (int i = 0; i < mixed.Length; i++)
        {
            var sum = (i < mic.Length ? mic[i] : 0f) + (i < resampled.Length ? resampled[i] : 0f);
            mixed[i] = Math.Clamp(sum, -1f, 1f);
        }
        return (mixed, mixed.Length / (double)SampleRate);
    }

    /// <summary>
    /// Raises AudioLevelChanged from the selected microphone without keeping any samples.
    /// </summary>
    public void StartLevelMonitor()
    {
        StopLevelMonitor();
        _monitor = StartMicrophone(keepSamples: false);
    }

    public void StopLevelMonitor()
    {
        if (_monitor == null) return;
        Stop(_monitor);
        _monitor = null;
    }

    /// <summary>
    /// A 16-bit PCM WAV file of the samples at 16 kHz mono.
    /// </summary>
    public byte[] SamplesToWav(float[] samples)
    {
        using var ms = new MemoryStream();
        using (var writer = new WaveFileWriter(ms, new WaveFormat(SampleRate, 16, 1)))
            writer.WriteSamples(samples, 0, samples.Length);
        return ms.ToArray();
    }

    private WaveIn? StartMicrophone(bool keepSamples)
    {
        var waveIn = WithoutSyncContext(() => new WaveIn
        {
            DeviceNumber = _deviceIndex,
            WaveFormat = new WaveFormat(SampleRate, 16, 1),
            BufferMilliseconds = 50
        });
        waveIn.DataAvailable += (_, e) =>
        {
            var samples = new float[e.BytesRecorded / 2];
            double sumSquares = 0;
            for (int i = 0; i < samples.Length; i++)
            {
                samples[i] = BitConverter.ToInt16(e.Buffer, i * 2) / 32768f;
                sumSquares += samples[i] * samples[i];
            }
            if (keepSamples)
                lock (_lock) _buffer.AddRange(samples);
            if (samples.Length > 0)
                AudioLevelChanged?.Invoke((float)Math.Sqrt(sumSquares / samples.Length));
        };
        // Without an input device capture cannot start; the recording then holds no samples.
        try { waveIn.StartRecording(); }
        catch (NAudio.MmException) { waveIn.Dispose(); return null; }
        return waveIn;
    }

    /// <summary>
    /// Captures made without the caller's synchronization context raise RecordingStopped on their
    /// own thread, so Stop can wait for the last buffers even when called from the UI thread.
    /// </summary>
    private static T WithoutSyncContext<T>(Func<T> create)
    {
        var context = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(null);
        try { return create(); }
        finally { SynchronizationContext.SetSynchronizationContext(context); }
    }

    private static void Stop(IWaveIn capture)
    {
        var stopped = new ManualResetEventSlim();
        capture.RecordingStopped += (_, _) => stopped.Set();
        try
        {
            capture.StopRecording();
            stopped.Wait(1000);
        }
        catch { }
        capture.Dispose();
    }

    private static float[] ToMono(byte[] buffer, int bytes, WaveFormat format)
    {
        int bytesPerSample = format.BitsPerSample / 8;
        int frameSize = bytesPerSample * format.Channels;
        var mono = new float[bytes / frameSize];
        for (int f = 0; f < mono.Length; f++)
        {
            float sum = 0;
            for (int c = 0; c < format.Channels; c++)
            {
                int at = f * frameSize + c * bytesPerSample;
                sum += format.Encoding == WaveFormatEncoding.IeeeFloat
                    ? BitConverter.ToSingle(buffer, at)
                    : BitConverter.ToInt16(buffer, at) / 32768f;
            }
            mono[f] = sum / format.Channels;
        }
        return mono;
    }

    private static float[] Resample(float[] samples, int rate)
    {
        if (rate == SampleRate || samples.Length == 0) return samples;
        var resampler = new WdlResamplingSampleProvider(new ArraySampleProvider(samples, rate), SampleRate);
        var result = new List<float>(samples.Length * SampleRate / rate + 1);
        var chunk = new float[4096];
        int read;
        while ((read = resampler.Read(chunk)) > 0)
            result.AddRange(chunk.AsSpan(0, read));
        return result.ToArray();
    }

    private sealed class ArraySampleProvider(float[] samples, int rate) : ISampleProvider
    {
        private int _position;

        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(rate, 1);

        public int Read(Span<float> buffer)
        {
            int count = Math.Min(buffer.Length, samples.Length - _position);
            samples.AsSpan(_position, count).CopyTo(buffer);
            _position += count;
            return count;
        }
    }

    public void Dispose()
    {
        StopLevelMonitor();
        if (_loopback != null) StopMixedRecording();
        else StopRecording();
    }
}
