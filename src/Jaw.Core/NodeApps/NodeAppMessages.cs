using System.Formats.Cbor;
using Jaw.Core.Crypto;
using Jaw.Core.Records;

namespace Jaw.Core.NodeApps;

/// <summary>
/// The messages of the "node app" protocol, exchanged between a node and its owner:
///
/// <list type="bullet">
/// <item><term>list</term><description><c>[[app, name, description, version, author, modes[], abilities[], listed, network], ...]</c> — what the node runs.</description></item>
/// <item><term>screen</term><description><c>[app, screen]</c> — what an app shows.</description></item>
/// <item><term>preview</term><description><c>[problem|null, name, version, author|null, authorized, files, abilities[]]</c> — an uploaded package, looked at.</description></item>
/// <item><term>key</term><description><c>app</c> — a request that names only an app.</description></item>
/// <item><term>update</term><description><c>[app, package]</c> — a new package for an app the node has.</description></item>
/// <item><term>network</term><description><c>[app, allow]</c> — turn an app's network access on or off.</description></item>
/// </list>
///
/// Any malformed message is refused with a <see cref="FormatException"/>.
/// </summary>
public static class NodeAppMessages
{
    /// <summary>The press came from a stale screen.</summary>
    public const string ScreenChanged =
        "The app's screen has changed; open it again.";

    /// <summary>
    /// What a press refused with <see cref="ScreenChanged"/> says beside the screen the node
    /// holds now.
    /// </summary>
    public const string ScreenRefreshed =
        "The screen changed just before your press (someone else used it, or the app was " +
        "updated), so your press wasn't sent. This is how it looks now.";

    /// <summary>True for the press refusal <see cref="ScreenChanged"/>.</summary>
    public static bool IsScreenChanged(string? error) =>
        string.Equals(error, ScreenChanged, StringComparison.Ordinal);

    /// <summary>The largest package an install carries.</summary>
    public const int MaxUploadBytes = 900 * 1024;

    /// <summary>Most apps one list carries.</summary>
    public const int MaxApps = 256;

    /// <summary>One app a node runs, as its list carries it.</summary>
    public sealed record AppInfo(
        PublicKey App, string Name, string Description, string Version, PublicKey Author,
        IReadOnlyList<SessionMode> Modes, IReadOnlyList<string> Abilities, bool Listed = false,
        AppNetworkAccess Network = AppNetworkAccess.None);

    /// <summary>An uploaded package as the owner sees it; <see cref="Problem"/> is set when it was refused.</summary>
    public sealed record Preview(
        string? Problem, string Name, string Version, PublicKey? Author,
        bool SignerAuthorized, int Files, IReadOnlyList<string> Abilities);

    /// <summary>What an app is showing: its screen is the app's bytes, passed through.</summary>
    public sealed record AppScreen(PublicKey App, byte[] Screen);

    // --- encode / decode ---

    /// <summary>[[app, name, description, version, author, modes, abilities, listed, network], ...]</summary>
    public static byte[] EncodeList(IReadOnlyList<AppInfo> apps)
    {
        ArgumentNullException.ThrowIfNull(apps);
        var w = RecordEncoding.NewWriter();
        w.WriteStartArray(apps.Count);
        foreach (var a in apps)
        {
            // Always writes all 9 fields, although DecodeList also accepts the shorter 8-entry
            // form.
            w.WriteStartArray(9);
            w.WriteByteString(a.App.Bytes);
            w.WriteTextString(a.Name);
            w.WriteTextString(a.Description);
            w.WriteTextString(a.Version);
            w.WriteByteString(a.Author.Bytes);
            w.WriteStartArray(a.Modes.Count);
            // Modes go out as their integer values; DecodeList casts them back without range
            // checks.
            foreach (var m in a.Modes) w.WriteInt32((int)m);
            w.WriteEndArray();
            Strings(w, a.Abilities);
            w.WriteBoolean(a.Listed);
            // Written last so an 8-entry reader can stop before it; keep new fields after it for
            // the same reason.
            w.WriteInt32((int)a.Network);
            w.WriteEndArray();
        }
        w.WriteEndArray();
        return w.Encode();
    }

    public static IReadOnlyList<AppInfo> DecodeList(byte[] body) => Read<List<AppInfo>>(body, r =>
    {
        var n = RecordEncoding.ReadArrayLength(r);
        // Checked before allocating, so a hostile count can't size the list; n above 256 is
        // refused rather than truncated.
        if (n > MaxApps) throw new FormatException("Too many apps.");
        var apps = new List<AppInfo>(n);
        for (var i = 0; i < n; i++)
        {
            // The entry length is kept only to tell which optional trailing fields are present; a
            // length above 9 leaves items unread and fails at ReadEndArray.
            var len = RecordEncoding.ReadArrayLength(r);
            var app = new PublicKey(r.ReadByteString());
            var name = r.ReadTextString();
            var description = r.ReadTextString();
            var version = r.ReadTextString();
            var author = new PublicKey(r.ReadByteString());
            var modes = new List<SessionMode>();
            var modeCount = RecordEncoding.ReadArrayLength(r);
            // Reads at most 3 modes even if the array declares more; a fourth entry is left
            // unread, so ReadEndArray throws and Read turns that into a FormatException.
            for (var k = 0; k < modeCount && k < 3; k++) modes.Add((SessionMode)r.ReadInt32());
            r.ReadEndArray();
            var abilities = ReadStrings(r);
            // Entry counts below 8 mean the fields are absent and listed stays false; the && skips
            // reading, so nothing past abilities is consumed.
            var listed = len >= 8 && r.ReadBoolean();
            // The wire value is clamped to 0..2, so an unknown or negative access level never
            // becomes an out-of-range enum; a list from an older node with 8 entries decodes as
            // network 0.
            var network = len >= 9 ? Math.Clamp(r.ReadInt32(), 0, 2) : 0;       // an 8-entry app is one that doesn't ask
            r.ReadEndArray();
            apps.Add(new AppInfo(app, name, description, version, author, modes, abilities, listed, (AppNetworkAccess)network));
        }

        r.ReadEndArray();

        return apps;
    });

    /// <summary>[error|null, name, version, author|null, authorized, files, abilities]</summary>
    public static byte[] EncodePreview(Preview p)
    {
        ArgumentNullException.ThrowIfNull(p);
        var w = RecordEncoding.NewWriter();
        w.WriteStartArray(7);
        if (p.Problem is null) w.WriteNull();
        else w.WriteTextString(p.Problem);
        w.WriteTextString(p.Name);
        w.WriteTextString(p.Version);
        if (p.Author is null) w.WriteNull();
        else w.WriteByteString(p.Author.Bytes);
        w.WriteBoolean(p.SignerAuthorized);
        // Files is written as a signed 32-bit integer; a larger value on the wire fails decode
        // with OverflowException, reported as FormatException.
        w.WriteInt32(p.Files);
        Strings(w, p.Abilities);
        w.WriteEndArray();
        return w.Encode();
    }

    public static Preview DecodePreview(byte[] body) => Read(body, r =>
    {
        // The declared length isn't checked; a wrong count shows up as a failed read or a failed
        // ReadEndArray instead.
        RecordEncoding.ReadArrayLength(r);
        string? problem = null;
        // Null means no problem, so the package wasn't refused; any non-null must be text or the
        // read throws.
        if (r.PeekState() == CborReaderState.Null) r.ReadNull();
        else problem = r.ReadTextString();
        var name = r.ReadTextString();
        var version = r.ReadTextString();
        PublicKey? author = null;
        // The author is null when the package carries none; any other value must be a byte string.
        if (r.PeekState() == CborReaderState.Null) r.ReadNull();
        else author = new PublicKey(r.ReadByteString());
        var authorized = r.ReadBoolean();
        var files = r.ReadInt32();
        var abilities = ReadStrings(r);
        r.ReadEndArray();
        return new Preview(problem, name, version, author, authorized, files, abilities);
    });

    /// <summary>[app, screen] — the app's screen, verbatim.</summary>
    public static byte[] EncodeScreen(AppScreen s)
    {
        ArgumentNullException.ThrowIfNull(s);
        var w = RecordEncoding.NewWriter();
        w.WriteStartArray(2);
        w.WriteByteString(s.App.Bytes);
        // The screen bytes are passed through uncopied and uninterpreted; only the app reads them.
        w.WriteByteString(s.Screen);
        w.WriteEndArray();
        return w.Encode();
    }

    public static AppScreen DecodeScreen(byte[] body) => Read(body, r =>
    {
        RecordEncoding.ReadArrayLength(r);
        var app = new PublicKey(r.ReadByteString());
        var screen = r.ReadByteString();
        r.ReadEndArray();
        return new AppScreen(app, screen);
    });

    /// <summary>A request that names only an app.</summary>
    public static byte[] EncodeKey(PublicKey app)
    {
        ArgumentNullException.ThrowIfNull(app);
        var w = RecordEncoding.NewWriter();
        w.WriteByteString(app.Bytes);
        return w.Encode();
    }

    /// <summary>
    /// The body is a bare byte string with no array around it, matching EncodeKey.
    /// </summary>
    public static PublicKey DecodeKey(byte[] body) => Read(body, r => new PublicKey(r.ReadByteString()));

    /// <summary>[app, package] — a new package for an app the node has.</summary>
    public static byte[] EncodeUpdate(PublicKey app, byte[] package)
    {
        ArgumentNullException.ThrowIfNull(app);
        ArgumentNullException.ThrowIfNull(package);
        var w = RecordEncoding.NewWriter();
        w.WriteStartArray(2);
        w.WriteByteString(app.Bytes);
        w.WriteByteString(package);
        w.WriteEndArray();
        return w.Encode();
    }

    public static (PublicKey App, byte[] Package) DecodeUpdate(byte[] body) => Read(body, r =>
    {
        // Update and network requests insist on exactly 2 entries, unlike screen and preview,
        // which rely on ReadEndArray alone.
        if (RecordEncoding.ReadArrayLength(r) != 2) throw new FormatException("Bad app update.");
        var app = new PublicKey(r.ReadByteString());
        var package = r.ReadByteString();
        r.ReadEndArray();
        return (app, package);
    });

    /// <summary>[app, allow] — the owner turning an app's access to the rest of the world on or off.</summary>
    public static byte[] EncodeNetwork(PublicKey app, bool on)
    {
        ArgumentNullException.ThrowIfNull(app);
        var w = RecordEncoding.NewWriter();
        w.WriteStartArray(2);
        w.WriteByteString(app.Bytes);
        w.WriteBoolean(on);
        w.WriteEndArray();
        return w.Encode();
    }

    public static (PublicKey App, bool On) DecodeNetwork(byte[] body) => Read(body, r =>
    {
        if (RecordEncoding.ReadArrayLength(r) != 2) throw new FormatException("Bad network change.");
        var app = new PublicKey(r.ReadByteString());
        var on = r.ReadBoolean();
        r.ReadEndArray();
        return (app, on);
    });

    private static void Strings(CborWriter w, IReadOnlyList<string> items)
    {
        w.WriteStartArray(items.Count);
        foreach (var s in items) w.WriteTextString(s);
        w.WriteEndArray();
    }

    /// <remarks>A list carries at most 32 items.</remarks>
    private static List<string> ReadStrings(CborReader r)
    {
        var n = RecordEncoding.ReadArrayLength(r);
        // Checked before the list is sized; 33 or more strings refuse the whole message.
        if (n > 32) throw new FormatException("Too many items.");
        var items = new List<string>(n);
        for (var i = 0; i < n; i++) items.Add(r.ReadTextString());
        r.ReadEndArray();
        return items;
    }

    private static T Read<T>(byte[] body, Func<CborReader, T> read)
    {
        try
        {
            var r = RecordEncoding.NewReader(body);
            var v = read(r);
            // A valid message followed by extra bytes is refused, so one body decodes to exactly
            // one value.
            if (r.BytesRemaining != 0) throw new FormatException("Trailing bytes.");
            return v;
        }
        catch (Exception e) when (e is CborContentException or InvalidOperationException or OverflowException or ArgumentException)
        {
            throw new FormatException("Malformed message.", e);
        }
    }
}
