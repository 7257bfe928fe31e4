using System.Net;
using Jaw.AppKit.Components;

namespace Jaw.AppKit;

/// <summary><c>jaw-app templates</c>, <c>jaw-app new &lt;template&gt; &lt;folder&gt;</c>, and <c>jaw-app [run] [folder] [--port N]</c>.</summary>
public static class Program
{
    public const int DefaultPort = 5000;

    public static int Main(string[] args)
    {
        if (args is ["templates"])
        {
            foreach (var (name, about) in Templates.All)
            {
                Console.WriteLine($"{name,-10} {about}");
            }

            return 0;
        }

        if (args is ["new", var template, var folder])
        {
            if (Templates.Create(template, folder) is { } error)
            {
                Console.Error.WriteLine(error);
                return 1;
            }

            Console.WriteLine($"Made a {template} app in {folder}. Run it with: jaw-app run {folder}");
            return 0;
        }

        var rest = args is ["run", ..] ? args[1..] : args;
        var port = DefaultPort;
        if (rest is [.. var before, "--port", var number])
        {
            if (!int.TryParse(number, out port) || port is < 0 or > 65535)
            {
                Console.Error.WriteLine($"--port takes a port number, not \"{number}\".");
                return 1;
            }

            rest = before;
        }

        if (rest.Length > 1 || rest is [var first] && first.StartsWith('-'))
        {
            Console.Error.WriteLine("Usage: jaw-app templates | jaw-app new <template> <folder> | jaw-app [run] [folder] [--port N]");
            return 1;
        }

        var appFolder = rest is [var given] ? given : ".";
        if (!Directory.Exists(appFolder))
        {
            Console.Error.WriteLine($"There's no folder {appFolder}. Make an app with: jaw-app new <template> {appFolder}");
            return 1;
        }

        Templates.WriteEditorHelp(appFolder);
        using var app = Build(appFolder, port);
        app.Run();
        return 0;
    }

    /// <summary>The studio for one app folder: the bench page, served on 127.0.0.1 only.</summary>
    public static WebApplication Build(string folder, int port)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            // The tool's own folder, not the one it's started in: that's the app's.
            ApplicationName = typeof(Program).Assembly.GetName().Name,
            ContentRootPath = AppContext.BaseDirectory,
        });
        builder.WebHost.UseStaticWebAssets();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port));
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        builder.Services.AddRazorComponents().AddInteractiveServerComponents();
        builder.Services.AddSingleton(_ => new Workbench(folder));
        builder.Services.AddSingleton(services =>
        {
            var watch = new FolderWatch(services.GetRequiredService<Workbench>());
            watch.Start();
            return watch;
        });

        var app = builder.Build();
        app.UseAntiforgery();
        app.MapStaticAssets();
        app.MapRazorComponents<App>().AddInteractiveServerRenderMode();
        return app;
    }
}
