using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Protocol;
using Jaw.Core.Records;

using Microsoft.Extensions.Logging;

namespace Jaw.Server.Peers;

/// <summary>"This account is alive" gossip - the revocation mesh (<c>spec/identity.md</c> section 5):
/// anyone pushes statements out of band, peers pull the newest each account
/// has, each verified against the account's genesis-derived key and its
/// sequence strictly raising. The account's own call->device resolution
/// (<c>spec/transport.md</c> section 7) reads whatever this directory holds.</summary>
public sealed class AccountAliveGossip : RecordGossip<UserId, AccountAlive>
{
    /// <summary>
    /// Caps how many records one records frame carries.
    /// </summary>
    public const int MaxPerFrame = 128;

    public AccountAliveGossip(RecordDirectory<UserId, AccountAlive> directory, ILogger<AccountAliveGossip> logger)
        : base(directory, logger)
    {
    }

    protected override FrameType SummaryFrame => FrameType.AccountAliveSummary;
    protected override FrameType RecordsFrame => FrameType.AccountAlives;
    protected override int MaxRecordsPerFrame => MaxPerFrame;
    /// <summary>
    /// An account's verifying key is the key inside its UserId, so records are checked against the
    /// id they are filed under.
    /// </summary>
    protected override PublicKey KeyOf(UserId id) => id.Key;
    /// <summary>
    /// Inverse of KeyOf; the two must stay consistent or records would be filed under the wrong
    /// account.
    /// </summary>
    protected override UserId IdOf(PublicKey key) => new(key);
    protected override byte[] Encode(AccountAlive record) => record.Encode();
    protected override AccountAlive Decode(ReadOnlyMemory<byte> data) => AccountAlive.Decode(data);
}
