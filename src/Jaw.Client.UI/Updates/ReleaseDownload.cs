/*
 * Downloads every file of a signed release from a node in chunks, writing each one to a
 * caller-supplied stream while hashing it with SHA-256 and comparing the hash with the manifest.
 * DownloadAsync returns null on success, or a user-facing message when a chunk is missing or out
 * of bounds, a hash differs or saving fails. MatchesAsync rehashes an existing stream against one
 * listed file. The remaining helpers turn checks, product keys and byte counts into plain words.
 */
using System.Security.Cryptography;
using Jaw.Client.UI.Network;
using Jaw.Core.Updates;

namespace Jaw.Client.UI.Updates;

/// <summary>
/// Brings a signed release down from a node and checks what came down.
/// </summary>
public static class ReleaseDownload
{
    /// <summary>
    /// Files are fetched in manifest order by index. openTarget is called once per file, and that
    /// stream is disposed before the hash is compared, so a mismatching file has already been
    /// written.
    /// </summary>
    public static async Task<string?> DownloadAsync(
        NodeConnection connection,
        ReleaseBundle bundle,
        Func<ReleaseFile, Stream> openTarget,
        Action<double>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(bundle);
        ArgumentNullException.ThrowIfNull(openTarget);

        var manifest = bundle.Manifest;
        // Clamped to 1 so a release with zero total size cannot divide by zero in the progress
        // ratio.
        var total = Math.Max(1L, manifest.TotalSize);
        long done = 0;

        try
        {
            for (var i = 0; i < manifest.Files.Count; i++)
            {
                var file = manifest.Files[i];
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                await using (var target = openTarget(file))
                {
                    // The offset advances by whatever length the node returns, and a zero-size
                    // file requests no chunks.
                    for (long offset = 0; offset < file.Size;)
                    {
                        var chunk = await connection.GetUpdateChunkAsync(new(manifest.Product, manifest.Release, i, offset));
                        // An empty chunk would loop forever, and one past the listed size would
                        // overrun the file, so both end the download. For example, with size 100
                        // and offset 80, a 30-byte chunk reaches 110 and stops.
                        if (chunk is null || chunk.Length == 0 || offset + chunk.Length > file.Size)
                            return "The download stopped. Try again later.";

                        await target.WriteAsync(chunk);
                        hash.AppendData(chunk);
                        offset += chunk.Length;
                        done += chunk.Length;
                        progress?.Invoke((double)done / total);
                    }
                }

                if (!CryptographicOperations.FixedTimeEquals(hash.GetHashAndReset(), file.Sha256))
                    return "The download didn't match the signed release.";
            }
            return null;
        }
        catch (IOException) { return "Couldn't save the download."; }
        catch (UnauthorizedAccessException) { return "Couldn't save the download."; }
    }

    /// <summary>True when <paramref name="stream"/> is exactly the file the release lists.</summary>
    public static async Task<bool> MatchesAsync(Stream stream, ReleaseFile file)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(file);

        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Reads in 256 KiB blocks.
        var buffer = new byte[256 << 10];
        long size = 0;
        int read;
        while ((read = await stream.ReadAsync(buffer)) > 0)
        {
            size += read;
            // Rejects an overlong stream at once, without hashing the rest.
            if (size > file.Size) return false;
            hash.AppendData(buffer, 0, read);
        }
        // The size test catches a short stream, which the loop lets through.
        return size == file.Size && CryptographicOperations.FixedTimeEquals(hash.GetHashAndReset(), file.Sha256);
    }

    /// <summary>Plain words for a release check, for someone about to install something.</summary>
    public static string Describe(ReleaseCheck check, int pinnedRoots) => check switch
    {
        ReleaseCheck.Ok => "Signed by the Jaw release key.",
        ReleaseCheck.UnknownRoot when pinnedRoots == 0 => "Can't be checked: this build of Jaw has no release keys.",
        ReleaseCheck.UnknownRoot => "Not valid: it isn't signed by a release key this app trusts.",
        ReleaseCheck.CertificateExpired => "Not valid any more: the key that signed it has expired.",
        ReleaseCheck.KeyRevoked => "Not valid: the key that signed it has been withdrawn.",
        ReleaseCheck.NotNewer or ReleaseCheck.WrongProduct => "Not valid for this app.",
        _ => "Not valid: its signature is broken, so the files may have been tampered with."
    };

    /// <summary>
    /// Unknown product keys are shown as given.
    /// </summary>
    public static string ProductName(string product) => product switch
    {
        "server" => "Node (server, any OS with .NET 10)",
        "windows-x64" => "Windows app",
        "android" => "Android app",
        "api" => "Jaw API (bot SDK packages and an example bot)",
        _ => product
    };

    /// <summary>
    /// For example, 1,572,864 bytes gives "1.5 MB". Anything under 2048 bytes, zero included, shows
    /// as "1 KB".
    /// </summary>
    public static string Size(long bytes) => bytes switch
    {
        < 1 << 20 => $"{Math.Max(1L, bytes / 1024)} KB",
        < 1 << 30 => $"{bytes / 1048576.0:0.#} MB",
        _ => $"{bytes / 1073741824.0:0.##} GB"
    };
}
