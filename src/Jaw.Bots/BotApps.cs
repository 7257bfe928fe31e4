using Jaw.Client.UI.Network;
using Jaw.Client.UI.NodeApps;
using Jaw.Core.Crypto;
using Jaw.Core.NodeApps;
using static Jaw.Core.NodeApps.NodeAppMessages;

namespace Jaw.Bots;

/// The node apps surface at <c>Bot.Apps</c>: the node's hosted apps and remote apps, with
/// installation.
public sealed class BotApps
{
    private readonly JawBot _bot;

    internal BotApps(JawBot bot) => _bot = bot;

    /// List the node's hosted apps.
    public Task<IReadOnlyList<AppInfo>> ListAsync() => _bot.ConnectionOrThrow.ListNodeAppsAsync();

    /// Open a hosted app from this same node: run its tick and handler, then read its screen.
    public async Task<BotAppSession> OpenAsync(PublicKey app)
    {
        ArgumentNullException.ThrowIfNull(app);
        var client = _bot.AppClient;
        // A null action reads the app's first screen. Any other action is a press.
        var session = new BotAppSession(app, action => action == null
            ? client.OpenAsync(app)
            : client.ActAsync(app, action), null);
        await session.OpenAsync().ConfigureAwait(false);
        return session;
    }

    /// Search the network for remote apps by name or description.
    public Task<IReadOnlyList<NodeAppAdvert>> SearchAsync(string query)
    {
        ArgumentNullException.ThrowIfNull(query);
        return _bot.ConnectionOrThrow.SearchNodeAppAdvertsAsync(query);
    }

    /// Resolve an <c>nodeapp://&lt;appid&gt;</c> or a bare app id to an advert, or null.
    public async Task<NodeAppAdvert?> FindAsync(string appId)
    {
        ArgumentNullException.ThrowIfNull(appId);
        var id = appId.Replace("nodeapp://", "", StringComparison.OrdinalIgnoreCase).Trim();
        var key = await _bot.ConnectionOrThrow.LookupAppIdAsync(id).ConfigureAwait(false);
        if (key is null) return null;
        // The search is by text, so it may return other adverts. Only one whose Id equals the
        // resolved key is returned, else null.
        return (await _bot.ConnectionOrThrow.SearchNodeAppAdvertsAsync(key.ToString()).ConfigureAwait(false))
            .FirstOrDefault(a => a.Id == key);
    }

    /// Open a remote app by its advert: each press is a short connection to the provider's node.
    /// Disposing the session disposes the remote.
    public async Task<BotAppSession> OpenAsync(NodeAppAdvert advert)
    {
        ArgumentNullException.ThrowIfNull(advert);
        var (remote, error) = await RemoteAppSession.OpenAsync(_bot.ConnectionOrThrow, advert,
            time: null).ConfigureAwait(false);
        if (remote is null) throw new BotException(error ?? "The app couldn't be reached.");
        var client = _bot.AppClient;
        var session = new BotAppSession(advert.Id, async action =>
        {
            // A key is fetched for every press and disposed right after it, so no key outlives a
            // single request.
            var key = await client.KeyForAsync(advert.Id).ConfigureAwait(false);
            try
            {
                // The finally block still runs here, and key?.Dispose() skips the null key.
                if (key is null) return (null, "The bot has no key for this app.");
                return await remote.SendAsync(key,
                    action == null ? AppRequestKind.Open : AppRequestKind.Act,
                    action: action).ConfigureAwait(false);
            }
            finally { key?.Dispose(); }
        }, remote);
        // If the first view fails, the remote connection opened above would be left open. Dispose
        // the session, which disposes the remote, before rethrowing.
        try { await session.OpenAsync().ConfigureAwait(false); } catch { await session.DisposeAsync().ConfigureAwait(false); throw; }
        return session;
    }

    /// Preview an <c>.apppack</c>: its id, manifest, and signers. Nothing is stored.
    public Task<Preview> PreviewAsync(byte[] package)
    {
        ArgumentNullException.ThrowIfNull(package);
        return _bot.ConnectionOrThrow.PreviewNodeAppAsync(package);
    }

    /// Install an <c>.apppack</c>.
    public async Task InstallAsync(byte[] package)
    {
        ArgumentNullException.ThrowIfNull(package);
        Check(await _bot.ConnectionOrThrow.InstallNodeAppAsync(package).ConfigureAwait(false));
    }

    /// Update a hosted app to a new package of the same id.
    public async Task UpdateAsync(PublicKey app, byte[] package)
    {
        ArgumentNullException.ThrowIfNull(app);
        ArgumentNullException.ThrowIfNull(package);
        Check(await _bot.ConnectionOrThrow.UpdateNodeAppAsync(app, package).ConfigureAwait(false));
    }

    /// Remove a hosted app and its state.
    public async Task RemoveAsync(PublicKey app) =>
        Check(await _bot.ConnectionOrThrow.RemoveNodeAppAsync(app).ConfigureAwait(false));

    /// List or unlist an app for queries by its <c>nodeapp://</c> id.
    public async Task SetListedAsync(PublicKey app, bool listed, string? appId = null) =>
        Check(await _bot.ConnectionOrThrow.SetNodeAppListedAsync(app, listed, appId).ConfigureAwait(false));

    /// Switch an app's network on or off.
    public async Task SetNetworkAsync(PublicKey app, bool on) =>
        Check(await _bot.ConnectionOrThrow.SetNodeAppNetworkAsync(app, on).ConfigureAwait(false));

    /// <summary>
    /// A failed node reply becomes a BotException carrying the node's own message.
    /// </summary>
    private static void Check(NodeReply reply)
    {
        if (!reply.Ok) throw new BotException(reply.Message);
    }
}

/// An open node app on the bot: its current screen, read by <see cref="Screen"/>.
/// Presses go through <see cref="PressAsync"/>.
public sealed class BotAppSession : IAsyncDisposable
{
    private const string ScreenChangedNow =
        "The screen changed just before your press (someone else used it, or the app was updated), so your press wasn't sent. This is how it looks now.";

    private readonly Func<ScreenAction?, Task<(Screen?, string?)>> _send;
    private readonly IAsyncDisposable? _owned;

    internal BotAppSession(PublicKey app, Func<ScreenAction?, Task<(Screen?, string?)>> send,
        IAsyncDisposable? owned)
    {
        App = app;
        _send = send;
        _owned = owned;
    }

    /// The app this session is for.
    public PublicKey App { get; }

    /// The screen now in view.
    public Screen? Screen { get; private set; }

    /// Every piece of text on the screen, in order: headings, text blocks, list items, table rows.
    public IReadOnlyList<string> Texts => [.. Screen!.Walk()
        .Select(w => w.element).SelectMany(TextOf)];

    /// Every button on the screen, in order.
    public IReadOnlyList<ButtonElement> Buttons => [.. Screen!.Walk()
        .Select(w => w.element).OfType<ButtonElement>()];

    /// The app's first screen.
    public Task OpenAsync() => RunAsync(null);

    /// Press a button, filling that button's named inputs from <paramref name="values"/> (by input
    /// name; a number, a number range, a checkbox, or text).
    public Task PressAsync(string button, IReadOnlyDictionary<string, InputValue>? values = null)
    {
        ArgumentNullException.ThrowIfNull(button);
        ScreenAction action;
        // Null values become an empty map, so a button with no inputs needs none.
        try { action = ScreenAction.Build(Screen, button, values ?? new Dictionary<string, InputValue>()); }
        // Build throws plain Argument/Format/InvalidOperation for a bad button or input value; as a
        // BotException the bot shows it rather than guessing.
        catch (Exception e) when (e is ArgumentException or FormatException or InvalidOperationException)
        {
            throw new BotException(e.Message);
        }
        return RunAsync(action);
    }

    private async Task RunAsync(ScreenAction? action)
    {
        var (result, error) = await _send(action).ConfigureAwait(false);
        // Only presses are retried. An open that fails this way falls through to the throw below.
        if (action != null && result is null && NodeAppMessages.IsScreenChanged(error))
        {
            // The press was refused because the screen moved on, so fetch the current view with a
            // null action. Nothing is resent, so the press is never applied twice.
            result = (await _send(null).ConfigureAwait(false)).Item1;
            // If the refetch also fails, keep the original error. Otherwise this constant becomes
            // the error and later marks the stale press.
            error = result is null ? error
                : ScreenChangedNow;
        }
        // A null result, or one that isn't a Screen, throws with the app's error. It falls back to
        // a generic message when the error is null.
        if (result is not Screen screen) throw new BotException(error ?? "The app failed.");
        Screen = screen;
        // Compared with the constant so that only the refetch path above throws. Other errors that
        // come with a screen still count as a success.
        if (action != null && error == ScreenChangedNow)
            // The press didn't land, but Screen is fresh: a bot must not read "pressed the old
            // button" (or "applied your change") as a success. Texts/Buttons already show the
            // new screen; catch this to decide what to do next.
            throw new BotException(ScreenChangedNow);
    }

    /// <summary>
    /// Only headings, text, lists and tables give text. Buttons and other elements give nothing.
    /// </summary>
    private static IEnumerable<string> TextOf(ScreenElement element) => element switch
    {
        HeadingElement heading => new[] { heading.Text },
        TextElement text => new[] { string.Concat(text.Spans.Select(s => s.Text)) },
        ListElement list => list.Items,
        TableElement table => table.Rows.SelectMany(r => r),
        _ => Array.Empty<string>(),
    };

    /// Leave the app. Remote apps are disconnected.
    public ValueTask DisposeAsync() => _owned?.DisposeAsync() ?? ValueTask.CompletedTask;
}
