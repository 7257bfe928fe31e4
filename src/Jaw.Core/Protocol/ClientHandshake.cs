using System.Formats.Cbor;
using System.Security.Cryptography;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Records;

namespace Jaw.Core.Protocol;

/// <summary>
/// The handshake between a client device and a node. The client proves it
/// holds its device key on behalf of a user identity; the node proves it
/// holds the key its node record names. Both sides sign the same input,
/// each under its own role.
///
/// jaw/client-handshake/v1.
///
/// Shapes, one body per frame:
///   client → node (hello):
///     array(4)[ array(n)[ints], client user key bytes, client device key
///     bytes, client nonce ]
///   node → client (hello):
///     array(4)[ array(n)[ints], node record bytes, bytes(0), node nonce ]
///   both ways:
///     auth:     array(1)[ signature over the shared signing input ]
/// </summary>
public sealed record ClientHandshakeResult(
    UserId User, PublicKey DeviceKey, NodeRecord Node, int ProtocolVersion);

public sealed class ClientHandshake
{
    public const string Domain = "jaw/client-handshake/v1";
    public const int NonceLength = 32;

    private readonly ClientHandshakeRole _role;
    private readonly SigningKeyPair _ownKey;
    private readonly NodeRecord? _ownNodeRecord;
    private readonly UserId? _user;
    private readonly NodeId? _expectedNode;             // the node the client means to reach
    private readonly IReadOnlyList<int> _versions;
    /// <summary>
    /// A fresh nonce per instance ties each signature to this one exchange, so an object serves a
    /// single handshake.
    /// </summary>
    private readonly byte[] _ownNonce = RandomNumberGenerator.GetBytes(NonceLength);

    /// <summary>
    /// Stage runs 0 (new), 1 (hello sent), 2 (auth sent), 3 (done); -1 marks a failed handshake,
    /// after which every step is refused.
    /// </summary>
    private int _stage;
    private byte[]? _peerNonce;
    private UserId? _peerUser;
    private PublicKey? _peerDeviceKey;
    private NodeRecord? _peerNodeRecord;
    private IReadOnlyList<int>? _peerVersions;
    private int _version;

    private ClientHandshake(ClientHandshakeRole role, SigningKeyPair ownKey,
        NodeRecord? ownNodeRecord, UserId? user, NodeId? expectedNode, IReadOnlyList<int>? versions)
    {
        _role = role;
        _ownKey = ownKey;
        _ownNodeRecord = ownNodeRecord;
        _user = user;
        _expectedNode = expectedNode;
        _versions = versions ?? ProtocolVersion.Supported;
    }

    public static ClientHandshake ForClient(UserId user, SigningKeyPair deviceKey,
        NodeId? expectedNode = null, IReadOnlyList<int>? versions = null)
    {
        ArgumentNullException.ThrowIfNull(user);
        ArgumentNullException.ThrowIfNull(deviceKey);
        return new ClientHandshake(ClientHandshakeRole.Client, deviceKey, null,
            user, expectedNode, versions);
    }

    public static ClientHandshake ForNode(SigningKeyPair nodeKey, NodeRecord nodeRecord,
        IReadOnlyList<int>? versions = null)
    {
        ArgumentNullException.ThrowIfNull(nodeKey);
        ArgumentNullException.ThrowIfNull(nodeRecord);
        // A node may only present its own record; the client later checks the auth against the
        // record's key.
        if (nodeRecord.Id.Key != nodeKey.PublicKey)
            throw new ArgumentException("Node record does not belong to this key.", nameof(nodeRecord));
        return new ClientHandshake(ClientHandshakeRole.Node, nodeKey, nodeRecord, null, null, versions);
    }

    public byte[] CreateHello()
    {
        Expect(0);
        var w = new CborWriter(CborConformanceMode.Canonical);
        w.WriteStartArray(4);
        w.WriteStartArray(_versions.Count);
        foreach (var v in _versions) w.WriteInt32(v);
        w.WriteEndArray();
        if (_role == ClientHandshakeRole.Client)
        {
            w.WriteByteString(_user!.Key.Bytes);
            w.WriteByteString(_ownKey.PublicKey.Bytes);
        }
        else
        {
            w.WriteByteString(_ownNodeRecord!.Encode());
            // The node hello keeps four slots to share one shape with the client's; the third is
            // an empty byte string.
            w.WriteByteString(ReadOnlySpan<byte>.Empty);
        }
        w.WriteByteString(_ownNonce);
        w.WriteEndArray();
        _stage = 1;
        return w.Encode();
    }

    public byte[] ReceiveHello(byte[] body)
    {
        Expect(1);
        int[] versions;
        try
        {
            var r = new CborReader(body, CborConformanceMode.Canonical);
            r.ReadStartArray();
            var n = r.ReadStartArray()
                ?? throw Fail("Indefinite arrays are not allowed.");
            // More than 64 versions is refused before the array is allocated.
            if (n > 64) throw Fail("Too many protocol versions.");
            versions = new int[n];
            for (var i = 0; i < n; i++) versions[i] = r.ReadInt32();
            r.ReadEndArray();
            var a = r.ReadByteString();
            var b = r.ReadByteString();
            _peerNonce = r.ReadByteString();
            r.ReadEndArray();
            _peerVersions = versions;
            if (_role == ClientHandshakeRole.Node)
            {
                _peerUser = new UserId(new PublicKey(a));
                _peerDeviceKey = new PublicKey(b);
            }
            else
            {
                _peerNodeRecord = NodeRecord.Decode(a);
            }
        }
        catch (Exception ex) when (ex is CborContentException or OverflowException
            or InvalidOperationException or FormatException or ArgumentException)
        {
            throw Fail("Malformed hello.");
        }
        // The nonce length is checked after parsing, since a short nonce would weaken the binding
        // of both signatures.
        if (_peerNonce.Length != NonceLength) throw Fail("Bad nonce length.");

        if (_role == ClientHandshakeRole.Client)
        {
            // The record's signature is checked before its key is trusted to verify the node's
            // auth.
            if (!_peerNodeRecord!.VerifySignature()) throw Fail("Node record has an invalid signature.");
            // Only when the caller named a node; otherwise any node with a valid record is
            // accepted.
            if (_expectedNode is not null && _peerNodeRecord.Id != _expectedNode)
            {
                _stage = -1;
                throw new HandshakeException("This is not the node we meant to connect to.")
                {
                    UnexpectedNode = _peerNodeRecord.Id,
                };
            }
        }

        // Both sides pick the highest version they share, e.g. {1,2,3} and {2,3,4} give 3, so each
        // signs the same number without another round trip.
        _version = _versions.Intersect(versions).DefaultIfEmpty(-1).Max();
        if (_version < 0)
        {
            _stage = -1;
            throw new HandshakeException(ProtocolVersion.Mismatch(_versions, versions,
                _role == ClientHandshakeRole.Client))
            {
                IsVersionMismatch = true,
            };
        }

        // The signature covers both offered version lists, the agreed version and both nonces, so a
        // downgraded version list or a replayed auth fails verification.
        var sig = _ownKey.Sign(SigningInput(_role));
        var w = new CborWriter(CborConformanceMode.Canonical);
        w.WriteStartArray(1);
        w.WriteByteString(sig);
        w.WriteEndArray();
        _stage = 2;
        return w.Encode();
    }

    public ClientHandshakeResult ReceiveAuth(byte[] body)
    {
        Expect(2);
        byte[] sig;
        try
        {
            var r = new CborReader(body, CborConformanceMode.Canonical);
            r.ReadStartArray();
            sig = r.ReadByteString();
            r.ReadEndArray();
        }
        catch (Exception ex) when (ex is CborContentException or OverflowException or InvalidOperationException)
        {
            throw Fail("Malformed auth.");
        }

        // Each side verifies the other's role label, so a party's own auth echoed back never
        // passes.
        var signer = _role == ClientHandshakeRole.Client
            ? ClientHandshakeRole.Node : ClientHandshakeRole.Client;
        // The client checks against the key in the node record, the node against the device key
        // the client sent in its hello.
        var signerKey = _role == ClientHandshakeRole.Client
            ? _peerNodeRecord!.Id.Key : _peerDeviceKey!;
        if (!SigningKeyPair.Verify(signerKey, SigningInput(signer), sig))
            throw Fail("The other side failed to prove it holds its key.");

        _stage = 3;
        return _role == ClientHandshakeRole.Client
            ? new ClientHandshakeResult(_user!, _ownKey.PublicKey, _peerNodeRecord!, _version)
            : new ClientHandshakeResult(_peerUser!, _peerDeviceKey!, _ownNodeRecord!, _version);
    }

    /// <summary>
    /// Verifies a complete relayed node authentication — the client and node hellos
    /// exactly as they came from the streams, plus the node's auth — returning the
    /// node record that was proven. Null for anything not in order: lengths, versions,
    /// record, signatures.
    /// </summary>
    public static NodeRecord? VerifyRelayedNodeAuth(byte[] clientHello, byte[] nodeHello, byte[] nodeAuth)
    {
        ArgumentNullException.ThrowIfNull(clientHello);
        ArgumentNullException.ThrowIfNull(nodeHello);
        ArgumentNullException.ThrowIfNull(nodeAuth);
        try
        {
            var (cVersions, user, device, cNonce) = ReadHello(clientHello);
            // The node hello's third slot is ignored, as the live node does not read it either.
            var (nVersions, recordBytes, _, nNonce) = ReadHello(nodeHello);
            var record = NodeRecord.Decode(recordBytes);
            if (cNonce.Length != NonceLength || nNonce.Length != NonceLength
                || !record.VerifySignature()) return null;
            // The version is recomputed from both hellos exactly as each live side does, so the
            // input matches what the node signed.
            var version = cVersions.Intersect(nVersions).DefaultIfEmpty(-1).Max();
            if (version < 0) return null;
            // The auth is parsed only after cheaper checks pass; any parse error ends as null
            // through the catch below.
            var r = new CborReader(nodeAuth, CborConformanceMode.Canonical);
            r.ReadStartArray();
            var sig = r.ReadByteString();
            r.ReadEndArray();
            var input = BuildSigningInput(ClientHandshakeRole.Node, new UserId(new PublicKey(user)),
                new PublicKey(device), record.Id, cNonce, nNonce, version, cVersions, nVersions);
            // Only the node's signature is checked here; the client's auth is not part of a
            // relayed proof.
            return SigningKeyPair.Verify(record.Id.Key, input, sig) ? record : null;
        }
        catch (Exception ex) when (ex is CborContentException or OverflowException
            or InvalidOperationException or FormatException or ArgumentException)
        { return null; }
    }

    // ---- The connection flow between a client and its home node ------------------------------
    //   client -> node  ClientHello:     array(2)[ array(n)[ints], client nonce ]
    //   node -> client  ClientHello:     the node record
    //   node -> client  ClientAuth:      array(2)[ version, signature over the connect input ]
    //   node -> client  DeviceAuthHello: see DeviceAuthHello (always sent; a client with no key to
    //                                    prove answers without waiting for it)
    //   client -> node  ClientAuth:      a DeviceAuthFinish (anonymous: no device, no signature)
    // The node signs, under its record's key, the role "node", its record, the client's hello (its
    // versions and nonce) and the version it chose, so the proof answers this one connection and no
    // other, and a hello whose versions were cut on the way fails it.

    /// <summary>Domain of the node's proof in the connection flow.</summary>
    public const string ConnectDomain = "jaw/client-connect/v1";

    /// <summary>The client's hello: the versions it speaks and a fresh nonce.</summary>
    public static Frame CreateHello(out byte[] clientNonce)
    {
        clientNonce = RandomNumberGenerator.GetBytes(NonceLength);
        var w = new CborWriter(CborConformanceMode.Canonical);
        w.WriteStartArray(2);
        w.WriteStartArray(ProtocolVersion.Supported.Count);
        foreach (var v in ProtocolVersion.Supported) w.WriteInt32(v);
        w.WriteEndArray();
        w.WriteByteString(clientNonce);
        w.WriteEndArray();
        return new Frame(FrameType.ClientHello, 0, w.Encode());
    }

    /// <summary>The versions and nonce of a client's hello; HandshakeException when malformed.</summary>
    public static (int[] Versions, byte[] Nonce) ReadClientHello(byte[] clientHello)
    {
        ArgumentNullException.ThrowIfNull(clientHello);
        try
        {
            var r = new CborReader(clientHello, CborConformanceMode.Canonical);
            if (RecordEncoding.ReadArrayLength(r) != 2) throw new HandshakeException("Malformed hello.");
            var n = RecordEncoding.ReadArrayLength(r);
            if (n > 64) throw new HandshakeException("Too many protocol versions.");
            var versions = new int[n];
            for (var i = 0; i < n; i++) versions[i] = r.ReadInt32();
            r.ReadEndArray();
            var nonce = r.ReadByteString();
            r.ReadEndArray();
            if (r.BytesRemaining != 0 || nonce.Length != NonceLength) throw new HandshakeException("Malformed hello.");
            return (versions, nonce);
        }
        catch (Exception ex) when (ex is CborContentException or OverflowException
            or InvalidOperationException or FormatException)
        {
            throw new HandshakeException("Malformed hello.", ex);
        }
    }

    /// <summary>
    /// The node's finish for a client's hello: the highest version both speak and the node's
    /// signature. HandshakeException when they share no version.
    /// </summary>
    public static byte[] CreateNodeFinish(SigningKeyPair nodeKey, byte[] nodeHello, byte[] clientHello)
    {
        ArgumentNullException.ThrowIfNull(nodeKey);
        ArgumentNullException.ThrowIfNull(nodeHello);
        var (versions, _) = ReadClientHello(clientHello);
        var version = ProtocolVersion.Supported.Intersect(versions).DefaultIfEmpty(-1).Max();
        if (version < 0)
            throw new HandshakeException(ProtocolVersion.Mismatch(ProtocolVersion.Supported, versions, weAreClient: false))
            {
                IsVersionMismatch = true,
            };
        var w = new CborWriter(CborConformanceMode.Canonical);
        w.WriteStartArray(2);
        w.WriteInt32(version);
        w.WriteByteString(nodeKey.Sign(ConnectInput(nodeHello, clientHello, version)));
        w.WriteEndArray();
        return w.Encode();
    }

    /// <summary>
    /// Checks the node's finish against the key its record names and the client's own hello;
    /// HandshakeException when it doesn't prove this node answered this connection.
    /// </summary>
    public static void VerifyNode(byte[] nodeHello, byte[] finish, PublicKey nodeKey, byte[] clientHello)
    {
        ArgumentNullException.ThrowIfNull(nodeHello);
        ArgumentNullException.ThrowIfNull(finish);
        ArgumentNullException.ThrowIfNull(nodeKey);
        var (versions, _) = ReadClientHello(clientHello);
        int version;
        byte[] signature;
        try
        {
            var r = new CborReader(finish, CborConformanceMode.Canonical);
            if (RecordEncoding.ReadArrayLength(r) != 2) throw new HandshakeException("Malformed finish.");
            version = r.ReadInt32();
            signature = r.ReadByteString();
            r.ReadEndArray();
            if (r.BytesRemaining != 0) throw new HandshakeException("Malformed finish.");
        }
        catch (Exception ex) when (ex is CborContentException or OverflowException
            or InvalidOperationException or FormatException)
        {
            throw new HandshakeException("Malformed finish.", ex);
        }
        // The node may only pick a version the client offered.
        if (!versions.Contains(version))
            throw new HandshakeException("The node chose a protocol version this app didn't offer.") { IsVersionMismatch = true };
        if (!SigningKeyPair.Verify(nodeKey, ConnectInput(nodeHello, clientHello, version), signature))
            throw new HandshakeException("The node failed to prove it holds its key.");
    }

    private static byte[] ConnectInput(byte[] nodeHello, byte[] clientHello, int version)
    {
        var body = new CborWriter(CborConformanceMode.Canonical);
        body.WriteStartArray(4);
        body.WriteTextString("node");
        body.WriteByteString(nodeHello);
        body.WriteByteString(clientHello);
        body.WriteInt32(version);
        body.WriteEndArray();
        return RecordEncoding.SigningInput(ConnectDomain, body.Encode());
    }

    private static (int[] versions, byte[] user, byte[] device, byte[] nonce) ReadHello(byte[] body)
    {
        var r = new CborReader(body, CborConformanceMode.Canonical);
        r.ReadStartArray();
        var n = r.ReadStartArray() ?? throw new FormatException("Indefinite arrays are not allowed.");
        if (n > 64) throw new FormatException("Too many protocol versions.");
        var versions = new int[n];
        for (var i = 0; i < n; i++) versions[i] = r.ReadInt32();
        r.ReadEndArray();
        var user = r.ReadByteString();
        var device = r.ReadByteString();
        var nonce = r.ReadByteString();
        r.ReadEndArray();
        return (versions, user, device, nonce);
    }

    private void Expect(int stage)
    {
        // Each step may run once and only in order; a repeat or skipped step throws rather than
        // changing state.
        if (_stage != stage) throw new InvalidOperationException("Handshake step called out of order.");
    }

    private HandshakeException Fail(string reason)
    {
        // Fail marks the object dead before returning the exception, so the caller's throw leaves
        // nothing to resume.
        _stage = -1;
        return new HandshakeException(reason);
    }

    private byte[] SigningInput(ClientHandshakeRole signer)
    {
        var (user, device, node, clientNonce, nodeNonce, clientVersions, nodeVersions) = _role == ClientHandshakeRole.Client
            ? (_user!, _ownKey.PublicKey, _peerNodeRecord!.Id, _ownNonce, _peerNonce!, _versions, _peerVersions!)
            : (_peerUser!, _peerDeviceKey!, _ownNodeRecord!.Id, _peerNonce!, _ownNonce, _peerVersions!, _versions);
        return BuildSigningInput(signer, user, device, node, clientNonce, nodeNonce, _version, clientVersions, nodeVersions);
    }

    private static byte[] BuildSigningInput(ClientHandshakeRole signer, UserId user, PublicKey device,
        NodeId node, byte[] clientNonce, byte[] nodeNonce, int version, IReadOnlyList<int> clientVersions,
        IReadOnlyList<int> nodeVersions)
    {
        var body = new CborWriter(CborConformanceMode.Canonical);
        body.WriteStartArray(9);
        // The role text makes a client signature and a node signature over the same fields differ.
        body.WriteTextString(signer == ClientHandshakeRole.Client ? "client" : "node");
        body.WriteByteString(user.Key.Bytes);
        body.WriteByteString(device.Bytes);
        body.WriteByteString(node.Key.Bytes);
        body.WriteByteString(clientNonce);
        body.WriteByteString(nodeNonce);
        body.WriteInt32(version);
        foreach (var versions in new[] { clientVersions, nodeVersions })
        {
            body.WriteStartArray(versions.Count);
            foreach (var v in versions) body.WriteInt32(v);
            body.WriteEndArray();
        }
        body.WriteEndArray();
        // The domain string separates these signatures from any other signed by the same keys.
        return RecordEncoding.SigningInput(Domain, body.Encode());
    }
}
