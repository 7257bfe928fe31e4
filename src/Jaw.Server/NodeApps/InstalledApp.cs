using Jaw.Core.Crypto;
using Jaw.Core.Files;
using Jaw.Core.NodeApps;

namespace Jaw.Server.NodeApps;

/// <summary>An app the server has unpacked and is willing to run for its owner.</summary>
public sealed record InstalledApp(
    PublicKey Id,
    string Folder,
    ContainerHeader Header,
    AppManifest Manifest,
    string Script,
    DateTimeOffset InstalledAt)
{
    /// <summary>Where the app's own persistent data lives.</summary>
    public string DataFolder => Path.Combine(Folder, "data");

    /// <summary>Where each session's state is kept, one file per session key.</summary>
    public string SessionsFolder => Path.Combine(Folder, "sessions");
}
