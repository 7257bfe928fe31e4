using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace Jaw.Tor;

/// <summary>
/// One tor process: writes the torrc that <see cref="TorConfigFile"/> builds, starts tor with
/// it and hands out its SOCKS proxy once tor has bootstrapped. When tor can't be had, every
/// caller is told why instead.
/// </summary>
public sealed partial class TorRunner
{
    private static readonly TimeSpan OnionPoll = TimeSpan.FromMilliseconds(250);

    private readonly TimeSpan _startTimeout;
    private readonly ILogger _logger;
    private readonly TaskCompletionSource<Uri> _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private string? _unavailable;

    public TorRunner(string torDirectory, TimeSpan startTimeout, ILogger logger)
    {
        ArgumentException.ThrowIfNullOrEmpty(torDirectory);

        TorDirectory = torDirectory;
        _startTimeout = startTimeout;
        _logger = logger;
    }

    /// <summary>Where tor's data, onion keys and torrc are kept.</summary>
    public string TorDirectory { get; }

    /// <summary>
    /// The SOCKS proxy once tor has bootstrapped, waited for at most the start timeout. Once tor
    /// is unavailable the reason comes back at once, even after it had been ready.
    /// </summary>
    public async Task<Uri> GetSocksProxyAsync(CancellationToken cancellationToken)
    {
        if (Volatile.Read(ref _unavailable) is { } reason)
            throw new TorUnavailableException(reason);

        try
        {
            return await _ready.Task.WaitAsync(_startTimeout, cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            throw new TorUnavailableException(string.Create(CultureInfo.InvariantCulture,
                $"Tor wasn't ready within {_startTimeout.TotalSeconds:0} seconds."));
        }
    }

    /// <summary>Tor can't be used: the first reason is the one every waiting and later caller gets.</summary>
    public void MarkUnavailable(string reason)
    {
        if (Interlocked.CompareExchange(ref _unavailable, reason, null) is null)
        {
            _ready.TrySetException(new TorUnavailableException(reason));
            LogUnavailable(reason);
        }
    }

    /// <summary>
    /// Runs tor until <paramref name="cancellationToken"/> stops it. Tor exiting, or not
    /// bootstrapping within the start timeout, marks it unavailable and ends the run. With a
    /// <paramref name="localPort"/> tor also publishes an onion service forwarding to it, whose
    /// host goes to <paramref name="onOnionHost"/>.
    /// </summary>
    public async Task RunAsync(string torPath, int? localPort, Action<string>? onOnionHost, CancellationToken cancellationToken)
    {
        var data = Path.Combine(TorDirectory, "data");
        var onion = localPort is null ? null : Path.Combine(TorDirectory, "onion");

        var torrc = Path.Combine(TorDirectory, "torrc");
        var port = FreeLoopbackPort();
        var proxy = new Uri(string.Create(CultureInfo.InvariantCulture, $"socks5://127.0.0.1:{port}"));
        // The last warning or error tor printed, which is what says why it failed.
        string? problem = null;

        void OnLine(string? line)
        {
            if (line is null)
                return;

            LogOutput(line);

            // "[err] Reading config failed--see warnings above." says less than the warning before it.
            if ((line.Contains("[warn] ", StringComparison.Ordinal) || line.Contains("[err] ", StringComparison.Ordinal))
                && !line.EndsWith("see warnings above.", StringComparison.Ordinal))
                Volatile.Write(ref problem, line[(line.IndexOf("] ", StringComparison.Ordinal) + 2)..]);

            if (line.Contains("Bootstrapped 100%", StringComparison.Ordinal) && _ready.TrySetResult(proxy))
                LogReady(proxy);
        }

        using var tor = new Process
        {
            StartInfo = new ProcessStartInfo(torPath)
            {
                ArgumentList = { "-f", torrc },
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            },
        };

        tor.OutputDataReceived += (_, e) => OnLine(e.Data);
        tor.ErrorDataReceived += (_, e) => OnLine(e.Data);

        try
        {
            // Tor refuses a hidden service directory that others can read.
            CreatePrivate(data);
            if (onion is not null)
                CreatePrivate(onion);

            await File.WriteAllTextAsync(torrc,
                TorConfigFile.Build(data, port, Environment.ProcessId, onion, localPort ?? 0), cancellationToken).ConfigureAwait(false);

            tor.Start();
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or IOException or UnauthorizedAccessException)
        {
            MarkUnavailable("Tor couldn't be started: " + exception.Message);

            return;
        }

        LogStarted(torPath, tor.Id, port);
        tor.BeginOutputReadLine();
        tor.BeginErrorReadLine();

        var exited = tor.WaitForExitAsync(CancellationToken.None);
        using var running = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        if (onion is not null)
            _ = WatchOnionAsync(Path.Combine(onion, "hostname"), onOnionHost, running.Token);

        try
        {
            var first = await Task.WhenAny(exited, _ready.Task, Task.Delay(_startTimeout, cancellationToken)).ConfigureAwait(false);

            cancellationToken.ThrowIfCancellationRequested();

            // Marked unavailable from outside, or still not bootstrapped: either way this tor is done.
            if (first != exited && !_ready.Task.IsCompletedSuccessfully)
            {
                MarkUnavailable(string.Create(CultureInfo.InvariantCulture,
                    $"Tor didn't finish bootstrapping within {_startTimeout.TotalSeconds:0} seconds{(Volatile.Read(ref problem) is { } stuck ? " (" + stuck + ")" : "")}."));

                return;
            }

            await exited.WaitAsync(cancellationToken).ConfigureAwait(false);

            MarkUnavailable(string.Create(CultureInfo.InvariantCulture,
                $"Tor stopped with exit code {tor.ExitCode}{(Volatile.Read(ref problem) is { } why ? ": " + why : ".")}"));
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            MarkUnavailable("Tor was stopped.");

            throw;
        }
        finally
        {
            await running.CancelAsync().ConfigureAwait(false);

            if (!tor.HasExited)
                tor.Kill(entireProcessTree: true);

            await exited.ConfigureAwait(false);
        }
    }

    private static async Task WatchOnionAsync(string hostnameFile, Action<string>? onOnionHost, CancellationToken cancellationToken)
    {
        try
        {
            // Tor writes the hostname once it has the service's keys, before it has bootstrapped.
            while (true)
            {
                try
                {
                    var host = (await File.ReadAllTextAsync(hostnameFile, cancellationToken).ConfigureAwait(false)).Trim();

                    if (host.Length > 0)
                    {
                        onOnionHost?.Invoke(host);

                        return;
                    }
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    // Not written yet.
                }

                await Task.Delay(OnionPoll, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Tor stopped first.
        }
    }

    private static void CreatePrivate(string directory)
    {
        if (OperatingSystem.IsWindows())
            Directory.CreateDirectory(directory);
        else
            Directory.CreateDirectory(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    private static int FreeLoopbackPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);

        listener.Start();

        try
        {
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }
        finally
        {
            listener.Stop();
        }
    }

    #region Log lines

    [LoggerMessage(Level = LogLevel.Information, Message = "Started tor {Path} (process {ProcessId}), SOCKS port {Port}")]
    private partial void LogStarted(string path, int processId, int port);

    [LoggerMessage(Level = LogLevel.Information, Message = "Tor has bootstrapped; SOCKS proxy {Proxy}")]
    private partial void LogReady(Uri proxy);

    [LoggerMessage(Level = LogLevel.Debug, Message = "tor: {Line}")]
    private partial void LogOutput(string line);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Tor is unavailable: {Reason}")]
    private partial void LogUnavailable(string reason);

    #endregion
}
