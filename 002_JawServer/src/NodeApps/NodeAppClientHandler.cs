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
    private const string NoSuchApp = "This node doesn't have that app (any more).";
    private readonly ConcurrentDictionary<PublicKey, SemaphoreSlim> _appTurns = new();
    private readonly ConcurrentDictionary<PublicKey, AppNetwork> _networks = new();

    /// <summary>Whether this handler answers this frame's type.</summary>
    public static bool Owns(FrameType type) => type is FrameType.NodeAppListRequest or FrameType.NodeAppPreviewRequest
        or FrameType.NodeAppInstall or FrameType.NodeAppUpdate or FrameType.NodeAppRemove or FrameType.NodeAppWorkingRequest
        or FrameType.NodeAppAdvertQuery or FrameType.NodeAppForwardersQuery
        or FrameType.NodeAppListingSet or FrameType.NodeAppHandleQuery or FrameType.NodeAppFeature
        or FrameType.NodeAppFeaturedRequest or FrameType.NodeAppNetworkSetRequest;

    /// <summary>The answer to one of those frames.</summary>
    public async Task<Frame> HandleAsync(UserId user, bool registered, Frame frame, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(user);
        ArgumentNullException.ThrowIfNull(frame);
        // An unregistered user gets BadRequest for every frame, even ones this handler doesn't
        // answer.
        if (!registered)
            return Status(ClientStatus.BadRequest, "Register with this node first.");

        try
        {
            return frame.Type switch
            {
                FrameType.NodeAppListRequest => List(),
                FrameType.NodeAppPreviewRequest => OwnersOnly(user) ?? new Frame(FrameType.NodeAppPreview, 0,
                    NodeAppMessages.EncodePreview(store.Preview(frame.Body))),
                FrameType.NodeAppInstall => OwnersOnly(user) ?? Install(frame.Body),
                FrameType.NodeAppUpdate => OwnersOnly(user) ?? Update(NodeAppMessages.DecodeUpdate(frame.Body)),
                FrameType.NodeAppRemove => OwnersOnly(user) ?? Remove(NodeAppMessages.DecodeKey(frame.Body)),
                FrameType.NodeAppWorkingRequest => await RequestAsync(AppRequest.Decode(frame.Body), cancellationToken),
                FrameType.NodeAppAdvertQuery => Search(AdvertMessages.DecodeQuery(frame.Body)),
                FrameType.NodeAppFeaturedRequest => new Frame(FrameType.NodeAppFeatured, 0,
                    AdvertMessages.EncodeFeatured(owners.IsOwner(user), Featured())),
                FrameType.NodeAppFeature => Feature(user, AdvertMessages.DecodeFeature(frame.Body)),
                FrameType.NodeAppForwardersQuery => Forwarders(),
                FrameType.NodeAppListingSet => OwnersOnly(user) ?? SetListed(AdvertMessages.DecodeListed(frame.Body)),
                FrameType.NodeAppHandleQuery => LookupAppId(HandleMessages.DecodeQuery(frame.Body)),
                FrameType.NodeAppNetworkSetRequest => OwnersOnly(user) ?? SetNetwork(NodeAppMessages.DecodeNetwork(frame.Body)),
                _ => Status(ClientStatus.Invalid, "Unknown request."),
            };
        }
        catch (FormatException exception)
        {
            // Any FormatException thrown while decoding a body becomes Invalid with its message;
            // other exceptions pass on to the caller.
            return Status(ClientStatus.Invalid, exception.Message);
        }
    }

    private Frame List()
    {
        var apps = new List<NodeAppMessages.AppInfo>();
        // Network access reads Unused when the manifest names no hosts, whatever the stored
        // setting is.
        apps.AddRange(store.All.Select(a => new NodeAppMessages.AppInfo(a.Id, a.Manifest.Name, a.Manifest.Description,
            a.Header.Version, a.Header.Account.Key, a.Manifest.Modes, [.. a.Manifest.Abilities()], store.IsListed(a.Id),
            a.Manifest.NetworkHosts.Count == 0 ? AppNetworkAccess.Unused : store.NetworkAllowed(a.Id) ? AppNetworkAccess.Allowed : AppNetworkAccess.Restricted)));
        return new Frame(FrameType.NodeAppList, 0, NodeAppMessages.EncodeList(apps));
    }

    private Frame Search(string query)
    {
        // A trimmed query of exactly 52 characters that parses as a key is taken as one app's key
        // and looks up only that advert; anything else, or a 52-character text that doesn't parse,
        // falls through to the text search.
        if (query.Trim().Length == 52 && TryKey(query.Trim()) is {} key)
            return new Frame(FrameType.NodeAppAdverts, 0, AdvertMessages.EncodeAdverts(
                adverts.TryGet(key, out var advert) ? [advert] : []));
        return new Frame(FrameType.NodeAppAdverts, 0, AdvertMessages.EncodeAdverts(
            query.Trim().Length == 0 ? Featured() : AdvertMessages.Search(adverts.All, query, 50)));
    }

    /// <summary>The featured apps that still have their advert.</summary>
    private List<NodeAppAdvert> Featured() => owners.FeaturedApps
        .Select(a => adverts.TryGet(a, out var advert) ? advert : null)
        .OfType<NodeAppAdvert>().ToList();

    private Frame Feature(UserId user, (PublicKey App, bool On) change)
    {
        // The check passed to the owners only lets an app be featured while its advert is still
        // known.
        var problem = owners.SetFeaturedApp(user, change.App, change.On, a => adverts.TryGet(a, out _));
        return problem is null ? Status(ClientStatus.Ok, change.On ? "Featured." : "No longer featured.")
            : Status(ClientStatus.WrongHandle, problem);
    }

    private static PublicKey? TryKey(string text)
    {
        try { return PublicKey.Parse(text); }
        catch (Exception exception) when (exception is FormatException or ArgumentException) { return null; }
    }

    /// <summary>Some of the network's forwarding nodes.</summary>
    private Frame Forwarders()
    {
        var forwarders = new List<NodeId>();
        // A random pick of at most 64 forwarders; OrderBy with Random.Shared shuffles the whole
        // set on every call, so repeated queries spread over different nodes.
        forwarders.AddRange(profiles.All.Where(p => p.Forwarder is { On: true }).Select(p => p.Id)
            .OrderBy(_ => Random.Shared.Next()).Take(64));
        return new Frame(FrameType.NodeAppForwarders, 0, AdvertMessages.EncodeNodes(forwarders));
    }

    private Frame SetListed((PublicKey App, bool Listed, string? Handle) change)
    {
        string? handle = null;
        // A null or empty handle leaves handle null and only the listed flag is set for the store.
        if (change.Handle is { Length: > 0 } claim)
        {
            if (!Handle.TryNormalize(claim.Replace("nodeapp://", "", StringComparison.OrdinalIgnoreCase), out var h, out var reason))
                return Status(ClientStatus.Invalid, reason ?? "Not a valid AppID.");
            handle = h;
        }
        return store.SetListed(change.App, change.Listed, handle)
            ? Status(ClientStatus.Ok, "")
            : Status(ClientStatus.NotFound, NoSuchApp);
    }

    private Frame SetNetwork((PublicKey App, bool On) change)
    {
        if (store.Get(change.App) is not {} app) return Status(ClientStatus.NotFound, NoSuchApp);
        // An app with no network hosts is refused here, so the stored setting never changes for an
        // app that can't use it.
        if (app.Manifest.NetworkHosts.Count == 0) return Status(ClientStatus.Invalid, "This app doesn't ask for the network.");
        if (!store.SetNetwork(change.App, change.On)) return Status(ClientStatus.NotFound, NoSuchApp);
        LogNetworkSet(app.Id, change.On);
        return Status(ClientStatus.Ok, "");
    }

    /// <summary>The one app's network path: its own connections, over Tor where it needs
    /// to (a .onion host, any host at all, or every host once the node routes everything over Tor).</summary>
    private AppNetwork? NetworkFor(InstalledApp app)
    {
        // A null result means the app gets no network at all; the cached path is kept even when
        // access is off, so turning it back on reuses it.
        if (!store.NetworkAllowed(app.Id)) return null;
        // The app's network path is built once and kept until an update or removal drops it, so a
        // change to the node's onion mode or Tor routing doesn't reach an app whose path already
        // exists.
        return _networks.GetOrAdd(app.Id, _ =>
        {
            var routing = services.GetService<OnionRouting>();
            var onionOnly = services.GetService<OnionOptions>()?.Mode == OnionMode.Onion;
            // Tor is used for an app when the node is onion-only, when its manifest may reach any
            // host, or when it names any .onion host; without Tor routing registered, only the
            // onion-only case fails.
            bool torRoutes = routing is not null && (onionOnly || app.Manifest.ReachesAnyHost
                || app.Manifest.NetworkHosts.Any(h => h.EndsWith(".onion", StringComparison.Ordinal)));
            // An onion-only node with no Tor routing refuses to build a direct path, so an app
            // never goes out unrouted on such a node; the throw happens inside GetOrAdd, so
            // nothing is stored and the next request tries again.
            if (onionOnly && routing is null) throw new InvalidOperationException("An onion-only node needs its Tor routing.");
            return new AppNetwork(app.Manifest.NetworkHosts,
                torRoutes ? (uri, ct) => ProxyAsync(routing!, uri, ct) : null);
        });
    }

    private static async Task<Uri?> ProxyAsync(OnionRouting routing, Uri uri, CancellationToken cancellationToken)
    {
        try { return await routing.ProxyForAsync(uri, cancellationToken); }
        catch (Jaw.Tor.TorUnavailableException)
        {
            // A Tor outage reaches the app as an AppNetworkException carrying a readable message,
            // rather than a Tor-specific exception.
            throw new AppNetworkException("This request has to go through Tor, and Tor isn't available on this node right now.");
        }
    }

    private Frame LookupAppId(HandleMessages.Query query)
    {
        var names = services.GetRequiredService<AppIdNames>();
        var difficulty = services.GetRequiredService<HandleOptions>().Difficulty;
        return new Frame(FrameType.NodeAppHandle, 0,
            HandleMessages.Encode(names.Witness.Status(query.Handle.Replace("nodeapp://", "", StringComparison.OrdinalIgnoreCase), difficulty)));
    }

    private Frame? OwnersOnly(UserId user) => owners.IsOwner(user)
        ? null
        : Status(ClientStatus.Invalid, "Only this node's owners can manage its apps.");

    private Frame Install(byte[] package)
    {
        // The 900 KiB cap is checked here before the store parses anything; the same limit guards
        // updates.
        if (package.Length > 900 * 1024)
            return Status(ClientStatus.Invalid, "That package is too large to upload from the app.");
        var (app, problem) = store.Install(package);
        return app is null ? Status(ClientStatus.Invalid, problem ?? "That package can't be installed.")
            : Status(ClientStatus.Ok, app.Id.ToString());
    }

    private Frame Update((PublicKey App, byte[] Package) update)
    {
        if (update.Package.Length > 900 * 1024)
            return Status(ClientStatus.Invalid, "That package is too large to upload from the app.");
        var (app, problem) = store.Update(update.App, update.Package);
        if (app is null)
            return Status(problem == "There's no such app." ? ClientStatus.NotFound : ClientStatus.Invalid,
                problem ?? "That update can't be installed.");
        // The new version starts from a fresh screen, as if it had just been installed. Its
        // network connections go too: it may ask for different ones.
        sessions.ClearScreens(app.Id);
        // The cached path was built from the old manifest's hosts, so dropping it makes the next
        // request build one from the new manifest.
        _networks.TryRemove(app.Id, out _);
        return Status(ClientStatus.Ok, app.Id.ToString());
    }

    private Frame Remove(PublicKey app)
    {
        if (!store.Remove(app)) return Status(ClientStatus.NotFound, "There's no such app.");
        // Sessions and the network path are dropped only after the store has removed the app, so a
        // failed removal leaves both in place.
        sessions.Forget(app);
        _networks.TryRemove(app, out _);
        return Status(ClientStatus.Ok, "Removed.");
    }

    private async Task<Frame> RequestAsync(AppRequest request, CancellationToken cancellationToken)
    {
        var (screen, failure) = await RunAsync(request, cancellationToken);
        return screen is not null
            ? new Frame(FrameType.NodeAppScreen, 0, NodeAppMessages.EncodeScreen(new NodeAppMessages.AppScreen(request.App, screen)))
            : Status(failure == NoSuchApp ? ClientStatus.NotFound : ClientStatus.Invalid, failure!);
    }

    private static Frame Status(ClientStatus status, string message) => new(FrameType.ClientResponse, 0,
        ClientMessages.Encode(new ClientMessages.Response(status, message)));

    /// <summary>One request, answered: the screen, or why there is none.</summary>
    /// <returns>Exactly one of the two is set.</returns>
    public async Task<(byte[]? Screen, string? Failure)> RunAsync(AppRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        var frame = await RunFrameAsync(request, cancellationToken);
        // Any frame other than a screen is read as a client response, so RunFrameAsync is expected
        // to return only those two kinds.
        return frame.Type == FrameType.NodeAppScreen
            ? (NodeAppMessages.DecodeScreen(frame.Body).Screen, null)
            : (null, ClientMessages.DecodeResponse(frame.Body).Message);
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "NodeApp {App} failed a request")]
    private partial void LogAppFailed(PublicKey app);

    [LoggerMessage(Level = LogLevel.Warning, Message = "NodeApp {App}'s data couldn't be saved: {Problem}")]
    private partial void LogSaveFailed(PublicKey app, string problem);

    [LoggerMessage(Level = LogLevel.Information, Message = "NodeApp {App}: network access turned {State} by an owner")]
    private partial void LogNetworkSetCore(PublicKey app, string state);

    private void LogNetworkSet(PublicKey app, bool on) => LogNetworkSetCore(app, on ? "on" : "off");
}
