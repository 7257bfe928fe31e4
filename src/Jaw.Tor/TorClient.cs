using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Jaw.Tor;

/// <summary>
/// The application's view of Tor: one tor process, started the first
/// time the SOCKS proxy is asked for and shared by every caller after
/// that. When no tor binary can be found, the proxy is marked
/// unavailable instead.
/// </summary>
public sealed class TorClient : ITorProxy, IDisposable
{
    private readonly TorRunner _runner;
    private readonly Lock _lock = new();
    private readonly CancellationTokenSource _stop = new();
    private string? _appDirectory;
    private string? _torPath;
    private bool _started;
    private bool _stopped;

    public TorClient(string torDirectory, string appDirectory, ILogger? logger = null, string? torPath = null)
    {
        _appDirectory = appDirectory;
        _torPath = torPath;
        _runner = new TorRunner(torDirectory, TimeSpan.FromMinutes(2), logger ?? NullLogger.Instance);
    }

    public Task<Uri> GetSocksProxyAsync(CancellationToken cancellationToken)
    {
        StartOnce();

        return _runner.GetSocksProxyAsync(cancellationToken);
    }

    private void StartOnce()
    {
        CancellationToken stop;

        lock (_lock)
        {
            // A client that has been disposed never starts tor, even if the proxy is asked for
            // afterwards.
            if (_started || _stopped)
                return;

            _started = true;
            // The token is taken inside the lock so a start and a dispose racing each other agree
            // on one state.
            stop = _stop.Token;
        }

        // Finding the binary may copy files, so it runs outside the lock; the started flag already
        // keeps it to one caller.
        var tor = TorBinary.Find(_torPath, _appDirectory!,
            Path.Combine(_runner.TorDirectory, "bin"));

        if (tor is null)
        {
            // Callers waiting on the proxy get this reason instead of waiting for the two-minute
            // timeout.
            _runner.MarkUnavailable("Tor isn't included in this copy of Jaw.");

            return;
        }

        // Tor runs for as long as the node does, and is stopped only by way
        // of cancellation; the process outlives any single request.
        _ = Task.Run(() => _runner.RunAsync(tor.Value.Path, null, null, stop), CancellationToken.None);
    }

    /// <summary>Stops tor.</summary>
    public void Dispose()
    {
        lock (_lock)
        {
            if (_stopped)
                return;

            _stopped = true;
        }

        // Marking unavailable before cancelling means waiting callers see the stop reason rather
        // than a cancellation from the running tor.
        _runner.MarkUnavailable("Tor was stopped.");

        _stop.Cancel();
    }
}
