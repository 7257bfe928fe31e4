using Jaw.Client.UI.Network;
using Jaw.Core.Records;

namespace Jaw.Bots;

/// <summary>Reads the bootstrap list from a file. A missing or unreadable file is treated as absent.</summary>
internal sealed class FileBootstrapSource : IBootstrapSource
{
    /// <summary>
    /// Kept from construction and never reassigned, so every load reads the same file.
    /// </summary>
    private readonly string _path;

    /// <summary>
    /// The path is stored as given and only checked on each load, so a file created later is picked
    /// up.
    /// </summary>
    public FileBootstrapSource(string path) => _path = path;

    /// <summary>
    /// Returns null rather than throwing when there is no usable list, so callers must treat null
    /// as no bootstrap nodes.
    /// </summary>
    public async Task<BootstrapList?> LoadAsync(CancellationToken cancellationToken)
    {
        // Only I/O, access and format failures become null; cancellation and any other exception
        // still reach the caller. A file deleted after the existence check is read as absent too.
        try { return File.Exists(_path) ? BootstrapList.Decode(await File.ReadAllBytesAsync(_path, cancellationToken).ConfigureAwait(false)) : null; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or FormatException) { return null; }
    }
}
