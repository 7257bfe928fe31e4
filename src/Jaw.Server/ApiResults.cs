using Jaw.Core.Identity;

/// <summary>One node and how this node relates to it, as presented to clients.</summary>
/// <param name="NodeId">The peer's node ID.</param>
/// <param name="Known">Whether this node has a local relationship with the peer.</param>
/// <param name="Connected">Whether an open connection to the peer exists right now.</param>
/// <param name="Self">Whether this is the local node.</param>
internal sealed record KnownNodeInfo(
    string NodeId,
    bool Known,
    bool Connected,
    bool Self);

/// <summary>One bot this node knows of, as reported to clients.</summary>
/// <param name="UserId">The bot's user ID.</param>
/// <param name="Name">Display name.</param>
/// <param name="Description">Short description.</param>
/// <param name="Developer">Who runs the bot.</param>
/// <param name="Homepage">Developer URL or contact, if any.</param>
/// <param name="Tags">Discovery tags.</param>
/// <param name="Asks">Things the bot asks for, as declared permission names.</param>
/// <param name="Commands">The bot's command surface.</param>
internal sealed record BotInfo(
    string UserId,
    string Name,
    string Description,
    string Developer,
    string Homepage,
    IReadOnlyList<string> Tags,
    IReadOnlyList<string> Asks,
    IReadOnlyList<BotCommandInfo> Commands);

/// <summary>One command of a bot.</summary>
/// <param name="Name">Command name as typed.</param>
/// <param name="Description">What the command does.</param>
internal sealed record BotCommandInfo(string Name, string Description);

/// <summary>One release, as reported to clients.</summary>
/// <param name="Product">Product the release is for.</param>
/// <param name="Version">Version string.</param>
/// <param name="Release">Release number.</param>
/// <param name="ReleasedAt">Time the release was published.</param>
/// <param name="Notes">Release notes.</param>
/// <param name="Files">The files making up the release.</param>
internal sealed record ReleaseInfo(
    string Product,
    string Version,
    ulong Release,
    long ReleasedAt,
    string Notes,
    IReadOnlyList<string> Files);

/// <summary>The outcome of publishing a release.</summary>
/// <param name="Status">The outcome status.</param>
/// <param name="Problem">What prevented publishing, if anything.</param>
/// <param name="Needed">The numbers still needed.</param>
internal sealed record ReleasePublishResult(
    string Status,
    string Problem,
    IReadOnlyList<int> Needed);
