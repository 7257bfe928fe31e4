/*
 * Shows the current call's state as a notice bar, drawing everything from the shared CallService
 * and leaving all actions to it. Each render picks one of three shapes: the host-warning prompt if
 * one is pending, nothing if the phase is the default, or otherwise a text span and an action span
 * chosen by the phase. Re-rendering is pushed from two places: the service's Changed event and a
 * one-second timer that only repaints while in a call, so the duration keeps counting.
 * OnInitialized must run before Dispose, which unhooks the event and stops the timer.
 */
using Jaw.Client.UI.Calls;
using Jaw.Core.Identity;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Jaw.Client.UI.Shell;

/// <summary>The call management (PLAN §8.2): a floating bar that says who you're in a call with, how long,
/// and the mute / deafen / leave controls, plus the Incoming prompt to answer or decline. Before a call on
/// another node is joined it asks first. Its timer keeps running as you talk; the chat and voice panel
/// underneath are untouched.</summary>
public class CallBar : ComponentBase, IDisposable
{
    /// <summary>
    /// Created by TickAsync and disposed in Dispose; disposing it ends the tick loop.
    /// </summary>
    private PeriodicTimer? _tick;

    [Parameter, EditorRequired] public CallService Calls { get; set; } = null!;
    /// <summary>Who to call the other end: a display name for this identity, if there is one.</summary>
    [Parameter] public Func<UserId, string>? NameOf { get; set; }

    /// <summary>Which node we're asking about, by name (or "another node" if we have no name for it);
    /// spelt out because the warning surface is a trust decision, not a button label.</summary>
    private string HostName(HostPrompt warning) =>
        NameOfNode?.Invoke(warning.Host) is { Length: > 0 } n ? n : "another node";

    /// <summary>The same mapping for the host-warning prompt, keyed by node rather than by member.</summary>
    [Parameter] public Func<NodeId, string>? NameOfNode { get; set; }

    // The host-warning checkbox, for always allowing that node.
    private bool _always;

    /// <summary>
    /// Picks the first usable name: the NameOf result, then the service's PeerName, then the key
    /// fingerprint, skipping null and empty strings; with no peer it is empty. For example, if
    /// NameOf returns "" and PeerName is "Ana", it shows "Ana".
    /// </summary>
    private string Who => Calls.Peer is { } p ? NameOf?.Invoke(p) is { Length: > 0 } n ? n : Calls.PeerName is { Length: > 0 } s ? s : p.Key.Fingerprint() : "";

    /// <summary>How long we've been in it, refreshed once a second.</summary>
    private string Duration => Calls.ConnectedAt is { } c ? Clock(DateTimeOffset.UtcNow - c) : "";

    /// <summary>
    /// Drops the hour field under an hour, so 65 seconds shows "1:05" and 3725 seconds shows
    /// "1:02:05".
    /// </summary>
    private static string Clock(TimeSpan t) => t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss") : t.ToString(@"m\:ss");

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // A pending host warning replaces the bar entirely, whatever the phase, until it is
        // approved or cancelled.
        if (Calls.HostWarning is { } warning)
        {
            BuildHostWarning(builder, warning);
            return;
        }
        // The enum's default value means there is no call, so nothing is rendered.
        if (Calls.Phase == default) return;

        builder.OpenElement(35, "div");
        // Concatenating null leaves "notice call-bar " with a trailing space when not ringing.
        builder.AddAttribute(36, "class", "notice call-bar " + (Calls.Phase == CallPhase.Ringing ? "ringing" : null));
        builder.AddAttribute(37, "role", "status");
        BuildText(builder);
        builder.AddMarkupContent(72, " ");
        BuildActions(builder);
        builder.CloseElement();
    }

    /// <summary>
    /// Uses sequence numbers 0 to 30, below the bar's range starting at 35, since it renders in
    /// place of the bar.
    /// </summary>
    private void BuildHostWarning(RenderTreeBuilder builder, HostPrompt warning)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "notice call-bar host-warning");
        builder.AddAttribute(2, "role", "alertdialog");

        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "class", "call-text");
        builder.AddMarkupContent(5, "This call is hosted on ");
        Strong(builder, 6, HostName(warning));
        builder.AddContent(8, " (");
        builder.OpenElement(9, "code");
        builder.AddContent(10, warning.Fingerprint);
        builder.CloseElement();
        builder.AddMarkupContent(11, "), not your own node. ");
        // The second sentence depends on whether the route goes through Tor.
        if (warning.ThroughTor)
            builder.AddContent(12, "It goes through Tor, so that node won't see your IP address; it will see when you're talking, but not what you say.");
        else
            builder.AddContent(13, "That node will see your IP address and when you're talking, but not what you say.");
        builder.CloseElement();

        builder.AddMarkupContent(14, " ");

        builder.OpenElement(15, "span");
        builder.AddAttribute(16, "class", "call-actions");
        builder.OpenElement(17, "label");
        builder.AddAttribute(18, "class", "always");
        builder.OpenElement(19, "input");
        builder.AddAttribute(20, "type", "checkbox");
        // This is the hand-written form of a checkbox bind: the value is formatted for "checked",
        // and the binder writes the new bool into _always on change.
        builder.AddAttribute(21, "checked", BindConverter.FormatValue(_always));
        builder.AddAttribute(22, "onchange", EventCallback.Factory.CreateBinder(this, value => _always = value, _always));
        // Tells the renderer that the change event updates "checked", so the next diff treats the
        // browser's own value as current.
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddContent(23, " Always allow this node");
        builder.CloseElement();
        builder.AddMarkupContent(24, " ");
        // Passes the checkbox state as it stands at click time, not at render time.
        Button(builder, 25, null, "Connect", EventCallback.Factory.Create<MouseEventArgs>(this, () => Calls.ApproveHostAsync(_always)));
        builder.AddMarkupContent(29, " ");
        Button(builder, 30, "secondary", "Cancel", EventCallback.Factory.Create<MouseEventArgs>(this, Calls.CancelHostAsync));
        builder.CloseElement();

        builder.CloseElement();
    }

    private void BuildText(RenderTreeBuilder builder)
    {
        builder.OpenElement(38, "span");
        builder.AddAttribute(39, "class", "call-text");
        switch (Calls.Phase)
        {
            case CallPhase.Ringing:
                Strong(builder, 40, Who);
                builder.AddMarkupContent(42, " is calling you.");
                break;
            case CallPhase.Calling:
                builder.AddContent(43, "Calling ");
                Strong(builder, 44, Who);
                builder.AddMarkupContent(46, "…");
                break;
            // The guarded case must come before the plain Connecting case. A channel join shows
            // the channel name, and a direct call falls through to the peer's name.
            case CallPhase.Connecting when Calls.Channel is { } joining:
                builder.AddContent(47, "Joining ");
                Strong(builder, 48, joining.Name);
                builder.AddMarkupContent(50, "…");
                break;
            case CallPhase.Connecting:
                builder.AddContent(60, "Connecting to ");
                Strong(builder, 61, Who);
                builder.AddMarkupContent(63, "…");
                break;
            // In a channel, the count is of distinct users, so roster entries for A, A and B show
            // "(2)".
            case CallPhase.InCall when Calls.Channel is { } channel:
                builder.AddContent(51, "In voice: ");
                Strong(builder, 52, channel.Name);
                builder.AddContent(54, " (");
                builder.AddContent(55, Calls.Roster.Select(e => e.User).Distinct().Count());
                builder.AddMarkupContent(56, ") ");
                Mono(builder, 57, Duration);
                break;
            case CallPhase.InCall:
                builder.AddContent(64, "In a call with ");
                Strong(builder, 65, Who);
                builder.AddContent(67, " ");
                Mono(builder, 68, Duration);
                break;
            case CallPhase.Ended:
                // Ended shows only the service's note text, with no name or duration.
                builder.AddContent(71, Calls.Note);
                break;
        }
        builder.CloseElement();
    }

    private void BuildActions(RenderTreeBuilder builder)
    {
        builder.OpenElement(73, "span");
        builder.AddAttribute(74, "class", "call-actions");
        switch (Calls.Phase)
        {
            case CallPhase.Ringing:
                Button(builder, 75, null, "Answer", EventCallback.Factory.Create<MouseEventArgs>(this, Calls.AnswerAsync));
                builder.AddMarkupContent(79, " ");
                Button(builder, 80, "secondary", "Decline", EventCallback.Factory.Create<MouseEventArgs>(this, Calls.DeclineAsync));
                break;
            case CallPhase.Calling:
                Button(builder, 85, "secondary", "Cancel", EventCallback.Factory.Create<MouseEventArgs>(this, Calls.HangUpAsync));
                break;
            case CallPhase.Connecting:
            case CallPhase.InCall:
                // The mute toggle is left out when the service says this user can't speak. Deafen
                // and leave are always offered.
                if (Calls.CanSpeak)
                    Button(builder, 90, "secondary", Calls.Muted ? "Unmute" : "Mute", EventCallback.Factory.Create<MouseEventArgs>(this, Calls.ToggleMuteAsync));

                builder.OpenElement(95, "button");
                builder.AddAttribute(96, "type", "button");
                builder.AddAttribute(97, "class", "secondary");
                builder.AddAttribute(98, "title", "Deafen: hear nothing (and mute) without leaving");
                // Exposes the deafen state to assistive tech as a toggle.
                builder.AddAttribute(99, "aria-pressed", Calls.Deafened);
                builder.AddAttribute(100, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Calls.ToggleDeafenAsync));
                builder.AddContent(101, Calls.Deafened ? "Undeafen" : "Deafen");
                builder.CloseElement();

                builder.AddMarkupContent(102, " ");
                // Both labels run the same HangUpAsync; the wording only tells a direct call from
                // a channel.
                Button(builder, 103, "danger", Calls.Channel is null ? "Hang up" : "Leave", EventCallback.Factory.Create<MouseEventArgs>(this, Calls.HangUpAsync));
                break;
            case CallPhase.Ended:
                builder.OpenElement(108, "button");
                builder.AddAttribute(109, "type", "button");
                builder.AddAttribute(110, "class", "ghost");
                builder.AddAttribute(111, "title", "Dismiss");
                // Dismiss is synchronous; the factory wraps it the same way as the async handlers.
                builder.AddAttribute(112, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Calls.Dismiss));
                builder.AddMarkupContent(113, "✕");
                builder.CloseElement();
                break;
        }
        builder.CloseElement();
    }

    /// <summary>A plain button; uses four sequence numbers from <paramref name="seq"/>.</summary>
    private static void Button(RenderTreeBuilder builder, int seq, string? cssClass, string label, EventCallback<MouseEventArgs> onClick)
    {
        builder.OpenElement(seq, "button");
        builder.AddAttribute(seq + 1, "type", "button");
        // When there is no class, seq + 2 is skipped, so the later numbers stay the same across
        // renders whether or not a class is set.
        if (cssClass is not null) builder.AddAttribute(seq + 2, "class", cssClass);
        builder.AddAttribute(seq + 3, "onclick", onClick);
        builder.AddContent(seq + 4, label);
        builder.CloseElement();
    }

    private static void Strong(RenderTreeBuilder builder, int seq, string text)
    {
        builder.OpenElement(seq, "strong");
        builder.AddContent(seq + 1, text);
        builder.CloseElement();
    }

    private static void Mono(RenderTreeBuilder builder, int seq, string text)
    {
        builder.OpenElement(seq, "span");
        builder.AddAttribute(seq + 1, "class", "mono");
        builder.AddContent(seq + 2, text);
        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        Calls.Changed += OnChanged;
        // Fire-and-forget loop. _tick is assigned before its first await, so it is already set
        // when OnInitialized returns and Dispose can always reach it.
        _ = TickAsync();
    }

    private async Task TickAsync()
    {
        _tick = new PeriodicTimer(TimeSpan.FromSeconds(1));
        try
        {
            // WaitForNextTickAsync returns false once the timer is disposed, which ends the loop.
            // Ticks outside InCall cause no render.
            while (await _tick.WaitForNextTickAsync())
                if (Calls.Phase == CallPhase.InCall) await InvokeAsync(StateHasChanged);
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Changed may be raised off the renderer's dispatcher. InvokeAsync marshals the re-render
    /// there, and the returned task is discarded.
    /// </summary>
    private void OnChanged() => _ = InvokeAsync(StateHasChanged);

    public void Dispose()
    {
        Calls.Changed -= OnChanged;
        _tick?.Dispose();
    }
}
