namespace Jaw.Client.UI.Network;

/// <summary>
/// The host's Tor: a SOCKS proxy that is started on first use. Disposing it ends the Tor process.
/// </summary>
public interface ITorTransport : IDisposable
{
    Task<Uri> GetProxyAsync(CancellationToken cancellationToken);
}
