/*
 * Runs a CallConnection against the test Host over two datagram paths, a loopback UDP socket and a
 * WebSocket pair. Each run checks the offer's shape, the ICE and DTLS-SRTP setup, and Opus
 * payloads going each way. A second theory spoils the host's answer in two ways and expects the
 * connect to fail with an IOException.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using Jaw.Media;

namespace Jaw.Tests.Media;

public sealed class CallConnectionTests
{
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task CallOffersConnectsAndCarriesOpusBothWays(bool webSocket)
    {
        // In the UDP case the host gets its own bound socket, and the answer names its port; in
        // the WebSocket case the two ends of one loopback TCP connection are joined.
        var (clientPath, hostPath) = webSocket ? await WebSocketPairAsync() : (new UdpDatagramPath(), new HostUdp());
        await using var host = new Host(hostPath);
        await using var call = new CallConnection(clientPath);

        var offer = call.Offer();
        // Splitting on the section marker gives one more piece than there are sections, so an
        // offer with three audio sections splits into four pieces.
        Assert.Equal(CallConnection.Slots, offer.Split("m=audio").Length - 1);
        Assert.Equal(webSocket, offer.Contains(CallConnection.WebSocketOfferLine + "\r\n"));

        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        await call.ConnectAsync(host.Answer(offer), timeout.Token);
        // Host.Send needs the host's SRTP keys, so the test also waits for the host's side of the
        // handshake, not just the client's.
        await host.Keyed.Task.WaitAsync(timeout.Token);

        Assert.True(call.Connected);
        call.Send("opus up"u8, marker: true);
        Assert.Equal("opus up", Encoding.UTF8.GetString(await host.Heard.Task.WaitAsync(timeout.Token)));
        host.Send("opus down"u8);
        var down = await call.Received.ReadAsync(timeout.Token);
        Assert.Equal(Host.Ssrc, down.Ssrc);
        Assert.Equal("opus down", Encoding.UTF8.GetString(down.Payload));
    }

    [Theory]
    [InlineData("ice-pwd")]        // an answer without its connection details
    [InlineData("fingerprint")]    // a host whose certificate isn't the one its answer names
    public async Task RefusesABadAnswer(string fault)
    {
        await using var host = new Host(new HostUdp());
        await using var call = new CallConnection();
        var answer = host.Answer(call.Offer());
        answer = fault == "ice-pwd"
            ? answer.Replace("a=ice-pwd:", "a=x-pwd:")
            : answer.Replace(DtlsIdentity.Format(host.Identity.Fingerprint), DtlsIdentity.Format(new byte[32]));

        var refused = await Assert.ThrowsAnyAsync<IOException>(() => call.ConnectAsync(answer));

        // Only the answer with the renamed password line carries this message; the wrong
        // fingerprint must fail with some other message.
        Assert.Equal(fault == "ice-pwd", refused.Message == "The host's answer is missing its connection details.");
    }

    private static async Task<(IDatagramPath Client, IDatagramPath Host)> WebSocketPairAsync()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        var server = await listener.AcceptTcpClientAsync();
        return (new WebSocketDatagramPath(WebSocket.CreateFromStream(client.GetStream(), false, null, TimeSpan.Zero)),
                new WebSocketDatagramPath(WebSocket.CreateFromStream(server.GetStream(), true, null, TimeSpan.Zero)));
    }
}
