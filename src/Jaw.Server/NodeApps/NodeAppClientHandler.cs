/*
 * Answers node-app frames from a registered client: HandleAsync routes each frame type to one
 * method, puts owner-only management frames behind OwnersOnly, and turns decoding errors into
 * BadRequest responses. An app step runs RequestAsync → RunAsync → RunFrameAsync. That path checks
 * the request, admits the session, runs one step per app at a time, loads or carries over session
 * state, runs the script, and saves state and storage only when a screen comes back. Two
 * dictionaries are shared across calls: per-app semaphores and per-app network paths built on
 * first use. Update and Remove drop a cached network path so the next step rebuilds it from the
 * current manifest.
 */
using System.Collections.Concurrent;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Naming;
using Jaw.Core.NodeApps;
using Jaw.Core.Profiles;
using Jaw.Core.Protocol;
using Jaw.Core.Records;
using Jaw.NodeApps;
using Jaw.Server.Naming;
using Jaw.Server.Rooms;
using Jaw.Server.Tor;

namespace Jaw.Server.NodeApps;

/// <summary>Answers a client's node-apps requests: the list of the node's own apps, an
/// app's screens, and managing those apps.</summary>
public sealed partial class NodeAppClientHandler(
    NodeAppStore store, NodeAppRuntime runtime, NodeAppSessions sessions, NodeOwners owners,
    RecordDirectory<PublicKey, NodeAppAdvert> adverts, RecordDirectory<NodeId, NodeProfile> profiles,
    IServiceProvider services, TimeProvider time, ILogger<NodeAppClientHandler> logger)
{
    /// <summary>
    /// RequestAsync compares a failure message with this exact text to answer NotFound instead of
    /// BadRequest, so RunFrameAsync must return this constant for a missing app.
    /// </summary>
    private const string NoSuchApp = "This node doesn't have that app (any more).";
    /// <summary>
    /// One semaphore per app, created on the app's first step and never removed here; it lets only
    /// one step of an app run at a time, across all its sessions.
    /// </summary>
    private readonly ConcurrentDictionary<PublicKey, SemaphoreSlim> _appTurns = new();
    /// <summary>
    /// NetworkFor checks the store's permission before it reads this cache on every call. A cached
    /// path that remains after an owner turns access off is therefore not used until access is
    /// turned on again.
    /// </summary>
    private readonly ConcurrentDictionary<PublicKey, AppNetwork> _networks = new();

    /// <summary>Whether this handler answers this frame's type.</summary>
    public static bool Owns(FrameType type) => type is FrameType.ListNodeApps or FrameType.PreviewNodeApp
        or FrameType.InstallNodeApp or FrameType.UpdateNodeApp or FrameType.RemoveNodeApp or FrameType.NodeAppRequest
        or FrameType.SearchNodeAppAdverts or FrameType.ListForwarders
        or FrameType.SetNodeAppListed or FrameType.LookupAppId or FrameType.FeatureNodeApp
        or FrameType.ListFeaturedNodeApps or FrameType.SetNodeAppNetwork;

    /// <summary>The answer to one of those frames.</summary>
    public async Task<Frame> HandleAsync(UserId user, bool registered, Frame frame, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(user);
        ArgumentNullException.ThrowIfNull(frame);
        // Unregistered users get BadRequest before any body is decoded.
        if (!registered)
            return Status(ClientStatus.BadRequest, "Register with this node first.");

        try
        {
            // OwnersOnly returns null for an owner, so `??` goes on to the action; for anyone else
            // it returns the refusal, and the right side, including its body decoding, is never
            // evaluated.
            return frame.Type switch
            {
                FrameType.ListNodeApps => List(),
                FrameType.PreviewNodeApp => OwnersOnly(user) ?? new Frame(FrameType.NodeAppPreview, 0,
                    NodeAppMessages.EncodePreview(store.Preview(frame.Body))),
                FrameType.InstallNodeApp => OwnersOnly(user) ?? Install(frame.Body),
                FrameType.UpdateNodeApp => OwnersOnly(user) ?? Update(NodeAppMessages.DecodeUpdate(frame.Body)),
                FrameType.RemoveNodeApp => OwnersOnly(user) ?? Remove(NodeAppMessages.DecodeKey(frame.Body)),
                FrameType.NodeAppRequest => await RequestAsync(AppRequest.Decode(frame.Body), cancellationToken),
                FrameType.SearchNodeAppAdverts => Search(AdvertMessages.DecodeQuery(frame.Body)),
                FrameType.ListFeaturedNodeApps => new Frame(FrameType.FeaturedNodeApps, 0,
                    AdvertMessages.EncodeFeatured(owners.IsOwner(user), Featured())),
                FrameType.FeatureNodeApp => Feature(user, AdvertMessages.DecodeFeature(frame.Body)),
                FrameType.ListForwarders => Forwarders(),
                FrameType.SetNodeAppListed => OwnersOnly(user) ?? SetListed(AdvertMessages.DecodeListed(frame.Body)),
                FrameType.LookupAppId => LookupAppId(HandleMessages.DecodeQuery(frame.Body)),
                FrameType.SetNodeAppNetwork => OwnersOnly(user) ?? SetNetwork(NodeAppMessages.DecodeNetwork(frame.Body)),
                _ => Status(ClientStatus.BadRequest, "Unknown request."),
            };
        }
        catch (FormatException exception)
        {
            // Any FormatException thrown while decoding a body becomes BadRequest with its message;
            // other exceptions pass on to the caller.
            return Status(ClientStatus.BadRequest, exception.Message);
        }
    }

    private Frame List()
    {
        var apps = new List<NodeAppMessages.AppInfo>();
        // Network access is None when the manifest lists no hosts; otherwise On or Off follows the
        // store's setting.
        apps.AddRange(store.All.Select(a => new NodeAppMessages.AppInfo(a.Id, a.Manifest.Name, a.Manifest.Description,
            a.Header.Version, a.Header.Account.Key, a.Manifest.Modes, [.. a.Manifest.Abilities()], store.IsListed(a.Id),
            a.Manifest.NetworkHosts.Count == 0 ? AppNetworkAccess.None : store.NetworkAllowed(a.Id) ? AppNetworkAccess.On : AppNetworkAccess.Off)));
        return new Frame(FrameType.NodeAppList, 0, NodeAppMessages.EncodeList(apps));
    }

    private Frame Search(string query)
    {
        // A trimmed query of exactly 52 characters that also parses as a key is an exact lookup,
        // answered with that one advert or an empty list. An empty query gives the featured list;
        // any other text is searched, capped at MaxResults.
        if (query.Trim().Length == 52 && TryKey(query.Trim()) is {} key)
            return new Frame(FrameType.NodeAppAdvertList, 0, AdvertMessages.EncodeAdverts(
                adverts.TryGet(key, out var advert) ? [advert] : []));
        return new Frame(FrameType.NodeAppAdvertList, 0, AdvertMessages.EncodeAdverts(
            query.Trim().Length == 0 ? Featured() : AdvertMessages.Search(adverts.All, query, AdvertMessages.MaxResults)));
    }

    /// <summary>The featured apps that still have their advert.</summary>
    private List<NodeAppAdvert> Featured() => owners.FeaturedApps
        .Select(a => adverts.TryGet(a, out var advert) ? advert : null)
        .OfType<NodeAppAdvert>().ToList();

    private Frame Feature(UserId user, (PublicKey App, bool On) change)
    {
        // The predicate lets the owners' list accept only apps that still have an advert; a
        // non-null result is the refusal text sent back as Refused.
        var problem = owners.SetFeaturedApp(user, change.App, change.On, a => adverts.TryGet(a, out _));
        return problem is null ? Status(ClientStatus.Ok, change.On ? "Featured." : "No longer featured.")
            : Status(ClientStatus.Refused, problem);
    }

    private static PublicKey? TryKey(string text)
    {
        // Only FormatException and ArgumentException mean "not a key" and give null; other
        // exceptions propagate.
        try { return PublicKey.Parse(text); }
        catch (Exception exception) when (exception is FormatException or ArgumentException) { return null; }
    }

    /// <summary>Some of the network's forwarding nodes.</summary>
    private Frame Forwarders()
    {
        var forwarders = new List<NodeId>();
        // Ordering by random keys and then taking MaxForwarders gives a random sample of the
        // profiles whose forwarder is on; each call may return a different set.
        forwarders.AddRange(profiles.All.Where(p => p.Forwarder is { On: true }).Select(p => p.Id)
            .OrderBy(_ => Random.Shared.Next()).Take(AdvertMessages.MaxForwarders));
        return new Frame(FrameType.ForwarderList, 0, AdvertMessages.EncodeNodes(forwarders));
    }

    private Frame SetListed((PublicKey App, bool Listed, string? Handle) change)
    {
        string? handle = null;
        // A null or empty handle leaves the listing with no handle.
        if (change.Handle is { Length: > 0 } claim)
        {
            if (!Handle.TryNormalize(claim.Replace("nodeapp://", "", StringComparison.OrdinalIgnoreCase), out var h, out var reason))
                return Status(ClientStatus.BadRequest, reason ?? "Not a valid AppID.");
            handle = h;
        }
        // A false result from the store means the app wasn't found.
        return store.SetListed(change.App, change.Listed, handle)
            ? Status(ClientStatus.Ok, "")
            : Status(ClientStatus.NotFound, NoSuchApp);
    }

    private Frame SetNetwork((PublicKey App, bool On) change)
    {
        // The checks run in this order: a missing app gives NotFound, an app with no hosts gives
        // BadRequest, and a store refusal gives NotFound.
        if (store.Get(change.App) is not {} app) return Status(ClientStatus.NotFound, NoSuchApp);
        if (app.Manifest.NetworkHosts.Count == 0) return Status(ClientStatus.BadRequest, "This app doesn't ask for the network.");
        if (!store.SetNetwork(change.App, change.On)) return Status(ClientStatus.NotFound, NoSuchApp);
        LogNetworkSet(app.Id, change.On);
        return Status(ClientStatus.Ok, "");
    }

    /// <summary>The one app's network path: its own connections, over Tor where it needs
    /// to (a .onion host, any host at all, or every host once the node routes everything over Tor).</summary>
    private AppNetwork? NetworkFor(InstalledApp app)
    {
        // RunFrameAsync calls this inside the app's semaphore, so the GetOrAdd factory for one app
        // is not run by two steps at once.
        if (!store.NetworkAllowed(app.Id)) return null;
        return _networks.GetOrAdd(app.Id, _ =>
        {
            var routing = services.GetService<OnionRouting>();
            var onionOnly = services.GetService<OnionOptions>()?.Mode == OnionMode.Onion;
            // Traffic goes over Tor only when routing is registered and the node is onion-only,
            // the app may reach any host, or one of its hosts ends in ".onion"; otherwise the null
            // proxy means direct connections.
            bool torRoutes = routing is not null && (onionOnly || app.Manifest.ReachesAnyHost
                || app.Manifest.NetworkHosts.Any(h => h.EndsWith(".onion", StringComparison.Ordinal)));
            // This throw inside the factory stores nothing in the cache, so a later step tries
            // again. RunFrameAsync turns the exception into a Refused response.
            if (onionOnly && routing is null) throw new InvalidOperationException("An onion-only node needs its Tor routing.");
            return new AppNetwork(app.Manifest.NetworkHosts,
                torRoutes ? (uri, ct) => ProxyAsync(routing!, uri, ct) : null);
        });
    }

    private static async Task<Uri?> ProxyAsync(OnionRouting routing, Uri uri, CancellationToken cancellationToken)
    {
        // Only TorUnavailableException is rewritten as an AppNetworkException with a message a
        // user can read; other failures propagate unchanged.
        try { return await routing.ProxyForAsync(uri, cancellationToken); }
        catch (Jaw.Tor.TorUnavailableException)
        {
            throw new AppNetworkException("This request has to go through Tor, and Tor isn't available on this node right now.");
        }
    }

    private Frame LookupAppId(HandleMessages.Query query)
    {
        // Both services are resolved on every lookup and must be registered, or GetRequiredService
        // throws.
        var names = services.GetRequiredService<AppIdNames>();
        var difficulty = services.GetRequiredService<HandleOptions>().Difficulty;
        return new Frame(FrameType.AppIdResult, 0,
            HandleMessages.Encode(names.Witness.Status(query.Handle.Replace("nodeapp://", "", StringComparison.OrdinalIgnoreCase), difficulty)));
    }

    private Frame? OwnersOnly(UserId user) => owners.IsOwner(user)
        ? null
        : Status(ClientStatus.BadRequest, "Only this node's owners can manage its apps.");

    private Frame Install(byte[] package)
    {
        // The size is checked before the store parses anything, so an oversized upload is never
        // handed to Install.
        if (package.Length > NodeAppMessages.MaxUploadBytes)
            return Status(ClientStatus.BadRequest, "That package is too large to upload from the app.");
        var (app, problem) = store.Install(package);
        return app is null ? Status(ClientStatus.BadRequest, problem ?? "That package can't be installed.")
            : Status(ClientStatus.Ok, app.Id.ToString());
    }

    private Frame Update((PublicKey App, byte[] Package) update)
    {
        if (update.Package.Length > NodeAppMessages.MaxUploadBytes)
            return Status(ClientStatus.BadRequest, "That package is too large to upload from the app.");
        var (app, problem) = store.Update(update.App, update.Package);
        // The store's exact "There's no such app." text is what maps to NotFound; any other
        // problem is BadRequest.
        if (app is null)
            return Status(problem == "There's no such app." ? ClientStatus.NotFound : ClientStatus.BadRequest,
                problem ?? "That update can't be installed.");
        // The new version starts from a fresh screen, as if it had just been installed. Its
        // network connections go too: it may ask for different ones.
        sessions.ClearScreens(app.Id);
        // Dropping the cached path makes the next step build one from the new manifest's hosts.
        _networks.TryRemove(app.Id, out _);
        return Status(ClientStatus.Ok, app.Id.ToString());
    }

    private Frame Remove(PublicKey app)
    {
        // Sessions and the cached network path are cleared only after the store confirms the
        // removal.
        if (!store.Remove(app)) return Status(ClientStatus.NotFound, "There's no such app.");
        sessions.Forget(app);
        _networks.TryRemove(app, out _);
        return Status(ClientStatus.Ok, "Removed.");
    }

    private async Task<Frame> RequestAsync(AppRequest request, CancellationToken cancellationToken)
    {
        // The screen or failure comes from RunAsync, which decodes the frame built by
        // RunFrameAsync.
        var (screen, failure) = await RunAsync(request, cancellationToken);
        return screen is not null
            ? new Frame(FrameType.NodeAppScreen, 0, NodeAppMessages.EncodeScreen(new NodeAppMessages.AppScreen(request.App, screen)))
            : Status(failure == NoSuchApp ? ClientStatus.NotFound : ClientStatus.BadRequest, failure!);
    }

    private static Frame Status(ClientStatus status, string message) => new(FrameType.Response, 0,
        ClientMessages.Encode(new ClientMessages.Response(status, message)));

    /// <summary>One request, answered: the screen, or why there is none.</summary>
    /// <returns>Exactly one of the two is set.</returns>
    public async Task<(byte[]? Screen, string? Failure)> RunAsync(AppRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        var frame = await RunFrameAsync(request, cancellationToken);
        // A NodeAppScreen frame yields the screen bytes; any other frame is a Response whose
        // message becomes the failure.
        return frame.Type == FrameType.NodeAppScreen
            ? (NodeAppMessages.DecodeScreen(frame.Body).Screen, null)
            : (null, ClientMessages.DecodeResponse(frame.Body).Message);
    }

    /// <summary>
    /// Runs one step of an app for a signed request: the app's screen as a <see cref="FrameType.NodeAppScreen"/>, or
    /// a response saying why not. One step of an app runs at a time; the session's state and the app's storage are
    /// kept only when the step gave a screen. A <see cref="AppRequestKind.Continue"/> carries the old session's state
    /// over once, freezing the old session; a frozen session is still copied from for <see cref="NodeAppSessions.CopyWindow"/>.
    /// </summary>
    private async Task<Frame> RunFrameAsync(AppRequest request, CancellationToken cancellationToken)
    {
        // These checks come before admission and the semaphore: app present, signature valid, mode
        // allowed, then the action decoded. A FormatException from decoding reaches HandleAsync,
        // which answers BadRequest.
        if (store.Get(request.App) is not { } app)
            return Status(ClientStatus.NotFound, NoSuchApp);
        if (!request.VerifySignature())
            return Status(ClientStatus.BadRequest, "That request isn't signed by its session.");
        if (!app.Manifest.Modes.Contains(request.Mode))
            return Status(ClientStatus.BadRequest, "This app doesn't run in that mode.");
        ScreenAction? action = null;
        if (request.Kind == AppRequestKind.Act)
            action = request.DecodeAction();
        // Admission happens before waiting for the app's turn, so a refused session never holds
        // the semaphore.
        var (live, refused) = sessions.Admit(request);
        if (live is null)
            return Status(ClientStatus.Refused, refused!);

        var turn = _appTurns.GetOrAdd(app.Id, _ => new SemaphoreSlim(1, 1));
        // If the wait is cancelled it throws before the try, so the finally never releases a slot
        // this step didn't take.
        await turn.WaitAsync(cancellationToken);
        try
        {
            var now = time.GetUtcNow();
            // The frozen check runs inside the turn, so a session frozen by a Continue that just
            // finished is refused here.
            if (NodeAppSessions.FrozenAt(app, request.Session) is not null)
                return Status(ClientStatus.Refused, "This conversation carried on in a newer one.");
            // An action must fit the screen this session was last shown; a stale action gets the
            // ScreenChanged text.
            if (action is not null && !live.Fits(request, action))
                return Status(ClientStatus.BadRequest, NodeAppMessages.ScreenChanged);
            var state = NodeAppSessions.LoadState(app, request.Session);
            // State is carried over only while the new session has none of its own. The old
            // session is frozen on the first copy, and later copies are refused once now minus the
            // freeze time exceeds CopyWindow. For example, an old session frozen when a first
            // Continue ran can be copied again only until CopyWindow has passed since then.
            if (request.From is { } from && !NodeAppSessions.HasState(app, request.Session))
            {
                var frozen = NodeAppSessions.FrozenAt(app, from);
                if (frozen is not null && now - frozen > NodeAppSessions.CopyWindow)
                    return Status(ClientStatus.Refused, "The conversation this one carries on from is too old to copy.");
                state = NodeAppSessions.LoadState(app, from);
                if (frozen is null)
                    NodeAppSessions.Freeze(app, from, now);
            }

            AppNetwork? network;
            try { network = NetworkFor(app); }
            catch (InvalidOperationException e) { return Status(ClientStatus.Refused, e.Message); }
            // A new storage view is made for each step, bounded by the manifest's StorageBytes;
            // its changes are written only by SaveIfChanged below.
            var storage = new Jaw.AppKit.FileAppStorage(app.DataFolder, app.Manifest.StorageBytes);
            var run = await runtime.RunAsync(app.Manifest, app.Script, request.Session.ToString(), request.Mode, state,
                action, storage, cancellationToken, request.Member?.ToString(), network);
            // On failure neither the storage nor the state is saved, so the step leaves no trace.
            if (run.Screen is null)
            {
                LogAppFailed(app.Id);
                return Status(ClientStatus.BadRequest, run.Error ?? "The app failed.");
            }
            try
            {
                // Storage is saved before state in one try, so an IO error in the first step also
                // skips the state save. Save errors are only logged, and the screen is still
                // returned.
                storage.SaveIfChanged();
                NodeAppSessions.SaveState(app, request.Session, run.State);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                LogSaveFailed(app.Id, e.Message);
            }
            // Recording the shown screen is what a later Act's Fits check compares against.
            live.Shown(request, run.Screen);
            return new Frame(FrameType.NodeAppScreen, 0,
                NodeAppMessages.EncodeScreen(new NodeAppMessages.AppScreen(request.App, run.Screen.Encode())));
        }
        finally
        {
            // Releasing in finally covers every early return inside the turn as well as exceptions
            // from the runtime.
            turn.Release();
        }
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "NodeApp {App} failed a request")]
    private partial void LogAppFailed(PublicKey app);

    [LoggerMessage(Level = LogLevel.Warning, Message = "NodeApp {App}'s data couldn't be saved: {Problem}")]
    private partial void LogSaveFailed(PublicKey app, string problem);

    [LoggerMessage(Level = LogLevel.Information, Message = "NodeApp {App}: network access turned {State} by an owner")]
    private partial void LogNetworkSetCore(PublicKey app, string state);

    /// <summary>
    /// Converts the flag to the "on" or "off" text the log message expects.
    /// </summary>
    private void LogNetworkSet(PublicKey app, bool on) => LogNetworkSetCore(app, on ? "on" : "off");
}
