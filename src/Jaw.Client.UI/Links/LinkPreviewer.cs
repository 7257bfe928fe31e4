using Jaw.Client.UI.Media;
using Jaw.Client.UI.Network;
using Jaw.Core.Links;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Jaw.Client.UI.Links;

// Builds a LinkPreview card for a web link pasted into a composer.
//
//   * Private-range / single-label hosts are never fetched — doorbells and routers are
//     reachable from URLs people paste, and a preview must not be an SSRF channel.
//   * Redirects are followed one hop at a time; a redirect to a private address stops.
//   * oEmbed first, for recognised sites.
//   * Any failure (including a browser refusing the request) silently returns null.
public sealed class LinkPreviewer {

    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(8);

    public const int MaxImageBytes = 4 * 1024 * 1024;
    public const int MaxInfoBytes  = 64 * 1024;
    public const int ThumbnailSide = 240;
    public const int MaxRedirects  = 5;

    private readonly HttpClient   http;
    private readonly IMediaTools? media;

    public LinkPreviewer(HttpClient http, IMediaTools? media = null) {
        this.http  = http;
        this.media = media;
    }

    // The client every preview request goes over. Browser/WASM: the engine owns the
    // fetch pipeline and the handler knobs below are unsupported there, so the client
    // is built bare — Timeout is the only option honoured.
    public static HttpClient CreateHttpClient(NetworkPrivacy? privacy = null) {
        // No connect-time address filter and no User-Agent header are set on this path.
        if (OperatingSystem.IsBrowser())
            return new HttpClient { Timeout = Timeout };

        HttpMessageHandler handler = privacy is null
            ? NativeHandler(proxy: null)
            : new PrivateHttpHandler(privacy, NativeHandler);
        HttpClient client = new(handler) { Timeout = Timeout };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (compatible; JawLinkPreview/1.0)");
        return client;
    }

    // Desktop handler, shared by the clean and the proxied client so the two keep the
    // same knobs (no auto-redirect — every hop is re-vetted; no cookies; connecting is
    // given longer through a proxy; a direct connection only goes to a public address
    // the host name resolves to).
    [UnsupportedOSPlatform("browser")]
    private static SocketsHttpHandler NativeHandler(IWebProxy? proxy) => new() {
        AllowAutoRedirect     = false,
        AutomaticDecompression = DecompressionMethods.All,
        ConnectTimeout         = proxy is null ? TimeSpan.FromSeconds(5) : TimeSpan.FromSeconds(8),
        ConnectCallback        = proxy is null ? ConnectPublicAsync : null,
        UseCookies             = false,
        Proxy                  = proxy,
        UseProxy               = true
    };

    // Resolves the host and connects only to its public addresses.
    [UnsupportedOSPlatform("browser")]
    private static async ValueTask<Stream> ConnectPublicAsync(
        SocketsHttpConnectionContext context, CancellationToken cancellation) {

        DnsEndPoint target = context.DnsEndPoint;
        IPAddress[] resolved = await Dns.GetHostAddressesAsync(target.Host, cancellation);
        // Connecting only to these filtered addresses means a public-looking name that resolves to
        // a private address is refused at connect time, not just by its spelling.
        IPAddress[] allowed  = resolved.Where(a => !IsPrivateAddress(a)).ToArray();
        if (allowed.Length == 0)
            throw new HttpRequestException($"No public address for {target.Host}.");

        Socket socket = new(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try {
            // Tries each allowed address in turn until one connects.
            await socket.ConnectAsync(allowed, target.Port, cancellation);
            // The stream owns the socket from here on. The socket is disposed by hand only when
            // connecting fails.
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch {
            socket.Dispose();
            throw;
        }
    }

    public async Task<LinkPreview?> PreviewAsync(
        string            url,
        CancellationToken cancellation = default)
    {
        if (!LinkPreview.IsWebLink(url) || url.Length > 1_000) return null;

        Uri page = new(url);
        if (IsPrivateHost(page)) return null;

        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // One 8-second budget covers every redirect hop and the thumbnail fetch together.
        timeout.CancelAfter(Timeout);

        try {
            return await BuildAsync(url, timeout.Token);
        }
        catch (Exception e) when (
               e is HttpRequestException
            or OperationCanceledException
            or IOException
            or InvalidOperationException
            or NotSupportedException
            or UriFormatException
            or DecoderFallbackException
            or Microsoft.JSInterop.JSException) {
            // Exceptions outside this list still reach the caller.
            return null;   // a failed preview is no preview — never an error for the user
        }
    }

    private async Task<LinkPreview?> BuildAsync(string url, CancellationToken cancellation) {

        Uri page = new(url);
        // Every path that reaches the card below either assigns meta or has already returned.
        PageMetadata meta = default!;
        byte[] image = [];
        string mime = "";

        if (KnownEmbeds.Recognise(url) is { } embed) {

            // The site hands over its own title and site name; the recognised thumbnail
            // wins over the one the site names.
            (byte[]? json, _) = await GetAsync(new Uri(embed.InfoUrl), "application/json", MaxInfoBytes, cancellation);

            // If the embed info can't be fetched, the card still gets the recognised site name and
            // thumbnail.
            PageMetadata? info = json is { } found
                ? PageMetadata.FromOEmbed(Decode(found, charset: null), new Uri(embed.InfoUrl))
                : null;
            meta = (info ?? new PageMetadata("", "", "", null)) with {
                SiteName = info?.SiteName is { Length: > 0 } given ? given : embed.SiteName,
                ImageUrl = embed.ThumbnailUrl ?? info?.ImageUrl
            };
        }
        else {
            // A page is read up to 512 KB for its meta tags; anything else stops at 4 MB.
            (byte[]? body, MediaTypeHeaderValue? type) = await GetAsync(
                page, "text/html,application/xhtml+xml;q=0.9,image/*;q=0.8",
                maxBytes: Math.Max(512 * 1024, MaxImageBytes), cancellation);

            if (body is null) return null;

            string? kind = type?.MediaType;
            // For an image the file name becomes the title: "/pics/cat%20photo.jpg" gives "cat
            // photo.jpg", and a bare "/" gives "".
            if (kind?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) == true) {
                image = body;
                mime  = kind;
                meta  = new PageMetadata(
                    "",
                    Uri.UnescapeDataString(page.Segments.LastOrDefault() ?? "").Trim('/'),
                    "",
                    null);
            }
            else if (kind == "text/html" || kind == "application/xhtml+xml") {
                string html = Decode(
                    body.Length > 512 * 1024 ? body[..(512 * 1024)] : body,
                    type!.CharSet);
                meta = PageMetadata.FromHtml(html, page);
            }
            else {
                return null;
            }
        }

        // The thumbnail comes from the fetched image itself, or else from the image the
        // page links to.
        (byte[] thumbnail, int thumbnailWidth, int thumbnailHeight) = image.Length > 0
            ? await ThumbnailAsync(image, mime)
            : meta.ImageUrl is { } linked && !IsPrivateHost(new Uri(linked))
                ? await FetchThumbnailAsync(new Uri(linked), cancellation)
                : ([], 0, 0);

        string site = meta.SiteName is { Length: > 0 } name
            ? name
            : page.Host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? page.Host[4..] : page.Host;

        LinkPreview card = new(
            url,
            LinkPreview.Clip(site,             LinkPreview.MaxSiteNameLength),
            LinkPreview.Clip(meta.Title,       LinkPreview.MaxTitleLength),
            LinkPreview.Clip(meta.Description, LinkPreview.MaxDescriptionLength),
            thumbnail,
            thumbnailWidth,
            thumbnailHeight);

        return card.IsValid ? card : null;
    }

    // Linked images pass through the same downscale as fetched ones.
    private async Task<(byte[], int, int)> FetchThumbnailAsync(Uri image, CancellationToken cancellation) {

        // An image that can't be fetched in time drops only the image; the card is still built.
        try {
            (byte[]? body, MediaTypeHeaderValue? type) = await GetAsync(image, "image/*", MaxImageBytes, cancellation);
            return body is { } && type?.MediaType is { } kind
                                         && kind.StartsWith("image/", StringComparison.OrdinalIgnoreCase)
                ? await ThumbnailAsync(body, kind)
                : ([], 0, 0);
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or IOException) {
            return ([], 0, 0);
        }
    }

    private async Task<(byte[] Webp, int Width, int Height)> ThumbnailAsync(byte[] image, string mimeType) {

        (byte[] Webp, int Width, int Height) small = media is not null
            && await media.SmallPreviewAsync(image, mimeType, ThumbnailSide, LinkPreview.MaxThumbnailBytes) is (_, _, _) size
                ? size
                : ([], 0, 0);

        // The 8192-byte limit is checked again whatever the media tools return. A missing or
        // oversized thumbnail only drops the image; the card is still built.
        if (small.Webp.Length is 0 or > LinkPreview.MaxThumbnailBytes)
            return ([], 0, 0);

        return small;
    }

    // GET with a hard body cap and manual redirect hops (each re-vetted). Returns null
    // on any non-success — callers treat that as "no preview", never an error. The body
    // and its Content-Type are returned together: the type belongs to the response being
    // read — after the last hop — not to some earlier 3xx that merely named the destination.
    private async Task<(byte[]? Body, MediaTypeHeaderValue? ContentType)> GetAsync(
        Uri               address,
        string            accept,
        int               maxBytes,
        CancellationToken cancellation) {

        // The loop has no exit condition and ends only by returning. The redirect limit bounds it.
        for (int hop = 0; ; hop++) {

            {
                using HttpRequestMessage request = new(HttpMethod.Get, address);
                request.Headers.Accept.ParseAdd(accept);

                HttpResponseMessage response = await http.SendAsync(
                    request, HttpCompletionOption.ResponseHeadersRead, cancellation);

                int code = (int)response.StatusCode;
                // Only a 3xx that carries a Location header is followed. One without it falls
                // through to the success check below and gives no preview.
                if (code is 301 or 302 or 303 or 307 or 308 && response.Headers.Location is { } location) {
                    // Disposed here because the continue below skips the using block.
                    response.Dispose();
                    // With hop counting from 0, up to five redirects are followed. A sixth
                    // redirect stops the fetch. Each new target must again be a web link on a
                    // public host.
                    if (hop == MaxRedirects || !Uri.TryCreate(address, location, out Uri? next) ||
                        !LinkPreview.IsWebLink(next.AbsoluteUri) || IsPrivateHost(next))
                        return (null, null);
                    address = next;
                    continue;
                }

                using (response) {

                    // A missing Content-Length compares false, so chunked bodies are still read
                    // and capped in the loop. For a page the cap is 4 MB here, though only 512 KB
                    // of it is kept.
                    if (!response.IsSuccessStatusCode
                        || response.Content.Headers.ContentLength > maxBytes
                        || response.RequestMessage?.RequestUri is { } reached && IsPrivateHost(reached))
                        return (null, null);    // recheck after any redirects

                    MediaTypeHeaderValue? type  = response.Content.Headers.ContentType;
                    string?         kind  = type?.MediaType;
                    bool            isPage = kind == "text/html" || kind == "application/xhtml+xml";

                    await using Stream stream = await response.Content.ReadAsStreamAsync(cancellation);
                    using MemoryStream buffer = new();
                    byte[] chunk  = new byte[16 * 1024];
                    int    count;

                    while ((count = await stream.ReadAsync(chunk, cancellation)) > 0) {
                        buffer.Write(chunk, 0, count);
                        // A page stops at 512 KB and keeps what it has; anything else
                        // over the cap is no preview.
                        if (buffer.Length > maxBytes || (isPage && buffer.Length >= 512 * 1024))
                            if (isPage) break;
                            else return (null, null);
                    }

                    // The Content-Type is taken from the final response, not from any redirect.
                    return (buffer.ToArray(), type);
                }
            }
        }
    }

    /// <summary>
    /// Charset values may arrive quoted, as "utf-8" with its quotes, so the quotes are trimmed.
    /// Unknown or missing charsets decode as UTF-8, with bad bytes replaced rather than thrown.
    /// </summary>
    private static string Decode(byte[] body, string? charset) =>
        ((charset ?? "").Trim('"').ToLowerInvariant() is "iso-8859-1" or "latin1"
                                                      or "windows-1252" or "us-ascii")
            ? System.Text.Encoding.Latin1.GetString(body)      // every byte is valid; html is ascii
            : new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false,
                                           throwOnInvalidBytes: false)
                .GetString(body);

    public static bool IsPrivateHost(Uri uri) {

        ArgumentNullException.ThrowIfNull(uri);
        // Trimming a trailing dot makes "localhost." match the same as "localhost".
        string host = uri.IdnHost.TrimEnd('.').ToLowerInvariant();

        if (host == "localhost" || host.EndsWith(".localhost", StringComparison.Ordinal) ||
            host.EndsWith(".local", StringComparison.Ordinal) ||
            host.EndsWith(".internal", StringComparison.Ordinal) || host.EndsWith(".lan", StringComparison.Ordinal) ||
            (!host.Contains('.') && !host.Contains(':')))       // single-label → not public
            return true;

        // IPv6 literals carry brackets in the host, so the brackets are trimmed before parsing.
        // Any other name not caught above counts as public here.
        if (!IPAddress.TryParse(host.Trim('[', ']'), out IPAddress? address)) return false;
        return IsPrivateAddress(address);
    }

    private static bool IsPrivateAddress(IPAddress address) {

        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();

        if (IPAddress.IsLoopback(address) || address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any))
            return true;

        if (address.AddressFamily == AddressFamily.InterNetwork) {
            // 100.64/10 is the carrier-grade NAT block.
            byte[] o = address.GetAddressBytes();
            // Blocks 0/8, 10/8, 172.16/12, 192.168/16 and 169.254/16, plus the 100.64/10 block.
            return o[0] is 0 or 10 || (o[0] == 172 && o[1] is >= 16 and <= 31) || (o[0] == 192 && o[1] == 168)
                || (o[0] == 169 && o[1] == 254) || (o[0] == 100 && o[1] is >= 64 and <= 127);
        }

        return address.IsIPv6LinkLocal || address.IsIPv6SiteLocal || address.IsIPv6UniqueLocal;
    }
}
