namespace Jaw.Core.Bots;

/// <summary>
/// An option a bot command accepts.
/// </summary>
public sealed record BotCommandOption(string Name, string Description, bool Required);

/// <summary>
/// A command a bot offers, with its accepted options.
/// </summary>
public sealed record BotCommand(
    string Name,
    string Description,
    IReadOnlyList<BotCommandOption> Options);
