using System.Linq;
using System.Text.Json;
using Jaw.Core.Crypto;
using Jaw.Core.NodeApps;

namespace Jaw.Server.NodeApps;

/// <summary>The screens an app is allowed to show, and any persistent state an app keeps.</summary>
/// <remarks>Screens stay in memory, so a restart drops them. State is kept on disk, a file per session
/// in the app's <c>sessions/</c> folder.</remarks>
public sealed class NodeAppSessions(TimeProvider time)
{
    /// <summary>How far a request's timestamp may sit from our clock before it is rejected.</summary>
    public static readonly TimeSpan MaxClockSkew = TimeSpan.FromMinutes(10);

    public static readonly TimeSpan CopyWindow = TimeSpan.FromDays(1);

    /// <summary>How many session state files an app may keep; the oldest go beyond this.</summary>
    public const int MaxSessionsPerApp = 1000;
    /// <summary>How many requests one app session may make in a minute.</summary>
    public const int MaxRequestsPerMinute = 60;
    // How many recent request ids are remembered per conversation.
    private const int RecentIds = 64;
    /// <summary>How many screens a viewer keeps in a room; a session keeps one.</summary>
    public const int ScreensPerViewer = 3;
    /// <summary>The most screens one conversation keeps across viewers; the oldest go.</summary>
    public const int ScreensPerSession = 24;

    private readonly Lock _lock = new();

    /// <summary>Live records per app and session. Process-local, so a restart drops the screens.</summary>
    private readonly Dictionary<(PublicKey App, PublicKey Session), Live> _live = [];

    /// <summary>Decides whether a request is honest enough to act on.</summary>
    /// <remarks>A request must carry a timestamp near our clock, an id not seen recently, and stay
    /// under a per-minute cap. Returns the live record, or why not.</remarks>
    public (Live? Live, string? Error) Admit(AppRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        var now = time.GetUtcNow();
        // The window is 600 seconds either way. A request 600 seconds off is admitted and one 601
        // seconds off is refused. The check runs before any lookup, so such requests create no
        // record.
        if (Math.Abs(now.ToUnixTimeSeconds() - request.SentAt) > MaxClockSkew.TotalSeconds)
            return (null, "Your device's clock is off.");

        // Hex strings compare by value, whereas byte arrays in the queue would compare by
        // reference.
        var id = Convert.ToHexString(request.RequestId);
        lock (_lock)
        {
            // Keyed by the app and the session.
            var key = (request.App, request.Session);
            if (!_live.TryGetValue(key, out var live))
            {
                // This caps the number of records so the map stays bounded. The entry removed is
                // whichever the dictionary enumerates first.
                if (_live.Count >= 64000) _live.Remove(_live.Keys.First());
                _live[key] = live = new Live();
            }

            // A request captured and sent again.
            if (live.Ids.Contains(id))
                return (null, "That request was already handled.");

            // The one-minute cap is measured on the server's clock.
            while (live.Recent.Count > 0 && now - live.Recent.Peek() > TimeSpan.FromMinutes(1))
                live.Recent.Dequeue();
            // The cap is checked before this request is recorded. A refused request neither uses a
            // slot nor has its id remembered, so it can be sent again later. With 60 times inside
            // the last minute, the 61st is refused.
            if (live.Recent.Count >= MaxRequestsPerMinute)
                return (null, "Slow down: too many requests to this app.");

            live.Recent.Enqueue(now);
            live.Ids.Enqueue(id);
            // Only the last 64 ids are kept. An id from further back passes this check, leaving
            // the clock-skew check as the bound on how old a resent request can be.
            if (live.Ids.Count > RecentIds) live.Ids.Dequeue();
            return (live, null);
        }
    }

    /// <summary>Drops the screens of an app's live conversations, keeping their request records so
    /// replays are still refused.</summary>
    public void ClearScreens(PublicKey app)
    {
        // _lock is taken before each record's _screensLock. Fits and Shown take only _screensLock,
        // so the locks are never nested the other way.
        lock (_lock)
            foreach (var ((appKey, _), live) in _live)
                if (appKey == app) live.ForgetScreens();
    }

    /// <summary>Forgets all live conversations of an app.</summary>
    public void Forget(PublicKey app)
    {
        lock (_lock)
            foreach (var key in _live.Keys.Where(k => k.App == app).ToList())
                _live.Remove(key);
    }

    /// <summary>A running conversation: the request ids and times it has seen, and the screens it has
    /// shown, keyed by viewer.</summary>
    public sealed class Live
    {
        /// <summary>Processed request ids, newest last; one that is there again is a replay.</summary>
        internal Queue<string> Ids { get; } = [];
        /// <summary>When the recent requests were handled, so those older than a minute are forgotten.</summary>
        internal Queue<DateTimeOffset> Recent { get; } = [];

        // Screens shown, keyed by viewer; cut to the newest few per viewer and overall.
        private readonly Lock _screensLock = new();
        private readonly List<(PublicKey Viewer, Screen Screen)> _screens = [];

        /// <summary>Whose screens a request concerns: in a room the member, if given; otherwise the
        /// session.</summary>
        public static PublicKey ViewerOf(AppRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);
            return request.Mode == SessionMode.Room
                ? request.Member ?? request.Session
                : request.Session;
        }

        // A session keeps one screen per viewer; a room keeps ScreensPerViewer, so a frame already on
        // the wire for the screen just replaced can still match.
        private static int DepthFor(SessionMode mode) => mode == SessionMode.Individual ? 1 : ScreensPerViewer;

        /// <summary>Whether an action matches a screen this conversation showed the request's viewer.</summary>
        public bool Fits(AppRequest request, ScreenAction action)
        {
            ArgumentNullException.ThrowIfNull(action);

            // A room request without a member is checked against the session's own screens.
            var viewer = ViewerOf(request);
            lock (_screensLock)
                return _screens.Any(s => s.Viewer == viewer && action.CheckAgainst(s.Screen));
        }

        /// <summary>
        /// Records a screen shown to the request's viewer and trims the list to the per-viewer
        /// depth and the per-session cap.
        /// </summary>
        public void Shown(AppRequest request, Screen screen)
        {
            ArgumentNullException.ThrowIfNull(screen);

            var viewer = ViewerOf(request);
            lock (_screensLock)
            {
                _screens.Add((viewer, screen));

                var own = _screens.Where(s => s.Viewer == viewer).ToList();
                // Only this viewer's oldest entries go. In a room with depth 3, a fourth screen
                // makes own.Count 4, so one is removed. While own.Count is at or below the depth,
                // the count passed to Take is zero or negative, and nothing is removed.
                foreach (var stale in own.Take(own.Count - DepthFor(request.Mode)))
                    _screens.Remove(stale);

                // Add appends, so the front of the list holds the oldest screens across all
                // viewers. With 25 entries, RemoveRange drops the first one.
                if (_screens.Count > NodeAppSessions.ScreensPerSession)
                    _screens.RemoveRange(0, _screens.Count - NodeAppSessions.ScreensPerSession);
            }
        }

        /// <summary>Forgets every screen shown.</summary>
        public void ForgetScreens()
        {
            lock (_screensLock)
                _screens.Clear();
        }
    }

    /// <summary>Reads an app's state with a session from <c>sessions/</c> in the app's folder; an empty
    /// object if there is none or it is unreadable.</summary>
    public static string LoadState(InstalledApp app, PublicKey session)
    {
        ArgumentNullException.ThrowIfNull(app);

        var path = StatePath(app, session);
        try
        {
            if (File.Exists(path))
            {
                var text = File.ReadAllText(path, System.Text.Encoding.UTF8);
                // The parse only checks the text. The document is disposed, and the original text
                // is what gets returned.
                using var document = JsonDocument.Parse(text); // only well-formed JSON counts as state
                return text;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            // An unreadable file is no state.
        }
        return "{}";
    }

    /// <summary>Writes an app's state with a session, and deletes the oldest state files beyond
    /// <see cref="MaxSessionsPerApp"/>.</summary>
    public static void SaveState(InstalledApp app, PublicKey session, string state)
    {
        ArgumentNullException.ThrowIfNull(app);

        Directory.CreateDirectory(app.SessionsFolder);
        // The state is written as UTF-8 without a byte order mark, which LoadState reads back with
        // the same encoding.
        File.WriteAllText(StatePath(app, session), state, new System.Text.UTF8Encoding(false));

        var files = new DirectoryInfo(app.SessionsFolder).GetFiles("*.json");
        // Only *.json files are counted, so .frozen markers are neither counted nor deleted. The
        // file just written has the newest write time, so it sorts last.
        if (files.Length > MaxSessionsPerApp)
            foreach (var old in files.OrderBy(f => f.LastWriteTimeUtc).Take(files.Length - MaxSessionsPerApp))
                old.Delete();
    }

    /// <summary>Whether this session has a state file.</summary>
    /// <returns>Whether a state file exists for the session.</returns>
    public static bool HasState(InstalledApp app, PublicKey session)
    {
        ArgumentNullException.ThrowIfNull(app);

        return File.Exists(StatePath(app, session));
    }

    /// <summary>When this session was frozen, or null if it was not.</summary>
    public static DateTimeOffset? FrozenAt(InstalledApp app, PublicKey session)
    {
        ArgumentNullException.ThrowIfNull(app);

        // The marker holds Unix milliseconds.
        var marker = Path.ChangeExtension(StatePath(app, session), ".frozen");
        try
        {
            // A marker that is missing, or that does not parse as an integer, yields null the same
            // way an unreadable one does.
            return File.Exists(marker) && long.TryParse(
                File.ReadAllText(marker),
                System.Globalization.CultureInfo.InvariantCulture,
                out var ms)
                ? DateTimeOffset.FromUnixTimeMilliseconds(ms)
                : (DateTimeOffset?)null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // An unreadable one is no marker.
            return null;
        }
    }

    /// <summary>Records when this session was frozen, in a marker beside its state file.</summary>
    public static void Freeze(InstalledApp app, PublicKey session, DateTimeOffset at)
    {
        ArgumentNullException.ThrowIfNull(app);

        Directory.CreateDirectory(app.SessionsFolder);
        File.WriteAllText(
            Path.ChangeExtension(StatePath(app, session), ".frozen"),
            at.ToUnixTimeMilliseconds().ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    private static string StatePath(InstalledApp app, PublicKey session) =>
        Path.Combine(app.SessionsFolder, Convert.ToHexString(session.Bytes)[..32].ToLowerInvariant() + ".json");
}
