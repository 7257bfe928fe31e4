using System.Formats.Cbor;
using System.Security.Cryptography;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Records;
using Jaw.Core.Rooms;

namespace Jaw.Core.Bots;

#pragma warning disable CS1591

// The wire encoding of a bot profile. A listed profile is an array
// of the ten v1 fields. An unlisted profile adds one field:
//   [10] listed (always false)
// The unlisted form is also covered by a distinct signing domain.
public sealed partial record BotProfile :
    ISignedRecord<UserId>, IEquatable<BotProfile>
{
    // The ten v1 fields; an unlisted profile carries one more.
    private const int V1Fields = 10;

    // The inverse of Encode: ten fields listed, eleven unlisted.
    // Only the shape and the list counts are checked here; the
    // other limits and the signature are VerifySignature's.
    public static BotProfile Decode(ReadOnlyMemory<byte> data)
    {
        if (data.Length > MaxEncodedLength)
        {
            throw new FormatException("Bot profile too large.");
        }

        try
        {
            var (payload, signature) = RecordEncoding.OpenEnvelope(data);
            var reader = RecordEncoding.NewReader(payload);
            var fields = RecordEncoding.ReadArrayLength(reader);
            if (fields is not (V1Fields or V1Fields + 1))
            {
                throw new FormatException("Not a bot profile.");
            }

            var id = new UserId(new PublicKey(reader.ReadByteString()));
            var name = reader.ReadTextString();
            var description = reader.ReadTextString();
            var developer = reader.ReadTextString();
            var homepage = reader.ReadTextString();
            var tags = new List<string>();
            var count = RecordEncoding.ReadArrayLength(reader);
            // Each count is checked before its list is read, so a
            // forged length cannot run up a large list.
            if (count > RoomTags.MaxTags)
            {
                throw new FormatException("Too many tags.");
            }
            for (var i = 0; i < count; i++)
            {
                tags.Add(reader.ReadTextString());
            }
            reader.ReadEndArray();
            var permissions = (RoomPermissions)reader.ReadUInt32();
            var commands = new List<BotCommand>();
            count = RecordEncoding.ReadArrayLength(reader);
            if (count > MaxCommands)
            {
                throw new FormatException("Too many commands.");
            }
            for (var i = 0; i < count; i++)
            {
                // [name, description, [[name, description, required], ...]]
                reader.ReadStartArray();
                var commandName = reader.ReadTextString();
                var commandDescription = reader.ReadTextString();
                var options = new List<BotCommandOption>();
                var optionCount = RecordEncoding.ReadArrayLength(reader);
                if (optionCount > MaxOptions)
                {
                    throw new FormatException("Too many options.");
                }
                for (var j = 0; j < optionCount; j++)
                {
                    reader.ReadStartArray();
                    options.Add(new BotCommandOption(
                        reader.ReadTextString(), reader.ReadTextString(), reader.ReadBoolean()));
                    reader.ReadEndArray();
                }
                reader.ReadEndArray();
                reader.ReadEndArray();
                commands.Add(new BotCommand(commandName, commandDescription, options));
            }
            reader.ReadEndArray();
            var sequence = reader.ReadUInt64();
            var issuedAt = reader.ReadInt64();
            // The unlisted form's extra field is always false; a true
            // there is no encoding Encode makes.
            if (fields == V1Fields + 1 && reader.ReadBoolean())
            {
                throw new FormatException("An unlisted profile's flag is always false.");
            }
            reader.ReadEndArray();

            return new BotProfile
            {
                Id = id,
                Name = name,
                Description = description,
                Developer = developer,
                Homepage = homepage,
                Tags = tags,
                RequestedPermissions = permissions,
                Commands = commands,
                Listed = fields == V1Fields,
                Sequence = sequence,
                IssuedAt = issuedAt,
                Signature = signature,
            };
        }
        catch (Exception ex) when (ex is CborContentException or OverflowException
            or InvalidOperationException or ArgumentException)
        {
            throw new FormatException("Malformed bot profile.", ex);
        }
    }
}
