using System.Net.WebSockets;

namespace Jaw.Client.UI.Calls;

/// <summary>
/// Carries a call's audio for <see cref="CallService"/>: the host's engine (the desktop app's native
/// transport, a bot's own) opens the devices, offers SDP to the call host and encrypts with the
/// call's keys.
/// </summary>
public interface IVoiceTransport
{
    /// <summary>Whether the media can go over a websocket the caller opens (calls through Tor).</summary>
    bool SupportsMediaSocket { get; }

    /// <summary>Opens the media socket for a participant id; null sends the media by plain UDP.</summary>
    void UseMediaSocket(Func<string, CancellationToken, Task<WebSocket>>? open);

    /// <summary>Opens the devices and makes the offer, sending with this key.</summary>
    ValueTask<VoiceStart> StartAsync(ulong localKeyId, byte[] localKey, Action<string> stateChanged);

    /// <summary>Connects with the host's answer.</summary>
    ValueTask AcceptAsync(string answerSdp);

    ValueTask AddKeyAsync(ulong keyId, byte[] key);
    ValueTask SetSenderKeyAsync(ulong keyId, byte[] key);
    ValueTask RemoveKeyAsync(ulong keyId);
    ValueTask SetMutedAsync(bool muted);
    ValueTask SetDeafenedAsync(bool deafened);
    ValueTask StopAsync();

    /// <summary>Starts or stops the ringtone.</summary>
    ValueTask RingAsync(bool ringing);
}

/// <summary>What starting the transport gave: the offer, or why there is none.</summary>
public sealed record VoiceStart(string? OfferSdp, string? Problem = null);
