// The client's stand-in host: the composition root of 003's MainForm, as a Blazor Server app on 127.0.0.1, so the
// client's screens run here in a browser. Start it with
//   dotnet run --project stubs/ClientHost -- --node http://127.0.0.1:<node port> --data <folder> --port 5080
// and open http://127.0.0.1:5080/.
using System.Net;
using Jaw.Bots;
using Jaw.Client.Native;
using Jaw.Client.UI;
using Jaw.Client.UI.Calls;
using Jaw.Client.UI.Files;
using Jaw.Client.UI.Identity;
using Jaw.Client.UI.Messaging;
using Jaw.Client.UI.Network;
using Jaw.Client.UI.Updates;
using Jaw.Client.UI.Worktrees.Sync;
using Jaw.Client.Windows;
using Jaw.ClientHost;
using Jaw.ClientHost.Components;
using Jaw.Core.Crypto;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = args,
    // The host's own folder, not the one it's started in.
    ApplicationName = typeof(HostPage).Assembly.GetName().Name,
    ContentRootPath = AppContext.BaseDirectory,
});
// --data: the folder of this client's vault, store and tor (one account, as on a desktop); --port: the page's
// port on 127.0.0.1 (0 picks a free one); --node: the node this client is served beside (ServingNode), which
// onboarding asks for the nodes it knows; --tone: the stand-in microphone's tone in Hz (0 for silence).
var paths = new AppPaths(Path.GetFullPath(builder.Configuration["data"] ?? Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "jaw-client-host")));
int port = builder.Configuration.GetValue("port", 5080);
int tone = builder.Configuration.GetValue("tone", 440);
// The node is given by its web address or its ws(s):// client endpoint; both are served from one web root.
Uri? node = builder.Configuration["node"] is { Length: > 0 } given && new Uri(given) is var address
    ? new UriBuilder(address) { Scheme = address.Scheme switch { "ws" => "http", "wss" => "https", var web => web }, Path = "/" }.Uri
    : null;
Directory.CreateDirectory(paths.Root);
WindowsAppUpdater.UpdatesRoot = Path.Combine(paths.Root, "updates");

// _content/Jaw.Client.UI and _framework come from the build output's static web assets in every environment.
builder.WebHost.UseStaticWebAssets();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port));
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
builder.Services.AddRazorComponents().AddInteractiveServerComponents()
    // Voice clips and pictures come from the page's scripts as byte arrays, one hub message each (a clip is up to
    // 16 MB, Media/OggOpus.MaxInputBytes).
    .AddHubOptions(hub => hub.MaximumReceiveMessageSize = 20 * 1024 * 1024);

// As MainForm registers them: the client, then this machine's ports as singletons.
var services = builder.Services;
services.AddJawClient();
services.AddSingleton(paths);
services.AddSingleton(VaultParameters.Default);
services.AddSingleton<IKeyStore>(new FileKeyStore(paths.IdentityVault));
services.AddSingleton<ILocalStore>(new FileLocalStore(paths.Store));
// Tor is the one on PATH (Debian's /usr/sbin/tor); it starts only when something first asks for the proxy.
services.AddSingleton<ITorTransport>(_ => new ProcessTorTransport(paths.Tor, AppContext.BaseDirectory));
services.AddSingleton<IDeviceWipe, WindowsDeviceWipe>();
services.AddSingleton<IVoiceTransport>(_ => new NativeVoiceTransport(() => new HeadlessCallAudioDevices(tone), new SilentRingtone()));
// No IAppUpdater: this host can't replace itself, so the settings offer no app update (UpdateService.CanUpdate). Setup files for
// other devices go to a folder in the data folder, which the page names.
services.AddSingleton<ISetupFileFolder>(new FolderSetupFiles(Path.Combine(paths.Root, "setup-files"),
    Path.Combine(paths.Root, "setup-files"), "Show in folder", folder => Task.FromResult<string?>("The files are in " + folder + ".")));
services.AddSingleton<ISyncFolderHost>(new TypedPathSyncFolderHost(Path.Combine(paths.Root, "sync")));
services.AddSingleton<IFolderReader>(new UnavailableFolderReader());
// The nodes that vouch for others: a bootstrap.jaw (a node's /api/nodes/export) beside the host, as beside Jaw.exe.
services.AddSingleton<IBootstrapSource>(new FileBootstrapSource(Path.Combine(AppContext.BaseDirectory, "bootstrap.jaw")));
if (node is not null)
{
    // The node this client is served beside: asked about the network, and the forwarder to onion nodes.
    services.AddSingleton(sp => new ServingNode(node, sp.GetRequiredService<INodeProbe>()));
    services.AddSingleton(sp => new OnionForwarding(sp.GetRequiredService<ILocalStore>(), node));
}

var app = builder.Build();
// 003's NotFound page for any other address.
app.UseStatusCodePagesWithReExecute("/not-found", createScopeForStatusCodePages: true);
app.UseAntiforgery();
app.MapStaticAssets();
app.MapRazorComponents<HostPage>().AddInteractiveServerRenderMode()
    .AddAdditionalAssemblies(typeof(Jaw.Client.UI.Pages.Home).Assembly);
app.Run();
