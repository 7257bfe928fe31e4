namespace Jaw.Tor;

/// <summary>Where connections that go through tor find its SOCKS proxy.</summary>
public interface ITorProxy
{
    /// <summary>
    /// The SOCKS5 proxy, once tor is ready; fails with <see cref="TorUnavailableException"/>
    /// when tor can't be had.
    /// </summary>
    Task<Uri> GetSocksProxyAsync(CancellationToken cancellationToken);
}
