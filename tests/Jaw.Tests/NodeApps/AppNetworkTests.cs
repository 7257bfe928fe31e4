/*
 * Tests AppNetwork, which carries an app's http requests. One test routes a request for a listed
 * host to a TLS server on loopback. It checks both the screen the app builds from the reply and
 * the request line and Host header the server received. The theory checks the message for each
 * kind of request the network refuses.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Jaw.Core.NodeApps;
using Jaw.NodeApps;

namespace Jaw.Tests.NodeApps;

public sealed class AppNetworkTests
{
    [Fact]
    public async Task AnAppReachesAListedHost()
    {
        // A https server on this machine stands in for api.example.com: the transport connects
        // there whatever the name, and takes its self-signed certificate.
        using var key = ECDsa.Create();
        // The certificate is valid from a day before now to a day after, so small clock
        // differences don't matter.
        using var certificate = new CertificateRequest("CN=api.example.com", key, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The server starts before the app runs, so it is already waiting when the request
        // arrives.
        var served = ServeOnceAsync(listener, certificate, """{"n":5}""");
        using var network = new AppNetwork(["api.example.com"], null, _ => new SocketsHttpHandler
        {
            ConnectCallback = async (_, ct) =>
            {
                var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
                // Every connection goes to the listener, whatever host the request named.
                await socket.ConnectAsync(listener.LocalEndpoint, ct);
                return new NetworkStream(socket, ownsSocket: true);
            },
            SslOptions = { RemoteCertificateValidationCallback = delegate { return true; } },
        });
        using var runtime = new NodeAppRuntime();

        var run = await runtime.RunAsync(AppManifest.Parse("""{ "name": "Count", "network": ["api.example.com"] }"""),
            """async function onOpen() { const r = await http.getJson("https://api.example.com/count"); return { title: "count " + r.n }; }""",
            "s1", SessionMode.Individual, "{}", null, new NoStorage(), CancellationToken.None, network: network);

        // The server's body gives n = 5, so the screen reads "count 5" and there is no error.
        Assert.Equal(("count 5", null), (run.Screen?.Title, run.Error));
        // The request line and Host header show that the app's URL arrived unchanged.
        Assert.Equal(["GET /count HTTP/1.1", "Host: api.example.com"], (await served).Take(2));
    }

    [Theory]
    [InlineData("api.example.com", "http://api.example.com/", "Apps may only make https requests, not \"http://api.example.com/\".")]
    [InlineData("any", "https://127.0.0.1/", "Apps reach hosts by name, not by IP address.")]
    [InlineData("api.example.com", "https://other.example.com/", "This app's manifest doesn't list other.example.com under \"network\".")]
    [InlineData("localhost", "https://localhost/", "localhost has no public address.")]
    [InlineData("any", "https://jaw.onion/", "jaw.onion can only be reached through Tor, which this app doesn't have here.")]
    public async Task RefusesARequestItMayNotMake(string hosts, string url, string error)
    {
        // The list of hosts is split on commas, and each row here names a single entry.
        using var network = new AppNetwork(hosts.Split(','));

        var refused = await Assert.ThrowsAsync<AppNetworkException>(
            () => network.SendAsync("GET", url, null, [], CancellationToken.None));

        Assert.Equal(error, refused.Message);
    }

    private static async Task<string[]> ServeOnceAsync(TcpListener listener, X509Certificate2 certificate, string body)
    {
        using var client = await listener.AcceptTcpClientAsync();
        await using var tls = new SslStream(client.GetStream());
        await tls.AuthenticateAsServerAsync(certificate);
        using var reader = new StreamReader(tls, leaveOpen: true);
        var head = new List<string>();
        // Header lines are read up to the blank line that ends them; a GET here sends no body.
        while (await reader.ReadLineAsync() is { Length: > 0 } line)
            head.Add(line);
        // Content-Length uses the string's length, which equals its byte count for this ASCII
        // body, and the connection closes after it.
        await tls.WriteAsync(Encoding.UTF8.GetBytes(
            $"HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n{body}"));
        return [.. head];
    }

    private sealed class NoStorage : IAppStorage
    {
        public string? Read(string key) => null;
        /// <summary>
        /// Nothing is stored and no write succeeds.
        /// </summary>
        public bool Write(string key, string? value) => false;
    }
}
