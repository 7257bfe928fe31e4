/*
 * Lets the user sign a single file, build a signed app package from a picked folder or a .zip, and
 * open a .JawFile or .JawApp to see who signed it and what it holds. The render tree is written by
 * hand with fixed sequence numbers. The sign, package, open and save handlers hand their work to
 * RunAsync, which sets _busy to disable the controls, clears the old status and error, and turns
 * an IOException into one message. Signing, packaging and opening go to a SignedFiles created on
 * first use. Results are written out through an optional IMediaTools service. A successful open is
 * kept in _opened so later renders show it and can save its content.
 */
namespace Jaw.Client.UI.Shell;

using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Files;
using Identity;
using Jaw.Core.Files;
using Media;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Network;

/// <summary>Sign, package, open and save signed files: pick a file or a folder, verify who signed what, save it.</summary>
public class SignedFilesPanel : ComponentBase
{
    /// <summary>
    /// Built lazily by the Files property from the injected identity and connection, then reused
    /// for every later call.
    /// </summary>
    private SignedFiles? _files;
    /// <summary>
    /// Set to null at the start of each open, so a failed open leaves no earlier result on screen.
    /// </summary>
    private OpenedFile? _opened;
    private string? _status;
    /// <summary>
    /// RunAsync sets both this and _status to null before each action, so only the latest action's
    /// outcome is shown.
    /// </summary>
    private string? _error;
    /// <summary>
    /// Written into the disabled attribute of every picker, text input and button while RunAsync is
    /// working.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// An empty or whitespace-only name falls back to the folder's name or the zip's file name
    /// without its extension.
    /// </summary>
    private string _packageName = "";
    private string _packageVersion = "";

    [Inject]
    private IServiceProvider Services { get; set; } = default!;

    [Inject]
    private NodeConnection Connection { get; set; } = default!;

    [Inject]
    private IdentityService Identity { get; set; } = default!;

    /// <summary>Picks a whole folder, where the platform offers it.</summary>
    private IFolderReader? Folders => Services.GetService(typeof(IFolderReader)) as IFolderReader;

    /// <summary>
    /// Resolved on each access, so it is null where no IMediaTools is registered; both save paths
    /// check for that.
    /// </summary>
    private IMediaTools? Media => Services.GetService(typeof(IMediaTools)) as IMediaTools;

    private SignedFiles Files => _files ??= new(Identity, Connection);

    /// <summary>
    /// Sequence numbers must stay fixed for each source position. The helpers add offsets to the
    /// base they get, so AddFilePicker at 7 uses 7–10 and AddTextInput at 25 uses 25–31. The
    /// literal numbers that follow each call must leave room for those ranges.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddMarkupContent(1, "<h3>Signed files</h3>\r\n    ");
        builder.AddMarkupContent(2, "<p class=\"muted\">Sign a file so anyone can check it came from you and wasn't changed, on Jaw or off it. Signed files\r\n        aren't secret: anyone can open them.</p>\r\n\r\n    ");

        builder.AddMarkupContent(3, "<h4>Sign a file</h4>\r\n    ");
        builder.OpenElement(4, "label");
        builder.AddAttribute(5, "class", "btn secondary file-button");
        builder.AddMarkupContent(6, "Choose a file to sign…\r\n        ");
        AddFilePicker(builder, 7, SignAsync, null);
        builder.CloseElement();

        builder.AddMarkupContent(20, "\r\n\r\n    ");
        builder.AddMarkupContent(21, "<h4>Make an app package</h4>\r\n    ");
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "row");
        builder.AddAttribute(24, "style", "flex-wrap: wrap");
        AddTextInput(builder, 25, "Package name", 255, null, _packageName, value => _packageName = value!);
        builder.AddMarkupContent(40, "\r\n        ");
        AddTextInput(builder, 41, "Version (e.g. 1.0)", 64, "max-width: 10rem", _packageVersion, value => _packageVersion = value!);
        builder.CloseElement();

        IFolderReader? folders = Folders;
        // True only when a folder reader is registered and gives no reason for being unavailable.
        bool canPickFolder = folders is { Unavailable: null };

        builder.AddMarkupContent(60, "\r\n    ");
        builder.OpenElement(61, "div");
        builder.AddAttribute(62, "class", "row");
        builder.AddAttribute(63, "style", "flex-wrap: wrap");
        if (canPickFolder)
        {
            builder.OpenElement(64, "button");
            builder.AddAttribute(65, "type", "button");
            builder.AddAttribute(66, "class", "secondary");
            builder.AddAttribute(67, "disabled", _busy);
            builder.AddAttribute(68, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PackageFolderAsync));
            builder.AddMarkupContent(69, "Choose a folder…");
            builder.CloseElement();
        }

        builder.OpenElement(70, "label");
        builder.AddAttribute(71, "class", "btn secondary file-button");
        builder.AddContent(72, canPickFolder ? "or a .zip…" : "Choose a .zip…");
        builder.AddMarkupContent(73, "\r\n            ");
        AddFilePicker(builder, 74, PackageZipAsync, ".zip,application/zip");
        builder.CloseElement();
        builder.CloseElement();

        // There are three outcomes: a reader with a reason shows that reason plus the zip hint; no
        // reader shows a general hint; a usable reader shows nothing.
        string? unavailable = folders?.Unavailable;
        if (unavailable is not null)
        {
            builder.OpenElement(80, "small");
            builder.AddAttribute(81, "class", "muted");
            builder.AddContent(82, unavailable);
            builder.AddContent(83, " Zip the folder yourself and choose the .zip instead.");
            builder.CloseElement();
        }
        else if (folders is null)
        {
            builder.AddMarkupContent(84, "<small class=\"muted\">Picking a folder isn't available on this device; zip the folder and choose the .zip.</small>");
        }

        builder.AddMarkupContent(90, "<h4>Open a Jaw file</h4>\r\n    ");
        builder.OpenElement(91, "label");
        builder.AddAttribute(92, "class", "btn secondary file-button");
        builder.AddMarkupContent(93, "Choose a .JawFile or .JawApp…\r\n        ");
        AddFilePicker(builder, 94, OpenAsync, ".JawFile,.JawApp");
        builder.CloseElement();

        if (_status is not null)
        {
            builder.OpenElement(100, "p");
            builder.AddAttribute(101, "role", "status");
            builder.AddAttribute(102, "class", "muted");
            builder.AddContent(103, _status);
            builder.CloseElement();
        }

        if (_error is not null)
        {
            builder.OpenElement(104, "p");
            builder.AddAttribute(105, "role", "alert");
            builder.AddAttribute(106, "class", "error");
            builder.AddContent(107, _error);
            builder.CloseElement();
        }

        // Matches only when _opened is set and holds a parsed container, and binds both values for
        // RenderOpened.
        if (_opened is { Opened: { } container } opened)
        {
            RenderOpened(builder, opened, container);
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Shows the header, the signer check, how the signer was checked, then either the package
    /// error or the file list. The save button appears only when there is no package error.
    /// </summary>
    private void RenderOpened(RenderTreeBuilder builder, OpenedFile opened, OpenedContainer container)
    {
        ContainerHeader header = container.Header;

        builder.OpenElement(200, "div");
        builder.AddAttribute(201, "class", "signed-file");

        builder.OpenElement(202, "p");
        builder.OpenElement(203, "strong");
        builder.AddContent(204, header.Name);
        builder.CloseElement();
        if (header.Version.Length > 0)
        {
            builder.AddContent(205, header.Version);
        }

        builder.OpenElement(206, "span");
        builder.AddAttribute(207, "class", "muted");
        builder.AddMarkupContent(208, " · ");
        builder.AddContent(209, header.Kind == ContainerKind.AppPackage ? "app package" : "file");
        builder.AddMarkupContent(210, " · ");
        builder.AddContent(211, Size(header.Size));
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(212, "\r\n            ");
        builder.OpenElement(213, "p");
        // SignerAuthorized picks both the CSS class and the wording, so an intact signature from a
        // key the account doesn't list is still shown as invalid.
        builder.AddAttribute(214, "class", container.SignerAuthorized ? "valid" : "invalid");
        if (container.SignerAuthorized)
        {
            builder.AddMarkupContent(215, "✓ Signed by account ");
            builder.OpenElement(216, "code");
            builder.AddContent(217, header.Account.Key.Fingerprint());
            builder.CloseElement();
            if (header.Account == Identity.UserId)
            {
                builder.AddContent(218, " (you)");
            }

            builder.AddContent(219, " on ");
            // SignedAt is read as Unix seconds and shown in the device's local time.
            builder.AddContent(220, DateTimeOffset.FromUnixTimeSeconds(header.SignedAt).ToLocalTime().ToString("d MMM yyyy, HH:mm"));
            builder.AddContent(221, ", unchanged since.");
        }
        else
        {
            builder.AddMarkupContent(222, "✗ The signature is intact, but the key that signed it isn't (or is no longer) one of account\r\n                    ");
            builder.OpenElement(223, "code");
            builder.AddContent(224, header.Account.Key.Fingerprint());
            builder.CloseElement();
            builder.AddContent(225, "'s devices. Don't trust it as theirs.");
        }

        builder.CloseElement();

        builder.AddMarkupContent(226, "\r\n            ");
        builder.OpenElement(227, "small");
        builder.AddAttribute(228, "class", "muted");
        // The main-key case wins even when CheckedOnline is set. The device-list text then depends
        // on whether the list was checked online or taken from the file.
        string checkedHow = header.SignedByMasterKey
            ? "Signed with the account's main key."
            : opened.CheckedOnline
                ? "Signed by one of the account's devices, checked against its current device list."
                : "Signed by one of the account's devices, checked against the device list in the file (not online).";
        builder.AddContent(229, checkedHow);
        builder.AddMarkupContent(230, "\r\n                Compare the fingerprint with the person's to be sure it's them.\r\n            ");
        builder.CloseElement();

        // A package error replaces the file list and, further down, also hides the save button.
        if (opened.PackageError is { } packageError)
        {
            builder.OpenElement(231, "p");
            builder.AddAttribute(232, "role", "alert");
            builder.AddAttribute(233, "class", "error");
            builder.AddContent(234, "This package breaks the package rules: ");
            builder.AddContent(235, packageError);
            builder.CloseElement();
        }
        else if (opened.PackageFiles is { } entries)
        {
            // Caps the list. For example, 45 entries give 30 list items followed by "and 15 more".
            const int shown = 30;

            builder.OpenElement(236, "p");
            builder.AddAttribute(237, "class", "muted");
            builder.AddContent(238, entries.Count);
            builder.AddContent(239, " file");
            builder.AddContent(240, entries.Count == 1 ? "" : "s");
            builder.AddContent(241, ":");
            builder.CloseElement();

            builder.AddMarkupContent(242, "\r\n                ");
            builder.OpenElement(243, "ul");
            builder.AddAttribute(244, "class", "package-files");
            foreach (PackageEntry entry in entries.Take(shown))
            {
                builder.OpenElement(245, "li");
                builder.OpenElement(246, "code");
                builder.AddContent(247, entry.Path);
                builder.CloseElement();
                builder.AddContent(248, " ");
                builder.OpenElement(249, "small");
                builder.AddAttribute(250, "class", "muted");
                builder.AddContent(251, Size(entry.Data.Length));
                builder.CloseElement();
                builder.CloseElement();
            }

            if (entries.Count > shown)
            {
                builder.OpenElement(252, "li");
                builder.AddAttribute(253, "class", "muted");
                builder.AddContent(254, "and ");
                builder.AddContent(255, entries.Count - shown);
                builder.AddContent(256, " more");
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        if (opened.PackageError is null)
        {
            builder.OpenElement(257, "button");
            builder.AddAttribute(258, "type", "button");
            builder.AddAttribute(259, "disabled", _busy);
            builder.AddAttribute(260, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveOpenedAsync));
            builder.AddContent(261, "Save ");
            builder.AddContent(262, SignedFiles.SaveName(header));
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Uses sequence up to sequence+3. When accept is null, sequence+2 is simply skipped, which
    /// keeps the numbers stable.
    /// </summary>
    private void AddFilePicker(RenderTreeBuilder builder, int sequence, Func<InputFileChangeEventArgs, Task> onChange, string? accept)
    {
        builder.OpenComponent<InputFile>(sequence);
        builder.AddComponentParameter(sequence + 1, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, onChange));
        if (accept is not null)
        {
            builder.AddComponentParameter(sequence + 2, "accept", accept);
        }

        builder.AddComponentParameter(sequence + 3, "disabled", _busy);
        builder.CloseComponent();
    }

    private void AddTextInput(RenderTreeBuilder builder, int sequence, string placeholder, int maxLength, string? style, string value, Action<string?> setter)
    {
        builder.OpenElement(sequence, "input");
        builder.AddAttribute(sequence + 1, "placeholder", placeholder);
        builder.AddAttribute(sequence + 2, "maxlength", maxLength);
        builder.AddAttribute(sequence + 3, "disabled", _busy);
        if (style is not null)
        {
            builder.AddAttribute(sequence + 4, "style", style);
        }

        builder.AddAttribute(sequence + 5, "value", BindConverter.FormatValue(value));
        builder.AddAttribute(sequence + 6, "onchange", EventCallback.Factory.CreateBinder(this, setter, value));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
    }

    /// <summary>
    /// Reads at most MaxSignRead bytes. The saved name is built with an empty version, because a
    /// signed file has none.
    /// </summary>
    private async Task SignAsync(InputFileChangeEventArgs e)
    {
        await RunAsync(async () =>
        {
            byte[] data = await ReadAsync(e.File, MaxSignRead);
            (byte[]? signed, string? error) = await Files.SignAsync(e.File.Name, data);
            await SaveOrShowAsync(signed, error, SignedFiles.ContainerName(ContainerKind.File, e.File.Name, ""));
        });
    }

    private async Task PackageFolderAsync()
    {
        IFolderReader? folders = Folders;
        if (folders is null)
        {
            return;
        }

        await RunAsync(async () =>
        {
            // This progress text is removed in RunAsync's finally block only if nothing else has
            // replaced it.
            _status = "Reading the folder…";
            (PickedFolder? folder, string? pickError) = await folders.PickAsync();
            // A null folder means the pick failed or was cancelled, and pickError is shown as it
            // is, which may be null.
            if (folder is null)
            {
                _error = pickError;
                return;
            }

            // The trimmed name is used for both the package and the file name. The version reaches
            // PackageAsync untrimmed but is trimmed for the file name.
            string name = _packageName.Trim().Length > 0 ? _packageName.Trim() : folder.Name;
            (byte[]? signed, string? error) = await Files.PackageAsync(name, _packageVersion, folder.Files);
            await SaveOrShowAsync(signed, error, SignedFiles.ContainerName(ContainerKind.AppPackage, name, _packageVersion.Trim()));
        });
    }

    /// <summary>
    /// Zips have a smaller read limit (16 MiB) than single files. For example, "tools.zip" with no
    /// name typed gets the name "tools".
    /// </summary>
    private async Task PackageZipAsync(InputFileChangeEventArgs e)
    {
        await RunAsync(async () =>
        {
            byte[] data = await ReadAsync(e.File, MaxZipRead);
            string name = _packageName.Trim().Length > 0 ? _packageName.Trim() : System.IO.Path.GetFileNameWithoutExtension(e.File.Name);
            (byte[]? signed, string? error) = await Files.PackageZipAsync(name, _packageVersion, data);
            await SaveOrShowAsync(signed, error, SignedFiles.ContainerName(ContainerKind.AppPackage, name, _packageVersion.Trim()));
        });
    }

    /// <summary>
    /// Shows either the returned error or the opened file, never both.
    /// </summary>
    private async Task OpenAsync(InputFileChangeEventArgs e)
    {
        await RunAsync(async () =>
        {
            _opened = null;
            byte[] data = await ReadAsync(e.File, MaxRead);
            OpenedFile opened = await Files.OpenAsync(data);
            if (opened.Error is { } error)
            {
                _error = error;
            }
            else
            {
                _opened = opened;
            }
        });
    }

    /// <summary>
    /// The availability check runs before RunAsync, so this error appears without clearing the
    /// current status.
    /// </summary>
    private async Task SaveOpenedAsync()
    {
        OpenedContainer? container = _opened?.Opened;
        if (container is null || Media is not { } media)
        {
            _error = "Saving files isn't available here.";
            return;
        }

        await RunAsync(async () =>
        {
            // App packages are saved as application/zip and plain files as
            // application/octet-stream.
            await media.SaveAsync(container.Content, SignedFiles.SaveName(container.Header),
                container.Header.Kind == ContainerKind.AppPackage ? "application/zip" : "application/octet-stream");
            _status = "Saved.";
        });
    }

    /// <summary>
    /// A null file means the operation failed. The fallback message covers a failure that returns
    /// no error text.
    /// </summary>
    private async Task SaveOrShowAsync(byte[]? file, string? error, string fileName)
    {
        if (file is null)
        {
            _error = error ?? "That didn't work.";
            return;
        }

        if (Media is not { } media)
        {
            _error = "Saving files isn't available here.";
            return;
        }

        await media.SaveAsync(file, fileName, "application/octet-stream");
        _status = $"Saved {fileName}.";
    }

    /// <summary>
    /// 64 MiB, which is 67,108,864 bytes.
    /// </summary>
    private const long MaxSignRead = 64 * 1024 * 1024;

    private const long MaxZipRead = 16 * 1024 * 1024;

    /// <summary>
    /// 65 MiB, which is 68,157,440 bytes, the limit used when opening a file.
    /// </summary>
    private const long MaxRead = 65 * 1024 * 1024;

    /// <summary>
    /// Only IOException is turned into a message. Any other exception still passes through the
    /// finally block, so _busy is reset before it propagates.
    /// </summary>
    private async Task RunAsync(Func<Task> work)
    {
        _busy = true;
        _error = null;
        _status = null;
        try
        {
            await work();
        }
        catch (IOException)
        {
            _error = "That file is too large or can't be read.";
        }
        finally
        {
            if (_status == "Reading the folder…")
            {
                _status = null;
            }

            _busy = false;
        }
    }

    /// <summary>
    /// Checking Size first throws an IOException that RunAsync reports. OpenReadStream(max)
    /// enforces the same limit while reading. The int cast is safe because every limit here is
    /// under 2 GiB.
    /// </summary>
    private static async Task<byte[]> ReadAsync(IBrowserFile file, long max)
    {
        if (file.Size > max)
        {
            throw new IOException("Too large.");
        }

        await using System.IO.Stream stream = file.OpenReadStream(max);
        // The buffer's capacity is set to the reported size up front, so copying doesn't have to
        // grow it.
        using var buffer = new System.IO.MemoryStream((int)file.Size);
        await stream.CopyToAsync(buffer);
        return buffer.ToArray();
    }

    /// <summary>
    /// "0.#" keeps at most one decimal place. For example, 500 gives "500 bytes", 1536 gives "1.5
    /// KB", 1024 gives "1 KB" and 2,621,440 gives "2.5 MB".
    /// </summary>
    private static string Size(long bytes) => bytes switch
    {
        < 1024 => bytes + " bytes",
        < 1048576 => (bytes / 1024.0).ToString("0.#") + " KB",
        _ => (bytes / 1048576.0).ToString("0.#") + " MB",
    };
}
