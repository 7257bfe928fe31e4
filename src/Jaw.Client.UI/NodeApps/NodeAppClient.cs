using Jaw.Client.UI.Identity;
using Jaw.Client.UI.Messaging;
using Jaw.Client.UI.Network;
using Jaw.Core.Crypto;
using Jaw.Core.NodeApps;

namespace Jaw.Client.UI.NodeApps;

/// <summary>
/// The client side of the node apps protocol. Each node app gets its own device-bound key, kept locally and
/// protected with the device key. This client obtains the app's screen and sends actions taken on it over the
/// existing connection.
///
/// The node may refuse a press because the screen changed under it. In that case the screen is obtained
/// again and returned with an explanation, so the press can be judged against the screen as it is now.
/// </summary>
public sealed class NodeAppClient(NodeConnection connection, IdentityService identity, ILocalStore store, TimeProvider? time = null)
{
    /// <summary>
    /// An injected TimeProvider lets tests fix the timestamp placed on each request.
    /// </summary>
    private readonly TimeProvider _time = time ?? TimeProvider.System;

    public async Task<(Screen? Screen, string? Message)> OpenAsync(PublicKey app)
    {
        ArgumentNullException.ThrowIfNull(app);
        // The key is fetched before the try, but disposal is null-safe, so a missing device (null
        // key) reaches the finally without harm.
        var key = await KeyForAsync(app);
        try
        {
            if (key is null) return (null, "Unlock Jaw first.");
            return await connection.NodeAppRequestAsync(AppRequest.Create(key, app, AppRequestKind.Open, null, _time.GetUtcNow()));
        }
        finally
        {
            key?.Dispose();
        }
    }

    /// <summary>
    /// Take an action on the app's current screen. If the node refuses it because the screen changed, the
    /// screen is obtained again and, when there is one, returned with an explanation in place of the node's
    /// refusal.
    /// </summary>
    public async Task<(Screen? Screen, string? Message)> ActAsync(PublicKey app, ScreenAction action)
    {
        ArgumentNullException.ThrowIfNull(app);
        ArgumentNullException.ThrowIfNull(action);
        var key = await KeyForAsync(app);
        try
        {
            if (key is null) return (null, "Unlock Jaw first.");
            var result = await connection.NodeAppRequestAsync(AppRequest.Create(key, app, AppRequestKind.Act, action, _time.GetUtcNow()));
            if (result.Screen is null && NodeAppMessages.IsScreenChanged(result.Problem))
            {
                // The screen moved before the press: show the screen as it is now, with an explanation.
                var refreshed = await connection.NodeAppRequestAsync(AppRequest.Create(key, app, AppRequestKind.Open, null, _time.GetUtcNow()));
                // The refetched screen replaces the refusal only when there is one; if the refetch
                // brings back no screen, the node's original refusal is returned unchanged.
                if (refreshed.Screen is { } moved)
                    return (moved, "The screen changed just before your press (someone else used it, or the app was updated), so your press wasn't sent. This is how it looks now.");
            }
            return result;
        }
        finally
        {
            key?.Dispose();
        }
    }

    /// <summary>Purpose label for the protected key blobs (distinct from every other use of the unlock key).</summary>
    private const string Purpose = "jaw/nodeapp-keys/v1";

    /// <summary>One key per app per device, generated once and stored protected.</summary>
    public async Task<SigningKeyPair?> KeyForAsync(PublicKey app)
    {
        ArgumentNullException.ThrowIfNull(app);
        if (identity.Device is null) return null; // a node app runs for you, which is for known devices
        using var protector = Protector();
        var name = $"nodeapp-key:{app}";
        var stored = await store.LoadAsync(name);
        // When the stored blob is missing or fails to unprotect, a new key is generated and saved
        // over it, so the node sees a different key for this app from then on.
        if (stored is not null && protector.TryUnprotect(stored, out var exported))
        {
            try { return SigningKeyPair.Import(exported); }
            finally { if (exported is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(exported); }
        }
        var fresh = SigningKeyPair.Generate();
        var bytes = fresh.ExportPrivateKey();
        // The exported private key is wiped even if saving fails; the fresh key pair is still
        // returned in that case.
        try { await store.SaveAsync(name, protector.Protect(bytes)); }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes); }
        return fresh;
    }

    private LocalDataProtector Protector()
    {
        // The exported device key is wiped as soon as the protector is built. Callers must have
        // checked identity.Device for null first, as KeyForAsync does.
        var key = identity.Device!.DeviceKey.ExportPrivateKey();
        try { return new LocalDataProtector(key, Purpose); }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(key); }
    }
}
