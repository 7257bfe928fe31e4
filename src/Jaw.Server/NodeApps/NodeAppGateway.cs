using System.Text;
using Jaw.Core.Crypto;
using Jaw.Core.Forwarding;
using Jaw.Core.Naming;
using Jaw.Core.NodeApps;
using Jaw.Server.Forwarding;
using Jaw.Server.Naming;
using Jaw.Server.Peers;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Jaw.Server.NodeApps;

/// <summary>
/// The anonymous door to this node's own apps (SPEC section 17.11). A request a forwarder carried here arrives as an
/// <see cref="AppDelivery"/> sealed to the app's key: the gateway opens it with the app's key from the
/// <see cref="NodeAppStore"/>, runs it through the <see cref="NodeAppClientHandler"/> (the same instance clients of
/// this node reach) and seals the answer, the screen signed by the app, to the requester's reply key; the
/// <see cref="ForwarderEngine"/> relays it back. The listed apps are advertised with this node as their forwarder,
/// again whenever the listing changes and every <see cref="RepublishEvery"/>, and an app listed under an AppID claims
/// it in the AppID family.
/// </summary>
public sealed partial class NodeAppGateway(
    NodeAppStore store, NodeAppClientHandler handler, ForwarderEngine engine, ForwarderIdentity forwarder,
    LocalNode local, NodeAppAdvertGossip adverts, AppIdNames appIds, HandleOptions handles, PeerManager peers,
    TimeProvider time, ILogger<NodeAppGateway> logger) : BackgroundService
{
    /// <summary>How often the listed apps' adverts are signed again; well inside <see cref="NodeAppAdvert.Lifetime"/>.</summary>
    public static readonly TimeSpan RepublishEvery = TimeSpan.FromDays(1);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        engine.UseLocalApps(app => store.Get(app) is not null, (delivery, replyKey) => AnswerAsync(delivery, replyKey, stoppingToken));
        using var changed = new SemaphoreSlim(0);
        void OnChanged() => changed.Release();
        store.ListingChanged += OnChanged;
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                await PublishAsync(stoppingToken);
                await changed.WaitAsync(RepublishEvery, stoppingToken);
                // One round covers every change that came meanwhile.
                while (changed.CurrentCount > 0) await changed.WaitAsync(stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Stopping.
        }
        finally
        {
            store.ListingChanged -= OnChanged;
        }
    }

    /// <summary>The sealed answer to a delivery for one of this node's apps; null when the app's keys are gone.</summary>
    public async Task<byte[]?> AnswerAsync(AppDelivery delivery, byte[] replyKey, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(delivery);
        if (store.OpenKeys(delivery.App) is not var (signing, encryption))
            return null;
        using (signing)
        using (encryption)
        {
            List<byte[]> parts;
            if (delivery.Open(encryption) is not { } request)
                parts = [Encoding.UTF8.GetBytes("That request couldn't be opened.")];
            else
            {
                try
                {
                    var (screen, failure) = await handler.RunAsync(request, cancellationToken);
                    // A screen goes back signed by the app, so no node on the way can pass off its own.
                    parts = screen is not null
                        ? [screen, AppScreenSignature.Sign(signing, request.RequestId, screen)]
                        : [Encoding.UTF8.GetBytes(failure!)];
                }
                catch (FormatException e)
                {
                    parts = [Encoding.UTF8.GetBytes(e.Message)];
                }
            }
            return ForwardReply.Seal(replyKey, ForwardReply.Content(ForwardKind.App, parts));
        }
    }

    /// <summary>Signs and publishes an advert for every listed app, claiming its AppID first where it has one.</summary>
    private async Task PublishAsync(CancellationToken cancellationToken)
    {
        // An advert names this node as the forwarder that reaches the app: without forwarder keys nobody could.
        if (!forwarder.Enabled)
            return;
        var signed = new List<NodeAppAdvert>();
        foreach (var app in store.All.Where(a => store.IsListed(a.Id)))
        {
            if (store.OpenKeys(app.Id) is not var (signing, encryption))
                continue;
            using (signing)
            using (encryption)
            {
                var appId = store.AppIdOf(app.Id) ?? "";
                try
                {
                    if (appId.Length > 0)
                        await ClaimAsync(app.Id, signing, appId, cancellationToken);
                    var modes = app.Manifest.Modes.Aggregate(AppModes.None, (all, mode) => all | mode switch
                    {
                        SessionMode.Room => AppModes.Room,
                        SessionMode.RoomPseudonyms => AppModes.RoomPseudonyms,
                        _ => AppModes.Individual,
                    });
                    var now = time.GetUtcNow();
                    signed.Add(NodeAppAdvert.Create(signing, app.Manifest.Name, app.Manifest.Description, modes,
                        encryption.PublicKey, local.Identity.Id, (ulong)now.ToUnixTimeMilliseconds(), now, appId));
                }
                catch (ArgumentException e)
                {
                    LogNotAdvertised(app.Id, e.Message);
                }
            }
        }
        if (signed.Count > 0)
            adverts.Publish(signed, peers);
    }

    /// <summary>Submits the app's claim on its AppID, making (and keeping) one when it has none for that name.</summary>
    private async Task ClaimAsync(PublicKey app, SigningKeyPair signing, string appId, CancellationToken cancellationToken)
    {
        var claim = store.AppIdClaimOf(app);
        if (claim is null || claim.Handle != appId)
        {
            claim = await HandleClaim.CreateAsync(signing, appId, handles.Difficulty, time.GetUtcNow(),
                family: NameFamily.AppIds, cancellationToken: cancellationToken);
            try { store.SaveAppIdClaim(app, claim); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { LogNotAdvertised(app, e.Message); }
        }
        appIds.Claims.Submit(claim, peers);
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "NodeApp {App} isn't advertised: {Problem}")]
    private partial void LogNotAdvertised(PublicKey app, string problem);
}
