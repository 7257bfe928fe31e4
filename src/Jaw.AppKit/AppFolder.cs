using Jaw.Core.NodeApps;
using Jaw.NodeApps;

namespace Jaw.AppKit;

/// <summary>An app's folder as read from disk: its manifest, its main script, and what keeps it from running.</summary>
public sealed class AppFolder
{
    private AppFolder(string path, AppManifest manifest, string script, IReadOnlyList<string> problems)
    {
        Path = path;
        Manifest = manifest;
        Script = script;
        Problems = problems;
    }

    /// <summary>The folder, as a full path.</summary>
    public string Path { get; }

    /// <summary>The manifest; null when it's missing or doesn't parse.</summary>
    public AppManifest Manifest { get; }

    /// <summary>The main script; null unless it's there, small enough and parses.</summary>
    public string Script { get; }

    /// <summary>Why the app can't run, one line each; empty when it can.</summary>
    public IReadOnlyList<string> Problems { get; }

    /// <summary>Reads the manifest and the script it names, checked as a node checks a package.</summary>
    public static AppFolder Load(string folder)
    {
        var path = System.IO.Path.GetFullPath(folder);
        var manifestFile = System.IO.Path.Combine(path, AppManifest.FileName);
        AppManifest manifest = null;
        try
        {
            if (!File.Exists(manifestFile))
            {
                return new AppFolder(path, null, null, [$"There's no {AppManifest.FileName} in {path}."]);
            }

            manifest = AppManifest.Parse(File.ReadAllText(manifestFile));
            var scriptFile = System.IO.Path.Combine(path, manifest.Main);
            if (!File.Exists(scriptFile) || new FileInfo(scriptFile).Length > NodeAppRuntime.MaxScriptBytes)
            {
                return new AppFolder(path, manifest, null, [$"The app needs {manifest.Main}, at most {NodeAppRuntime.MaxScriptBytes / 1024} KB."]);
            }

            var script = File.ReadAllText(scriptFile);
            return NodeAppRuntime.CheckSyntax(script) is { } error
                ? new AppFolder(path, manifest, null, [manifest.Main + " doesn't parse: " + error])
                : new AppFolder(path, manifest, script, []);
        }
        catch (FormatException ex)
        {
            return new AppFolder(path, null, null, [AppManifest.FileName + ": " + ex.Message]);
        }
        catch (IOException ex)
        {
            // A file an editor is still writing; the watch reloads again once it settles.
            return new AppFolder(path, manifest, null, [ex.Message]);
        }
    }
}
