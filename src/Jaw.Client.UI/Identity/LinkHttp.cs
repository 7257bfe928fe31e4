using System.Net.Http;
namespace Jaw.Client.UI.Identity;
/// <summary>A minimal HTTP link client wrapping the <see cref="HttpClient"/> it is given.</summary>
public sealed class LinkHttp {
    /// <summary>
    /// The client is stored as given and exposed through Client.
    /// </summary>
    public LinkHttp(HttpClient client) => Client = client;
    public HttpClient Client { get; }
}
