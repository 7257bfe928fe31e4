/*
 * Encodes and decodes the profile-exchange messages as CBOR, using writers and readers from
 * RecordEncoding. The messages are want requests, found answers carrying signed profiles, picture
 * requests, presence choices, user lists, availability and last-seen pairs, and node profile
 * drafts. Every decoder runs through Read, which demands that the whole buffer is consumed and
 * turns reader errors into FormatException. List messages pass their counts through Check against
 * MaxIds. Found answers keep only the records that decode and pass signature verification.
 */
using System.Formats.Cbor;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Profiles;
using Jaw.Core.Records;

namespace Jaw.Core.Protocol;

/// <summary>
/// Encodings for profile records, availability and wants - cross-platform
/// byte-for-byte. Hostile input raises <see cref="FormatException"/>;
/// the read must be bounded, exact, and end at the buffer's last byte.
/// </summary>
public static class ProfileMessages
{
    /// <summary>What a node believes about a peer's presence.</summary>
    public enum Availability : byte
    {
        /// <summary>
        /// These numbers are the wire values; DecodePresence silently drops any value above Busy
        /// (3).
        /// </summary>
        Offline = 0,
        Online = 1,
        Away = 2,
        Busy = 3,
    }

    /// <summary>A member's own choice of presence.</summary>
    public enum PresenceChoice : byte
    {
        /// <summary>
        /// DecodeChoice rejects any value above Invisible (3), so that bound tracks the last member
        /// here.
        /// </summary>
        Online = 0,
        Away = 1,
        Busy = 2,
        Invisible = 3,
    }

    /// <summary>The most ids one request carries.</summary>
    public const int MaxIds = 200;

    /// <summary>A request naming what a node wants.</summary>
    public sealed record Want(
        IReadOnlyList<UserId> Users,
        IReadOnlyList<NodeId> Nodes);

    /// <summary>
    /// Returns what a node knows of the named ids, each record exactly as its owner
    /// signed it.
    /// </summary>
    public sealed record Found(
        IReadOnlyList<UserProfile> Users,
        IReadOnlyList<NodeProfile> Nodes);

    /// <summary>Asks for one picture by the hash a profile committed to.</summary>
    public sealed record PictureRequest(byte[] Hash, PublicKey Owner, bool OwnerIsNode);

    /// <summary>What a node proposes as its own profile.</summary>
    public sealed record NodeProfileDraft(string Name, string Description, PictureRef? Picture);

    /// <summary>
    /// Writes a two-element array: the user keys, then the node keys, each as an array of raw key
    /// byte strings.
    /// </summary>
    public static byte[] EncodeWant(Want want)
    {
        ArgumentNullException.ThrowIfNull(want);
        // The limit applies to users and nodes together, so 150 users plus 60 nodes (210) throws
        // FormatException even on the encoding side.
        Check(want.Users.Count + want.Nodes.Count);
        CborWriter writer = RecordEncoding.NewWriter();
        writer.WriteStartArray(2);
        WriteKeys(writer, want.Users.Select(u => u.Key));
        WriteKeys(writer, want.Nodes.Select(n => n.Key));
        writer.WriteEndArray();
        return writer.Encode();
    }

    /// <summary>
    /// Must read exactly the shape EncodeWant writes, and Read rejects any bytes left over.
    /// </summary>
    public static Want DecodeWant(byte[] body)
    {
        return Read(body, r =>
        {
            r.ReadStartArray();
            List<UserId> users = ReadKeys(r).Select(k => new UserId(k)).ToList();
            List<NodeId> nodes = ReadKeys(r).Select(k => new NodeId(k)).ToList();
            r.ReadEndArray();
            // ReadKeys checks each array alone, so 150 users and 60 nodes both pass there; this
            // combined check catches the total of 210.
            Check(users.Count + nodes.Count);
            return new Want(users, nodes);
        });
    }

    /// <summary>
    /// Each profile goes in as its own encoded bytes inside a byte string, so the receiver decodes
    /// and verifies exactly the bytes that were signed.
    /// </summary>
    public static byte[] EncodeFound(Found found)
    {
        ArgumentNullException.ThrowIfNull(found);
        Check(found.Users.Count + found.Nodes.Count);
        CborWriter writer = RecordEncoding.NewWriter();
        writer.WriteStartArray(2);
        writer.WriteStartArray(found.Users.Count);
        foreach (UserProfile profile in found.Users)
        {
            writer.WriteByteString(profile.Encode());
        }

        writer.WriteEndArray();
        writer.WriteStartArray(found.Nodes.Count);
        foreach (NodeProfile profile in found.Nodes)
        {
            writer.WriteByteString(profile.Encode());
        }

        writer.WriteEndArray();
        writer.WriteEndArray();
        return writer.Encode();
    }

    public static Found DecodeFound(byte[] body)
    {
        return Read(body, r =>
        {
            r.ReadStartArray();
            // Profiles that fail to decode or whose signature does not verify are left out, so
            // Found may hold fewer items than the sender wrote.
            List<UserProfile> users = ReadVerified(r, UserProfile.Decode, p => p.VerifySignature());
            List<NodeProfile> nodes = ReadVerified(r, NodeProfile.Decode, p => p.VerifySignature());
            r.ReadEndArray();
            return new Found(users, nodes);
        });
    }

    /// <summary>
    /// Layout: [hash, owner key bytes, owner-is-node flag]; the hash length is not checked when
    /// encoding, only when decoding.
    /// </summary>
    public static byte[] EncodePictureRequest(PictureRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        CborWriter writer = RecordEncoding.NewWriter();
        writer.WriteStartArray(3);
        writer.WriteByteString(request.Hash);
        writer.WriteByteString(request.Owner.Bytes);
        writer.WriteBoolean(request.OwnerIsNode);
        writer.WriteEndArray();
        return writer.Encode();
    }

    /// <summary>
    /// The owner bytes go straight into PublicKey; if that constructor throws ArgumentException,
    /// Read reports it as FormatException.
    /// </summary>
    public static PictureRequest DecodePictureRequest(byte[] body)
    {
        return Read(body, r =>
        {
            r.ReadStartArray();
            byte[] hash = r.ReadByteString();
            PublicKey owner = new(r.ReadByteString());
            bool isNode = r.ReadBoolean();
            r.ReadEndArray();
            // The check runs after the closing array, so a hash of, say, 20 bytes in an otherwise
            // well-formed message still fails.
            if (hash.Length != 32)
            {
                throw new FormatException("Bad picture hash.");
            }

            return new PictureRequest(hash, owner, isNode);
        });
    }

    /// <summary>
    /// The choice is written as a plain unsigned integer of its byte value, for example Away as 1.
    /// </summary>
    public static byte[] EncodeChoice(PresenceChoice choice)
    {
        CborWriter writer = RecordEncoding.NewWriter();
        writer.WriteUInt32((byte)choice);
        return writer.Encode();
    }

    public static PresenceChoice DecodeChoice(byte[] body)
    {
        return Read(body, r =>
        {
            uint value = r.ReadUInt32();
            // Invisible is 3, so a value of 4 or more is an error here rather than being skipped.
            if (value > (byte)PresenceChoice.Invisible)
            {
                throw new FormatException("Unknown presence choice.");
            }

            return (PresenceChoice)value;
        });
    }

    /// <summary>
    /// Unlike a want, this is a bare array of key byte strings with no outer wrapper.
    /// </summary>
    public static byte[] EncodeUsers(IReadOnlyCollection<UserId> users)
    {
        ArgumentNullException.ThrowIfNull(users);
        Check(users.Count);
        CborWriter writer = RecordEncoding.NewWriter();
        WriteKeys(writer, users.Select(u => u.Key));
        return writer.Encode();
    }

    public static IReadOnlyList<UserId> DecodeUsers(byte[] body)
    {
        return Read(body, r =>
        {
            List<UserId> users = ReadKeys(r).Select(k => new UserId(k)).ToList();
            Check(users.Count);
            return users;
        });
    }

    /// <summary>
    /// Each entry is a two-element array of user key bytes and the availability number.
    /// </summary>
    public static byte[] EncodePresence(IReadOnlyCollection<KeyValuePair<UserId, Availability>> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        Check(entries.Count);
        CborWriter writer = RecordEncoding.NewWriter();
        writer.WriteStartArray(entries.Count);
        foreach ((UserId user, Availability availability) in entries)
        {
            writer.WriteStartArray(2);
            writer.WriteByteString(user.Key.Bytes);
            writer.WriteUInt32((byte)availability);
            writer.WriteEndArray();
        }

        writer.WriteEndArray();
        return writer.Encode();
    }

    public static IReadOnlyList<KeyValuePair<UserId, Availability>> DecodePresence(byte[] body)
    {
        return Read(body, r =>
        {
            // The declared length is checked before the list is given that capacity, so a large
            // length fails before any allocation.
            int count = RecordEncoding.ReadArrayLength(r);
            Check(count);
            List<KeyValuePair<UserId, Availability>> entries = new(count);
            for (int i = 0; i < count; i++)
            {
                r.ReadStartArray();
                UserId user = new(new PublicKey(r.ReadByteString()));
                uint value = r.ReadUInt32();
                r.ReadEndArray();
                // Unknown availability values are skipped, not rejected, so the rest of the
                // entries still arrive; DecodeChoice, by contrast, throws.
                if (value <= (byte)Availability.Busy)
                {
                    entries.Add(new KeyValuePair<UserId, Availability>(user, (Availability)value));
                }
            }

            return entries;
        });
    }

    /// <summary>
    /// Each time is floored to the minute before it is written, so milliseconds never leave the
    /// node.
    /// </summary>
    public static byte[] EncodeLastSeen(IReadOnlyCollection<KeyValuePair<UserId, long>> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        Check(entries.Count);
        CborWriter writer = RecordEncoding.NewWriter();
        writer.WriteStartArray(entries.Count);
        foreach ((UserId user, long unixMs) in entries)
        {
            writer.WriteStartArray(2);
            writer.WriteByteString(user.Key.Bytes);
            writer.WriteInt64(ToMinute(unixMs));
            writer.WriteEndArray();
        }

        writer.WriteEndArray();
        return writer.Encode();
    }

    public static IReadOnlyList<KeyValuePair<UserId, long>> DecodeLastSeen(byte[] body)
    {
        return Read(body, r =>
        {
            int count = RecordEncoding.ReadArrayLength(r);
            Check(count);
            List<KeyValuePair<UserId, long>> entries = new(count);
            for (int i = 0; i < count; i++)
            {
                r.ReadStartArray();
                UserId user = new(new PublicKey(r.ReadByteString()));
                long unixMs = r.ReadInt64();
                r.ReadEndArray();
                // Zero or negative times are dropped. Kept times are floored again, so a sender
                // that sent 125000 is still read as 120000.
                if (unixMs > 0)
                {
                    entries.Add(new KeyValuePair<UserId, long>(user, ToMinute(unixMs)));
                }
            }

            return entries;
        });
    }

    /// <summary>Floors to the minute, so a probe is not a location beacon.</summary>
    public static long ToMinute(long unixMs) => unixMs - (unixMs % 60000);

    /// <summary>
    /// Layout: [name, description, optional picture], with the picture written by
    /// PictureRef.WriteOptional.
    /// </summary>
    public static byte[] EncodeNodeProfileDraft(NodeProfileDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        CborWriter writer = RecordEncoding.NewWriter();
        writer.WriteStartArray(3);
        writer.WriteTextString(draft.Name);
        writer.WriteTextString(draft.Description);
        PictureRef.WriteOptional(writer, draft.Picture);
        writer.WriteEndArray();
        return writer.Encode();
    }

    public static NodeProfileDraft DecodeNodeProfileDraft(byte[] body)
    {
        return Read(body, r =>
        {
            r.ReadStartArray();
            string name = r.ReadTextString();
            string description = r.ReadTextString();
            PictureRef? picture = PictureRef.ReadOptional(r);
            r.ReadEndArray();
            return new NodeProfileDraft(name, description, picture);
        });
    }

    /// <summary>
    /// Throws FormatException rather than ArgumentException, so encoders and decoders report an
    /// oversized list the same way.
    /// </summary>
    private static void Check(int count)
    {
        if (count > MaxIds)
        {
            throw new FormatException($"At most {MaxIds} ids per request.");
        }
    }

    /// <summary>
    /// The keys are gathered into a list first because a definite-length CBOR array needs its count
    /// before its elements.
    /// </summary>
    private static void WriteKeys(CborWriter w, IEnumerable<PublicKey> keys)
    {
        List<PublicKey> all = keys.ToList();
        w.WriteStartArray(all.Count);
        foreach (PublicKey key in all)
        {
            w.WriteByteString(key.Bytes);
        }

        w.WriteEndArray();
    }

    /// <summary>
    /// Reads one array of key byte strings, checking its declared length against MaxIds before
    /// sizing the list.
    /// </summary>
    private static List<PublicKey> ReadKeys(CborReader r)
    {
        int count = RecordEncoding.ReadArrayLength(r);
        Check(count);
        List<PublicKey> keys = new(count);
        for (int i = 0; i < count; i++)
        {
            keys.Add(new PublicKey(r.ReadByteString()));
        }

        // Consumes the array's end marker so the caller's reader sits at the next item.
        r.ReadEndArray();
        return keys;
    }

    /// <summary>
    /// Each element is a byte string holding one encoded record, which is decoded and then
    /// verified.
    /// </summary>
    private static List<T> ReadVerified<T>(CborReader r, Func<ReadOnlyMemory<byte>, T> decode,
        Func<T, bool> verify)
    {
        int count = RecordEncoding.ReadArrayLength(r);
        Check(count);
        List<T> items = new(count);
        for (int i = 0; i < count; i++)
        {
            // The byte string is read outside the try, so a structural error in the outer message
            // still fails the whole decode. Only FormatException from decode, or a false verify,
            // skips an element. Other exception types from decode fall through to Read.
            byte[] encoded = r.ReadByteString();
            try
            {
                T item = decode(encoded);
                if (verify(item))
                {
                    items.Add(item);
                }
            }
            catch (FormatException)
            {
                // A corrupt record is skipped, not fatal; one bad element does
                // not sink the rest of the answer.
            }
        }

        r.ReadEndArray();
        return items;
    }

    /// <summary>
    /// The shared decode wrapper: it builds a reader over the body, runs the message-specific read
    /// and then requires that no bytes remain.
    /// </summary>
    private static T Read<T>(byte[] body, Func<CborReader, T> read)
    {
        ArgumentNullException.ThrowIfNull(body);
        try
        {
            CborReader reader = RecordEncoding.NewReader(body);
            T result = read(reader);
            // Without this check, a valid message followed by extra bytes would decode
            // successfully.
            if (reader.BytesRemaining != 0)
            {
                throw new FormatException("Trailing bytes.");
            }

            return result;
        }
        catch (Exception e) when (e is CborContentException or OverflowException
                                      or InvalidOperationException or ArgumentException)
        {
            // FormatException is not in the filter, so one thrown inside, such as Trailing bytes
            // or a Check failure, passes out unwrapped. Only the listed reader and argument errors
            // get wrapped here.
            throw new FormatException("Malformed profile message.", e);
        }
    }
}
