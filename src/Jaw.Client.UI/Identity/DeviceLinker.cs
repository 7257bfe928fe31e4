using System.Net.Http.Json;
using Jaw.Client.UI.Messaging;
using Jaw.Client.UI.Network;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using static Jaw.Core.Protocol.ClientMessages;
using Jaw.Core.Records;

namespace Jaw.Client.UI.Identity;

/// <summary>
/// Links a new device to an account you already have. The new device shows a short
/// code; typing it into the old device brings both together: the old device encrypts
/// what the new one needs (<see cref="LinkBundle"/>), the code binds the exchange so
/// the meeting node can only relay it (<see cref="LinkCode"/>), and the new device
/// then finds itself on its user's device list like any other.
/// </summary>
public sealed class DeviceLinker
{
    /// <summary>How long a code stays completable. Short enough that a half-used one
    /// isn't a re-readable secret, long enough to walk across a room.</summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(10);

    /// <summary>
    /// One client shared by every linker that isn't given a LinkHttp. The 30-second timeout caps
    /// each request made through it.
    /// </summary>
    private static HttpClient DefaultHttp { get; } = new() { Timeout = TimeSpan.FromSeconds(30) };

    private readonly IdentityService _identity;
    private readonly NodeConnection _connection;
    private readonly Messenger _messenger;
    private readonly RoomService _rooms;
    private readonly HomeNodeMemory _homeNode;
    private readonly HttpClient _http;

    public DeviceLinker(
        IdentityService identity, NodeConnection connection, Messenger messenger,
        RoomService rooms, HomeNodeMemory homeNode, LinkHttp? http = null)
    {
        _identity = identity;
        _connection = connection;
        _messenger = messenger;
        _rooms = rooms;
        _homeNode = homeNode;
        _http = http?.Client ?? DefaultHttp;
    }

    // New device: create the code ---------------------------------------------

    /// <summary>
    /// Start a link. Generates this device's keys (the old one needs them to build the
    /// bundle) and a code; the caller puts the code on screen while waiting.
    /// </summary>
    /// <returns>The link to keep polling, or a message when the meeting node refused.</returns>
    public async Task<(PendingLink? Link, string? Error)> StartAsync(string nodeAddress, string label)
    {
        // The address is checked before any keys are generated, so a mistyped node costs nothing.
        if (!NodeConnection.TryParseAddress(nodeAddress, out var endpoint))
        {
            return (null, "That doesn't look like a node address.");
        }

        // Every StartAsync makes fresh key pairs, so an abandoned attempt leaves nothing that a
        // later code reuses.
        var deviceKey = SigningKeyPair.Generate();
        var encryption = EncryptionKeyPair.Generate();
        var offer = new LinkOffer(deviceKey.PublicKey, encryption.PublicKey, label.Trim());
        var encoded = offer.Encode();

        // The code commits to the exact bytes, so the meeting node can't swap the keys
        // without the old device noticing.
        var code = new LinkCode(nodeAddress.Trim(), LinkCode.NewLinkId(), LinkOffer.Hash(encoded));
        // The pending link holds both private keys. Each failure path below disposes it before
        // returning.
        var link = new PendingLink(deviceKey, encryption, offer, code, HttpBase(endpoint));

        try
        {
            // These are the same bytes that were hashed into the code. The old device rehashes
            // exactly what the node hands back.
            using var content = new ByteArrayContent(encoded);
            using var response = await _http.PostAsync(
                new Uri(link.Meeting, $"api/link/{code.IdText}/offer"), content);
            if (!response.IsSuccessStatusCode)
            {
                link.Dispose();
                return (null, "That node isn't accepting device links right now.");
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            link.Dispose();
            return (null, "Couldn't reach that node.");
        }

        return (link, null);
    }

    /// <summary>
    /// Ask once whether the old device answered. <c>false</c> means keep waiting.
    /// A bundle that doesn't open under our offered key (a forgery, or a stale one) is
    /// ignored rather than surfaced: another attempt may still succeed.
    /// </summary>
    public async Task<bool> PollAsync(PendingLink link)
    {
        ArgumentNullException.ThrowIfNull(link);
        try
        {
            using var response = await _http.GetAsync(
                new Uri(link.Meeting, $"api/link/{link.Code.IdText}/reply"));
            // Any non-success status, including "nothing posted yet", reads as keep waiting.
            if (!response.IsSuccessStatusCode)
            {
                return false;
            }

            var raw = await response.Content.ReadAsByteArrayAsync();
            // A reply only opens when it was sealed to this link's encryption key and names this
            // device's key. Anything else is dropped so polling can continue.
            if (!LinkBundle.TryOpen(link.Encryption, link.DeviceKey.PublicKey, raw, out var bundle, out _))
            {
                return false;
            }

            // FinishAsync reads this. It stays null until a poll succeeds.
            link.Bundle = bundle;
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>Files the device, copies the account's rooms and conversations, and
    /// remembers the home node, so the new device comes up looking like the old one.</summary>
    public async Task FinishAsync(PendingLink link, string? passphrase)
    {
        ArgumentNullException.ThrowIfNull(link);
        // Calling this before a successful poll throws rather than filing a half-linked device.
        var bundle = link.Bundle ?? throw new InvalidOperationException("The link isn't complete yet.");

        var device = LocalDevice.CreateLinked(
            bundle.User, link.DeviceKey, link.Encryption, bundle.DisplayName);

        // A home endpoint that doesn't parse as an absolute URI is skipped. The link still
        // completes, just without a saved home node. Saved before filing: filing unlocks, and the
        // page then looks for the home node at once.
        if (Uri.TryCreate(bundle.HomeEndpoint, UriKind.Absolute, out var endpoint))
        {
            await _homeNode.SaveAsync(endpoint, bundle.HomeNode, device);
        }
        await _identity.LinkAsync(device, passphrase);

        // After filing: the room import needs to know which account is ours.
        await _rooms.ImportAsync(bundle.Rooms);
        await _messenger.ImportHistoryAsync(bundle.DirectMessages);
    }

    // Old device: answer the code ----------------------------------------------

    /// <summary>Fetch the offer behind a code and confirm it's genuine. No local
    /// changes yet: the caller shows the confirmation screen first.</summary>
    public async Task<(LinkOffer? Offer, string? Error)> FetchOfferAsync(LinkCode code)
    {
        ArgumentNullException.ThrowIfNull(code);
        // The node comes from the code, not from our own connection. It can differ from the home
        // node.
        if (!NodeConnection.TryParseAddress(code.Node, out var endpoint))
        {
            return (null, "The code's node address isn't valid.");
        }

        try
        {
            using var response = await _http.GetAsync(new Uri(HttpBase(endpoint), $"api/link/{code.IdText}/offer"));
            if (!response.IsSuccessStatusCode)
            {
                // Gone usually means expired: codes aren't re-readable forever.
                return (null, "No device is waiting with that code. Codes last 10 minutes; check it and the node.");
            }

            var raw = await response.Content.ReadAsByteArrayAsync();
            // The hash is compared before decoding, so bytes that don't match the code are never
            // parsed. A length difference also fails the comparison.
            if (!LinkOffer.Hash(raw).AsSpan().SequenceEqual(code.OfferHash))
            {
                return (null, "The device keys don't match the code. Don't link: something tampered with them.");
            }

            // Decode may throw FormatException, which the handler below turns into a message.
            return (LinkOffer.Decode(raw), null);
        }
        catch (TorRequiredException ex)
        {
            return (null, ex.Message);
        }
        catch (Exception ex) when (ex is HttpRequestException or FormatException or OperationCanceledException)
        {
            return (null, "Couldn't fetch the new device's keys.");
        }
    }

    /// <summary>
    /// Grant the offered device into the account: add it to the device list (the same
    /// signed list every other device and contact already resolve), then send the new
    /// device everything needed to appear like this one.
    /// </summary>
    /// <returns>A message when anything went wrong; otherwise <c>null</c>.</returns>
    public async Task<string?> ApproveAsync(LinkCode code, LinkOffer offer)
    {
        ArgumentNullException.ThrowIfNull(code);
        ArgumentNullException.ThrowIfNull(offer);

        var device = _identity.Device;
        if (device is null || !device.HasIdentity)
        {
            // The master key lives on the first device. Granting a device into an
            // account happens there, same rule as removing one.
            return "Only your main device (the one with your master key) can link devices.";
        }

        var node = _connection.Node;
        if (node is null)
        {
            return "Only your main device (the one with your master key) can link devices.";
        }

        var saved = await _homeNode.LoadAsync();
        if (saved is null)
        {
            return "Connect to your home node first.";
        }

        var lookup = await _connection.LookupAsync(device.UserId);
        var list = lookup.Lookup?.Devices;
        if (list is null)
        {
            return "Couldn't read your current device list. Try again in a moment.";
        }

        // The offered key is left out so that approving the same code twice neither counts it
        // against the limit nor lists it twice.
        var existing = EncryptionTargets.For(device.UserId, list)
            .Where(d => d.DeviceKey != offer.DeviceKey).ToList();
        // With 3 other devices the new list holds 4. A fourth existing device blocks the link.
        if (existing.Count >= 4)
        {
            return "Your account already has 4 devices. Remove one in Settings → Devices first.";
        }

        var now = DateTimeOffset.UtcNow;

        // Sequence numbers follow the clock in milliseconds, but always move past the
        // current list's.
        var sequence = Math.Max((ulong)now.ToUnixTimeMilliseconds(), (list?.Sequence ?? 0) + 1);
        var certificate = DeviceCertificate.Create(device.Identity, offer.DeviceKey, offer.EncryptionKey, now);
        // The new list is the existing certificates plus one for the offered keys, all under the
        // master identity.
        var newList = DeviceList.Create(
            device.Identity, [.. existing, certificate], sequence, now);

        var user = (await _connection.LookupAsync(device.UserId)).Lookup?.User
            ?? UserRecord.Create(device.Identity, device.DisplayName, [node.Id], sequence, now);

        // The list is published before anything is sent. The new device only gets an answer once
        // it is already on the list.
        var registered = await _connection.RegisterAsync(user, newList);
        if (!registered.Ok)
        {
            return registered.Message;
        }

        // The bundle is signed with this device's key, and its public half travels as Granter.
        var bundle = LinkBundle.Sign(new LinkBundle
        {
            User = device.UserId,
            DeviceList = newList.Encode(),
            Granter = device.DeviceKey.PublicKey,
            HomeEndpoint = saved.Endpoint.ToString(),
            HomeNode = saved.Node,
            DisplayName = device.DisplayName,
            Rooms = _rooms.Export(),
            DirectMessages = _messenger.ExportHistory(),
            SentAt = now.ToUnixTimeMilliseconds(),
        }, device.DeviceKey);

        if (!NodeConnection.TryParseAddress(code.Node, out var endpoint))
        {
            return "The code's node address isn't valid.";
        }

        try
        {
            // The bundle is sealed to the offer's keys, which are the ones the new device opens
            // with in PollAsync.
            using var content = new ByteArrayContent(bundle.Seal(offer));
            using var response = await _http.PutAsync(
                new Uri(HttpBase(endpoint), $"api/link/{code.IdText}/reply"), content);
            return response.IsSuccessStatusCode
                ? null
                : "The meeting node didn't accept the answer (the code may have expired).";
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            return "Couldn't reach the meeting node.";
        }
    }

    /// <summary>
    /// Remove one device from the account. Rooms rotate so the removed device can't
    /// read the conversations the others continue.
    /// </summary>
    public async Task<string?> RemoveDeviceAsync(PublicKey deviceKey)
    {
        ArgumentNullException.ThrowIfNull(deviceKey);
        var device = _identity.Device;
        if (device is null || !device.HasIdentity)
        {
            return "Only your main device (the one with your master key) can remove devices.";
        }

        // Removing the device in use is refused here, before any lookup.
        if (deviceKey == device.DeviceKey.PublicKey)
        {
            return "This is the device you're using.";
        }

        var lookup = await _connection.LookupAsync(device.UserId);
        var current = lookup.Lookup?.Devices;
        var user = lookup.Lookup?.User;
        if (current is null || user is null)
        {
            return "Couldn't read your device list from your home node.";
        }

        var now = DateTimeOffset.UtcNow;
        // A key that isn't listed leaves the device set unchanged. It still re-registers with a
        // higher sequence and rotates every room.
        var remaining = EncryptionTargets.For(device.UserId, current)
            .Where(d => d.DeviceKey != deviceKey).ToList();
        var certificate = DeviceList.Create(
            device.Identity, remaining, Math.Max((ulong)now.ToUnixTimeMilliseconds(), current.Sequence + 1), now);

        var registered = await _connection.RegisterAsync(user, certificate);
        if (!registered.Ok)
        {
            return registered.Message;
        }

        // Rooms rotate only after the shorter list is registered. A failed registration returns
        // before any rotation.
        await _rooms.RotateAllAsync();
        return null;
    }

    // ---

    private static Uri HttpBase(Uri endpoint) =>
        new UriBuilder(endpoint)
        {
            Scheme = endpoint.Scheme == "wss" ? "https" : "http",
            Path = "/",
            Port = endpoint.Port,
        }.Uri;
}
