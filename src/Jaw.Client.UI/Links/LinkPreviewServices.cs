/*
 * Registers link-preview services: one HTTP wrapper shared for the container's lifetime, and
 * previewers and senders created per scope that reuse its client.
 */
using Jaw.Client.UI.Media;
using Jaw.Client.UI.Network;
using Microsoft.Extensions.DependencyInjection;
namespace Jaw.Client.UI.Links;

public static class LinkPreviewServices
{
    public static IServiceCollection AddLinkPreviews(this IServiceCollection services)
    {
        // GetService returns null when NetworkPrivacy or IMediaTools is not registered, so both
        // are optional.
        services.AddSingleton(sp => new LinkPreviewHttp(LinkPreviewer.CreateHttpClient(sp.GetService<NetworkPrivacy>())));
        services.AddScoped(sp => new LinkPreviewer(sp.GetRequiredService<LinkPreviewHttp>().Client, sp.GetService<IMediaTools>()));
        services.AddScoped<LinkPreviewSender>();
        return services;
    }
}
