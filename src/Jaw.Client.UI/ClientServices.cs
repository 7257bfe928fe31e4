using Jaw.Client.UI.Calls;
using Jaw.Client.UI.Identity;
using Jaw.Client.UI.Links;
using Jaw.Client.UI.Media;
using Jaw.Client.UI.Messaging;
using Jaw.Client.UI.Network;
using Jaw.Client.UI.NodeApps;
using Jaw.Client.UI.Shell;
using Jaw.Client.UI.Timelines;
using Jaw.Client.UI.Updates;
using Jaw.Client.UI.Worktrees;
using Jaw.Client.UI.Worktrees.Sync;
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
        services.AddScoped<IAudioTools, JsAudioTools>();
        services.AddScoped<JsHostTools>();
        services.AddScoped<IClipboard>(sp => sp.GetRequiredService<JsHostTools>());
        services.AddScoped<IFileSaver>(sp => sp.GetRequiredService<JsHostTools>());
        services.AddScoped<INotificationSettings>(sp => sp.GetRequiredService<JsHostTools>());

        // The connection and what runs over it.
        services.AddScoped<IWebSocketConnector>(sp =>
            new ClientWebSocketConnector(sp.GetService<NetworkPrivacy>(), sp.GetService<OnionForwarding>()));
        services.AddScoped<NodeConnection>();
        services.AddScoped<Messenger>();
        services.AddScoped<RoomService>();
        services.AddScoped<ProfileService>();
        services.AddScoped<BotProfiles>();
        services.AddScoped<DisappearingMessages>();
        services.AddScoped<TimelineService>();
        services.AddScoped<DeviceLinker>();
        services.AddScoped<AccountSession>();
        services.AddScoped<ReadMarkers>();
        services.AddScoped<FolderSyncService>();
        services.AddScoped<HandleCrossCheck>();
        services.AddScoped<PeopleLookup>();
        services.AddScoped(sp => new CallService(sp.GetRequiredService<NodeConnection>(),
            sp.GetRequiredService<IdentityService>(), sp.GetRequiredService<Messenger>(),
            sp.GetService<IVoiceTransport>(), connector: sp.GetRequiredService<IWebSocketConnector>(),
            store: sp.GetRequiredService<ILocalStore>(), rooms: sp.GetRequiredService<RoomService>(),
            privacy: sp.GetService<NetworkPrivacy>()));
        services.AddScoped<UpdateService>();
        services.AddScoped<SetupFileService>();
        services.AddScoped<NodeAppClient>();
        services.AddScoped<AppChannelClient>();
        services.AddLinkPreviews();

        // Asking nodes' web pages about themselves, the nodes they know and a handle.
        services.AddSingleton<INodeProbe>(sp => new HttpNodeProbe(sp.GetService<NetworkPrivacy>()));
        services.AddScoped<NodeRecommender>();
        services.AddScoped<NodeTrustAdvisor>();

        return services;
    }
}
