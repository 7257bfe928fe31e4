using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Profiles;
using Jaw.Core.Protocol;
using Jaw.Core.Records;
using Jaw.Server.Peers;
using Microsoft.Extensions.Logging;

namespace Jaw.Server.Profiles;

/// <summary>
/// The v1 user profile rail: version 1 records on the first profile frames, which every peer knows. Version 2 and later
/// go on <see cref="UserProfileV2Gossip"/>.
/// </summary>
public sealed class UserProfileGossip : RecordGossip<UserId, UserProfile>
{
    /// <summary>
    /// Caps each records frame at 200 profiles.
    /// </summary>
    public const int MaxPerFrame = 200;

    public UserProfileGossip(RecordDirectory<UserId, UserProfile> directory, ILogger<UserProfileGossip> logger)
        : base(directory, logger)
    {
    }

    protected override FrameType SummaryFrame => FrameType.UserProfileSummary;
    protected override FrameType RecordsFrame => FrameType.UserProfiles;

    protected override int MaxRecordsPerFrame => MaxPerFrame;

    protected override PublicKey KeyOf(UserId id) => id.Key;

    protected override UserId IdOf(PublicKey key) => new(key);

    protected override byte[] Encode(UserProfile record) => record.Encode();

    protected override UserProfile Decode(ReadOnlyMemory<byte> data) => UserProfile.Decode(data);

    /// <summary>
    /// Only version 1 records, so a peer that knows only v1 never receives a shape it can't read.
    /// </summary>
    protected override bool Carries(UserProfile record) => record.Version == 1;
}
