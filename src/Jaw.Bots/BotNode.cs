using Jaw.Client.UI.Calls;
using Jaw.Client.UI.Messaging;
using Jaw.Client.UI.Network;
using Jaw.Core.Bots;
using Jaw.Core.Identity;
using Jaw.Core.Links;
using Jaw.Core.Messaging;
using Jaw.Core.Files;
using Jaw.Core.Objects;
using Jaw.Core.Profiles;
using Jaw.Core.Protocol;
using Jaw.Core.Rooms;
using Jaw.Core.Worktrees;

namespace Jaw.Bots;

// The node a bot is on, and what an owner can do to it.
public sealed class BotNode
{
    private readonly JawBot _bot;
    internal BotNode(JawBot bot) => _bot = bot;

    // The node's own public key, and its profile.
    public NodeId? Id => _bot.ConnectionOrThrow.Node?.Id;
    /// <summary>
    /// Null when the connection reports no node. `ConnectionOrThrow` throws when there is no
    /// connection at all.
    /// </summary>
    public NodeProfile? Profile => Id is { } id ? _bot.ProfilesOrThrow.Node(id) : null;

    // Whether this bot owns the node it's on.
    public async Task<bool> IsOwnerAsync() =>
        (await _bot.RoomsOrThrow.ListRoomsAsync().ConfigureAwait(false))?.YouAreOwner ?? false;

    public async Task SetProfileAsync(string name, string description = "", byte[]? picture = null,
        bool removePicture = false) => JawBot.Check(await _bot.ProfilesOrThrow.SaveNodeAsync(
            name, description, picture == null ? null : BotPicture.FromImage(picture), removePicture)
            .ConfigureAwait(false));

    // The node's settings.
    public Task<NodeSettingsMessages.Info?> GetSettingsAsync() => _bot.ConnectionOrThrow.GetNodeSettingsAsync();

    /// <summary>
    /// This uses the private `Check` for `NodeReply`, unlike `SetProfileAsync`, which uses
    /// `JawBot.Check`.
    /// </summary>
    public async Task SetSettingsAsync(NodeSettingsMessages.Budgets budgets) =>
        Check(await _bot.ConnectionOrThrow.SetNodeSettingsAsync(budgets).ConfigureAwait(false));

    // The bots the node features on its own profile.
    public Task<IReadOnlyList<BotProfile>> FeaturedBotsAsync() => _bot.ConnectionOrThrow.FeaturedBotsAsync();

    public async Task FeatureBotAsync(UserId bot, bool featured) =>
        Check(await _bot.ConnectionOrThrow.PinBotAsync(bot, featured).ConfigureAwait(false));

    public async Task PinRoomAsync(SealedObjectId room, bool pinned) =>
        Check(await _bot.ConnectionOrThrow.PinRoomAsync(room, pinned).ConfigureAwait(false));

    // The node's own update.
    public Task<ReleaseMessages.NodeUpdate?> GetUpdateAsync() => _bot.ConnectionOrThrow.GetNodeUpdateAsync();

    public async Task InstallUpdateAsync() =>
        Check(await _bot.ConnectionOrThrow.InstallNodeUpdateAsync().ConfigureAwait(false));

    /// <summary>
    /// A refused node request surfaces as a BotException carrying the node's message.
    /// </summary>
    private static void Check(NodeReply reply)
    {
        if (!reply.Ok)
            throw new BotException(reply.Message);
    }
}
