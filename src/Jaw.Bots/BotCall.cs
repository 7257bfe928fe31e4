using Jaw.Client.UI.Calls;
using Jaw.Core.Identity;
using Jaw.Core.Objects;
using System.Threading.Channels;

namespace Jaw.Bots;

// A call a bot is on. The peer's audio arrives as `VoiceFrame`s on the reader, and `Send` pushes one
// frame if its sending allowance allows.
public sealed class BotCall
{
    // How many incoming frames to buffer before the oldest go: a few seconds of audio is plenty, and
    // dropping the stale ones keeps a briefly stuck bot from talking about things that were said
    // three seconds ago.
    public const int MaxQueuedFrames = 500;

    private readonly CallService _calls;
    private readonly BotVoiceTransport _transport;
    private readonly Channel<VoiceFrame> _frames = Channel.CreateBounded<VoiceFrame>(
        new BoundedChannelOptions(MaxQueuedFrames) { FullMode = BoundedChannelFullMode.DropOldest });
    /// <summary>
    /// RunContinuationsAsynchronously keeps an awaiter's continuation off the thread that completes
    /// the call, so `End` or `MarkConnected` never runs a handler's code inline.
    /// </summary>
    private readonly TaskCompletionSource _connected = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource<string> _ended = new(TaskCreationOptions.RunContinuationsAsynchronously);

    internal BotCall(CallService calls, BotVoiceTransport transport, UserId? peer, SealedObjectId? room,
        string channel)
    {
        _calls = calls;
        _transport = transport;
        Peer = peer;
        Room = room;
        ChannelId = channel;
    }

    // One of the two is set: a direct call names the person, a room call names the room and its
    // channel for audio.
    public UserId? Peer { get; }
    public SealedObjectId? Room { get; }
    public string ChannelId { get; }
    /// <summary>
    /// In a room the roster can list a user more than once, so it's deduplicated, and the entry
    /// equal to `_calls.Peer` is left out. A direct call yields just the peer, or nothing when
    /// there is none.
    /// </summary>
    public IReadOnlyList<UserId> Participants => Room != null
        ? _calls.Roster.Select(e => e.User).Distinct().Where(u => u != _calls.Peer).ToList()
        : Peer == null ? [] : [Peer];

    // Whether this bot may speak on the call.
    public bool CanSpeak => _calls.CanSpeak;

    // The peer's voice, or everyone's, in a room. Reading it ends cleanly when the call does; the
    // task below says why.
    public ChannelReader<VoiceFrame> Frames => _frames.Reader;

    /// <summary>
    /// Completes with the note passed to `End`, which can be null. It never faults.
    /// </summary>
    public Task<string?> Ended => _ended.Task;
    public bool IsEnded => _ended.Task.IsCompleted;

    // Sends one Opus frame, if this direction's sending allowance allows for it. It doesn't wait, or
    // block, if it does not: it returns false and the frame is dropped, because a frame that has to
    // wait would make the audio arrive late, which is worse than it dropping.
    public bool Send(ReadOnlySpan<byte> opusFrame) => !IsEnded && _transport.Send(opusFrame);

    /// <summary>
    /// Once the call has ended there's nothing to hang up, so no request goes out.
    /// </summary>
    public Task HangUpAsync() => IsEnded ? Task.CompletedTask : _calls.HangUpAsync();

    internal Task Connected => _connected.Task;

    internal void MarkConnected() => _connected.TrySetResult();

    /// <summary>
    /// TryWrite on a DropOldest bounded channel always accepts the frame while the writer is open:
    /// at 500 queued, the oldest is discarded to make room. After `End` it returns false and the
    /// frame is lost.
    /// </summary>
    internal void Deliver(VoiceFrame frame) => _frames.Writer.TryWrite(frame);

    /// <summary>
    /// Safe to call more than once: each step is a Try, so only the first note counts.
    /// </summary>
    internal void End(string? note)
    {
        // Faults `Connected` only if it hadn't already succeeded, so anyone still waiting to
        // connect gets an error instead of hanging.
        _connected.TrySetException(new BotException(note ?? "The call ended."));
        // Reading the exception marks it observed, so an unawaited `Connected` doesn't raise an
        // unobserved-task exception later.
        _ = _connected.Task.Exception;
        // Completing with no error lets readers drain what's queued and then finish normally.
        _frames.Writer.TryComplete(null);
        _ended.TrySetResult(note);
    }
}
