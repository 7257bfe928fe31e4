using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Protocol;
using Jaw.Core.Records;
using Microsoft.Extensions.Logging;

namespace Jaw.Server.Peers;

/// <summary>Users' signed records (display name and home nodes), spread so a sender finds where a user is served. The
/// directory keeps one only while the account-activity ledger allows it.</summary>
public sealed class UserGossip : RecordGossip<UserId, UserRecord>
{
    /// <summary>
    /// Caps how many user records one records frame carries.
    /// </summary>
    public const int MaxPerFrame = 256;

    public UserGossip(RecordDirectory<UserId, UserRecord> directory, ILogger<UserGossip> logger)
        : base(directory, logger)
    {
    }

    protected override FrameType SummaryFrame => FrameType.UserSummary;
    protected override FrameType RecordsFrame => FrameType.UserRecords;
    protected override int MaxRecordsPerFrame => MaxPerFrame;
    protected override PublicKey KeyOf(UserId id) => id.Key;
    protected override UserId IdOf(PublicKey key) => new(key);
    protected override byte[] Encode(UserRecord record) => record.Encode();
    protected override UserRecord Decode(ReadOnlyMemory<byte> data) => UserRecord.Decode(data);
}
