using System.Formats.Cbor;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Records;

namespace Jaw.Core.Naming;

/// <summary>
/// A signed, self-authenticating claim (first come, first served). The identity points at the handle, so the wire
/// answers "who does this handle belong to" without anything else. Anyone with the claim can check it alone:
/// the signature, the work binding the key, and the lexical rules. Collisions (two identities racing for one key) are
/// the database's problem and are settled by the node doing the holding.
///
/// A claim with an empty handle is a RELEASE: the original author's own hand-back, invalid for any other caller.
/// </summary>
public sealed record HandleClaim : ISignedRecord<UserId>
{
    /// <summary>Signature domain for claims.</summary>
    public const string Domain = "jaw/handle-claim/v1";

    /// <summary>How long a claim is worth holding.</summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromDays(365);

    /// <summary>The claiming identity (the public key that signs).</summary>
    public required UserId Id { get; init; } = null!;

    /// <summary>The normalised handle, or the empty string for a release. Everything else comes back on a release.</summary>
    public required string Handle { get; init; }

    /// <summary>A monotonic, self-chosen sequence (the creation time), so a handle's registry history is ordered.</summary>
    public required ulong Sequence { get; init; }

    /// <summary>When claimed, unix seconds.</summary>
    public required long IssuedAt { get; init; }

    /// <summary>Leading zero bits demanded of the work that binds this claim's key (registries only).</summary>
    public required int Difficulty { get; init; }

    /// <summary>The work that binds the key. Zero difficulty demonstrates nothing.</summary>
    public required ulong Nonce { get; init; }

    /// <summary>Signature over <c>ClaimDomain || payload</c>.</summary>
    public byte[] Signature { get; init; } = [];

    /// <summary>Which name space this speaks in: the global <see cref="NameFamily.Handles">handle claim</see> (the default) or a group's local name.</summary>
    public NameFamily Family { get; init; } = NameFamily.Handles;

    /// <summary>True if this is the author's own hand-back: the keyholder yielding the name, refusable by nobody.</summary>
    public bool IsRelease => Handle.Length == 0;

    /// <summary>The collision key (see <see cref="Naming.Handle.Key"/>), or "" for a release (which has no name to collide over).</summary>
    public string Key => IsRelease ? "" : Naming.Handle.Key(Handle);

    /// <summary>Claims a handle for an identity, doing the work. <paramref name="now"/> is when, by the claimant's own clock (the lifetime rides on it).</summary>
    /// <remarks>
    /// The work runs on the caller's thread and hands it back between tries. A browser has no
    /// threads, so it passes a cooperative yield (and <paramref name="progress"/> to heartbeat the tab): the returned
    /// task only completes at a yield after it finishes. Cancel through the token.
    /// </remarks>
    public static async Task<HandleClaim> CreateAsync(SigningKeyPair identityKey, string handle, int difficulty,
        DateTimeOffset now, Func<Task> yieldAsync = null, Action<long> progress = null, NameFamily family = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(identityKey);
        ArgumentNullException.ThrowIfNull(handle);
        // An empty handle is a release and skips the lexical check; any other handle must already
        // be in normal form, since the signature covers it exactly as written.
        if (handle.Length > 0 && !Naming.Handle.IsNormalized(handle))
            throw new ArgumentException("Not a valid normalised handle.", nameof(handle));

        var claim = new HandleClaim
        {
            Id = new UserId(identityKey.PublicKey),
            Handle = handle,
            Sequence = (ulong)now.ToUnixTimeMilliseconds(),
            IssuedAt = now.ToUnixTimeSeconds(),
            // Work only stands between a NEW binding and squatting: a release is the keyholder's own and owes nothing.
            Difficulty = handle.Length == 0 ? 0 : difficulty,
            Nonce = 0,
            // Global by default; a group's own local names ride its own family (see NameFamily).
            Family = family ?? NameFamily.Handles,
        };
        // The work must be solved before signing, because the signed payload includes the nonce,
        // and the work input must leave the nonce out or it could never be searched.
        var nonce = await HandleProofOfWork.SolveAsync(claim.WorkInput(), claim.Difficulty, yieldAsync, progress, cancellationToken).ConfigureAwait(false);
        claim = claim with { Nonce = nonce };
        // The signature is taken over the family's claim domain, so a claim signed in one family
        // does not verify in another.
        return claim with { Signature = identityKey.Sign(RecordEncoding.SigningInput(claim.Family.ClaimDomain, claim.EncodePayload())) };
    }

    /// <summary>Checks the claim's signature. No network.</summary>
    public bool VerifySignature()
    {
        // The handle is re-checked here because Decode only bounds its length; a claim whose
        // handle is not in normal form fails even when its signature is valid.
        if (!IsRelease && !Naming.Handle.IsNormalized(Handle)) return false;
        // The difficulty is bounded here because HasValidWork alone would accept any difficulty at
        // or above the one required.
        if (Difficulty is < 0 or > HandleProofOfWork.MaxDifficulty) return false;
        return SigningKeyPair.Verify(Id.Key, RecordEncoding.SigningInput(Family.ClaimDomain, EncodePayload()), Signature);
    }

    /// <summary>Checks the work binds the key: a release owes none, and an unprotected registry (difficulty 0) asks none.</summary>
    public bool HasValidWork(int requiredDifficulty) =>
        IsRelease || (Difficulty >= requiredDifficulty && HandleProofOfWork.Verify(WorkInput(), Nonce, Difficulty));

    /// <summary>Encodes to a signed envelope.</summary>
    public byte[] Encode() => RecordEncoding.Envelope(EncodePayload(), Signature);

    /// <summary>Decodes a signed claim envelope.</summary>
    public static HandleClaim Decode(ReadOnlyMemory<byte> data) => Decode(data, NameFamily.Handles);

    /// <summary>Decodes a signed claim envelope, assigning it to a name space.</summary>
    public static HandleClaim Decode(ReadOnlyMemory<byte> data, NameFamily family)
    {
        // The family is not on the wire; the caller supplies it, and VerifySignature then fails if
        // the claim was signed in a different family.
        var (payload, signature) = RecordEncoding.OpenEnvelope(data);
        var r = RecordEncoding.NewReader(payload);
        r.ReadStartArray();
        var claim = new HandleClaim
        {
            Id = new UserId(new PublicKey(r.ReadByteString())),
            Handle = r.ReadTextString(),
            Sequence = r.ReadUInt64(),
            IssuedAt = r.ReadInt64(),
            Difficulty = r.ReadInt32(),
            Nonce = r.ReadUInt64(),
            Family = family,
            Signature = signature,
        };
        r.ReadEndArray();

        // Only the length is bounded here, so a decoded handle can still be malformed until
        // VerifySignature runs.
        if (claim.Handle.Length > Naming.Handle.MaxLength) throw new FormatException("Handle too long.");
        return claim;
    }

    /// <remarks>Over every claim field but the nonce, in the family's work domain: the signature is not part of it.</remarks>
    private byte[] WorkInput()
    {
        // The field order must match EncodePayload without the nonce; any change breaks the work
        // on every claim already issued.
        var w = RecordEncoding.NewWriter();
        w.WriteStartArray(5);
        w.WriteByteString(Id.Key.Bytes);
        w.WriteTextString(Handle);
        w.WriteUInt64(Sequence);
        w.WriteInt64(IssuedAt);
        w.WriteInt32(Difficulty);
        w.WriteEndArray();
        // The work is domain-separated by family, so work solved in one name space cannot be
        // reused in another.
        return RecordEncoding.SigningInput(Family.WorkDomain, w.Encode());
    }

    /// <summary>
    /// The field order here is the wire and signing format, and Decode reads the fields in this
    /// same order.
    /// </summary>
    private byte[] EncodePayload()
    {
        var w = RecordEncoding.NewWriter();
        w.WriteStartArray(6);
        w.WriteByteString(Id.Key.Bytes);
        w.WriteTextString(Handle);
        w.WriteUInt64(Sequence);
        w.WriteInt64(IssuedAt);
        w.WriteInt32(Difficulty);
        w.WriteUInt64(Nonce);
        w.WriteEndArray();
        return w.Encode();
    }
}
