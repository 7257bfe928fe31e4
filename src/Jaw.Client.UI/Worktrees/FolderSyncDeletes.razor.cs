/*
 * Shows the pending deletes of the folder-sync session for this room and channel as a ticked
 * checklist and passes the user's answer back to that session. The component listens to the
 * service's Changed event and to the current session's Changed event. On each parameter set and
 * each change it looks the session up again and moves its session handler if the instance differs,
 * then re-renders on the renderer's dispatcher. Dispose removes both handlers.
 */
using Jaw.Client.UI.Worktrees.Sync;
using Jaw.Core.Objects;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Jaw.Client.UI.Worktrees;

/// <summary>
/// The "these were deleted from your folder - delete them from the worktree too?" prompt. It's a
/// checkbox per file, default ticked: giving the user the full list and one button to answer it
/// is better than deciding on their behalf.
/// </summary>
public class FolderSyncDeletes : ComponentBase, IDisposable
{
    /// <summary>
    /// Stores the ids the user unticked, not the ticked ones, so any item missing from it renders
    /// checked, including items that arrive after the prompt first shows.
    /// </summary>
    private readonly HashSet<string> _untick = new(StringComparer.Ordinal);

    /// <summary>
    /// Set while an answer is awaited so both buttons render disabled until AnswerDeletesAsync
    /// completes.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// The session whose Changed event currently has OnChanged attached; kept so the handler can be
    /// moved when the lookup returns another instance, and removed on dispose.
    /// </summary>
    private FolderSyncSession? _watched;

    [Inject] private FolderSyncService Sync { get; set; } = default!;

    /// <summary>The room (sealed object id).</summary>
    [Parameter, EditorRequired] public SealedObjectId Room { get; set; }

    /// <summary>The channel's root.</summary>
    [Parameter, EditorRequired] public string Channel { get; set; } = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // No session or an empty pending list renders nothing at all, so the prompt disappears
        // once the deletes are answered or the session resets.
        var session = Sync.Session(Room, Channel);
        if (session is null) return;
        var pending = session.PendingDeletes;
        if (pending is null || pending.Count == 0) return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "notice folder-sync-deletes");
        builder.AddAttribute(2, "role", "alert");

        builder.OpenElement(3, "p");
        builder.OpenElement(4, "strong");
        builder.AddContent(5, "Delete ");
        // For example, one pending item reads "Delete this from the worktree?" and three read
        // "Delete these 3 from the worktree?".
        builder.AddContent(6, pending.Count == 1 ? "this" : $"these {pending.Count}");
        builder.AddContent(7, " from the worktree?");
        builder.CloseElement();
        builder.AddMarkupContent(8, " ");
        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "muted");
        builder.AddContent(11, pending.Count == 1 ? "It was" : "They were");
        builder.AddContent(12, " deleted from your synced folder. Until you answer, nothing changes in the worktree.");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(13, " ");
        builder.OpenElement(14, "ul");
        builder.AddAttribute(15, "class", "worktree-list");
        foreach (var item in pending)
        {
            // Copied to a local so each checkbox's handler captures its own item's id.
            var id = item.Id;
            builder.OpenElement(16, "li");
            builder.AddAttribute(17, "class", "worktree-item");
            builder.OpenElement(18, "label");
            builder.OpenElement(19, "input");
            builder.AddAttribute(20, "type", "checkbox");
            builder.AddAttribute(21, "checked", !_untick.Contains(id));
            builder.AddAttribute(22, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                (ChangeEventArgs e) => Tick(id, e.Value is bool ticked && ticked)));
            builder.CloseElement();
            builder.AddMarkupContent(23, " ");
            builder.AddContent(24, item.IsFolder ? "📁 " : "");
            builder.AddContent(25, item.Path);
            if (!item.MayDelete)
                builder.AddMarkupContent(26, "<span class=\"muted\"> (you can't delete this; it will come back)</span>");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(27, " ");
        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "row");
        builder.OpenElement(30, "button");
        builder.AddAttribute(31, "type", "button");
        builder.AddAttribute(32, "class", "danger");
        builder.AddAttribute(33, "disabled", _busy);
        // Both buttons capture the session resolved in this render, so the answer goes to the
        // session whose list was shown.
        builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AnswerAsync(session, true)));
        builder.AddContent(35, "Delete ticked");
        builder.CloseElement();
        builder.AddMarkupContent(36, " ");
        builder.OpenElement(37, "button");
        builder.AddAttribute(38, "type", "button");
        builder.AddAttribute(39, "class", "secondary");
        builder.AddAttribute(40, "disabled", _busy);
        builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AnswerAsync(session, false)));
        builder.AddContent(42, "Keep all");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// The service-level subscription lets the component notice when a session for this room and
    /// channel appears or is replaced.
    /// </summary>
    protected override void OnInitialized() => Sync.Changed += OnChanged;

    protected override void OnParametersSet() => Watch();

    private void Watch()
    {
        var session = Sync.Session(Room, Channel);
        // When the instance is unchanged, including both being null, nothing moves; otherwise the
        // old handler is detached before the new one is attached, so no session ever holds it
        // twice.
        if (ReferenceEquals(_watched, session)) return;
        if (_watched is not null) _watched.Changed -= OnChanged;
        _watched = session;
        if (session is not null) session.Changed += OnChanged;
    }

    /// <summary>
    /// InvokeAsync runs the refresh on the renderer's dispatcher, since the events may be raised
    /// from elsewhere.
    /// </summary>
    private void OnChanged() => InvokeAsync(() =>
    {
        // The session can reset underneath us (the sync folder was chosen for this channel), and a
        // reset session has no deletes at all - so the prompt simply stops rendering.
        Watch();
        StateHasChanged();
    });

    private void Tick(string id, bool ticked)
    {
        if (ticked) _untick.Remove(id);
        else _untick.Add(id);
    }

    private async Task AnswerAsync(FolderSyncSession session, bool deleteTicked)
    {
        _busy = true;
        // For example, pending a, b and c with b unticked gives {a, c} for "Delete ticked"; "Keep
        // all" sends an empty set.
        var targets = deleteTicked ? session.PendingDeletes.Select(p => p.Id).Where(id => !_untick.Contains(id)).ToHashSet(StringComparer.Ordinal) : [];
        await session.AnswerDeletesAsync(targets);
        // Cleared so unticks from this answer do not carry over to the next prompt.
        _untick.Clear();
        _busy = false;
    }

    public void Dispose()
    {
        Sync.Changed -= OnChanged;
        if (_watched is not null) _watched.Changed -= OnChanged;
    }
}
