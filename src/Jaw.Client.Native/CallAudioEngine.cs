using System.Collections.Concurrent;
using Concentus;
using Concentus.Enums;

namespace Jaw.Client.Native;

/// <summary>
/// Mono 48 kHz VoIP audio for one call: the microphone encoded to Opus as it is
/// captured, and one decoder per participant mixed for playback.
///
/// Capture audio reaches this class on the capture device's thread, and each
/// sample batch is consumed before the call returns. Playback is pulled by the
/// render device's own thread. Everything the two sides share lives here behind
/// small locks.
/// </summary>
public sealed class CallAudioEngine : IDisposable
{
    public const int Rate = 48000;

    /// <summary>20 ms frames.</summary>
    public const int FrameSamples = Rate / 50;

    /// <summary>Interleaved stereo on the output side.</summary>
    public const int OutputChannels = 2;

    /// <summary>Encoder bitrate in bits per second.</summary>
    private const int Bitrate = 32_000;

    /// <summary>
    /// The largest single Opus frame payload, used as the encode output buffer size.
    /// </summary>
    private const int MaxFrameBytes = 1275;

    /// <summary>Frames buffered before a stream starts playing on an ordinary route.</summary>
    private const int TargetDepth = 2;

    /// <summary>Most frames a stream keeps queued; past it the oldest are dropped.</summary>
    public const int MaxDepth = 12;

    /// <summary>
    /// Ceiling on tracked senders. A group call has a handful of participants;
    /// a forged flood of distinct SSRCs must not grow this without bound.
    /// </summary>
    public const int MaxStreams = 16;

    private readonly Lock _encodeGate = new();
    private readonly ConcurrentDictionary<uint, Stream> _streams = new();
    private readonly float[] _monoFrame = new float[FrameSamples];
    private readonly byte[] _encoded = new byte[MaxFrameBytes];
    private readonly float[] _mix = new float[FrameSamples * OutputChannels];
    private readonly int _targetDepth;
    private readonly int _maxDepth;

    private IOpusEncoder? _encoder;
    private IResampler? _resampler;
    private int _resamplerRate;
    /// <summary>
    /// Starts with room for eight frames and grows in Append.
    /// </summary>
    private float[] _pending = new float[FrameSamples * 8];
    private float[] _resampled = [];
    private int _pendingCount;
    private int _mixLeft;
    private volatile bool _muted;
    private volatile bool _deafened;
    private bool _disposed;

    public CallAudioEngine(bool slowPath = false)
    {
        // The slow path trades latency for resilience: it starts after 25 frames, about 500 ms,
        // and caps the queue at 60 frames instead of 2 and 12.
        _targetDepth = slowPath ? SlowTargetDepth : TargetDepth;
        _maxDepth = slowPath ? SlowMaxDepth : MaxDepth;
        // The encoder is mono while decoders output stereo. Each Stream decodes into
        // OutputChannels, so mono senders come out duplicated on both channels.
        _encoder = OpusCodecFactory.CreateEncoder(Rate, 1, OpusApplication.OPUS_APPLICATION_VOIP);
        _encoder.Bitrate = Bitrate;
        // In-band forward error correction plus headroom for recent loss.
        _encoder.UseInbandFEC = true;
        _encoder.PacketLossPercent = 10;
    }

    /// <summary>Buffering for a route too noisy to play ordinary-depth audio through.</summary>
    private const int SlowTargetDepth = 25;
    private const int SlowMaxDepth = 60;

    /// <summary>Receives one encoded frame per <see cref="FrameSamples"/> of captured audio.</summary>
    public Action<byte[]>? FrameCaptured { get; set; }

    /// <summary>
    /// Stops sending without stopping playback: while muted nothing is encoded,
    /// so no frames flow and the encoder state never includes the suppressed
    /// span. Unmuting resumes at the current instant rather than replaying what
    /// was captured while silent.
    /// </summary>
    public bool Muted
    {
        get => _muted;
        set => _muted = value;
    }

    /// <summary>
    /// Silences playback, discarding nothing: receiving, jitter buffering and
    /// loss concealment all still run, so undeafening resumes without a
    /// startup wait. Playback still produces silence, so the call keeps
    /// running in real time.
    /// </summary>
    public bool Deafened
    {
        get => _deafened;
        set => _deafened = value;
    }

    public int StreamCount => _streams.Count;

    /// <summary>
    /// Mix cycles the render thread has produced, and how many of them carried
    /// audible sound.
    /// </summary>
    public long RenderedFrames { get; private set; }

    public long AudibleFrames { get; private set; }

    /// <summary>
    /// Takes captured samples, called on the capture device's own thread, and
    /// encodes zero or more frames immediately. Nothing captured outlives this
    /// call.
    /// </summary>
    public void Capture(float[] samples, int count, int rate)
    {
        if (_disposed || count <= 0 || rate is < 8000 or > 192000)
        {
            return;
        }

        using var gate = _encodeGate.EnterScope();
        if (_encoder is null)
        {
            return;
        }

        if (rate == Rate)
        {
            Append(samples.AsSpan(0, count));
        }
        else
        {
            // One resampler per input rate, reused across calls so its internal
            // state keeps the signal continuous. A device that reopens at a new
            // rate gets a fresh one rather than feeding the old rate's state.
            if (_resampler is null || _resamplerRate != rate)
            {
                _resampler?.Dispose();
                _resampler = ResamplerFactory.CreateResampler(1, rate, Rate, 8);
                _resamplerRate = rate;
            }

            // Output capacity for the resampler: the ideal converted length plus 64 samples of
            // slack for filter delay and rounding. For example, 441 samples at 44100 Hz give 480 +
            // 64 = 544.
            var expected = (int)((long)count * Rate / rate) + 64;
            if (_resampled.Length < expected)
            {
                _resampled = new float[expected];
            }

            var inLen = count;
            var outLen = expected;
            // inLen and outLen come back as the counts actually consumed and produced. Only outLen
            // samples are appended, and any input the resampler held back stays in its internal
            // state.
            _resampler.Process(0, samples.AsSpan(0, count), ref inLen, _resampled.AsSpan(0, expected), ref outLen);
            Append(_resampled.AsSpan(0, outLen));
        }

        while (_pendingCount >= FrameSamples)
        {
            _pending.AsSpan(0, FrameSamples).CopyTo(_monoFrame);
            // Shifts the unconsumed tail to the front. At most one frame plus one capture batch is
            // held, so the copy stays small.
            _pending.AsSpan(FrameSamples, _pendingCount - FrameSamples).CopyTo(_pending);
            _pendingCount -= FrameSamples;

            // Muted frames are dropped rather than encoded and suppressed, so a
            // mute that is later lifted cannot release a burst of stale audio,
            // and the encoder's continuity is never spent on silence.
            if (_muted)
            {
                continue;
            }

            var length = _encoder.Encode(_monoFrame, FrameSamples, _encoded, _encoded.Length);
            if (length > 0)
            {
                // The payload is copied because _encoded is reused for the next frame.
                FrameCaptured?.Invoke(_encoded.AsSpan(0, length).ToArray());
            }
        }
    }

    /// <summary>
    /// Decodes one received frame into the sender's own stream, identified by
    /// the SSRC the wire header carries. Every stream gets its own decoder
    /// because Opus decoding is stateful across a call.
    /// </summary>
    public void Play(uint ssrc, ReadOnlySpan<byte> opus)
    {
        if (_disposed)
        {
            return;
        }

        if (!_streams.TryGetValue(ssrc, out var stream))
        {
            if (_streams.Count >= MaxStreams)
            {
                return;
            }

            // The count check and the insert are not atomic, so concurrent first frames from
            // distinct SSRCs can briefly push the count just past MaxStreams. GetOrAdd keeps a
            // single Stream per SSRC even when two threads race on the same one.
            stream = _streams.GetOrAdd(ssrc, _ => new Stream(_targetDepth, _maxDepth));
        }
        stream.Push(opus);
    }

    /// <summary>
    /// Removes a departed sender and frees its decoder, so a group call's
    /// memory tracks who is actually in it rather than everyone who ever was.
    /// </summary>
    public void Forget(uint ssrc)
    {
        if (_streams.TryRemove(ssrc, out var stream))
        {
            stream.Dispose();
        }
    }

    /// <summary>
    /// Fills <paramref name="buffer"/> with interleaved stereo float audio at
    /// <see cref="Rate"/>, pulling at the render device's own pace. Requested
    /// lengths need not align with frames, so leftover mixed samples carry to
    /// the next call.
    /// </summary>
    public void Render(float[] buffer, int offset, int count)
    {
        var written = 0;
        while (written < count)
        {
            if (_mixLeft == 0)
            {
                Array.Clear(_mix);
                foreach (var stream in _streams.Values)
                {
                    var decoded = stream.Pull();
                    if (decoded is null)
                    {
                        continue;
                    }
                    // Frames can be shorter than _mix after a short decode. They are summed from
                    // the start and the rest of the mix is left untouched.
                    for (var i = 0; i < decoded.Length && i < _mix.Length; i++)
                    {
                        _mix[i] += decoded[i];
                    }
                }

                var audible = false;
                for (var i = 0; i < _mix.Length; i++)
                {
                    // Summed participants can exceed full scale, so each sample is clamped to [-1,
                    // 1]. The 0.001 threshold decides whether this cycle counts toward
                    // AudibleFrames.
                    _mix[i] = Math.Clamp(_mix[i], -1f, 1f);
                    audible |= Math.Abs(_mix[i]) > 0.001f;
                }
                RenderedFrames++;
                AudibleFrames += audible ? 1 : 0;

                if (_deafened)
                {
                    // Still mixed and counted, while nothing audible reaches
                    // the device.
                    Array.Clear(_mix);
                }
                // One mix cycle is FrameSamples * OutputChannels = 1920 floats, one 20 ms stereo
                // frame. Each Render call drains it in whatever chunk size the device asks for.
                _mixLeft = _mix.Length;
            }

            var take = Math.Min(_mixLeft, count - written);
            // The offset into _mix of the first sample not yet handed out. For example, with 1920
            // floats and _mixLeft at 500, copying resumes at 1420.
            var taken = _mix.Length - _mixLeft;
            for (var i = 0; i < take; i++)
            {
                buffer[offset + written + i] = _mix[taken + i];
            }
            _mixLeft -= take;
            written += take;
        }
    }

    private void Append(ReadOnlySpan<float> samples)
    {
        // Grows to at least double the current size, or to exactly what is needed if that is
        // larger. Appends therefore stay amortised even when a device delivers large batches.
        if (_pendingCount + samples.Length > _pending.Length)
        {
            Array.Resize(ref _pending, Math.Max(_pending.Length * 2, _pendingCount + samples.Length));
        }
        samples.CopyTo(_pending.AsSpan(_pendingCount));
        _pendingCount += samples.Length;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;

        // The encoder is released under the same gate Capture holds. A capture already in progress
        // finishes with a live encoder, and later ones see null and return.
        using (_encodeGate.EnterScope())
        {
            _encoder?.Dispose();
            _encoder = null;
            _resampler?.Dispose();
            _resampler = null;
        }
        foreach (var stream in _streams.Values)
        {
            stream.Dispose();
        }
        _streams.Clear();
    }

    /// <summary>
    /// One sender's playout: its own decoder, a bounded jitter buffer, and
    /// loss concealment instead of silence holes.
    /// </summary>
    private sealed class Stream : IDisposable
    {
        /// <summary>
        /// Empty reads covered by concealment before the stream drops back to
        /// buffering.
        /// </summary>
        private const int MaxConcealed = 3;

        private readonly IOpusDecoder _decoder;
        private readonly ConcurrentQueue<float[]> _queue;
        private readonly Lock _gate;
        private readonly int _targetDepth;
        private readonly int _maxDepth;
        private bool _started;
        private bool _disposed;
        private int _missed;

        public Stream(int targetDepth, int maxDepth)
        {
            _targetDepth = targetDepth;
            _maxDepth = maxDepth;
            _decoder = OpusCodecFactory.CreateDecoder(Rate, OutputChannels);
            _queue = new ConcurrentQueue<float[]>();
            _gate = new Lock();
        }

        /// <summary>
        /// Called by the transport's receive loop. Decodes the frame and queues
        /// it; when the queue grows past its ceiling the oldest frames are
        /// dropped.
        /// </summary>
        public void Push(ReadOnlySpan<byte> opus)
        {
            var pcm = new float[FrameSamples * OutputChannels];
            int decoded;
            // The decoder is shared between Push on the receive thread and concealment in Pull on
            // the render thread. Both decode under _gate, and Dispose frees the decoder under the
            // same gate, so neither side decodes after it is gone.
            using (_gate.EnterScope())
            {
                if (_disposed)
                {
                    return;
                }
                try
                {
                    decoded = _decoder.Decode(opus, pcm, FrameSamples);
                }
                catch (Exception ex) when (ex is OpusException or ArgumentException or InvalidOperationException or IndexOutOfRangeException)
                {
                    // A corrupt frame must cost one frame of audio, never the
                    // receive loop.
                    return;
                }
            }
            if (decoded <= 0)
            {
                return;
            }

            if (decoded < FrameSamples)
            {
                // A short decode is trimmed so the mixer only adds real samples. The length stays
                // interleaved stereo, decoded * OutputChannels.
                Array.Resize(ref pcm, decoded * OutputChannels);
            }
            _queue.Enqueue(pcm);

            // Trims from the head, so the newest audio survives and latency stays bounded at
            // _maxDepth frames. The Count check and the dequeue are separate steps, which can
            // leave the bound loose by a frame under contention.
            while (_queue.Count > _maxDepth && _queue.TryDequeue(out _))
            {
            }
        }

        /// <summary>
        /// The next samples for this sender, taken by the render thread.
        /// Playout starts once the target depth of frames has buffered; after a
        /// genuine run dry the stream buffers again.
        /// </summary>
        public float[]? Pull()
        {
            // _started and _missed are touched only by the render thread, so they need no lock.
            // The queue is the only state shared with Push.
            if (!_started)
            {
                if (_queue.Count < _targetDepth)
                {
                    return null;
                }
                _started = true;
                _missed = 0;
            }

            if (_queue.TryDequeue(out var frame))
            {
                _missed = 0;
                return frame;
            }

            // The queue ran dry. A few empty reads are concealed out of the
            // decoder; a longer gap drops back to buffering so the timeline
            // does not drift ever further behind. The counter resets on every
            // decoded frame.
            if (++_missed > MaxConcealed)
            {
                _started = false;
                return null;
            }

            using (_gate.EnterScope())
            {
                if (_disposed)
                {
                    return null;
                }
                try
                {
                    var concealed = new float[FrameSamples * OutputChannels];
                    // An empty packet asks the decoder to conceal a lost frame from its state.
                    // Anything but a full frame is treated as no audio.
                    return _decoder.Decode(ReadOnlySpan<byte>.Empty, concealed, FrameSamples) == FrameSamples
                        ? concealed
                        : null;
                }
                catch (Exception ex) when (ex is OpusException or ArgumentException or InvalidOperationException or IndexOutOfRangeException)
                {
                    return null;
                }
            }
        }

        public void Dispose()
        {
            using (_gate.EnterScope())
            {
                _disposed = true;
                _decoder.Dispose();
            }
        }
    }
}
