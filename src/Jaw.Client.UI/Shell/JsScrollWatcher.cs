using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Jaw.Client.UI.Shell;

/// <summary>
/// The real <see cref="IScrollWatcher"/>: asks the browser whether the reversed list's
/// scroller is parked at its oldest end. A failed call answers "not at the end"
/// rather than crash render.
/// </summary>
public sealed class JsScrollWatcher(IJSRuntime js) : IScrollWatcher, IAsyncDisposable
{
    IJSObjectReference? _module;

    public async ValueTask<bool> IsAtOldestAsync(ElementReference list)
    {
        try
        {
            // Imported once on first use and reused; a failed import leaves it null so the next
            // call retries.
            _module ??= await js.InvokeAsync<IJSObjectReference>(
                "import", "./_content/Jaw.Client.UI/jaw-scroll.js");
            // Only JSException maps to false; a disconnected circuit still throws to the caller.
            return await _module.InvokeAsync<bool>("atOldest", list);
        }
        catch (JSException) { return false; }
    }

    public async ValueTask DisposeAsync()
    {
        if (_module is null) return;
        // Skipped when the module was never imported, so disposing never touches the browser
        // needlessly.
        try { await _module.DisposeAsync(); }
        catch (JSDisconnectedException) { } // page already gone
    }
}
