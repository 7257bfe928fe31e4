using System;
using System.Buffers;
using System.Formats.Cbor;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Records;

namespace Jaw.Core.Files;

/// <summary>
/// The names that are safe to give a file. A container carries none; everything that stores
/// one restricts it here, so restoring a genuine file that a sender has used cannot reach
/// outside the folder it's opened into (a path of <c>..\x</c> is still genuine).
/// </summary>
public static class SafeFileName
{
    private static readonly SearchValues<char> Forbidden =
        SearchValues.Create("/\\:*?\"<>|".AsSpan());

    /// <summary>Whether the name is a plain file name in any folder on Windows, Linux or Mac.</summary>
    public static bool IsValid(string? name) =>
        name is { Length: > 0 and <= 255 } && name is not "." and not ".." &&
        name.AsSpan().IndexOfAny(Forbidden) < 0 &&
        !name.Any(char.IsControl) &&
        name.Trim() == name && !name.EndsWith('.');
}

/// <summary>
/// The part of a file or package that names it and says who made it. Short enough to read
/// before anything is unwrapped: it is its own envelope inside the container's, so it
/// stands on its own, and <see cref="Encode"/> gives back these exact bytes.
/// </summary>
public sealed record ContainerHeader
{
    /// <summary>What a file signature is signed over. Separate from each other and from
    /// every record's domain, and versioned: one that can't be verified would be no
    /// signature at all, so there is no unprefixed form.</summary>
    public const string FileDomain = "jaw/file-signature/v1";

    /// <summary>What a package is signed over: a different thing to sign, with its own words.</summary>
    public const string PackageDomain = "jaw/app-package/v1";

    /// <summary>Longest name allowed, in characters.</summary>
    public const int MaxNameLength = 255;

    /// <summary>Longest version allowed, in characters: a short label like <c>v2.1</c>, never a log.</summary>
    public const int MaxVersionLength = 64;

    /// <summary>Well beyond every honest header, finite before it is believed.</summary>
    public const int MaxEncodedLength = 2048;

    /// <summary>
    /// Map keys are small integers on the wire; changing one breaks every container already signed,
    /// and key 7 is written only when a version is present.
    /// </summary>
    private const int KeyAccount = 1, KeySigner = 2, KeyName = 3, KeySize = 4, KeyHash = 5,
        KeySignedAt = 6, KeyVersion = 7;

    /// <summary>Which kind of thing this is; it picks the signing domain rather than being a signed field of its own.</summary>
    public required ContainerKind Kind { get; init; }

    /// <summary>The account that made it.</summary>
    public required UserId Account { get; init; }

    /// <summary>The key that signed it: the account's master key, or one of its devices'.</summary>
    public required PublicKey Signer { get; init; }

    /// <summary>The name it gave itself.</summary>
    public required string Name { get; init; }

    /// <summary>The version it gave itself in free form; empty for a file, which has none.</summary>
    public string Version { get; init; } = "";

    /// <summary>The content's exact length.</summary>
    public required long Size { get; init; }

    /// <summary>The SHA-256 of the content, bound by the signature and re-checked in full at the end.</summary>
    public required byte[] ContentHash { get; init; }

    /// <summary>When it was signed, in Unix seconds.</summary>
    public required long SignedAt { get; init; }

    /// <summary>The signer's signature over everything above.</summary>
    public byte[] Signature { get; init; } = [];

    /// <summary>The domain its signature is over.</summary>
    public string Domain => Kind == ContainerKind.File ? FileDomain : PackageDomain;

    /// <summary>Whether the signer is the account's own master identity rather than a device.</summary>
    public bool SignedByMasterKey => Signer == Account.Key;

    /// <summary>
    /// The exact payload bytes the signature covers, kept so that Encode and VerifySignature work
    /// on what was signed rather than on a fresh encoding. Empty means unsigned.
    /// </summary>
    private byte[] _payload = [];

    /// <summary>Signs a header over the given content. A file has no version; a package has one.</summary>
    public static ContainerHeader Create(
        ContainerKind kind, SigningKeyPair signer, UserId account,
        string name, string version, long size, byte[] contentHash, DateTimeOffset signedAt)
    {
        ArgumentNullException.ThrowIfNull(signer);
        ArgumentNullException.ThrowIfNull(account);
        ArgumentNullException.ThrowIfNull(contentHash);
        var header = new ContainerHeader
        {
            Kind = kind,
            Account = account,
            Signer = signer.PublicKey,
            Name = name,
            Version = version ?? "",
            Size = size,
            ContentHash = contentHash,
            SignedAt = signedAt.ToUnixTimeSeconds()
        };
        // Checked before signing, so a name, version, size or hash that Decode would refuse is
        // never signed. The name is blamed because it is the usual cause.
        var problem = header.Problem();
        if (problem is not null) throw new ArgumentException(problem, nameof(name));
        var payload = header.EncodePayload();
        // The signature is computed from the payload of the unsigned copy. The `with` keeps every
        // field and adds only the payload and signature.
        return header with
        {
            _payload = payload,
            Signature = signer.Sign(RecordEncoding.SigningInput(header.Domain, payload))
        };
    }

    /// <summary>
    /// Whether the signature is genuine and the decoded fields are the ones it covers.
    /// Not whether the signer may have signed: that needs the account's device list.
    /// </summary>
    public bool VerifySignature()
    {
        // A header built without Create or Decode has an empty payload and can never verify, even
        // when its fields look right.
        if (Problem() is not null || _payload.Length == 0) return false;
        if (!SigningKeyPair.Verify(Signer, RecordEncoding.SigningInput(Domain, _payload), Signature))
            return false;
        try
        {
            // The signature covers the payload bytes, not the properties. Decoding them again
            // catches a header whose init properties were changed after decoding, for example with
            // a `with` expression.
            var decoded = DecodePayload(Kind, _payload, Signature);
            return decoded.Account == Account && decoded.Signer == Signer &&
                decoded.Name == Name && decoded.Version == Version &&
                decoded.Size == Size && decoded.ContentHash.AsSpan().SequenceEqual(ContentHash) &&
                decoded.SignedAt == SignedAt;
        }
        catch (FormatException) { return false; }
    }

    /// <summary>Whether the signer is the account's master key or one of its current devices.</summary>
    public bool IsAuthorizedBy(DeviceList devices) =>
        SignedByMasterKey ||
        EncryptionTargets.For(Account, devices).Any(d => d.DeviceKey == Signer);

    /// <summary>The header as the one envelope it signs, and the exact bytes it is stored as.</summary>
    public byte[] Encode() => RecordEncoding.Envelope(_payload, Signature);

    /// <summary>
    /// Decodes a header, checking that it says only things it can say. Nothing is believed
    /// until <see cref="VerifySignature"/> or the container's own check over the content
    /// has also passed over it.
    /// </summary>
    /// <exception cref="FormatException">The bytes aren't a valid header.</exception>
    public static ContainerHeader Decode(ContainerKind kind, ReadOnlyMemory<byte> data)
    {
        // The length is capped before any CBOR parsing, so an oversized header costs nothing to
        // refuse.
        if (data.Length > MaxEncodedLength) throw new FormatException("Container header too large.");

        try
        {
            var (payload, signature) = RecordEncoding.OpenEnvelope(data);
            return DecodePayload(kind, payload, signature);
        }
        catch (Exception ex) when (
            ex is CborContentException or OverflowException or InvalidOperationException or ArgumentException)
        {
            throw new FormatException("Malformed container header.", ex);
        }
    }

    private static ContainerHeader DecodePayload(
        ContainerKind kind, byte[] payload, byte[] signature)
    {
        try
        {
            var reader = RecordEncoding.NewReader(payload);
            // Only a definite count is accepted, so the loop below has a known bound.
            var properties = reader.ReadStartMap() ?? throw new FormatException(
                "Indefinite-length maps are not allowed.");

            UserId? account = null;
            PublicKey? signer = null;
            string? name = null;
            long? size = null;
            byte[]? hash = null;
            long? signedAt = null;
            string version = "";

            for (var i = 0; i < properties; i++)
            {
                // Text or negative keys are refused outright, not skipped.
                if (reader.PeekState() != CborReaderState.UnsignedInteger)
                    throw new FormatException("Header keys are unsigned integers.");
                // If a key appears twice, the later value wins. Unknown keys are skipped, but they
                // are still inside the signed payload bytes.
                switch (reader.ReadUInt64())
                {
                    case KeyAccount: account = new UserId(new PublicKey(reader.ReadByteString())); break;
                    case KeySigner: signer = new PublicKey(reader.ReadByteString()); break;
                    case KeyName: name = reader.ReadTextString(); break;
                    case KeySize: size = reader.ReadInt64(); break;
                    case KeyHash: hash = reader.ReadByteString(); break;
                    case KeySignedAt: signedAt = reader.ReadInt64(); break;
                    case KeyVersion: version = reader.ReadTextString(); break;
                    default: reader.SkipValue(); break;
                }
            }
            // An extra entry beyond the stated count shows up here as a CBOR error and becomes a
            // FormatException.
            reader.ReadEndMap();
            if (reader.BytesRemaining != 0) throw new FormatException("Trailing bytes after the header.");

            var decoded = new ContainerHeader
            {
                Kind = kind,
                Account = account ?? throw new FormatException("No account."),
                Signer = signer ?? throw new FormatException("No signer."),
                Name = name ?? throw new FormatException("No name."),
                Version = version,
                Size = size ?? throw new FormatException("No size."),
                ContentHash = hash ?? throw new FormatException("No hash."),
                SignedAt = signedAt ?? throw new FormatException("No time."),
                Signature = signature,
                _payload = payload
            };
            // The same limits as Create, so nothing decoded can say what could not have been
            // signed.
            return decoded.Problem() is { } problem ? throw new FormatException(problem) : decoded;
        }
        catch (Exception ex) when (
            ex is CborContentException or OverflowException or InvalidOperationException or ArgumentException)
        {
            throw new FormatException("Malformed container header.", ex);
        }
    }

    private string? Problem()
    {
        if (!SafeFileName.IsValid(Name)) return "The name isn't a plain file name.";
        if (Version.Length > MaxVersionLength || Version.Any(char.IsControl))
            return $"Versions are at most {MaxVersionLength} characters, on one line.";
        if (Kind == ContainerKind.File && Version.Length > 0) return "Files have no version.";
        // The limit depends on the kind, so a file-sized body labelled as a package is refused.
        if (Size < 0 || Size > SignedContainer.MaxContentBytes(Kind)) return "The content is too large.";
        // Exactly 32 bytes. The digest is compared with FixedTimeEquals only after the content has
        // been hashed.
        return ContentHash.Length == 32 ? null : "The hash isn't SHA-256.";
    }

    private byte[] EncodePayload()
    {
        var writer = RecordEncoding.NewWriter();
        // The count must match the fields written. A file, whose version is empty, has 6.
        writer.WriteStartMap(definiteLength: Version.Length > 0 ? 7 : 6);
        writer.WriteUInt64(KeyAccount); writer.WriteByteString(Account.Key.Bytes);
        writer.WriteUInt64(KeySigner); writer.WriteByteString(Signer.Bytes);
        writer.WriteUInt64(KeyName); writer.WriteTextString(Name);
        writer.WriteUInt64(KeySize); writer.WriteInt64(Size);
        writer.WriteUInt64(KeyHash); writer.WriteByteString(ContentHash);
        writer.WriteUInt64(KeySignedAt); writer.WriteInt64(SignedAt);
        if (Version.Length > 0) { writer.WriteUInt64(KeyVersion); writer.WriteTextString(Version); }
        writer.WriteEndMap();
        return writer.Encode();
    }
}

/// <summary>
/// A signed file or package once its content has been checked against its signature over
/// the whole file.
/// </summary>
/// <param name="Header">What it says about itself.</param>
/// <param name="SignerAuthorized">
/// Whether the signer is the account's master key or one of its devices as listed — on the
/// device list carried in the container or a newer one it's shown with. A signature alone
/// is what an attacker with their own key could produce.
/// </param>
/// <param name="Content">The content itself, exactly as signed.</param>
public sealed record OpenedContainer(
    ContainerHeader Header, bool SignerAuthorized, byte[] Content);

/// <summary>
/// A signed file or package: its name, its account, its version (packages), its signature
/// and, compressed when the result is smaller, its content — one file to send, carry or
/// keep, that says who made it.
/// </summary>
public static class SignedContainer
{
    /// <summary>The first field of every container, naming the format.</summary>
    public const string Magic = "jaw-container";

    /// <summary>The one format of container; any other version is refused.</summary>
    public const int FormatVersion = 1;

    /// <summary>The extension a signed file carries, so it's recognizable before it's opened.</summary>
    public const string FileExtension = ".JawFile";

    /// <summary>The extension a signed package carries.</summary>
    public const string PackageExtension = ".JawApp";

    /// <summary>The largest content a file carries. A shared article with this much video in it is unusual.</summary>
    public const long MaxFileBytes = 64 * 1024 * 1024;

    /// <summary>
    /// The largest content a package carries: an app of web files and what they're named by,
    /// not a movie.
    /// </summary>
    public const long MaxPackageBytes = 16 * 1024 * 1024;

    /// <summary>The largest content this kind of container carries.</summary>
    public static long MaxContentBytes(ContainerKind kind) =>
        kind == ContainerKind.File ? MaxFileBytes : MaxPackageBytes;

    /// <summary>The extension a container of this kind carries; derived from the kind, not stored.</summary>
    public static string ExtensionFor(ContainerKind kind) =>
        kind == ContainerKind.File ? FileExtension : PackageExtension;

    /// <summary>
    /// Stored as an int in the container, outside the signature. The content hash still binds
    /// whatever it decompresses to.
    /// </summary>
    private const int NoCompression = 0, Deflate = 1;

    /// <summary>
    /// Signs a file or package. The account's master key signs, or one of its devices does
    /// and the device list is bundled to say who. A file has no version; a package has one.
    /// </summary>
    /// <exception cref="ArgumentException">Too much content, or the signer isn't on the device list.</exception>
    public static byte[] Create(
        ContainerKind kind, SigningKeyPair signer, UserId account, DeviceList devices,
        string name, string version, byte[] content, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(signer);
        ArgumentNullException.ThrowIfNull(account);
        ArgumentNullException.ThrowIfNull(content);
        // Refused here with a clear message before anything is hashed. ContainerHeader.Create
        // would also refuse it.
        if (content.Length > MaxContentBytes(kind))
            throw new ArgumentException("The content is too large.", nameof(content));

        var header = ContainerHeader.Create(
            kind, signer, account, name, version, content.Length, SHA256.HashData(content), now);
        // A master-key signature needs no device list, so null is written in its slot.
        var bundled = !header.SignedByMasterKey;
        if (bundled && !header.IsAuthorizedBy(devices))
            throw new ArgumentException(
                "This device isn't on the account's device list.", nameof(devices));

        var compressed = Compress(content);
        // Deflate is kept only when it is strictly smaller. Already-compressed content stays as it
        // is, which avoids making it larger.
        var (stored, compression) = compressed.Length < content.Length
            ? (compressed, Deflate) : (content, NoCompression);

        var writer = RecordEncoding.NewWriter();
        writer.WriteStartArray(definiteLength: 7);
        writer.WriteTextString(Magic);
        writer.WriteInt32(FormatVersion);
        writer.WriteInt32((int)kind);
        writer.WriteByteString(header.Encode());
        if (bundled) writer.WriteByteString(devices.Encode()); else writer.WriteNull();
        writer.WriteInt32(compression);
        writer.WriteByteString(stored);
        writer.WriteEndArray();
        return writer.Encode();
    }

    /// <summary>
    /// Opens a signed file or package, checking its signature over the whole file and
    /// its content against the signed hash — a genuine container with its content
    /// swapped out doesn't pass. The device list it's signed with, or a newer list for
    /// the same account handed in, besides.
    /// </summary>
    /// <exception cref="FormatException">The bytes aren't a signed container, or the signature doesn't match.</exception>
    public static OpenedContainer Open(
        ReadOnlyMemory<byte> data, DeviceList? newerDevices = null)
    {
        try
        {
            var reader = RecordEncoding.NewReader(data);
            // The container is always a 7-element array. A different count means another format,
            // or a file that is not a container.
            if (RecordEncoding.ReadArrayLength(reader) != 7 ||
                reader.ReadTextString() != Magic)
                throw new FormatException("This isn't a Jaw file.");
            if (reader.ReadInt32() != FormatVersion)
                throw new FormatException("This file was made by a newer Jaw.");
            var kind = reader.ReadInt32() switch
            {
                (int)ContainerKind.File => ContainerKind.File,
                (int)ContainerKind.AppPackage => ContainerKind.AppPackage,
                _ => throw new FormatException("Unknown kind of Jaw file.")
            };

            // The kind read from the array chooses the signing domain, so relabelling a file as a
            // package makes its signature fail.
            var header = ContainerHeader.Decode(kind, reader.ReadByteString());
            DeviceList? bundled = null;
            // The device list is optional, and a null means the signer was the master key.
            if (reader.PeekState() == CborReaderState.Null)
                reader.ReadNull();
            else
                bundled = DeviceList.Decode(reader.ReadByteString());
            var compression = reader.ReadInt32();
            var stored = reader.ReadByteString();
            reader.ReadEndArray();
            if (reader.BytesRemaining != 0) throw new FormatException("Trailing bytes after the Jaw file.");

            if (!header.VerifySignature())
                throw new FormatException(
                    "The signature doesn't match: the file was changed or isn't genuine.");
            // A newer list is used only if it is for the same account and its sequence is not
            // behind the bundled one. A list for another account is ignored, and the bundled one
            // is used.
            var devices = newerDevices is not null && newerDevices.Id == header.Account &&
                (bundled is null || newerDevices.Sequence >= bundled.Sequence)
                ? newerDevices : bundled;
            // An unauthorized signer still opens, but is reported as such. Only a bad signature or
            // bad content throws.
            var authorized = header.IsAuthorizedBy(devices);

            var content = compression switch
            {
                NoCompression => stored,
                Deflate => Decompress(stored, header.Size),
                _ => throw new FormatException("Unknown compression.")
            };
            // Checked for stored content as well, since NoCompression skips Decompress and its
            // length check.
            if (content.Length != header.Size ||
                !CryptographicOperations.FixedTimeEquals(SHA256.HashData(content), header.ContentHash))
                throw new FormatException("The content doesn't match its signature: the file was changed.");

            return new OpenedContainer(header, authorized, content);
        }
        catch (Exception ex) when (
            ex is CborContentException or OverflowException or InvalidOperationException or
                  ArgumentException or InvalidDataException)
        {
            throw new FormatException("This isn't a valid Jaw file.", ex);
        }
    }

    /// <summary>Deflates the content at the optimal level.</summary>
    private static byte[] Compress(byte[] content)
    {
        using var output = new MemoryStream();
        // The inner using must end before ToArray so the deflate stream flushes its last block
        // into output.
        using (var deflate = new DeflateStream(output, CompressionLevel.Optimal, leaveOpen: true))
            deflate.Write(content);
        return output.ToArray();
    }

    /// <summary>Reads back exactly the signed length: no more and no less is accepted.</summary>
    private static byte[] Decompress(byte[] stored, long expected)
    {
        using var input = new MemoryStream(stored, writable: false);
        using var deflate = new DeflateStream(input, CompressionMode.Decompress);
        // The buffer is allocated at the signed size. It is at most MaxFileBytes because of the
        // header checks.
        var content = new byte[expected];
        var read = 0;
        while (read < content.Length)
        {
            var n = deflate.Read(content, read, content.Length - read);
            if (n == 0) throw new FormatException("The content is shorter than signed.");
            read += n;
        }
        // One extra byte read proves the stream holds nothing beyond the signed length.
        if (deflate.ReadByte() != -1)
            throw new FormatException("The content is longer than signed.");
        return content;
    }
}
