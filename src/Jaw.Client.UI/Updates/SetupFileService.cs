using System.Collections.ObjectModel;
using Jaw.Client.UI.Network;
using Jaw.Core.Crypto;
using Jaw.Core.Updates;

namespace Jaw.Client.UI.Updates;

/// <summary>Fetches the releases a peer has, checks them, and keeps them in a folder for later, for any page and dialog to watch — the app's own business, with no markup, made so the Windows and Android apps can show and download setup files like this without each of their own copy.</summary>
public sealed class SetupFileService
{
    private readonly NodeConnection connection;
    private readonly ISetupFileFolder? folder;
    private readonly TimeProvider _time;
    private readonly IReadOnlyList<PublicKey> _roots;

    /// <summary>The most a release may total when there's no folder to save to: a browser holds every file in memory until it's saved.</summary>
    public const long MaxInMemoryBytes = 512L * 1024 * 1024;

    public SetupFileService(NodeConnection connection, ISetupFileFolder? folder = null, TimeProvider? time = null, IReadOnlyList<PublicKey>? roots = null)
    {
        this.connection = connection;
        this.folder = folder;
        _time = time ?? TimeProvider.System;
        // Without keys passed in, the app's built-in release keys are what signatures are checked
        // against.
        _roots = roots ?? ReleaseRoot.Keys;
        Offered = [];
        Saved = [];
    }

    /// <summary>What's going on has changed — refresh the page or dialog.</summary>
    public event Action? Changed;

    /// <summary>Whether the node this app is talking to knows how to pass on setup files to others.</summary>
    public bool Supported => connection.Supports("release-list");

    /// <summary>The folder the downloaded files are kept in — none, on a browser, which offers a download instead.</summary>
    public ISetupFileFolder? Folder => folder;

    /// <summary>What the peer has to offer, checked — none, until refreshed.</summary>
    public IReadOnlyList<OfferedRelease> Offered { get; private set; }

    /// <summary>The download on its way down, if there is one.</summary>
    public ReleaseBundle? Busy { get; private set; }

    /// <summary>How far along the download on its way down is.</summary>
    public double Progress { get; private set; }

    /// <summary>What went wrong in the last thing that was tried, if it did.</summary>
    public string? Problem { get; private set; }

    /// <summary>A note about the last thing that was tried, if it worked: where the file went, or what the browser was given.</summary>
    public string? Message { get; private set; }

    /// <summary>What's in the folder — none, on a browser.</summary>
    public IReadOnlyList<SavedSetup> Saved { get; private set; }

    /// <summary>Asks the peer what it has to offer, then checks it, and what's in the folder.</summary>
    public async Task RefreshAsync()
    {
        // The peer is asked first, so a failed request leaves both lists as they were.
        IReadOnlyList<ReleaseBundle> bundles = await connection.ListReleasesAsync();
        // Saved is checked before the offered ones, since IsDownloaded reads it.
        Saved = CheckSaved();
        DateTimeOffset now = _time.GetUtcNow();
        List<OfferedRelease> offered = [];
        offered.AddRange(bundles.Select(bundle =>
        {
            (bool valid, string status) = Check(bundle, now);
            return new OfferedRelease(bundle, valid, status, IsDownloaded(bundle));
        }));
        Offered = new ReadOnlyCollection<OfferedRelease>(offered);
        Changed?.Invoke();
    }

    /// <summary>Fetches a release, checks it while keeping it, and saves it — in its folder on a node, or, on a browser (none of a folder), through <paramref name="saveInBrowser"/>: each checked file, by its original name and with its contents.</summary>
    public async Task<bool> DownloadAsync(ReleaseBundle bundle, Func<string, byte[], ValueTask>? saveInBrowser = null)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        // Only one download runs at a time; a second call returns false without touching Problem
        // or Message.
        if (Busy != null) return false;
        Problem = null;
        Message = null;
        // The release is checked again with the current time, as it may have expired since the
        // list was fetched.
        if (!Check(bundle, _time.GetUtcNow()).Valid) return Fail("This release isn't valid, so it can't be downloaded.");
        // With no folder, every file is held in memory, so a release over 512 MB, or with nowhere
        // to hand the files, is refused up front.
        if (folder == null && (saveInBrowser == null || bundle.Manifest.TotalSize > MaxInMemoryBytes))
            return Fail("This release is too big to download in a browser. Use the Windows or Android app.");
        Busy = bundle;
        Progress = 0;
        Changed?.Invoke();
        try
        {
            if (folder != null)
            {
                // Leftovers from an earlier, broken attempt are cleared so the new files don't mix
                // with them.
                folder.Discard(bundle);
                string? failure = await ReleaseDownload.DownloadAsync(connection, bundle, file => folder!.CreateFile(bundle, file), p => { Progress = p; Changed?.Invoke(); });
                if (failure != null)
                {
                    folder.Discard(bundle);
                    // A failed download is dropped whole; nothing half-checked is kept.
                    return Fail(failure + " Nothing was kept.");
                }
                // Only after every file checks out is the folder moved into place, so a saved
                // release is never partial.
                folder.Finish(bundle);
                Message = "Saved to " + folder.Location + ".";
            }
            else
            {
                Dictionary<string, MemoryStream> files = [];
                string? failure = await ReleaseDownload.DownloadAsync(connection, bundle, file => files[file.Name] = new MemoryStream(), p => { Progress = p; Changed?.Invoke(); });
                if (failure != null) return Fail(failure + " Nothing was saved.");
                // Files go to the browser in manifest order, only after all were checked; a name
                // missing from the dictionary would throw here.
                foreach (ReleaseFile file in bundle.Manifest.Files) await saveInBrowser!(file.Name, files[file.Name].ToArray());
                Message = "Checked and saved by your browser.";
            }
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Any disk failure also clears the partial folder; other exceptions still reach the
            // finally block.
            folder?.Discard(bundle);
            return Fail("Couldn't save the download.");
        }
        finally
        {
            Busy = null;
            // Runs on every outcome, so Busy is cleared and the Downloaded flags follow what's now
            // on disk.
            RefreshSaved();
        }
    }

    /// <summary>Deletes a saved release.</summary>
    public Task DeleteAsync(SavedRelease release)
    {
        if (folder == null) return Task.CompletedTask;
        Problem = null;
        Message = null;
        try { folder.Delete(release); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Problem = "Couldn't delete it. Is a file in use?"; }
        RefreshSaved();
        return Task.CompletedTask;
    }

    /// <summary>Opens the folder a release is in — or asks for it to be shown, anyway.</summary>
    public async Task ShowAsync(SavedRelease release)
    {
        if (folder == null) return;
        // A null result means the folder was shown, which also clears any earlier problem.
        Problem = await folder.ShowAsync(release);
        Changed?.Invoke();
    }

    private bool Fail(string problem)
    {
        Problem = problem;
        Changed?.Invoke();
        return false;
    }

    /// <summary>What's in the folder again, and which of what they offer is in it.</summary>
    private void RefreshSaved()
    {
        Saved = CheckSaved();
        List<OfferedRelease> offered = [];
        // Only the Downloaded flag changes; the earlier checks are kept and not run again.
        offered.AddRange(Offered.Select(o => o with { Downloaded = IsDownloaded(o.Bundle) }));
        Offered = new ReadOnlyCollection<OfferedRelease>(offered);
        Changed?.Invoke();
    }

    private bool IsDownloaded(ReleaseBundle bundle) => Saved.Any(s =>
    {
        // Only a valid saved copy counts, so a damaged or expired one doesn't mark an offer as
        // downloaded.
        if (!s.Valid || s.Release.Bundle is not { } from || from.Manifest.Product != bundle.Manifest.Product) return false;
        return from.Manifest.Release == bundle.Manifest.Release;
    });

    /// <summary>Whether a bundle comes from this app's own area, and whether it's one to use — and a word about it either way.</summary>
    private (bool Valid, string Status) Check(ReleaseBundle bundle, DateTimeOffset now)
    {
        // An unknown product is refused before any signature is checked.
        if (!ReleaseProducts.IsKnown(bundle.Manifest.Product)) return (false, "Not valid: this app doesn't know what it is.");
        ReleaseCheck result = ReleaseVerifier.Check(bundle, _roots, now);
        // The key count goes along so the message can speak of how many keys there are.
        return (result == ReleaseCheck.Ok, ReleaseDownload.Describe(result, _roots.Count));
    }

    /// <summary>Every saved release, checked, with the day read again now.</summary>
    private List<SavedSetup> CheckSaved()
    {
        if (folder == null) return [];
        DateTimeOffset now = _time.GetUtcNow();
        List<SavedSetup> result = [];
        foreach (SavedRelease release in folder.List())
        {
            ReleaseBundle? bundle = release.Bundle;
            if (bundle == null) result.Add(new SavedSetup(release, false, "Not valid: its signature file (release.jaw) is missing or damaged."));
            else
            {
                (bool valid, string status) = Check(bundle, now);
                // Files are compared by size only, and only for releases whose signature still
                // checks out.
                if (valid && !bundle.Manifest.Files.All(file => SizeMatches(release, file)))
                {
                    valid = false;
                    status = "Not valid: files are missing or have changed since it was downloaded.";
                }
                result.Add(new SavedSetup(release, valid, status));
            }
        }
        return result;
    }

    /// <summary>Whether a file saved in the folder is there and whole, by size.</summary>
    private bool SizeMatches(SavedRelease release, ReleaseFile file)
    {
        try { using Stream? stream = folder!.OpenFile(release, file); return stream != null && stream.Length == file.Size; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }
}
