// Compile-only stand-in for the few members of Microsoft.AspNetCore.Components.WebView.WindowsForms
// that 003's MainForm uses. That package isn't served by the package registry here, so this lets the
// Windows client compile on Linux. It renders nothing: the control is an empty WinForms control that
// only keeps what it is given. On Windows, Jaw.csproj references the real package instead.
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using WinForms = System.Windows.Forms;

namespace Microsoft.AspNetCore.Components.WebView.WindowsForms
{
    /// <summary>Stand-in for the control that hosts Razor components in WebView2.</summary>
    public class BlazorWebView : WinForms.Control
    {
        /// <summary>The page, relative to the app folder, that holds the root components.</summary>
        public string? HostPage { get; set; }

        /// <summary>Where the components get their services.</summary>
        public IServiceProvider Services { get; set; } = null!;

        /// <summary>The components placed in the host page, by CSS selector.</summary>
        public RootComponentsCollection RootComponents { get; } = new();

        /// <summary>Raised before the web view is created, to choose its data folder.</summary>
        public event EventHandler<BlazorWebViewInitializingEventArgs>? BlazorWebViewInitializing;
    }

    /// <summary>Stand-in: the web view's options before it is created.</summary>
    public class BlazorWebViewInitializingEventArgs : EventArgs
    {
        /// <summary>The WebView2 user data folder (profile, cache, storage).</summary>
        public string? UserDataFolder { get; set; }
    }

    /// <summary>Stand-in: a component and where it goes in the host page.</summary>
    public class RootComponent(string selector, Type componentType, IDictionary<string, object?>? parameters)
    {
        public string Selector { get; } = selector;
        public Type ComponentType { get; } = componentType;
        public IDictionary<string, object?>? Parameters { get; } = parameters;
    }

    /// <summary>Stand-in: the root components of a <see cref="BlazorWebView"/>.</summary>
    public class RootComponentsCollection : System.Collections.ObjectModel.Collection<RootComponent>
    {
        public void Add<TComponent>(string selector, IDictionary<string, object?>? parameters = null) where TComponent : IComponent
            => Add(new RootComponent(selector, typeof(TComponent), parameters));
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    /// <summary>Stand-in for the package's service registration.</summary>
    public static class BlazorWebViewServiceCollectionExtensions
    {
        /// <summary>On Windows this registers the web view's own services; here there are none.</summary>
        public static IServiceCollection AddWindowsFormsBlazorWebView(this IServiceCollection services) => services;
    }
}
