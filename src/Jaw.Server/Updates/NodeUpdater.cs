using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Jaw.Core.Protocol;
using Jaw.Core.Updates;
using Jaw.Server.Persistence;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Jaw.Server.Updates;

/// <summary>
/// This node software's own updates (SPEC section 17.14.1): the newest held release of the <c>server</c> product that is
/// newer than the running build is on offer to the node's owners, and an owner's install is an intent on file that the
/// node carries out on its way out, before anything is torn down — only on a node its parent downloaded into
/// <see cref="UpdateOptions.InstallDirectory"/> (the parent starts it again). Installing stages the release's files
/// (a <c>.zip</c> unpacked) beside that folder while checking each against the signed manifest, then swaps them in,
/// keeping the files they replace in a backup folder and putting those back if the swap fails. An intent is tried once:
/// what became of it is the status the owners see after the restart.
/// </summary>
public sealed partial class NodeUpdater(
    ReleaseStore releases,
    UpdateOptions options,
    NodeDataPaths paths,
    IHostApplicationLifetime lifetime,
    TimeProvider time,
    ILogger<NodeUpdater> logger)
{
    private readonly string _waiting = Path.Combine(paths.StateDirectory, "update-waiting");
    private readonly string _outcome = Path.Combine(paths.StateDirectory, "update-outcome");
    private readonly ILogger _logger = logger;
    private volatile string _status = "";

    /// <summary>The release this build is.</summary>
    public static ulong Running => ReleaseNumbers.Current;

    /// <summary>What the owners see: the update mode, the running release, a newer verified build if one is held, and
    /// what the last install came to.</summary>
    public ReleaseMessages.NodeUpdate GetNodeUpdate() => new(options.Mode, Running, Available(), _status);

    /// <summary>An owner's install: on file, then the node stops and installs it on the way out. False with the reason
    /// when there is nothing to install or this node doesn't install itself.</summary>
    public (bool Ok, string Message) InstallNodeUpdate()
    {
        if (options.InstallDirectory is null)
            return (false, "This node wasn't installed from a download: update it the way it was installed.");
        if (Available() is not { } bundle)
            return (false, "There's no newer verified build of this node to install.");
        Directory.CreateDirectory(paths.StateDirectory);
        StateFile.Write(_waiting, ReleaseMessages.Encode(
            new ReleaseMessages.Ref(bundle.Manifest.Product, bundle.Manifest.Release)));
        _status = $"Installing version {bundle.Manifest.Version}: the node restarts.";
        // Stopping runs the install on this thread; off it, the answer goes out first.
        _ = Task.Run(lifetime.StopApplication);
        return (true, _status);
    }

    /// <summary>
    /// On a downloaded node: shows what the last install came to, clears an intent the last run left undone (it isn't
    /// retried) and installs what an owner asks for from now on once <paramref name="stopping"/> fires. Elsewhere,
    /// nothing.
    /// </summary>
    public void InstallWaitingAfterStart(CancellationToken stopping)
    {
        if (options.InstallDirectory is null)
            return;
        if (StateFile.Read(_outcome) is { } outcome)
            _status = Encoding.UTF8.GetString(outcome);
        if (File.Exists(_waiting))
            File.Delete(_waiting);
        stopping.Register(InstallWaiting);
    }

    /// <summary>The newest held build of this node above the running one, unless updates are off.</summary>
    private ReleaseBundle? Available() =>
        options.Mode != "off"
        && releases.LatestPerProduct().TryGetValue(ReleaseProducts.Server, out var newest) && newest > Running
            ? releases.Get(ReleaseProducts.Server, newest)
            : null;

    private void InstallWaiting()
    {
        if (StateFile.Read(_waiting) is not { } intent)
            return;
        File.Delete(_waiting);
        string outcome;
        try
        {
            outcome = Install(ReleaseMessages.DecodeRef(intent));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or FormatException
                                      or InvalidDataException)
        {
            outcome = $"The update didn't install: {e.Message}";
        }
        LogInstall(outcome);
        StateFile.Write(_outcome, Encoding.UTF8.GetBytes(outcome));
    }

    private string Install(ReleaseMessages.Ref asked)
    {
        if (releases.Get(asked.Product, asked.Release) is not { } bundle)
            return "The update didn't install: its release isn't held here any more.";
        // Checked again as it is installed: the pinned root, this product, newer than what runs.
        var check = ReleaseVerifier.Check(bundle with { Latest = null }, ReleaseRoot.Keys, time.GetUtcNow(),
            ReleaseProducts.Server, Running);
        if (check != ReleaseCheck.Ok)
            return $"The update didn't install: it doesn't verify ({check}).";

        var target = Path.GetFullPath(options.InstallDirectory!);
        var staged = target + ".next";
        var backup = target + ".previous";
        foreach (var folder in new[] { staged, backup })
        {
            if (Directory.Exists(folder))
                Directory.Delete(folder, recursive: true);
            Directory.CreateDirectory(folder);
        }

        // Stage: every file, each one against its size and digest.
        var files = bundle.Manifest.Files;
        for (var i = 0; i < files.Count; i++)
        {
            var copy = Path.Combine(staged, files[i].Name);
            using (var source = releases.OpenFile(asked.Product, asked.Release, i)
                                ?? throw new IOException($"{files[i].Name} is missing."))
            using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                using (var file = File.Create(copy))
                {
                    var buffer = new byte[81920];
                    for (int count; (count = source.Read(buffer)) > 0;)
                    {
                        hash.AppendData(buffer, 0, count);
                        file.Write(buffer, 0, count);
                    }
                }
                if (new FileInfo(copy).Length != files[i].Size
                    || !CryptographicOperations.FixedTimeEquals(hash.GetHashAndReset(), files[i].Sha256))
                    return $"The update didn't install: {files[i].Name} doesn't match the signed release.";
            }
            if (copy.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                // Refuses an entry that would land outside the folder.
                ZipFile.ExtractToDirectory(copy, staged, overwriteFiles: true);
                File.Delete(copy);
            }
        }

        // Swap: each file moved in by rename (a running one stays readable), what it replaces kept aside first.
        var replaced = new List<string>();
        try
        {
            foreach (var file in Directory.EnumerateFiles(staged, "*", SearchOption.AllDirectories).ToList())
            {
                var relative = Path.GetRelativePath(staged, file);
                var into = Path.Combine(target, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(into)!);
                if (File.Exists(into))
                {
                    var kept = Path.Combine(backup, relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(kept)!);
                    File.Move(into, kept);
                    replaced.Add(relative);
                }
                File.Move(file, into);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            foreach (var relative in replaced)
                File.Move(Path.Combine(backup, relative), Path.Combine(target, relative), overwrite: true);
            return $"The update didn't install, and the files it replaced are back: {e.Message}";
        }
        Directory.Delete(staged, recursive: true);
        return $"Installed version {bundle.Manifest.Version}.";
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "Node update: {Outcome}")]
    private partial void LogInstall(string outcome);
}
