/*
 * Turns a file into authenticated encrypted pieces and back, and carries what a message stores
 * about it. Encrypt draws a fresh 32-byte key and seals each 512 KiB slice with ChaCha20-Poly1305.
 * Cipher builds the nonce and associated data for each piece from the piece index and the piece
 * count. PieceHashes holds the SHA-256 of each encrypted piece: EncryptAgain and TryDecryptPiece
 * compare against it before trusting a piece, and Assemble joins the decrypted pieces. Write and
 * Read encode the record as a nine-item CBOR array in one fixed order.
 */
using System.Buffers.Binary;
using System.Formats.Cbor;
using System.Security.Cryptography;
using System.Text;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Records;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using ChaCha20Poly1305 = Org.BouncyCastle.Crypto.Modes.ChaCha20Poly1305;

namespace Jaw.Core.Files;

/// <summary>
/// A file attached to a message. The file is encrypted in pieces with a key
/// of its own, and the attachment lists the hash of every piece, so each
/// piece can be checked on its own before it is decrypted.
///
/// A host keeps only the encrypted pieces: it cannot read what it keeps.
/// </summary>
public sealed record FileAttachment(
    string Name, string MimeType, long Size, byte[] Key,
    IReadOnlyList<byte[]> PieceHashes, byte[] Thumbnail,
    int Width, int Height, IReadOnlyList<NodeId> Hosts)
{
    public const int MaxNameLength = 200;
    public const int MaxMimeLength = 100;
    public const int MaxThumbnailBytes = 24 * 1024;
    public const int MaxHosts = 4;
    /// <summary>
    /// Every piece but the last holds exactly this many plaintext bytes; a sealed piece is 16 bytes
    /// longer because of the 128-bit tag set in Cipher.
    /// </summary>
    public const int PieceSize = 512 * 1024;
    /// Enough for a 200 MB file.
    public const int MaxPieces = 400;
    /// The most attachments one post carries.
    public const int MaxPerMessage = 4;
    /// <summary>
    /// 200 MiB, which at 512 KiB a piece gives exactly 400 pieces, the value of MaxPieces.
    /// </summary>
    public const long MaxFileSize = 200L * 1024 * 1024;

    /// <summary>
    /// Bound into every piece's associated data by Cipher, so changing it makes all existing pieces
    /// fail authentication.
    /// </summary>
    private const string PieceInfo = "jaw/file-piece/v1";

    /// <summary>The file's plain bytes, in pieces: a new key and the encrypted pieces.</summary>
    public static (byte[] key, IReadOnlyList<byte[]> pieces) Encrypt(ReadOnlySpan<byte> file)
    {
        // Checked before slicing, since the offsets below are cast to int and this cap keeps them
        // in range.
        if (file.Length > MaxFileSize)
            throw new ArgumentException($"Files can be at most {MaxFileSize} bytes here.", nameof(file));
        // A new random key per file lets Cipher derive nonces from the piece index alone without a
        // nonce repeating under one key.
        var key = RandomNumberGenerator.GetBytes(32);
        // An empty file still yields one piece, because PieceCount returns at least 1, and that
        // piece seals to the 16-byte tag alone.
        var count = PieceCount(file.Length);
        var pieces = new byte[count][];
        for (var i = 0; i < count; i++)
        {
            var at = (long)i * PieceSize;
            // Piece i covers bytes from i*PieceSize to the next boundary or the file's end: a 600
            // KiB file gives pieces of 512 KiB and 88 KiB.
            var plain = file.Slice((int)at, (int)Math.Min(PieceSize, file.Length - at));
            var cipher = Cipher(key, i, count, forEncryption: true);
            var output = new byte[cipher.GetOutputSize(plain.Length)];
            var length = cipher.ProcessBytes(plain, output);
            // DoFinal appends the tag after the ciphertext that ProcessBytes wrote.
            cipher.DoFinal(output.AsSpan(length));
            pieces[i] = output;
        }
        return (key, pieces);
    }

    /// <summary>
    /// The same pieces again, deterministically, so a node that only holds
    /// the file can put them back. Each piece is checked against its hash.
    /// </summary>
    public IReadOnlyList<byte[]> EncryptAgain(ReadOnlySpan<byte> file)
    {
        // Size and piece count must agree before any work is done. The same key, index and count
        // reproduce Encrypt's pieces byte for byte, so a wrong file fails the per-piece hash test.
        if (file.Length != Size || PieceCount(file.Length) != PieceHashes.Count)
            throw new ArgumentException("That isn't this file's content.", nameof(file));
        var pieces = new byte[PieceHashes.Count][];
        for (var i = 0; i < pieces.Length; i++)
        {
            var at = (long)i * PieceSize;
            var plain = file.Slice((int)at, (int)Math.Min(PieceSize, file.Length - at));
            var cipher = Cipher(Key, i, pieces.Length, forEncryption: true);
            var output = new byte[cipher.GetOutputSize(plain.Length)];
            var length = cipher.ProcessBytes(plain, output);
            cipher.DoFinal(output.AsSpan(length));
            if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(output), PieceHashes[i]))
                throw new ArgumentException("That isn't this file's content.", nameof(file));
            pieces[i] = output;
        }
        return pieces;
    }

    /// <summary>One piece, into plaintext: the piece's hash first, then Poly1305.</summary>
    public bool TryDecryptPiece(int index, ReadOnlySpan<byte> piece, out byte[] plain)
    {
        // plain stays empty on every false return.
        plain = [];
        // An out-of-range index or altered bytes are refused by the hash test before any
        // decryption starts; only after that is the Poly1305 tag checked.
        if (index < 0 || index >= PieceHashes.Count
            || !SHA256.HashData(piece).AsSpan().SequenceEqual(PieceHashes[index]))
            return false;
        try
        {
            var cipher = Cipher(Key, index, PieceHashes.Count, forEncryption: false);
            var output = new byte[cipher.GetOutputSize(piece.Length)];
            var length = cipher.ProcessBytes(piece, output);
            // A wrong tag makes DoFinal throw InvalidCipherTextException, which is caught below
            // and turned into false.
            length += cipher.DoFinal(output.AsSpan(length));
            // Trims the buffer only when the size estimate exceeded the bytes actually produced.
            plain = length == output.Length ? output : output[..length];
            return true;
        }
        catch (InvalidCipherTextException) { return false; }
    }

    /// <summary>The whole file from its pieces, in order, or null when the sizes disagree.</summary>
    public byte[]? Assemble(IReadOnlyList<byte[]> plainPieces)
    {
        ArgumentNullException.ThrowIfNull(plainPieces);
        // Only the count and the summed length are compared, and pieces are copied end to end, so
        // they must arrive in index order.
        if (plainPieces.Count != PieceHashes.Count
            || plainPieces.Sum(p => (long)p.Length) != Size)
            return null;
        var file = new byte[Size];
        var at = 0;
        foreach (var piece in plainPieces) { piece.CopyTo(file, at); at += piece.Length; }
        return file;
    }

    /// <summary>
    /// Ceiling division with a floor of one: 0 bytes gives 1, 524288 gives 1 and 524289 gives 2.
    /// </summary>
    public static int PieceCount(long size) => (int)Math.Max(1, (size + PieceSize - 1) / PieceSize);

    private static ChaCha20Poly1305 Cipher(byte[] key, int index, int count, bool forEncryption)
    {
        // A twelve-byte nonce: four zero bytes, then the index as a big-endian 64-bit integer.
        var nonce = new byte[12];
        BinaryPrimitives.WriteInt64BigEndian(nonce.AsSpan(4), index);
        // The canonical CBOR array [PieceInfo, index, count] ties each piece to its position and
        // to the file's piece count, so a piece that is moved, or a file that is cut short, fails
        // authentication.
        var aad = new CborWriter(CborConformanceMode.Canonical);
        aad.WriteStartArray(3);
        aad.WriteTextString(PieceInfo);
        aad.WriteInt32(index);
        aad.WriteInt32(count);
        aad.WriteEndArray();
        var cipher = new ChaCha20Poly1305();
        cipher.Init(forEncryption,
            new AeadParameters(new KeyParameter(key), 128, nonce, aad.Encode()));
        return cipher;
    }

    public void Write(CborWriter w)
    {
        ArgumentNullException.ThrowIfNull(w);
        // Field order here must match Read item for item; hosts are written as their public key
        // bytes.
        w.WriteStartArray(9);
        w.WriteTextString(Name);
        w.WriteTextString(MimeType);
        w.WriteInt64(Size);
        w.WriteByteString(Key);
        w.WriteStartArray(PieceHashes.Count);
        foreach (var h in PieceHashes) w.WriteByteString(h);
        w.WriteEndArray();
        w.WriteByteString(Thumbnail);
        w.WriteInt32(Width);
        w.WriteInt32(Height);
        w.WriteStartArray(Hosts.Count);
        foreach (var h in Hosts) w.WriteByteString(h.Key.Bytes);
        w.WriteEndArray();
        w.WriteEndArray();
    }

    public static FileAttachment Read(CborReader r)
    {
        ArgumentNullException.ThrowIfNull(r);
        r.ReadStartArray();
        var name = r.ReadTextString();
        var mime = r.ReadTextString();
        var size = r.ReadInt64();
        var key = r.ReadByteString();
        var pieceCount = RecordEncoding.ReadArrayLength(r);
        // Counts are capped before arrays are allocated; the other limits are left to IsValid.
        if (pieceCount > MaxPieces) throw new FormatException("Too many pieces.");
        var pieces = new byte[pieceCount][];
        for (var i = 0; i < pieceCount; i++) pieces[i] = r.ReadByteString();
        r.ReadEndArray();
        var thumb = r.ReadByteString();
        var width = r.ReadInt32();
        var height = r.ReadInt32();
        var hostCount = RecordEncoding.ReadArrayLength(r);
        if (hostCount > MaxHosts) throw new FormatException("Too many hosts.");
        var hosts = new NodeId[hostCount];
        for (var i = 0; i < hostCount; i++) hosts[i] = new NodeId(new PublicKey(r.ReadByteString()));
        r.ReadEndArray();
        r.ReadEndArray();
        return new FileAttachment(name, mime, size, key, pieces, thumb, width, height, hosts);
    }

    public bool IsImage => MimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase);
    public bool IsAudio => MimeType.StartsWith("audio/", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// MimeType may be empty while Name may not, and PieceHashes must hold one 32-byte hash for
    /// each piece PieceCount gives for Size.
    /// </summary>
    public bool IsValid =>
        Name.Length is > 0 and <= MaxNameLength
        && MimeType.Length <= MaxMimeLength
        && Size is >= 0 and <= MaxFileSize
        && Key.Length == 32
        && PieceHashes.Count == PieceCount(Size)
        && PieceHashes.All(h => h.Length == SHA256.HashSizeInBytes)
        && Thumbnail.Length <= MaxThumbnailBytes
        && Width is >= 0 and <= 100_000 && Height is >= 0 and <= 100_000
        && Hosts.Count <= MaxHosts;
}
