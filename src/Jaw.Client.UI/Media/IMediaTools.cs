namespace Jaw.Client.UI.Media;

/// <summary>Image tools and object URLs, routed through a JS module.</summary>
public interface IMediaTools
{
    /// <summary>
    /// Shrink an image to fit in 256×256 and re-encode it as PNG. Returns <c>null</c>
    /// when the browser can't decode the image (HEIC is the common case) or drew
    /// nothing — the caller should say so rather than saving garbage.
    /// </summary>
    Task<(byte[] Png, int Width, int Height)?> PreviewAsync(byte[] image, string mimeType);

    /// <summary>Make an object URL for in-memory bytes.</summary>
    ValueTask<string> ObjectUrlAsync(byte[] data, string mimeType);

    /// <summary>Revoke an object URL. Call this when the URL is no longer shown.</summary>
    ValueTask RevokeAsync(string url);

    /// <summary>
    /// Hand the browser a download of these bytes. Do not round-trip through
    /// application code to produce a file — the browser already has them.
    /// </summary>
    ValueTask SaveAsync(byte[] data, string fileName, string mimeType);

    /// <summary>
    /// Decode an image once and hold it on the client, so a square can be cut out of
    /// it over and over without decoding it again. Null when the browser can't read the
    /// image (HEIC is the common case) or drew nothing. Free it with
    /// <see cref="ReleasePictureSourceAsync"/> — a detached picture leaks, which is a leak
    /// per photo for as long as the page is open.
    /// </summary>
    Task<PictureSource?> PictureSourceAsync(byte[] image, string mimeType, int maxSide) =>
        Task.FromResult<PictureSource?>(null);

    /// <summary>
    /// Cut a square out of an image decoded with <see cref="PictureSourceAsync"/>, and
    /// return it as a PNG at <paramref name="side"/>² (128 by default). The coordinates are
    /// in the full-size image — the cutter's own. Null when the picture has been freed or
    /// the browser can't draw to a canvas.
    /// </summary>
    Task<byte[]?> CropPictureAsync(PictureSource source, int x, int y, int size, int side = 128) =>
        Task.FromResult<byte[]?>(null);

    /// <summary>
    /// Shrink an image to fit in <paramref name="maxSide"/> and no more than
    /// <paramref name="maxBytes"/>. Null when the browser can't produce one.
    /// </summary>
    Task<(byte[] Bytes, int Width, int Height)?> SmallPreviewAsync(byte[] image, string mimeType, int maxSide, int maxBytes) =>
        Task.FromResult<(byte[] Bytes, int Width, int Height)?>(null);
}
