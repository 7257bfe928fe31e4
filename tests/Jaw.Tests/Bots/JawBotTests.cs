/*
 * The tests start a JawBot against an in-memory TestNode, or against a real started node, and
 * check what it asks of the node and how it answers people. EchoBot builds every bot on one data
 * directory under a temporary folder, which Dispose removes. That bot replies to room messages and
 * direct messages with their own text and offers an echo command. Asked decodes the frames of one
 * type that the node recorded, and Person.Until polls until a condition holds, so the checks wait
 * on what the node and the other person see. The bot's startup is checked through the node's
 * frames: registering, claiming its handle and publishing its profile.
 */
using Jaw.Bots;
using Jaw.Core.Bots;
using Jaw.Core.Crypto;
using Jaw.Core.Naming;
using Jaw.Core.Protocol;
using Jaw.Core.Rooms;
using Jaw.Tests.ClientUI;

namespace Jaw.Tests.Bots;

/// <summary>The echo bot of the README against the client tests' in-memory node on 127.0.0.1.</summary>
public class JawBotTests : IDisposable
{
    /// <summary>
    /// Every bot here keeps its data in _dir/echo, so a second bot in one test opens the first
    /// one's vault.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("jaw-bot-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>The echo bot, with the cheapest vault and handle work so the tests don't wait on them.</summary>
    JawBot EchoBot(TestNode node, string handle = "echo", Action<IReadOnlyList<string>>? phrase = null) =>
        EchoBot(node.Endpoint, handle, phrase);

    /// <summary>
    /// Vault work is cut to 8 KiB of memory, one iteration and one lane, and handle difficulty to
    /// 1.
    /// </summary>
    JawBot EchoBot(Uri node, string handle = "echo", Action<IReadOnlyList<string>>? phrase = null)
    {
        var bot = new JawBot(new JawBotOptions
        {
            DataDirectory = Path.Combine(_dir, "echo"), Name = "Echo", Handle = handle, Node = node,
            OnRecoveryPhrase = phrase, Vault = new VaultParameters(MemoryKiB: 8, Iterations: 1, Parallelism: 1),
            MinimumHandleDifficulty = 1,
        });
        // Room messages and direct messages are both answered with a reply holding their own text.
        bot.OnMessage = m => m.ReplyAsync(m.Text);
        bot.OnDirectMessage = m => m.ReplyAsync(m.Text);
        // Command returns the bot, so the registration chains; a command with no text option gets
        // an empty reply.
        return bot.Command("echo", "Says the text back.", c => c.ReplyAsync(c.Option("text") ?? ""),
            new BotCommandOption("text", "What to say back", true));
    }

    /// <summary>What the node was asked to do, decoded.</summary>
    static T[] Asked<T>(TestNode node, FrameType type, Func<byte[], T> decode)
    {
        // The request list is read under its own lock and copied out, so frames the node records
        // later don't change the result.
        lock (node.Requests) return [.. node.Requests.Where(f => f.Type == type).Select(f => decode(f.Body))];
    }

    [Fact]
    public async Task TheBotRegistersClaimsItsHandleAndItsProfileIsInTheBotDirectory()
    {
        await using var node = new TestNode();
        // The node advertises the bots feature besides its defaults.
        node.Features = [.. node.Features, "bots"];
        // The node keeps the bot profiles published to it and searches them, as a node does.
        var profiles = new List<BotProfile>();
        // Only profile publishing and bot search are answered here; every other frame goes to the
        // node's own Serve.
        node.Answer = f => f.Type switch
        {
            FrameType.PublishBotProfile => Keep(BotProfile.Decode(f.Body)),
            FrameType.SearchBots => new Frame(FrameType.BotSearchResults, 0,
                BotMessages.EncodeSearchResults([.. BotMessages.Search(profiles, RoomMessages.DecodeQuery(f.Body))])),
            _ => node.Serve(f),
        };
        // Each published profile is kept under a lock and answered with an Ok status.
        Frame Keep(BotProfile p) { lock (profiles) profiles.Add(p); return TestNode.Status(ClientStatus.Ok, ""); }

        await using var bot = EchoBot(node);
        await bot.StartAsync();

        Assert.True(bot.Connected);
        Assert.Contains(Asked(node, FrameType.Register, ClientMessages.DecodeRegister), r => r.User.Id == bot.Id);
        // Starting claims the handle exactly once, under the bot's own id.
        var claim = Assert.Single(Asked(node, FrameType.ClaimHandle, b => HandleClaim.Decode(b)));
        Assert.Equal(("echo", bot.Id), (claim.Handle, claim.Id));
        await using var ana = await Person.StartAsync(node, "Ana");
        // The search by display name finds the bot through the profiles kept above, with its one
        // command.
        var found = Assert.Single(await ana.Connection.SearchBotsAsync("Echo"));
        Assert.Equal(bot.Id, found.Id);
        Assert.Equal("echo", Assert.Single(found.Commands).Name);
    }

    [Fact]
    public async Task InvitedToARoomTheBotAnswersAMessageAndACommand()
    {
        await using var node = new TestNode();
        await using var bot = EchoBot(node);
        await bot.StartAsync();
        await using var ana = await Person.StartAsync(node, "Ana");
        var room = await ana.Rooms.CreateAsync("Team", "", RoomKind.MultiChannel, RoomVisibility.Private);
        RoomState State() => ana.Rooms.Get(room)!.State!;

        // Ana lets the bot in by its published profile; it takes the invitation itself.
        var profile = Asked(node, FrameType.PublishBotProfile, b => BotProfile.Decode(b))[^1];
        // These calls return null on success and an error text otherwise.
        Assert.Null(await ana.Rooms.ApproveBotAsync(room, profile, RoomPermissions.SendMessages));
        await Person.Until(() => State().IsMember(bot.Id!));

        Assert.Null(await ana.Rooms.SendAsync(room, "main", "hello bot"));
        await Person.Until(() => State().Messages.Any(m => m.Author == bot.Id && m.Text == "hello bot"));
        Assert.Null(await ana.Rooms.SendCommandAsync(room, "main", bot.Id!, "echo", "say this"));
        // First returns the matched message, so its reply target can be checked.
        var answer = await First(() => State().Messages.FirstOrDefault(m => m.Author == bot.Id && m.Text == "say this"));
        // The answer to a command is a reply to it.
        Assert.Equal("echo", State().Message(answer.Event.TargetEvent)!.Event.Name);
    }

    [Fact]
    public async Task TheBotAcceptsAMessageRequestAndAnswersIt()
    {
        await using var node = new TestNode();
        await using var bot = EchoBot(node);
        await bot.StartAsync();
        await using var ana = await Person.StartAsync(node, "Ana");

        Assert.Null(await ana.Messenger.SendAsync(bot.Id!, "hi bot"));
        await Person.Until(() => ana.Messenger.Get(bot.Id!)?.Messages.Any(m => !m.Outgoing && m.Text == "hi bot") == true);
        // Accepting the request leaves the bot with a conversation whose partner is the sender.
        Assert.Contains(bot.Conversations, c => c.Partner == ana.Id);
    }

    [Fact]
    public async Task ARestartedBotIsTheSameBot()
    {
        await using var node = new TestNode();
        // Counts how often a recovery phrase is handed over across both starts.
        var phrases = 0;
        Jaw.Core.Identity.UserId? first;
        // The first bot is disposed at the end of this block, before the second opens the same
        // data folder.
        await using (var bot = EchoBot(node, phrase: _ => phrases++))
        {
            await bot.StartAsync();
            first = bot.Id;
        }
        await using var again = EchoBot(node, phrase: _ => phrases++);
        await again.StartAsync();

        Assert.Equal(first, again.Id);
        // The recovery phrase is handed over once, when the identity is made.
        Assert.Equal(1, phrases);
        // Both starts registered the same id, so the count is 2.
        Assert.Equal(2, Asked(node, FrameType.Register, ClientMessages.DecodeRegister).Count(r => r.User.Id == first));
    }

    [Fact]
    public async Task TheBotComesBackWhenItsNodeDoes()
    {
        // Not disposed by a using, because the test shuts it down itself partway through.
        var node = new TestNode();
        await using var bot = EchoBot(node);
        await bot.StartAsync();
        await node.DisposeAsync();
        await Person.Until(() => !bot.Connected);

        // The same node, back at its address: the bot signs in again by itself.
        await using var back = new TestNode(node.Key, node.Port);
        await Person.Until(() => bot.Connected);
        Assert.Contains(Asked(back, FrameType.Register, ClientMessages.DecodeRegister), r => r.User.Id == bot.Id);
    }

    [Fact]
    public async Task OnARealNodeTheBotIsInTheDirectoryAnswersInARoomAndADirectMessage()
    {
        // The real node's data goes to _dir/node, apart from the bot's folder.
        await using var node = new Jaw.Tests.Server.NodeStartTests.StartedNode(Path.Combine(_dir, "node"), []);
        await using var bot = EchoBot(node.Endpoint);
        await bot.StartAsync();
        await using var ana = await Person.StartAsync(node.Endpoint, node.Id, "Ana");
        var profile = Assert.Single(await ana.Connection.SearchBotsAsync("Echo"));
        Assert.Equal((bot.Id, "echo"), (profile.Id, Assert.Single(profile.Commands).Name));

        var room = await ana.Rooms.CreateAsync("Team", "", RoomKind.MultiChannel, RoomVisibility.Private);
        RoomState State() => ana.Rooms.Get(room)!.State!;
        Assert.Null(await ana.Rooms.ApproveBotAsync(room, profile, RoomPermissions.SendMessages));
        await Person.Until(() => State().IsMember(bot.Id!));
        Assert.Null(await ana.Rooms.SendAsync(room, "main", "hello bot"));
        await Person.Until(() => State().Messages.Any(m => m.Author == bot.Id && m.Text == "hello bot"));
        Assert.Null(await ana.Rooms.SendCommandAsync(room, "main", bot.Id!, "echo", "say this"));
        await Person.Until(() => State().Messages.Any(m => m.Author == bot.Id && m.Text == "say this"));

        Assert.Null(await ana.Messenger.SendAsync(bot.Id!, "hi bot"));
        await Person.Until(() => ana.Messenger.Get(bot.Id!)?.Messages.Any(m => !m.Outgoing && m.Text == "hi bot") == true);
    }

    [Theory]
    [InlineData("ab")]
    [InlineData("echo bot")]
    public async Task AnInvalidHandleStopsTheBotBeforeAnythingIsMade(string handle)
    {
        await using var node = new TestNode();
        await using var bot = EchoBot(node, handle);

        // A handle that is too short or holds a space makes StartAsync throw.
        await Assert.ThrowsAsync<BotException>(() => bot.StartAsync());
        // The refusal comes before any folder is created or any frame is sent to the node.
        Assert.False(Directory.Exists(Path.Combine(_dir, "echo")));
        Assert.Empty(node.Requests);
    }

    /// <summary>
    /// Polls until find returns something and hands that value back.
    /// </summary>
    static async Task<T> First<T>(Func<T?> find) where T : class
    {
        T? found = null;
        await Person.Until(() => (found = find()) is not null);
        return found!;
    }
}
