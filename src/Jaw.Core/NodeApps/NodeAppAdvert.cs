/*
 * Represents a node app's signed directory advert. Create trims and checks the fields, encodes
 * them as a CBOR map with integer keys and signs that payload under Domain. Decode rebuilds an
 * advert from an envelope of payload and signature. The exact payload bytes are kept in _payload,
 * so Encode re-emits them unchanged and VerifySignature checks the signature over them. It then
 * decodes them again and compares every field with the record's properties, so an advert changed
 * with a `with` expression after signing carries the old payload and fails verification.
 */
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Records;

namespace Jaw.Core.NodeApps;

/// <summary>
/// A node app's advert: a directory listing (name, description, modes, how to
/// reach it - the forwarder and the encryption key), signed by the app's own key.
/// </summary>
public sealed record NodeAppAdvert : ISignedRecord<PublicKey>
{
    public const string Domain = "jaw/nodeapp-advert/v1";
    public const int MaxNameLength = 48;
    public const int MaxDescriptionLength = 200;
    /// <summary>
    /// Decode rejects larger input before any parsing.
    /// </summary>
    public const int MaxEncodedLength = 3072;
    /// <summary>How long an advert lives: thirty days.</summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromDays(30);

    /// <summary>
    /// These numbers are the map keys inside the signed payload; changing one changes the bytes
    /// every existing signature covers.
    /// </summary>
    private const int KeyApp = 1, KeyName = 2, KeyDescription = 3, KeyModes = 4,
        KeyEncryptionKey = 5, KeyForwarder = 6, KeySequence = 7, KeyIssuedAt = 8,
        KeyAppId = 9;

    /// <summary>
    /// Empty unless set by Create or DecodePayload; an advert built directly with an initializer
    /// therefore never verifies.
    /// </summary>
    private byte[] _payload = [];

    public required PublicKey Id { get; init; }
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    /// <summary>The app's handle, or empty.</summary>
    public string AppId { get; init; } = "";
    public AppModes Modes { get; init; } = AppModes.Individual;
    public required byte[] EncryptionKey { get; init; }
    public required NodeId Forwarder { get; init; }
    public required ulong Sequence { get; init; }
    public required long IssuedAt { get; init; }
    public byte[] Signature { get; init; } = [];

    public static NodeAppAdvert Create(SigningKeyPair app, string name, string description,
        AppModes modes, byte[] encryptionKey, NodeId forwarder, ulong sequence,
        DateTimeOffset issuedAt, string appId = "")
    {
        ArgumentNullException.ThrowIfNull(app);
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(description);
        ArgumentNullException.ThrowIfNull(encryptionKey);
        // Name and description are trimmed before the limit check and signing; the handle is not
        // trimmed, and a null handle becomes empty.
        var advert = new NodeAppAdvert
        {
            Id = app.PublicKey,
            Name = name.Trim(),
            Description = description.Trim(),
            Modes = modes,
            EncryptionKey = encryptionKey,
            Forwarder = forwarder,
            Sequence = sequence,
            IssuedAt = issuedAt.ToUnixTimeSeconds(),
            AppId = appId ?? "",
        };
        // Limits are checked before signing, so Create never signs an advert that VerifySignature
        // would reject for its limits.
        if (!advert.IsWithinLimits()) throw new ArgumentException(
            "App names are 1-" + MaxNameLength + " characters and descriptions at most " + MaxDescriptionLength + ", each on one line; the key is X-Wing.", nameof(name));
        var payload = advert.EncodePayload();
        // The signature covers SigningInput(Domain, payload), tying it to this record type's
        // domain string as well as the payload bytes.
        return advert with
        {
            _payload = payload,
            Signature = app.Sign(RecordEncoding.SigningInput(Domain, payload)),
        };
    }

    public bool VerifySignature()
    {
        // Cheap checks run first; an unsigned or out-of-limit advert fails before any signature
        // work.
        if (!IsWithinLimits() || _payload.Length == 0) return false;
        if (!SigningKeyPair.Verify(Id, RecordEncoding.SigningInput(Domain, _payload), Signature)) return false;
        try
        {
            // Re-decoding the signed bytes and comparing field by field catches properties that
            // differ from what was signed; the key is compared by content with SequenceEqual.
            var fromPayload = DecodePayload(_payload, Signature);
            return fromPayload.Id == Id && fromPayload.Name == Name
                   && fromPayload.Description == Description && fromPayload.Modes == Modes
                   && fromPayload.EncryptionKey.AsSpan().SequenceEqual(EncryptionKey)
                   && fromPayload.Forwarder == Forwarder && fromPayload.Sequence == Sequence
                   && fromPayload.IssuedAt == IssuedAt && fromPayload.AppId == AppId;
        }
        catch (FormatException) { return false; }
    }

    /// <summary>Searching: empty matches everything; otherwise the text anywhere in
    /// the name or description, or the bare handle anywhere in the app's handle.</summary>
    public bool Matches(string query)
    {
        ArgumentNullException.ThrowIfNull(query);
        var text = query.Trim();
        // An empty or blank query matches every advert.
        if (text.Length == 0) return true;
        // Here '@' is trimmed before the scheme is removed, the reverse of the order in
        // AdvertMessages.Search.
        var strippedHandle = text.TrimStart('@').Replace("nodeapp://", "", StringComparison.OrdinalIgnoreCase);
        return Name.Contains(text, StringComparison.OrdinalIgnoreCase)
               || Description.Contains(text, StringComparison.OrdinalIgnoreCase)
               || (AppId.Length > 0 && AppId.Contains(strippedHandle, StringComparison.OrdinalIgnoreCase));
    }

    public byte[] Encode() => RecordEncoding.Envelope(_payload, Signature);
    public static NodeAppAdvert Decode(ReadOnlyMemory<byte> data)
    {
        if (data.Length > MaxEncodedLength) throw new FormatException("App advert too large.");
        try
        {
            var (payload, signature) = RecordEncoding.OpenEnvelope(data);
            return DecodePayload(payload, signature);
        }
        catch (Exception exception)
            when (exception is System.Formats.Cbor.CborContentException
                  or InvalidOperationException or OverflowException or ArgumentException)
        {
            throw new FormatException("Malformed app advert.", exception);
        }
    }

    private static NodeAppAdvert DecodePayload(byte[] payload, byte[] signature)
    {
        try
        {
            var reader = RecordEncoding.NewReader(payload);
            // A null count means an indefinite-length map, which is rejected, so the loop always
            // knows how many entries to read.
            var entries = reader.ReadStartMap() ?? throw new FormatException("Indefinite-length maps are not allowed.");
            PublicKey? id = null;
            byte[]? encryptionKey = null;
            NodeId? forwarder = null;
            ulong? sequence = null;
            long? issuedAt = null;
            var name = "";
            var description = "";
            var appId = "";
            // Missing optional keys fall back to these values: empty name, description and handle,
            // and None for modes rather than the property's Individual default.
            var modes = AppModes.None;
            for (var i = 0; i < entries; i++)
            {
                // Keys of any other CBOR type are rejected instead of being skipped.
                if (reader.PeekState() != System.Formats.Cbor.CborReaderState.UnsignedInteger)
                    throw new FormatException("App advert keys are unsigned integers.");
                var key = reader.ReadUInt64();
                switch (key)
                {
                    case KeyApp: id = new PublicKey(reader.ReadByteString()); break;
                    case KeyName: name = reader.ReadTextString(); break;
                    case KeyDescription: description = reader.ReadTextString(); break;
                    // The raw number is cast without checking it against the defined AppModes
                    // values.
                    case KeyModes: modes = (AppModes)reader.ReadUInt32(); break;
                    case KeyEncryptionKey: encryptionKey = reader.ReadByteString(); break;
                    case KeyForwarder: forwarder = new NodeId(new PublicKey(reader.ReadByteString())); break;
                    case KeySequence: sequence = reader.ReadUInt64(); break;
                    case KeyIssuedAt: issuedAt = reader.ReadInt64(); break;
                    case KeyAppId: appId = reader.ReadTextString(); break;
                    // Unknown keys are skipped, yet stay inside the kept payload and so remain
                    // covered by the signature.
                    default: reader.SkipValue(); break;
                }
            }
            reader.ReadEndMap();
            if (reader.BytesRemaining != 0) throw new FormatException("Trailing bytes after the app advert.");
            // The app key, encryption key, forwarder, sequence and time are required; a missing
            // one throws FormatException.
            return new NodeAppAdvert
            {
                Id = id ?? throw new FormatException("App advert has no app key."),
                Name = name,
                Description = description,
                Modes = modes,
                EncryptionKey = encryptionKey ?? throw new FormatException("App advert has no encryption key."),
                Forwarder = forwarder ?? throw new FormatException("App advert has no forwarder."),
                Sequence = sequence ?? throw new FormatException("App advert has no sequence."),
                IssuedAt = issuedAt ?? throw new FormatException("App advert has no time."),
                AppId = appId,
                Signature = signature,
                _payload = payload,
            };
        }
        catch (Exception exception)
            when (exception is System.Formats.Cbor.CborContentException
                  or InvalidOperationException or OverflowException or ArgumentException)
        {
            throw new FormatException("Malformed app advert.", exception);
        }
    }

    /// <summary>
    /// Requires a non-empty plain-line name of at most 48 characters and a plain-line description
    /// of at most 200. The encryption key must be exactly an X-Wing public key long, and the handle
    /// must be empty or already normalized.
    /// </summary>
    private bool IsWithinLimits() => Name.Length > 0 && Profiles.UserProfile.IsPlainLine(Name, MaxNameLength)
        && Profiles.UserProfile.IsPlainLine(Description, MaxDescriptionLength)
        && EncryptionKey.Length == XWing.PublicKeyLength
        && (AppId.Length == 0 || Naming.Handle.IsNormalized(AppId));

    private byte[] EncodePayload()
    {
        var writer = RecordEncoding.NewWriter();
        // The declared size must equal the entries written: seven always, plus description and
        // handle when non-empty. An advert with a description and no handle declares 8.
        writer.WriteStartMap(7 + (Description.Length > 0 ? 1 : 0) + (AppId.Length > 0 ? 1 : 0));
        writer.WriteUInt64(KeyApp); writer.WriteByteString(Id.Bytes);
        writer.WriteUInt64(KeyName); writer.WriteTextString(Name);
        // Empty description and handle are omitted; DecodePayload defaults them to empty, so a
        // round trip compares equal in VerifySignature.
        if (Description.Length > 0) { writer.WriteUInt64(KeyDescription); writer.WriteTextString(Description); }
        writer.WriteUInt64(KeyModes); writer.WriteUInt32((uint)Modes);
        writer.WriteUInt64(KeyEncryptionKey); writer.WriteByteString(EncryptionKey);
        writer.WriteUInt64(KeyForwarder); writer.WriteByteString(Forwarder.Key.Bytes);
        writer.WriteUInt64(KeySequence); writer.WriteUInt64(Sequence);
        writer.WriteUInt64(KeyIssuedAt); writer.WriteInt64(IssuedAt);
        if (AppId.Length > 0) { writer.WriteUInt64(KeyAppId); writer.WriteTextString(AppId); }
        writer.WriteEndMap();
        return writer.Encode();
    }
}
