using Jaw.Client.Native;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Jaw.Client.Windows.Voice;

/// <summary>
/// The Windows audio devices for one call: this machine's microphone, mixed down to mono, and the
/// call's voice out through this machine's speakers at 48 kHz stereo.
/// </summary>
/// <remarks>
/// Only what the platform provides. Output problems are reported through
/// <see cref="OutputProblem"/> and <see cref="OutputStopped"/>, because the WASAPI render callback
/// runs on its own thread, where nothing else around the call catches an exception.
/// </remarks>
internal sealed class WasapiCallDevices : ICallAudioDevices
{
    private readonly MMDeviceEnumerator _devices = new();
    private WasapiCapture? _capture;
    private WasapiOut? _output;
    private CapturedAudio? _captured;
    private float[] _mono = [];
    private bool _disposed;

    /// <summary>The last output problem, if any: <c>null</c> if the output is running, or none was seen.</summary>
    public string? OutputProblem { get; private set; }

    /// <summary>Why the output stopped playing, if it did: a device going away, a rerouted endpoint.</summary>
    public string? OutputStopped { get; private set; }

    /// <summary>The device the output opened, as the device itself reports it.</summary>
    public string? OutputDevice { get; private set; }

    /// <summary>The output's playback state, or "none" while there is no output.</summary>
    public string OutputState => _output?.PlaybackState.ToString() ?? "none";

    /// <summary>The output's device, state and any problem, for the call's diagnostics.</summary>
    public string? Status => $"output {OutputState} on {OutputDevice ?? "no device"}"
        + (OutputProblem is { } problem ? "; problem: " + problem : "")
        + (OutputStopped is { } stopped ? "; stopped: " + stopped : "");

    /// <summary>
    /// Opens the default communications microphone, then the default communications speakers in
    /// shared mode, and starts both. A microphone that can't be opened throws; speakers that can't
    /// be opened are the problem returned.
    /// </summary>
    public ValueTask<string?> StartAsync(CapturedAudio captured, RenderAudio render)
    {
        _captured = captured;
        var capture = new WasapiCapture(_devices.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications), true, 20);
        _capture = capture;
        capture.DataAvailable += OnCaptured;
        capture.StartRecording();
        try
        {
            var device = _devices.GetDefaultAudioEndpoint(DataFlow.Render, Role.Communications);
            OutputDevice = device.FriendlyName;
            var output = new WasapiOut(device, AudioClientShareMode.Shared, true, 40);
            _output = output;
            output.PlaybackStopped += OnStopped;
            output.Init(new Renderer(render));
            output.Play();
            OutputProblem = null;
        }
        catch (Exception exception) when (exception is System.Runtime.InteropServices.COMException or InvalidOperationException or ArgumentException)
        {
            OutputProblem = "The speakers couldn't be opened: " + exception.Message;
        }
        return ValueTask.FromResult(OutputProblem);
    }

    private void OnCaptured(object? sender, WaveInEventArgs e)
    {
        // Capture can deliver a buffer after Dispose has started. Such late data is dropped.
        if (_capture is not { } capture || _captured is not { } captured || _disposed)
        {
            return;
        }
        var format = capture.WaveFormat;
        var channels = format.Channels;
        var floatSamples = format.BitsPerSample == 32;
        // For example, 480 bytes of 16-bit stereo is 480 / (2 × 2) = 120 frames.
        int frames = e.BytesRecorded / (channels * (format.BitsPerSample / 8));
        if (frames == 0)
        {
            return;
        }
        // The mono buffer only grows, so steady capture allocates nothing per callback.
        if (_mono.Length < frames)
        {
            _mono = new float[frames];
        }
        var buffer = new WaveBuffer(e.Buffer);
        for (int frame = 0; frame < frames; frame++)
        {
            float sum = 0;
            for (int channel = 0; channel < channels; channel++)
            {
                // 32-bit samples are read as float. 16-bit samples are divided by 32768 to land in
                // −1 to 1.
                sum += floatSamples
                    ? buffer.FloatBuffer[frame * channels + channel]
                    : buffer.ShortBuffer[frame * channels + channel] / 32768f;
            }
            // Averaging rather than summing keeps the mono value in the same range as one channel.
            _mono[frame] = sum / channels;
        }
        // _mono may be longer than this batch, so the receiver must only read the first frames
        // values.
        captured(_mono, frames, format.SampleRate);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // Set before the devices are released, so a late OnCaptured returns early.
        _disposed = true;
        var capture = _capture;
        _capture = null;
        if (capture is not null)
        {
            // Unsubscribed before stopping, so no more data reaches OnCaptured.
            capture.DataAvailable -= OnCaptured;
            // A capture that isn't recording throws on stop. Dispose goes on anyway.
            try { capture.StopRecording(); }
            catch (InvalidOperationException)
            {
            }
            capture.Dispose();
        }
        var output = _output;
        _output = null;
        if (output is not null)
        {
            try { output.Stop(); }
            catch (InvalidOperationException)
            {
            }
            output.Dispose();
        }
        // The enumerator is released last, after the devices it opened.
        _devices.Dispose();
    }

    /// <summary>
    /// Records why the output stopped: the exception from the render thread, or a plain stop.
    /// </summary>
    private void OnStopped(object? sender, StoppedEventArgs e)
    {
        // A plain stop has no exception, so "stopped" is recorded instead.
        OutputStopped = e.Exception?.ToString() ?? "stopped";
    }

    /// <summary>Pulls the call's voice for the output, always at 48 kHz float stereo.</summary>
    private sealed class Renderer(RenderAudio render) : ISampleProvider
    {
        /// <summary>
        /// Render must fill the buffer in this format: 48 kHz, float, two interleaved channels.
        /// </summary>
        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(CallAudioEngine.Rate, CallAudioEngine.OutputChannels);

        public int Read(float[] buffer, int offset, int count)
        {
            render(buffer, offset, count);
            // This always reports a full buffer, so the output never sees the end of its input.
            return count;
        }
    }
}

/// <summary>
/// Plays the ring for a call from the sound embedded in the app, looped with a second of silence
/// between rings.
/// </summary>
internal sealed class WasapiRingtone : IRingtone
{
    public IDisposable? Start()
    {
        // Without the embedded sound there is no ring. Start returns null, and the caller gets
        // nothing to stop.
        var source = typeof(WasapiRingtone).Assembly.GetManifestResourceStream("Jaw.Sounds.jaw_mention.wav");
        if (source is null)
        {
            return null;
        }
        try
        {
            var reader = new WaveFileReader(source);
            // Only needed to find the default device. Disposing it leaves the opened WasapiOut in
            // use.
            using var enumerator = new MMDeviceEnumerator();
            var output = new WasapiOut(
                enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Console), AudioClientShareMode.Shared, true, 100);
            output.Init(new Loop(reader));
            output.Play();
            return new Playing(output, reader, source);
        }
        catch (Exception exception) when (exception is System.Runtime.InteropServices.COMException or InvalidOperationException or FormatException)
        {
            // On failure nothing is playing, so the stream is released here rather than by
            // Playing.
            source.Dispose();
            return null;
        }
    }

    /// <summary>Owns the sound stream and the device for the length of the ring; <c>Stop</c>, then the handles.</summary>
    private sealed class Playing(WasapiOut output, WaveFileReader reader, Stream source) : IDisposable
    {
        public void Dispose()
        {
            // Stop throws if already stopped. The handles are still released after it.
            try { output.Stop(); }
            catch (InvalidOperationException)
            {
            }
            output.Dispose();
            reader.Dispose();
            source.Dispose();
        }
    }

    /// <summary>Loops the ring, with a silence between the rings.</summary>
    private sealed class Loop(WaveFileReader reader) : IWaveProvider
    {
        private int _pause; // the rest of the pause: silence to feed before the next ring

        public WaveFormat WaveFormat => reader.WaveFormat;

        public int Read(byte[] buffer, int offset, int count)
        {
            int written = 0;
            while (written < count)
            {
                if (_pause > 0)
                {
                    // A second of silence before the ring starts again.
                    var silence = Math.Min(_pause, count - written);
                    Array.Clear(buffer, offset + written, silence);
                    _pause -= silence;
                    written += silence;
                    continue;
                }
                // Zero means the end of the sound: rewind, then feed silence before the next ring.
                var read = reader.Read(buffer, offset + written, count - written);
                if (read == 0)
                {
                    reader.Position = 0;
                    // AverageBytesPerSecond is one second of silence. For example, 44.1 kHz 16-bit
                    // stereo gives 44100 × 4 = 176400 bytes.
                    _pause = reader.WaveFormat.AverageBytesPerSecond;
                }
                else
                {
                    written += read;
                }
            }
            // Always equals count, because the loop only ends when the buffer is full.
            return written;
        }
    }
}
