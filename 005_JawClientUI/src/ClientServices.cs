using Jaw.Client.UI.Identity;
using Jaw.Client.UI.Media;
using Jaw.Client.UI.Messaging;
using Jaw.Client.UI.Network;
using Jaw.Client.UI.Shell;
using Jaw.Client.UI.Worktrees;
using Microsoft.Extensions.DependencyInjection;

namespace Jaw.Client.UI;

/// <summary>
/// Service registrations for the whole client, the one list the desktop window and any other host
/// share.
/// </summary>
public static class ClientServices
{
    /// <summary>
    /// Registers every client service the components inject, and the browser tools behind their
    /// ports. They are scoped: one desktop web view is one scope, and one Blazor Server circuit is
    /// one user, so each scope holds its own identity, connection and script modules.
    /// </summary>
    /// <remarks>
    /// The host registers what is its own, as singletons: <see cref="IKeyStore"/>,
    /// <see cref="ILocalStore"/>, <see cref="IDeviceWipe"/> and the
    /// <see cref="Jaw.Core.Crypto.VaultParameters"/>; and where it has them
    /// <see cref="ITorTransport"/>, <c>IVoiceTransport</c>, <c>IAppUpdater</c>,
    /// <c>ISetupFileFolder</c>, <c>ISyncFolderHost</c>, <c>IFolderReader</c>,
    /// <c>IBootstrapSource</c>, <c>IQrScanner</c>, <c>ISystemCalls</c>, and <see cref="OnionForwarding"/>
    /// and <see cref="ServingNode"/> when a node serves the app.
    /// </remarks>
    public static IServiceCollection AddJawClient(this IServiceCollection services)
    {
        services.AddNetworkPrivacy();

        services.AddScoped<PanicPassphrase>();
        services.AddScoped<IdentityService>();
        services.AddScoped<HomeNodeMemory>();
        services.AddScoped<ClosedChats>();
        services.AddScoped<ShellNavigation>();
        services.AddScoped<IDeviceListStore, EncryptedDeviceListStore>();
        services.AddScoped<IKnownNodeStore, EncryptedKnownNodeStore>();

        // The script-backed tools: scoped, because each talks to its own page.
        services.AddScoped<IMediaTools, JsMediaTools>();
        services.AddScoped<IEditorSurface, JsEditorSurface>();
        services.AddScoped<IScrollWatcher, JsScrollWatcher>();
        services.AddScoped<JsHostTools>();
        services.AddScoped<IClipboard>(sp => sp.GetRequiredService<JsHostTools>());
        services.AddScoped<IFileSaver>(sp => sp.GetRequiredService<JsHostTools>());
        services.AddScoped<INotificationSettings>(sp => sp.GetRequiredService<JsHostTools>());

        // Still to come, as their files join the build:
        // ui-services (issue 11): ClientWebSocketConnector as IWebSocketConnector (over NetworkPrivacy and
        //   OnionForwarding), NodeConnection, Messenger, RoomService, ProfileService, BotProfiles,
        //   DisappearingMessages, TimelineService, DeviceLinker, HandleCrossCheck, PeopleLookup,
        //   CallService (a factory: its optional IVoiceTransport, IWebSocketConnector, ILocalStore,
        //   RoomService and NetworkPrivacy), UpdateService (IAppUpdater?), SetupFileService
        //   (ISetupFileFolder?), NodeAppClient, AppChannelClient, JsAudioTools as IAudioTools,
        //   and AddLinkPreviews().
        // ui-features (issue 12): AccountSession, ReadMarkers, FolderSyncService (over ISyncFolderHost),
        //   HttpNodeProbe as INodeProbe, NodeRecommender, NodeTrustAdvisor.
        return services;
    }
}
