using System.Formats.Cbor;
using System.Security.Cryptography;

using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Records;

namespace Jaw.Core.Protocol;

/// <summary>
/// The mutual handshake that opens every peer connection.
///
/// It exists to prove, in both directions, that the party at the other end holds
/// the private key of the node it names - before either side spends a single byte
/// of bandwidth on that peer. Deliberately a pure state machine: no sockets, no
/// clocks, no I/O. The bytes it produces are CBOR bodies to be carried by the
/// length-prefixed transport; the connection layer drives it step by step. Because
/// it is pure it is fully testable and is genuinely symmetric - it is the same
/// type that serves an outgoing dial and an incoming accept.
///
/// Transcript (C = initiator, S = responder):
///
///   C -> S   hello { versions, noderecord, nonce_c }
///   S -> C   hello { versions, noderecord, nonce_s }
///            // both sides have seen both nonces and agreed on a version
///   C -> S   auth  { sig_c }     // over a transcript bound to nonce_c, nonce_s
///   S -> C   auth  { sig_s }     // ... and to the role, so neither can replay
///
/// Each nonce tees up a fresh signature, so nothing can be recorded and played
/// back: a peer's signature over one challenge is worthless against any other.
/// The role in the signed transcript stops a dial from being answered with the
/// initiator's own signature reflected back at it.
///
/// What this does NOT claim: it proves the far end holds that node key. It says
/// nothing about whether the key is one we have agreed to trade with - that is
/// layered on top.
/// </summary>
public sealed class PeerHandshake
{
    public const string Domain = "jaw/peer-handshake/v1";
    public const int NonceLength = 32;

    readonly SigningKeyPair _nodeKey;
    readonly NodeRecord _ownRecord;
    readonly HandshakeRole _role;
    readonly NodeId? _expectedPeer;
    readonly IReadOnlyList<int> _supportedVersions;
    /// <summary>
    /// A fresh nonce is drawn for every instance, so an instance serves one connection only.
    /// </summary>
    readonly byte[] _ownNonce = RandomNumberGenerator.GetBytes(NonceLength);

    Stage _stage = Stage.Start;
    NodeRecord? _peerRecord;
    byte[]? _peerNonce;
    int _version;

    enum Stage { Start, HelloSent, AuthSent, Done, Failed }

    /// <param name="expectedPeer">
    /// The identity we dialled, when we are the initiator. Lets the handshake fail
    /// the moment a reused or misconfigured address answers as a different node.
    /// </param>
    public PeerHandshake(
        SigningKeyPair nodeKey,
        NodeRecord ownRecord,
        HandshakeRole role,
        NodeId? expectedPeer = null,
        IReadOnlyList<int>? supportedVersions = null)
    {
        ArgumentNullException.ThrowIfNull(nodeKey);
        ArgumentNullException.ThrowIfNull(ownRecord);
        // The node record has to belong to the key we sign with, or the peer's signature check
        // could never match our record.
        if (ownRecord.Id.Key != nodeKey.PublicKey)
            throw new ArgumentException("Node record does not belong to this key.", nameof(ownRecord));
        _nodeKey = nodeKey;
        _ownRecord = ownRecord;
        _role = role;
        _expectedPeer = expectedPeer;
        _supportedVersions = supportedVersions ?? ProtocolVersion.Supported;
    }

    /// <summary>Open the exchange: announce our versions, record and nonce.</summary>
    public byte[] CreateHello()
    {
        // Each step is legal only from one stage. Once Failed, every further call throws
        // InvalidOperationException.
        Expect(Stage.Start);
        var w = new CborWriter(CborConformanceMode.Canonical);
        w.WriteStartArray(3);
        w.WriteStartArray(_supportedVersions.Count);
        foreach (var v in _supportedVersions) w.WriteInt32(v);
        w.WriteEndArray();
        w.WriteByteString(_ownRecord.Encode());
        w.WriteByteString(_ownNonce);
        w.WriteEndArray();
        _stage = Stage.HelloSent;
        return w.Encode();
    }

    /// <summary>Accept the peer's hello, verify its record, and sign the transcript.</summary>
    public byte[] ReceiveHello(byte[] body)
    {
        Expect(Stage.HelloSent);

        int[] peerVersions;
        byte[] peerNonce;
        try
        {
            var r = new CborReader(body, CborConformanceMode.Canonical);
            r.ReadStartArray();
            var n = r.ReadStartArray();
            // In canonical mode a null count would mean an indefinite-length array; it is rejected
            // here before n.Value is used.
            if (n is null) throw Fail("Indefinite arrays are not allowed.");
            // This caps the allocation that follows at 64 entries, whatever count the peer claims.
            if (n > 64) throw Fail("Too many protocol versions.");
            peerVersions = new int[n.Value];
            for (int i = 0; i < n.Value; i++) peerVersions[i] = r.ReadInt32();
            r.ReadEndArray();
            // The record is stored before the nonce is read, so a hello that fails later leaves it
            // set; every failure moves the stage to Failed, and no later step can run.
            _peerRecord = NodeRecord.Decode(r.ReadByteString());
            peerNonce = r.ReadByteString();
            r.ReadEndArray();
        }
        catch (Exception e) when (e is CborContentException or OverflowException
            or InvalidOperationException or FormatException or ArgumentException)
        {
            // The underlying exception is dropped; callers see only the reason text.
            throw Fail("Malformed hello.");
        }

        // Every nonce must be exactly 32 bytes; a short or empty nonce is rejected before anything
        // is signed.
        if (peerNonce.Length != NonceLength) throw Fail("Bad nonce length.");

        // The record's own signature is checked before its id is compared or trusted anywhere
        // else.
        if (!_peerRecord!.VerifySignature()) throw Fail("Peer node record has an invalid signature.");
        // A dial that reaches our own node is rejected, so a node never authenticates itself as a
        // peer.
        if (_peerRecord.Id == _ownRecord.Id) throw Fail("Connected to ourselves.");
        if (_expectedPeer is not null && _peerRecord.Id != _expectedPeer)
            throw Fail("Peer is not the node we dialled.");

        // Picks the highest version both sides list; -1 stands in when the intersection is empty,
        // which the next line turns into a mismatch failure.
        var agreed = _supportedVersions.Intersect(peerVersions).DefaultIfEmpty(-1).Max();
        if (agreed < 0) throw Fail(ProtocolVersion.Mismatch(_supportedVersions, peerVersions, weAreClient: false));
        _version = agreed;
        _peerNonce = peerNonce;

        // Signing has to wait until the version is agreed and the peer nonce is stored, because
        // both go into the signing input.
        var signature = _nodeKey.Sign(SigningInput(_role));
        // Same canonical CBOR form as the hello, so both peers produce identical bytes for the
        // same auth body.
        var w = new CborWriter(CborConformanceMode.Canonical);
        w.WriteStartArray(1);
        w.WriteByteString(signature);
        w.WriteEndArray();
        _stage = Stage.AuthSent;
        return w.Encode();
    }

    /// <summary>Verify the peer's signature over the transcript. Returns the result.</summary>
    public HandshakeResult ReceiveAuth(byte[] body)
    {
        Expect(Stage.AuthSent);

        byte[] signature;
        try
        {
            var r = new CborReader(body, CborConformanceMode.Canonical);
            r.ReadStartArray();
            signature = r.ReadByteString();
            r.ReadEndArray();
        }
        catch (Exception e) when (e is CborContentException or OverflowException or InvalidOperationException)
        {
            throw Fail("Malformed auth.");
        }

        // The peer signed as the opposite role, so a signature we produced ourselves and reflected
        // back never verifies.
        var peerRole = _role == HandshakeRole.Initiator ? HandshakeRole.Responder : HandshakeRole.Initiator;
        if (!SigningKeyPair.Verify(_peerRecord!.Id.Key, SigningInput(peerRole), signature))
            throw Fail("Peer failed to prove it holds its node key.");

        _stage = Stage.Done;
        return new HandshakeResult(_peerRecord, _version);
    }

    byte[] SigningInput(HandshakeRole signer)
    {
        // Ids and nonces are placed by role rather than by who is speaking, so both peers assemble
        // byte-identical input; only the signer label differs between the two signatures.
        var initiator = _role == HandshakeRole.Initiator ? _ownRecord.Id : _peerRecord!.Id;
        var responder = _role == HandshakeRole.Initiator ? _peerRecord!.Id : _ownRecord.Id;
        var initiatorNonce = _role == HandshakeRole.Initiator ? _ownNonce : _peerNonce!;
        var responderNonce = _role == HandshakeRole.Initiator ? _peerNonce! : _ownNonce;

        var w = new CborWriter(CborConformanceMode.Canonical);
        w.WriteStartArray(6);
        w.WriteTextString(signer == HandshakeRole.Initiator ? "initiator" : "responder");
        w.WriteByteString(initiator.Key.Bytes);
        w.WriteByteString(responder.Key.Bytes);
        w.WriteByteString(initiatorNonce);
        w.WriteByteString(responderNonce);
        w.WriteInt32(_version);
        w.WriteEndArray();
        // The Domain string separates these signatures from any other signing done with the same
        // node key.
        return RecordEncoding.SigningInput(Domain, w.Encode());
    }

    void Expect(Stage stage)
    {
        if (_stage != stage)
            throw new InvalidOperationException($"Handshake step called out of order (at {_stage}, expected {stage}).");
    }

    /// <summary>
    /// This returns the exception rather than throwing it, so callers write "throw Fail(...)" and
    /// the stage is Failed before anything escapes.
    /// </summary>
    HandshakeException Fail(string reason)
    {
        _stage = Stage.Failed;
        return new HandshakeException(reason);
    }
}

public sealed class HandshakeException : Exception
{
    public HandshakeException() : base("Handshake failed.") { }
    public HandshakeException(string message) : base(message) { }
    public HandshakeException(string message, Exception innerException) : base(message, innerException) { }

    /// <summary>True when the peers have no compatible protocol version in common.</summary>
    public bool IsVersionMismatch { get; init; }

    public NodeId? UnexpectedNode { get; init; }
}

/// <summary>
/// The outcome of a successful handshake: who is on the other end, for certain.
/// </summary>
public sealed record HandshakeResult(NodeRecord PeerRecord, int ProtocolVersion)
{
    /// <summary>The authenticated peer identity. Safe to attribute actions to.</summary>
    public NodeId PeerId => PeerRecord.Id;
}
