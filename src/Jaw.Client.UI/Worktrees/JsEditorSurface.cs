using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Jaw.Client.UI.Worktrees;

/// <summary>
/// The production editor surface: the JS stage module, imported lazily.
/// </summary>
public sealed class JsEditorSurface(IJSRuntime js) : IEditorSurface, IAsyncDisposable
{
    private IJSObjectReference? _module;

    /// <summary>
    /// The first call imports the module and caches it; concurrent first calls can each start an
    /// import, the last assignment winning.
    /// </summary>
    private async ValueTask<IJSObjectReference> ModuleAsync()
        => _module ??= await js.InvokeAsync<IJSObjectReference>("import", "./_content/Jaw.Client.UI/jaw-editor.js");

    public async ValueTask AttachAsync(ElementReference root, DotNetObjectReference<EditorCallbacks> callbacks, bool locked)
    {
        var module = await ModuleAsync();
        await module.InvokeVoidAsync("attach", root, callbacks, locked);
    }

    /// <summary>
    /// Show the text with its processed count at the document version, the cursors, and the lock.
    /// </summary>
    public async ValueTask ShowAsync(ElementReference root, int version, string text, int processed, EditorCursors cursors, bool locked)
    {
        // Checked before the import so a null cursors value fails without touching JS.
        ArgumentNullException.ThrowIfNull(cursors);
        var module = await ModuleAsync();
        await module.InvokeVoidAsync(
            "show", root, version, text, processed, cursors.Positions, cursors.Ends, cursors.Names, cursors.Colors, locked);
    }

    public async ValueTask FocusAsync(ElementReference root)
    {
        var module = await ModuleAsync();
        await module.InvokeVoidAsync("focus", root);
    }

    /// <summary>
    /// Release the event handlers; a no-op before the module was ever imported.
    /// </summary>
    public async ValueTask DetachAsync(ElementReference root)
    {
        // Skipping the import here keeps detach from loading the module only to remove handlers
        // that were never attached.
        if (_module is not null)
        {
            await _module.InvokeVoidAsync("detach", root);
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_module is not null)
        {
            try
            {
                await _module.DisposeAsync();
            }
            catch (JSDisconnectedException)
            {
            }
        }
    }
}
