/*
 * Stores a bot's key vault, local items and a generated passphrase as files that only the owning
 * user can read, and carries its call audio as encrypted frames. Each write goes through
 * OwnerOnly, which fills a uniquely named temporary file and hands it to MoveAsync.
 * BotVoiceTransport is used in order: StartAsync builds a connection and an offer, AcceptAsync
 * connects with the host's answer and starts a receive loop, Send and the key methods work while
 * connected, and StopAsync tears the connection down.
 */
using Jaw.Client.UI;
using Jaw.Client.UI.Calls;
using Jaw.Client.UI.Identity;
using Jaw.Client.UI.Messaging;
using Jaw.Core;
using Jaw.Core.Crypto;
using Jaw.Core.Voice;
using Jaw.Media;
using Jaw.Tor;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;

namespace Jaw.Bots;

static partial class OwnerOnly
{
    /// <summary>
    /// On Unix a newly created directory gets owner-only read, write and search permissions; on
    /// Windows it gets default permissions.
    /// </summary>
    public static void EnsureDirectory(string path)
    {
        if (OperatingSystem.IsWindows()) Directory.CreateDirectory(path);
        else Directory.CreateDirectory(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    public static async Task WriteAsync(string path, byte[] data)
    {
        // The GUID suffix gives each write its own temporary file, so concurrent writes to one
        // path never share it.
        string temporary = $"{path}.{Guid.NewGuid():N}.tmp";
        FileStreamOptions options = new()
        {
            Mode = FileMode.Create, Access = FileAccess.Write, Share = FileShare.None
        };
        // The owner-only create mode is set only off Windows.
        if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        try
        {
            await using (FileStream file = new(temporary, options))
                await file.WriteAsync(data).ConfigureAwait(false);
            // After a successful move the temporary file is gone and the delete in finally finds
            // nothing. If the write or the move fails, that delete removes the leftover file.
            await MoveAsync(temporary, path).ConfigureAwait(false);
        }
        finally { File.Delete(temporary); }
    }
}

sealed class FileKeyStore(string path) : IKeyStore
{
    /// <summary>
    /// Returns null when no vault has been saved yet.
    /// </summary>
    public async ValueTask<byte[]?> LoadAsync() => File.Exists(path)
        ? await File.ReadAllBytesAsync(path).ConfigureAwait(false) : null;
    public async ValueTask SaveAsync(byte[] vault) => await OwnerOnly.WriteAsync(path, vault).ConfigureAwait(false);
    public ValueTask DeleteAsync()
    {
        File.Delete(path);
        return ValueTask.CompletedTask;
    }
    public ValueTask<bool> RequestPersistenceAsync() => ValueTask.FromResult(true);
}

sealed class FileLocalStore(string directory) : ILocalStore
{
    /// <summary>
    /// 64 MiB is 67,108,864 bytes. Larger items are refused on save and read back as null.
    /// </summary>
    public const int MaxItemBytes = 64 * 1024 * 1024;
    /// <summary>
    /// One gate serializes every load, save and delete in this store, whatever the key.
    /// </summary>
    readonly SemaphoreSlim _gate = new(1, 1);

    public async ValueTask<byte[]?> LoadAsync(string key)
    {
        string path = PathFor(key);
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // A missing file, or one over the limit, reads as null rather than throwing.
            return File.Exists(path) && new FileInfo(path).Length <= MaxItemBytes
                ? await File.ReadAllBytesAsync(path).ConfigureAwait(false) : null;
        }
        finally { _gate.Release(); }
    }

    public async ValueTask SaveAsync(string key, byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        if (data.Length > MaxItemBytes) throw new ArgumentException("Item too large.", nameof(data));
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // The folder is created only on the first save, so loads and deletes before then
            // simply find no file.
            OwnerOnly.EnsureDirectory(directory);
            await OwnerOnly.WriteAsync(PathFor(key), data).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    public async ValueTask DeleteAsync(string key)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        // As the Windows store: a key never saved, even before the folder exists, is nothing to delete.
        try { if (File.Exists(PathFor(key))) File.Delete(PathFor(key)); }
        finally { _gate.Release(); }
    }

    public void Dispose() => _gate.Dispose();
    /// <summary>
    /// Keys become unpadded base64url file names, so any key is a legal name and distinct keys give
    /// distinct files. For example, key "a" is UTF-8 byte 0x61, base64 "YQ==", file "YQ.bin".
    /// </summary>
    string PathFor(string key) => Path.Combine(directory,
        Convert.ToBase64String(Encoding.UTF8.GetBytes(key)).TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".bin");
}

static class GeneratedPassphrase
{
    public static async Task<string> LoadOrCreateAsync(string path)
    {
        // An existing file is reused, with surrounding whitespace trimmed.
        if (File.Exists(path)) return (await File.ReadAllTextAsync(path).ConfigureAwait(false)).Trim();
        // 32 random bytes give a 44-character base64 passphrase, which is written with owner-only
        // permissions before it is returned.
        string passphrase = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        await OwnerOnly.WriteAsync(path, Encoding.UTF8.GetBytes(passphrase)).ConfigureAwait(false);
        return passphrase;
    }
}

/// <summary>
/// _gate guards the connection, the sender and the receiver, which the send path, the receive loop
/// and the control calls all share.
/// </summary>
sealed class BotVoiceTransport : IVoiceTransport
{
    readonly Lock _gate = new();
    CallConnection? _connection;
    SFrameSender? _sender;
    readonly SFrameReceiver _receiver = new();
    Action<string>? _state;
    bool _muted;
    Func<string, CancellationToken, Task<WebSocket>>? _openMediaSocket;
    WebSocketDatagramPath? _path;

    /// Decrypted voice frames received, with the key id of their sender.
    public Action<ulong, byte[]>? Heard { get; set; }

    /// <summary>
    /// The bot carries call media itself over a websocket.
    /// </summary>
    public bool SupportsMediaSocket => true;
    public void UseMediaSocket(Func<string, CancellationToken, Task<WebSocket>>? open) => _openMediaSocket = open;

    public ValueTask<VoiceStart> StartAsync(ulong localKeyId, byte[] localKey,
        Action<string> stateChanged)
    {
        // The datagram path exists only when a socket opener was supplied; otherwise the
        // connection is built with null.
        _path = _openMediaSocket is null ? null : new WebSocketDatagramPath();
        CallConnection connection = new(_path);
        CallConnection? previous;
        lock (_gate)
        {
            previous = _connection;
            _connection = connection;
            _sender?.Dispose();
            _sender = new SFrameSender(localKeyId, localKey);
            _state = stateChanged;
            _muted = false;
        }
        // The replaced connection is disposed without being awaited, outside the lock, so a new
        // call does not wait for the old one to close.
        if (previous is not null) _ = previous.DisposeAsync().AsTask();
        return ValueTask.FromResult(new VoiceStart(connection.Offer()));
    }

    public async ValueTask AcceptAsync(string answerSdp)
    {
        // AcceptAsync is valid only after StartAsync.
        CallConnection connection = _connection ?? throw new InvalidOperationException("No call is starting.");
        try
        {
            if (_path is not null && _openMediaSocket is not null)
            {
                // The host's ufrag in the answer is the participant id used to open the media
                // socket. The socket is attached before ConnectAsync runs.
                string participant = CallConnection.HostUfragOf(answerSdp)
                    ?? throw new IOException("The host's answer has no participant id.");
                using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(90));
                _path.Attach(await _openMediaSocket(participant, timeout.Token).ConfigureAwait(false));
            }
            await connection.ConnectAsync(answerSdp).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or WebSocketException
            or OperationCanceledException or HttpRequestException)
        {
            // IO, websocket, cancellation and HTTP failures are reported as "failed" and are not
            // thrown. Any other exception reaches the caller with no state change.
            _state?.Invoke("failed");
            return;
        }
        _state?.Invoke("connected");
        // The receive loop is not awaited and runs until the connection's packet stream ends.
        _ = ReceiveAsync(connection);
    }

    public ValueTask AddKeyAsync(ulong keyId, byte[] key)
    {
        lock (_gate) _receiver.AddKey(keyId, key);
        return ValueTask.CompletedTask;
    }
    public ValueTask SetSenderKeyAsync(ulong keyId, byte[] key)
    {
        lock (_gate)
        {
            _sender?.Dispose();
            _sender = new SFrameSender(keyId, key);
        }
        return ValueTask.CompletedTask;
    }
    public ValueTask RemoveKeyAsync(ulong keyId)
    {
        lock (_gate) _receiver.RemoveKey(keyId);
        return ValueTask.CompletedTask;
    }
    public ValueTask SetMutedAsync(bool muted)
    {
        // Only Send reads this, so muting drops outgoing frames while incoming ones are still
        // delivered.
        _muted = muted;
        return ValueTask.CompletedTask;
    }

    public ValueTask SetDeafenedAsync(bool deafened) => ValueTask.CompletedTask;

    /// <summary>True when a datagram was actually sent.</summary>
    public bool Send(ReadOnlySpan<byte> opusFrame)
    {
        byte[] packet;
        CallConnection? connection;
        lock (_gate)
        {
            connection = _connection;
            // A false result means the frame was dropped because the call is muted, has no sender
            // key, has no connection or is not yet connected.
            if (_muted || _sender is null || connection is null || !connection.Connected) return false;
            packet = _sender.Encrypt(opusFrame);
        }
        // Encryption happens under the lock so it cannot interleave with a key swap, but the
        // datagram is sent outside the lock.
        connection.Send(packet);
        return true;
    }

    async Task ReceiveAsync(CallConnection connection)
    {
        try
        {
            // Disposing the connection while this loop reads ends the loop quietly through
            // ObjectDisposedException.
            await foreach (CallPacket packet in connection.Received.ReadAllAsync().ConfigureAwait(false))
            {
                ulong sender = 0;
                byte[]? opusFrame;
                // The header is decoded only to learn the sender's key id. Payloads with an
                // unreadable header, or that Decrypt returns as null, are dropped.
                using (_gate.EnterScope())
                    opusFrame = SFrame.TryDecodeHeader(packet.Payload, out sender, out _, out _)
                        ? _receiver.Decrypt(packet.Payload, ReadOnlySpan<byte>.Empty) : null;
                if (opusFrame is not null) Heard?.Invoke(sender, opusFrame);
            }
        }
        catch (ObjectDisposedException) { }
    }

    public async ValueTask StopAsync()
    {
        CallConnection? connection;
        using (_gate.EnterScope())
        {
            connection = _connection;
            _connection = null;
            _sender?.Dispose();
            _sender = null;
            _receiver.Dispose();
        }
        // The connection is disposed, and awaited, only after the lock is released.
        if (connection is not null) await connection.DisposeAsync().ConfigureAwait(false);
    }

    public ValueTask RingAsync(bool ringing) => ValueTask.CompletedTask;

    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
        using (_gate.EnterScope()) _receiver.Dispose();
    }
}
