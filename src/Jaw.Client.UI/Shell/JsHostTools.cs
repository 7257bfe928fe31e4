using Jaw.Client.UI.Identity;
using Microsoft.JSInterop;

namespace Jaw.Client.UI.Shell;

/// <summary>
/// The clipboard, the recovery-file download and the notification setting, through the page's
/// own script (jaw-host.js), so they work alike in a browser and in the desktop web view.
/// </summary>
public sealed class JsHostTools(IJSRuntime js) : IClipboard, IFileSaver, INotificationSettings, IAsyncDisposable
{
    private IJSObjectReference? _module;

    public async ValueTask CopyAsync(string text) =>
        await (await ModuleAsync()).InvokeVoidAsync("copy", text ?? "");

    /// <summary>Hands the browser a download of the text as a UTF-8 file.</summary>
    public async ValueTask SaveTextAsync(string fileName, string text) =>
        await (await ModuleAsync()).InvokeVoidAsync("saveText", fileName, text ?? "");

    public async ValueTask<bool> IsAvailableAsync() =>
        await (await ModuleAsync()).InvokeAsync<bool>("notifyAvailable");

    public async ValueTask<bool> IsEnabledAsync() =>
        await (await ModuleAsync()).InvokeAsync<bool>("notifyEnabled");

    /// <summary>Null when the change took effect, else why it didn't.</summary>
    public async ValueTask<string> SetEnabledAsync(bool enabled) =>
        await (await ModuleAsync()).InvokeAsync<string>("setNotify", enabled) is { Length: > 0 } problem
            ? problem
            : null!;

    public async ValueTask DisposeAsync()
    {
        if (_module is null) return;
        try { await _module.DisposeAsync(); }
        catch (JSDisconnectedException) { } // page already gone
    }

    /// <summary>The script is imported on first use and kept for every later call.</summary>
    private async ValueTask<IJSObjectReference> ModuleAsync() =>
        _module ??= await js.InvokeAsync<IJSObjectReference>("import", "./_content/Jaw.Client.UI/jaw-host.js");
}
