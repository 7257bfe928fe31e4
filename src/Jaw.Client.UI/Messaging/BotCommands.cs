using Jaw.Core.Identity;

namespace Jaw.Client.UI.Messaging;

/// <summary>One bot in the bot-first list: its display name and how many of its commands match the draft.</summary>
/// <param name="Bot">The bot.</param>
/// <param name="BotName">The name shown for the bot.</param>
/// <param name="Matching">How many of its commands match the draft.</param>
public sealed record BotCommands(UserId Bot, string BotName, int Matching);
