using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Records;
using Jaw.Core.Rooms;

namespace Jaw.Core.Bots;

// A public profile published by a bot account: its name, description,
// tags, the Discord-style commands it offers, and the permissions it
// asks for. Signed by the bot's own identity key.
public sealed partial record BotProfile : ISignedRecord<UserId>
{
    // The domain of a listed profile.
    public const string Domain = "jaw/bot-profile/v1";

    // The domain of an unlisted profile.
    public const string UnlistedDomain = "jaw/bot-profile/v2";

    /// <summary>
    /// Length limits are checked in UTF-16 code units, as string.Length counts them, not in bytes
    /// or user-visible characters.
    /// </summary>
    public const int MaxNameLength = 64;
    public const int MaxDescriptionLength = 1000;
    public const int MaxDeveloperLength = 100;
    public const int MaxHomepageLength = 200;
    public const int MaxCommands = 50;
    public const int MaxOptions = 10;
    public const int MaxCommandNameLength = 32;
    public const int MaxCommandDescriptionLength = 100;

    // A well-formed profile is a small document; this bound is well
    // above any plausible encoding and below any harmful one.
    public const int MaxEncodedLength = 32 * 1024;

    // Permission bits 20 through 30, which a bot never requests.
    private const RoomPermissions BotForbiddenPermissions =
        (RoomPermissions)0x7FF00000;

    /// <summary>
    /// The id is the bot's public key; Create refuses any draft whose id differs from the signing
    /// key's user id.
    /// </summary>
    public required UserId Id { get; init; }
    public required string Name { get; init; }
    public string Description { get; init; } = "";

    // Free-text publisher information: who runs the bot, and a
    // website. These are claims made by whoever holds the bot's key,
    // not verified facts. Empty when not given. Both are within the
    // profile's signed body.
    public string Developer { get; init; } = "";
    public string Homepage { get; init; } = "";

    // Discoverability tags; see RoomTags for the vocabulary.
    public IReadOnlyList<string> Tags { get; init; } = Array.Empty<string>();

    // The permissions the bot asks for when invited to a room.
    public RoomPermissions RequestedPermissions { get; init; } =
        RoomPermissions.SendMessages;

    // Discord-style slash commands, declarative for future client
    // rendering; the prefix ("!") form needs nothing from this.
    public IReadOnlyList<BotCommand> Commands { get; init; } =
        Array.Empty<BotCommand>();

    // Whether the profile is listed publicly. Listed profiles are
    // signed over the original v1 domain so old bots are unchanged;
    // unlisted ones over the v2 domain.
    public bool Listed { get; init; } = true;

    // The domain the signature covers, from the listed flag.
    // The two domains keep v1 profiles identical to the v1 spec
    // while giving the unlisted form its own domain, so a
    // signature is never valid in both.
    private string SigningDomain =>
        Listed ? Domain : UnlistedDomain;

    /// <summary>
    /// Both ordering fields are part of the signed payload, so changing either after signing breaks
    /// the signature.
    /// </summary>
    public required ulong Sequence { get; init; }
    public required long IssuedAt { get; init; }
    /// <summary>
    /// Null and empty are both representable; Create always replaces this with a fresh signature
    /// over the payload.
    /// </summary>
    public byte[]? Signature { get; init; } = Array.Empty<byte>();

    /// <summary>
    /// Exact ordinal match; with duplicate names the first wins, though a profile with duplicates
    /// never passes the limit check.
    /// </summary>
    public BotCommand? Command(string name) =>
        Commands.FirstOrDefault(c => c.Name == name);

    // Signed by the bot's own identity key.
    public static BotProfile Create(
        BotProfile draft,
        SigningKeyPair identity)
    {
        // Order matters: the key check comes before the limit check, so a wrong key is reported
        // even for an out-of-bounds draft.
        ArgumentNullException.ThrowIfNull(draft);
        ArgumentNullException.ThrowIfNull(identity);

        if (draft.Id != new UserId(identity.PublicKey))
        {
            throw new ArgumentException(
                "A bot profile is signed by the bot's own identity key.",
                nameof(identity));
        }

        if (!draft.IsWithinLimits())
        {
            throw new ArgumentException(
                "Bot profile fields are out of bounds (name, description, tags, commands or permissions).",
                nameof(draft));
        }

        // The signing input joins the domain picked from Listed with the payload, so flipping
        // Listed after signing makes verification fail.
        return draft with { Signature = identity.Sign(RecordEncoding.SigningInput(draft.SigningDomain, draft.EncodePayload())) };
    }

    public bool VerifySignature()
    {
        // Limits are checked first, so an out-of-bounds profile is rejected without any signature
        // work, even when its signature is genuine.
        return IsWithinLimits() &&
               SigningKeyPair.Verify(
                   Id.Key,
                   RecordEncoding.SigningInput(SigningDomain, EncodePayload()),
                   Signature);
    }

    public byte[] Encode()
    {
        // The envelope carries the signature as it stands; this does not check or produce one.
        return RecordEncoding.Envelope(EncodePayload(), Signature);
    }

    // Discord-style: lowercase, digits, hyphen, underscore.
    public static bool IsValidCommandName(string name) =>
        name.Length is > 0 and <= MaxCommandNameLength &&
        name.All(c => char.IsAsciiLetterLower(c) ||
                      char.IsAsciiDigit(c) ||
                      c is '-' or '_');

    /// <summary>
    /// The rules Create enforces and VerifySignature repeats, so a profile signed by other software
    /// still has to meet them.
    /// </summary>
    private bool IsWithinLimits()
    {
        // A name of only whitespace is refused, but a name with surrounding spaces passes and is
        // kept untrimmed.
        if (Name.Trim().Length is 0 ||
            Name.Length > MaxNameLength ||
            Description.Length > MaxDescriptionLength ||
            Developer.Length > MaxDeveloperLength ||
            Homepage.Length > MaxHomepageLength)
        {
            return false;
        }

        // A homepage is an absolute https URL or nothing.
        if (Homepage.Length > 0 &&
            !(Uri.TryCreate(Homepage, UriKind.Absolute, out var homepage) &&
              homepage.Scheme == Uri.UriSchemeHttps))
        {
            return false;
        }

        if (!RoomTags.AreValid(Tags))
        {
            return false;
        }

        // The high permission bits and administrator are never
        // requested by a bot.
        if ((RequestedPermissions & BotForbiddenPermissions) !=
            RoomPermissions.None ||
            (RequestedPermissions & RoomPermissions.Administrator) != 0)
        {
            return false;
        }

        if (Commands.Count > MaxCommands)
        {
            return false;
        }

        // Command names must be unique under ordinal comparison; "ping" and "Ping" differ here,
        // though the name rule refuses uppercase anyway.
        if (Commands.Select(c => c.Name).Distinct(StringComparer.Ordinal).Count() !=
            Commands.Count)
        {
            return false;
        }

        // Options follow the same name rule and uniqueness as commands, scoped to their own
        // command, so two commands may share an option name.
        return Commands.All(c =>
            IsValidCommandName(c.Name) &&
            c.Description.Length <= MaxCommandDescriptionLength &&
            c.Options.Count <= MaxOptions &&
            c.Options.Select(o => o.Name).Distinct(StringComparer.Ordinal)
                .Count() == c.Options.Count &&
            c.Options.All(o =>
                IsValidCommandName(o.Name) &&
                o.Description.Length <= MaxCommandDescriptionLength));
    }

    private byte[] EncodePayload()
    {
        var writer = RecordEncoding.NewWriter();

        // Ten fields for a listed profile, eleven for an unlisted one; the header count has to
        // match what is written below.
        writer.WriteStartArray(
            Listed ? V1Fields : V1Fields + 1);
        writer.WriteByteString(Id.Key.Bytes);
        writer.WriteTextString(Name);
        writer.WriteTextString(Description);
        writer.WriteTextString(Developer);
        writer.WriteTextString(Homepage);
        // Tags are written in list order, so the same set in a different order gives another
        // payload and signature.
        writer.WriteStartArray(Tags.Count);
        foreach (var tag in Tags)
        {
            writer.WriteTextString(tag);
        }
        writer.WriteEndArray();
        // The permission bits are written as an unsigned 32-bit value; the limit check has already
        // refused bits 20 to 30 and Administrator.
        writer.WriteUInt32((uint)RequestedPermissions);
        writer.WriteStartArray(Commands.Count);
        foreach (var command in Commands)
        {
            // Each command is a three-item array: name, description, options.
            writer.WriteStartArray(3);
            writer.WriteTextString(command.Name);
            writer.WriteTextString(command.Description);
            writer.WriteStartArray(command.Options.Count);
            foreach (var option in command.Options)
            {
                // Each option is a three-item array: name, description, required.
                writer.WriteStartArray(3);
                writer.WriteTextString(option.Name);
                writer.WriteTextString(option.Description);
                writer.WriteBoolean(option.Required);
                writer.WriteEndArray();
            }
            writer.WriteEndArray();
            writer.WriteEndArray();
        }
        writer.WriteEndArray();
        writer.WriteUInt64(Sequence);
        writer.WriteInt64(IssuedAt);
        // The unlisted flag, present only on the unlisted form. The
        // signing domain over the whole array is what keeps the
        // listed and unlisted forms distinct.
        if (!Listed)
        {
            writer.WriteBoolean(false);
        }
        writer.WriteEndArray();

        return writer.Encode();
    }
}
