/*
 * Runs image measuring, thumbnailing, crop preparation and cropping, Blob URLs and downloads
 * through a JavaScript module. The module is imported on first use, cached in _module and released
 * by DisposeAsync. Sizes come back as a "WxH" string that is parsed here, and malformed or failed
 * results become null instead of exceptions. PictureSourceAsync yields the PictureSource that
 * CropPictureAsync crops.
 */
using Microsoft.JSInterop;

namespace Jaw.Client.UI.Media;

/// <summary>The interop-coupled half of <see cref="IMediaTools" />: decoding/re-encoding and Blob URLs go through the JS helper module.</summary>
public sealed class JsMediaTools(IJSRuntime js) : IMediaTools, IAsyncDisposable
{
    /// <summary>The preview thumbnail's longer side.</summary>
    public const int PreviewSide = 320;

    private IJSObjectReference? _module;

    public async Task<(byte[] Png, int Width, int Height)?> PreviewAsync(byte[] image, string mimeType)
    {
        ArgumentNullException.ThrowIfNull(image);
        // Non-image types return null before any interop call is made.
        if (!mimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)) { return null; }

        var module = await ModuleAsync();
        var dims = (await module.InvokeAsync<string>("dimensions", image, mimeType)).Split('x');
        if (dims.Length != 2 || !int.TryParse(dims[0], out var width) || !int.TryParse(dims[1], out var height))
        {
            return null;
        }

        var thumb = await module.InvokeAsync<byte[]>("thumbnail", image, mimeType, PreviewSide, 23552);
        // The width and height returned are the original image's, not the thumbnail's.
        return (thumb, width, height);
    }

    public async Task<(byte[] Bytes, int Width, int Height)?> SmallPreviewAsync(
        byte[] image, string? mimeType, int maxSide, int maxBytes)
    {
        ArgumentNullException.ThrowIfNull(image);
        var module = await ModuleAsync();
        var dims = (await module.InvokeAsync<string>("dimensions", image, mimeType ?? "")).Split('x');
        if (dims.Length != 2 || !int.TryParse(dims[0], out var width) || !int.TryParse(dims[1], out var height) || width <= 0 || height <= 0)
        {
            return null;
        }

        // With maxSide 320 the sides tried are 320, 213 and 142; the next, 94, is below 106, so
        // the loop ends and null is returned.
        for (var side = maxSide; side >= maxSide / 3; side = side * 2 / 3) // shrink if the thumbnail still comes out too big
        {
            var thumb = await module.InvokeAsync<byte[]>("thumbnail", image, mimeType ?? "", side, maxBytes);
            if (thumb is not null && thumb.Length is > 0 && thumb.Length <= maxBytes)
            {
                // Scale is capped at 1 so small images report their own size: a 1000x500 image at
                // side 320 gives 0.32, reported as 320x160.
                var scale = Math.Min(1.0, (double)side / Math.Max(width, height));
                return (thumb, Math.Max(1, (int)Math.Round(width * scale)), Math.Max(1, (int)Math.Round(height * scale)));
            }
        }

        return null;
    }

    public async Task<PictureSource?> PictureSourceAsync(byte[] image, string? mimeType, int maxSide)
    {
        ArgumentNullException.ThrowIfNull(image);
        var blob = await (await ModuleAsync()).InvokeAsync<byte[]>("pictureSource", image, mimeType ?? "", maxSide);
        // At least 24 bytes are needed, since width and height are read as big-endian integers at
        // offsets 16 and 20, where PNG keeps them in its IHDR chunk.
        if (blob is null || blob.Length < 24)
        {
            return null;
        }

        var width = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(blob.AsSpan(16));
        var height = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(blob.AsSpan(20));
        return width > 0 && height > 0 ? new PictureSource(blob, width, height) : null;
    }

    public async Task<byte[]?> CropPictureAsync(PictureSource source, int x, int y, int size, int side = 128)
    {
        ArgumentNullException.ThrowIfNull(source);
        var png = await (await ModuleAsync()).InvokeAsync<byte[]>("cropPicture", source.Png, x, y, size, side);
        // A side of 96 picks the room picture check; any other side uses the profile picture
        // check.
        var acceptable = side == 96
            ? Jaw.Core.Profiles.RoomPicture.IsAcceptable(png)
            : Jaw.Core.Profiles.ProfilePicture.IsAcceptable(png);
        return png is { Length: > 0 } && acceptable ? png : null;
    }

    public async ValueTask<string> ObjectUrlAsync(byte[] data, string mimeType) =>
        await (await ModuleAsync()).InvokeAsync<string>("objectUrl", data, mimeType);

    public async ValueTask RevokeAsync(string url) => await (await ModuleAsync()).InvokeVoidAsync("revoke", url);

    public async ValueTask SaveAsync(byte[] data, string fileName, string mimeType) =>
        await (await ModuleAsync()).InvokeVoidAsync("download", data, fileName, mimeType);

    public async ValueTask DisposeAsync()
    {
        if (_module is not null)
        {
            // JSDisconnectedException is ignored because it means the JS side is already gone.
            try { await _module.DisposeAsync(); }
            catch (JSDisconnectedException) { }
        }
    }

    /// <summary>
    /// Imports the module on the first call and returns the cached reference afterwards.
    /// </summary>
    private async ValueTask<IJSObjectReference> ModuleAsync() =>
        _module ??= await js.InvokeAsync<IJSObjectReference>("import", "./_content/Jaw.Client.UI/jaw-media.js");
}
