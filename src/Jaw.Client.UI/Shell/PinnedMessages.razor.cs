/*
 * Shows a dialog of the pins the room state holds for one channel, looking each pinned message up
 * by id in the same state. A message is shown with its author's avatar, name, time and a
 * plain-text summary only when it is found and belongs to this channel; otherwise a note says it
 * isn't on this device. A click on the backdrop or the close button raises OnClose. When CanPin is
 * set, each pin gets an Unpin button that calls the Unpin delegate and shows any error text it
 * returns. The parent owns the pins; this component keeps only the busy flag and the last error.
 */
using Jaw.Core.Identity;
using Jaw.Core.Messaging;
using Jaw.Core.Rooms;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Jaw.Client.UI.Shell;

/// <summary>
/// The channel's pinned messages, with the text of each one it has — the
/// record carries the id only, so what is shown is looked up here, and a
/// message this device no longer has says so. Those who may pin can also
/// unpin from here.
/// </summary>
public class PinnedMessages : ComponentBase
{
    /// <summary>
    /// Set during an unpin call, which disables every Unpin button until the delegate returns.
    /// </summary>
    private bool _busy;
    private string? _error;

    [Parameter, EditorRequired] public RoomState State { get; set; } = null!;
    [Parameter, EditorRequired] public Func<UserId, string> NameOf { get; set; } = null!;
    [Parameter, EditorRequired] public string Channel { get; set; } = "";
    [Parameter] public bool CanPin { get; set; }
    /// <summary>
    /// Takes the pinned message's id; a null result counts as success and clears the error, and any
    /// other string is shown as the error.
    /// </summary>
    [Parameter] public Func<byte[], Task<string?>>? Unpin { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }

    /// <summary>
    /// Read from State on every access, so each render shows what the state holds at that moment;
    /// nothing is cached here.
    /// </summary>
    private IReadOnlyList<RoomPin> Pins => State.Pins(Channel);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pins-backdrop");
        // The backdrop and the close button both raise OnClose, which leaves closing the panel to
        // the parent.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
        builder.CloseElement();
        builder.AddMarkupContent(3, " ");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "pins-panel");
        builder.AddAttribute(6, "role", "dialog");
        builder.AddAttribute(7, "aria-label", "Pinned messages");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "pins-head");
        builder.AddMarkupContent(10, "<strong>Pinned messages</strong> ");
        builder.OpenElement(11, "small");
        builder.AddAttribute(12, "class", "muted");
        builder.AddContent(13, Pins.Count);
        builder.AddContent(14, " / ");
        // The count is shown against a fixed 50.
        builder.AddContent(15, 50);
        builder.CloseElement();
        builder.AddMarkupContent(16, " ");
        builder.OpenElement(17, "button");
        builder.AddAttribute(18, "type", "button");
        builder.AddAttribute(19, "class", "ghost");
        builder.AddAttribute(20, "title", "Close");
        builder.AddAttribute(21, "aria-label", "Close");
        builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
        builder.AddMarkupContent(23, "✕");
        builder.CloseElement();
        builder.CloseElement();

        if (Pins.Count == 0)
        {
            builder.OpenElement(24, "p");
            builder.AddAttribute(25, "class", "muted pins-empty");
            builder.AddMarkupContent(26, " Nothing pinned yet. ");
            // The hint about how to pin appears only to those who may pin.
            if (CanPin)
                builder.AddMarkupContent(27, "<span>Right-click a message (or press and hold) and choose “Pin to channel”.</span>");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(28, "ol");
            builder.AddAttribute(29, "class", "pins-list");
            foreach (var pin in Pins)
            {
                // The pin holds only the message id, so the text, author and time come from this
                // lookup.
                var message = State.Message(pin.Message);
                builder.OpenElement(30, "li");
                builder.AddAttribute(31, "class", "pin");
                // A message found under the id but in another channel is treated like a missing
                // one.
                if (message != null && message.Channel == Channel)
                {
                    builder.OpenElement(32, "div");
                    builder.AddAttribute(33, "class", "pin-head");
                    builder.OpenComponent<Avatar>(34);
                    builder.AddComponentParameter(35, "User", message.Author);
                    builder.AddComponentParameter(36, "Name", NameOf(message.Author));
                    builder.AddComponentParameter(37, "Size", 24);
                    builder.CloseComponent();
                    builder.AddMarkupContent(38, " ");
                    builder.OpenElement(39, "strong");
                    builder.AddAttribute(40, "style", AppShell.NameStyle(State.ColorOf(message.Author)));
                    builder.AddContent(41, NameOf(message.Author));
                    builder.CloseElement();
                    builder.AddMarkupContent(42, " ");
                    builder.OpenElement(43, "time");
                    builder.AddAttribute(44, "class", "muted");
                    // SentAt is Unix milliseconds; it is shown in local time as day, short month
                    // name, year and 24-hour time.
                    builder.AddContent(45, DateTimeOffset.FromUnixTimeMilliseconds(message.SentAt)
                        .ToLocalTime().ToString("d MMM yyyy HH:mm"));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(46, " ");
                    builder.OpenElement(47, "div");
                    builder.AddAttribute(48, "class", "pin-text");
                    builder.AddContent(49, Shown(message));
                    builder.CloseElement();
                }
                else
                {
                    builder.AddMarkupContent(50, "<p class=\"muted pin-missing\"><small>This message isn't on this device: it was deleted, or it's older than the history here.</small></p>");
                }

                builder.OpenElement(51, "div");
                builder.AddAttribute(52, "class", "pin-foot");
                builder.OpenElement(53, "small");
                builder.AddAttribute(54, "class", "muted");
                builder.AddContent(55, "Pinned by ");
                builder.AddContent(56, NameOf(pin.By));
                builder.CloseElement();
                // Without CanPin, the foot shows only who pinned the message.
                if (CanPin)
                {
                    builder.OpenElement(57, "button");
                    builder.AddAttribute(58, "type", "button");
                    builder.AddAttribute(59, "class", "ghost");
                    builder.AddAttribute(60, "disabled", _busy);
                    // The foreach variable is fresh on each pass, so each button's lambda unpins
                    // its own pin.
                    builder.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => UnpinAsync(pin)));
                    builder.AddContent(62, "Unpin");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        if (_error != null)
        {
            builder.OpenElement(63, "p");
            builder.AddAttribute(64, "role", "alert");
            builder.AddAttribute(65, "class", "error");
            builder.OpenElement(66, "small");
            builder.AddContent(67, _error);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Builds a one-line summary in which each mention becomes "@" plus the current name and files
    /// are counted after the text. For example, the text "hi" with two files gives "hi [2 files]",
    /// and an empty text with one file gives "[1 file]".
    /// </summary>
    private string Shown(RoomMessage m)
    {
        var text = string.Concat(Mentions.Split(m.Text).Select(p =>
            p.User is { } u ? "@" + NameOf(u) : p.Text));
        var count = m.Event.Files.Count;
        return count == 0 ? text
            : (text.Length > 0 ? text + " " : "") + (count == 1 ? "[1 file]" : $"[{count} files]");
    }

    private async Task UnpinAsync(RoomPin pin)
    {
        // With no delegate supplied, the button does nothing.
        if (Unpin == null) return;
        _busy = true;
        // The result replaces any earlier error, so a successful unpin clears a previous message.
        _error = await Unpin(pin.Message);
        _busy = false;
    }
}
