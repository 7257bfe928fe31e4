/*
 * Builds and reads single-file zip packages of path-addressed files, under fixed limits on count,
 * size, path shape and duplicates. Build runs Check on the declared sizes, then writes entries in
 * ordinal path order with a fixed timestamp, so equal input gives equal bytes. Read walks the
 * entries, skipping directory entries and rejecting unsafe paths, symbolic links and
 * case-insensitive duplicates. It decompresses each file through ReadCapped against a limit that
 * shrinks as the running total grows, and any malformed zip comes out as FormatException.
 */
using System.IO.Compression;

namespace Jaw.Core.Files;

/// <summary>
/// A package in one file: a plain deflate-compressed zip.
///
/// Reading one is strict: only safe paths, no link, no duplicate, and a cap
/// on the entries, their sizes and the total, as decompressed.
/// </summary>
public static class PackageArchive
{
    public const int MaxFiles = 1000;
    /// <summary>
    /// 16 MiB per file and 64 MiB in all; the messages shift these right by 20 to print 16 and 64.
    /// </summary>
    public const long MaxFileBytes = 16 * 1024 * 1024;
    public const long MaxTotalBytes = 64 * 1024 * 1024;
    public const int MaxPathLength = 260;
    public const int MaxDepth = 16;
    /// <summary>
    /// The upper four bits of a Unix mode give the file type, and 0xA000 is the symlink type.
    /// </summary>
    private const int UnixTypeMask = 0xF000;
    private const int UnixSymlink = 0xA000;

    public static bool IsSafePath(string? path)
    {
        // A path that is null, empty or over 260 characters is refused; otherwise it is split on
        // '/' and each of at most 16 segments must pass SafeFileName.IsValid.
        if (path is not { Length: > 0 and <= MaxPathLength }) return false;
        var parts = path.Split('/');
        return parts.Length <= MaxDepth && parts.All(SafeFileName.IsValid);
    }

    public static byte[] Build(IReadOnlyCollection<PackageEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        // Declared sizes are checked before any bytes are written, so a bad entry throws
        // ArgumentException and no partial archive comes back.
        Check(entries.Select(e => (e.Path, (long)e.Data.Length)),
            message => new ArgumentException(message, nameof(entries)));
        using var result = new MemoryStream();
        using (var zip = new ZipArchive(result, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var entry in entries.OrderBy(e => e.Path, StringComparer.Ordinal))
            {
                // No date of its own: the same package must build the same bytes on any machine.
                var made = zip.CreateEntry(entry.Path, CompressionLevel.Optimal);
                made.LastWriteTime = new DateTimeOffset(2000, 1, 1, 0, 0, 0, TimeSpan.Zero);
                using var stream = made.Open();
                stream.Write(entry.Data);
            }
        // Runs after the ZipArchive is disposed, which writes the central directory; leaveOpen
        // keeps result usable for that.
        return result.ToArray();
    }

    public static IReadOnlyList<PackageEntry> Read(byte[] zipBytes)
    {
        ArgumentNullException.ThrowIfNull(zipBytes);
        try
        {
            using var zip = new ZipArchive(new MemoryStream(zipBytes, writable: false), ZipArchiveMode.Read);
            // Directory entries are counted here as well, so leave room for them.
            if (zip.Entries.Count > MaxFiles * 2)
                throw new FormatException($"A package holds at most {MaxFiles} files.");
            var result = new List<PackageEntry>();
            // Case-insensitive, so 'A.txt' and 'a.txt' count as the same name, as in Check.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long total = 0;
            foreach (var entry in zip.Entries)
            {
                var path = entry.FullName;
                // A zip may write a directory as an entry of its own: nothing to keep.
                if (path.EndsWith('/') && entry.Length == 0) continue;
                if (!IsSafePath(path))
                    throw new FormatException($"Unsafe path in package: {Printable(path)}");
                // Unix attributes, when the writer filled them: no links.
                if ((entry.ExternalAttributes >> 16 & UnixTypeMask) == UnixSymlink)
                    throw new FormatException($"Links aren't allowed in packages: {Printable(path)}");
                if (!seen.Add(path))
                    throw new FormatException($"Two files with the same name: {Printable(path)}");
                // Only kept files are counted here, so the real cap is MaxFiles even though up to
                // 2000 entries passed the check above.
                if (result.Count >= MaxFiles)
                    throw new FormatException($"A package holds at most {MaxFiles} files.");
                // The limit is the smaller of the per-file cap and what remains of the total:
                // after 60 MiB has been read, the next file may decompress to 4 MiB at most.
                var bytes = ReadCapped(entry, Math.Min(MaxFileBytes, MaxTotalBytes - total));
                total += bytes.Length;
                result.Add(new PackageEntry(path, bytes));
            }
            return result;
        }
        catch (InvalidDataException e)
        {
            // Corrupt zip data raises InvalidDataException from the zip library; callers only ever
            // see FormatException.
            throw new FormatException("This isn't a valid zip.", e);
        }
    }

    /// <summary>
    /// Applies Build's limits to declared sizes; fail builds the exception, so the caller chooses
    /// its type.
    /// </summary>
    private static void Check(IEnumerable<(string Path, long Size)> files, Func<string, Exception> fail)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        var count = 0;
        foreach (var (path, size) in files)
        {
            if (!IsSafePath(path)) throw fail($"Unsafe path: {Printable(path)}");
            if (!seen.Add(path)) throw fail($"Two files with the same name: {Printable(path)}");
            // The count rises first, and total only grows when the earlier tests pass, because ||
            // stops at the first true test.
            if (++count > MaxFiles || size > MaxFileBytes || (total += size) > MaxTotalBytes)
                throw fail($"A package holds at most {MaxFiles} files, " +
                    $"{MaxFileBytes >> 20} MB each and {MaxTotalBytes >> 20} MB in all.");
        }
    }

    private static byte[] ReadCapped(ZipArchiveEntry entry, long limit)
    {
        using var stream = entry.Open();
        using var result = new MemoryStream();
        var buffer = new byte[81920];
        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            // Measured on decompressed bytes as they arrive, not on the size the entry header
            // claims, and thrown before the buffer passes the limit.
            if (result.Length + read > limit)
                throw new FormatException($"A package holds files of at most {MaxFileBytes >> 20} MB and {MaxTotalBytes >> 20} MB in all.");
            result.Write(buffer, 0, read);
        }
        return result.ToArray();
    }

    /// <summary>
    /// Keeps at most 80 characters and turns control characters into '?', so error messages stay
    /// one short line.
    /// </summary>
    private static string Printable(string path) =>
        new(path.Take(80).Select(c => char.IsControl(c) ? '?' : c).ToArray());
}

/// <summary>
/// One file of a package: its slash-separated path and its uncompressed bytes.
/// </summary>
public sealed record PackageEntry(string Path, byte[] Data);
