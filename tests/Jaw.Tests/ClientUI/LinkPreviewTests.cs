/*
 * Checks that LinkPreviewer still builds a card when a page's image can't be fetched. The stub
 * handler answers the page's host with HTML carrying a title and an og:image, and throws
 * HttpRequestException for any other host, so the image request fails. The test expects the title
 * together with an empty thumbnail.
 */
using System.Net;
using System.Text;
using Jaw.Client.UI.Links;

namespace Jaw.Tests.ClientUI;

public class LinkPreviewTests
{
    /// <summary>The web as a handler: the page answers, and the image it names can't be reached.</summary>
    sealed class Web : HttpMessageHandler
    {
        /// <summary>
        /// The host alone decides the answer: a fixed HTML page for the page's host, and an
        /// exception for every other host, including the image's.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            request.RequestUri!.Host == "news.example.org"
                ? Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
                {
                    RequestMessage = request,
                    Content = new StringContent("<html><head><title>Owls at night</title>" +
                        "<meta property=\"og:image\" content=\"https://images.example.org/owl.png\"></head></html>",
                        Encoding.UTF8, "text/html"),
                })
                : throw new HttpRequestException("No route to host.");
    }

    [Fact]
    public async Task APageWhoseImageCantBeFetchedStillGetsItsCard()
    {
        var card = await new LinkPreviewer(new HttpClient(new Web())).PreviewAsync("https://news.example.org/owls");
        // The card must exist with the page title, and its thumbnail must be empty (length 0)
        // rather than the preview failing.
        Assert.Equal(("Owls at night", 0), (card!.Title, card.Thumbnail.Length));
    }
}
