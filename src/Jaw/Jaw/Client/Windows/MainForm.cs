using Jaw.Client.Native;
using Jaw.Client.UI;
using Jaw.Client.UI.Calls;
using Jaw.Client.UI.Files;
using Jaw.Client.UI.Identity;
using Jaw.Client.UI.Messaging;
using Jaw.Client.UI.Network;
using Jaw.Client.UI.Updates;
using Jaw.Client.UI.Worktrees.Sync;
using Jaw.Client.Windows.Components;
using Jaw.Client.Windows.Sync;
using Jaw.Client.Windows.Voice;
using Jaw.Core.Crypto;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Microsoft.Extensions.DependencyInjection;

namespace Jaw.Client.Windows;

/// <summary>
/// The app's one window: the client's screens in a web view, over the client's services and this
/// machine's own ports.
/// </summary>
internal sealed class MainForm : Form
{
    private readonly ServiceProvider _services;

    public MainForm()
    {
        Text = "Jaw";
        ClientSize = new Size(1200, 800);
        MinimumSize = new Size(640, 480);

        var paths = AppPaths.Default;
        var services = new ServiceCollection();
        services.AddWindowsFormsBlazorWebView();
        services.AddJawClient();
        services.AddSingleton(paths);
        services.AddSingleton(VaultParameters.Default);
        services.AddSingleton<IKeyStore, WindowsKeyStore>();
        services.AddSingleton<ILocalStore, WindowsLocalStore>();
        // Tor is the one bundled under tor\win-x64 beside Jaw.exe, else the one on PATH; it starts only
        // when something first asks for the proxy.
        services.AddSingleton<ITorTransport>(_ => new ProcessTorTransport(paths.Tor, AppContext.BaseDirectory));
        services.AddSingleton<IDeviceWipe, WindowsDeviceWipe>();
        services.AddSingleton<IVoiceTransport>(_ => new NativeVoiceTransport(() => new WasapiCallDevices(), new WasapiRingtone()));
        services.AddSingleton<IAppUpdater>(new WindowsAppUpdater(() => this));
        services.AddSingleton<ISetupFileFolder>(WindowsSetupFolder.Create());
        services.AddSingleton<ISyncFolderHost>(new WindowsSyncFolderHost(() => this));
        services.AddSingleton<IFolderReader>(new WindowsFolderReader(() => this));
        // The nodes that vouch for others: a bootstrap.jaw (a node's /api/nodes/export) beside Jaw.exe.
        services.AddSingleton<IBootstrapSource>(new Jaw.Bots.FileBootstrapSource(Path.Combine(AppContext.BaseDirectory, "bootstrap.jaw")));
        _services = services.BuildServiceProvider();

        var web = new BlazorWebView { Dock = DockStyle.Fill, HostPage = "wwwroot/index.html", Services = _services };
        // The WebView2 profile goes where WindowsDeviceWipe deletes it.
        web.BlazorWebViewInitializing += (_, e) => e.UserDataFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Jaw.WebView2");
        // The screens: App routes to Pages/Home.
        web.RootComponents.Add<App>("#app");
        // For <PageTitle>.
        web.RootComponents.Add<HeadOutlet>("head::after");
        Controls.Add(web);
    }

    /// <summary>Closes the window and so ends the app; the updater calls it once its script waits for the exit.</summary>
    public void Quit() => Close();

    protected override void Dispose(bool disposing)
    {
        // The web view goes first, with its scope; then the app's own services, so tor and any call
        // end with the window.
        base.Dispose(disposing);
        if (disposing)
        {
            Task.Run(() => _services.DisposeAsync().AsTask()).GetAwaiter().GetResult();
        }
    }
}
