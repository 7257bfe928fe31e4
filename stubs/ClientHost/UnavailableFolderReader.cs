// Stand-in for the Windows folder picker that reads a folder to package (003's WindowsFolderReader): this host
// has no folder dialog, so it says picking a folder is unavailable and the signed-files panel hides its button.
using Jaw.Client.UI.Files;

namespace Jaw.ClientHost;

/// <summary>A folder reader that can't pick folders here.</summary>
internal sealed class UnavailableFolderReader : IFolderReader
{
    public string? Unavailable => "This host has no folder dialog.";

    public Task<(PickedFolder? folder, string? error)> PickAsync() => Task.FromResult<(PickedFolder?, string?)>((null, Unavailable));
}
