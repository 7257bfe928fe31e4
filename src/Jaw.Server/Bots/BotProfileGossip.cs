using Jaw.Core.Bots;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Protocol;
using Jaw.Core.Records;
using Jaw.Server.Peers;
using Microsoft.Extensions.Logging;

namespace Jaw.Server.Bots;

/// <summary>The public bot directory's gossip: listed bot profiles, each signed by its bot, on every node.</summary>
public sealed class BotProfileGossip : RecordGossip<UserId, BotProfile>
{
    /// <summary>Caps each records frame; a profile is at most <see cref="BotProfile.MaxEncodedLength"/> bytes.</summary>
    public const int MaxPerFrame = 100;

    public BotProfileGossip(RecordDirectory<UserId, BotProfile> directory, ILogger<BotProfileGossip> logger)
        : base(directory, logger)
    {
    }

    protected override FrameType SummaryFrame => FrameType.BotProfileSummary;
    protected override FrameType RecordsFrame => FrameType.BotProfiles;
    protected override int MaxRecordsPerFrame => MaxPerFrame;
    protected override PublicKey KeyOf(UserId id) => id.Key;
    protected override UserId IdOf(PublicKey key) => new(key);
    protected override byte[] Encode(BotProfile record) => record.Encode();
    protected override BotProfile Decode(ReadOnlyMemory<byte> data) => BotProfile.Decode(data);

    /// <summary>Only listed profiles: an unlisted one travels on <see cref="UnlistedBotProfileGossip"/>.</summary>
    protected override bool Carries(BotProfile record) => record.Listed;
}
