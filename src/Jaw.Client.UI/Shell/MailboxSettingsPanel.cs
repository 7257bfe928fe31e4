/*
 * Shows how full this node's device mailboxes are and lets the user edit the per-device item
 * limit, space limit and retention. OnInitializedAsync fetches the settings, and Show copies the
 * current limits into editable fields in display units (whole MB, whole days). The inputs' change
 * handlers update only those fields. SaveAsync converts them back to bytes and a TimeSpan, sends
 * them, and on success re-fetches so the form shows what the node now reports.
 */
using Jaw.Client.UI.Network;
using Jaw.Core.Protocol;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Jaw.Client.UI.Shell;

public class MailboxSettingsPanel : ComponentBase
{
    /// <summary>
    /// 1,048,576 bytes. It converts bytes to whole MB for editing, converts MB back to bytes on
    /// save, and sets the KB/MB cutoff in Size.
    /// </summary>
    private const long Mb = 1024 * 1024;

    [Inject] private NodeConnection Connection { get; set; } = null!;

    /// <summary>
    /// Stays null until the first fetch returns something. While it is null, nothing renders and
    /// UseDefaults does nothing.
    /// </summary>
    private MailboxSettingsMessages.Info? _info;
    /// <summary>
    /// These fields hold the edited values. They reach the node only through SaveAsync.
    /// </summary>
    private int _items;
    private long _megabytes;
    private int _days;
    private bool _busy;
    private string? _message, _error;

    protected override async Task OnInitializedAsync()
    {
        _info = await Connection.GetMailboxSettingsAsync();
        if (_info is not null) Show(_info.Current);
    }

    /// <summary>
    /// Returns true only when the settings are loaded and the name appears in Fixed. The render
    /// code passes the limit's property name.
    /// </summary>
    private bool IsFixed(string name) => _info?.Fixed.Contains(name) == true;

    private void Show(MailboxSettingsMessages.Limits limits)
    {
        _items = limits.ItemsPerDevice;
        // Integer division rounds down, so 1,572,864 bytes shows as 1. Anything under 1 MB also
        // shows as 1 because of Max. Saving then sends 1 × Mb.
        _megabytes = Math.Max(1, limits.BytesPerDevice / Mb);
        // Rounds to the nearest day. 12 hours is 0.5 days, which Math.Round takes to 0, and Max
        // lifts it to 1.
        _days = Math.Max(1, (int)Math.Round(limits.Retention.TotalDays));
    }

    private void UseDefaults()
    {
        // Only fills the fields. Nothing reaches the node until Save is pressed.
        if (_info is null) return;
        Show(_info.Default);
        _message = "Default values filled in. Press Save to use them.";
        _error = null;
    }

    private async Task SaveAsync()
    {
        // Disables both buttons while the request is in flight. Blazor re-renders at the first
        // await.
        _busy = true;
        _message = _error = null;
        // Converts back to node units: 5 MB becomes 5,242,880 bytes, and 30 days becomes a 30-day
        // TimeSpan.
        NodeReply reply = await Connection.SetMailboxSettingsAsync(
            new MailboxSettingsMessages.Limits(_items, _megabytes * Mb, TimeSpan.FromDays(_days)));

        if (reply.Ok)
        {
            _message = "Saved. The node applies them now.";
            var info = await Connection.GetMailboxSettingsAsync();
            // If the re-fetch returns null, the previous settings are kept so the panel stays
            // visible.
            _info = info ?? _info;
            if (_info is not null) Show(_info.Current);
        }
        else
        {
            // The fields keep the user's values, so they can be corrected and saved again.
            _error = reply.Message;
        }

        _busy = false;
    }

    /// <summary>
    /// Below 1 MB the size shows in whole KB, so 512,000 bytes reads "500 KB". From 1 MB up it
    /// shows in MB with one decimal, so 1,572,864 reads "1.5 MB".
    /// </summary>
    private static string Size(long bytes) =>
        bytes < Mb ? $"{bytes / 1024.0:0} KB" : $"{bytes / (double)Mb:0.#} MB";

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder b)
    {
        var info = _info;
        // Until the settings load, the component renders nothing.
        if (info is null) return;

        // Each sequence number is a fixed constant per call site, including the conditional blocks
        // at the end. This lets Blazor's diff match elements across renders.
        b.OpenElement(0, "section");
        b.AddMarkupContent(1, "<h3>This node's mailboxes</h3>\r\n        ");

        b.OpenElement(2, "p");
        b.AddAttribute(3, "class", "muted");
        b.AddMarkupContent(4, "Each device of the people on this node has a mailbox here for things sent while it was away. It\r\n            can't read them. ");
        b.AddContent(5, info.Mailboxes);
        b.AddContent(6, " mailbox(es) hold something now, ");
        b.AddContent(7, Size(info.BytesUsed));
        b.AddMarkupContent(8, " in all. When one is full,\r\n            new items are refused until the device collects what's waiting.");
        b.CloseElement();
        b.AddMarkupContent(9, "\r\n        ");

        b.OpenElement(10, "div");
        b.AddAttribute(11, "class", "node-budgets");

        b.OpenElement(12, "label");
        b.AddAttribute(13, "class", "field");
        b.AddMarkupContent(14, "<span>Items per device</span>\r\n                ");
        b.OpenElement(15, "input");
        b.AddAttribute(16, "type", "number");
        // The min and max attributes only guide the browser. No range check runs before SaveAsync
        // sends the value.
        b.AddAttribute(17, "min", 10);
        b.AddAttribute(18, "max", 100000);
        b.AddAttribute(19, "step", "1");
        b.AddAttribute(20, "value", _items);
        // The input is locked when the node's configuration fixes this limit.
        b.AddAttribute(21, "disabled", IsFixed("ItemsPerDevice"));
        // Input that doesn't parse as a number leaves the previous value in place.
        b.AddAttribute(22, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            (Action<ChangeEventArgs>)(e => _items = int.TryParse(e.Value?.ToString(), out var v) ? v : _items)));
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(23, "\r\n            ");

        b.OpenElement(24, "label");
        b.AddAttribute(25, "class", "field");
        b.AddMarkupContent(26, "<span>Space per device</span>\r\n                ");
        b.OpenElement(27, "input");
        b.AddAttribute(28, "type", "number");
        b.AddAttribute(29, "min", "1");
        b.AddAttribute(30, "step", "1");
        b.AddAttribute(31, "value", _megabytes);
        b.AddAttribute(32, "disabled", IsFixed("BytesPerDevice"));
        b.AddAttribute(33, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            (Action<ChangeEventArgs>)(e => _megabytes = long.TryParse(e.Value?.ToString(), out var v) ? v : _megabytes)));
        b.CloseElement();
        b.AddMarkupContent(34, " MB\r\n            ");
        b.CloseElement();
        b.AddMarkupContent(35, "\r\n            ");

        b.OpenElement(36, "label");
        b.AddAttribute(37, "class", "field");
        b.AddMarkupContent(38, "<span>Keep uncollected items for</span>\r\n                ");
        b.OpenElement(39, "input");
        b.AddAttribute(40, "type", "number");
        b.AddAttribute(41, "min", "1");
        b.AddAttribute(42, "max", "365");
        b.AddAttribute(43, "step", "1");
        b.AddAttribute(44, "value", _days);
        b.AddAttribute(45, "disabled", IsFixed("Retention"));
        b.AddAttribute(46, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            (Action<ChangeEventArgs>)(e => _days = int.TryParse(e.Value?.ToString(), out var v) ? v : _days)));
        b.CloseElement();
        b.AddMarkupContent(47, " days\r\n            ");
        b.CloseElement();

        b.CloseElement();
        b.AddMarkupContent(48, "\r\n        ");

        b.AddMarkupContent(49, "<p class=\"muted\">Lowering a limit keeps what's already waiting. Shortening how long items are kept deletes older\r\n            ones, and those can't be brought back. Values set in the node's configuration can't be changed here.</p>\r\n        ");

        b.OpenElement(50, "div");
        b.AddAttribute(51, "class", "row");
        b.AddAttribute(52, "style", "flex-wrap: wrap");
        b.OpenElement(53, "button");
        b.AddAttribute(54, "type", "button");
        b.AddAttribute(55, "disabled", _busy);
        // Because the handler is wrapped as Func<Task>, Blazor awaits SaveAsync and re-renders
        // once it finishes.
        b.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, (Func<Task>)SaveAsync));
        b.AddContent(57, "Save");
        b.CloseElement();
        b.AddMarkupContent(58, "\r\n            ");
        b.OpenElement(59, "button");
        b.AddAttribute(60, "type", "button");
        b.AddAttribute(61, "class", "secondary");
        b.AddAttribute(62, "disabled", _busy);
        b.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, (Action)UseDefaults));
        b.AddContent(64, "Use defaults");
        b.CloseElement();
        b.CloseElement();

        // The success text uses role status and the failure text uses role alert. Each path clears
        // the other, so only one is shown at a time.
        if (_message is not null) { b.OpenElement(65, "p"); b.AddAttribute(66, "role", "status"); b.AddContent(67, _message); b.CloseElement(); }
        if (_error is not null) { b.OpenElement(68, "p"); b.AddAttribute(69, "role", "alert"); b.AddAttribute(70, "class", "error"); b.AddContent(71, _error); b.CloseElement(); }

        b.CloseElement();
    }
}
