using System.Reflection;

namespace Jaw.AppKit;

/// <summary>The starter apps <c>jaw-app new</c> writes, embedded so the tool has nothing else to carry.</summary>
public static class Templates
{
    /// <summary>The names the tool offers.</summary>
    public static IReadOnlyDictionary<string, string> All { get; } = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["counter"] = "one count per person and one for everyone (individual mode, storage)",
        ["poll"] = "a room poll with one vote each (room-pseudonyms mode)",
        ["tictactoe"] = "a two-player game for a room (room-pseudonyms mode)",
        ["lightsout"] = "a single-player puzzle with a shared best score (individual mode, storage)",
        ["weather"] = "the weather for any town, fetched from Open-Meteo (individual mode, network, async)",
    };

    /// <summary>Writes the named starter app into <paramref name="folder"/> (made if it's missing).</summary>
    /// <returns>Null on success; otherwise a message saying the folder isn't empty or the template's unknown.</returns>
    public static string Create(string name, string folder)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(folder);
        // Unknown names are reported, not thrown, so the caller can print the list of templates.
        if (!All.ContainsKey(name))
        {
            return $"There's no template \"{name}\". Templates: {string.Join(", ", All.Keys)}.";
        }

        // A missing folder counts as empty and is created below; any existing entry, even a hidden
        // one, refuses the write.
        if (Directory.Exists(folder) && Directory.EnumerateFileSystemEntries(folder).Any())
        {
            return $"{folder} isn't empty.";
        }

        Directory.CreateDirectory(folder);
        var assembly = typeof(Templates).Assembly;
        // Resource names are matched after normalizing backslashes, so "Templates\counter\app.js"
        // and "Templates/counter/app.js" both match.
        var prefix = "Templates/" + name + "/";
        foreach (var resource in assembly.GetManifestResourceNames())
        {
            var normalized = resource.Replace('\\', '/');
            if (!normalized.StartsWith(prefix, StringComparison.Ordinal))
            {
                continue;
            }

            using var input = assembly.GetManifestResourceStream(resource)!;
            // The remainder after the prefix becomes the file name; a name with further slashes
            // would need its subfolder to exist already.
            using var output = File.Create(Path.Combine(folder, normalized[prefix.Length..]));
            input.CopyTo(output);
        }

        // Every new app also gets the editor stubs and a jsconfig.json.
        WriteEditorHelp(folder);
        return null;
    }

    private const string JsConfig = "{\r\n  \"compilerOptions\": { \"checkJs\": true, \"target\": \"ES2020\", \"lib\": [\"ES2020\"] },\r\n  \"include\": [\"**/*.js\", \".jaw-app/jaw-app.d.ts\"]\r\n}";

    /// <summary>The editor's config file written beside the app.</summary>
    public const string EditorConfig = "jsconfig.json";

    /// <summary>Puts the editor's stubs into <c>.jaw-app</c> and, if missing, <c>jsconfig.json</c> into <paramref name="folder"/>.</summary>
    public static void WriteEditorHelp(string folder)
    {
        ArgumentNullException.ThrowIfNull(folder);
        var scratch = Path.Combine(folder, ".jaw-app");
        Directory.CreateDirectory(scratch);
        var assembly = typeof(Templates).Assembly;
        foreach (var resource in assembly.GetManifestResourceNames().Where(r => r.Replace('\\', '/').StartsWith("Editor/", StringComparison.Ordinal)))
        {
            using var input = assembly.GetManifestResourceStream(resource)!;
            using var output = File.Create(Path.Combine(scratch, resource.Replace('\\', '/')["Editor/".Length..]));
            input.CopyTo(output);
        }

        var config = Path.Combine(folder, EditorConfig);
        // An existing jsconfig.json is left as the user wrote it; the stubs under .jaw-app are
        // always overwritten.
        if (!File.Exists(config))
        {
            File.WriteAllText(config, JsConfig + Environment.NewLine);
        }
    }
}
