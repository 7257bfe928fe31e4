using System.Diagnostics;
using System.Net.Sockets;
using Xunit.Abstractions;

namespace Jaw.Tests.ClientHost;

// The client's screens through the stand-in host (stubs/ClientHost, started as the README starts it) in headless
// Chromium, as a new user meets them. Once the node (002) has its own Program, the test starts it too, as a
// process on 127.0.0.1 with a data folder of its own, and the account goes on to make it its home node and claim a
// @handle. JAW_SCREENSHOTS names a folder for a screenshot of each step.
public sealed class OnboardingTests(ITestOutputHelper output) : IAsyncLifetime
{
    private const string Passphrase = "correct horse battery";
    // tests/Jaw.Tests/bin/<configuration>/net10.0/
    private static readonly string Output = AppContext.BaseDirectory;
    private static readonly string Repository = Path.GetFullPath(Path.Combine(Output, "../../../../.."));
    private static readonly string Configuration = new DirectoryInfo(Output).Parent!.Name;
    private readonly string _root = Directory.CreateTempSubdirectory("jaw-host-").FullName;
    private readonly List<Process> _started = [];

    public Task InitializeAsync() => Task.CompletedTask;

    // IAsyncLifetime's, which xunit calls (it doesn't call IAsyncDisposable's): the programs end with the test.
    public async Task DisposeAsync()
    {
        foreach (var process in _started)
        {
            process.Kill(entireProcessTree: true);
            await process.WaitForExitAsync();
            process.Dispose();
        }
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task ANewUserCreatesAnAccountLocksUnlocksAndRestoresItFromTheWords()
    {
        Uri? node = typeof(Jaw.Server.Peers.LocalNode).Assembly.EntryPoint is null ? null : await StartNodeAsync();
        var host = await StartAsync("stubs/ClientHost/bin/{0}/net10.0/ClientHost.dll", "/",
            ["--data", Path.Combine(_root, "client"), .. node is null ? Array.Empty<string>() : ["--node", node.ToString()]]);
        await using var browser = await HeadlessChromium.OpenAsync(Path.Combine(_root, "profile"), host);

        await browser.WaitForTextAsync("New account");
        await ShotAsync(browser, "1-new-account");
        await browser.TypeAsync("Display name", "Ana");
        await browser.TypeAsync("Passphrase", Passphrase);
        await browser.TypeAsync("Repeat passphrase", Passphrase);
        await browser.ClickAsync("Create account");
        await browser.WaitForTextAsync("Write down your recovery phrase");
        await ShotAsync(browser, "2-recovery-phrase");
        var words = (await browser.RunAsync("[...document.querySelectorAll('.recovery-phrase li')].map(li => li.textContent)"))
            .EnumerateArray().Select(word => word.GetString()!).ToArray();
        Assert.Equal(24, words.Length);
        await browser.ClickAsync("I've saved my recovery phrase");
        // The home node: this machine's own, by its address, directly rather than through Tor.
        await browser.WaitForTextAsync("Connect through Tor?");
        await browser.ClickAsync("Connect directly");
        await browser.WaitForTextAsync("Connect to a node by address");
        await ShotAsync(browser, "3-choose-a-node");
        if (node is not null)
            await MakeHomeAndClaimAsync(browser, node);

        await LockAsync(browser, node is not null);
        await browser.TypeAsync("Passphrase", "not the passphrase");
        await browser.ClickAsync("Unlock");
        await browser.WaitForTextAsync("That passphrase didn't unlock this account.");
        await ShotAsync(browser, "4-wrong-passphrase");
        await browser.TypeAsync("Passphrase", Passphrase);
        await browser.ClickAsync("Unlock");
        await WaitForHomeAsync(browser, node is not null);

        // Forgotten passphrase: the 24 words bring the account back under a new one.
        await LockAsync(browser, node is not null);
        await browser.ClickAsync("Forgot your passphrase?");
        await browser.WaitForTextAsync("Restore from recovery phrase");
        await browser.TypeAsync("Recovery phrase", string.Join(' ', words));
        await browser.TypeAsync("Display name", "Ana");
        await browser.TypeAsync("New passphrase for this device", "a new passphrase");
        await browser.ClickAsync("Restore account");
        // The restored account is a new device, whose key opens no home node remembered by the old one: choose it again.
        if (node is not null)
            await MakeHomeAsync(browser, node);
        await WaitForHomeAsync(browser, node is not null);
        await ShotAsync(browser, "5-restored");
    }

    /// <summary>Connects to the node, trusts it (no other node knows it), makes it home and claims @ana.</summary>
    private static async Task MakeHomeAndClaimAsync(HeadlessChromium browser, Uri node)
    {
        await MakeHomeAsync(browser, node);
        await browser.WaitForTextAsync("Choose your @handle");
        await browser.TypeAsync("Handle", "ana");
        // Claim is enabled once the node has said the handle is free.
        await browser.WaitForTextAsync("@ana is available");
        await browser.ClickAsync("Claim");
        await WaitForHomeAsync(browser, inShell: true);
        await ShotAsync(browser, "3-shell");
    }

    /// <summary>Connects to the node directly and makes it home, trusting it (no other node knows it).</summary>
    private static async Task MakeHomeAsync(HeadlessChromium browser, Uri node)
    {
        // Now and then, under load, the page doesn't send a click made as the question appears: the question stays
        // and is answered again.
        while (await browser.WaitForTextAsync("Connect through Tor?", "Connect to a node by address") == "Connect through Tor?")
        {
            await browser.ClickAsync("Connect directly");
            await browser.RunAsync("""
                new Promise(done => { const start = Date.now(); (function check() {
                  if (!document.body.innerText.includes('Connect through Tor?') || Date.now() - start > 3000) done(true);
                  else setTimeout(check, 100); })(); })
                """);
        }
        await browser.TypeAsync("chat.example.org or localhost:5070", node.Authority);
        await browser.ClickAsync("Connect");
        if (await browser.WaitForTextAsync("I trust this node", "Make this my home node") == "I trust this node")
            await browser.ClickAsync("I trust this node");
        if (await browser.WaitForTextAsync("Make this my home node", "Choose your @handle", "Direct messages") == "Make this my home node")
            await browser.ClickAsync("Make this my home node");
    }

    /// <summary>Waits for the unlocked account: the shell, or the node screen before there is one.</summary>
    private static Task WaitForHomeAsync(HeadlessChromium browser, bool inShell) => inShell
        ? browser.WaitForAsync("!!document.querySelector('.rail-item[title^=\"Settings\"]')", "the shell")
        : browser.WaitForTextAsync("Choose your home node");

    /// <summary>Locks the account: from the settings in the shell, or on the node screen before there is one.</summary>
    private static async Task LockAsync(HeadlessChromium browser, bool inShell)
    {
        if (inShell)
        {
            await browser.RunAsync("document.querySelector('.rail-item[title^=\"Settings\"]').click()");
            await browser.WaitForTextAsync("Security");
            await browser.ClickAsync("Security");
            await browser.WaitForTextAsync("Lock Jaw");
            await browser.ClickAsync("Lock Jaw");
        }
        else
        {
            await browser.WaitForTextAsync("Lock and sign out");
            await browser.ClickAsync("Lock and sign out");
        }
        await browser.WaitForTextAsync("Welcome back");
    }

    /// <summary>The node from its own Program, on 127.0.0.1 with a data folder of its own; its client endpoint.</summary>
    private async Task<Uri> StartNodeAsync()
    {
        var node = await StartAsync("src/Jaw.Server/bin/{0}/net10.0/Jaw.Server.dll", "/api/node",
            ["--Jaw:DataDirectory", Path.Combine(_root, "node")], urls: true);
        return new UriBuilder(node) { Scheme = "ws", Path = "/ws/client" }.Uri;
    }

    /// <summary>Starts a program of this repository's build on a free port of 127.0.0.1 and waits until the path answers.</summary>
    private async Task<Uri> StartAsync(string program, string path, string[] arguments, bool urls = false)
    {
        int port;
        using (var listener = new TcpListener(System.Net.IPAddress.Loopback, 0))
        {
            listener.Start();
            port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        }
        var address = new Uri($"http://127.0.0.1:{port}/");
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(Repository, string.Format(program, Configuration)));
        foreach (var argument in arguments.Concat(urls ? ["--urls", address.ToString()] : ["--port", port.ToString()]))
            start.ArgumentList.Add(argument);
        var process = Process.Start(start)!;
        _started.Add(process);
        process.OutputDataReceived += (_, e) => Log(e.Data);
        process.ErrorDataReceived += (_, e) => Log(e.Data);
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        for (var deadline = DateTime.UtcNow.AddSeconds(60); DateTime.UtcNow < deadline; await Task.Delay(200))
        {
            Assert.False(process.HasExited, $"{program} ended with {(process.HasExited ? process.ExitCode : 0)}.");
            try
            {
                if ((await http.GetAsync(new Uri(address, path))).IsSuccessStatusCode) return address;
            }
            catch (HttpRequestException)
            {
            }
        }
        throw new TimeoutException($"{program} didn't answer on {address}.");
    }

    /// <summary>What the programs print goes with the test's result.</summary>
    private void Log(string? line)
    {
        try { if (line is not null) output.WriteLine(line); }
        catch (InvalidOperationException) { }
    }

    private static async Task ShotAsync(HeadlessChromium browser, string name)
    {
        if (Environment.GetEnvironmentVariable("JAW_SCREENSHOTS") is { Length: > 0 } folder)
            await browser.ScreenshotAsync(Path.Combine(Directory.CreateDirectory(folder).FullName, name + ".png"));
    }
}
