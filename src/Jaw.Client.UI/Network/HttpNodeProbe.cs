using System.Net.Http;
using System.Text.Json;
using Jaw.Core.Identity;
using Jaw.Core.Records;

namespace Jaw.Client.UI.Network;

/// <summary>
/// Reads a node's public web endpoints (<c>/api/node</c>,
/// <c>/api/handles/{handle}</c> and the <c>/api/nodes</c> family) over HTTP.
/// With a <see cref="NetworkPrivacy"/> the requests go through a
/// <see cref="PrivateHttpHandler"/>, so Tor is used wherever it is required;
/// without one they go through the default handler.
/// </summary>
public sealed class HttpNodeProbe : INodeProbe, IDisposable
{
    /// <summary>How long a probe gets when the node is reached through Tor.</summary>
    public static readonly TimeSpan TorTimeout = TimeSpan.FromSeconds(15);

    // A node's or handle's JSON answer is small; this is a sane ceiling that is
    // far too small for a bootstrap dump.
    private const int MaxAnswerBytes = 65536;

    // The ceiling for a whole bootstrap-node dump.
    internal const int MaxExportBytes = 3_145_728; // 3 MB

    private readonly NetworkPrivacy? _privacy;
    private readonly HttpClient _http;

    /// <summary>
    /// Without a privacy setting the probe uses the plain default handler; with one, every request
    /// is routed by PrivateHttpHandler.
    /// </summary>
    public HttpNodeProbe(NetworkPrivacy? privacy = null)
        : this(privacy is null
            ? PrivateHttpHandler.DefaultHandler(null)
            : new PrivateHttpHandler(privacy, PrivateHttpHandler.DefaultHandler), privacy)
    {
    }

    /// <summary>
    /// The HttpClient takes ownership of the handler and disposes it with itself.
    /// </summary>
    internal HttpNodeProbe(HttpMessageHandler handler, NetworkPrivacy? privacy = null)
    {
        _privacy = privacy;
        // The buffered body is capped at the largest answer this probe reads.
        _http = new HttpClient(handler) { MaxResponseContentBufferSize = MaxExportBytes };
    }

    /// <inheritdoc />
    public TimeSpan TimeoutFor(Uri baseAddress)
        => _privacy?.NeedsTor(baseAddress) == true ? TorTimeout : NodeRecommender.ProbeTimeout;

    /// <inheritdoc />
    public Task<NodeInfo> ProbeAsync(Uri baseAddress, CancellationToken cancellationToken)
        => GetJsonAsync(new Uri(baseAddress, "api/node"), NodeInfoJsonContext.Default.NodeInfo,
            cancellationToken);

    /// <inheritdoc />
    public Task<PublicHandleInfo?> QueryHandleAsync(Uri baseAddress, string handle,
        CancellationToken cancellationToken)
        => GetJsonAsync(
            new Uri(baseAddress, "api/handles/" + Uri.EscapeDataString(handle)),
            NodeInfoJsonContext.Default.PublicHandleInfo,
            cancellationToken);

    /// <inheritdoc />
    public async Task<KnownNodeInfo?> AskAboutNodeAsync(Uri baseAddress, NodeId node,
        CancellationToken cancellationToken)
    {
        // Checked first because a null node would concatenate to "api/nodes/" and request the
        // family root instead.
        ArgumentNullException.ThrowIfNull(node);
        // Headers only, so the 404 check and the body cap apply before any body is read.
        using var response = await _http.GetAsync(
            new Uri(baseAddress, "api/nodes/" + node), HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
        // A 404 counts as an answer (the node is unknown) rather than a failure. Every other
        // non-success status throws below.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            // The node doesn't know it.
            return new KnownNodeInfo(node.ToString(), false, false, false);
        response.EnsureSuccessStatusCode();
        return JsonSerializer.Deserialize(
            await ReadCappedAsync(response, MaxAnswerBytes, cancellationToken),
            NodeInfoJsonContext.Default.KnownNodeInfo);
    }

    /// <inheritdoc />
    public async Task<BootstrapList?> ExportNodesAsync(Uri baseAddress, CancellationToken cancellationToken)
    {
        using var response = await _http.GetAsync(
            new Uri(baseAddress, "api/nodes/export"), HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
        // Unlike probes, a refused export yields null instead of an exception.
        if (!response.IsSuccessStatusCode)
            return null;
        return Core.Records.BootstrapList.Decode(await ReadCappedAsync(response, MaxExportBytes, cancellationToken));
    }

    /// <inheritdoc />
    public async Task<IReadOnlyDictionary<NodeId, Core.Profiles.NodeProfile>?> ExportProfilesAsync(
        Uri baseAddress, CancellationToken cancellationToken)
    {
        using var response = await _http.GetAsync(
            new Uri(baseAddress, "api/nodes/profiles"),
            HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        if (!response.IsSuccessStatusCode)
            return null;

        // Profiles have their own cap, below the one for a whole dump.
        const int limit = 2_048_016;
        // Math.Min keeps this cap at or below the export ceiling. Here that is min(3,145,728,
        // 2,048,016) = 2,048,016 bytes.
        return Core.Profiles.NodeProfileList.Decode(
            await ReadCappedAsync(response, Math.Min(MaxExportBytes, limit), cancellationToken));
    }

    /// <inheritdoc />
    public void Dispose() => _http.Dispose();

    private async Task<T?> GetJsonAsync<T>(Uri address, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> type,
        CancellationToken cancellationToken)
    {
        // Non-success throws. A JSON body of literally null deserializes to null, which is why T
        // is nullable.
        using var response = await _http.GetAsync(address, HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
        response.EnsureSuccessStatusCode();
        return JsonSerializer.Deserialize(await ReadCappedAsync(response, MaxAnswerBytes, cancellationToken),
            type);
    }

    /// <summary>
    /// Reads a response body, refusing past <paramref name="limit"/>: a node
    /// that answers with more than asked is misbehaving, and reading it to the
    /// end would buffer whatever it sends.
    /// </summary>
    private static async Task<byte[]> ReadCappedAsync(HttpResponseMessage response, int limit,
        CancellationToken cancellationToken)
    {
        // This rejects early only when a length is declared. A missing Content-Length compares
        // false and falls through to the counted loop.
        if (response.Content.Headers.ContentLength > limit)
            throw new HttpRequestException("The node's answer is too long.");

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var buffer = new MemoryStream();
        var chunk = new byte[16 * 1024];
        int read;
        while ((read = await stream.ReadAsync(chunk, cancellationToken)) > 0)
        {
            // The check comes before the write, so the buffer never exceeds the limit. With a
            // limit of 65,536, four full 16 KB chunks pass and one more byte throws.
            if (buffer.Length + read > limit)
                throw new HttpRequestException("The node's answer is too long.");
            buffer.Write(chunk, 0, read);
        }
        return buffer.ToArray();
    }
}
