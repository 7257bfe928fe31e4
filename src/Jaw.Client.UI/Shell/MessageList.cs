using Jaw.Client.UI.Media;
using Jaw.Client.UI.Messaging;
using Jaw.Core.Files;
using Jaw.Core.Identity;
using Jaw.Core.Messaging;
using Jaw.Core.Rooms;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Jaw.Client.UI.Shell;

/// <summary>
/// A chat's messages, oldest first, in a reversed scroller so it opens at the newest. Each shows
/// its author, time, text with mentions, files, link previews and a bot's buttons; a toolbox on
/// each offers what the chat allows (its menu, edit, delete). Scrolling to the top asks for older
/// messages, once per length of the list.
/// </summary>
public class MessageList : ComponentBase
{
    [Parameter, EditorRequired] public IReadOnlyList<MessageLine> Lines { get; set; } = [];
    [Parameter, EditorRequired] public Func<UserId, string> NameOf { get; set; } = null!;
    [Parameter, EditorRequired] public UserId Me { get; set; } = null!;
    [Parameter] public EventCallback<PersonClick> OnPerson { get; set; }
    /// <summary>The read mark (Unix milliseconds): a "New" line goes above what others wrote after it.</summary>
    [Parameter] public long? UnreadAfter { get; set; }
    [Parameter] public EventCallback<MessageLine> OnEdit { get; set; }
    [Parameter] public EventCallback<MessageLine> OnDelete { get; set; }
    [Parameter] public EventCallback<MessageLine> OnRemoveLinks { get; set; }
    /// <summary>Whether a line may be edited; unset, your own lines may (not a disappearing one).</summary>
    [Parameter] public Func<MessageLine, bool>? CanEdit { get; set; }
    /// <summary>Whether a line may be deleted; unset, your own lines may.</summary>
    [Parameter] public Func<MessageLine, bool>? CanDelete { get; set; }
    [Parameter] public EventCallback<MessageMenuRequest> OnContextMenu { get; set; }
    [Parameter] public EventCallback<ComponentClick> OnInteract { get; set; }
    [Parameter] public EventCallback OnReachedOldest { get; set; }
    /// <summary>What a line embeds under its text (an app it links to), if anything.</summary>
    [Parameter] public RenderFragment<MessageLine>? AppEmbed { get; set; }
    /// <summary>What sits above the first message: who this chat is with, or the room's welcome.</summary>
    [Parameter] public RenderFragment? Header { get; set; }

    [Inject] private IServiceProvider Services { get; set; } = null!;
    [Inject] private RoomService Rooms { get; set; } = null!;

    private ElementReference _list;
    /// <summary>The list's length when its top was last reported, so one top asks once.</summary>
    private int? _reportedAt;
    /// <summary>The line whose delete waits for a second press.</summary>
    private MessageLine? _confirming;
    private string? _error;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "message-list");
        // The scroll handler sits on the outer scroller, which is the element that actually
        // scrolls.
        builder.AddAttribute(2, "onscroll", EventCallback.Factory.Create<EventArgs>(this, ScrolledAsync));
        // The reference is handed to the scroll watcher to tell whether the oldest message is in
        // view.
        builder.AddElementReferenceCapture(3, value => _list = value);
        // One inner block, so the reversed scroller keeps the messages in reading order.
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "message-list-inner");
        builder.AddContent(6, Header);
        var divided = false;
        foreach (var line in Lines)
        {
            // The divider is drawn once, above the first line someone else wrote after the mark,
            // and your own lines never start it. With the mark at 1000, lines at 900 (other), 1200
            // (mine) and 1500 (other) get the divider above 1500.
            if (!divided && UnreadAfter is { } after && !line.Mine && line.At.ToUnixTimeMilliseconds() > after)
            {
                divided = true;
                builder.AddMarkupContent(7, "<div class=\"unread-divider\" role=\"separator\">New</div>");
            }
            builder.OpenElement(8, "div");
            // Keying by Id lets the diff keep each message's element when older lines are inserted
            // above. Two lines with the same Id would be duplicate sibling keys, which Blazor
            // refuses while rendering.
            builder.SetKey(Convert.ToHexString(line.Id));
            builder.AddAttribute(9, "class", "message" + (line.Mine ? " mine" : "") + (line.MentionsMe ? " mentions-me" : ""));
            if (OnContextMenu.HasDelegate)
            {
                builder.AddAttribute(10, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this,
                    e => OnContextMenu.InvokeAsync(new MessageMenuRequest(line, e.ClientX, e.ClientY))));
                // Prevent default stops the browser's own menu from opening over the chat's menu.
                builder.AddEventPreventDefaultAttribute(11, "oncontextmenu", true);
            }
            builder.OpenElement(12, "button");
            builder.AddAttribute(13, "type", "button");
            builder.AddAttribute(14, "class", "message-avatar");
            builder.AddAttribute(15, "title", line.Name);
            builder.AddAttribute(16, "onclick", PersonClicked(line.Author));
            builder.OpenComponent<Avatar>(17);
            builder.AddComponentParameter(18, "User", line.Author);
            builder.AddComponentParameter(19, "Name", line.Name);
            builder.AddComponentParameter(20, "Size", 36);
            builder.CloseComponent();
            builder.CloseElement();
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "message-body");
            Head(builder, line);
            if (line.Extras?.ReplyContext is { Length: > 0 } quoted)
            {
                builder.OpenElement(23, "div");
                builder.AddAttribute(24, "class", "message-reply");
                builder.AddContent(25, "↪ ");
                Text(builder, quoted);
                builder.CloseElement();
            }
            if (line.Extras?.Command is { } command)
            {
                builder.OpenElement(26, "div");
                builder.AddAttribute(27, "class", "message-command");
                builder.OpenElement(28, "code");
                builder.AddContent(29, command);
                builder.CloseElement();
                // Extras cannot be null here, because Command was read from it.
                if (line.Extras.CommandFor is { } bot) builder.AddContent(30, " for " + bot);
                builder.CloseElement();
            }
            if (line.Text.Length > 0)
            {
                builder.OpenElement(31, "div");
                builder.AddAttribute(32, "class", "message-text");
                Text(builder, line.Text);
                builder.CloseElement();
            }
            Files(builder, line.Files);
            Links(builder, line);
            Components(builder, line);
            if (AppEmbed is not null) builder.AddContent(33, AppEmbed(line));
            builder.CloseElement();
            Actions(builder, line);
            builder.CloseElement();
        }
        if (_error is not null)
        {
            builder.OpenElement(34, "p");
            builder.AddAttribute(35, "role", "alert");
            builder.AddAttribute(36, "class", "error");
            builder.AddContent(37, _error);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    private EventCallback<MouseEventArgs> PersonClicked(UserId user) =>
        EventCallback.Factory.Create<MouseEventArgs>(this, e => OnPerson.InvokeAsync(new PersonClick(user, e.ClientX, e.ClientY)));

    /// <summary>Name (in its role's colour), time, and what is special about the line.</summary>
    private void Head(RenderTreeBuilder builder, MessageLine line)
    {
        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "message-head");
        builder.OpenElement(42, "button");
        builder.AddAttribute(43, "type", "button");
        builder.AddAttribute(44, "class", "message-author");
        builder.AddAttribute(45, "style", AppShell.NameStyle(line.Color));
        builder.AddAttribute(46, "onclick", PersonClicked(line.Author));
        builder.AddContent(47, line.Name);
        builder.CloseElement();
        // Times show in local time. Today's lines show only "HH:mm", older ones add day and month,
        // and the tooltip always carries the year.
        var at = line.At.ToLocalTime();
        builder.OpenElement(48, "time");
        builder.AddAttribute(49, "title", at.ToString("d MMM yyyy HH:mm"));
        builder.AddContent(50, at.Date == DateTime.Today ? at.ToString("HH:mm") : at.ToString("d MMM HH:mm"));
        builder.CloseElement();
        if (line.Edited) builder.AddMarkupContent(51, "<small>(edited)</small>");
        if (line.Pinned) builder.AddMarkupContent(52, "<small title=\"Pinned\">📌</small>");
        if (line.Disappearing is { } left)
        {
            builder.OpenElement(53, "small");
            builder.AddContent(54, "⏱ " + left);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>Text with its mentions drawn as names; one of you stands out.</summary>
    private void Text(RenderTreeBuilder builder, string text)
    {
        foreach (var part in Mentions.Split(text))
        {
            if (part.User is { } user)
            {
                builder.OpenElement(60, "span");
                builder.AddAttribute(61, "class", user == Me ? "mention me" : "mention");
                builder.AddContent(62, "@" + NameOf(user));
                builder.CloseElement();
            }
            else builder.AddContent(63, part.Text);
        }
    }

    /// <summary>Pictures as their previews, other files by name; either downloads on a click.</summary>
    private void Files(RenderTreeBuilder builder, IReadOnlyList<FileAttachment>? files)
    {
        // A null or empty list draws nothing, not even the container.
        if (files is not { Count: > 0 }) return;
        builder.OpenElement(70, "div");
        builder.AddAttribute(71, "class", "message-files");
        foreach (var file in files)
        {
            builder.OpenElement(72, "button");
            builder.AddAttribute(73, "type", "button");
            builder.AddAttribute(74, "class", "secondary");
            builder.AddAttribute(75, "title", "Download " + file.Name);
            builder.AddAttribute(76, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DownloadAsync(file)));
            // Only an image with a thumbnail shows a preview. Anything else shows its name and
            // Size / 1024 with at most one decimal: 1536 gives "1.5 KB", 2048 gives "2 KB".
            if (file.IsImage && file.Thumbnail.Length > 0)
            {
                builder.OpenElement(77, "img");
                // The thumbnail bytes go inline as a base64 data URL, so showing them sends no
                // request.
                builder.AddAttribute(78, "src", "data:image/png;base64," + Convert.ToBase64String(file.Thumbnail));
                builder.AddAttribute(79, "alt", file.Name);
                builder.CloseElement();
            }
            else builder.AddContent(80, $"📎 {file.Name} ({file.Size / 1024.0:0.#} KB)");
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void Links(RenderTreeBuilder builder, MessageLine line)
    {
        if (line.Links is not { Count: > 0 } links) return;
        foreach (var link in links)
        {
            builder.OpenElement(90, "a");
            builder.AddAttribute(91, "class", "link-preview");
            builder.AddAttribute(92, "href", link.Url);
            builder.AddAttribute(93, "target", "_blank");
            // The opened page gets no window.opener and no Referer from this one.
            builder.AddAttribute(94, "rel", "noopener noreferrer");
            builder.OpenElement(95, "small");
            builder.AddAttribute(96, "class", "muted");
            builder.AddContent(97, link.SiteName);
            builder.CloseElement();
            builder.OpenElement(98, "strong");
            builder.AddContent(99, link.Title);
            builder.CloseElement();
            if (link.Description.Length > 0)
            {
                builder.OpenElement(100, "p");
                builder.AddContent(101, link.Description);
                builder.CloseElement();
            }
            if (link.Thumbnail.Length > 0)
            {
                builder.OpenElement(102, "img");
                builder.AddAttribute(103, "src", "data:image/png;base64," + Convert.ToBase64String(link.Thumbnail));
                // An empty alt marks the thumbnail as decorative, since the title above already
                // names the link.
                builder.AddAttribute(104, "alt", "");
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        // Removing previews is offered only on your own lines, and only when someone handles it.
        if (line.Mine && OnRemoveLinks.HasDelegate)
        {
            builder.OpenElement(105, "button");
            builder.AddAttribute(106, "type", "button");
            builder.AddAttribute(107, "class", "link");
            builder.AddAttribute(108, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnRemoveLinks.InvokeAsync(line)));
            builder.AddContent(109, "Remove the previews");
            builder.CloseElement();
        }
    }

    /// <summary>A bot's buttons and menus; using one answers the bot.</summary>
    private void Components(RenderTreeBuilder builder, MessageLine line)
    {
        if (line.Extras?.Components is not { Count: > 0 } components) return;
        builder.OpenElement(110, "div");
        builder.AddAttribute(111, "class", "message-components");
        foreach (var component in components)
        {
            // A select opens with an option valued "" that shows the label. Choosing that option
            // again sends an empty value.
            if (component.Kind == ComponentKind.Select)
            {
                builder.OpenElement(112, "select");
                builder.AddAttribute(113, "aria-label", component.Label);
                builder.AddAttribute(114, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                    e => OnInteract.InvokeAsync(new ComponentClick(line, component, e.Value?.ToString() ?? ""))));
                builder.OpenElement(115, "option");
                builder.AddAttribute(116, "value", "");
                builder.AddContent(117, component.Label);
                builder.CloseElement();
                foreach (var option in component.Options)
                {
                    builder.OpenElement(118, "option");
                    builder.AddAttribute(119, "value", option.Value);
                    builder.AddContent(120, option.Label);
                    builder.CloseElement();
                }
                builder.CloseElement();
                continue;
            }
            builder.OpenElement(121, "button");
            builder.AddAttribute(122, "type", "button");
            // Only Secondary and Danger get a class. For any other style the value is null, so
            // Blazor leaves the attribute out.
            builder.AddAttribute(123, "class", component.Style switch { ButtonStyle.Secondary => "secondary", ButtonStyle.Danger => "danger", _ => null });
            builder.AddAttribute(124, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => OnInteract.InvokeAsync(new ComponentClick(line, component, ""))));
            builder.AddContent(125, component.Label);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>The toolbox: the line's menu, edit, and delete (pressed twice).</summary>
    private void Actions(RenderTreeBuilder builder, MessageLine line)
    {
        // Without a handler the button is hidden, whatever CanEdit or CanDelete says.
        var editable = OnEdit.HasDelegate && (CanEdit ?? (m => m.Mine && m.Disappearing is null))(line);
        var deletable = OnDelete.HasDelegate && (CanDelete ?? (m => m.Mine))(line);
        // With nothing to offer, the toolbox span is not drawn at all.
        if (!OnContextMenu.HasDelegate && !editable && !deletable) return;
        builder.OpenElement(130, "span");
        builder.AddAttribute(131, "class", "message-actions");
        if (OnContextMenu.HasDelegate)
            ActionButton(builder, 132, "⋯", "More", null, EventCallback.Factory.Create<MouseEventArgs>(this,
                e => OnContextMenu.InvokeAsync(new MessageMenuRequest(line, e.ClientX, e.ClientY))));
        if (editable)
            ActionButton(builder, 140, "Edit", "Edit this message", null, EventCallback.Factory.Create<MouseEventArgs>(this, () => OnEdit.InvokeAsync(line)));
        // Delete takes two presses. The first only marks the line, and the field holds one line,
        // so marking another line drops the earlier one's confirmation.
        if (deletable && _confirming != line)
            ActionButton(builder, 148, "Delete", "Delete this message", "danger", EventCallback.Factory.Create<MouseEventArgs>(this, () => _confirming = line));
        else if (deletable)
        {
            ActionButton(builder, 156, "Delete it", "Delete this message for everyone", "danger", EventCallback.Factory.Create<MouseEventArgs>(this, async () =>
            {
                // The mark is cleared before the await, so the render after the synchronous part
                // already hides the confirm buttons while the delete runs.
                _confirming = null;
                await OnDelete.InvokeAsync(line);
            }));
            ActionButton(builder, 164, "Keep", null, null, EventCallback.Factory.Create<MouseEventArgs>(this, () => _confirming = null));
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Each button uses sequence numbers seq to seq+5. Callers space them 8 apart (132, 140, 148,
    /// 156, 164) so no two buttons share a number.
    /// </summary>
    private static void ActionButton(RenderTreeBuilder builder, int seq, string label, string? title, string? danger, EventCallback<MouseEventArgs> onclick)
    {
        builder.OpenElement(seq, "button");
        builder.AddAttribute(seq + 1, "type", "button");
        // A null danger leaves just "ghost " with a trailing space.
        builder.AddAttribute(seq + 2, "class", "ghost " + danger);
        // A null title leaves the attribute out, as for "Keep".
        builder.AddAttribute(seq + 3, "title", title);
        builder.AddAttribute(seq + 4, "onclick", onclick);
        builder.AddContent(seq + 5, label);
        builder.CloseElement();
    }

    private async Task DownloadAsync(FileAttachment file)
    {
        // The error is cleared on every try, so a message shows only for the latest attempt.
        _error = null;
        // Saving needs an IMediaTools service. When none is registered, GetService returns null
        // and the user is told instead.
        if (Services.GetService(typeof(IMediaTools)) is not IMediaTools media)
        {
            _error = "Files can't be saved on this device.";
            return;
        }
        // A null answer means no node had the file, so nothing is saved.
        if (await Rooms.GetFileAsync(file) is { } data) await media.SaveAsync(data, file.Name, file.MimeType);
        else _error = file.Name + " isn't available right now: no node has it at the moment.";
    }

    /// <summary>At the top of the list, the older messages are asked for.</summary>
    private async Task ScrolledAsync()
    {
        // The same length reaching the top again does not ask again. Once older lines arrive the
        // count changes, and the next top asks. Without an IScrollWatcher nothing is reported.
        if (!OnReachedOldest.HasDelegate || _reportedAt == Lines.Count
            || Services.GetService(typeof(IScrollWatcher)) is not IScrollWatcher watcher
            || !await watcher.IsAtOldestAsync(_list)) return;
        // The length is recorded before the callback is awaited, so scrolls that are checked
        // during it do not report the same length again.
        _reportedAt = Lines.Count;
        await OnReachedOldest.InvokeAsync();
    }
}
