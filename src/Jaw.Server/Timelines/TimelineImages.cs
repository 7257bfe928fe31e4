using Jaw.Core.Identity;
using Jaw.Core.Timelines;

namespace Jaw.Server.Timelines;

/// <summary>Images downloaded for timelines, each named by the digest of its bytes
/// (<see cref="TimelineImageRef"/>), kept as <c>.jpg</c> files in their own directory, or in memory when
/// no directory is given. Images kept for other users (<c>forOthers</c>) are bounded in total by
/// <see cref="TimelineOptions.MaxImageBytesForOthers"/>, and <see cref="Sweep"/> drops every image no
/// longer referred to.</summary>
public sealed class TimelineImages
{
    private readonly TimelineOptions _options;
    private readonly string? _directory;
    private readonly Lock _lock = new();
    private readonly Dictionary<string, (long Size, bool ForOthers)> _sizes = new(StringComparer.Ordinal);
    private bool _loaded;
    private readonly Dictionary<string, byte[]> _memory = new(StringComparer.Ordinal); // when no directory is kept (tests)

    public TimelineImages(TimelineOptions options, string? directory)
    {
        _options = options;
        _directory = directory;
    }

    private string PathOf(TimelineImageRef image) => Path.Combine(_directory!, image.Name + ".jpg");

    private void EnsureLoaded()
    {
        if (_loaded || _directory is null) return;
        // Set before the directory check so a missing directory is not probed again on every call.
        _loaded = true; // images already on disk count as kept for others until a sweep settles them
        if (!Directory.Exists(_directory)) return;
        foreach (var file in Directory.EnumerateFiles(_directory, "*.jpg"))
            _sizes[Path.GetFileNameWithoutExtension(file)] = (new FileInfo(file).Length, true);
    }

    public bool Has(TimelineImageRef image)
    {
        ArgumentNullException.ThrowIfNull(image);
        using (_lock.EnterScope())
        {
            EnsureLoaded();
            return _sizes.ContainsKey(image.Name);
        }
    }

    /// <summary>Stores <paramref name="data"/> under <paramref name="image"/> — refusing a digest that
    /// doesn't match the bytes, a JPEG that isn't acceptable (<see cref="TimelineImage.IsAcceptable"/>), or (for
    /// <paramref name="forOthers"/> images) one that would exceed the byte cap for others. Returns null on
    /// success, otherwise the reason.</summary>
    public string? Put(TimelineImageRef image, byte[] data, bool forOthers)
    {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentNullException.ThrowIfNull(data);
        // The digest is checked before the lock, so bytes that do not hash to the name are never
        // stored.
        if (!image.Matches(data) || !TimelineImage.IsAcceptable(data)) return "An image must be a JPEG of at most 1600 pixels a side and 1 MB.";
        using (_lock.EnterScope())
        {
            EnsureLoaded();
            // A second Put of the same digest keeps the first entry's ForOthers flag, even when
            // the new call passes a different one.
            if (_sizes.ContainsKey(image.Name)) return null; // already here
            // The total is summed on every call; with the default cap of 300 MiB, a 2 MB image is
            // refused once kept others' images exceed 298 MiB. Local images never count toward or
            // hit this cap.
            if (forOthers && _sizes.Values.Where(s => s.ForOthers).Sum(s => s.Size) + data.Length > _options.MaxImageBytesForOthers) return "This node has no room for more images.";
            if (_directory != null)
            {
                Directory.CreateDirectory(_directory);
                File.WriteAllBytes(PathOf(image), data);
            }
            else
                _memory[image.Name] = data;
            // Recorded only after the write succeeds, so a failed write leaves the size map
            // unchanged.
            _sizes[image.Name] = (data.Length, forOthers);
            return null;
        }
    }

    /// <summary>The stored bytes — re-read on each call — or null if absent.</summary>
    public byte[]? Get(TimelineImageRef image)
    {
        ArgumentNullException.ThrowIfNull(image);
        using (_lock.EnterScope())
        {
            EnsureLoaded();
            if (!_sizes.ContainsKey(image.Name)) return null;
            if (_directory == null) return _memory.GetValueOrDefault(image.Name);
            try
            {
                var data = File.ReadAllBytes(PathOf(image));
                // A file whose bytes no longer match its digest is treated as absent but stays in
                // the size map until a sweep.
                return image.Matches(data) ? data : null; // a file altered on disk
            }
            catch (IOException) { return null; }
        }
    }

    /// <summary>Keeps exactly the images <paramref name="used"/> refers to and deletes the rest. An image
    /// counts as kept for others when none of the users referring to it is local.</summary>
    public void Sweep(IReadOnlyList<(UserId Author, TimelineImageRef Plan)> used, Func<UserId, bool> isLocal)
    {
        ArgumentNullException.ThrowIfNull(used);
        ArgumentNullException.ThrowIfNull(isLocal);
        // An image is for others only when no author referring to it is local: one local reference
        // makes the whole image local.
        var wanted = used.GroupBy(u => u.Plan.Name).ToDictionary(g => g.Key, g => g.All(u => !isLocal(u.Author)), StringComparer.Ordinal);
        using (_lock.EnterScope())
        {
            EnsureLoaded();
            foreach (var name in _sizes.Keys.ToList())
                if (wanted.TryGetValue(name, out var forOthers))
                    _sizes[name] = (_sizes[name].Size, forOthers);
                else
                {
                    _sizes.Remove(name);
                    _memory.Remove(name);
                    // Deleted by its stored name, so files found at load go too; a delete failure
                    // throws after the entry has already left the maps.
                    if (_directory != null) File.Delete(Path.Combine(_directory, name + ".jpg"));
                }
        }
    }
}
