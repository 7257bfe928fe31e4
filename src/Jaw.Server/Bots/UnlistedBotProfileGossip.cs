using Jaw.Core.Bots;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Protocol;
using Jaw.Core.Records;
using Jaw.Server.Peers;
using Microsoft.Extensions.Logging;

namespace Jaw.Server.Bots;

/// <summary>
/// Unlisted bot profiles, on frames of their own and in a directory of their own (bounded like the public one): a
/// node hands one out to whoever names the bot, and never shows it in the directory people browse.
/// </summary>
public sealed class UnlistedBotProfileGossip : RecordGossip<UserId, BotProfile>
{
    public const int MaxPerFrame = BotProfileGossip.MaxPerFrame;

    public UnlistedBotProfileGossip(BotOptions options, ILogger<UnlistedBotProfileGossip> logger)
        : this(new RecordDirectory<UserId, BotProfile>(options.MaxProfiles), logger)
    {
    }

    private UnlistedBotProfileGossip(RecordDirectory<UserId, BotProfile> directory, ILogger logger)
        : base(directory, logger)
    {
        Directory = directory;
    }

    /// <summary>The unlisted profiles held here.</summary>
    public RecordDirectory<UserId, BotProfile> Directory { get; }

    protected override FrameType SummaryFrame => FrameType.UnlistedBotProfileSummary;
    protected override FrameType RecordsFrame => FrameType.UnlistedBotProfiles;
    protected override int MaxRecordsPerFrame => MaxPerFrame;
    protected override PublicKey KeyOf(UserId id) => id.Key;
    protected override UserId IdOf(PublicKey key) => new(key);
    protected override byte[] Encode(BotProfile record) => record.Encode();
    protected override BotProfile Decode(ReadOnlyMemory<byte> data) => BotProfile.Decode(data);
    protected override bool Carries(BotProfile record) => !record.Listed;
}
