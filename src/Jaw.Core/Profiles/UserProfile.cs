using System.Formats.Cbor;
using System.Security.Cryptography;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Objects;
using Jaw.Core.Records;

namespace Jaw.Core.Profiles
{
    /// <summary>
    /// A user's public profile: name, status, picture, bio, links, promoted room.
    /// <para>
    /// <b>Version 1</b> (<see cref="Domain"/>) signs a small fixed payload.
    /// </para>
    /// <para>
    /// <b>Version 2</b> (<see cref="DomainV2"/>) adds <see cref="Bio"/>, <see cref="Links"/>
    /// and <see cref="PromotedRoom"/>, and signs a list of per-field hashes rather than the
    /// values themselves: the values travel beside the signed payload and each is checked
    /// against its <see cref="FieldHash">hash</see>.
    /// </para>
    /// </summary>
    /// <remarks>
    /// <para>Wire format V1:</para>
    /// <list type="bullet">
    /// <item>Payload: array(8), [User.Key bytes, Signer bytes, DisplayName text, StatusMessage text, StatusUntil, Picture?, Sequence, IssuedAt]</item>
    /// <item>On the wire: array(2), [bstr(payload), bstr(signature)]</item>
    /// <item>Capped at <see cref="MaxV1Length"/>.</item>
    /// </list>
    ///
    /// <para>Wire format V2:</para>
    /// <list type="bullet">
    /// <item>Payload: array(6), [2, User.Key bytes, Signer bytes, Sequence, IssuedAt, field-hash list]</item>
    /// <item>A field-hash list: array(n) of [key, bstr(32)], keys strictly ascending.</item>
    /// <item>On the wire: array(3), [bstr(payload), bstr(signature), map of key to bstr(value)]</item>
    /// <item>Capped at <see cref="MaxEncodedLength"/>.</item>
    /// </list>
    /// </remarks>
    public sealed record UserProfile : ISignedRecord<UserId>
    {
        /// <summary>Signing domain for <see cref="Version"/> 1.</summary>
        public const string Domain = "jaw/user-profile/v1";
        /// <summary>Signing domain for <see cref="Version"/> 2.</summary>
        public const string DomainV2 = "jaw/user-profile/v2";
        /// <summary>
        /// Domain of the hash each field of a <see cref="Version">v2</see> profile is signed
        /// through, taken over <c>[field key, value bytes]</c>.
        /// </summary>
        public const string FieldDomain = "jaw/user-profile-field/v2";
        public const int MaxStatusLength = 128;
        public const int MaxDisplayNameLength = 64;
        /// <summary>How long a <see cref="Bio"/> may be, in characters.</summary>
        public const int MaxBioLength = 300;
        /// <summary>Most <see cref="Links">links</see> a profile carries.</summary>
        public const int MaxLinks = 5;
        /// <summary>The most a <see cref="Version">v2</see> profile may encode.</summary>
        public const int MaxEncodedLength = 4096;
        /// <summary>The most a <see cref="Version">v1</see> profile may encode.</summary>
        public const int MaxV1Length = 1536;
        /// <summary>The most input <see cref="Decode"/> accepts.</summary>
        public const int MaxInputLength = 65536;
        /// <summary>Most fields one (newer-version) profile may carry, and so most one signature will ever vouch for.</summary>
        public const int MaxFields = 32;
        /// <summary>The highest field key a field-hash list may name.</summary>
        public const int MaxFieldKey = 1023;

        public required UserId Id { get; init; }
        public required PublicKey Signer { get; init; }
        public int Version { get; init; } = 1;
        public string DisplayName { get; init; } = "";
        public string StatusMessage { get; init; } = "";
        public long StatusUntil { get; init; }
        /// <summary>Whatever picture the person has advertised. Optional.</summary>
        public PictureRef? Picture { get; init; }
        /// <summary>A person's bio, one or more lines, at most <see cref="MaxBioLength"/> characters.</summary>
        public string Bio { get; init; } = "";
        public IReadOnlyList<ProfileLink> Links { get; init; } = [];
        /// <summary>A chat room this person wants promoted, carried as its bare <see cref="SealedObjectId">object id</see>.</summary>
        public SealedObjectId? PromotedRoom { get; init; }
        public required ulong Sequence { get; init; }
        public required long IssuedAt { get; init; }
        public byte[] Signature { get; init; } = [];
        /// <summary>
        /// Each field's <see cref="FieldHash">hash</see>, by key. Only for
        /// <see cref="Version">v2</see>, where the list is part of the
        /// <see cref="EncodePayloadV2">signed payload</see>.
        /// </summary>
        public IReadOnlyList<(int key, byte[] hash)> FieldHashes { get; init; } = [];

        /// <summary>Whether the master <see cref="UserId"/> key itself signed this, rather than a device.</summary>
        public bool SignedByMasterKey =>
            Signer == Id.Key;

        /// <summary>The status message as of <paramref name="now"/>: empty once it has expired.</summary>
        public string StatusAt(DateTimeOffset now) =>
            StatusUntil == 0 || now.ToUnixTimeSeconds() < StatusUntil
                ? StatusMessage
                : "";

        /// <summary>Signs a <see cref="Version">version-1</see> profile.</summary>
        public static UserProfile Create(
            SigningKeyPair signer,
            UserId user,
            string displayName,
            string statusMessage,
            long statusUntil,
            PictureRef? picture,
            ulong sequence,
            DateTimeOffset issuedAt)
        {
            ArgumentNullException.ThrowIfNull(signer);
            ArgumentNullException.ThrowIfNull(user);
            ArgumentNullException.ThrowIfNull(displayName);
            ArgumentNullException.ThrowIfNull(statusMessage);

            var profile = new UserProfile
            {
                Id = user,
                Signer = signer.PublicKey,
                DisplayName = displayName.Trim(),
                StatusMessage = statusMessage.Trim(),
                StatusUntil = statusUntil,
                Picture = picture,
                Sequence = sequence,
                IssuedAt = issuedAt.ToUnixTimeSeconds()
            };

            if (!profile.IsWithinLimits())
                throw new ArgumentException(
                    $"Display names are at most {MaxDisplayNameLength} characters and status messages {MaxStatusLength}, each on one line.",
                    nameof(statusMessage));

            // The signature is taken over the payload of the unsigned copy. The with-expression
            // keeps every other value, so the signed and returned profiles match.
            return profile with
            {
                Signature = signer.Sign(
                    RecordEncoding.SigningInput(Domain, profile.EncodePayload()))
            };
        }

        /// <summary><see cref="Create(SigningKeyPair, UserId, string, string, long, PictureRef?, ulong, DateTimeOffset)">Signs a v1 profile</see> with the master key itself, for that key's own user and with no display name.</summary>
        public static UserProfile Create(
            SigningKeyPair masterKey,
            string statusMessage,
            long statusUntil,
            PictureRef? picture,
            ulong sequence,
            DateTimeOffset issuedAt)
        {
            ArgumentNullException.ThrowIfNull(masterKey);
            // The user id is built from the master key's own public key, so SignedByMasterKey is
            // true for the result.
            return Create(masterKey, new UserId(masterKey.PublicKey), "", statusMessage, statusUntil, picture, sequence, issuedAt);
        }

        /// <summary>
        /// Signs a <see cref="Version">version-2</see> profile: every field's
        /// <see cref="FieldHash">hash</see> is computed and signed with the payload.
        /// </summary>
        public static UserProfile CreateV2(
            SigningKeyPair signer,
            UserId user,
            string displayName,
            string statusMessage,
            long statusUntil,
            PictureRef? picture,
            ProfileDetails details,
            ulong sequence,
            DateTimeOffset issuedAt)
        {
            ArgumentNullException.ThrowIfNull(signer);
            ArgumentNullException.ThrowIfNull(user);
            ArgumentNullException.ThrowIfNull(displayName);
            ArgumentNullException.ThrowIfNull(statusMessage);
            ArgumentNullException.ThrowIfNull(details);

            var profile = new UserProfile
            {
                Version = 2,
                Id = user,
                Signer = signer.PublicKey,
                DisplayName = displayName.Trim(),
                StatusMessage = statusMessage.Trim(),
                StatusUntil = statusUntil,
                Picture = picture,
                Bio = NormalizeBio(details.Bio),
                Links = [.. details.Links.Select(l => new ProfileLink(l.Label.Trim(), l.Url.Trim()))],
                PromotedRoom = details.PromotedRoom,
                Sequence = sequence,
                IssuedAt = issuedAt.ToUnixTimeSeconds()
            };

            // Limits are checked first, so a value that breaks them is never hashed or signed.
            if (profile.FieldProblem() is { } problem)
                throw new ArgumentException(problem, nameof(details));

            // FieldHashes must be filled before EncodePayloadV2 runs, because the payload embeds
            // the list. The signature covers the hashes, not the values.
            profile = profile with
            {
                FieldHashes = [.. profile.FieldValues().Select(f => (f.key, FieldHash(f.key, f.value)))]
            };

            var signed = profile with
            {
                Signature = signer.Sign(
                    RecordEncoding.SigningInput(DomainV2, profile.EncodePayloadV2()))
            };

            // Size is checked on the full encoding after signing, because the signature's bytes
            // count toward MaxEncodedLength.
            if (signed.Encode().Length > MaxEncodedLength)
                throw new ArgumentException(
                    "This profile is too big: shorten the bio, the links or the status.",
                    nameof(details));

            return signed;
        }

        /// <summary>
        /// Verifies the signature against <see cref="Signer"/>. Whether that signer may speak
        /// for <see cref="Id"/> is <see cref="IsAuthorizedBy">a separate check</see>.
        /// </summary>
        public bool VerifySignature() =>
            Version switch
            {
                1 => IsWithinLimits() &&
                    SigningKeyPair.Verify(Signer, RecordEncoding.SigningInput(Domain, EncodePayload()), Signature),
                2 => FieldProblem() is null &&
                    HashListIsValid(FieldHashes) &&
                    FieldValues().All(f =>
                        TryListed(FieldHashes, f.key, out var expected) &&
                        CryptographicOperations.FixedTimeEquals(expected, FieldHash(f.key, f.value))) &&
                    SigningKeyPair.Verify(Signer, RecordEncoding.SigningInput(DomainV2, EncodePayloadV2()), Signature),
                _ => false
            };

        /// <summary>Whether <see cref="Signer"/> is allowed to speak for this person's <see cref="UserId"/>: the master key itself, or a device key among the targets of <paramref name="devices"/>.</summary>
        public bool IsAuthorizedBy(DeviceList devices)
            => SignedByMasterKey || EncryptionTargets.For(Id, devices).Any(d => d.DeviceKey == Signer);

        /// <summary>The stream payload: <see cref="RecordEncoding.Envelope">one signed envelope</see> for <see cref="Version">version 1</see>; for version 2, the signed payload, the signature and each field's value.</summary>
        public byte[] Encode()
        {
            // Any version other than 1 is written in the v2 three-element shape.
            if (Version == 1)
                return RecordEncoding.Envelope(EncodePayload(), Signature);

            var values = FieldValues();
            var writer = RecordEncoding.NewWriter();
            writer.WriteStartArray(3);
            writer.WriteByteString(EncodePayloadV2());
            writer.WriteByteString(Signature);
            writer.WriteStartMap(values.Count);
            foreach (var (key, value) in values)
            {
                writer.WriteInt32(key);
                writer.WriteByteString(value);
            }
            writer.WriteEndMap();
            writer.WriteEndArray();
            return writer.Encode();
        }

        /// <summary>
        /// Decodes either version off the wire: a two-element envelope no longer than
        /// <see cref="MaxV1Length"/> is version 1, a three-element array is version 2.
        /// Anything else, or anything malformed, throws <see cref="FormatException"/>.
        /// </summary>
        public static UserProfile Decode(ReadOnlyMemory<byte> data)
        {
            if (data.Length > MaxInputLength)
                throw new FormatException("User profile too large.");

            try
            {
                var reader = RecordEncoding.NewReader(data);

                return RecordEncoding.ReadArrayLength(reader) switch
                {
                    2 when data.Length <= MaxV1Length => DecodeV1(data),
                    3 => DecodeV2(reader),
                    _ => throw new FormatException("User profile too large or of an unknown shape.")
                };
            }
            catch (Exception ex) when (ex is CborContentException or OverflowException or InvalidOperationException or ArgumentException)
            {
                // Only these reader and argument errors are wrapped. A FormatException thrown
                // inside the try already has the right type and passes straight through.
                throw new FormatException("Malformed user profile.", ex);
            }
        }

        /// <summary>The <c>[payload, signature]</c> pair a v1 profile is.</summary>
        private static UserProfile DecodeV1(ReadOnlyMemory<byte> data)
        {
            var (payload, signature) = RecordEncoding.OpenEnvelope(data);

            var reader = RecordEncoding.NewReader(payload);
            reader.ReadStartArray();
            var user = new UserId(new PublicKey(reader.ReadByteString()));
            var signer = new PublicKey(reader.ReadByteString());
            var displayName = reader.ReadTextString();
            var statusMessage = reader.ReadTextString();
            var statusUntil = reader.ReadInt64();
            var picture = PictureRef.ReadOptional(reader);
            var sequence = reader.ReadUInt64();
            var issuedAt = reader.ReadInt64();
            reader.ReadEndArray();

            return new UserProfile
            {
                Id = user,
                Signer = signer,
                DisplayName = displayName,
                StatusMessage = statusMessage,
                StatusUntil = statusUntil,
                Picture = picture,
                Sequence = sequence,
                IssuedAt = issuedAt,
                Signature = signature
            };
        }

        /// <summary>
        /// The rest of a version-2 <paramref name="r">envelope</paramref>: the signed payload
        /// (<c>[2, User, Signer, Sequence, IssuedAt, field-hash list]</c>), the signature,
        /// and a map of field values keyed by number. Every value has to match its signed
        /// hash; a field this code cannot read, or whose value breaks the limits, is left
        /// unset.
        /// </summary>
        private static UserProfile DecodeV2(CborReader r)
        {
            var payload = r.ReadByteString();
            var signature = r.ReadByteString();
            // A definite count is needed to cap the field number before allocating.
            var count = r.ReadStartMap() ?? throw new FormatException("Indefinite-length maps are not allowed.");
            // The cap is checked before the list is sized, so a huge declared count allocates
            // nothing.
            if (count > MaxFields) throw new FormatException("Too many profile fields.");
            var values = new List<(int key, byte[] value)>(count);
            // A key may appear more than once. Each occurrence is checked against the same hash,
            // and the later one is applied over the earlier.
            for (var i = 0; i < count; i++) values.Add((r.ReadInt32(), r.ReadByteString()));
            r.ReadEndMap();
            r.ReadEndArray();
            // Nothing may follow the outer array, so two concatenated profiles are rejected.
            if (r.BytesRemaining != 0)
                throw new FormatException("Trailing bytes.");

            var h = RecordEncoding.NewReader(payload);
            // The inner payload must itself say version 2. A negative or oversized number throws
            // from ReadUInt32 and surfaces as a malformed profile.
            if (RecordEncoding.ReadArrayLength(h) != 6 || h.ReadUInt32() != 2)
                throw new FormatException("Not a v2 profile.");
            var user = new UserId(new PublicKey(h.ReadByteString()));
            var signer = new PublicKey(h.ReadByteString());
            var sequence = h.ReadUInt64();
            var issuedAt = h.ReadInt64();

            var hashCount = RecordEncoding.ReadArrayLength(h);
            // This uses the same cap as the value map, because every carried value needs its own
            // listed hash.
            if (hashCount > MaxFields) throw new FormatException("Too many profile fields.");
            var hashes = new List<(int key, byte[] hash)>(hashCount);
            for (var i = 0; i < hashCount; i++)
            {
                if (RecordEncoding.ReadArrayLength(h) != 2)
                    throw new FormatException("Bad field hash.");
                hashes.Add((h.ReadInt32(), h.ReadByteString()));
                h.ReadEndArray();
            }
            h.ReadEndArray();
            h.ReadEndArray();
            // Strictly ascending keys, so the first match `TryListed` finds is the only one.
            if (h.BytesRemaining != 0 || !HashListIsValid(hashes))
                throw new FormatException("Bad field list.");

            // Only header values come from the payload here. Every field stays at its default
            // until a matching value is applied below.
            var profile = new UserProfile
            {
                Version = 2,
                Id = user,
                Signer = signer,
                Sequence = sequence,
                IssuedAt = issuedAt,
                Signature = signature,
                FieldHashes = hashes
            };

            // A hash listed with no value in the map leaves that field at its default. Only values
            // actually carried are applied.
            foreach (var (key, value) in values)
            {
                // The hash is checked before ReadField, so every carried value must appear in the
                // signed list, even under a key this code cannot read. A value with no listed hash
                // fails the whole decode, while an unreadable but listed value is only left unset.
                if (!TryListed(hashes, key, out var expected)
                    || !CryptographicOperations.FixedTimeEquals(expected, FieldHash(key, value)))
                    throw new FormatException("A profile field doesn't match what was signed.");
                profile = ReadField(profile, key, value);
            }
            // Input up to MaxInputLength is accepted for reading, so the rebuilt profile is held
            // to the same MaxEncodedLength that CreateV2 enforces.
            if (profile.Encode().Length > MaxEncodedLength)
                throw new FormatException("User profile too large.");
            return profile;
        }

        /// <summary>
        /// Applies one decoded field to <paramref name="profile"/>. An unknown key, a value
        /// that cannot be read or has bytes left over, a value that breaks this type's
        /// limits, or one that would not be written back as this field leaves the profile
        /// as it was.
        /// </summary>
        private static UserProfile ReadField(UserProfile profile, int key, byte[] value)
        {
            try
            {
                var r = RecordEncoding.NewReader(value);
                UserProfile? next = (ProfileField)key switch
                {
                    ProfileField.DisplayName => profile with { DisplayName = r.ReadTextString() },
                    ProfileField.Status => profile with { StatusMessage = r.ReadTextString() },
                    ProfileField.StatusUntil => profile with { StatusUntil = r.ReadInt64() },
                    ProfileField.Picture => profile with { Picture = PictureRef.ReadOptional(r) },
                    ProfileField.Bio => profile with { Bio = r.ReadTextString() },
                    ProfileField.Links => profile with { Links = ReadLinks(r) },
                    ProfileField.PromotedRoom => profile with { PromotedRoom = new SealedObjectId(r.ReadByteString()) },
                    _ => null
                };
                // Bytes left after the value, or an unknown key, leave the profile as it was.
                if (next is null || r.BytesRemaining != 0)
                    return profile;
                // Keeps the field only if FieldValues would write it back under the same key. An
                // empty display name, empty status or a StatusUntil of 0 decodes without error,
                // but FieldValues leaves it out. Accepting it would make the re-encoded field set
                // differ from the signed hash list.
                return next.FieldProblem() is null && next.FieldValues().Any(f => f.key == key)
                    ? next
                    : profile;
            }
            catch (Exception ex) when (ex is CborContentException or OverflowException or InvalidOperationException or ArgumentException or FormatException)
            {
                return profile;
            }
        }

        /// <summary>Reads the links field: at most <see cref="MaxLinks"/> <c>[label, url]</c> pairs.</summary>
        private static List<ProfileLink> ReadLinks(CborReader r)
        {
            var count = RecordEncoding.ReadArrayLength(r);
            // This checks the count before allocating. More than MaxLinks makes ReadField leave
            // Links unset.
            if (count > MaxLinks) throw new FormatException("Too many links.");
            var links = new List<ProfileLink>(count);
            for (var i = 0; i < count; i++)
            {
                if (RecordEncoding.ReadArrayLength(r) != 2)
                    throw new FormatException("Bad link.");
                links.Add(new ProfileLink(r.ReadTextString(), r.ReadTextString()));
                r.ReadEndArray();
            }
            r.ReadEndArray();
            return links;
        }

        /// <summary>
        /// Each set field, by number, with its value encoded as cbor: what a v2 profile
        /// signs through <see cref="FieldHash"/> and carries on the wire. Empty fields are
        /// left out.
        /// </summary>
        private List<(int key, byte[] value)> FieldValues()
        {
            var fields = new List<(int key, byte[] value)>();
            void Add(ProfileField key, Action<CborWriter> write)
            {
                var w = RecordEncoding.NewWriter();
                write(w);
                fields.Add(((int)key, w.Encode()));
            }

            // Empty or zero fields are left out, so a field set to its default and an absent field
            // encode, hash and sign identically.
            if (DisplayName.Length > 0) Add(ProfileField.DisplayName, w => w.WriteTextString(DisplayName));
            if (StatusMessage.Length > 0) Add(ProfileField.Status, w => w.WriteTextString(StatusMessage));
            if (StatusUntil != 0) Add(ProfileField.StatusUntil, w => w.WriteInt64(StatusUntil));
            if (Picture is { } picture) Add(ProfileField.Picture, picture.Write);
            if (Bio.Length > 0) Add(ProfileField.Bio, w => w.WriteTextString(Bio));
            if (Links.Count > 0)
                Add(ProfileField.Links, w =>
                {
                    w.WriteStartArray(Links.Count);
                    foreach (var link in Links)
                    {
                        w.WriteStartArray(2);
                        w.WriteTextString(link.Label);
                        w.WriteTextString(link.Url);
                        w.WriteEndArray();
                    }
                    w.WriteEndArray();
                });
            if (PromotedRoom is { } room) Add(ProfileField.PromotedRoom, w => w.WriteByteString(room.Bytes));

            return fields;
        }

        /// <summary>
        /// The digest a field is signed through: its number and value, under
        /// <see cref="FieldDomain"/>.
        /// </summary>
        private static byte[] FieldHash(int key, byte[] value)
        {
            var w = RecordEncoding.NewWriter();
            w.WriteStartArray(2);
            w.WriteInt32(key);
            w.WriteByteString(value);
            w.WriteEndArray();
            return SHA256.HashData(RecordEncoding.SigningInput(FieldDomain, w.Encode()));
        }

        private static bool TryListed(IReadOnlyList<(int key, byte[] hash)> hashes, int key, out byte[] hash)
        {
            // This is a linear scan that returns the first match. The list holds at most MaxFields
            // entries with unique keys, so there is only one.
            foreach (var (k, h) in hashes)
                if (k == key) { hash = h; return true; }
            hash = [];
            return false;
        }

        /// <summary>
        /// Whether a field-hash list is well formed: at most <see cref="MaxFields"/> entries,
        /// keys strictly ascending from 1 up to <see cref="MaxFieldKey"/>, each hash 32 bytes.
        /// </summary>
        private static bool HashListIsValid(IReadOnlyList<(int key, byte[] hash)> hashes)
        {
            if (hashes.Count > MaxFields) return false;
            var last = 0;
            foreach (var (key, hash) in hashes)
            {
                // Since last starts at 0, the first key must be at least 1. Each later key must
                // exceed the previous one, so duplicates are rejected too.
                if (key <= last || key > MaxFieldKey || hash.Length != SHA256.HashSizeInBytes) return false;
                last = key;
            }
            return true;
        }

        /// <summary>The v2 signed payload: version 2, the user and signer keys, <see cref="Sequence"/>, <see cref="IssuedAt"/> and <see cref="FieldHashes"/>.</summary>
        private byte[] EncodePayloadV2()
        {
            var writer = RecordEncoding.NewWriter();
            writer.WriteStartArray(6);
            writer.WriteUInt32(2);
            writer.WriteByteString(Id.Key.Bytes);
            writer.WriteByteString(Signer.Bytes);
            writer.WriteUInt64(Sequence);
            writer.WriteInt64(IssuedAt);
            writer.WriteStartArray(FieldHashes.Count);
            foreach (var (key, hash) in FieldHashes)
            {
                writer.WriteStartArray(2);
                writer.WriteInt32(key);
                writer.WriteByteString(hash);
                writer.WriteEndArray();
            }
            writer.WriteEndArray();
            writer.WriteEndArray();
            return writer.Encode();
        }

        /// <summary>True for a single line of at most <paramref name="maxLength"/> characters with no control characters.</summary>
        public static bool IsPlainLine(string text, int maxLength) =>
            text.Length <= maxLength && !text.Any(char.IsControl);

        /// <summary>True for a plausible <see cref="Bio"/>: at most <see cref="MaxBioLength"/> characters, with no control characters other than line feeds.</summary>
        public static bool IsBio(string text) =>
            text.Length <= MaxBioLength
            && !text.Any(c => char.IsControl(c) && c != '\n');

        /// <summary>A bio's signed form: CRLF and bare CR become LF, and the edges are trimmed.</summary>
        public static string NormalizeBio(string text)
        {
            ArgumentNullException.ThrowIfNull(text);
            // CRLF is replaced before bare CR, so "a\r\nb" becomes "a\nb" and not "a\n\nb".
            // Trimming comes last so edge line breaks go too.
            return text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Trim();
        }

        /// <summary>Why this profile breaks its limits, or <c>null</c>.</summary>
        public string? FieldProblem() =>
            (IsWithinLimits() ? null : $"Display names are at most {MaxDisplayNameLength} characters and status messages {MaxStatusLength}, each on one line.")
            ?? (IsBio(Bio) ? null : $"A bio is at most {MaxBioLength} characters.")
            ?? (Links.Count > MaxLinks ? $"At most {MaxLinks} links." : null)
            ?? Links.Select(l => ProfileLink.Problem(l.Label, l.Url)).FirstOrDefault(p => p is not null);

        /// <summary>
        /// A negative StatusUntil is rejected, and 0 means the status never expires.
        /// </summary>
        private bool IsWithinLimits()
            => IsPlainLine(DisplayName, MaxDisplayNameLength)
            && IsPlainLine(StatusMessage, MaxStatusLength)
            && StatusUntil >= 0;

        /// <summary>The v1 signed payload.</summary>
        private byte[] EncodePayload()
        {
            var writer = RecordEncoding.NewWriter();
            writer.WriteStartArray(8);
            writer.WriteByteString(Id.Key.Bytes);
            writer.WriteByteString(Signer.Bytes);
            writer.WriteTextString(DisplayName);
            writer.WriteTextString(StatusMessage);
            writer.WriteInt64(StatusUntil);
            PictureRef.WriteOptional(writer, Picture);
            writer.WriteUInt64(Sequence);
            writer.WriteInt64(IssuedAt);
            writer.WriteEndArray();
            return writer.Encode();
        }
    }
}
