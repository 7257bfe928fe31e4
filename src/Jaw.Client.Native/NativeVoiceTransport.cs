using System.Diagnostics;
using System.Globalization;
using System.Net.WebSockets;
using Jaw.Client.UI.Calls;
using Jaw.Core.Voice;
using Jaw.Media;

namespace Jaw.Client.Native;

/// <summary>
/// Voice for the native client: the microphone and the speakers, encoded and encrypted with the call's keys.
/// Encryption and decryption run on different threads (the capture loop and the receive loop), so every use
/// of the sender and the receiver holds a small lock.
///
/// Frames encrypted with a key this participant does not have, or frames that do not decrypt, are dropped,
/// and counted for the log.
/// </summary>
public sealed class NativeVoiceTransport : IVoiceTransport
{
    private readonly Func<ICallAudioDevices> devices;
    private readonly IRingtone ringtone;
    private readonly Lock _gate = new();
    private readonly SFrameReceiver _receiver = new();
    private CallConnection? _connection;
    private CallAudioEngine? _engine;
    private ICallAudioDevices? _devices;
    private SFrameSender? _sender;
    private Action<string>? _state;
    private IDisposable? _ringing;

    private long _received, _decrypted, _unknownKey, _sent, _keysAdded;
    private ulong _lastUnknownKid;

    // Where the media socket comes from when one is used; absent, the call goes by plain UDP
    private Func<string, CancellationToken, Task<WebSocket>>? _openMediaSocket;

    // The media socket's path for the current call; null when the call goes by plain UDP
    private WebSocketDatagramPath? _path;

    public Action<string>? Diagnostics { get; init; }

    public bool SupportsMediaSocket => true;

    public NativeVoiceTransport(Func<ICallAudioDevices> devices, IRingtone ringtone)
    {
        this.devices = devices;
        this.ringtone = ringtone;
    }

    /// <summary>Open the media socket with this from now on; left unset, a call goes by plain UDP.</summary>
    public void UseMediaSocket(Func<string, CancellationToken, Task<WebSocket>>? open)
    {
        _openMediaSocket = open;
    }

    /// <summary>
    /// Open the devices and build what we send with.
    /// </summary>
    public async ValueTask<VoiceStart> StartAsync(ulong localKeyId, byte[] localKey, Action<string> stateChanged)
    {
        ArgumentNullException.ThrowIfNull(localKey);
        ArgumentNullException.ThrowIfNull(stateChanged);

        // A previous call that was never stopped still holds the microphone and the speakers; close it first
        await CloseMediaAsync().ConfigureAwait(false);

        // The path the media will go on; null when it goes by plain UDP instead
        WebSocketDatagramPath? path = _openMediaSocket is null ? null : new(null);
        _path = path;
        var engine = new CallAudioEngine(slowPath: path is not null);
        ICallAudioDevices? device = null;
        string? problem;
        try
        {
            device = devices();
            problem = await device.StartAsync(new CapturedAudio(engine.Capture), new RenderAudio(engine.Render)).ConfigureAwait(false);
        }
        catch (Exception error) when (error is InvalidOperationException or NotSupportedException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
        {
            problem = "The microphone or speakers couldn't be opened.";
        }
        // On failure everything built so far is released here and nothing is stored, so the
        // transport stays as empty as CloseMediaAsync left it.
        if (problem is not null)
        {
            device?.Dispose();
            engine.Dispose();
            if (path is not null)
                await path.DisposeAsync().ConfigureAwait(false);
            return new(null, problem);
        }

        var connection = new CallConnection(path);
        using (_gate.EnterScope())
        {
            _connection = connection;
            _engine = engine;
            _devices = device;
            // Replacing the sender disposes the one it displaces, so a key set between calls is
            // not left undisposed.
            _sender?.Dispose();
            _sender = new SFrameSender(localKeyId, localKey);
            _state = stateChanged;
        }
        // The handler is attached only after the fields are published; Send checks them and drops
        // frames until the connection reports Connected.
        engine.FrameCaptured = frame => Send(connection, frame);
        return new(connection.Offer(), null);
    }

    /// <summary>Connect to the host with its answer: over the media socket when one is used, then the
    /// connection itself. A failure is reported as the "failed" state.</summary>
    public async ValueTask AcceptAsync(string answerSdp)
    {
        CallConnection? connection = _connection
            ?? throw new InvalidOperationException("No call is starting.");
        long begun = Stopwatch.GetTimestamp();
        Diagnostics?.Invoke(_path is null
            ? "call: connecting to the host over UDP"
            : "call: connecting to the host through /ws/voice");

        try
        {
            // The socket opens only after the answer arrives, because its service name is the
            // host's participant id taken from the answer.
            if (_path is { } path && _openMediaSocket is { } open)
            {
                // The socket gets ninety seconds to open before the call gives up
                string service = CallConnection.HostUfragOf(answerSdp)
                    ?? throw new IOException("The host's answer has no participant id.");
                using var attempt = new CancellationTokenSource(TimeSpan.FromSeconds(90));
                // The timeout covers only the socket opening; ConnectAsync below is not bound by
                // it.
                path.Attach(await open(service, attempt.Token).ConfigureAwait(false));
            }
            await connection.ConnectAsync(answerSdp).ConfigureAwait(false);
        }
        catch (Exception error) when (error is IOException or System.Net.WebSockets.WebSocketException or OperationCanceledException or System.Net.Http.HttpRequestException)
        {
            Diagnostics?.Invoke(string.Create(CultureInfo.InvariantCulture, $"call: connecting failed after {Stopwatch.GetElapsedTime(begun).TotalSeconds:0.0} s: {error.GetType().Name}: {error.Message}"));
            _state?.Invoke("failed");
            return;
        }

        Diagnostics?.Invoke(string.Create(CultureInfo.InvariantCulture, $"call: connected in {Stopwatch.GetElapsedTime(begun).TotalSeconds:0.0} s"));
        _state?.Invoke("connected");
        // Both loops run unawaited. Each ends when the connection closes or another call takes its
        // place.
        _ = ReceiveAsync(connection);
        if (Diagnostics is not null)
            _ = ReportAsync(connection);
    }

    public ValueTask AddKeyAsync(ulong keyId, byte[] key)
    {
        using (_gate.EnterScope())
            _receiver.AddKey(keyId, key);
        Interlocked.Increment(ref _keysAdded);
        return ValueTask.CompletedTask;
    }

    /// <summary>Start encrypting with this key (IVoiceTransport.SetSenderKeyAsync).</summary>
    public ValueTask SetSenderKeyAsync(ulong keyId, byte[] key)
    {
        using (_gate.EnterScope())
        {
            _sender?.Dispose();
            _sender = new SFrameSender(keyId, key);
        }
        return ValueTask.CompletedTask;
    }

    public ValueTask RemoveKeyAsync(ulong keyId)
    {
        using (_gate.EnterScope()) _receiver.RemoveKey(keyId);
        return ValueTask.CompletedTask;
    }

    public ValueTask SetMutedAsync(bool muted)
    {
        if (_engine is { } engine) engine.Muted = muted;
        return ValueTask.CompletedTask;
    }

    public ValueTask SetDeafenedAsync(bool deafened)
    {
        if (_engine is { } engine) engine.Deafened = deafened;
        return ValueTask.CompletedTask;
    }

    public async ValueTask StopAsync()
    {
        if (_connection is not null) Diagnostics?.Invoke("call: ended (media closed)");
        await CloseMediaAsync().ConfigureAwait(false);
        // The receiver's keys are dropped only on stop, not in CloseMediaAsync, so keys added
        // before a call starts survive StartAsync.
        using (_gate.EnterScope()) _receiver.Dispose();
        // A restarted call counts from zero again
        Interlocked.Exchange(ref _received, 0);
        Interlocked.Exchange(ref _decrypted, 0);
        Interlocked.Exchange(ref _sent, 0);
        Interlocked.Exchange(ref _keysAdded, 0);
        // _unknownKey is only written under the lock and is not interlocked, unlike the other
        // counters.
        _unknownKey = 0;
    }

    /// <summary>Start or stop the ringtone (IVoiceTransport.RingAsync).</summary>
    public ValueTask RingAsync(bool ringing)
    {
        using (_gate.EnterScope())
        {
            if (ringing)
            {
                // A second start while already ringing keeps the first ringtone rather than
                // stacking another.
                _ringing ??= ringtone.Start();
                return ValueTask.CompletedTask;
            }
            _ringing?.Dispose();
            _ringing = null;
        }
        return ValueTask.CompletedTask;
    }

    private async ValueTask CloseMediaAsync()
    {
        CallConnection? drop;
        CallAudioEngine? audio;
        ICallAudioDevices? open;
        using (_gate.EnterScope())
        {
            // Everything is taken out under the lock and released outside it, so a slow device or
            // connection close never blocks the capture or receive loops waiting on the lock.
            drop = _connection;
            audio = _engine;
            open = _devices;
            _connection = null;
            _engine = null;
            _devices = null;
            _sender?.Dispose();
            _sender = null;
        }
        // Stop the callbacks into the engine before it goes, then the places they come from
        open?.Dispose();
        if (audio is not null)
        {
            // Clearing the handler before disposal keeps a capture already in progress from
            // reaching Send with a dead engine.
            audio.FrameCaptured = null;
            audio.Dispose();
        }
        if (drop is not null)
            await drop.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// The microphone's frames, encrypted and sent; the lock keeps the sender consistent across the capture
    /// loop and the teardown.
    /// </summary>
    private void Send(CallConnection connection, byte[] opusFrame)
    {
        byte[] protectedFrame;
        using (_gate.EnterScope())
        {
            // Once the call has stopped the sender must not be touched again, and an old capture handler must not
            // write into a new call's connection
            if (_sender is null || connection != _connection || !connection.Connected) return;
            protectedFrame = _sender.Encrypt(opusFrame, default);
        }
        connection.Send(protectedFrame, marker: false);
        Interlocked.Increment(ref _sent);
    }

    /// <summary>
    /// The host's frames: decrypt and play, for as long as this connection is the current one.
    /// </summary>
    private async Task ReceiveAsync(CallConnection connection)
    {
        try
        {
            await foreach (CallPacket packet in connection.Received.ReadAllAsync().ConfigureAwait(false))
            {
                CallAudioEngine? engine;
                byte[]? opus;
                using (_gate.EnterScope())
                {
                    // A newer call replaced this one; leave without touching its receiver or
                    // engine, and without reporting "closed".
                    if (connection != _connection) return;
                    engine = _engine;
                    // Decryption runs under the same lock as AddKeyAsync and RemoveKeyAsync, so a
                    // key cannot change halfway through a frame. A null result counts as received
                    // but not decrypted.
                    opus = _receiver.Decrypt(packet.Payload, default);
                    // For the log: which key this frame wanted and whether we had it
                    if (opus is null && SFrame.TryDecodeHeader(packet.Payload, out ulong frameKeyId, out _, out _)
                        && !_receiver.Knows(frameKeyId))
                    {
                        _lastUnknownKid = frameKeyId;
                        _unknownKey++;
                    }
                }
                Interlocked.Increment(ref _received);
                if (opus is not null)
                    Interlocked.Increment(ref _decrypted);
                if (opus is not null && engine is not null)
                    engine.Play(packet.Ssrc, opus);
            }
        }
        catch (ObjectDisposedException) { }
        catch (Exception error) when (Diagnostics is not null) { Diagnostics("call: receiving stopped: " + error.GetType().FullName + ": " + error.Message); throw; }
        // Only the connection that is still current reports "closed"; a loop ended by stopping or
        // replacing the call stays silent, so a newer call's state is not overwritten.
        if (connection == _connection) _state?.Invoke("closed");
    }

    /// <summary>Whether the receiver holds this key. Holds the same lock as the receiving loop.</summary>
    internal bool KnowsKey(ulong keyId)
    {
        using (_gate.EnterScope()) return _receiver.Knows(keyId);
    }

    private async Task ReportAsync(CallConnection connection)
    {
        using var ticker = new PeriodicTimer(TimeSpan.FromSeconds(5));
        // The check for the current connection runs after each five-second tick, so a replaced
        // call can log once more before the loop ends.
        while (await ticker.WaitForNextTickAsync().ConfigureAwait(false) && connection == _connection)
        {
            // The counters are read without the lock, so one report can mix values from slightly
            // different moments.
            CallAudioEngine? engine = _engine;
            Diagnostics?.Invoke(string.Create(CultureInfo.InvariantCulture, $"call: received {Interlocked.Read(in _received)}, decrypted {Interlocked.Read(in _decrypted)}, unknown key {_unknownKey} (last kid {_lastUnknownKid}), keys added {Interlocked.Read(in _keysAdded)}, sent {Interlocked.Read(in _sent)},"
                + $" senders {engine?.StreamCount ?? 0}, frames played {engine?.RenderedFrames ?? 0}, audible {engine?.AudibleFrames ?? 0}")
                + ((engine?.Muted ?? false) ? ", muted" : "") + ((engine?.Deafened ?? false) ? ", deafened" : "") + (_devices?.Status is { } st ? "; " + st : ""));
        }
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
        // The ringtone is stopped separately because StopAsync leaves it alone.
        await RingAsync(false).ConfigureAwait(false);
    }
}
