using System.Formats.Cbor;
using System.Security.Cryptography;

using Jaw.Core.Crypto;
using Jaw.Core.Forwarding;
using Jaw.Core.Bots;
using Jaw.Core.Files;
using Jaw.Core.Identity;
using Jaw.Core.Links;
using Jaw.Core.NodeApps;
using Jaw.Core.Objects;
using Jaw.Core.Profiles;
using Jaw.Core.Records;
using Jaw.Core.Worktrees;

namespace Jaw.Core.Rooms;

/// <summary>
/// One signed event in a room's history.
///
/// Events are set-shaped: membership is a counted set per event id — a second
/// vote under an id already seen adds no membership — so replication converges
/// without any ordering at all. The
/// prev ids and the lamport clock exist to <i>order</i> history, not to make
/// the resulting set agree.
///
/// The author is a user but the envelope signature is the device's, and
/// <see cref="AuthorDevice"/> is signed: a signature that did not commit to its
/// own key could be reattributed by handing somebody the same signature.
/// </summary>
public sealed record RoomEvent
{
    /// <summary>Domain separation, so an event cannot pass as another record.</summary>
    public const string Domain = "jaw/room-event/v1";

    /// <summary>
    /// Most prev ids an event may cite.
    ///
    /// More than one is what lets an event reachable by several paths enter
    /// the history once rather than being counted under each — and it is not
    /// achievable from the other end, as admits already compare equal when
    /// they repeat. The limit bounds the orderer's bookkeeping, not
    /// correctness: a larger list only means several copies arrive together
    /// and all but one are told apart.
    /// </summary>
    public const int MaxPrev = 4;

    public const int MaxNameLength = 64;
    public const int MaxTopicLength = 256;
    public const int MaxTextLength = 4000;
    public const int MaxChannels = 50;
    public const int MaxEncodedLength = 40 * 1024;

    /// <summary>A change of focus inside one app surface.</summary>
    public const int MaxAppPlaceLength = 128;
    /// <summary>A reaction is one emoji or a short word.</summary>
    public const int MaxReactionLength = 32;
    /// <summary>An app's live state on a file; it has to fit one live item (4096 bytes sealed).</summary>
    public const int MaxAppStateLength = 3072;

    /// <summary>A setting's name.</summary>
    public const int MaxSettingKeyLength = 64;

    /// <summary>A setting's value. The body is opaque to this core, but bounded.</summary>
    public const int MaxSettingLength = 16 * 1024;

    public required SealedObjectId Room { get; init; }
    public required UserId Author { get; init; }
    public required PublicKey AuthorDevice { get; init; }
    public required ulong Lamport { get; init; }
    public required IReadOnlyList<byte[]> Prev { get; init; } = [];
    public required long SentAt { get; init; }
    public required RoomEventKind Kind { get; init; }

    public byte[] Nonce { get; init; } = [];
    public RoomKind RoomKind { get; init; } = RoomKind.SingleChannel;
    public RoomVisibility Visibility { get; init; } = RoomVisibility.Private;
    public string Name { get; init; } = "";
    public string Topic { get; init; } = "";
    public string Description { get; init; } = "";
    public IReadOnlyList<string> Tags { get; init; } = [];
    public IReadOnlyList<RoomChannel> Channels { get; init; } = [];

    public string Channel { get; init; } = "";
    public string Text { get; init; } = "";

    /// <summary>The event an <see cref="RoomEventKind.Edit"/> or a delete applies to.</summary>
    public byte[] TargetEvent { get; init; } = [];
    /// <summary>The user an invite, a kick or a ban applies to.</summary>
    public UserId Target { get; init; } = null!;
    public IReadOnlyList<string> Roles { get; init; } = [];

    public RoomRoleDefinition RoleDefinition { get; init; } = null!;
    /// <summary>
    /// The version of that definition. Manage while decoding one written
    /// without it, so an existing room keeps its existing moderators rather
    /// than none. It is the event's own decision, not the node's format: a
    /// node that recognised a new permission is what writes one, and held
    /// them at version 1.
    /// </summary>
    public int RoleFormat { get; init; } = CurrentRoleFormat;
    public const int CurrentRoleFormat = 2;

    /// <summary>The definition, a channel's or an assignment's.</summary>
    public string RoleId { get; init; } = "";

    public RoomPermissions Allow { get; init; }
    public RoomPermissions Deny { get; init; }

    public SnapshotStage SnapshotStage { get; init; } = SnapshotStage.None;
    /// <summary>
    /// Which rules this part belongs to, and is the whole binding between
    /// them: a claimed total and claimed part numbers checked against a
    /// fixed <i>receiving</i> size bind nothing at all, since all of them
    /// self-consistent begin, plenty of data, end sets fit the limit — and
    /// ranking being atomic decides which of those the host sees first.
    /// </summary>
    public byte[] SnapshotId { get; init; } = [];
    public int SnapshotPart { get; init; }
    public int SnapshotParts { get; init; }
    public byte[] SnapshotData { get; init; } = [];

    /// <summary>
    /// The record itself rather than something recomputable from it: nothing
    /// here can check that the device key it proves is in the user's record,
    /// because it names that key and a record's hash commits to the record
    /// and not to a particular one of its devices, and <see cref="AuthorDevice"/>
    /// is only the author's <i>current</i> one.
    /// </summary>
    public byte[] OwnershipRecord { get; init; } = [];
    public IReadOnlyList<MessageComponent> Components { get; init; } = [];

    /// <summary>
    /// What the author published, each a hash the event commits to rather than
    /// bytes it carries: that is what keeps a file 4 MiB wide and a message
    /// small, with the blob content-addressed in the store that already holds
    /// and verifies content by hash. Sent under content that is uploaded and
    /// still unreferenced — an attachment nothing names is collected.
    /// </summary>
    public IReadOnlyList<FileAttachment> Files { get; init; } = [];

    /// <summary>
    /// Previews for links in the message this event targets. Signed, so the
    /// author that writes them is attributable.
    /// </summary>
    public IReadOnlyList<LinkPreview> Links { get; init; } = [];

    /// <summary>What kind of channel an add-channel event adds.</summary>
    public ChannelKind ChannelKind { get; init; } = ChannelKind.Text;
    /// <summary>
    /// The app's signing key; present exactly when an app channel is added.
    /// </summary>
    public PublicKey? AppKey { get; init; }
    /// <summary>Added 0.1.21: where a controller is supposed to go.</summary>
    public SessionMode AppMode { get; init; } = SessionMode.Room;

    /// <summary>Added 0.3: one file operation in a project worktree.</summary>
    public WorktreeChange? Change { get; init; }

    /// <summary>The picture in a room's sealing box, or empty — a clear is a change too.</summary>
    public byte[] Picture { get; init; } = [];
    /// <summary>A stable 16-byte worktree-record ID.</summary>
    public byte[] FileItem { get; init; } = [];

    /// <summary>Added 0.4: local text coordinate edits at one file state.</summary>
    public TextEdit? TextChanges { get; init; }

    public TextRef? Cursor { get; init; }
    public TextRef? SelectionEnd { get; init; }

    /// <summary>
    /// Added 0.3: what a worktree snapshot carries, named the same
    /// way a message's files are. A snapshot is not content the room keeps —
    /// the working tree — so it is sent under content that is uploaded and
    /// still unreferenced, and a replica fetches and reconstructs it rather
    /// than ranking its bytes.
    /// </summary>
    public FileAttachment? SnapshotFile { get; init; }
    public byte[] DataHash { get; init; } = [];
    /// <summary>
    /// Added 0.2: the devices this snapshot is meant to reach, each with its
    /// answer revision — the revision this device <i>declared</i> at the
    /// moment its author wrote the snapshot.
    ///
    /// This is what lets two of the three stale answers be refused in
    /// distinct ways without any device being able to be wrong about the
    /// other two. Each measures one gap:
    /// <list type="bullet">
    /// <item>the device's current revision minus the answer's revision is
    /// what distinguishes <i>closed</i> from <i>blocked</i>, and the device
    /// supplies the current side;</item>
    /// <item>the answer's base minus the device's current revision is
    /// <i>blocked</i>, and the author supplies that side;</item>
    /// <item>and an edit preserved above the deciding answer's base is
    /// <i>concurrent</i> however either side measured — so whether the
    /// answerer could have seen it isone another's problem and the
    /// comparison is never used to settle it.</item>
    /// </list>
    ///
    /// Sized against any deployment rather than the current limit, so
    /// raising that never has to raise this. A device not closed (for
    /// example because its answer was written before this existed) keeps the
    /// snapshot in front of it rather than opening it early.
    /// </summary>
    public IReadOnlyList<(PublicKey Device, ulong Answer)> Coverage { get; init; } = [];
    public const int MaxCoverage = 256;

    public bool CheckOk { get; init; }
    public bool Pinned { get; init; }

    /// <summary>Added 0.2: the control key a device is getting, for a ControlKey.</summary>
    public PublicKey ControlKey { get; init; }
    /// <summary>
    /// Added 0.2: delivered with an InviteKey: the receiving device's member
    /// key.
    /// </summary>
    public byte[] MemberKey { get; init; } = [];

    /// <summary>The kind-specific body, kept opaque here.</summary>
    public byte[] Payload { get; init; } = [];
    public byte[] Signature { get; init; } = [];

    /// <summary>The event's id: the SHA-256 of its encoding.</summary>
    public byte[] Id => SHA256.HashData(Encode());

    /// <summary>
    /// Signs the payload encoding without the signature. Limits are checked first, so a signed
    /// event always passes the same check that VerifySignature applies.
    /// </summary>
    public static RoomEvent Sign(RoomEvent draft, SigningKeyPair device)
    {
        ArgumentNullException.ThrowIfNull(draft);
        ArgumentNullException.ThrowIfNull(device);
        // The envelope must be signed by the key it names. Otherwise the AuthorDevice field would
        // make a claim that verification then contradicts.
        if (draft.AuthorDevice != device.PublicKey)
            throw new ArgumentException("The author device must be the signing key.", nameof(device));
        if (!draft.IsWithinLimits())
            throw new ArgumentException("Event fields are out of bounds.", nameof(draft));
        // `with` returns a copy, so the draft passed in stays unsigned.
        return draft with { Signature = device.Sign(RecordEncoding.SigningInput(Domain, draft.EncodePayload())) };
    }

    public bool VerifySignature()
    {
        // Limits are checked before the signature. An event that is out of bounds fails as
        // unverified even when its signature is correct.
        return IsWithinLimits()
            && SigningKeyPair.Verify(
                AuthorDevice, RecordEncoding.SigningInput(Domain, EncodePayload()), Signature);
    }

    public byte[] Encode() => RecordEncoding.Envelope(EncodePayload(), Signature);

    /// <summary>
    /// Rejects oversized input before any parsing, so a hostile length costs nothing. Only
    /// structural shape is checked here; field limits and the signature are left to
    /// VerifySignature, so a decoded event is not yet known to be valid.
    /// </summary>
    public static RoomEvent Decode(ReadOnlyMemory<byte> data)
    {
        if (data.Length > MaxEncodedLength) throw new FormatException("Room event too large.");
        try
        {
            // The signature is kept as received and attached to the draft below, so that Id and
            // VerifySignature work on exactly what arrived.
            var (payload, signature) = RecordEncoding.OpenEnvelope(data);
            var reader = RecordEncoding.NewReader(payload);
            // The payload is an 8-element array: room, author, device, lamport, prev list, sentAt,
            // kind, body. This must stay in step with EncodePayload.
            reader.ReadStartArray();
            var room = new SealedObjectId(reader.ReadByteString());
            var author = new UserId(new PublicKey(reader.ReadByteString()));
            var device = new PublicKey(reader.ReadByteString());
            var lamport = reader.ReadUInt64();
            var prevCount = RecordEncoding.ReadArrayLength(reader);
            // The count is checked before allocating, so a claimed length of millions never
            // reaches the allocation.
            if (prevCount > MaxPrev) throw new FormatException("Too many prev ids.");
            var prev = new byte[prevCount][];
            for (var i = 0; i < prevCount; i++) prev[i] = reader.ReadByteString();
            reader.ReadEndArray();
            var sentAt = reader.ReadInt64();
            // The cast does not reject an unknown kind. ReadBody then reads none of its fields and
            // skips whatever body it has, and IsWithinLimits refuses it through Enum.IsDefined.
            var kind = (RoomEventKind)reader.ReadUInt32();
            var draft = new RoomEvent
            {
                Room = room,
                Author = author,
                AuthorDevice = device,
                Lamport = lamport,
                Prev = prev,
                SentAt = sentAt,
                Kind = kind,
                Signature = signature,
            };
            // The body is read only after Kind is known, because each kind has its own body
            // layout.
            draft = ReadBody(reader, draft);
            reader.ReadEndArray();
            return draft;
        }
        catch (Exception exception) when (
            exception is CborContentException or OverflowException or InvalidOperationException or ArgumentException)
        {
            throw new FormatException("Malformed room event.", exception);
        }
    }

    /// <summary>
    /// Enforces the per-kind rules: which fields a kind must carry, and that every other kind
    /// leaves them at their defaults. Without the second half, two encodings of one logical event
    /// could carry stray fields under the same signature.
    /// </summary>
    private bool IsWithinLimits()
    {
        if (Prev.Count > MaxPrev || !Prev.All(p => p.Length == 32)
            || Name.Length > MaxNameLength || Topic.Length > MaxTopicLength
            || Description.Length > RoomTags.MaxDescriptionLength
            || !RoomTags.AreValid(Tags)
            || Text.Length > MaxTextLength) return false;

        // `is ... or ...` binds tighter than `&&`, so the 32-byte target rule applies only to
        // these four kinds.
        if (Kind is RoomEventKind.Edit or RoomEventKind.Delete or RoomEventKind.LinkPreview
            or RoomEventKind.Interaction or RoomEventKind.Reaction or RoomEventKind.Annotation
            && TargetEvent.Length != 32) return false;
        // A reaction or a note says something: a reaction is short, a note up to a message's length.
        if (Kind is RoomEventKind.Reaction or RoomEventKind.Annotation && Text.Length == 0
            || Kind == RoomEventKind.Reaction && Text.Length > MaxReactionLength) return false;
        if (Kind == RoomEventKind.BotApproved && Target is null) return false;
        if (Kind == RoomEventKind.AppState && (Channel.Length == 0 || FileItem.Length != 16)) return false;
        // A component message may stand alone with an empty target, or point at one event with a
        // 32-byte target.
        if (Kind == RoomEventKind.ComponentMessage && TargetEvent.Length is not (0 or 32)) return false;
        if (Kind == RoomEventKind.Command
            && (Target is null || !BotProfile.IsValidCommandName(Name))) return false;
        // `&&` binds before `||`, so both halves are limited to Interaction: a valid component id
        // in Name, and at most 100 chars of Text.
        if (Kind == RoomEventKind.Interaction && !MessageComponent.IsValidId(Name)
            || Kind == RoomEventKind.Interaction && Text.Length > 100) return false;
        if (Components.Count > 0 && (Kind != RoomEventKind.ComponentMessage || !MessageComponent.AreValid(Components))) return false;
        // At least one and no more: a frame's limit is the reason, not an
        // aesthetic one — more than fit is the case that would leave behind
        // an event that was authenticated but never stored.
        // Kind and the attachments agreeing is what the separate event types
        // were for, and a file with no file message is unreachable.
        if (Kind == RoomEventKind.FileMessage
            && (Files.Count < 1 || Files.Count > FileAttachment.MaxPerMessage
                || !Files.All(f => f.IsValid))) return false;
        if (Files.Count > 0 && Kind != RoomEventKind.FileMessage) return false;
        if (Links.Count > 0 && Kind != RoomEventKind.LinkPreview) return false;
        // SetPicture accepts an empty picture as a clear. Any non-empty picture must pass
        // RoomPicture.IsAcceptable. Every other kind must carry no picture at all.
        if (Kind == RoomEventKind.SetPicture
            ? Picture.Length > 0 && !RoomPicture.IsAcceptable(Picture)
            : Picture.Length > 0) return false;
        if (!LinkPreview.AreValid(Links)) return false;
        // More than the room's ceiling is the case that would leave some
        // behind without telling anyone: an authenticated event that names
        // fewer rules than it gave its author, under the same signature.
        if (Roles.Count > MaxChannels) return false;
        // Each role id must be 1 to 16 chars, the same bound that RoleId and Channel use below.
        if (!Roles.All(id => id.Length is > 0 and <= RoomRoleDefinition.MaxIdLength)) return false;
        if (Kind == RoomEventKind.UpsertRole && RoleDefinition?.IsValid != true) return false;
        // Unknown versions are a decode boundary, not a convention every
        // applier has to remember: otherwise one applier could read a field
        // and the next would count the same bytes as something else.
        if (Kind == RoomEventKind.UpsertRole && RoleFormat is not (1 or 2)) return false;
        if (RoleId.Length > RoomRoleDefinition.MaxIdLength) return false;
        // Allow and Deny may only use bits in the mask for this case. A room-wide user grant,
        // where Channel is empty, is checked against UnassignableChannel, and everything else
        // against Supported. A bit set in both Allow and Deny is refused, so no permission is ever
        // both granted and denied by one event.
        if (((Allow | Deny)
                & ~(Kind == RoomEventKind.SetUserPermissions && Channel.Length == 0
                    ? RoomPermissions.UnassignableChannel : RoomPermissions.Supported))
            != 0 || (Allow & Deny) != 0) return false;
        if (Kind == RoomEventKind.SetUserPermissions && Target is null) return false;

        if (Kind is RoomEventKind.WorktreeChange or RoomEventKind.WorktreeSnapshot or RoomEventKind.VersionLabel or RoomEventKind.SnapshotCheck
            or RoomEventKind.TextEdit or RoomEventKind.TextCursor or RoomEventKind.TextSplit
            && Channel.Length == 0) return false;

        // Text edits address one file state: a 16-byte FileItem, a 32-byte TargetEvent, and a
        // non-empty valid change set.
        if (Kind == RoomEventKind.TextEdit
            && (FileItem.Length != 16 || TargetEvent.Length != 32 || TextChanges?.IsValid != true || TextChanges.IsEmpty)) return false;
        // A split needs a cursor that is not at the start and has no selection end. The encoding
        // writes only Cursor, so a SelectionEnd here could not round-trip.
        if (Kind == RoomEventKind.TextSplit
            && (FileItem.Length != 16 || TargetEvent.Length != 32 || Cursor?.IsValid != true || Cursor.IsStart || SelectionEnd is not null)) return false;
        // A cursor event needs both ends, because WriteBody dereferences both.
        if (Kind == RoomEventKind.TextCursor
            && (FileItem.Length != 16 || TargetEvent.Length != 32 || Cursor?.IsValid != true || SelectionEnd?.IsValid != true)) return false;
        // The next lines clear the text fields for every kind that does not use them, so stray
        // values cannot ride under a signature.
        if (Kind != RoomEventKind.TextEdit && TextChanges is not null) return false;
        if (Kind is not (RoomEventKind.TextCursor or RoomEventKind.TextSplit) && (Cursor is not null || SelectionEnd is not null)) return false;
        if (Kind is not (RoomEventKind.TextEdit or RoomEventKind.TextCursor or RoomEventKind.VersionLabel or RoomEventKind.TextSplit
                or RoomEventKind.AppState)
            && FileItem.Length != 0) return false;
        if (Kind != RoomEventKind.WorktreeChange && Change is not null) return false;

        // A label must be non-empty with no leading or trailing whitespace. For example, " v1" is
        // refused while "v1" is accepted.
        if (Kind == RoomEventKind.VersionLabel && (Channel.Length == 0 || FileItem.Length != 16 || TargetEvent.Length != 32
            || Name.Trim().Length == 0 || Name.Trim() != Name)) return false;
        // Coverage is limited to MaxCoverage entries, and devices must be distinct: one answer per
        // device, so no device appears twice with two revisions.
        if (Kind == RoomEventKind.WorktreeSnapshot
            && (Channel.Length == 0 || SnapshotFile?.IsValid != true || DataHash.Length != 32
                || Coverage.Count > MaxCoverage || Coverage.Select(c => c.Device).Distinct().Count() != Coverage.Count)) return false;
        if (Kind != RoomEventKind.WorktreeSnapshot
            && (SnapshotFile is not null || DataHash.Length != 0 || Coverage.Count != 0)) return false;
        if (Kind == RoomEventKind.SnapshotCheck && (Channel.Length == 0 || TargetEvent.Length != 32)) return false;
        if (Kind == RoomEventKind.PinMessage && (Channel.Length == 0 || TargetEvent.Length != 32)) return false;
        if (Kind != RoomEventKind.SnapshotCheck && CheckOk) return false;
        if (Kind != RoomEventKind.PinMessage && Pinned) return false;
        if (Kind == RoomEventKind.ControlKey && (Target is null || ControlKey is null)) return false;
        if (Kind != RoomEventKind.ControlKey && ControlKey is not null) return false;
        // The member key must be exactly 1216 bytes, which is what an InviteKey carries.
        if (Kind == RoomEventKind.InviteKey && (Target is null || MemberKey.Length != XWing.PublicKeyLength)) return false;
        if (Kind != RoomEventKind.InviteKey && MemberKey.Length != 0) return false;
        // Only these five kinds may carry a Payload, each with its own bounds. Relay sizes must be
        // one of ForwardPadding's buckets, so a relay's length shows no more than its bucket.
        // Every other kind must carry an empty payload.
        var payloadValid = Kind switch
        {
            RoomEventKind.Relay => Channel.Length > 0 && ForwardPadding.Buckets.Contains(Payload.Length),
            RoomEventKind.SealedCopies => Channel.Length > 0 && Payload.Length != 0,
            RoomEventKind.Delivery => Channel.Length == 0 && Payload.Length != 0,
            RoomEventKind.AppChanged or RoomEventKind.NodeAppMoment => Channel.Length > 0 && Payload.Length is > 0 and <= MaxAppPlaceLength,
            RoomEventKind.AppState => Payload.Length is > 0 and <= MaxAppStateLength,
            RoomEventKind.Setting => Name.Length is > 0 and <= MaxSettingKeyLength && Payload.Length <= MaxSettingLength,
            _ => Payload.Length == 0,
        };
        if (!payloadValid) return false;
        // An added channel must name a defined, non-default kind. Every other kind leaves
        // ChannelKind at Text, the value a decoder gets when the field is absent.
        if (Kind == RoomEventKind.AddChannel
                ? ChannelKind == default || !Enum.IsDefined(ChannelKind)
                : ChannelKind != ChannelKind.Text) return false;
        // AppKey is present exactly when an app channel is added. The encoder relies on this to
        // dereference AppKey for App channels.
        if ((Kind == RoomEventKind.AddChannel && ChannelKind == ChannelKind.App) != (AppKey is not null)
            || !Enum.IsDefined(AppMode)) return false;
        if (Kind == RoomEventKind.WorktreeChange && Change?.IsValid != true) return false;
        // An ownership record must be 1 to 2048 bytes for Ownership, and empty for every other
        // kind.
        if (Kind == RoomEventKind.Ownership
                ? OwnershipRecord.Length is <= 0 or > RoomOwnershipRecord.MaxEncodedLength
                : OwnershipRecord.Length != 0) return false;
        // For a snapshot, Begin and End carry no data and part 0. Each Data part carries 1 to
        // 30720 bytes with index 0 to Parts-1, and Parts is at most 64. A 30720-byte part fits
        // inside the 40 KiB MaxEncodedLength with room left for the envelope.
        if (Kind == RoomEventKind.Snapshot
               ? SnapshotId.Length != 32 || SnapshotParts is <= 0 or > 64 || SnapshotStage is not (SnapshotStage.Begin or SnapshotStage.Data or SnapshotStage.End)
               || (SnapshotStage == SnapshotStage.Data
                   ? SnapshotPart < 0 || SnapshotPart >= SnapshotParts || SnapshotData.Length is <= 0 or > 30720
                   : SnapshotPart != 0 || SnapshotData.Length != 0)
               : SnapshotId.Length != 0 || SnapshotData.Length != 0 || SnapshotStage != SnapshotStage.None) return false;
        if (Channel.Length > RoomChannel.MaxIdLength || Channels.Count > MaxChannels
            || !Channels.All(c => c.Id.Length is > 0 and <= RoomChannel.MaxIdLength && c.Name.Length <= MaxNameLength)) return false;
        // Create carries a 48-byte nonce, so two rooms created with the same other fields still
        // hash to different ids.
        if (Kind == RoomEventKind.Create && Nonce.Length != SealedObjectId.NonceLength) return false;
        // This is checked last, so an unknown kind fails here even when every field check above
        // passed.
        return Enum.IsDefined(Kind);
    }

    /// <summary>
    /// Encodes the bytes that are signed. Any change to field order or element counts changes every
    /// signature and every id.
    /// </summary>
    private byte[] EncodePayload()
    {
        var writer = RecordEncoding.NewWriter();
        // The header is an 8-element array, the body being the eighth element, matching Decode.
        writer.WriteStartArray(8);
        writer.WriteByteString(Room.Bytes);
        writer.WriteByteString(Author.Key.Bytes);
        writer.WriteByteString(AuthorDevice.Bytes);
        writer.WriteUInt64(Lamport);
        writer.WriteStartArray(Prev.Count);
        foreach (var p in Prev) writer.WriteByteString(p);
        writer.WriteEndArray();
        writer.WriteInt64(SentAt);
        writer.WriteUInt32((uint)Kind);
        WriteBody(writer);
        writer.WriteEndArray();
        return writer.Encode();
    }

    private static void WriteTags(CborWriter w, IReadOnlyList<string> tags)
    {
        w.WriteStartArray(tags.Count);
        foreach (var t in tags) w.WriteTextString(t);
        w.WriteEndArray();
    }

    internal static IReadOnlyList<string> ReadTags(CborReader r)
    {
        var count = RecordEncoding.ReadArrayLength(r);
        // The decoder caps tag count at 8 to bound allocation. Per-tag length is left to
        // RoomTags.AreValid.
        if (count > 8) throw new FormatException("Too many tags.");
        var tags = new string[count];
        for (var i = 0; i < count; ++i) tags[i] = r.ReadTextString(); // MaxTagLength is enforced by RoomTags.AreValid in IsWithinLimits, not the decoder.
        r.ReadEndArray();
        return tags;
    }

    /// <summary>
    /// Each kind's element count must match what ReadBody consumes for that kind. ReadBody skips
    /// any trailing values, so an extra element written here would be silently ignored by readers.
    /// </summary>
    private void WriteBody(CborWriter writer)
    {
        switch (Kind)
        {
            case RoomEventKind.Create:
                writer.WriteStartArray(8);
                writer.WriteByteString(Nonce);
                writer.WriteUInt32((uint)RoomKind);
                writer.WriteUInt32((uint)Visibility);
                writer.WriteTextString(Name);
                writer.WriteTextString(Topic);
                writer.WriteTextString(Description);
                WriteTags(writer, Tags);
                writer.WriteStartArray(Channels.Count);
                foreach (var channel in Channels)
                {
                    writer.WriteStartArray(2);
                    writer.WriteTextString(channel.Id);
                    writer.WriteTextString(channel.Name);
                    writer.WriteEndArray();
                }
                writer.WriteEndArray();
                writer.WriteEndArray();
                break;

            case RoomEventKind.Message:
                writer.WriteStartArray(2);
                writer.WriteTextString(Channel);
                writer.WriteTextString(Text);
                writer.WriteEndArray();
                break;

            case RoomEventKind.FileMessage:
                writer.WriteStartArray(3);
                writer.WriteTextString(Channel);
                writer.WriteTextString(Text);
                writer.WriteStartArray(Files.Count);
                foreach (var f in Files) f.Write(writer);
                writer.WriteEndArray();
                writer.WriteEndArray();
                break;

            case RoomEventKind.Edit:
                writer.WriteStartArray(2);
                writer.WriteByteString(TargetEvent);
                writer.WriteTextString(Text);
                writer.WriteEndArray();
                break;

            case RoomEventKind.Delete:
                writer.WriteStartArray(1);
                writer.WriteByteString(TargetEvent);
                writer.WriteEndArray();
                break;

            case RoomEventKind.LinkPreview:
                writer.WriteStartArray(2);
                writer.WriteByteString(TargetEvent);
                LinkPreview.WriteList(writer, Links);
                writer.WriteEndArray();
                break;

            case RoomEventKind.Invite or RoomEventKind.Kick or RoomEventKind.Ban or RoomEventKind.Unban:
                writer.WriteStartArray(1);
                writer.WriteByteString(Target.Key.Bytes);
                writer.WriteEndArray();
                break;

            case RoomEventKind.AssignRoles:
                writer.WriteStartArray(2);
                writer.WriteByteString(Target.Key.Bytes);
                writer.WriteStartArray(Roles.Count);
                foreach (var r in Roles) writer.WriteTextString(r);
                writer.WriteEndArray();
                writer.WriteEndArray();
                break;

            case RoomEventKind.UpsertRole:
                var definition = RoleDefinition;
                // Format 1 is written with 5 elements and no format field, exactly as events
                // written before the field existed. Any other format appends the format as a sixth
                // element, which ReadBody detects by peeking for the end of the array.
                writer.WriteStartArray(RoleFormat == 1 ? 5 : 6);
                writer.WriteTextString(definition.Id);
                writer.WriteTextString(definition.Name);
                writer.WriteUInt32(definition.Color);
                writer.WriteUInt32((uint)definition.Permissions);
                writer.WriteInt32(definition.Position);
                if (RoleFormat != 1) writer.WriteInt32(RoleFormat);
                writer.WriteEndArray();
                break;

            case RoomEventKind.SetUserPermissions:
                writer.WriteStartArray(4);
                writer.WriteTextString(Channel);
                writer.WriteByteString(Target.Key.Bytes);
                writer.WriteUInt32((uint)Allow);
                writer.WriteUInt32((uint)Deny);
                writer.WriteEndArray();
                break;

            case RoomEventKind.UpdateChannel:
                writer.WriteStartArray(3);
                writer.WriteTextString(Channel);
                writer.WriteTextString(Name);
                writer.WriteTextString(Topic);
                writer.WriteEndArray();
                break;

            case RoomEventKind.DeleteChannel:
                writer.WriteStartArray(1);
                writer.WriteTextString(Channel);
                writer.WriteEndArray();
                break;

            case RoomEventKind.Ownership:
                writer.WriteStartArray(1);
                writer.WriteByteString(OwnershipRecord);
                writer.WriteEndArray();
                break;

            case RoomEventKind.SetPicture:
                writer.WriteStartArray(1);
                writer.WriteByteString(Picture);
                writer.WriteEndArray();
                break;

            case RoomEventKind.Snapshot:
                writer.WriteStartArray(5);
                writer.WriteUInt32((uint)SnapshotStage);
                writer.WriteByteString(SnapshotId);
                writer.WriteInt32(SnapshotPart);
                writer.WriteInt32(SnapshotParts);
                writer.WriteByteString(SnapshotData);
                writer.WriteEndArray();
                break;

            case RoomEventKind.DeleteRole:
                writer.WriteStartArray(1);
                writer.WriteTextString(RoleId);
                writer.WriteEndArray();
                break;

            case RoomEventKind.SetChannelPermissions:
                writer.WriteStartArray(4);
                writer.WriteTextString(Channel);
                writer.WriteTextString(RoleId);
                writer.WriteUInt32((uint)Allow);
                writer.WriteUInt32((uint)Deny);
                writer.WriteEndArray();
                break;

            case RoomEventKind.Update:
                writer.WriteStartArray(4);
                writer.WriteTextString(Name);
                writer.WriteTextString(Topic);
                writer.WriteTextString(Description);
                WriteTags(writer, Tags);
                writer.WriteEndArray();
                break;

            case RoomEventKind.CreateChannel:
                writer.WriteStartArray(2);
                writer.WriteTextString(Channel);
                writer.WriteTextString(Name);
                writer.WriteEndArray();
                break;

            case RoomEventKind.AddChannel:
                // Only App channels carry the key and mode, so a text channel keeps the 3-element
                // body that older readers expect.
                writer.WriteStartArray(ChannelKind == ChannelKind.App ? 5 : 3);
                writer.WriteTextString(Channel);
                writer.WriteTextString(Name);
                writer.WriteUInt32((uint)ChannelKind);
                if (ChannelKind == ChannelKind.App)
                {
                    // AppKey is non-null here because IsWithinLimits ties it to App channels. The
                    // `!` relies on Sign having run that check.
                    writer.WriteByteString(AppKey!.Bytes);
                    writer.WriteInt32((int)AppMode);
                }
                writer.WriteEndArray();
                break;

            case RoomEventKind.WorktreeChange:
                writer.WriteStartArray(2);
                writer.WriteTextString(Channel);
                Change!.Write(writer);
                writer.WriteEndArray();
                break;

            case RoomEventKind.WorktreeSnapshot:
                writer.WriteStartArray(4);
                writer.WriteTextString(Channel);
                SnapshotFile!.Write(writer);
                writer.WriteByteString(DataHash);
                writer.WriteStartArray(Coverage.Count);
                // Coverage entries are written in list order. Reordering them changes the payload
                // and therefore the signature.
                foreach (var (device, revision) in Coverage)
                {
                    writer.WriteStartArray(2);
                    writer.WriteByteString(device.Bytes);
                    writer.WriteUInt64(revision);
                    writer.WriteEndArray();
                }
                writer.WriteEndArray();
                writer.WriteEndArray();
                break;

            case RoomEventKind.TextSplit:
                writer.WriteStartArray(4);
                writer.WriteTextString(Channel);
                writer.WriteByteString(FileItem);
                writer.WriteByteString(TargetEvent);
                Cursor!.Write(writer);
                writer.WriteEndArray();
                break;

            case RoomEventKind.VersionLabel:
                writer.WriteStartArray(4);
                writer.WriteTextString(Channel);
                writer.WriteByteString(FileItem);
                writer.WriteByteString(TargetEvent);
                writer.WriteTextString(Name);
                writer.WriteEndArray();
                break;

            case RoomEventKind.SnapshotCheck:
                writer.WriteStartArray(3);
                writer.WriteTextString(Channel);
                writer.WriteByteString(TargetEvent);
                writer.WriteBoolean(CheckOk);
                writer.WriteEndArray();
                break;

            case RoomEventKind.ControlKey:
                writer.WriteStartArray(2);
                writer.WriteByteString(Target.Key.Bytes);
                writer.WriteByteString(ControlKey.Bytes);
                writer.WriteEndArray();
                break;

            case RoomEventKind.Relay or RoomEventKind.SealedCopies or RoomEventKind.AppChanged or RoomEventKind.NodeAppMoment:
                writer.WriteStartArray(2);
                writer.WriteTextString(Channel);
                writer.WriteByteString(Payload);
                writer.WriteEndArray();
                break;

            case RoomEventKind.Delivery:
                writer.WriteStartArray(1);
                writer.WriteByteString(Payload);
                writer.WriteEndArray();
                break;

            case RoomEventKind.Reaction or RoomEventKind.Annotation:
                writer.WriteStartArray(2);
                writer.WriteByteString(TargetEvent);
                writer.WriteTextString(Text);
                writer.WriteEndArray();
                break;

            case RoomEventKind.BotApproved:
                writer.WriteStartArray(1);
                writer.WriteByteString(Target.Key.Bytes);
                writer.WriteEndArray();
                break;

            case RoomEventKind.AppState:
                writer.WriteStartArray(3);
                writer.WriteTextString(Channel);
                writer.WriteByteString(FileItem);
                writer.WriteByteString(Payload);
                writer.WriteEndArray();
                break;

            case RoomEventKind.Setting:
                writer.WriteStartArray(2);
                writer.WriteTextString(Name);
                writer.WriteByteString(Payload);
                writer.WriteEndArray();
                break;

            case RoomEventKind.InviteKey:
                writer.WriteStartArray(3);
                writer.WriteByteString(Target.Key.Bytes);
                writer.WriteByteString(MemberKey);
                writer.WriteTextString(Name);
                writer.WriteEndArray();
                break;

            case RoomEventKind.PinMessage:
                writer.WriteStartArray(3);
                writer.WriteTextString(Channel);
                writer.WriteByteString(TargetEvent);
                writer.WriteBoolean(Pinned);
                writer.WriteEndArray();
                break;

            case RoomEventKind.TextCursor:
                writer.WriteStartArray(5);
                writer.WriteTextString(Channel);
                writer.WriteByteString(FileItem);
                writer.WriteByteString(TargetEvent);
                Cursor!.Write(writer);
                SelectionEnd!.Write(writer);
                writer.WriteEndArray();
                break;

            case RoomEventKind.TextEdit:
                writer.WriteStartArray(4);
                writer.WriteTextString(Channel);
                writer.WriteByteString(FileItem);
                writer.WriteByteString(TargetEvent);
                TextChanges!.Write(writer);
                writer.WriteEndArray();
                break;

            case RoomEventKind.Command:
                writer.WriteStartArray(4);
                writer.WriteTextString(Channel);
                writer.WriteByteString(Target.Key.Bytes);
                writer.WriteTextString(Name);
                writer.WriteTextString(Text);
                writer.WriteEndArray();
                break;

            case RoomEventKind.ComponentMessage:
                writer.WriteStartArray(4);
                writer.WriteTextString(Channel);
                writer.WriteTextString(Text);
                writer.WriteStartArray(Components.Count);
                foreach (var component in Components)
                {
                    writer.WriteStartArray(5);
                    writer.WriteUInt32((uint)component.Kind);
                    writer.WriteTextString(component.Id);
                    writer.WriteTextString(component.Label);
                    writer.WriteUInt32((uint)component.Style);
                    writer.WriteStartArray(component.Options.Count);
                    // Each option is a [value, label] pair, and each component is a 5-element
                    // array.
                    foreach (var o in component.Options) { writer.WriteStartArray(2); writer.WriteTextString(o.Value); writer.WriteTextString(o.Label); writer.WriteEndArray(); }
                    writer.WriteEndArray(); writer.WriteEndArray();
                }
                writer.WriteEndArray();
                // The target is written after the components, so ReadBody reads it last.
                writer.WriteByteString(TargetEvent);
                writer.WriteEndArray();
                break;

            case RoomEventKind.Interaction:
                writer.WriteStartArray(3);
                writer.WriteByteString(TargetEvent);
                writer.WriteTextString(Name);
                writer.WriteTextString(Text);
                writer.WriteEndArray();
                break;

            // Kinds without fields still write an empty array, so every payload has a body element
            // for ReadBody to open.
            default:
                writer.WriteStartArray(0);
                writer.WriteEndArray();
                break;
        }
    }

    /// <summary>
    /// Reads one kind's fields into a copy of the draft. Kinds with no case leave the draft
    /// unchanged, and the loop at the end skips their body.
    /// </summary>
    private static RoomEvent ReadBody(CborReader reader, RoomEvent draft)
    {
        reader.ReadStartArray();
        switch (draft.Kind)
        {
            case RoomEventKind.Create:
                var nonce = reader.ReadByteString();
                var roomKind = (RoomKind)reader.ReadUInt32();
                var visibility = (RoomVisibility)reader.ReadUInt32();
                var name = reader.ReadTextString();
                var topic = reader.ReadTextString();
                var description = reader.ReadTextString();
                var tags = ReadTags(reader);
                var channelCount = RecordEncoding.ReadArrayLength(reader);
                // Checked before allocating, like the prev count. It uses the same MaxChannels
                // ceiling as IsWithinLimits.
                if (channelCount > MaxChannels) throw new FormatException("Too many channels.");
                var channels = new RoomChannel[channelCount];
                for (var i = 0; i < channelCount; i++)
                {
                    reader.ReadStartArray();
                    channels[i] = new RoomChannel(reader.ReadTextString(), reader.ReadTextString());
                    reader.ReadEndArray();
                }
                reader.ReadEndArray();
                draft = draft with { Nonce = nonce, RoomKind = roomKind, Visibility = visibility, Name = name, Topic = topic, Description = description, Tags = tags, Channels = channels };
                break;
            case RoomEventKind.Message: draft = draft with { Channel = reader.ReadTextString(), Text = reader.ReadTextString() }; break;
            case RoomEventKind.FileMessage:
            {
                var fileChannel = reader.ReadTextString();
                var fileText = reader.ReadTextString();
                var fileCount = RecordEncoding.ReadArrayLength(reader);
                // Matches the at-most-4 file rule in IsWithinLimits, applied here before
                // allocation.
                if (fileCount > FileAttachment.MaxPerMessage) throw new FormatException("Too many files.");
                var files = new FileAttachment[fileCount];
                for (var i = 0; i < fileCount; i++) files[i] = FileAttachment.Read(reader);
                reader.ReadEndArray();
                draft = draft with { Channel = fileChannel, Text = fileText, Files = files };
                break;
            }
            case RoomEventKind.Edit: draft = draft with { TargetEvent = reader.ReadByteString(), Text = reader.ReadTextString() }; break;
            case RoomEventKind.Delete: draft = draft with { TargetEvent = reader.ReadByteString() }; break;
            case RoomEventKind.LinkPreview:
                draft = draft with { TargetEvent = reader.ReadByteString(), Links = LinkPreview.ReadList(reader) };
                break;
            case RoomEventKind.Invite or RoomEventKind.Kick or RoomEventKind.Ban or RoomEventKind.Unban:
                draft = draft with { Target = new UserId(new PublicKey(reader.ReadByteString())) };
                break;
            case RoomEventKind.AssignRoles:
                {
                    var target = new UserId(new PublicKey(reader.ReadByteString()));
                    var count = RecordEncoding.ReadArrayLength(reader);
                    // The role count shares MaxChannels with IsWithinLimits, so any list the
                    // decoder accepts also passes the limit check there.
                    if (count > MaxChannels) throw new FormatException("Too many roles.");
                    var roles = new string[count];
                    for (var i = 0; i < count; ++i) roles[i] = reader.ReadTextString();
                    reader.ReadEndArray();
                    draft = draft with { Target = target, Roles = roles };
                    break;
                }
            case RoomEventKind.UpsertRole:
                draft = draft with { RoleDefinition = new RoomRoleDefinition(
                    reader.ReadTextString(), // MaxIdLength is enforced by RoleDefinition.IsValid in IsWithinLimits, not the decoder.
                    reader.ReadTextString(), // MaxNameLength is enforced by RoleDefinition.IsValid in IsWithinLimits, not the decoder.
                    reader.ReadUInt32(),
                    (RoomPermissions)reader.ReadUInt32(), reader.ReadInt32()) };
                // An absent format is version one, which is what every room
                // written before this field existed carries — so an upgrade
                // keeps a moderator who was already one instead of dropping
                // them to none.
                draft = draft with { RoleFormat = reader.PeekState() == CborReaderState.EndArray ? 1 : reader.ReadInt32() };
                break;
            case RoomEventKind.SetUserPermissions:
                draft = draft with
                {
                    Channel = reader.ReadTextString(),
                    Target = new UserId(new PublicKey(reader.ReadByteString())),
                    Allow = (RoomPermissions)reader.ReadUInt32(),
                    Deny = (RoomPermissions)reader.ReadUInt32(),
                };
                break;
            case RoomEventKind.UpdateChannel: draft = draft with { Channel = reader.ReadTextString(), Name = reader.ReadTextString(), Topic = reader.ReadTextString() }; break;
            case RoomEventKind.DeleteChannel: draft = draft with { Channel = reader.ReadTextString() }; break;
            case RoomEventKind.Ownership: draft = draft with { OwnershipRecord = reader.ReadByteString() }; break;
            case RoomEventKind.SetPicture: draft = draft with { Picture = reader.ReadByteString() }; break;
            case RoomEventKind.Snapshot:
                draft = draft with { SnapshotStage = (SnapshotStage)reader.ReadUInt32(), SnapshotId = reader.ReadByteString(), SnapshotPart = reader.ReadInt32(), SnapshotParts = reader.ReadInt32(), SnapshotData = reader.ReadByteString() };
                break;
            case RoomEventKind.DeleteRole: draft = draft with { RoleId = reader.ReadTextString() }; break;
            case RoomEventKind.SetChannelPermissions:
                draft = draft with
                {
                    Channel = reader.ReadTextString(),
                    RoleId = reader.ReadTextString(),
                    Allow = (RoomPermissions)reader.ReadUInt32(),
                    Deny = (RoomPermissions)reader.ReadUInt32(),
                };
                break;
            case RoomEventKind.Update:
                draft = draft with { Name = reader.ReadTextString(), Topic = reader.ReadTextString(), Description = reader.ReadTextString(), Tags = ReadTags(reader) };
                break;
            case RoomEventKind.CreateChannel: draft = draft with { Channel = reader.ReadTextString(), Name = reader.ReadTextString() }; break;
            // The optional key and mode are read only when more elements follow, matching the 3-
            // or 5-element body that WriteBody writes.
            case RoomEventKind.AddChannel:
                draft = draft with { Channel = reader.ReadTextString(), Name = reader.ReadTextString(), ChannelKind = (ChannelKind)reader.ReadUInt32() };
                // An app channel carries what runs and where it goes; a text
                // one carries neither, so adding them costs an old reader
                // nothing.
                if (reader.PeekState() != CborReaderState.EndArray)
                    draft = draft with { AppKey = new PublicKey(reader.ReadByteString()), AppMode = (SessionMode)reader.ReadInt32() };
                break;
            case RoomEventKind.WorktreeChange: draft = draft with { Channel = reader.ReadTextString(), Change = WorktreeChange.Read(reader) }; break;
            case RoomEventKind.WorktreeSnapshot:
                {
                    var channel = reader.ReadTextString();
                    var file = FileAttachment.Read(reader);
                    var dataHash = reader.ReadByteString();
                    var coverageCount = RecordEncoding.ReadArrayLength(reader);
                    // Checked before allocating the coverage array.
                    if (coverageCount > MaxCoverage) throw new FormatException("Too many devices in a snapshot's coverage.");
                    var coverage = new (PublicKey Device, ulong Answer)[coverageCount];
                    for (var i = 0; i < coverageCount; ++i)
                    {
                        reader.ReadStartArray();
                        coverage[i] = (new PublicKey(reader.ReadByteString()), reader.ReadUInt64());
                        reader.ReadEndArray();
                    }
                    reader.ReadEndArray();
                    draft = draft with { Channel = channel, SnapshotFile = file, DataHash = dataHash, Coverage = coverage };
                    break;
                }
            case RoomEventKind.TextSplit: draft = draft with { Channel = reader.ReadTextString(), FileItem = reader.ReadByteString(), TargetEvent = reader.ReadByteString(), Cursor = TextRef.Read(reader) }; break;
            case RoomEventKind.VersionLabel: draft = draft with { Channel = reader.ReadTextString(), FileItem = reader.ReadByteString(), TargetEvent = reader.ReadByteString(), Name = reader.ReadTextString() }; break;
            case RoomEventKind.SnapshotCheck: draft = draft with { Channel = reader.ReadTextString(), TargetEvent = reader.ReadByteString(), CheckOk = reader.ReadBoolean() }; break;
            case RoomEventKind.ControlKey:
                draft = draft with
                {
                    Target = new UserId(new PublicKey(reader.ReadByteString())),
                    ControlKey = new PublicKey(reader.ReadByteString()),
                };
                break;
            case RoomEventKind.Relay or RoomEventKind.SealedCopies or RoomEventKind.AppChanged or RoomEventKind.NodeAppMoment:
                draft = draft with { Channel = reader.ReadTextString(), Payload = reader.ReadByteString() };
                break;
            case RoomEventKind.Delivery:
                draft = draft with { Payload = reader.ReadByteString() };
                break;
            case RoomEventKind.Reaction or RoomEventKind.Annotation:
                draft = draft with { TargetEvent = reader.ReadByteString(), Text = reader.ReadTextString() };
                break;
            case RoomEventKind.BotApproved:
                draft = draft with { Target = new UserId(new PublicKey(reader.ReadByteString())) };
                break;
            case RoomEventKind.AppState:
                draft = draft with { Channel = reader.ReadTextString(), FileItem = reader.ReadByteString(), Payload = reader.ReadByteString() };
                break;
            case RoomEventKind.Setting:
                draft = draft with { Name = reader.ReadTextString(), Payload = reader.ReadByteString() };
                break;
            case RoomEventKind.InviteKey:
                draft = draft with
                {
                    Target = new UserId(new PublicKey(reader.ReadByteString())),
                    MemberKey = reader.ReadByteString(),
                    Name = reader.ReadTextString(),
                };
                break;
            case RoomEventKind.PinMessage:
                draft = draft with { Channel = reader.ReadTextString(), TargetEvent = reader.ReadByteString(), Pinned = reader.ReadBoolean() };
                break;
            case RoomEventKind.TextCursor:
                draft = draft with { Channel = reader.ReadTextString(), FileItem = reader.ReadByteString(), TargetEvent = reader.ReadByteString(), Cursor = TextRef.Read(reader), SelectionEnd = TextRef.Read(reader) };
                break;
            case RoomEventKind.TextEdit:
                draft = draft with { Channel = reader.ReadTextString(), FileItem = reader.ReadByteString(), TargetEvent = reader.ReadByteString(), TextChanges = TextEdit.Read(reader) };
                break;
            case RoomEventKind.Command:
                draft = draft with { Channel = reader.ReadTextString(), Target = new UserId(new PublicKey(reader.ReadByteString())), Name = reader.ReadTextString(), Text = reader.ReadTextString() };
                break;
            case RoomEventKind.ComponentMessage:
                {
                    var targetChannel = reader.ReadTextString();
                    var prompt = reader.ReadTextString();
                    var count = RecordEncoding.ReadArrayLength(reader);
                    // Ten components and 25 options per component bound allocation during decode.
                    // Content validity is left to MessageComponent.AreValid.
                    if (count > 10) throw new FormatException("Too many components.");
                    var components = new MessageComponent[count];
                    for (var i = 0; i < count; i++)
                    {
                        reader.ReadStartArray();
                        var componentKind = (ComponentKind)reader.ReadUInt32();
                        var componentId = reader.ReadTextString();
                        var label = reader.ReadTextString();
                        var style = (ButtonStyle)reader.ReadUInt32();
                        var optionCount = RecordEncoding.ReadArrayLength(reader);
                        if (optionCount > 25) throw new FormatException("Too many options.");
                        var options = new SelectOption[optionCount];
                        for (var j = 0; j < optionCount; j++) { reader.ReadStartArray(); options[j] = new SelectOption(reader.ReadTextString(), reader.ReadTextString()); reader.ReadEndArray(); }
                        reader.ReadEndArray();
                        reader.ReadEndArray();
                        components[i] = new MessageComponent(componentKind, componentId, label, style, options);
                    }
                    reader.ReadEndArray();
                    draft = draft with { Channel = targetChannel, Text = prompt, Components = components, TargetEvent = reader.ReadByteString() };
                    break;
                }
            case RoomEventKind.Interaction:
                draft = draft with { TargetEvent = reader.ReadByteString(), Name = reader.ReadTextString(), Text = reader.ReadTextString() };
                break;
        }
        while (reader.PeekState() != CborReaderState.EndArray) reader.SkipValue();
        reader.ReadEndArray();
        return draft;
    }
}
