using System.Net;
using System.Text;
using Jaw.Core.Identity;
using Jaw.Core.Records;
using Jaw.Server.Peers;
using Jaw.Server.Profiles;

namespace Jaw.Server.Web;

/// <summary>
/// The node's page for people who open its address in a browser: what <c>/api/node</c> says about it (its name,
/// description and picture from its signed profile, its id and fingerprint), the addresses a Jaw app connects to,
/// and the features it serves. Nothing on it is secret; the app checks all of it again over its own connection.
/// </summary>
public static class NodePages
{
    public static void Map(WebApplication app)
    {
        ArgumentNullException.ThrowIfNull(app);
        app.MapGet("/", (LocalNode node, LocalNodeProfile profile, NodeFeatureSet features,
            RecordDirectory<NodeId, NodeRecord> nodes) =>
        {
            var name = profile.Current?.Name is { Length: > 0 } named ? named : "A Jaw node";
            var page = new StringBuilder();
            page.Append("<!DOCTYPE html><html lang=\"en\"><head><meta charset=\"utf-8\"><title>")
                .Append(Html(name)).Append("</title><meta name=\"viewport\" content=\"width=device-width\">")
                .Append("<style>body{font-family:sans-serif;max-width:40em;margin:2em auto;padding:0 1em}")
                .Append("code{word-break:break-all}img{max-width:8em;border-radius:50%}</style></head><body>");
            if (profile.Current?.Picture is not null)
                page.Append("<img src=\"/api/node/picture\" alt=\"\">");
            page.Append("<h1>").Append(Html(name)).Append("</h1>");
            if (profile.Current?.Description is { Length: > 0 } description)
                page.Append("<p>").Append(Html(description)).Append("</p>");
            page.Append("<p>This is a node of Jaw, an encrypted chat system nobody owns. Add one of its addresses ")
                .Append("to the Jaw app to make it your home node.</p><h2>Addresses</h2><ul>");
            foreach (var endpoint in node.Endpoints)
                page.Append("<li><code>").Append(Html(endpoint)).Append("</code></li>");
            page.Append("</ul><h2>Identity</h2><p>Node id <code>").Append(Html(node.Identity.Id.ToString()))
                .Append("</code><br>Fingerprint <code>").Append(Html(node.Identity.Key.PublicKey.Fingerprint()))
                .Append("</code><br>Nodes it knows: ").Append(nodes.Count).Append("</p><h2>Features</h2><p>")
                .Append(Html(string.Join(", ", features.Offered))).Append("</p>")
                .Append("<p><a href=\"/api/node\">/api/node</a></p></body></html>");
            return Results.Content(page.ToString(), "text/html; charset=utf-8");
        });
    }

    private static string Html(string text) => WebUtility.HtmlEncode(text);
}
