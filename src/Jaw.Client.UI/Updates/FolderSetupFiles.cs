using Jaw.Core.Updates;

namespace Jaw.Client.UI.Updates;

/// <summary>Stores releases in a folder on a disk, and opens that folder for the user.</summary>
public sealed class FolderSetupFiles : ISetupFileFolder
{
    private readonly string root;
    private readonly string location;
    private readonly string showLabel;
    private readonly Func<string, Task<string?>> show;

    /// <summary>The signature file (<c>release.jaw</c>) a downloaded release keeps inside its folder, so it can be checked again later.</summary>
    public const string BundleFile = "release.jaw";

    private const string Prefix = "jaw-";

    public FolderSetupFiles(string root, string location, string showLabel, Func<string, Task<string?>> show)
    {
        this.root = root;
        this.location = location;
        this.showLabel = showLabel;
        this.show = show;
    }

    public string Location => location;
    public string ShowLabel => showLabel;

    /// <summary>The folder for a release: its version (made of letters, numbers, <c>.</c>, <c>-</c> and <c>_</c>, as a version is), shortened a little, or its number when there's no version, after its product.</summary>
    public static string FolderName(ReleaseBundle bundle)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        // Only letters, digits, '-', '.' and '_' survive, capped at 32 characters, so a version
        // like "1.2.0 beta/x" becomes "1.2.0betax".
        string version = new string(bundle.Manifest.Version.Where(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_').Take(32).ToArray());
        // The product keeps no '.' or '_', so it can never hold ".." and only its last '-' parts
        // can blur into the version's.
        string product = new string(bundle.Manifest.Product.Where(c => char.IsAsciiLetterOrDigit(c) || c == '-').Take(32).ToArray());
        // An empty version after filtering falls back to the release number in invariant digits,
        // so the name never ends in a bare '-'.
        return Prefix + product + "-" + (version.Length > 0 ? version : bundle.Manifest.Release.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    public IReadOnlyList<SavedRelease> List()
    {
        if (!Directory.Exists(root)) return [];
        List<SavedRelease> found = [];
        // Partial downloads start with '.', not the prefix, so they never show up here; ordinal
        // order keeps the list stable across cultures.
        foreach (string dir in Directory.EnumerateDirectories(root, Prefix + "*").Order(StringComparer.Ordinal))
        {
            string name = Path.GetFileName(dir);
            // A folder whose signature file is missing or unreadable is still listed, with no
            // bundle, so it can be shown as damaged and deleted.
            found.Add(new SavedRelease(name, ReadBundle(Path.Combine(dir, BundleFile))));
        }
        return found;
    }

    public Stream CreateFile(ReleaseBundle bundle, ReleaseFile file)
    {
        ArgumentNullException.ThrowIfNull(file);
        // An invalid name is refused before any folder is made, so nothing lands outside the
        // partial folder.
        if (!file.IsValid) throw new IOException("Bad file name.");
        string dir = PartialDir(bundle);
        Directory.CreateDirectory(dir);
        return new FileStream(Path.Combine(dir, file.Name), FileMode.Create, FileAccess.Write);
    }

    public void Finish(ReleaseBundle bundle)
    {
        string dir = PartialDir(bundle);
        Directory.CreateDirectory(dir);
        // The signature file is written before the move, so a finished folder always has one.
        File.WriteAllBytes(Path.Combine(dir, BundleFile), bundle.Encode());
        string target = Path.Combine(root, FolderName(bundle));
        // A release saved again replaces the older copy of the same folder name rather than
        // failing the move.
        if (Directory.Exists(target)) Directory.Delete(target, recursive: true);
        Directory.Move(dir, target);
    }

    public void Discard(ReleaseBundle bundle)
    {
        string dir = PartialDir(bundle);
        if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
    }

    public Stream? OpenFile(SavedRelease release, ReleaseFile file)
    {
        ArgumentNullException.ThrowIfNull(file);
        string? dir = DirOf(release);
        if (dir == null || !file.IsValid) return null;
        string path = Path.Combine(dir, file.Name);
        if (!File.Exists(path)) return null;
        return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
    }

    public void Delete(SavedRelease release)
    {
        string? dir = DirOf(release);
        if (dir != null && Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
    }

    public Task<string?> ShowAsync(SavedRelease release)
    {
        string? dir = DirOf(release);
        return dir == null || !Directory.Exists(dir)
            ? Task.FromResult<string?>("The files aren't there any more.")
            : show(dir);
    }

    /// <summary>The folder of a release, by its name only — so a made-up name can't escape the setup folder.</summary>
    private string? DirOf(SavedRelease release)
    {
        ArgumentNullException.ThrowIfNull(release);
        string name = release.Name;
        // Only names this class could have made pass: the prefix, the same character set, and no
        // "..", so Path.Combine stays under the root.
        if (!name.StartsWith(Prefix, StringComparison.Ordinal)
            || !name.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_')
            || name.Contains("..", StringComparison.Ordinal)) return null;
        return Path.Combine(root, name);
    }

    /// <summary>A hidden folder of its own, inside the setup folder, for a download that's underway.</summary>
    private string PartialDir(ReleaseBundle bundle) => Path.Combine(root, "." + FolderName(bundle) + ".partial");

    /// <summary>Reads the signature file of a release folder — none, if it is missing or can't be read.</summary>
    private static ReleaseBundle? ReadBundle(string path)
    {
        try
        {
            FileInfo file = new(path);
            // Anything over 80 KB is taken as not a signature file and never read into memory.
            return file.Exists && file.Length <= ReleaseBundle.MaxEncodedLength
                ? ReleaseBundle.Decode(File.ReadAllBytes(path))
                : null;
        }
        catch (Exception ex) when (ex is FormatException or IOException or UnauthorizedAccessException) { return null; }
    }
}
