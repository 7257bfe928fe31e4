/*
 * Parses and checks a node app's manifest JSON into an immutable record, and turns the granted
 * limits into plain-language lines. Parse reads the root object field by field, fills defaults for
 * absent fields, checks each against the constants below, and rethrows JSON syntax and type errors
 * as FormatException, so callers catch one exception type. Abilities reads only the parsed fields,
 * using Size to format storage.
 */
using System.Text.Json;
using Jaw.Core.Files;

namespace Jaw.Core.NodeApps;

/// <summary>
/// A community node app's <c>manifest.json</c>: what it's called, what it does, which entry point
/// runs, which session modes it offers (identity never enters an app), and the limits it asks for.
/// Parsing is strict: an absent <c>manifest.json</c> is not an error to the caller (they guard with
/// <c>Has</c>), but a <i>malformed</i> one is.
/// </summary>
/// <param name="RunMilliseconds">How much compute time each action may take.</param>
/// <param name="MemoryMegabytes">The memory cap of one run.</param>
public sealed record AppManifest(
	string Name,
	string Description,
	string Main,
	IReadOnlyList<SessionMode> Modes,
	long StorageBytes,
	int RunMilliseconds,
	int MemoryMegabytes,
	IReadOnlyList<string> NetworkHosts)
{
	public const string FileName = "manifest.json";

	public const int MaxJsonBytes = 16 * 1024;

	public const int MaxNameLength = 48;

	public const int MaxDescriptionLength = 300;

	/// <summary>State is on the one node that owns it, but state must stay cheap.</summary>
	public const long MaxStorageBytes = 16L * 1024 * 1024;

	public const int MaxRunMilliseconds = 2000;

	public const int MaxMemoryMegabytes = 128;

	public const int DefaultRunMilliseconds = 200;

	public const int DefaultMemoryMegabytes = 16;

	/// <summary>The wildcard <c>network</c> entry that lets outward calls reach any https host.</summary>
	public const string AnyHost = "any";

	/// <summary>
	/// Parse rejects "any" mixed with other hosts, so a parsed manifest with the wildcard always
	/// has exactly one entry.
	/// </summary>
	public bool ReachesAnyHost => NetworkHosts.Count == 1 && NetworkHosts[0] == AnyHost;

	/// <summary>
	/// What the app may do, one line each, in plain words.
	/// </summary>
	public IEnumerable<string> Abilities()
	{
		yield return $"Runs up to {RunMilliseconds} ms and {MemoryMegabytes} MB per action";
		yield return StorageBytes > 0
			? $"Keeps up to {Size(StorageBytes)} of its own data on this node"
			: "Keeps no data of its own beyond each session";
		if (NetworkHosts.Count > 0)
		{
			yield return ReachesAnyHost
				? "Reaches any website (https), through this node"
				: $"Reaches {string.Join(", ", NetworkHosts)} (https), through this node";
		}

		yield return "Sessions: " + string.Join(", ", Modes.Select(m => m switch
		{
			SessionMode.Room => "shared in a room",
			SessionMode.RoomPseudonyms => "shared in a room, telling members apart",
			_ => "one per person",
		}));
	}

	public static AppManifest Parse(string json)
	{
		ArgumentNullException.ThrowIfNull(json);
		// Checked before parsing, so oversized input never reaches the JSON parser.
		if (json.Length > MaxJsonBytes)
		{
			throw new FormatException($"The manifest is at most {MaxJsonBytes / 1024} KB.");
		}

		try
		{
			using JsonDocument document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 8 });
			JsonElement root = document.RootElement;
			if (root.ValueKind != JsonValueKind.Object)
			{
				throw new FormatException("The manifest is a JSON object.");
			}

			string name = Str(root, "name");
			// Rejects control characters such as newlines, so the name shows on one line.
			if (name.Length is < 1 or > MaxNameLength || name.Any(char.IsControl))
			{
				throw new FormatException($"The manifest needs a \"name\" of 1 to {MaxNameLength} characters.");
			}

			string description = Str(root, "description");
			// May be empty, because Str returns "" when the field is absent or null.
			if (description.Length > MaxDescriptionLength
				|| description.Any(char.IsControl))
			{
				throw new FormatException($"Descriptions are at most {MaxDescriptionLength} characters, on one line.");
			}

			string? entryRaw = Str(root, "main");
			// Str never returns null, so only a missing, null or empty "main" falls back to
			// main.js.
			string entry = entryRaw is { Length: > 0 } ? entryRaw : "main.js";
			// The ordinal comparison means "App.JS" is rejected.
			if (!PackageArchive.IsSafePath(entry) || !entry.EndsWith(".js", StringComparison.Ordinal))
			{
				throw new FormatException("\"main\" is a .js file inside the package.");
			}

			// A missing "modes" defaults to Individual. Distinct folds duplicates, so
			// ["room","room"] becomes [Room]. A non-string element makes GetString throw
			// InvalidOperationException, which the catch below rewraps.
			List<SessionMode> modes = root.TryGetProperty("modes", out JsonElement modesEl)
				? modesEl.EnumerateArray().Select(x =>
				{
					string mode = x.GetString()!;
					return mode switch
					{
						"individual" => SessionMode.Individual,
						"room" => SessionMode.Room,
						"room-pseudonyms" => SessionMode.RoomPseudonyms,
						_ => throw new FormatException($"Unknown mode \"{mode}\" (individual, room, room-pseudonyms).")
					};
				}).Distinct().ToList()
				: [SessionMode.Individual];
			// Only an explicitly empty array reaches this check.
			if (modes.Count == 0)
			{
				throw new FormatException("\"modes\" lists at least one mode.");
			}

			// A fractional value such as 1.5 makes GetInt64 or GetInt32 throw FormatException,
			// which passes out unchanged. A value of 10 runMilliseconds is accepted, while 5 is
			// rejected below.
			long storage = root.TryGetProperty("storageBytes", out JsonElement storageEl) ? storageEl.GetInt64() : 0;
			int runtime = root.TryGetProperty("runMilliseconds", out JsonElement runtimeEl)
				? runtimeEl.GetInt32()
				: DefaultRunMilliseconds;
			int memory = root.TryGetProperty("memoryMegabytes", out JsonElement memoryEl)
				? memoryEl.GetInt32()
				: DefaultMemoryMegabytes;
			if (storage is < 0 or > MaxStorageBytes || runtime is < 10 or > MaxRunMilliseconds || memory is < 4 or > MaxMemoryMegabytes)
			{
				throw new FormatException($"Limits: storageBytes 0-{MaxStorageBytes}, runMilliseconds 10-{MaxRunMilliseconds}, memoryMegabytes 4-{MaxMemoryMegabytes}.");
			}

			// Entries are trimmed and lowercased, so " API.Example.com " becomes "api.example.com"
			// and "ANY" becomes the wildcard. A null entry becomes "" and then fails the host
			// check.
			List<string> hosts = root.TryGetProperty("network", out JsonElement hostsEl)
				? hostsEl.EnumerateArray().Select(x => (x.GetString() ?? "").Trim().ToLowerInvariant()).ToList()
				: [];
			if (hosts.Contains(AnyHost))
			{
				if (hosts.Count != 1)
				{
					throw new FormatException($"\"network\": [\"{AnyHost}\"] stands alone; list host names or \"{AnyHost}\", not both.");
				}
			}
			else if (hosts.Count > 16 || hosts.Any(h =>
				Uri.CheckHostName(h) != UriHostNameType.Dns || !h.Contains('.', StringComparison.Ordinal)))
			{
				// Each host must be a DNS name with a dot, so "localhost" and IP addresses are
				// rejected.
				throw new FormatException("\"network\" lists up to 16 host names (like api.example.com), or is [\"any\"].");
			}

			return new AppManifest(name, description, entry, modes, storage, runtime, memory, hosts);
		}
		catch (JsonException ex)
		{
			throw new FormatException("The manifest isn't valid JSON: " + ex.Message, ex);
		}
		catch (InvalidOperationException ex)
		{
			// GetString, GetInt32 and EnumerateArray throw this when a field has the wrong JSON
			// kind, for example "name": 5.
			throw new FormatException("A manifest field has the wrong type: " + ex.Message, ex);
		}
	}

	/// <summary>
	/// Absent and null both give "". Any other non-string kind throws, and Parse rewraps that.
	/// </summary>
	private static string Str(JsonElement e, string name) =>
		e.TryGetProperty(name, out JsonElement value) && value.ValueKind != JsonValueKind.Null
			? value.GetString() ?? ""
			: "";

	/// <summary>
	/// Integer division truncates, so 1572864 gives "1 MB" and 1536 gives "1 KB". Math.Max turns
	/// 100 bytes into "1 KB" rather than "0 KB".
	/// </summary>
	private static string Size(long bytes) => bytes >= 1024 * 1024
		? $"{bytes / (1024 * 1024)} MB"
		: $"{Math.Max(1, bytes / 1024)} KB";
}
