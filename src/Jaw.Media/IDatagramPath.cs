/*
 * Abstracts a disposable datagram transport that sends spans to a given endpoint and
 * asynchronously receives into caller buffers.
 */
using System.Net;

namespace Jaw.Media;

public interface IDatagramPath : IAsyncDisposable
{
    IPEndPoint? FixedRemote { get; }

    bool Slow { get; }

    void Send(ReadOnlySpan<byte> datagram, IPEndPoint destination);

    ValueTask<(int Length, IPEndPoint Remote)> ReceiveAsync(Memory<byte> buffer, CancellationToken cancellationToken);
}
