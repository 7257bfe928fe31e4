/*
 * Bridges the audio interface to a browser JavaScript module, which is imported on first use and
 * cached in _module. Every public method awaits ModuleAsync and then calls one named function on
 * that module. Device lists arrive as JSON and become an AudioDevices record, with nulls turned
 * into empty strings or lists. Finished recordings are returned as Ogg Opus, re-boxed from WebM
 * when needed, and disposal cancels any recording before releasing the module.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Jaw.Client.UI.Media;

/// <inheritdoc cref="IAudioTools" />
public sealed class JsAudioTools(IJSRuntime js) : IAudioTools, IAsyncDisposable
{
    /// <summary>
    /// Null until the first call loads the module; shared by all methods.
    /// </summary>
    private IJSObjectReference? _module;

    /// <inheritdoc />
    public async ValueTask<bool> CanRecordAsync() =>
        await (await ModuleAsync()).InvokeAsync<bool>("canRecord");

    /// <inheritdoc />
    public async ValueTask<AudioDevices> DevicesAsync(bool ask)
    {
        var module = await ModuleAsync();
        var json = await module.InvokeAsync<string>("devices", ask);
        // JSON that reads "null" deserializes to null, so an empty DeviceList stands in and every
        // field falls back to its default.
        var found = JsonSerializer.Deserialize(json, AudioJsonContext.Default.DeviceList)
            ?? new DeviceList();
        // When the browser cannot choose an output, any outputs it listed are discarded, so
        // Outputs stays empty as the record promises.
        var canChooseOutput = await module.InvokeAsync<bool>("canChooseOutput");
        return new AudioDevices(
            [.. (found.Inputs ?? []).Select(d => new AudioDevice(d.Id ?? "", d.Label ?? ""))],
            !canChooseOutput
                ? []
                : [.. (found.Outputs ?? []).Select(d => new AudioDevice(d.Id ?? "", d.Label ?? ""))],
            found.Input ?? "",
            found.Output ?? "",
            canChooseOutput,
            found.Named,
            string.IsNullOrEmpty(found.Problem) ? null : found.Problem);
    }

    /// <inheritdoc />
    public async ValueTask SetInputAsync(string deviceId) =>
        await (await ModuleAsync()).InvokeVoidAsync("setInput", deviceId ?? "");

    /// <inheritdoc />
    public async ValueTask SetOutputAsync(string deviceId) =>
        await (await ModuleAsync()).InvokeVoidAsync("setOutput", deviceId ?? "");

    /// <inheritdoc />
    public async ValueTask<string?> StartRecordingAsync(ElementReference meter) =>
        NullIfEmpty(await (await ModuleAsync()).InvokeAsync<string>("start", meter));

    /// <inheritdoc />
    public async ValueTask<byte[]?> StopRecordingAsync()
    {
        var module = await ModuleAsync();
        var clip = await module.InvokeAsync<byte[]?>("stop");
        var type = await module.InvokeAsync<string>("recordedType");
        // A missing or zero-length clip yields null, whatever type was reported.
        if (clip is not { Length: > 0 })
        {
            return null;
        }

        // A clip the browser recorded as Ogg Opus is passed on as it is, or refused when
        // it is not really Ogg Opus; anything else is taken for WebM and re-boxed.
        if (type.StartsWith("audio/ogg", StringComparison.OrdinalIgnoreCase)
            || OggOpus.IsOggOpus(clip))
        {
            // The byte check is repeated, so a clip labelled audio/ogg that fails IsOggOpus is
            // refused rather than treated as WebM.
            return OggOpus.IsOggOpus(clip) ? clip : null;
        }
        return OggOpus.FromWebm(clip);
    }

    /// <inheritdoc />
    public async ValueTask CancelRecordingAsync() =>
        await (await ModuleAsync()).InvokeVoidAsync("cancel");

    /// <inheritdoc />
    public async ValueTask<string?> StartMeterAsync(ElementReference meter) =>
        NullIfEmpty(await (await ModuleAsync()).InvokeAsync<string>("meterStart", meter));

    /// <inheritdoc />
    public async ValueTask StopMeterAsync(ElementReference meter) =>
        await (await ModuleAsync()).InvokeVoidAsync("meterStop", meter);

    /// <inheritdoc />
    public async ValueTask<string?> PlayTestSoundAsync() =>
        NullIfEmpty(await (await ModuleAsync()).InvokeAsync<string>("playTestSound"));

    /// <inheritdoc />
    public async ValueTask<string?> PlayClipAsync(byte[] clip, string mimeType) =>
        NullIfEmpty(await (await ModuleAsync()).InvokeAsync<string>("playClip", clip, mimeType));

    /// <inheritdoc />
    public async ValueTask ApplyOutputAsync(ElementReference audio) =>
        await (await ModuleAsync()).InvokeVoidAsync("applyOutput", audio);

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // Only a module that was actually loaded has a recording to cancel and a reference to
        // release.
        if (_module is { } module)
        {
            try
            {
                // Cancel runs before the reference is disposed, since it cannot be called
                // afterwards.
                await module.InvokeVoidAsync("cancel");
                await module.DisposeAsync();
            }
            catch (JSDisconnectedException)
            {
                // Hub disconnect tears the circuit down; nothing to clean up.
            }
        }
    }

    /// <summary>
    /// Turns an empty string from the module into null.
    /// </summary>
    private static string? NullIfEmpty(string? s) => string.IsNullOrEmpty(s) ? null : s;

    /// <summary>
    /// The ??= imports the module on the first call and hands back the cached reference on every
    /// later one.
    /// </summary>
    private async ValueTask<IJSObjectReference> ModuleAsync() =>
        _module ??= await js.InvokeAsync<IJSObjectReference>(
            "import", "./_content/Jaw.Client.UI/jaw-audio.js");
}
