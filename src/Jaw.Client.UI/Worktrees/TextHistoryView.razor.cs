/*
 * Shows the recorded history of one text worktree item as a slider over its text edits.
 * OnInitializedAsync loads the base text once. Each render rebuilds the text at the chosen step,
 * and at the step before, with PartedText.Build, then shows who made that edit and how many
 * characters changed. OnParametersSet decides whether the user may edit; if so, the point shown
 * can be given a name or, when it is not the newest, restored as the file's text. Named versions
 * are listed with a Show button whenever their target lies inside this history.
 */
using System.Globalization;
using Jaw.Client.UI.Messaging;
using Jaw.Core.Identity;
using Jaw.Core.Objects;
using Jaw.Core.Worktrees;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Jaw.Client.UI.Worktrees;

public class TextHistoryView : ComponentBase
{
    [Parameter, EditorRequired] public SealedObjectId Room { get; set; }
    [Parameter, EditorRequired] public string Channel { get; set; } = "";
    [Parameter, EditorRequired] public byte[] Item { get; set; } = [];
    [Parameter, EditorRequired] public string Name { get; set; } = "";
    [Parameter, EditorRequired] public Func<UserId, string> NameOf { get; set; } = default!;
    [Parameter] public EventCallback OnClose { get; set; }

    [Inject] private RoomService Rooms { get; set; } = default!;

    /// <summary>
    /// The text the edits are replayed onto; null while loading or when loading failed, which keeps
    /// the body on the status line.
    /// </summary>
    private string? _baseText;
    /// <summary>
    /// Null means follow the newest edit, so new edits arriving stay in view; a successful restore
    /// sets it back to null.
    /// </summary>
    private int? _step;
    private string _name = "";
    private string? _error;
    private bool _busy, _mayEdit;

    /// <summary>
    /// Looked up again on every access, so each render sees the current edits; null when the room,
    /// its worktree or the item is gone.
    /// </summary>
    private WorktreeItem? File => Rooms.Get(Room)?.State?.Worktree(Channel)?.Item(Item);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "text-editor");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "text-editor-bar");
        builder.AddMarkupContent(4, "<span class=\"attachment-icon\" aria-hidden=\"true\">🕘</span>\n        ");
        builder.OpenElement(5, "strong");
        builder.AddAttribute(6, "class", "text-editor-name");
        builder.AddContent(7, Name);
        builder.CloseElement();
        builder.AddMarkupContent(8, "\n        ");
        builder.AddMarkupContent(9, "<small class=\"muted\">history</small>\n        <div class=\"spacer\"></div>\n        ");
        builder.OpenElement(10, "button");
        builder.AddAttribute(11, "type", "button");
        builder.AddAttribute(12, "class", "secondary");
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnClose.InvokeAsync()));
        builder.AddContent(14, "Close");
        builder.CloseElement();
        builder.CloseElement();

        var file = File;
        // A missing file is reported even when the base text was loaded.
        if (file == null)
        {
            builder.AddMarkupContent(15, "<p class=\"empty-list\">This file isn't here any more.</p>");
        }
        else if (_baseText == null)
        {
            builder.OpenElement(16, "p");
            builder.AddAttribute(17, "class", "worktree-status");
            builder.AddContent(18, _error ?? "Loading…");
            builder.CloseElement();
        }
        else
        {
            var count = file.TextEdits.Count;
            // Clamped because the edit count can change under a stored step: with 5 edits, a step
            // of 7 shows 5 and a null step shows 5, the newest.
            var step = Math.Clamp(_step ?? count, 0, count);
            var text = PartedText.Build(_baseText, file, step).Text;
            // At step 0 the previous text is the same text, so the change reads "+0 −0".
            var previous = step == 0 ? text : PartedText.Build(_baseText, file, step - 1).Text;

            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "history-bar");
            builder.OpenElement(21, "input");
            builder.AddAttribute(22, "type", "range");
            builder.AddAttribute(23, "min", "0");
            builder.AddAttribute(24, "max", count);
            builder.AddAttribute(25, "value", step);
            builder.AddAttribute(26, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, Slide));
            builder.AddAttribute(27, "aria-label", "Point in history");
            builder.CloseElement();
            builder.AddMarkupContent(28, "\n            ");
            builder.OpenElement(29, "span");
            builder.AddAttribute(30, "class", "muted");
            builder.OpenElement(31, "small");
            builder.AddContent(32, StepText(file, step));
            builder.AddMarkupContent(33, " · ");
            builder.AddContent(34, Change(previous, text));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(35, "\n        ");
            builder.OpenElement(36, "p");
            builder.AddAttribute(37, "class", "muted");
            builder.OpenElement(38, "small");
            builder.AddContent(39, "History goes back to ");
            builder.AddContent(40, file.TextBase != null
                ? "the snapshot these files are kept by"
                : file.Current == null ? "when the file was made" : "its current version");
            builder.AddContent(41, " (");
            // The time shown is the current version's send time, else the item's creation time.
            builder.AddContent(42, When(file.Current?.SentAt ?? file.CreatedAt));
            builder.AddContent(43, "); nodes keep about 30 days of edits.");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(44, "\n        ");
            builder.OpenElement(45, "pre");
            builder.AddAttribute(46, "class", "text-editor-plain history-text");
            builder.AddContent(47, text);
            builder.CloseElement();

            if (_error != null)
            {
                builder.OpenElement(48, "p");
                builder.AddAttribute(49, "class", "error worktree-status");
                builder.AddContent(50, _error);
                builder.CloseElement();
            }

            builder.OpenElement(51, "div");
            builder.AddAttribute(52, "class", "row worktree-form");
            if (_mayEdit)
            {
                builder.OpenElement(53, "input");
                builder.AddAttribute(54, "placeholder", "Name this point (like a commit message)");
                builder.AddAttribute(55, "maxlength", 64);
                builder.AddAttribute(56, "value", BindConverter.FormatValue(_name));
                builder.AddAttribute(57, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _name = value, _name));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.AddMarkupContent(58, "\n                ");
                builder.OpenElement(59, "button");
                builder.AddAttribute(60, "type", "button");
                builder.AddAttribute(61, "class", "secondary");
                builder.AddAttribute(62, "disabled", _busy);
                builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NameAsync(file, step)));
                builder.AddContent(64, "Name it");
                builder.CloseElement();
                // Restoring is only offered away from the newest step, whose text is already the
                // file's.
                if (step != count)
                {
                    builder.OpenElement(65, "button");
                    builder.AddAttribute(66, "type", "button");
                    builder.AddAttribute(67, "class", "secondary");
                    builder.AddAttribute(68, "disabled", _busy);
                    // Restores the text built in this render, not one rebuilt at click time.
                    builder.AddAttribute(69, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RestoreAsync(text)));
                    builder.AddContent(70, "Restore this text");
                    builder.CloseElement();
                }
            }
            builder.CloseElement();

            if (file.Labels.Count > 0)
            {
                builder.AddMarkupContent(71, "<h3 class=\"worktree-heading\">Names</h3>\n            ");
                builder.OpenElement(72, "ul");
                builder.AddAttribute(73, "class", "worktree-list");
                // Labels are listed in the reverse of their stored order.
                foreach (var label in Enumerable.Reverse(file.Labels))
                {
                    // Null means the label names a version outside this history; such labels get a
                    // note and no Show button.
                    var at = PointOf(file, label);
                    builder.OpenElement(74, "li");
                    builder.AddAttribute(75, "class", "worktree-item");
                    builder.OpenElement(76, "span");
                    builder.AddAttribute(77, "class", "who");
                    builder.OpenElement(78, "span");
                    builder.AddContent(79, label.Name);
                    builder.CloseElement();
                    builder.OpenElement(80, "small");
                    builder.AddContent(81, NameOf(label.Author));
                    builder.AddContent(82, ", ");
                    builder.AddContent(83, When(label.SentAt));
                    builder.AddContent(84, at == null ? " · an earlier point (before this history)" : "");
                    builder.CloseElement();
                    builder.CloseElement();
                    if (at is { } point)
                    {
                        builder.OpenElement(85, "span");
                        builder.AddAttribute(86, "class", "worktree-actions");
                        builder.OpenElement(87, "button");
                        builder.AddAttribute(88, "type", "button");
                        builder.AddAttribute(89, "class", "ghost");
                        builder.AddAttribute(90, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _step = point));
                        builder.AddContent(91, "Show");
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    /// <summary>
    /// An unparsable slider value keeps the current step.
    /// </summary>
    private void Slide(ChangeEventArgs e)
        => _step = int.TryParse(e.Value?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var s) ? s : _step;

    protected override async Task OnInitializedAsync()
    {
        if (File is { } f)
        {
            // With a TextBase set, the edits are replayed onto an empty string; otherwise the base
            // is loaded, and a null result means it is not available. This runs once, not on later
            // parameter changes.
            _baseText = f.TextBase != null ? "" : await LiveTextSession.LoadBaseAsync(Rooms, f);
            _error = _baseText == null ? "This file's text isn't available right now." : null;
        }
    }

    /// <summary>
    /// Recomputed on every parameter set from the item's id and generation.
    /// </summary>
    protected override void OnParametersSet()
        => _mayEdit = File is { } f && Rooms.MayEditText(Room, Channel, f.Id, f.Generation);

    /// <summary>Where a stored version sits in this history: 0, an edit's index plus one, or nowhere.</summary>
    private static int? PointOf(WorktreeItem file, WorktreeLabel label)
    {
        // Targets are compared byte by byte: the item's generation is point 0, and edit i is point
        // i + 1, so a label on TextEdits[2] returns 3, the text after the third edit.
        if (label.Target.AsSpan().SequenceEqual(file.Generation)) return 0;
        for (var i = 0; i < file.TextEdits.Count; i++)
            if (label.Target.AsSpan().SequenceEqual(file.TextEdits[i].Id)) return i + 1;
        return null;
    }

    /// <summary>
    /// A step counts applied edits, so step 3 describes TextEdits[2].
    /// </summary>
    private string StepText(WorktreeItem file, int step) => step == 0
        ? "Starting point"
        : $"Edit {step} of {file.TextEdits.Count}: {NameOf(file.TextEdits[step - 1].Author)}, {When(file.TextEdits[step - 1].SentAt)}";

    /// <summary>Added and removed characters from <paramref name="before"/> to <paramref name="after"/>, common start and end left out.</summary>
    private static string Change(string before, string after)
    {
        // Trims the common start, then the common end, never letting the end overlap the start.
        // "cat" to "cart": prefix 2 ("ca"), suffix 1 ("t"), giving "+1 −0".
        var prefix = 0;
        while (prefix < before.Length && prefix < after.Length && before[prefix] == after[prefix]) prefix++;
        var suffix = 0;
        while (suffix < before.Length - prefix && suffix < after.Length - prefix
               && before[before.Length - 1 - suffix] == after[after.Length - 1 - suffix]) suffix++;
        return $"+{after.Length - prefix - suffix} −{before.Length - prefix - suffix}";
    }

    private async Task NameAsync(WorktreeItem file, int step)
    {
        // _busy disables the buttons while the call runs; the click handler re-renders when it
        // returns.
        _busy = true;
        // Step 0 names the item's generation, any other step the id of the edit that produced it.
        var of = step == 0 ? file.Generation : file.TextEdits[step - 1].Id;
        _error = await Rooms.NameVersionAsync(Room, Channel, file.Id, of, _name);
        // The typed name is cleared only on success, so a failed attempt keeps it for retry.
        if (_error == null) _name = "";
        _busy = false;
    }

    private async Task RestoreAsync(string text)
    {
        _busy = true;
        // Sends the whole text of the shown step as the item's new text; on success the view
        // follows the newest step again.
        _error = await Rooms.RestoreTextAsync(Room, Channel, Item, text);
        if (_error == null) _step = null;
        _busy = false;
    }

    /// <summary>
    /// Milliseconds since the Unix epoch, shown in local time with the current culture's short date
    /// and time pattern.
    /// </summary>
    private static string When(long unixMs) => DateTimeOffset.FromUnixTimeMilliseconds(unixMs).ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
}
