using Jaw.Core.Crypto;
using Jaw.Core.Records;

namespace Jaw.Core.NodeApps;

/// <summary>
/// A signed request from the app's session to its node.
/// </summary>
public sealed partial record AppRequest
{
    /// <summary>
    /// Each signature uses its own domain string, so a signature made for one purpose cannot be
    /// replayed as another.
    /// </summary>
    public const string Domain = "jaw/nodeapp-action/v1";
    public const string MemberDomain = "jaw/nodeapp-member/v1";
    public const string ContinueDomain = "jaw/nodeapp-continue/v1";
    public const int IdLength = 16;

    public const int MaxEncodedBytes = 66304;

    public required PublicKey App { get; init; }
    public required PublicKey Session { get; init; }
    public required byte[] RequestId { get; init; }
    public required AppRequestKind Kind { get; init; }
    public required long SentAt { get; init; }
    public byte[] Action { get; init; } = [];

    public SessionMode Mode { get; init; }

    /// <summary>
    /// The old session key on Continue; it signs the handoff to the new
    /// session key.
    /// </summary>
    public PublicKey? From { get; init; }

    public byte[] FromSignature { get; init; } = [];

    /// <summary>
    /// The pseudonym key in pseudonymous mode; it signs the app, the
    /// session and the request id.
    /// </summary>
    public PublicKey? Member { get; init; }

    public byte[] MemberSignature { get; init; } = [];

    /// <summary>
    /// The signed bytes of the request; held once made, so an action's
    /// signature is over *these* bytes and is still there to pass on.
    /// </summary>
    private byte[] _payload = [];

    public byte[] Signature { get; init; } = [];

    /// <summary>
    /// A request with no held payload fails at once; otherwise the session signature, and the
    /// handoff and member signatures where their keys are set, must all check.
    /// </summary>
    public bool VerifySignature() =>
        _payload.Length != 0 &&
        SigningKeyPair.Verify(Session, RecordEncoding.SigningInput(Domain, _payload), Signature) &&
        (From == null || SigningKeyPair.Verify(
            From, RecordEncoding.SigningInput(ContinueDomain,
                ContinueInput(App, From, Session, RequestId)), FromSignature)) &&
        (Member == null || SigningKeyPair.Verify(
            Member, RecordEncoding.SigningInput(MemberDomain,
                MemberInput(App, Session, RequestId)), MemberSignature));

    /// <summary>
    /// Only Act carries an action; asking for one on any other kind throws.
    /// </summary>
    public ScreenAction DecodeAction() =>
        Kind == AppRequestKind.Act
            ? ScreenAction.Decode(Action)
            : throw new FormatException("Only Act requests carry an action.");

    /// <summary>
    /// The envelope holds the stored payload and the session signature over it.
    /// </summary>
    public byte[] Encode() => RecordEncoding.Envelope(_payload, Signature);

    /// <summary>
    /// The inverse of <see cref="Encode"/>: six items, or eleven with mode, handoff and member.
    /// The payload is held as received, so VerifySignature checks exactly the bytes that arrived.
    /// </summary>
    public static AppRequest Decode(ReadOnlyMemory<byte> data)
    {
        if (data.Length > MaxEncodedBytes) throw new FormatException("App request too large.");
        try
        {
            var (payload, signature) = RecordEncoding.OpenEnvelope(data);
            var reader = RecordEncoding.NewReader(payload);
            var count = RecordEncoding.ReadArrayLength(reader);
            if (count is not (6 or 11)) throw new FormatException("Not an app request.");
            var request = new AppRequest
            {
                App = new PublicKey(reader.ReadByteString()),
                Session = new PublicKey(reader.ReadByteString()),
                RequestId = reader.ReadByteString(),
                Kind = (AppRequestKind)reader.ReadInt32(),
                SentAt = reader.ReadInt64(),
                Action = reader.ReadByteString(),
                _payload = payload,
                Signature = signature,
            };
            if (count == 11)
            {
                // An absent key or signature was written as an empty byte string.
                var mode = (SessionMode)reader.ReadInt32();
                var from = reader.ReadByteString();
                var fromSignature = reader.ReadByteString();
                var member = reader.ReadByteString();
                request = request with
                {
                    Mode = mode,
                    From = from.Length == 0 ? null : new PublicKey(from),
                    FromSignature = fromSignature,
                    Member = member.Length == 0 ? null : new PublicKey(member),
                    MemberSignature = reader.ReadByteString(),
                };
            }
            reader.ReadEndArray();
            return request;
        }
        catch (Exception e) when (e is System.Formats.Cbor.CborContentException or OverflowException
                                        or InvalidOperationException or ArgumentException)
        {
            throw new FormatException("Malformed app request.", e);
        }
    }

    public static AppRequest Create(
        SigningKeyPair session,
        PublicKey app,
        AppRequestKind kind,
        ScreenAction? action,
        DateTimeOffset now)
        => Create(session, app, kind, action, now, SessionMode.Individual, null, null);

    /// <summary>
    /// A request in pseudonymous mode carries the pseudonym key
    /// (<paramref name="member" />) and its signature over the app, the
    /// session and the request id.
    /// Continue carries <paramref name="from" />, the old session key,
    /// which signs the handoff.
    /// </summary>
    public static AppRequest Create(
        SigningKeyPair session,
        PublicKey app,
        AppRequestKind kind,
        ScreenAction? action,
        DateTimeOffset now,
        SessionMode mode,
        SigningKeyPair? member,
        SigningKeyPair? from)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(app);

        // Act and an action must come together: an action without Act, or Act without one, is
        // rejected.
        if ((kind == AppRequestKind.Act) != (action != null))
        {
            throw new ArgumentException(
                "An action goes with Act, and only with Act.", nameof(action));
        }

        // A Continue without an old session key, an old key on another kind, or a mismatch between
        // pseudonymous mode and a member key all throw here.
        if ((kind == AppRequestKind.Continue) != (from != null) ||
            (mode == SessionMode.RoomPseudonyms) != (member != null))
        {
            throw new ArgumentException(
                "Continue needs the old session key, and pseudonymous mode a member key (and only they).",
                nameof(from));
        }

        // Each request gets a fresh random id of IdLength bytes, so the handoff and member
        // signatures, which cover the id, are tied to this one request.
        var requestId = System.Security.Cryptography.RandomNumberGenerator.GetBytes(IdLength);

        var request = new AppRequest
        {
            App = app,
            Session = session.PublicKey,
            RequestId = requestId,
            Kind = kind,
            SentAt = now.ToUnixTimeSeconds(),
            Action = action?.Encode() ?? [],
            Mode = mode,
            From = from?.PublicKey,
            Member = member?.PublicKey,
        } with
        {
            // The handoff and member signatures go in a second with-step so they land in the
            // record before EncodePayload runs; the session signature then covers them too.
            FromSignature = from == null
                ? []
                : from.Sign(RecordEncoding.SigningInput(ContinueDomain,
                    ContinueInput(app, from.PublicKey, session.PublicKey, requestId))),
            MemberSignature = member == null
                ? []
                : member.Sign(RecordEncoding.SigningInput(MemberDomain,
                    MemberInput(app, session.PublicKey, requestId))),
        };

        var payload = request.EncodePayload();
        // The payload is kept on the record so Encode and VerifySignature reuse these exact bytes
        // rather than re-encoding; a request built without Create has an empty payload and never
        // verifies.
        return request with
        {
            _payload = payload,
            Signature = session.Sign(RecordEncoding.SigningInput(Domain, payload)),
        };
    }

    /// <summary>The handoff the old key signs: app, old key, new key and request id.</summary>
    private static byte[] ContinueInput(
        PublicKey app, PublicKey from, PublicKey to, byte[] id)
    {
        var writer = RecordEncoding.NewWriter();
        // The order app, old key, new key, id is part of the signed bytes; changing it breaks
        // every earlier handoff signature.
        writer.WriteStartArray(4);
        writer.WriteByteString(app.Bytes);
        writer.WriteByteString(from.Bytes);
        writer.WriteByteString(to.Bytes);
        writer.WriteByteString(id);
        writer.WriteEndArray();
        return writer.Encode();
    }
    private static byte[] MemberInput(PublicKey app, PublicKey session, byte[] id)
    {
        var writer = RecordEncoding.NewWriter();
        // The order app, session, id is signed; it must match on both signing and checking.
        writer.WriteStartArray(3);
        writer.WriteByteString(app.Bytes);
        writer.WriteByteString(session.Bytes);
        writer.WriteByteString(id);
        writer.WriteEndArray();
        return writer.Encode();
    }

    private byte[] EncodePayload()
    {
        // Individual requests that are not Continue keep the short six-item form; any other mode,
        // or a Continue, writes all eleven items, with empty byte strings where a key or signature
        // is absent.
        var withMember = Mode != SessionMode.Individual || Kind == AppRequestKind.Continue;
        var writer = RecordEncoding.NewWriter();
        writer.WriteStartArray(withMember ? 11 : 6);
        writer.WriteByteString(App.Bytes);
        writer.WriteByteString(Session.Bytes);
        writer.WriteByteString(RequestId);
        writer.WriteInt32((int)Kind);
        writer.WriteInt64(SentAt);
        writer.WriteByteString(Action);
        if (withMember)
        {
            writer.WriteInt32((int)Mode);
            writer.WriteByteString(From != null ? From.Bytes : default);
            writer.WriteByteString(FromSignature);
            writer.WriteByteString(Member != null ? Member.Bytes : default);
            writer.WriteByteString(MemberSignature);
        }

        writer.WriteEndArray();

        return writer.Encode();
    }
}
