using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Jaw.Client.UI.Worktrees;

/// <summary>
/// The live text editor on the page that <see cref="TextEditorView"/> drives; edits come back
/// through <see cref="EditorCallbacks"/>.
/// </summary>
public interface IEditorSurface
{
    ValueTask AttachAsync(ElementReference root, DotNetObjectReference<EditorCallbacks> callbacks, bool readOnly);

    /// <summary>Show the text with its processed count at the document version, the cursors, and the lock.</summary>
    ValueTask ShowAsync(ElementReference root, int version, string text, int processed, EditorCursors cursors, bool readOnly);

    ValueTask FocusAsync(ElementReference root);

    ValueTask DetachAsync(ElementReference root);
}
