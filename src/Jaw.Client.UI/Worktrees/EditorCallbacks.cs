using Microsoft.JSInterop;

namespace Jaw.Client.UI.Worktrees;

/// <summary>
/// The JS editor's calls back into C#: one [JSInvokable](https://learn.microsoft.com/dotnet/api/microsoft.jsinterop.jsinvokableattribute) method per event, each handing the work to the delegate it was constructed with.
/// </summary>
/// <param name="edited">
/// Receives each edit as (start, deleted, inserted, selection start, selection end).
/// </param>
/// <param name="shown">
/// Receives the document version behind the text shown — confirmation for the reconcile.
/// </param>
/// <param name="selected">
/// Receives a remote author's cursor click as its whole text range.
/// </param>
public sealed class EditorCallbacks(Action<int, int, string, int, int> edited, Action<int> shown, Action<int, int> selected)
{
    /// <summary>
    /// The JS editor reported one of the user's edits
    /// </summary>
    [JSInvokable]
    public void Edited(int start, int deleted, string inserted, int selectionStart, int selectionEnd)
        => edited(start, deleted, inserted, selectionStart, selectionEnd);

    /// <summary>
    /// The JS editor applied a sync, showing this document version
    /// </summary>
    [JSInvokable]
    public void Shown(int version)
        => shown(version);

    /// <summary>
    /// A remote author's cursor was clicked, owning the text from start to end
    /// </summary>
    [JSInvokable]
    public void Selected(int start, int end)
        => selected(start, end);
}
