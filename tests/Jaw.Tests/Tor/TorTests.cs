using System.Diagnostics;
using Jaw.Tor;
using Microsoft.Extensions.Logging.Abstractions;

namespace Jaw.Tests.Tor;

// A fake tor is a shell script that reads the torrc it is handed ($2); the real one is Debian's
// /usr/sbin/tor with DisableNetwork added, so no test reaches past this machine.
[System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
public sealed class TorTests : IDisposable
{
    /// <summary>
    /// exec replaces the shell with sleep under the same process id, so the pid written to the file
    /// is the process the client later has to stop.
    /// </summary>
    internal const string FakeTor = """
        #!/bin/sh
        dir=$(dirname "$2")
        echo $$ > "$dir/pid"
        echo "Jan 01 00:00:00.000 [notice] Bootstrapped 100% (done): Done"
        exec sleep 60
        """;

    private readonly string _root = Directory.CreateTempSubdirectory("jaw-tor-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private string Script(string name, string text, bool executable = true)
    {
        var path = Path.Combine(_root, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text.ReplaceLineEndings("\n") + "\n");
        // These bits are UserRead|UserWrite|UserExecute, or only read and write; the
        // non-executable form lets a test check that the bundled copy gets its execute bit, or
        // that start-up fails.
        File.SetUnixFileMode(path, executable ? (UnixFileMode)0b111_000_000 : (UnixFileMode)0b110_000_000);
        return path;
    }

    [Fact]
    public void FindsConfiguredThenBundledThenPath()
    {
        var configured = Script("mine/tor", FakeTor);
        var bundled = Script($"app/tor/{TorBinary.Platform()}/tor", FakeTor, executable: false);
        var onPath = Script("path/tor", FakeTor);

        // Find returns the path with a label for where it came from, and checks sources in the
        // order configured path, bundle under the app directory, then PATH.
        Assert.Equal((configured, "Jaw:Tor:Path"), TorBinary.Find(configured, Path.Combine(_root, "app"), _root));
        // A configured path that is missing is final, though a bundle is there.
        Assert.Null(TorBinary.Find(Path.Combine(_root, "missing"), Path.Combine(_root, "app"), _root));
        Assert.Equal((bundled, "bundled"), TorBinary.Find(null, Path.Combine(_root, "app"), _root));
        // The bundle was written without the execute bit, so finding it must also have made it
        // executable.
        Assert.NotEqual(0, (int)(File.GetUnixFileMode(bundled) & UnixFileMode.UserExecute));

        var path = Environment.GetEnvironmentVariable("PATH");
        // PATH is process-wide, so it is prepended to here and restored in finally to keep other
        // tests from seeing the extra directory.
        Environment.SetEnvironmentVariable("PATH", Path.GetDirectoryName(onPath) + Path.PathSeparator + path);
        try
        {
            // Passing _root as the app directory leaves no tor/<platform>/tor beneath it, so only
            // the PATH entry can match.
            Assert.Equal((onPath, "PATH"), TorBinary.Find(null, _root, _root));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [Fact]
    public async Task StartsTorGivesItsSocksProxyAndStopsIt()
    {
        var torDirectory = Path.Combine(_root, "tor");
        var client = new TorClient(torDirectory, _root, NullLogger.Instance, Script("bin/tor", FakeTor));

        var proxy = await client.GetSocksProxyAsync(CancellationToken.None);

        Assert.Equal("socks5", proxy.Scheme);
        Assert.Contains($"SocksPort 127.0.0.1:{proxy.Port} IsolateDestAddr", File.ReadAllText(Path.Combine(torDirectory, "torrc")));
        // The process handle is taken before Dispose so the test can still wait for that exact
        // process after the client has killed it.
        using var tor = Process.GetProcessById(int.Parse(File.ReadAllText(Path.Combine(torDirectory, "pid"))));

        client.Dispose();

        Assert.True(tor.WaitForExit(5000));
        // Once disposed, the client does not restart tor and reports it as stopped instead.
        var stopped = await Assert.ThrowsAsync<TorUnavailableException>(() => client.GetSocksProxyAsync(CancellationToken.None));
        Assert.Equal("Tor was stopped.", stopped.Message);
    }

    [Theory]
    [InlineData(null, "Tor isn't included in this copy of Jaw.")]
    [InlineData("echo 'Jan 01 00:00:00.000 [warn] Failed to parse/validate config: Unknown option.'\necho 'Jan 01 00:00:00.000 [err] Reading config failed--see warnings above.'\nexit 1",
        "Tor stopped with exit code 1: Failed to parse/validate config: Unknown option.")]
    [InlineData("not executable", "Tor couldn't be started: ")]
    public async Task SaysWhyTorIsUnavailable(string? script, string reason)
    {
        // A null script means a missing binary; "not executable" becomes a script without the
        // execute bit, so starting it fails at the OS level.
        var torPath = script is null ? Path.Combine(_root, "missing")
            : Script("bin/tor", "#!/bin/sh\n" + script, executable: script != "not executable");
        using var client = new TorClient(Path.Combine(_root, "tor"), _root, torPath: torPath);

        var unavailable = await Assert.ThrowsAsync<TorUnavailableException>(() => client.GetSocksProxyAsync(CancellationToken.None));

        // StartsWith is used because the start-failure message ends with OS error text that
        // varies, and the exit-code message is built from the tor warning without its timestamp
        // and level.
        Assert.StartsWith(reason, unavailable.Message);
    }

    [Fact]
    public async Task RealTorTakesTheTorrcPublishesTheOnionHostAndGivesUpWhenItCannotBootstrap()
    {
        // DisableNetwork 1 is appended after the runner's own arguments, so tor reads the
        // generated torrc but never reaches the network.
        var offline = Script("offline-tor", "#!/bin/sh\nexec /usr/sbin/tor \"$@\" DisableNetwork 1");
        var runner = new TorRunner(Path.Combine(_root, "tor"), TimeSpan.FromSeconds(10), NullLogger.Instance);
        var onion = new TaskCompletionSource<string>();

        // TrySetResult tolerates the host callback firing more than once.
        var run = runner.RunAsync(offline, 8080, host => onion.TrySetResult(host), CancellationToken.None);

        // An onion host is published although bootstrapping never finishes; the pattern is 56
        // lowercase base32 characters followed by .onion.
        Assert.Matches("^[a-z2-7]{56}\\.onion$", await onion.Task.WaitAsync(TimeSpan.FromSeconds(30)));
        var unavailable = await Assert.ThrowsAsync<TorUnavailableException>(() => runner.GetSocksProxyAsync(CancellationToken.None));
        Assert.StartsWith("Tor didn't finish bootstrapping within 10 seconds", unavailable.Message);
        // After giving up, RunAsync must itself finish rather than keep waiting on tor.
        await run.WaitAsync(TimeSpan.FromSeconds(30));
    }
}
