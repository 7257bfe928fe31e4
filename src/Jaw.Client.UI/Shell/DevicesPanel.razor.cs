/*
 * Shows the account's device certificates and lets the main device link a new device or remove an
 * existing one. On start it prefills the node field from the saved home node, checks whether an
 * optional QR scanner is present, and loads the device list through the node connection. Linking
 * happens in two steps that share state. FetchAsync parses the code into _linkCode and asks the
 * linker for an offer. A pending offer replaces the form with an approve/cancel prompt, and
 * ApproveAsync passes both values back to the linker. After an approval or a removal, the list is
 * reloaded so the change shows at once.
 */
using Jaw.Client.UI.Identity;
using Jaw.Client.UI.Network;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Jaw.Client.UI.Shell;

/// <summary>The devices on your account, as the node sees them (§10.3), and how to link a new one.</summary>
public class DevicesPanel : ComponentBase
{
    /// <summary>
    /// Used only to look up IQrScanner, because GetService returns null when no scanner is
    /// registered, which leaves scanning turned off.
    /// </summary>
    [Inject] private IServiceProvider Services { get; set; } = null!;
    [Inject] private HomeNodeMemory HomeNode { get; set; } = null!;
    [Inject] private DeviceLinker Linker { get; set; } = null!;
    [Inject] private NodeConnection Connection { get; set; } = null!;
    [Inject] private IdentityService Identity { get; set; } = null!;

    /// <summary>
    /// Null until LoadAsync first finishes; while null the header count shows 0 and a loading row
    /// replaces the list.
    /// </summary>
    private IReadOnlyList<DeviceCertificate>? _devices;
    private string _code = "";
    private string _node = "";
    /// <summary>
    /// A non-null _offer switches the lower part from the code form to the approval prompt;
    /// _linkCode keeps the parsed code that produced it, for ApproveAsync.
    /// </summary>
    private LinkOffer? _offer;
    private LinkCode? _linkCode;
    /// <summary>
    /// Key of the one device whose removal awaits confirmation; choosing Remove… on another row
    /// moves the confirmation there.
    /// </summary>
    private PublicKey? _confirmRemove;
    /// <summary>
    /// Shown as a status paragraph below whichever branch renders; FetchAsync clears it first.
    /// </summary>
    private string? _message;
    /// <summary>
    /// _busy disables Find device and Approve while a linker call is in flight; _canScan is set
    /// once during initialisation.
    /// </summary>
    private bool _busy, _canScan;

    /// <summary>
    /// Uses "is true" so a null Device counts as not main, hiding every linking and removal
    /// control.
    /// </summary>
    private bool IsMain => Identity.Device?.HasIdentity is true;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "section");
        __builder.OpenElement(1, "h3");
        __builder.AddMarkupContent(2, "Devices · ");
        __builder.AddContent(3, _devices?.Count ?? 0);
        __builder.AddContent(4, " of ");
        __builder.AddContent(5, 4);
        __builder.CloseElement();
        if (_devices is null)
        {
            __builder.AddMarkupContent(6, "<div class=\"row\"><span class=\"spinner\"></span> <span class=\"muted\">Loading…</span></div>");
        }
        else
        {
            __builder.OpenElement(7, "ul");
            __builder.AddAttribute(8, "class", "node-list");
            foreach (var device in _devices)
            {
                // When Identity.Device is null the right side is null, so no row is marked as this
                // device.
                var isThis = device.DeviceKey == Identity.Device?.DeviceKey.PublicKey;
                __builder.OpenElement(9, "li");
                __builder.OpenElement(10, "span");
                __builder.AddAttribute(11, "class", "room-icon small");
                __builder.AddContent(12, isThis ? "★" : "▣");
                __builder.CloseElement();
                __builder.AddMarkupContent(13, "\r\n                    ");
                __builder.OpenElement(14, "div");
                __builder.AddAttribute(15, "class", "node-meta");
                __builder.OpenElement(16, "strong");
                __builder.AddContent(17, isThis ? "This device" : "Device");
                __builder.CloseElement();
                __builder.AddContent(18, " ");
                __builder.OpenElement(19, "code");
                __builder.AddContent(20, device.DeviceKey.Fingerprint());
                __builder.CloseElement();
                __builder.AddMarkupContent(21, "<br>\r\n                        ");
                __builder.OpenElement(22, "small");
                __builder.AddContent(23, "added ");
                // IssuedAt is read as Unix seconds and shown in local time as day, short month
                // name and four-digit year.
                __builder.AddContent(24, DateTimeOffset.FromUnixTimeSeconds(device.IssuedAt).ToLocalTime().ToString("d MMM yyyy"));
                __builder.AddContent(25, isThis && IsMain ? " · main device (holds your master key)" : "");
                __builder.CloseElement();
                __builder.CloseElement();
                // Remove controls appear only on other devices' rows, and only when this device is
                // the main one.
                if (!isThis && IsMain)
                {
                    if (_confirmRemove == device.DeviceKey)
                    {
                        __builder.OpenElement(26, "button");
                        __builder.AddAttribute(27, "type", "button");
                        __builder.AddAttribute(28, "class", "danger");
                        // The foreach variable is fresh on each pass, so each row's Remove button
                        // captures and removes its own device.
                        __builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveAsync(device.DeviceKey)));
                        __builder.AddContent(30, "Remove");
                        __builder.CloseElement();
                        __builder.AddMarkupContent(31, "\r\n                            ");
                        __builder.OpenElement(32, "button");
                        __builder.AddAttribute(33, "type", "button");
                        __builder.AddAttribute(34, "class", "ghost");
                        __builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _confirmRemove = null; }));
                        __builder.AddContent(36, "Keep");
                        __builder.CloseElement();
                    }
                    else
                    {
                        __builder.OpenElement(37, "button");
                        __builder.AddAttribute(38, "type", "button");
                        __builder.AddAttribute(39, "class", "ghost");
                        __builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _confirmRemove = device.DeviceKey; }));
                        __builder.AddMarkupContent(41, "Remove…");
                        __builder.CloseElement();
                    }
                }
                __builder.CloseElement();
            }
            __builder.CloseElement();
            // The warning stays visible as long as any row is waiting for confirmation.
            if (_confirmRemove is not null)
            {
                __builder.AddMarkupContent(42, "<p class=\"notice error\"><small>\r\n                Removing a device (say, a lost phone) stops it getting anything new: every room starts new keys without it.\r\n                It keeps whatever it already had.\r\n            </small></p>");
            }
        }

        // The branch order matters: a linked device gets only this note, even if the node supports
        // linking; the capability check and offer prompt apply only on the main device.
        if (!IsMain)
        {
            __builder.AddMarkupContent(43, "<p class=\"muted\"><small>This is a linked device. Linking and removing devices, and changing your @handle, are done on your main device.</small></p>");
        }
        else if (!Connection.Supports("device-linking"))
        {
            __builder.AddMarkupContent(44, "<p class=\"muted\"><small>Your home node runs an older version of Jaw that can't link devices yet.</small></p>");
        }
        else if (_offer is { } offer)
        {
            __builder.OpenElement(45, "div");
            __builder.AddAttribute(46, "class", "notice");
            __builder.OpenElement(47, "p");
            __builder.OpenElement(48, "strong");
            __builder.AddContent(49, "Link \"");
            // An offer with an empty label is shown as "New device".
            __builder.AddContent(50, offer.Label.Length > 0 ? offer.Label : "New device");
            __builder.AddContent(51, "\"?");
            __builder.CloseElement();
            __builder.AddContent(52, " Its key fingerprint is ");
            __builder.OpenElement(53, "code");
            __builder.AddContent(54, offer.DeviceKey.Fingerprint());
            __builder.CloseElement();
            __builder.AddContent(55, ".");
            __builder.CloseElement();
            __builder.AddMarkupContent(56, "\r\n            ");
            __builder.AddMarkupContent(57, "<p><small>It will get your chats, rooms and history. Only approve a device you're setting up right now.</small></p>\r\n            ");
            __builder.OpenElement(58, "div");
            __builder.AddAttribute(59, "class", "row");
            __builder.OpenElement(60, "button");
            __builder.AddAttribute(61, "type", "button");
            __builder.AddAttribute(62, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ApproveAsync));
            __builder.AddAttribute(63, "disabled", _busy);
            __builder.AddContent(64, _busy ? "Linking…" : "Approve");
            __builder.CloseElement();
            __builder.AddMarkupContent(65, "\r\n                ");
            __builder.OpenElement(66, "button");
            __builder.AddAttribute(67, "type", "button");
            __builder.AddAttribute(68, "class", "secondary");
            __builder.AddAttribute(69, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _offer = null; }));
            __builder.AddContent(70, "Cancel");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        else
        {
            __builder.AddMarkupContent(71, "<h3 style=\"margin-top: 1rem\">Link a new device</h3>\r\n        ");
            __builder.AddMarkupContent(72, "<p class=\"muted\"><small>On the new device choose <em>Link this device</em>; it shows a QR code and a code.</small></p>\r\n        ");
            __builder.OpenElement(73, "form");
            // Submitting the form runs FetchAsync with the current field values, which the inputs
            // write back on change.
            __builder.AddAttribute(74, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, FetchAsync));
            __builder.OpenElement(75, "label");
            __builder.AddContent(76, "Code (or the whole jaw-link text) ");
            __builder.OpenElement(77, "input");
            __builder.AddAttribute(78, "placeholder", "ABCD-EFGH-…");
            __builder.AddAttribute(79, "autocomplete", "off");
            __builder.AddAttribute(80, "spellcheck", "false");
            __builder.AddAttribute(81, "value", BindConverter.FormatValue(_code));
            // A null value from the input is stored as an empty string, so _code is never null
            // when parsed.
            __builder.AddAttribute(82, "onchange", EventCallback.Factory.CreateBinder(this, value => _code = value ?? "", _code));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(83, "\r\n            ");
            __builder.OpenElement(84, "label");
            __builder.AddContent(85, "Node it's waiting at ");
            __builder.OpenElement(86, "input");
            __builder.AddAttribute(87, "placeholder", "localhost:5070");
            __builder.AddAttribute(88, "value", BindConverter.FormatValue(_node));
            __builder.AddAttribute(89, "onchange", EventCallback.Factory.CreateBinder(this, value => _node = value ?? "", _node));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(90, "\r\n            ");
            __builder.OpenElement(91, "div");
            __builder.AddAttribute(92, "class", "row");
            __builder.OpenElement(93, "button");
            __builder.AddAttribute(94, "type", "submit");
            __builder.AddAttribute(95, "disabled", _busy);
            __builder.AddContent(96, "Find device");
            __builder.CloseElement();
            // The scan button appears only when a scanner was found and reported itself available
            // during initialisation.
            if (_canScan)
            {
                __builder.OpenElement(97, "button");
                __builder.AddAttribute(98, "type", "button");
                __builder.AddAttribute(99, "class", "secondary");
                __builder.AddAttribute(100, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ScanAsync));
                __builder.AddContent(101, "Scan QR code");
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
        }

        if (_message is not null)
        {
            __builder.OpenElement(102, "p");
            __builder.AddAttribute(103, "role", "status");
            __builder.AddAttribute(104, "class", "notice");
            __builder.AddAttribute(105, "style", "margin-top: 0.8rem");
            __builder.AddContent(106, _message);
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // Prefills the node field with the saved endpoint's authority, or leaves it empty when
        // nothing is saved.
        var saved = await HomeNode.LoadAsync();
        _node = saved is null ? "" : saved.Endpoint.Authority;
        // A missing scanner simply leaves _canScan false, with no error shown.
        if (Services.GetService(typeof(IQrScanner)) is IQrScanner scanner) _canScan = await scanner.IsAvailableAsync();
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Looks up this user's own id; a null Lookup is passed through unchanged to
        // EncryptionTargets.For.
        var lookup = await Connection.LookupAsync(Identity.UserId);
        var devices = new List<DeviceCertificate>();
        // Keeps the certificates EncryptionTargets.For returns, oldest first by IssuedAt, so the
        // list order stays stable across reloads.
        devices.AddRange(EncryptionTargets.For(Identity.UserId, lookup.Lookup?.Devices).OrderBy(d => d.IssuedAt));
        _devices = devices;
    }

    private async Task ScanAsync()
    {
        // A null scan result ends the method without touching _code or any existing offer.
        if (Services.GetService(typeof(IQrScanner)) is IQrScanner scanner && await scanner.ScanAsync() is { } code)
        {
            _code = code;
            // Scanned text follows the same path as typed text, so it is parsed together with the
            // current node field.
            await FetchAsync();
        }
    }

    private async Task FetchAsync()
    {
        _message = null;
        // On a parse failure the method returns before the linker call, so any earlier offer and
        // link code stay as they were.
        if (!LinkCode.TryParse(_code, _node, out var code))
        {
            _message = "That doesn't look like a link code. Check it, and the node it's waiting at.";
            return;
        }
        _busy = true;
        // Offer and error are stored as returned: a null offer keeps the form visible, and the
        // error, if any, becomes the status message.
        var (offer, error) = await Linker.FetchOfferAsync(code);
        _busy = false;
        // Stored alongside the offer so ApproveAsync can send back the exact code the offer came
        // from.
        _linkCode = code;
        _offer = offer;
        _message = error;
    }

    private async Task ApproveAsync()
    {
        _busy = true;
        var error = await Linker.ApproveAsync(_linkCode!, _offer!);
        // A null error from the linker means success, which selects the confirmation text.
        _message = error ?? "Linked. The new device is setting itself up.";
        _busy = false;
        // The offer is cleared even when approval failed, returning to the form, and the code
        // field is emptied.
        _offer = null;
        _code = "";
        // Reloading makes the newly linked device show in the list and in the header count.
        await LoadAsync();
    }

    private async Task RemoveAsync(PublicKey device)
    {
        _busy = true;
        var error = await Linker.RemoveDeviceAsync(device);
        // As with approval, a null error means the removal succeeded.
        _message = error ?? "Removed. Your rooms have started new keys without it.";
        _busy = false;
        // Clearing the pending key hides the confirm buttons and the warning before the list
        // reloads.
        _confirmRemove = null;
        await LoadAsync();
    }
}
