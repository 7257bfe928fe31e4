using Jaw.Client.UI.Messaging;
using Jaw.Core;
using Jaw.Core.Identity;
using Jaw.Core.Messaging;
using Jaw.Core.Links;
using Jaw.Core.Objects;
using Jaw.Core.Protocol;
using Jaw.Core.Rooms;

namespace Jaw.Bots;

// One direct-message conversation this bot's in or has been asked about.
public sealed class BotConversation
{
    private readonly JawBot _bot;
    internal BotConversation(JawBot bot, UserId partner) { _bot = bot; Partner = partner; }

    public UserId Partner { get; }
    public string PartnerName => _bot.MessengerOrThrow.Get(Partner)?.PartnerName is { Length: > 0 } name
        ? name : _bot.NameOf(Partner);

    public IReadOnlyList<ChatEntry> Messages
    {
        get
        {
            // A conversation that doesn't exist reads as empty.
            if (_bot.MessengerOrThrow.Get(Partner) is not { } conversation)
                return Array.Empty<ChatEntry>();
            // The list can change while it's being copied; a few more tries get a whole copy.
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    return conversation.Messages.ToArray();
                }
                catch (InvalidOperationException) when (attempt < 5)
                {
                }
            }
        }
    }

    public Task SendAsync(string text) => _bot.SendDirectAsync(Partner, text);

    public async Task EditAsync(byte[] message, string text) =>
        JawBot.Check(await _bot.MessengerOrThrow.EditAsync(Partner, message, text).ConfigureAwait(false));

    // Removes a message from this conversation.
    public async Task DeleteAsync(byte[] message) =>
        JawBot.Check(await _bot.MessengerOrThrow.DeleteAsync(Partner, message).ConfigureAwait(false));

    // Sets a message's link-preview list.
    public async Task SetLinkPreviewsAsync(byte[] message, IReadOnlyList<LinkPreview> links) =>
        JawBot.Check(await _bot.MessengerOrThrow.SetLinkPreviewsAsync(Partner, message, links).ConfigureAwait(false));
}
