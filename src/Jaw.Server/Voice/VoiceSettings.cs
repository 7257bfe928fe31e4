using System.Text.Json;
using System.Text.Json.Serialization;
using Jaw.Core.Protocol;
using Jaw.Server.Persistence;

namespace Jaw.Server.Voice;

/// <summary>
/// Whether this node takes part in calls, changeable without a restart: the Settings screen's
/// calls page sets it. Persisted in the node's data directory, so the choice survives a
/// restart; read from there at start over the configuration file's defaults.
/// </summary>
/// <remarks>
/// The configuration's own setting is the floor: a key set there (an appliance fleet with
/// calls fixed off) is shown to the owner as fixed and can't be raised here.
/// </remarks>
public sealed partial class VoiceSettings
{
    /// <summary>
    /// The same keys VoiceOptions reads, so a value in the configuration file pins the matching
    /// switch here.
    /// </summary>
    private const string EnabledKey = "Jaw:Voice:Enabled";
    private const string HostForOthersKey = "Jaw:Voice:HostForOthers";

    internal sealed class Saved
    {
        /// <summary>
        /// Both default to on, matching a node that has no saved file.
        /// </summary>
        public bool Enabled { get; set; } = true;

        public bool HostForOthers { get; set; } = true;
    }

    /// <summary>The file, in the node's data directory.</summary>
    public const string FileName = "voice-settings.json";

    private readonly NodeDataPaths _paths;
    private readonly ILogger<VoiceSettings> _logger;
    private readonly System.Threading.Lock _lock = new();
    private Saved _saved;

    public VoiceSettings(IConfiguration configuration, NodeDataPaths paths, ILogger<VoiceSettings> logger)
    {
        _paths = paths;
        _logger = logger;
        // The saved choices are read once, at construction; edits made to the file while the node
        // runs aren't picked up until the next start.
        _saved = Load(System.IO.Path.Combine(_paths.DataDirectory, FileName), _logger);
        var fixedKeySource = new[]
        {
            ("Enabled", EnabledKey),
            ("HostForOthers", HostForOthersKey),
        };
        // A key counts as fixed only when it parses as false. "true", a missing key or an
        // unparseable value leaves the owner free to change it.
        Fixed =
        [
            .. fixedKeySource
                .Where(k => IsOff(configuration[k.Item2]))
                .Select(k => k.Item1),
        ];
    }

    /// <summary>
    /// Fires after a change, whoever made it.
    /// </summary>
    public event System.Action? Changed;

    /// <summary>The state as the Settings screen wants it: current values and what's fixed.</summary>
    public VoiceMessages.Settings Info() => new(Enabled, HostForOthers, Fixed);

    /// <summary>
    /// Sets the state, persisted. Refused, with the reason, when the configuration has
    /// fixed the state off: only its operator decides that.
    /// </summary>
    public string? Change(VoiceMessages.Settings wanted)
    {
        ArgumentNullException.ThrowIfNull(wanted);
        // Only turning a fixed switch on is refused; asking for it off always succeeds.
        if ((wanted.Enabled && Fixed.Contains("Enabled")) ||
            (wanted.HostForOthers && Fixed.Contains("HostForOthers")))
        {
            return "That's turned off in the node's configuration; only its operator can change it.";
        }
        lock (_lock)
        {
            // The in-memory state and the file are replaced under one lock, so concurrent changes
            // can't interleave their writes.
            _saved = new Saved
            {
                Enabled = wanted.Enabled,
                HostForOthers = wanted.HostForOthers,
            };
            var path = System.IO.Path.Combine(_paths.DataDirectory, FileName);
            // The file is written beside itself and then moved over the old one, so a crash
            // partway through leaves either the old file or the new one, never a half-written
            // file.
            var temp = path + ".tmp";
            System.IO.Directory.CreateDirectory(_paths.DataDirectory);
            System.IO.File.WriteAllText(temp, JsonSerializer.Serialize(_saved, VoiceSettingsJson.Default.Saved));
            System.IO.File.Move(temp, path, overwrite: true);
        }
        // Logging and the Changed event run outside the lock, so a handler that reads Enabled
        // can't deadlock.
        LogChanged(wanted.Enabled, wanted.HostForOthers);
        Changed?.Invoke();
        return null;
    }

    /// <summary>Whether the node places and answers calls: the configuration's and the saved setting's.</summary>
    public bool Enabled
    {
        get
        {
            lock (_lock) return !Fixed.Contains("Enabled") && _saved.Enabled;
        }
    }

    /// <summary>Whether the node hosts other nodes' calls; never while calls are off.</summary>
    public bool HostForOthers
    {
        get
        {
            // Enabled takes the same lock again; System.Threading.Lock allows the same thread to
            // re-enter, so this nested take is allowed.
            lock (_lock) return Enabled && !Fixed.Contains("HostForOthers") && _saved.HostForOthers;
        }
    }

    /// <summary>The keys the configuration has fixed, named as the Settings screen names them; empty for a node that didn't fix any.</summary>
    public IReadOnlyList<string> Fixed { get; }

    /// <summary>
    /// IsOff("False") is true, and IsOff(null) and IsOff("0") are false.
    /// </summary>
    private static bool IsOff(string? value) => bool.TryParse(value, out var parsed) && !parsed;

    private static Saved Load(string path, ILogger logger)
    {
        // A missing file gives the defaults. Only a JsonException is caught; an I/O failure while
        // reading goes on to the constructor.
        if (!System.IO.File.Exists(path)) return new Saved();
        try
        {
            // A file holding the JSON literal null deserializes to null, which is then replaced by
            // the defaults.
            return JsonSerializer.Deserialize(System.IO.File.ReadAllText(path), VoiceSettingsJson.Default.Saved)
                ?? new Saved();
        }
        catch (JsonException)
        {
            // Unreadable state means defaults, logged where the owner looks; the next
            // change rewrites the file.
            LogUnreadable(logger, path);
            return new Saved();
        }
    }

    [LoggerMessage(Level = LogLevel.Information,
        Message = "Voice settings changed by an owner: calls {Enabled}, hosting for other nodes {HostForOthers}")]
    private partial void LogChanged(bool enabled, bool hostForOthers);

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "Couldn't read {Path}; voice settings start from their defaults")]
    private static partial void LogUnreadable(ILogger logger, string path);
}

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, WriteIndented = true)]
[JsonSerializable(typeof(VoiceSettings.Saved))]
internal sealed partial class VoiceSettingsJson : JsonSerializerContext;
