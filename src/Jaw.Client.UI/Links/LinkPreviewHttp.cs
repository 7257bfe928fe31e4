namespace Jaw.Client.UI.Links;

/// <summary>Client-lifetime HTTPS client for untrusted public preview fetches.</summary>
public sealed class LinkPreviewHttp(HttpClient client) : IDisposable
{
    /// <summary>Gets the client-lifetime operation-scoped HTTPS client.</summary>
    public HttpClient Client { get; } = client;
    /// <summary>
    /// Disposing the holder disposes the shared client, so any LinkPreviewer still holding it can
    /// no longer send.
    /// </summary>
    public void Dispose() => Client.Dispose();
}
