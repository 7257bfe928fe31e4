/*
 * Links a bot command to the bot offering it and builds its usage text.
 */
using System.Linq;
using Jaw.Core.Bots;
using Jaw.Core.Identity;

namespace Jaw.Client.UI.Messaging;

public sealed record CommandChoice(
    UserId Bot,
    string BotName,
    BotCommand Command)
{
    /// <summary>
    /// Required options render as &lt;name&gt; and optional ones as [name], so a command echo with
    /// required text and optional count gives "/echo &lt;text&gt; [count]".
    /// </summary>
    public string Usage => "/" + Command.Name + string.Concat(
        Command.Options.Select(o => o.Required
            ? $" <{o.Name}>"
            : $" [{o.Name}]"));
}
