using System.IO;
using System.Runtime.InteropServices;
using Jaw.Client.UI.Worktrees.Sync;
using Microsoft.Win32.SafeHandles;

namespace Jaw.Client.Windows.Sync;

/// <summary>
/// A synced folder backed by Windows Cloud Files. Files are created as
/// placeholders that show their full size, and their contents are fetched
/// from the server the first time Windows asks for them.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.17763")]
internal sealed partial class CloudFilesSyncFolder : DiskSyncFolder, IRemovableSyncFolder
{
    /// <summary>Fixed and stored in the registration, so that a folder stays one identity from one run to the next.</summary>
    private static readonly Guid ProviderId = new("6a0d3f52-3f8e-4c43-9b3e-4a61aa5f0b97");

    private readonly SynchronizationContext _context;
    private GCHandle _self;
    private long _connection;
    private bool _connected;

    private CloudFilesSyncFolder(string root, SynchronizationContext context) : base(root, watch: true)
    {
        _context = context;
    }

    /// <summary>The folder itself.</summary>
    public override string Description => Root;

    public override bool SupportsPlaceholders => true;

    /// <summary>
    /// Registers the folder and connects to it, or says why it will not: the
    /// folder has to be creatable, it has to be on an NTFS drive, and it
    /// cannot sit inside another sync root.
    /// </summary>
    public static CloudFilesSyncFolder? TryOpen(string root, SynchronizationContext? context, out string? why)
    {
        why = null;
        // The trailing separator is trimmed so the same folder always gives the same root string,
        // which RelativeOf compares against.
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 17763))
        {
            why = "This version of Windows can't show files that aren't downloaded.";
            return null;
        }
        try
        {
            // The folder is created before its drive format is read, so the drive lookup works on
            // a path that exists.
            Directory.CreateDirectory(full);
            if (!string.Equals(
                new DriveInfo(Path.GetPathRoot(full)!).DriveFormat, "NTFS", StringComparison.OrdinalIgnoreCase))
            {
                why = "Files that aren't downloaded can only be shown on an NTFS drive.";
                return null;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            why = "The folder can't be created.";
            return null;
        }
        if (InsideAnotherSyncRoot(full))
        {
            why = "This folder is inside another synced folder (such as OneDrive).";
            return null;
        }
        // A null context is passed on as is; downloads then run on the thread pool.
        var folder = new CloudFilesSyncFolder(full, context!);
        // Connecting is only tried once registration has succeeded; if either fails the folder is
        // disposed so nothing stays connected.
        if (!folder.Register(full) || !folder.Connect(full))
        {
            folder.Dispose();
            why = "Windows didn't accept the folder for files that download when opened.";
            return null;
        }
        return folder;
    }

    /// <summary>
    /// Sync roots may not nest: the parent folder is asked whether it belongs
    /// to a sync root already.
    /// </summary>
    private static unsafe bool InsideAnotherSyncRoot(string full)
    {
        var parent = Path.GetDirectoryName(full);
        if (parent is null)
        {
            return false;
        }
        // Only the return status matters; the 64-byte buffer just gives the call somewhere to
        // write.
        var info = stackalloc byte[64];
        // A successful lookup on the parent means the parent already lies inside a sync root.
        return CloudFilesNative.CfGetSyncRootInfoByPath(parent, 0, info, 64, out _) >= 0;
    }

    /// <summary>Registration has to happen before connecting.</summary>
    private unsafe bool Register(string full)
    {
        var identity = "jaw-folder-sync"u8.ToArray();
        fixed (char* provider = "Jaw")
        fixed (char* version = "1")
        fixed (byte* identityPtr = identity)
        {
            var registration = new CloudFilesNative.SyncRegistration
            {
                StructSize = (uint)sizeof(CloudFilesNative.SyncRegistration),
                ProviderName = provider,
                ProviderVersion = version,
                SyncRootIdentity = identityPtr,
                SyncRootIdentityLength = (uint)identity.Length,
                ProviderId = ProviderId,
            };
            var policies = new CloudFilesNative.SyncPolicies
            {
                StructSize = (uint)sizeof(CloudFilesNative.SyncPolicies),
                HydrationPrimary = CloudFilesNative.HydrationFull,
                PopulationPrimary = CloudFilesNative.PopulationAlwaysFull,
            };
            return CloudFilesNative.CfRegisterSyncRoot(
                full, &registration, &policies,
                CloudFilesNative.RegisterFlagUpdate | CloudFilesNative.RegisterFlagMarkInSyncOnRoot) >= 0;
        }
    }

    /// <summary>
    /// Connects the folder with its fetch-data callback. The callback's context is a handle to this
    /// folder, freed again on disconnect.
    /// </summary>
    private unsafe bool Connect(string full)
    {
        _self = GCHandle.Alloc(this);
        // The table ends with the None entry.
        var callbacks = stackalloc CloudFilesNative.CallbackRegistration[2];
        callbacks[0] = new CloudFilesNative.CallbackRegistration
        {
            Type = CloudFilesNative.CallbackTypeFetchData,
            Callback = (nint)(delegate* unmanaged<CloudFilesNative.CallbackInfo*, CloudFilesNative.FetchDataParameters*, void>)&OnFetchData,
        };
        callbacks[1] = new CloudFilesNative.CallbackRegistration { Type = CloudFilesNative.CallbackTypeNone };
        if (CloudFilesNative.CfConnectSyncRoot(full, callbacks, (void*)GCHandle.ToIntPtr(_self), 0u, out _connection) < 0)
        {
            return false;
        }
        _connected = true;
        return true;
    }

    /// <summary>Called by the operating system when a placeholder's contents are needed.</summary>
    [UnmanagedCallersOnly]
    private static unsafe void OnFetchData(
        CloudFilesNative.CallbackInfo* info, CloudFilesNative.FetchDataParameters* parameters)
    {
        try
        {
            // The callback context is the handle to this folder set when connecting; after the
            // handle is freed on disconnect the target is null and the request is dropped without
            // an answer.
            var self = GCHandle.FromIntPtr((nint)info->CallbackContext).Target as CloudFilesSyncFolder;
            if (self is null)
            {
                return;
            }
            var request = new FetchRequest(
                info->ConnectionKey, info->TransferKey, info->RequestKey, info->FileSize,
                parameters->RequiredFileOffset, parameters->RequiredLength,
                // The identity is the id given to the file when its placeholder was created.
                info->FileIdentityLength > 0
                    ? new string((char*)info->FileIdentity, 0, (int)info->FileIdentityLength / 2) : null,
                info->NormalizedPath == null ? null : new string(info->NormalizedPath));
            self.Answer(request);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            // The operating system does not accept an exception from a callback.
        }
    }

    private void Answer(FetchRequest request)
    {
        var context = _context;
        if (context is not null)
        {
            // With a context, the download runs wherever that context posts work, so the callback
            // thread returns at once instead of waiting for the server.
            context.Post(_ => FetchAndTransfer(), null);
            return;
        }
        // Without a context the download runs on the thread pool.
        _ = Task.Run(FetchAndTransfer);

        async Task FetchAndTransfer()
        {
            byte[]? data = null;
            try
            {
                // A file with no identity falls back to its path, sent to the server with a
                // "path:" prefix; a path outside this folder gives no id and the request fails.
                var id = request.Id ?? (RelativeOf(request.NormalizedPath) is { } path ? $"path:{path}" : null);
                if (id is not null && Fetch is { } fetch)
                {
                    data = await fetch(id);
                }
            }
            catch (Exception)
            {
                data = null;
            }
            // The data is only handed over when its length equals the file size the placeholder
            // shows; a short or long answer fails the whole request, so a partial file is never
            // written.
            Transfer(request, data is not null && data.Length == request.FileSize ? data : null);
        }
    }

    /// <summary>
    /// Hands the data over in chunks of 4 MiB. Passing nothing reports the
    /// request as failed.
    /// </summary>
    private static unsafe void Transfer(FetchRequest request, byte[]? data)
    {
        var operation = new CloudFilesNative.OperationInfo
        {
            StructSize = (uint)sizeof(CloudFilesNative.OperationInfo),
            Type = CloudFilesNative.OperationTransferData,
            ConnectionKey = request.Connection,
            TransferKey = request.Transfer,
            RequestKey = request.RequestKey,
        };
        if (data is null)
        {
            // The failure covers the offset and length Windows asked for, not the whole file.
            var failure = new CloudFilesNative.TransferDataParameters
            {
                ParamSize = (uint)sizeof(CloudFilesNative.TransferDataParameters),
                CompletionStatus = CloudFilesNative.StatusUnsuccessful,
                Offset = request.Offset,
                Length = request.Length,
            };
            CloudFilesNative.CfExecute(&operation, &failure);
            return;
        }
        fixed (byte* ptr = data)
        {
            // Each chunk is at most 4194304 bytes (4 MiB); a 10 MiB file goes over as 4, 4 and 2
            // MiB at offsets 0, 4 MiB and 8 MiB. An empty array sends no chunk.
            for (var at = 0L; at < data.Length; at += 4194304L)
            {
                var length = Math.Min(4194304L, data.Length - at);
                var chunk = new CloudFilesNative.TransferDataParameters
                {
                    ParamSize = (uint)sizeof(CloudFilesNative.TransferDataParameters),
                    CompletionStatus = CloudFilesNative.StatusSuccess,
                    Buffer = ptr + at,
                    Offset = at,
                    Length = length,
                };
                // Once Windows rejects a chunk, the remaining chunks are not sent.
                if (CloudFilesNative.CfExecute(&operation, &chunk) < 0)
                {
                    break;
                }
            }
        }
    }

    /// <summary>The sync-root-relative, forward-slash path the server knows this part of the folder by.</summary>
    private string? RelativeOf(string? normalized)
    {
        if (normalized is null)
        {
            return null;
        }
        // The normalized path from Windows has no drive, so the drive is cut off the root too
        // before comparing; for a root of C:\Work\Proj the prefix is "Work\Proj\".
        var root = Root[(Path.GetPathRoot(Root)?.Length ?? 0)..].TrimStart('\\');
        var path = normalized.TrimStart('\\');
        // The separator is part of the check, so a sibling folder such as Proj2 does not match a
        // root named Proj.
        if (!path.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        return path[(root.Length + 1)..].Replace('\\', '/');
    }

    /// <summary>
    /// Creates the file as a placeholder so that it is shown at full size and
    /// downloads when it is opened, instead of being downloaded in full now.
    /// </summary>
    public override unsafe Task<LocalEntry?> CreatePlaceholderAsync(string path, long size, string id)
    {
        var full = Resolve(path);
        if (full is null)
        {
            return Task.FromResult<LocalEntry?>(null);
        }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            // A file already at the path is deleted first, so the placeholder takes its place.
            if (File.Exists(full))
            {
                File.Delete(full);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Task.FromResult<LocalEntry?>(null);
        }
        var stamp = DateTime.UtcNow.ToFileTimeUtc();
        var identity = id.ToCharArray();
        fixed (char* name = Path.GetFileName(full))
        fixed (char* idPtr = identity)
        {
            var info = new CloudFilesNative.PlaceholderCreateInfo
            {
                RelativeFileName = name,
                BasicInfo = new CloudFilesNative.FileBasicInfo
                {
                    CreationTime = stamp,
                    LastAccessTime = stamp,
                    LastWriteTime = stamp,
                    ChangeTime = stamp,
                    FileAttributes = (uint)FileAttributes.Normal,
                },
                FileSize = size,
                FileIdentity = idPtr,
                FileIdentityLength = (uint)(identity.Length * 2),
                Flags = CloudFilesNative.PlaceholderCreateMarkInSync,
            };
            if (CloudFilesNative.CfCreatePlaceholders(
                    Path.GetDirectoryName(full)!, &info, 1, 0u, out var processed) < 0
                || processed != 1
                || info.Result < 0)
            {
                return Task.FromResult<LocalEntry?>(null);
            }
        }
        // Listeners are told only after the placeholder exists on disk.
        RaiseChanged();
        var created = new FileInfo(full);
        return Task.FromResult<LocalEntry?>(Describe(path, created));
    }

    /// <summary>
    /// After a write, converts the file to a placeholder marked as in sync.
    /// </summary>
    protected override unsafe void AfterWrite(string fullPath)
    {
        try
        {
            using SafeFileHandle handle = File.OpenHandle(
                fullPath, FileMode.Open, FileAccess.ReadWrite,
                FileShare.ReadWrite | FileShare.Delete, FileOptions.None, 0);
            // Errors from the conversion are not checked; the write itself has already succeeded.
            CloudFilesNative.CfConvertToPlaceholder(
                handle.DangerousGetHandle(), null, 0, CloudFilesNative.ConvertMarkInSync, out _, 0);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    protected override LocalEntry Describe(string path, FileInfo file)
    {
        // Offline or recall on data access (0x400000): the contents are not downloaded.
        return new LocalEntry(path, false, file.Length, file.LastWriteTimeUtc.Ticks,
            (file.Attributes & (FileAttributes.Offline | CloudFilesNative.RecallOnDataAccess)) != 0);
    }

    /// <summary>Anything that is not a link counts as this folder's own placeholder.</summary>
    protected override bool IsOwnPlaceholder(FileSystemInfo info) => info.LinkTarget is null;

    /// <summary>Deletes the files that were never downloaded, then disconnects and unregisters the folder.</summary>
    public void Remove()
    {
        // Files whose contents were never downloaded can't be read once the
        // folder stops being a sync root, so they are deleted first.
        foreach (var file in new DirectoryInfo(Root).EnumerateFiles("*", SearchOption.AllDirectories))
        {
            try
            {
                // Only files whose contents are not on disk are deleted; downloaded and edited
                // files stay after the folder is removed.
                if ((file.Attributes & (FileAttributes.Offline | CloudFilesNative.RecallOnDataAccess)) != 0)
                {
                    file.Delete();
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
        // The folder is disconnected before it is unregistered.
        Disconnect();
        CloudFilesNative.CfUnregisterSyncRoot(Root);
    }

    private void Disconnect()
    {
        // Both steps are guarded so that disconnecting twice, as Remove and then Dispose do, is
        // harmless.
        if (_connected)
        {
            CloudFilesNative.CfDisconnectSyncRoot(_connection);
            _connected = false;
        }
        if (_self.IsAllocated)
        {
            // Freeing the handle lets this object be collected; a callback that still arrives
            // finds no target and returns.
            _self.Free();
        }
    }

    protected override void Dispose(bool disposing)
    {
        Disconnect();
        base.Dispose(disposing);
    }

    private sealed record FetchRequest(
        long Connection, long Transfer, long RequestKey, long FileSize, long Offset, long Length,
        string? Id, string? NormalizedPath);
}
