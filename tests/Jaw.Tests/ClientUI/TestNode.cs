using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using Jaw.Core.Crypto;
using Jaw.Core.Protocol;
using Jaw.Core.Records;

namespace Jaw.Tests.ClientUI;

/// <summary>
/// A node stand-in on 127.0.0.1 for client tests: it runs the node's half of the client
/// connection flow with Core's ClientHandshake, then answers each request frame through
/// <see cref="Answer"/> (null: no answer) and can push frames.
/// </summary>
sealed class TestNode : IAsyncDisposable
{
    readonly HttpListener _listener = new();
    readonly CancellationTokenSource _stop = new();
    WebSocket? _socket;
    readonly SemaphoreSlim _send = new(1, 1);

    public TestNode(SigningKeyPair? key = null, int? port = null)
    {
        Key = key ?? SigningKeyPair.Generate();
        Port = port ?? FreePort();
        Endpoint = new Uri($"ws://127.0.0.1:{Port}/ws/client");
        Record = NodeRecord.Create(Key, [Endpoint.ToString()], 1, DateTimeOffset.UtcNow);
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/ws/client/");
        _listener.Start();
        _ = RunAsync();
    }

    public SigningKeyPair Key { get; }
    public int Port { get; }
    public NodeRecord Record { get; }
    public Uri Endpoint { get; }
    /// <summary>The key a device proved, or null for an anonymous one.</summary>
    public PublicKey? ProvenDevice { get; private set; }
    /// <summary>Signs the finish with this key instead of the node's own (a node that can't prove itself).</summary>
    public SigningKeyPair? SignFinishWith { get; init; }
    public string[] Features { get; set; } = [NodeFeatures.Files, NodeFeatures.Rooms];
    public Func<Frame, Frame?> Answer { get; set; } = _ => Status(ClientStatus.Ok, "");
    public List<Frame> Requests { get; } = [];
    public TaskCompletionSource Authenticated { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public static Frame Status(ClientStatus status, string message) =>
        new(FrameType.Response, 0, ClientMessages.Encode(new ClientMessages.Response(status, message)));

    public Task PushAsync(Frame frame) => SendAsync(frame);

    async Task RunAsync()
    {
        // One connection at a time, each served to its end.
        while (!_stop.IsCancellationRequested)
        {
            try { _socket = (await (await _listener.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket; }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
            await ServeAsync();
        }
    }

    async Task ServeAsync()
    {
        try
        {
            var hello = await ReceiveAsync();
            await SendAsync(new Frame(FrameType.ClientHello, 0, Record.Encode()));
            await SendAsync(new Frame(FrameType.ClientAuth, 0,
                ClientHandshake.CreateNodeFinish(SignFinishWith ?? Key, Record.Encode(), hello!.Body)));
            await SendAsync(new Frame(FrameType.DeviceAuthHello, 0, DeviceAuthHello.Current.Encode()));
            var finish = DeviceAuthFinish.Decode((await ReceiveAsync())!.Body);
            if (!finish.IsAnonymous && !finish.Verify(Key.PublicKey, ClientHandshake.ReadClientHello(hello.Body).Nonce))
                return;
            ProvenDevice = finish.Device;
            Authenticated.TrySetResult();
            while (await ReceiveAsync() is { } request)
            {
                Frame? answer = request.Type == FrameType.GetFeatures
                    ? new Frame(FrameType.Features, 0, FeatureMessages.Encode(Features))
                    : Answer(request);
                lock (Requests) Requests.Add(request);
                if (answer is not null) await SendAsync(answer with { RequestId = request.RequestId });
            }
        }
        catch (Exception ex) when (ex is WebSocketException or HttpListenerException or ObjectDisposedException
            or OperationCanceledException or FormatException) { }
    }

    async Task SendAsync(Frame frame)
    {
        await _send.WaitAsync();
        try { await _socket!.SendAsync(frame.Encode(), WebSocketMessageType.Binary, true, _stop.Token); }
        finally { _send.Release(); }
    }

    async Task<Frame?> ReceiveAsync()
    {
        var buffer = new byte[1 << 20];
        var length = 0;
        WebSocketReceiveResult result;
        do
        {
            result = await _socket!.ReceiveAsync(new ArraySegment<byte>(buffer, length, buffer.Length - length), _stop.Token);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            length += result.Count;
        }
        while (!result.EndOfMessage);
        return Frame.Decode(buffer.AsMemory(0, length));
    }

    static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    public async ValueTask DisposeAsync()
    {
        await _stop.CancelAsync();
        _socket?.Dispose();
        _listener.Close();
    }
}
