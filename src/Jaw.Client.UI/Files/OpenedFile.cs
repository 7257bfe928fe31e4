using System.Net.WebSockets;
using Jaw.Core.Files;
using Jaw.Core.Identity;

namespace Jaw.Client.UI.Files;

// What opening resolved: the parsed container or why it could not be opened, whether the account's device list was checked, and for a package, its file listing or the reason it could not be read
public sealed record OpenedFile(
    OpenedContainer? Opened,
    string? Error,
    bool CheckedOnline,
    IReadOnlyList<PackageEntry>? PackageFiles,
    string? PackageError);

// Signs and opens containers: a file the owner wraps, or a folder they package, and one they open, with the account's device list fetched from the node when the file is signed by a device rather than the master key
public sealed class SignedFiles(Identity.IdentityService identity, Network.NodeConnection connection, TimeProvider? time = null)
{
    /// <summary>
    /// A TimeProvider can be passed in to fix the signing time; without one the system clock is
    /// used.
    /// </summary>
    private readonly TimeProvider _time = time ?? TimeProvider.System;

    // Wraps the bytes as a file signed by this device
    public Task<(byte[]? Envelope, string? Error)> SignAsync(string name, byte[] content)
        => CreateAsync(ContainerKind.File, name, "", content);

    // Wraps a set of files as a signed package; an archive that can't be built is reported as the error
    public Task<(byte[]? Envelope, string? Error)> PackageAsync(
        string name, string version, IReadOnlyCollection<PackageEntry> files)
    {
        ArgumentNullException.ThrowIfNull(files);
        byte[] content;
        try
        {
            content = PackageArchive.Build(files);
        }
        catch (ArgumentException problem)
        {
            return Task.FromResult<(byte[]?, string?)>((null, problem.Message));
        }
        return CreateAsync(ContainerKind.AppPackage, name, version, content);
    }

    // Wraps the files of a zip as a signed package; a zip that can't be read is reported as the error
    public Task<(byte[]? Envelope, string? Error)> PackageZipAsync(string name, string version, byte[] zip)
    {
        try
        {
            // Only a FormatException from reading the zip is caught here; an archive that reads
            // but can't be rebuilt comes back through PackageAsync's own error.
            return PackageAsync(name, version, PackageArchive.Read(zip));
        }
        catch (FormatException problem)
        {
            return Task.FromResult<(byte[]?, string?)>((null, problem.Message));
        }
    }

    public async Task<OpenedFile> OpenAsync(byte[] data)
    {
        OpenedContainer opened;
        try
        {
            // No list here - whether the account's own list settles a device signature is checked below, once the node has said what that list is
            opened = SignedContainer.Open(data, null);
        }
        catch (FormatException problem)
        {
            // Error carries the inner cause when it is more specific than a generic "Malformed"
            // message.
            return new OpenedFile(null, SignedFiles.Reason(problem), false, null, null);
        }
        var checkedOnline = false;
        // A master-key signature needs no device list, so the node is only asked about device
        // signatures, and only while the connection is registered; CheckedOnline stays false
        // otherwise.
        if (!opened.Header.SignedByMasterKey && connection.State == Network.ConnectionState.Registered)
        {
            // The account's own list is what makes a device signature checkable; once it is fetched, open again against it and say the check was run
            try
            {
                var list = (await connection.LookupAsync(opened.Header.Account)).Lookup?.Devices;
                // A lookup that answers without a device list leaves the first, list-less open in
                // place and CheckedOnline false.
                if (list is not null)
                {
                    opened = SignedContainer.Open(data, list);
                    checkedOnline = true;
                }
            }
            catch (Exception question) when (question is InvalidOperationException or TimeoutException or IOException
                or OperationCanceledException or WebSocketException)
            {
                // Offline is not an error - the signature is still shown, just not vouched for
            }
        }
        if (opened.Header.Kind != ContainerKind.AppPackage)
        {
            return new OpenedFile(opened, null, checkedOnline, null, null);
        }
        try
        {
            // A package whose header opened but whose archive can't be read still returns the
            // opened container; the archive's failure goes in PackageError, not Error.
            return new OpenedFile(opened, null, checkedOnline, PackageArchive.Read(opened.Content), null);
        }
        catch (FormatException problem)
        {
            return new OpenedFile(opened, null, checkedOnline, null, problem.Message);
        }
    }

    // Reads every file of a synchronized folder into a package's entries; a folder that can't be scanned, one past 1000 files or 64 MB, a name no package can hold, a file that can't be read or is over 16 MB, or an empty folder is named to the caller
    public static async Task<(PickedFolder? Files, string? Error)> ReadFolderAsync(
        Worktrees.Sync.ISyncFolder folder, string name)
    {
        ArgumentNullException.ThrowIfNull(folder);
        var scanned = await folder.ScanAsync();
        if (scanned is null)
        {
            return (null, "The folder can't be read.");
        }
        var files = scanned.Where(entry => !entry.IsFolder).ToList();
        // Both caps use the sizes the scan reports, before any file is read; folders are left out
        // of the count.
        if (files.Count > PackageArchive.MaxFiles || files.Sum(entry => entry.Size) > PackageArchive.MaxTotalBytes)
        {
            return (null, "A package holds at most 1000 files and 64 MB.");
        }
        var read = new List<PackageEntry>(files.Count);
        foreach (var file in files)
        {
            // The first name that can't go in a package stops the whole read, so no partial
            // package is returned.
            if (!PackageArchive.IsSafePath(file.Path))
            {
                return (null, "This file's name can't go in a package: " + file.Path);
            }
            // A single file over 16 MB is never read and is reported the same way as a file that
            // can't be read.
            byte[]? body = file.Size > PackageArchive.MaxFileBytes
                ? null
                : await folder.ReadAsync(file.Path);
            if (body is null)
            {
                return (null, "This file can't be read or is too large: " + file.Path);
            }
            read.Add(new PackageEntry(file.Path, body));
        }
        // Emptiness is judged after folders are dropped, so a tree of empty folders counts as
        // empty.
        return read.Count == 0
            ? (null, "The folder is empty.")
            : (new PickedFolder(name, read), null);
    }

    // The name a container's content saves under: a file keeps its own name, anything else gets its name and version with .zip
    public static string SaveName(ContainerHeader header)
    {
        ArgumentNullException.ThrowIfNull(header);
        // For example, name "tools" with version "1.2" saves as "tools-1.2.zip", and with an empty
        // version as "tools.zip".
        return header.Kind != ContainerKind.File
            ? header.Name + (header.Version.Length > 0 ? "-" + header.Version : "") + ".zip"
            : header.Name;
    }

    // The name the container itself saves under: .JawFile for a file, name and version with .JawApp otherwise
    public static string ContainerName(ContainerKind kind, string name, string version)
        => kind != ContainerKind.File
            ? name + (version.Length > 0 ? "-" + version : "") + ".JawApp"
            : name + ".JawFile";

    private async Task<(byte[]? Envelope, string? Error)> CreateAsync(
        ContainerKind kind, string name, string version, byte[] content)
    {
        ArgumentNullException.ThrowIfNull(content);
        var device = identity.Device;
        if (device is null)
        {
            return (null, "Unlock Jaw first.");
        }
        // The content cap depends on the kind of container
        if (content.Length > SignedContainer.MaxContentBytes(kind))
        {
            // The cap is reported in whole megabytes, so the integer division rounds down any
            // remainder.
            return (null, $"That's too large: the most is {SignedContainer.MaxContentBytes(kind) / (1024 * 1024)} MB.");
        }
        DeviceList? container = null;
        if (!device.HasIdentity)
        {
            DeviceList? list = null;
            // A device without the identity key has to carry its account's device list inside the
            // container; with no registered connection, or a lookup that returns no list, signing
            // is refused rather than producing a container without it.
            try
            {
                if (connection.State != Network.ConnectionState.Registered
                    || (list = (await connection.LookupAsync(device.UserId)).Lookup?.Devices) is null)
                {
                    return (null, "Connect to your node first: this device needs your account's device list to sign.");
                }
            }
            catch (Exception question) when (question is InvalidOperationException or TimeoutException or IOException
                or OperationCanceledException or WebSocketException)
            {
                return (null, "Connect to your node first: this device needs your account's device list to sign.");
            }
            container = list;
        }
        try
        {
            // The identity key signs where this device holds it, the device key otherwise
            var sign = device.IdentityKey ?? device.DeviceKey;
            return (SignedContainer.Create(kind, sign, device.UserId, container,
                name.Trim(), version.Trim(), content, _time.GetUtcNow()), null);
        }
        catch (ArgumentException problem)
        {
            // Only the text before " (Parameter" is kept, so the user sees the argument
            // exception's message without the parameter-name suffix that .NET appends to it.
            return (null, problem.Message.Split(" (Parameter", 2)[0]);
        }
    }

    // The inner cause where it says more than the generic malformed message
    private static string Reason(FormatException e) =>
        e.InnerException is FormatException inner && !inner.Message.StartsWith("Malformed", StringComparison.Ordinal)
            ? inner.Message
            : e.Message;
}
