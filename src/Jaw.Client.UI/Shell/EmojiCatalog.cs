/*
 * Builds the composer's emoji catalogue from pipe-separated text constants, parsing each group
 * once into EmojiChoice records when the type is first used. Groups pairs each parsed list with
 * its picker label. All flattens the groups into one list in group order. Search filters that flat
 * list by word prefixes, so picker order and search-result order stay the same. All reads Groups,
 * and static initializers run in textual order, so Groups must stay declared above All.
 */
namespace Jaw.Client.UI.Shell;

/// <summary>One pick from the emoji catalogue: the character, plus the
/// words the catalogue files it under (the search's vocabulary).</summary>
public sealed record EmojiChoice(string Emoji, string Words);

/// <summary>
/// A categorized emoji catalogue for the composer's picker, kept as data
/// (an <c>Emoji words</c> entry per emoji) so anyone can extend it without
/// touching code. One entry per emoji: the glyph, then the words that
/// should find it ("laugh lol" for 😂). The picker lists the groups; the
/// composer autocomplete searches every entry for a typed word.
/// </summary>
public static class EmojiCatalog
{
    /// <summary>
    /// Each entry is the glyph, one space, then space-separated words, with entries separated by
    /// "|". A glyph must contain no space, because Parse ends the glyph at the first space. Words
    /// should be lower case: Search lower-cases the query and compares ordinally, so an upper-case
    /// word could never match.
    /// </summary>
    private const string Smileys = "😀 grin happy smile|😃 smile happy joy|😄 smile laugh happy|😁 grin beam|😆 laugh lol|😅 sweat laugh relief|🤣 rofl rolling laugh|😂 joy tears laugh lol|🙂 slight smile|🙃 upside down silly|😉 wink|😊 blush smile happy|😇 angel innocent halo|🥰 love hearts adore|😍 heart eyes love|🤩 star struck wow|😘 kiss blow|😗 kiss|😋 yum tasty|😛 tongue|😜 wink tongue crazy|🤪 zany crazy goofy|😝 squint tongue|🤑 money rich|🤗 hug hugging|🤭 oops giggle hand|🤫 shush quiet secret|🤔 thinking hmm|🤐 zipper mouth secret|🤨 raised eyebrow sceptical|😐 neutral meh|😑 expressionless|😶 no mouth speechless|😏 smirk|😒 unamused meh|🙄 eye roll|😬 grimace awkward|😌 relieved calm|😔 pensive sad|😪 sleepy|🤤 drool|😴 sleeping zzz|😷 mask sick|🤒 thermometer sick ill|🤕 bandage hurt|🤢 nauseated sick|🤮 vomit sick|🥵 hot heat|🥶 cold freezing|🥴 woozy dizzy|😵 dizzy|🤯 mind blown exploding|🤠 cowboy|🥳 party celebrate|😎 cool sunglasses|🤓 nerd geek|🧐 monocle curious|😕 confused|😟 worried|🙁 frown sad|😮 open mouth surprised wow|😯 hushed|😲 astonished shocked|😳 flushed embarrassed|🥺 pleading puppy eyes|😦 frowning|😧 anguished|😨 fearful scared|😰 anxious sweat|😥 sad relieved|😢 cry tear sad|😭 sob crying|😱 scream fear|😖 confounded|😣 persevere|😞 disappointed|😓 downcast sweat|😩 weary|😫 tired|🥱 yawn bored|😤 triumph steam huff|😡 pout angry rage|😠 angry mad|🤬 swearing cursing|😈 devil smiling|💀 skull dead|💩 poop|🤡 clown|👻 ghost|👽 alien|🤖 robot bot";

    private const string People = "👋 wave hello bye|🤚 raised back hand|✋ raised hand stop|🖖 vulcan salute|👌 ok perfect|🤌 pinched fingers|✌\uFE0F peace victory|🤞 fingers crossed luck|🤟 love you|🤘 rock horns|🤙 call me shaka|👈 point left|👉 point right|👆 point up|👇 point down|☝\uFE0F index up|👍 thumbs up yes like|👎 thumbs down no dislike|✊ fist|👊 punch fist bump|👏 clap applause|🙌 raised hands celebrate|👐 open hands|🤲 palms up|🤝 handshake deal|🙏 pray please thanks|✍\uFE0F writing|💪 muscle strong flex|🧠 brain smart|👀 eyes look|👁\uFE0F eye|👅 tongue|👄 mouth lips|👶 baby|🧒 child|👦 boy|👧 girl|🧑 person|👨 man|👩 woman|🧓 older person|🙋 raising hand|🙇 bow|🤦 facepalm|🤷 shrug|🧑\u200D💻 technologist coder|🧑\u200D🍳 cook chef|🧑\u200D🎨 artist|🧑\u200D🚀 astronaut|🥷 ninja|🧙 mage wizard|🧛 vampire|🧟 zombie|💃 dance|🕺 dancing man|🏃 run running|🚶 walk";

    /// <summary>
    /// The order of entries here is the order shown in the picker and the order Search returns
    /// matches in.
    /// </summary>
    private const string Hearts = "❤\uFE0F red heart love|🧡 orange heart|💛 yellow heart|💚 green heart|💙 blue heart|💜 purple heart|🖤 black heart|🤍 white heart|🤎 brown heart|💔 broken heart|❣\uFE0F heart exclamation|💕 two hearts|💞 revolving hearts|💓 beating heart|💗 growing heart|💖 sparkling heart|💘 cupid arrow|💝 heart ribbon gift|💟 heart decoration|💯 hundred perfect|💢 anger|💥 boom collision|💫 dizzy star|💦 sweat drops|💨 dash|💬 speech bubble|💭 thought bubble|💤 zzz sleep";

    /// <summary>
    /// Only spaces split words, so a hyphen stays inside a word. "t-r" finds the dinosaur entry,
    /// but "rex" does not, because no word starts with it.
    /// </summary>
    private const string Animals = "🐶 dog puppy|🐱 cat kitten|🐭 mouse|🐹 hamster|🐰 rabbit bunny|🦊 fox|🐻 bear|🐼 panda|🐨 koala|🐯 tiger|🦁 lion|🐮 cow|🐷 pig|🐸 frog|🐵 monkey|🙈 see no evil|🙉 hear no evil|🙊 speak no evil|🐔 chicken|🐧 penguin|🐦 bird|🐤 chick|🦆 duck|🦅 eagle|🦉 owl|🦇 bat|🐺 wolf|🐗 boar|🐴 horse|🦄 unicorn|🐝 bee|🐛 bug|🦋 butterfly|🐌 snail|🐞 ladybird|🐢 turtle|🐍 snake|🦖 dinosaur t-rex|🐙 octopus|🦑 squid|🦀 crab|🐠 fish tropical|🐬 dolphin|🐳 whale|🦈 shark|🐊 crocodile|🌵 cactus|🌲 tree evergreen|🌳 tree|🌴 palm|🌱 seedling sprout|🍀 clover luck|🍁 maple leaf|🍂 fallen leaves autumn|🌷 tulip|🌹 rose|🌻 sunflower|🌸 blossom|💐 bouquet flowers";

    /// <summary>
    /// Two-word names are two separate words. Typing "dog" matches both the hot-dog entry here and
    /// the puppy entry in Animals, and each matching entry is returned.
    /// </summary>
    private const string Food = "🍏 green apple|🍎 apple|🍐 pear|🍊 orange|🍋 lemon|🍌 banana|🍉 watermelon|🍇 grapes|🍓 strawberry|🫐 blueberries|🍒 cherries|🍑 peach|🥭 mango|🍍 pineapple|🥥 coconut|🥝 kiwi|🍅 tomato|🥑 avocado|🍆 aubergine eggplant|🥕 carrot|🌽 corn|🌶\uFE0F chilli pepper hot|🥔 potato|🍞 bread|🥐 croissant|🧀 cheese|🥚 egg|🍳 cooking fry|🥓 bacon|🍔 burger|🍟 fries chips|🍕 pizza|🌭 hot dog|🌮 taco|🌯 burrito|🍝 spaghetti pasta|🍜 ramen noodles|🍣 sushi|🍤 prawn shrimp|🍦 ice cream|🍩 doughnut donut|🍪 cookie biscuit|🎂 birthday cake|🍰 cake|🧁 cupcake|🍫 chocolate|🍬 sweet candy|🍿 popcorn|☕ coffee tea hot|🍵 tea|🧃 juice|🥤 drink cup|🍺 beer|🍻 cheers beers|🥂 cheers champagne|🍷 wine|🍸 cocktail|🍾 champagne bottle";

    /// <summary>
    /// Adding a new group constant does nothing until a matching row is added to Groups; the label
    /// shown in the picker comes from that row, not from the constant's name.
    /// </summary>
    private const string Activities = "⚽ football soccer|🏀 basketball|🏈 american football|⚾ baseball|🎾 tennis|🏐 volleyball|🏉 rugby|🎱 pool billiards|🏓 ping pong|🏸 badminton|🥅 goal|⛳ golf|🎣 fishing|🥊 boxing|🥋 martial arts|🎽 running shirt|🛹 skateboard|⛸\uFE0F ice skate|🎿 ski|🏆 trophy win|🥇 gold medal first|🥈 silver medal|🥉 bronze medal|🏅 medal|🎖\uFE0F military medal|🎫 ticket|🎟\uFE0F tickets|🎪 circus|🎭 theatre|🎨 art palette|🎬 film clapper|🎤 microphone karaoke|🎧 headphones|🎼 music score|🎹 piano keyboard|🥁 drum|🎷 saxophone|🎺 trumpet|🎸 guitar|🎻 violin|🎲 dice game|♟\uFE0F chess|🎯 target bullseye|🎳 bowling|🎮 video game controller|🕹\uFE0F joystick|🧩 puzzle|🎉 party popper tada|🎊 confetti|🎈 balloon|🎁 gift present|🎄 christmas tree|🎃 pumpkin halloween|🎆 fireworks|✨ sparkles";

    private const string Travel = "🚗 car|🚕 taxi|🚌 bus|🚑 ambulance|🚒 fire engine|🚓 police car|🏎\uFE0F racing car|🚲 bicycle bike|🛴 scooter|🏍\uFE0F motorbike|🚂 train steam|🚆 train|🚇 metro|✈\uFE0F aeroplane plane|🛫 departure|🛬 arrival|🚀 rocket launch|🛸 ufo|🚁 helicopter|⛵ sailboat|🚢 ship|⚓ anchor|🗺\uFE0F map|🧭 compass|🏔\uFE0F mountain snow|⛰\uFE0F mountain|🌋 volcano|🏕\uFE0F camping|🏖\uFE0F beach|🏝\uFE0F island|🏠 house home|🏡 house garden|🏢 office building|🏰 castle|🗼 tower|🗽 statue of liberty|🌍 earth globe world|🌙 moon crescent|⭐ star|🌟 glowing star|☀\uFE0F sun sunny|⛅ cloud sun|☁\uFE0F cloud|🌧\uFE0F rain|⛈\uFE0F storm thunder|🌈 rainbow|❄\uFE0F snowflake cold|⛄ snowman|🔥 fire hot lit|💧 droplet water|🌊 wave sea";

    /// <summary>
    /// The same word may appear in several groups ("mouse" is also in Animals). Search returns
    /// every entry that matches, so duplicates across groups are expected.
    /// </summary>
    private const string Objects = "⌚ watch|📱 phone mobile|💻 laptop computer|⌨\uFE0F keyboard|🖥\uFE0F desktop computer|🖱\uFE0F mouse|💾 floppy save|💿 cd disc|📷 camera|📹 video camera|🎥 movie camera|📺 tv television|📻 radio|⏰ alarm clock|⏳ hourglass time|🔋 battery|🔌 plug|💡 light bulb idea|🔦 torch flashlight|🕯\uFE0F candle|💸 money flying|💵 money dollar|💳 card credit|💎 gem diamond|⚖\uFE0F scales balance|🔧 wrench spanner|🔨 hammer|⚙\uFE0F gear settings|🧲 magnet|🔫 water pistol|💣 bomb|🔪 knife|🛡\uFE0F shield|🔮 crystal ball|💊 pill|💉 syringe|🧪 test tube|🧬 dna|🔬 microscope|🔭 telescope|📡 satellite dish|🔑 key|🗝\uFE0F old key|🔒 lock locked|🔓 unlocked|🚪 door|🛏\uFE0F bed|🛋\uFE0F couch sofa|📦 package box|📫 mailbox|✉\uFE0F envelope letter|📝 memo note|📌 pin pushpin|📎 paperclip|✂\uFE0F scissors|📅 calendar|📈 chart up|📉 chart down|📊 bar chart|📋 clipboard|📚 books|📖 book open|🔗 link|🏷\uFE0F label tag";

    /// <summary>
    /// A stray leading, trailing or doubled "|" produces an empty entry, which Parse drops through
    /// RemoveEmptyEntries.
    /// </summary>
    private const string Symbols = "✅ check done yes|☑\uFE0F ballot check|✔\uFE0F check mark|❌ cross no wrong|❎ cross mark|➕ plus|➖ minus|➗ divide|✖\uFE0F multiply|❓ question|❔ white question|❗ exclamation|❕ white exclamation|‼\uFE0F double exclamation|⁉\uFE0F interrobang|⚠\uFE0F warning|🚫 prohibited no|⛔ no entry|🔞 eighteen|♻\uFE0F recycle|🔄 arrows repeat|🔁 repeat|🔀 shuffle|▶\uFE0F play|⏸\uFE0F pause|⏹\uFE0F stop|⏺\uFE0F record|⏭\uFE0F next|⏮\uFE0F previous|🔼 up|🔽 down|⬆\uFE0F arrow up|⬇\uFE0F arrow down|⬅\uFE0F arrow left|➡\uFE0F arrow right|↩\uFE0F return|🆗 ok|🆕 new|🆓 free|🆒 cool|🆙 up|🆘 sos help|ℹ\uFE0F information|🔔 bell notification|🔕 bell off mute|🔇 muted|🔊 loud speaker|📣 megaphone|🔴 red circle|🟠 orange circle|🟡 yellow circle|🟢 green circle|🔵 blue circle|🟣 purple circle|⚫ black circle|⚪ white circle|🟥 red square|🟩 green square|🟦 blue square|🏁 chequered flag finish|🚩 red flag|🏳\uFE0F white flag|🏴 black flag|🏳\uFE0F\u200D🌈 rainbow flag pride";

    /// <summary>The groups, in picker order.</summary>
    public static IReadOnlyList<(string Group, IReadOnlyList<EmojiChoice> Emojis)>
        Groups { get; } = new (string, IReadOnlyList<EmojiChoice>)[]
        {
            ("Smileys", Parse(Smileys)),
            ("People", Parse(People)),
            ("Hearts", Parse(Hearts)),
            ("Animals", Parse(Animals)),
            ("Food", Parse(Food)),
            ("Activities", Parse(Activities)),
            ("Travel", Parse(Travel)),
            ("Objects", Parse(Objects)),
            ("Symbols", Parse(Symbols)),
        };

    /// <summary>Every emoji, all groups in order.</summary>
    public static IReadOnlyList<EmojiChoice> All { get; } =
        Groups.SelectMany(g => g.Emojis).ToList();

    /// <summary>
    /// The autocomplete: the emojis whose words start with every typed
    /// word, in catalogue order. Each typed word must match a WORD of the
    /// entry ("laug" finds 😂's "laugh"; "laugh joy" finds an emoji with
    /// both), case-sensitively against the lower-cased query, capped so
    /// the panel stays a panel.
    /// </summary>
    public static IReadOnlyList<EmojiChoice> Search(string query, int max = 120)
    {
        // A null query is treated as empty. The text is trimmed, lower-cased and split on single
        // spaces with empty tokens dropped, so "  Laugh   joy " becomes ["laugh", "joy"]. A tab is
        // not a separator and stays inside its token.
        string[] typed = (query ?? "")
            .Trim()
            .ToLowerInvariant()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // This early return hands back the whole catalogue without applying max.
        if (typed.Length == 0)
            return All;                  // nothing typed: everything

        var matches = new List<EmojiChoice>();
        // The scan walks All front to back, so matches keep catalogue order, and the first max
        // matches win.
        foreach (var emoji in All)
        {
            // The cap is checked before the next entry is tested, so at most max entries are
            // returned. A max of zero or less returns an empty list for any non-empty query.
            if (matches.Count >= max)
                break;
            // Words are re-split on every call. An entry with empty Words gives [""], and "" never
            // starts with a non-empty token, so wordless entries can never be found by a typed
            // query.
            var words = emoji.Words.Split(' ');
            // Every token must be a prefix of at least one word, and two tokens may match the same
            // word ("la lau" both match "laugh"). With "laugh joy", 😂 ("joy tears laugh lol")
            // matches, while 😃 lacks a word starting "laugh" and is skipped.
            if (!typed.All(t => words.Any(w =>
                    w.StartsWith(t, StringComparison.Ordinal))))
                continue;
            matches.Add(emoji);
        }
        // This is a new list built for each call, unlike the shared All returned for an empty
        // query.
        return matches;
    }

    /// <summary>
    /// Every group holds one or more emojis separated by "|"; each emoji is
    /// the glyph, then its words. Parsed once, in catalogue order.
    /// </summary>
    private static IReadOnlyList<EmojiChoice> Parse(string text) =>
        text.Trim()
            .Split('|', StringSplitOptions.RemoveEmptyEntries
                      | StringSplitOptions.TrimEntries)
            .Select(entry =>
            {
                // Splitting with a count of 2 keeps everything after the first space as one
                // string, so Words keeps its inner spaces. TrimEntries has already removed the
                // entry's leading space, so parts[0] is the glyph alone.
                var parts = entry.Split(' ', 2);   // first space ends the glyph
                // An entry with no space becomes a glyph with empty Words. The picker still lists
                // it, but Search cannot reach it.
                return parts.Length == 2
                    ? new EmojiChoice(parts[0], parts[1])
                    : new EmojiChoice(entry, "");
            })
            .ToList();
}
