using Jaw.Bots;
using Jaw.Core.Bots;

// An echo bot: it says back what it's told, in a room it's invited to, in a direct message, and
// with /echo. Start it against a node with
//   dotnet run --project example/EchoBot -- ws://127.0.0.1:5000 [data directory]
if (args.Length < 1)
{
    Console.Error.WriteLine("Usage: EchoBot <node address> [data directory]");
    return 2;
}

await using var bot = new JawBot(new JawBotOptions
{
    Node = new Uri(args[0]),
    // Its identity lives here; the next start is the same bot.
    DataDirectory = args.Length > 1 ? args[1]
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "jaw-echo-bot"),
    Name = "Echo",
    Handle = "echo",
    Description = "Says back what you say to it.",
    OnRecoveryPhrase = words => Console.WriteLine("The bot's recovery phrase (keep it somewhere safe): " + string.Join(' ', words)),
});
bot.OnMessage = message => message.ReplyAsync(message.Text);
bot.OnDirectMessage = message => message.ReplyAsync(message.Text);
bot.Command("echo", "Says the text back.", command => command.ReplyAsync(command.Option("text") ?? "(nothing to echo)"),
    new BotCommandOption("text", "What to say back", Required: true));

using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
try
{
    await bot.StartAsync(stop.Token);
}
catch (BotException e)
{
    Console.Error.WriteLine(e.Message);
    return 1;
}
Console.WriteLine($"{bot.Options.Name} (@{bot.Options.Handle}) is on as {bot.Id}. Ctrl+C stops it.");
try { await Task.Delay(Timeout.Infinite, stop.Token); }
catch (OperationCanceledException) { }
return 0;
