using Microsoft.Extensions.DependencyInjection;

namespace Jaw.Client.UI.Network;

/// <summary>
/// Service registrations for the network privacy setting and the HTTP client
/// that follows it.
/// </summary>
public static class NetworkPrivacyServices
{
    /// <summary>Registers the Tor setting and a <c>LinkHttp</c> whose client
    /// sends every request through a <see cref="PrivateHttpHandler"/>.</summary>
    public static IServiceCollection AddNetworkPrivacy(this IServiceCollection services)
    {
        services.AddSingleton<NetworkPrivacy>();
        // A single LinkHttp shares the singleton NetworkPrivacy, so it follows the same Tor
        // setting. The 60-second timeout also bounds Tor-routed requests.
        services.AddSingleton(sp => new Identity.LinkHttp(new HttpClient(
            new PrivateHttpHandler(
                sp.GetRequiredService<NetworkPrivacy>(), PrivateHttpHandler.DefaultHandler))
            { Timeout = TimeSpan.FromSeconds(60) }));
        return services;
    }
}
