/*
 * Runs the new-device side of linking as three screens: a form for the meeting node and device
 * name, the link code with a spinner while polling for approval, and a passphrase form that
 * completes setup. The screen is chosen only from `_link` and `_link.Bundle`, so changing those
 * fields is what moves the user between steps. `StartAsync` creates the pending link and starts
 * `WaitAsync` without awaiting it, using a token that cancels itself after
 * `DeviceLinker.Lifetime`. `Cancel` and `Dispose` end that loop through the shared `_waiting`
 * source. `_error` is shown under whichever screen is active.
 */
using Jaw.Client.UI.Identity;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.CompilerServices;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace Jaw.Client.UI.Pages;

/// <summary>
/// The new-device side of linking.
/// </summary>
public class LinkDeviceForm : ComponentBase, IDisposable
{
    [Inject] private DeviceLinker Linker { get; set; } = default!;

    /// <summary>
    /// Pre-filled meeting node; the user can replace it before starting.
    /// </summary>
    private string _node = "localhost:5070";
    /// <summary>
    /// Left empty, `StartAsync` sends "New device" instead.
    /// </summary>
    private string _label = "";
    private string _passphrase = "";
    private string _repeat = "";
    /// <summary>
    /// Null before starting and after cancel or expiry; it is disposed whenever it is dropped that
    /// way.
    /// </summary>
    private PendingLink? _link;
    /// <summary>
    /// Cancels itself once `DeviceLinker.Lifetime` has passed, and is cancelled early by `Cancel`
    /// or `Dispose`; `WaitAsync` watches its token.
    /// </summary>
    private CancellationTokenSource? _waiting;

    private string? _error;
    /// <summary>
    /// Set for the first await of a start or finish, which disables the submit button and swaps its
    /// text.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Each call carries a fixed sequence number that the renderer uses to diff one render against
    /// the next, so a number must stay tied to its call site.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        if (_link is null)
        {
            __builder.AddMarkupContent(0, "<p class=\"muted\"><small>\r\n        Use this device with an account you already have. Your main device (the one you signed up on) approves it,\r\n        and this device gets your chats, rooms and history.\r\n    </small></p>\r\n    ");
            __builder.OpenElement(1, "form");
            // Submitting awaits `StartAsync`; the component re-renders at its first await and
            // again when it completes.
            __builder.AddAttribute<EventArgs>(2, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, new Func<Task>(StartAsync)));
            __builder.OpenElement(3, "label");
            __builder.AddContent(4, "Meet at node ");
            __builder.OpenElement(5, "input");
            __builder.AddAttribute(6, "placeholder", "chat.example.org or localhost:5070");
            __builder.AddAttribute(7, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(this._node));
            // An `onchange` binder writes `_node` when the input fires its change event, not on
            // every keystroke.
            __builder.AddAttribute<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(8, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<string>(this, __value => _node = __value, _node));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(9, "\r\n        ");
            __builder.OpenElement(10, "label");
            __builder.AddContent(11, "Name this device ");
            __builder.OpenElement(12, "input");
            __builder.AddAttribute(13, "maxlength", "64");
            __builder.AddAttribute(14, "placeholder", "e.g. Work laptop");
            __builder.AddAttribute(15, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(this._label));
            __builder.AddAttribute<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(16, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<string>(this, __value => _label = __value, _label));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(17, "\r\n        ");
            __builder.OpenElement(18, "button");
            __builder.AddAttribute(19, "type", "submit");
            __builder.AddAttribute(20, "class", "wide");
            // Disabling the button while busy keeps a second submit from starting another link.
            __builder.AddAttribute(21, "disabled", this._busy);
            __builder.AddContent(22, this._busy ? "Starting…" : "Show my link code");
            __builder.CloseElement();
            __builder.CloseElement();
        }
        else if (_link.Bundle is null)
        {
            // Showing the code and waiting. The code polls the node until the main
            // device has approved us — see WaitAsync.
            __builder.OpenElement(23, "div");
            __builder.AddAttribute(24, "class", "link-code");
            __builder.OpenComponent<Jaw.Client.UI.Shell.QrCode>(25);
            // The QR encodes `Code.Uri`, while `Node` and `Code` below are printed for typing by
            // hand on the main device.
            __builder.AddComponentParameter(26, "Text", _link.Code.Uri);
            __builder.CloseComponent();
            __builder.AddMarkupContent(27, "\r\n        ");
            __builder.OpenElement(28, "div");
            __builder.AddMarkupContent(29, "<p>On your main device, open <strong>Settings → Devices → Link a new device</strong> and scan this, or type:</p>\r\n            ");
            __builder.OpenElement(30, "dl");
            __builder.AddMarkupContent(31, "<dt>Node</dt>");
            __builder.OpenElement(32, "dd");
            __builder.OpenElement(33, "code");
            __builder.AddContent(34, _link.Code.Node);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(35, "\r\n                ");
            __builder.AddMarkupContent(36, "<dt>Code</dt>");
            __builder.OpenElement(37, "dd");
            __builder.OpenElement(38, "code");
            __builder.AddAttribute(39, "class", "big-code");
            __builder.AddContent(40, _link.Code.Code);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(41, "\r\n            ");
            __builder.AddMarkupContent(42, "<div class=\"row\"><span class=\"spinner\"></span> <span class=\"muted\">Waiting for your main device… (10 minutes)</span></div>");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(43, "\r\n    ");
            __builder.OpenElement(44, "button");
            __builder.AddAttribute(45, "type", "button");
            __builder.AddAttribute(46, "class", "ghost");
            __builder.AddAttribute(47, "style", "margin-top: 0.8rem");
            // Drops the pending link and stops polling, which brings back the first form.
            __builder.AddAttribute<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(48, "onclick", EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new Action(Cancel)));
            __builder.AddContent(49, "Cancel");
            __builder.CloseElement();
        }
        else
        {
            // We have the bundle but no passphrase yet.
            __builder.OpenElement(50, "h2");
            __builder.AddContent(51, "Linked to ");
            // An empty display name falls back to "your account".
            __builder.AddContent(52, _link.Bundle.DisplayName.Length > 0 ? _link.Bundle.DisplayName : "your account");
            __builder.CloseElement();
            __builder.AddMarkupContent(53, "\r\n    ");
            __builder.AddMarkupContent(54, "<p class=\"muted\">Choose a passphrase to protect your account on this device. It never leaves this device.</p>\r\n    ");
            __builder.OpenElement(55, "form");
            __builder.AddAttribute<EventArgs>(56, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, new Func<Task>(FinishAsync)));
            __builder.OpenElement(57, "label");
            __builder.AddContent(58, "Passphrase ");
            __builder.OpenElement(59, "input");
            __builder.AddAttribute(60, "type", "password");
            __builder.AddAttribute(61, "autocomplete", "new-password");
            // This 10 is the same minimum `FinishAsync` enforces, so change both together.
            __builder.AddAttribute(62, "placeholder", "At least " + 10 + " characters");
            __builder.AddAttribute(63, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(this._passphrase));
            __builder.AddAttribute<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(64, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<string>(this, __value => _passphrase = __value, _passphrase));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(65, "\r\n        ");
            __builder.OpenElement(66, "label");
            __builder.AddContent(67, "Repeat passphrase ");
            __builder.OpenElement(68, "input");
            __builder.AddAttribute(69, "type", "password");
            __builder.AddAttribute(70, "autocomplete", "new-password");
            __builder.AddAttribute(71, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(this._repeat));
            __builder.AddAttribute<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(72, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<string>(this, __value => _repeat = __value, _repeat));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(73, "\r\n        ");
            __builder.OpenElement(74, "button");
            __builder.AddAttribute(75, "type", "submit");
            __builder.AddAttribute(76, "class", "wide");
            __builder.AddAttribute(77, "disabled", this._busy);
            __builder.AddContent(78, this._busy ? "Setting up…" : "Finish");
            __builder.CloseElement();
            __builder.CloseElement();
        }
        // Rendered after all three branches, so an error appears under whichever screen is
        // showing.
        if (this._error != null)
        {
            __builder.OpenElement(79, "p");
            __builder.AddAttribute(80, "role", "alert");
            __builder.AddAttribute(81, "class", "error notice");
            __builder.AddAttribute(82, "style", "margin-top: 1rem");
            __builder.AddContent(83, _error);
            __builder.CloseElement();
        }
    }

    private async Task StartAsync()
    {
        _error = null;
        _busy = true;
        // A null link means the start failed and `problem` holds the message to show.
        var (link, problem) = await Linker.StartAsync(_node, _label.Length > 0 ? _label : "New device");
        _busy = false;

        if (link is null)
        {
            _error = problem;
            return;
        }

        _link = link;
        // This constructor arms a timer that cancels the token after the lifetime, which ends the
        // wait without any other call.
        _waiting = new CancellationTokenSource(DeviceLinker.Lifetime);
        // Discarded rather than awaited so `StartAsync` returns and the code screen renders while
        // polling goes on.
        _ = WaitAsync(link, _waiting.Token);
    }

    private async Task WaitAsync(PendingLink link, CancellationToken token)
    {
        try
        {
            // Polls about every two seconds until approval or cancellation.
            while (!token.IsCancellationRequested)
            {
                if (await Linker.PollAsync(link))
                {
                    // `InvokeAsync` puts the re-render back on the renderer's context, because
                    // this loop runs outside any event handler.
                    await InvokeAsync(StateHasChanged);
                    return;
                }
                // When the token fires during the delay, this throws `OperationCanceledException`,
                // which is caught below so control falls through to the expiry check.
                await Task.Delay(TimeSpan.FromSeconds(2), token);
            }
        }
        catch (OperationCanceledException) { }

        // The reference check keeps a stale loop from touching newer state. After `Cancel`,
        // `_link` is null, so no expiry message appears. After a restart, `_link` is a different
        // object, so the new link is left alone.
        if (link.Bundle is null && ReferenceEquals(_link, link))
        {
            _error = "The code expired. Start again for a new one.";
            _link.Dispose();
            _link = null;
            await InvokeAsync(StateHasChanged);
        }
    }

    private async Task FinishAsync()
    {
        _error = null;
        // Matching is checked before length. For example, "short" typed twice passes this check
        // and is then rejected for being under 10 characters.
        if (_passphrase != _repeat)
        {
            _error = "The passphrases don't match.";
            return;
        }
        if (_passphrase.Length < 10)
        {
            _error = "Use at least 10 characters.";
            return;
        }

        _busy = true;
        try
        {
            // `_link` is non-null here because the form that calls this renders only when `_link`
            // and its bundle are both set.
            await Linker.FinishAsync(_link!, _passphrase);
        }
        finally
        {
            // The finally clears the busy flag and both passphrase fields whether finishing
            // succeeds or throws.
            _busy = false;
            _passphrase = "";
            _repeat = "";
        }
    }

    private void Cancel()
    {
        // Cancelling the token ends `WaitAsync`'s delay. Since `_link` is then null, that loop
        // skips its expiry message.
        _waiting?.Cancel();
        _link?.Dispose();
        _link = null;
    }

    public void Dispose()
    {
        // Stops polling when the component leaves the page, then releases the source and its
        // timer.
        _waiting?.Cancel();
        _waiting?.Dispose();
    }
}
