/*
 * Supplies the generic record gossip base with everything user-specific: frame types, a per-frame
 * record cap, conversion between user IDs and public keys, and the user profile codec.
 */
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Profiles;
using Jaw.Core.Protocol;
using Jaw.Core.Records;
using Jaw.Server.Peers;
using Microsoft.Extensions.Logging;

namespace Jaw.Server.Profiles;

/// <summary>
/// Floods UserProfile v2 records on their own summary and records frames.
/// Only records of version 2 or later are carried.
/// </summary>
public sealed class UserProfileV2Gossip : RecordGossip<UserId, UserProfile>
{
    /// <summary>
    /// Caps user profile frames at 200 records, lower than the 256 used for node profiles.
    /// </summary>
    public const int MaxPerFrame = 200;

    public UserProfileV2Gossip(RecordDirectory<UserId, UserProfile> directory, ILogger<UserProfileV2Gossip> logger)
        : base(directory, logger)
    {
    }

    protected override FrameType SummaryFrame => FrameType.UserProfileV2Summary;
    protected override FrameType RecordsFrame => FrameType.UserProfilesV2;

    protected override int MaxRecordsPerFrame => MaxPerFrame;

    protected override PublicKey KeyOf(UserId id) => id.Key;

    /// <summary>
    /// Inverse of KeyOf: a user ID is rebuilt from the public key it wraps.
    /// </summary>
    protected override UserId IdOf(PublicKey key) => new(key);

    protected override byte[] Encode(UserProfile record) => record.Encode();

    protected override UserProfile Decode(ReadOnlyMemory<byte> data) => UserProfile.Decode(data);

    protected override bool Carries(UserProfile record) => record.Version >= 2;
}
