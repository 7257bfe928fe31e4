/*
 * Lets a user find bots on the node and open the approval panel for one. Featured bots load on
 * initialization and again after each feature toggle. Every profile that arrives, whether featured
 * or from a search, is recorded in BotProfiles. Each search is numbered from _searchNumber: a
 * keystroke or Enter takes the next number, and RunSearchAsync drops any answer whose number is no
 * longer the latest, so only the newest query's results are shown. "Add to a room" sets _adding,
 * which renders a BotApprovalPanel above the lists until its OnDone clears it.
 */
using Jaw.Client.UI.Messaging;
using Jaw.Client.UI.Network;
using Jaw.Core.Bots;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Jaw.Client.UI.Shell;

/// <summary>
/// A node's bot directory, for finding a bot to add to a room. A search begins as the reader
/// types and always goes to the node, so a bot that isn't featured can still be found.
/// Featured bots, when the node has any, are shown above the search. Finding a bot isn't
/// getting one: adding it goes through the approval panel, reviewing its identity and
/// permissions.
/// </summary>
public class BotDirectoryView : ComponentBase
{
    /// <summary>
    /// Shared store of known bot profiles; recording profiles here lets components such as BotTag
    /// recognise bot accounts.
    /// </summary>
    [Inject] private BotProfiles Bots { get; set; } = null!;
    [Inject] private NodeConnection Connection { get; set; } = null!;

    /// <summary>
    /// Together with the node supporting "featured-bots", this decides whether Feature/Unfeature
    /// buttons and the owner note appear.
    /// </summary>
    [Parameter] public bool YouAreOwner { get; set; }

    private IReadOnlyList<BotProfile> _featured = Array.Empty<BotProfile>();
    private string _query = "";
    private IReadOnlyList<BotProfile>? _results;  // null until a search has answered
    private string _searched = "";                // what _results answers, shown with the result
    private BotProfile? _adding;                  // the bot whose approval panel is open
    private bool _searching;
    /// <summary>
    /// Only the search holding the latest number may write _results, _searched and _searching.
    /// </summary>
    private int _searchNumber;                    // tells a typed search from one it superseded
    private string? _error;

    /// <summary>
    /// Blazor renders once before this task finishes, so the featured section first appears empty
    /// and fills in after the node answers.
    /// </summary>
    protected override Task OnInitializedAsync() => LoadFeaturedAsync();

    private async Task LoadFeaturedAsync()
    {
        _featured = await Connection.FeaturedBotsAsync();
        // Records each featured profile so it is known as a bot elsewhere in the client.
        foreach (var bot in _featured) { Bots.Remember(bot); }
    }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        // The panel is rendered in addition to the directory, not instead of it, and it is placed
        // above it.
        if (_adding is { } target)
        {
            builder.OpenComponent<BotApprovalPanel>(0);
            builder.AddComponentParameter(1, nameof(BotApprovalPanel.Bot), target);
            // Closing the panel, whether after approval or on cancel, clears _adding; the callback
            // is bound to this component, so the directory re-renders without the panel.
            builder.AddComponentParameter(2, nameof(BotApprovalPanel.OnDone), EventCallback.Factory.Create(this, () => _adding = null));
            builder.CloseComponent();
        }

        if (_featured.Count > 0)
        {
            builder.OpenElement(3, "section");
            builder.AddMarkupContent(4, "<h3>Featured on this node</h3>\n        ");
            builder.AddContent(5, BotList(_featured));
            builder.CloseElement();
        }

        builder.OpenElement(6, "section");
        builder.AddMarkupContent(7, "<h3>Find a bot</h3>\n    ");
        builder.OpenElement(8, "form");
        builder.AddAttribute(9, "class", "search-box");
        // Enter in the box submits the form, which searches at once without waiting for the typing
        // pause.
        builder.AddAttribute(10, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, SearchNowAsync));
        builder.OpenElement(11, "input");
        builder.AddAttribute(12, "type", "search");
        builder.AddAttribute(13, "value", _query);
        // The box is written one way from _query, and each input event hands the new text to
        // QueryChangedAsync.
        builder.AddAttribute(14, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, QueryChangedAsync));
        builder.AddAttribute(15, "placeholder", "Start typing a bot's name, a tag or what it does");
        builder.AddAttribute(16, "autocomplete", "off");
        builder.AddAttribute(17, "aria-label", "Find a bot");
        builder.CloseElement();
        builder.CloseElement();

        // Shows four states in order: a hint for a blank query, "Searching…" only before any
        // answer exists, and otherwise the last answer. That means old results stay visible while
        // a newer search runs.
        if (_query.Trim().Length == 0)
        {
            builder.AddMarkupContent(18, "<p class=\"muted search-note\"><small>Bots appear as you type: a letter or two finds names that start with them; more finds tags and what bots do too.</small></p>");
        }
        else if (_searching && _results == null)
        {
            builder.AddMarkupContent(19, "<p class=\"muted search-note\"><small>Searching…</small></p>");
        }
        else if (_results is { } results)
        {
            if (results.Count == 0)
            {
                builder.OpenElement(20, "p");
                builder.AddAttribute(21, "class", "muted search-note");
                builder.AddContent(22, "No bots match \"");
                // Shows the query the results answer, not the text currently typed, so the message
                // matches the list beneath it.
                builder.AddContent(23, _searched);
                builder.AddContent(24, "\".");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(25, "div");
                builder.AddAttribute(26, "class", "search-results");
                builder.AddContent(27, BotList(results));
                builder.CloseElement();
            }
        }

        if (YouAreOwner && Connection.Supports("featured-bots"))
        {
            builder.AddMarkupContent(28, "<p class=\"muted\" style=\"margin-top: 0.8rem\"><small>You own this node: featured bots show for everyone who uses it, above the search.</small></p>");
        }

        builder.CloseElement();

        if (_error != null)
        {
            builder.OpenElement(29, "p");
            builder.AddAttribute(30, "role", "alert");
            builder.AddAttribute(31, "class", "error notice");
            builder.AddContent(32, _error);
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Builds the list for both featured and search results. Its sequence numbers are local to this
    /// fragment, and each entry carries its own buttons.
    /// </summary>
    private RenderFragment BotList(IReadOnlyList<BotProfile> bots)
    {
        return builder =>
        {
            builder.OpenElement(33, "ul");
            builder.AddAttribute(34, "class", "bot-list");
            foreach (var bot in bots)
            {
                // Decides whether the owner's button reads Feature or Unfeature, by matching ids
                // against the featured list.
                var isFeatured = _featured.Any(f => f.Id == bot.Id);
                builder.OpenElement(35, "li");
                // Keying by bot id keeps each entry's elements matched to the same bot when a new
                // search reorders or replaces the list.
                builder.SetKey(bot.Id.ToString());
                builder.OpenElement(36, "div");
                builder.AddAttribute(37, "class", "row");
                builder.AddAttribute(38, "style", "align-items: flex-start");
                builder.OpenComponent<Avatar>(39);
                builder.AddComponentParameter(40, nameof(Avatar.User), bot.Id);
                builder.AddComponentParameter(41, nameof(Avatar.Name), bot.Name);
                builder.AddComponentParameter(42, nameof(Avatar.Size), 40);
                builder.CloseComponent();
                builder.AddMarkupContent(43, "\n                        ");
                builder.OpenElement(44, "div");
                builder.AddAttribute(45, "style", "flex: 1; min-width: 0");
                builder.OpenElement(46, "strong");
                builder.AddContent(47, bot.Name);
                builder.CloseElement();
                builder.AddContent(48, " ");
                builder.AddMarkupContent(49, "<span class=\"bot-tag\">BOT</span>");
                if (bot.Developer.Length > 0)
                {
                    builder.OpenElement(50, "small");
                    builder.AddAttribute(51, "class", "muted");
                    builder.AddContent(52, " by ");
                    builder.AddContent(53, bot.Developer);
                    builder.CloseElement();
                }

                if (bot.Description.Length > 0)
                {
                    builder.OpenElement(54, "div");
                    builder.OpenElement(55, "small");
                    builder.AddContent(56, bot.Description);
                    builder.CloseElement();
                    builder.CloseElement();
                }

                if (bot.Commands.Count > 0)
                {
                    builder.OpenElement(57, "div");
                    builder.AddAttribute(58, "class", "bot-commands");
                    // Shows at most eight commands, and the count below covers the rest; for
                    // example, 11 commands show 8 followed by "+3 more".
                    foreach (var command in bot.Commands.Take(8))
                    {
                        builder.OpenElement(59, "code");
                        builder.AddAttribute(60, "title", command.Description);
                        builder.AddContent(61, "/");
                        builder.AddContent(62, command.Name);
                        builder.CloseElement();
                    }

                    if (bot.Commands.Count > 8)
                    {
                        builder.OpenElement(63, "small");
                        builder.AddAttribute(64, "class", "muted");
                        builder.AddContent(65, "+");
                        builder.AddContent(66, bot.Commands.Count - 8);
                        builder.AddContent(67, " more");
                        builder.CloseElement();
                    }

                    builder.CloseElement();
                }

                builder.OpenElement(68, "div");
                builder.OpenElement(69, "small");
                builder.AddAttribute(70, "class", "muted");
                builder.AddContent(71, "Asks to: ");
                // Lists every phrase PermissionWords gives for the whole requested set, separated
                // by commas.
                builder.AddContent(72, string.Join(", ", PermissionWords.Describe(bot.RequestedPermissions)));
                builder.AddMarkupContent(73, " · reads the rooms it's in");
                builder.CloseElement();
                builder.CloseElement();

                if (bot.Tags.Count > 0)
                {
                    builder.OpenElement(74, "div");
                    builder.OpenElement(75, "small");
                    builder.AddAttribute(76, "class", "muted");
                    builder.AddContent(77, "#");
                    // Tags are prefixed with "#" and joined by " #", so the tags a and b read "#a
                    // #b".
                    builder.AddContent(78, string.Join(" #", bot.Tags));
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.OpenElement(79, "div");
                builder.OpenElement(80, "small");
                builder.AddAttribute(81, "class", "mono");
                builder.AddAttribute(82, "title", "The bot's account id: compare it with what its developer publishes");
                builder.AddContent(83, bot.Id.Key.Fingerprint());
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
                builder.AddMarkupContent(84, "\n                        ");
                builder.OpenElement(85, "div");
                builder.AddAttribute(86, "class", "list-actions");
                if (YouAreOwner && Connection.Supports("featured-bots"))
                {
                    builder.OpenElement(87, "button");
                    builder.AddAttribute(88, "type", "button");
                    builder.AddAttribute(89, "class", "ghost");
                    // The lambda captures this entry's bot and its featured state, so the click
                    // toggles that bot to the opposite state.
                    builder.AddAttribute(90, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => FeatureAsync(bot, !isFeatured)));
                    builder.AddContent(91, isFeatured ? "Unfeature" : "Feature");
                    builder.CloseElement();
                }

                builder.OpenElement(92, "button");
                builder.AddAttribute(93, "type", "button");
                // Opening the panel only records the bot; nothing is approved until the panel's
                // own buttons are used.
                builder.AddAttribute(94, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _adding = bot));
                builder.AddContent(95, "Add to a room");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        };
    }

    /// <summary>
    /// Searches once the reader pauses typing; a keystroke that comes before the pause is over
    /// supersedes the search it would have made.
    /// </summary>
    private async Task QueryChangedAsync(ChangeEventArgs e)
    {
        // A null event value is treated as an empty query.
        _query = e.Value?.ToString() ?? "";
        // This keystroke takes a new number, which supersedes any search already waiting or in
        // flight.
        var number = ++_searchNumber;
        // A blank query clears the results and the spinner, and the bumped number also voids any
        // search still running.
        if (_query.Trim().Length == 0)
        {
            _results = null;
            _searching = false;
            return;
        }

        _searching = true;
        // The component re-renders at this await, so "Searching…" shows if there are no results
        // yet.
        await Task.Delay(BrowseRules.TypingPause);
        // Only the last keystroke inside the pause searches. For example, typing "a" takes number
        // 1 and "ab" takes 2; the first delay wakes to find 2 and stops, and the second one
        // searches.
        if (number == _searchNumber)
        {
            await RunSearchAsync(number);
        }
    }

    /// <summary>Searches whatever the query says right now, skipping the typing pause (Enter in the search box).</summary>
    private async Task SearchNowAsync()
    {
        // Taking a new number makes any pending typed search stand down when its delay ends.
        var number = ++_searchNumber;
        if (_query.Trim().Length > 0)
        {
            await RunSearchAsync(number);
        }
    }

    private async Task RunSearchAsync(int number)
    {
        // The trimmed query is captured before the await, so _searched names exactly what was sent
        // even if the user keeps typing.
        var query = _query.Trim();
        _searching = true;
        IReadOnlyList<BotProfile> results = await Connection.SearchBotsAsync(query);
        // A stale answer is dropped without touching _searching, which now belongs to the newer
        // search.
        if (number != _searchNumber)
        {
            return;
        }
        // Every profile from the answer is recorded, even ones never shown again.
        foreach (var bot in results) { Bots.Remember(bot); }
        _results = results;
        _searched = query;
        _searching = false;
    }

    private async Task FeatureAsync(BotProfile bot, bool feature)
    {
        // A failed reply shows its message, and a success clears any earlier error.
        var reply = await Connection.PinBotAsync(bot.Id, feature);
        _error = reply.Ok ? null : reply.Message;
        // Reloads from the node whatever the outcome, so the featured section and the
        // Feature/Unfeature labels show the node's actual set.
        await LoadFeaturedAsync();
    }
}
