using System.Formats.Cbor;
using Jaw.Core.Crypto;
using Jaw.Core.Records;

namespace Jaw.Core.Storage;

/// <summary>
/// The signed manifest entry for one chunk: the per-chunk record a publisher
/// signs. The signature covers the chunk by content hash, its length, and the
/// Merkle root over its chunk-leaves.
///
/// <para>It is self-contained by design: the publisher signs it with only the
/// ciphertext in hand, so consumers can verify a chunk's signature in any order
/// ahead of the bytes. The storage id is carried inside the signed payload,
/// making the entry unforgeable regardless of how it travels.</para>
/// </summary>
public sealed record ChunkManifestEntry
{
    /// <summary>The domain-separation context, public for all implementations.</summary>
    public const string Domain = "jaw/chunk-manifest/v1";

    /// <summary>The storage id that signed the entry (carried signed).</summary>
    public required PublicKey StorageId { get; init; }

    /// <summary>The publishing epoch.</summary>
    public required uint Epoch { get; init; }

    /// <summary>The chunk index within the epoch.</summary>
    public required uint Index { get; init; }

    /// <summary>SHA-256 of the chunk ciphertext — its id on the storage network.</summary>
    public required byte[] ChunkId { get; init; }

    /// <summary>The Merkle root over the chunk's 1 KiB leaves (<see cref="MerkleTree.ChunkLeaves"/>).</summary>
    public required byte[] MerkleRoot { get; init; }

    /// <summary>The ciphertext length in bytes.</summary>
    public required uint Size { get; init; }

    /// <summary>The Ed25519 signature over the signed input (empty when unsigned).</summary>
    public byte[] Signature { get; init; } = [];

    /// <summary>
    /// Creates and signs the entry for a ciphertext, computing the content
    /// hash and the Merkle root from the bytes.
    /// </summary>
    /// <param name="storageKey">The publisher's signing-capable storage key.</param>
    /// <param name="epoch">The publishing epoch.</param>
    /// <param name="index">The chunk index within the epoch.</param>
    /// <param name="ciphertext">The wire ciphertext.</param>
    /// <returns>A signed, immutable manifest entry.</returns>
    public static ChunkManifestEntry Create(SigningKeyPair storageKey, uint epoch, uint index, ReadOnlySpan<byte> ciphertext)
    {
        ArgumentNullException.ThrowIfNull(storageKey);
        var unsigned = new ChunkManifestEntry
        {
            StorageId = storageKey.PublicKey,
            Epoch = epoch,
            Index = index,
            ChunkId = System.Security.Cryptography.SHA256.HashData(ciphertext),
            MerkleRoot = MerkleTree.Root(MerkleTree.ChunkLeaves(ciphertext)),
            Size = (uint)ciphertext.Length,
        };
        // The signature covers the domain-separated payload with Signature left out, so signing
        // and verifying encode the same six fields and the signature never signs itself.
        var sig = storageKey.Sign(RecordEncoding.SigningInput(Domain, unsigned.EncodePayload()));
        // A copy is made with the signature filled in; the unsigned instance is not handed out.
        return unsigned with { Signature = sig };
    }

    /// <summary>Verifies the signature and the hash lengths by value.</summary>
    /// <returns>True when the signature verifies against the carried storage
    /// id over the canonical payload.</returns>
    public bool VerifySignature()
        => ChunkId.Length == MerkleTree.HashLength && MerkleRoot.Length == MerkleTree.HashLength
            && SigningKeyPair.Verify(StorageId, RecordEncoding.SigningInput(Domain, EncodePayload()), Signature);

    /// <summary>Checks fetched ciphertext against the entry (by value).</summary>
    /// <param name="ciphertext">The fetched bytes.</param>
    /// <returns>True when the hash, size, and Merkle root all match.</returns>
    public bool Matches(ReadOnlySpan<byte> ciphertext)
        => ciphertext.Length == Size
            && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(System.Security.Cryptography.SHA256.HashData(ciphertext), ChunkId)
            && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(MerkleTree.Root(MerkleTree.ChunkLeaves(ciphertext)), MerkleRoot);

    /// <summary>The number of 1 KiB leaves the chunk's Merkle tree has.</summary>
    /// <returns>The leaf count (the last may be short).</returns>
    public long LeafCount => (Size + MerkleTree.ChunkLeafSize - 1) / MerkleTree.ChunkLeafSize;

    /// <summary>Encodes the full signed manifest entry (envelope).</summary>
    /// <returns>The canonical bytes.</returns>
    public byte[] Encode() => RecordEncoding.Envelope(EncodePayload(), Signature);

    /// <summary>Decodes a manifest entry envelope.</summary>
    /// <param name="data">The encoded bytes.</param>
    /// <returns>The immutable entry (signature not verified here — call
    /// <see cref="VerifySignature"/>).</returns>
    public static ChunkManifestEntry Decode(ReadOnlyMemory<byte> data)
    {
        // Reader and envelope failures are folded into FormatException so callers see one
        // exception type for bad input, whatever the cause.
        try
        {
            var (payload, signature) = RecordEncoding.OpenEnvelope(data);
            var r = RecordEncoding.NewReader(payload);
            r.ReadStartArray();
            // Field order must match EncodePayload exactly; hash lengths are not checked here and
            // are left to VerifySignature.
            var entry = new ChunkManifestEntry
            {
                StorageId = new PublicKey(r.ReadByteString()),
                Epoch = r.ReadUInt32(),
                Index = r.ReadUInt32(),
                ChunkId = r.ReadByteString(),
                MerkleRoot = r.ReadByteString(),
                Size = r.ReadUInt32(),
                Signature = signature,
            };
            // ReadEndArray fails when the array holds more than six items, so extra fields are
            // rejected rather than skipped unsigned.
            r.ReadEndArray();
            return entry;
        }
        catch (Exception ex) when (ex is CborContentException or OverflowException or InvalidOperationException or ArgumentException)
        {
            throw new FormatException("Malformed chunk manifest entry.", ex);
        }
    }

    /// <summary>
    /// The array order here is the signed format: reordering or adding fields changes every
    /// signature and breaks verification of existing entries.
    /// </summary>
    private byte[] EncodePayload()
    {
        var w = RecordEncoding.NewWriter();
        // The fixed count of 6 must match the number of writes that follow, or Encode produces a
        // malformed array.
        w.WriteStartArray(6);
        w.WriteByteString(StorageId.Bytes);
        w.WriteUInt32(Epoch);
        w.WriteUInt32(Index);
        w.WriteByteString(ChunkId);
        w.WriteByteString(MerkleRoot);
        w.WriteUInt32(Size);
        w.WriteEndArray();
        return w.Encode();
    }
}
