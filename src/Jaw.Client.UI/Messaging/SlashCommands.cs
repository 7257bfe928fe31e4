using System;
using System.Collections.Generic;
using System.Linq;
using Jaw.Core.Bots;
using Jaw.Core.Identity;
using Jaw.Core.Rooms;

namespace Jaw.Client.UI.Messaging;

/// <summary>
/// Matching one room's advertised bot commands against what the user typed. The room is CONTEXT,
/// never secret: a command list is public room state by construction, and a "hidden" command
/// would be discoverable by asking anyway. Visibility belongs to members, therefore to the
/// server, so this renders whatever arrives and nothing is enforced here.
/// </summary>
public static class SlashCommands
{
    /// <summary>Cap on the suggestion list: a room may advertise hundreds, the dropdown shows a handful.</summary>
    public const int MaxSuggestions = 200;

    /// <summary>Every command the bots in "{state}" advertise (bot name for the label, from presence).</summary>
    /// <exception cref="ArgumentNullException">Any argument is null.</exception>
    public static IReadOnlyList<CommandChoice> Available(
        RoomState state,
        Func<UserId, BotProfile?> profileOf,
        Func<UserId, string?> nameOf)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(profileOf);
        ArgumentNullException.ThrowIfNull(nameOf);
        // Members without a bot profile are dropped. The presence name wins over the profile name
        // only when it is non-empty.
        IReadOnlyList<CommandChoice> choices =
        [
            .. state.Members.Keys
                .Select(u => (User: u, Profile: profileOf(u)))
                .Where(x => x.Profile is not null)
                .SelectMany(x => x.Profile!.Commands.Select(c => new CommandChoice(
                    x.User,
                    nameOf(x.User) is { Length: > 0 } name ? name : x.Profile!.Name,
                    c)))
                .OrderBy(c => c.Command.Name, StringComparer.Ordinal)
                .ThenBy(c => c.BotName, StringComparer.Ordinal),
        ];
        return choices;
    }

    /// <summary>
    /// The dropdown for a draft, or nothing (ordinary message, or "//" escape: double slash sends a
    /// literal leading "/").
    /// </summary>
    /// <param name="draft">The composer text.</param>
    /// <param name="available">This room's commands, from <see cref="Available"/>.</param>
    /// <param name="bot">
    /// Restrict to one bot: the commands function was requested FROM that bot, and its menu
    /// must not mix in another bot's commands. Null means all (the bare "/" listing).
    /// </param>
    /// <exception cref="ArgumentNullException"><paramref name="available"/> is null.</exception>
    public static IReadOnlyList<CommandChoice> Suggest(string? draft, IReadOnlyList<CommandChoice> available, UserId? bot = null)
    {
        ArgumentNullException.ThrowIfNull(available);
        var text = draft ?? "";
        // Only while typing the command NAME: once there is a space the command is committed and
        // any dropdown would fight the user's typing about option text.
        if (!text.StartsWith('/') || text.StartsWith("//", StringComparison.Ordinal) || text.Contains(' ', StringComparison.Ordinal))
        {
            return [];
        }
        // Only the typed prefix is lowercased and compared ordinally, so advertised names are
        // expected in lowercase; "/Po" matches "poll" but never "Poll".
        var typed = text.Substring(1).ToLowerInvariant();
        return
        [
            .. available
                .Where(c => (bot is null || c.Bot == bot) && c.Command.Name.StartsWith(typed, StringComparison.Ordinal))
                .Take(MaxSuggestions),
        ];
    }

    /// <summary>
    /// The bot list for a draft, bot-first: only the bots in the room that have a command matching
    /// the typed name are worth the click, each with how many of its commands match. The filter lives
    /// here (<see cref="Suggest"/>). A bare "/" => every bot.
    /// </summary>
    /// <param name="draft">The composer text.</param>
    /// <param name="available">This room's commands, from <see cref="Available"/>.</param>
    /// <exception cref="ArgumentNullException"><paramref name="available"/> is null.</exception>
    public static IReadOnlyList<BotCommands> BotsFor(string? draft, IReadOnlyList<CommandChoice> available)
    {
        // Since Suggest returns nothing for prose, "//" or text with a space, this bot list is
        // empty in those same cases.
        return
        [
            .. Suggest(draft, available, null) // bot = null: ALL bots, not just the preferred one
                .GroupBy(c => c.Bot)
                .Select(g => new BotCommands(g.Key, g.First().BotName, g.Count()))
                .OrderBy(b => b.BotName, StringComparer.CurrentCultureIgnoreCase),
        ];
    }

    /// <summary>
    /// Whether "{text}" is a command invocation this room can defend, and for whom. Null when
    /// "{text}" is an ordinary message OR carries a problem the sender should see instead of the
    /// message going out as prose (IRC's "no such command": an unknown name must never degrade
    /// into publicly posted text).
    /// </summary>
    /// <param name="text">What the composer holds.</param>
    /// <param name="available">This room's commands, from <see cref="Available"/>.</param>
    /// <param name="preferredBot">The bot this composer was opened on: the tiebreak for a name two bots share.</param>
    /// <param name="problem">Why the text is not sendable, when it is not a message at all (else null).</param>
    /// <exception cref="ArgumentNullException"><paramref name="available"/> is null.</exception>
    public static ParsedCommand? Parse(string? text, IReadOnlyList<CommandChoice> available, UserId preferredBot, out string? problem)
    {
        ArgumentNullException.ThrowIfNull(available);
        problem = null;
        // Trimmed here but not in Suggest, so "  /poll" parses as a command even though it never
        // showed a dropdown.
        var trimmed = (text ?? "").Trim();
        // With no commands advertised, any leading slash goes out as ordinary text and no problem
        // is reported.
        if (!trimmed.StartsWith('/') || trimmed.StartsWith("//", StringComparison.Ordinal) || available.Count == 0)
        {
            return null; // "//" is the send-it-literally escape; no commands means the slash is just a slash
        }
        var space = trimmed.IndexOf(' ', StringComparison.Ordinal);
        // "/Poll Lunch" gives name "poll" and arguments "Lunch"; "/poll" alone gives empty
        // arguments.
        var name = (space < 0 ? trimmed.Substring(1) : trimmed.Substring(1, space - 1)).ToLowerInvariant();
        var arguments = space < 0 ? "" : trimmed.Substring(space + 1).Trim();
        var matching = available.Where(c => c.Command.Name == name).ToList();
        if (matching.Count == 0)
        {
            problem = "No bot here has /" + name + ". Start with // to send it as a message.";
            return null;
        }
        // A single match is used even when it belongs to a bot other than the preferred one; only
        // shared names need the tiebreak.
        var choice = matching.Count == 1 ? matching[0] : matching.FirstOrDefault(c => c.Bot == preferredBot);
        if (choice is null)
        {
            // Several bots share the name: guessing could run the WRONG bot's command, and silence
            // would look like the send is broken. The sheet with both bots is the next step.
            problem = "More than one bot here has /" + name + ": pick one from the list.";
            return null;
        }
        var required = choice.Command.Options.Where(o => o.Required).ToList();
        // Arguments are counted as space-separated words, so "/poll Board game" counts 2 even
        // though the last option takes the rest of the line.
        var given = arguments.Length == 0 ? 0 : arguments.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
        // The shortfall message lists the required options from position given onward, assuming
        // required options come first in declared order.
        if (required.Count > 0 && given < Math.Min(required.Count, choice.Command.Options.Count))
        {
            problem = choice.Usage + ": " + string.Join(", ", required.Skip(given).Select(o => o.Name)) + " needed.";
            return null;
        }
        return new ParsedCommand(choice, arguments);
    }

    /// <summary>
    /// Split "{arguments}" along the command's declared options, in order, the LAST option taking
    /// the rest of the line so free text ("Board game Night 18:00", "hello bot") survives spaces.
    /// The split is advisory UI; the bot re-validates what it receives.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="command"/> is null.</exception>
    public static IReadOnlyDictionary<string, string> Options(BotCommand command, string arguments)
    {
        ArgumentNullException.ThrowIfNull(command);
        Dictionary<string, string> values = new(StringComparer.Ordinal);
        var rest = (arguments ?? "").Trim();
        // Stops early when the text runs out, so options with no input are absent from the result
        // rather than present as empty strings.
        for (var i = 0; i < command.Options.Count && rest.Length > 0; i++)
        {
            if (i == command.Options.Count - 1)
            {
                // The last option keeps the full remainder, spaces included: options [title, when]
                // on "Board game Night" give title "Board" and when "game Night".
                values[command.Options[i].Name] = rest;
                break;
            }
            var space = rest.IndexOf(' ', StringComparison.Ordinal);
            values[command.Options[i].Name] = space < 0 ? rest : rest.Substring(0, space);
            // TrimStart drops repeated spaces between words so the next option never starts with a
            // space.
            rest = space < 0 ? "" : rest.Substring(space + 1).TrimStart();
        }
        return values;
    }
}
