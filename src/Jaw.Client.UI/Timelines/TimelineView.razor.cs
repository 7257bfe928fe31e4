/*
 * A Blazor component that shows a timeline in one of three modes: the feed, with Following and For
 * you tabs, when Author is null; one author's posts; or the thread of a single post.
 * OnParametersSetAsync loads once for each author. LoadAsync and LoadMoreAsync fetch pages of
 * PostView from TimelineService, and LoadImagesAsync resolves image URLs into a cache keyed by
 * post reference. User actions call the service, store the returned error text (null on success)
 * in _error, and then RefreshAsync reloads either the open thread or the list. The render tree is
 * built by hand: a header, then the thread or the list, then any error. The component subscribes
 * to the service's Changed event when initialized and unsubscribes in Dispose.
 */
namespace Jaw.Client.UI.Timelines;

using Jaw.Client.UI.Shell;
using Jaw.Client.UI.Media;
using Jaw.Client.UI.Messaging;
using Jaw.Client.UI.Network;
using Jaw.Core.Identity;
using Jaw.Core.Timelines;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using PostView = Jaw.Core.Timelines.TimelineMessages.PostView;
using Settings = Jaw.Core.Timelines.TimelineMessages.Settings;
using Thread = Jaw.Core.Timelines.TimelineMessages.Thread;

/// <summary>
/// The timeline: the posts of the people you follow or those picked For you, someone's own posts, or one post's thread.
/// </summary>
public class TimelineView : ComponentBase, IDisposable
{
    /// <summary>
    /// Used only by the Media property, which resolves IMediaTools on demand because some hosts do
    /// not register it.
    /// </summary>
    [Inject] IServiceProvider Services { get; set; } = default!;
    [Inject] NodeConnection Connection { get; set; } = default!;
    [Inject] RoomService Rooms { get; set; } = default!;
    [Inject] ProfileService Profiles { get; set; } = default!;
    /// <summary>
    /// Supplies the posts, settings, follow state and Changed event; its action methods return an
    /// error string, or null when they succeed.
    /// </summary>
    [Inject] TimelineService Timelines { get; set; } = default!;

    /// <summary>The timeline owner's identity, or null for the feed.</summary>
    [Parameter] public UserId? Author { get; set; }

    /// <summary>My handle here, or null until I've chosen one (posting asks for it).</summary>
    [Parameter] public string? MyHandle { get; set; }

    /// <summary>Someone's name or picture was clicked, to open their profile.</summary>
    [Parameter] public EventCallback<PersonClick> OnPerson { get; set; }

    /// <summary>Show someone's own timeline instead of this one, or the feed again with null.</summary>
    [Parameter] public EventCallback<UserId> OnShowTimeline { get; set; }

    /// <summary>Open the handle chooser (needed once, before posting).</summary>
    [Parameter] public EventCallback OnChooseHandle { get; set; }

    /// <summary>Optional: not every platform has it.</summary>
    IMediaTools? Media => Services.GetService(typeof(IMediaTools)) as IMediaTools;

    /// <summary>
    /// Used only for the "more pages" test: when a fetch returns at least this many posts, the list
    /// offers Load more.
    /// </summary>
    const int PageSize = 50;
    /// <summary>
    /// Sets the textarea's maxlength and the remaining-characters counter, which turns to warn when
    /// fewer than 20 characters are left.
    /// </summary>
    const int MaxTextLength = 180;

    /// <summary>
    /// Null means a load is in progress and renders "Loading…"; an empty list renders EmptyText
    /// instead.
    /// </summary>
    IReadOnlyList<PostView>? _posts;
    /// <summary>
    /// When this is non-null, the view is in thread mode: the header shows Back and the list is
    /// replaced by this post with its replies.
    /// </summary>
    Thread? _thread;
    /// <summary>
    /// Fetched on the first parameters pass and again after each feature or block action;
    /// YouAreOwner decides whether the owner buttons appear.
    /// </summary>
    Settings? _settings;
    /// <summary>
    /// Only matters while Author is null; it picks between the For you and Following sources.
    /// </summary>
    bool _forYou;
    /// <summary>
    /// Filled only when For you loads, and shown as removable chips above the list.
    /// </summary>
    IReadOnlyList<string> _interests = [];
    /// <summary>
    /// Set from the size of the last fetched page; the Load more button also requires that _forYou
    /// is false.
    /// </summary>
    bool _more;
    /// <summary>
    /// Disables follow, Load more and the composer while an awaited service call is pending.
    /// </summary>
    bool _busy;
    /// <summary>
    /// Reset whenever a thread is opened, so hidden replies start out collapsed.
    /// </summary>
    bool _showHidden;
    /// <summary>
    /// Most actions overwrite this with the service result, so a success clears an earlier error
    /// message.
    /// </summary>
    string? _error;
    string _draft = "";
    /// <summary>
    /// JPEG bytes produced by the media preview; sent along with the next PostAsync call and
    /// cleared when the post succeeds.
    /// </summary>
    byte[]? _image;
    /// <summary>
    /// A data URL built from _image, used only for the preview shown in the composer.
    /// </summary>
    string? _imagePreview;
    /// <summary>
    /// Never cleared in this component, so URLs survive reloads and tab switches, and
    /// LoadImagesAsync fetches only the references missing from it.
    /// </summary>
    readonly Dictionary<TimelineRef, string> _imageUrls = [];

    /// <summary>
    /// For example, when Author is null, the Following tab is active and there are no follows, the
    /// text asks the user to follow people; when For you is active, it says there is nothing to
    /// suggest.
    /// </summary>
    string EmptyText => Author is not null ? "No posts in the last 30 days."
        : !_forYou ? (Timelines.Follows.Count is 0
            ? "Follow people from their profile to see their posts here." : "No posts in the last 30 days.")
        : "Nothing to suggest yet. Follow a few people, or join some rooms.";

    /// <summary>
    /// Passes the name known from rooms to Profiles.NameOf together with the user, so the profile
    /// service gets the room name as its second argument.
    /// </summary>
    string NameOf(UserId user) => Profiles.NameOf(user, Rooms.NameOf(user));

    protected override void OnInitialized() => Timelines.Changed += OnChanged;
    public void Dispose() => Timelines.Changed -= OnChanged;
    /// <summary>
    /// Marshals the re-render through InvokeAsync, because the event can be raised outside the
    /// renderer's synchronization context.
    /// </summary>
    void OnChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// The feed has Author null, which equals the default of _loadedFor; without this flag, the
    /// first feed pass would look as if it were already loaded and would be skipped.
    /// </summary>
    bool _loadedOnce;
    UserId? _loadedFor;

    protected override async Task OnParametersSetAsync()
    {
        // A parameters pass can be repeated with the same values; load once for each author.
        if (_loadedOnce && _loadedFor == Author) return;
        _loadedOnce = true;
        _loadedFor = Author;
        // Switching to another author leaves any open thread.
        _thread = null;
        // Awaited before the settings and post reads on every new author.
        await Timelines.TellNodeAsync();
        // Fetched only if not already present; after that, only OwnerAsync refreshes the settings.
        _settings ??= await Timelines.SettingsAsync();
        await LoadAsync();
    }

    /// <summary>
    /// Tab handler: it sets the mode first, so that LoadAsync picks the matching source.
    /// </summary>
    async Task ShowAsync(bool forYou)
    {
        _forYou = forYou;
        await LoadAsync();
    }

    async Task LoadAsync()
    {
        // Clearing the list and re-rendering before the awaits makes "Loading…" show while the
        // fetch runs, and drops any stale error.
        _posts = null; _error = null; StateHasChanged();
        // The header pass shows the unavailable notice; an empty list keeps the Loading text from
        // showing.
        if (!Timelines.Available) { _posts = []; return; }
        // A cursor of 0 asks for the newest page; LoadMoreAsync passes the oldest CreatedAt it has
        // loaded instead.
        if (Author is { } author) _posts = await Timelines.PostsByAsync(author, 0);
        else if (_forYou)
        {
            // The interests are fetched before the suggestions, so the chips and the list render
            // together.
            _interests = await Timelines.InterestsAsync();
            _posts = await Timelines.ForYouAsync();
        }
        else _posts = await Timelines.FeedAsync(0);
        // For example, 50 returned posts set _more to true, and 49 set it to false.
        _more = _posts.Count >= PageSize;
        await LoadImagesAsync(_posts);
    }

    async Task LoadMoreAsync()
    {
        // Without any loaded post there is no oldest timestamp to page from.
        if (_posts is not { Count: > 0 } loaded) return;
        _busy = true;
        // Uses the smallest CreatedAt value in Unix seconds as the paging cursor for the next
        // older page.
        long oldest = loaded.Min(p => p.Entry.CreatedAt);
        // Only author and feed paging exist here; the Load more button is not rendered for For
        // you.
        IReadOnlyList<PostView> more = Author is { } author ? await Timelines.PostsByAsync(author, oldest)
            : await Timelines.FeedAsync(oldest);
        // Appends only the returned posts whose Ref is not already loaded, so a post that comes
        // back on two pages is listed once. The check compares each new post with every loaded
        // one.
        _posts = new List<PostView>(loaded.Concat(more.Where(m => loaded.All(p => p.Entry.Ref != m.Entry.Ref))));
        // The "more" test looks only at the new batch: a short batch ends paging.
        _more = more.Count >= PageSize; _busy = false;
        // Only the new batch needs images, because earlier posts are already in the cache or were
        // already tried.
        await LoadImagesAsync(more);
    }

    async Task LoadImagesAsync(IEnumerable<PostView> posts)
    {
        // The filter is run to a list before any await, so it works on a fixed set of posts that
        // have images and no cached URL.
        foreach (PostView post in posts.Where(p => p.Entry.Image is not null && !_imageUrls.ContainsKey(p.Entry.Ref)).ToList())
        {
            string? url = await Timelines.ImageUrlAsync(post.Entry);
            // A null URL is not cached, so that post keeps its "Image…" placeholder and a later
            // load tries it again.
            if (url is null) continue;
            _imageUrls[post.Entry.Ref] = url;
            // Re-renders after each URL, so images appear one by one as they resolve.
            StateHasChanged();
        }
    }

    async Task OpenThreadAsync(TimelineRef post)
    {
        // Clears the old error and collapses hidden replies before the fetch.
        _error = null; _showHidden = false;
        _thread = await Timelines.ThreadAsync(post);
        // A null thread means the root post no longer exists; _thread stays null, so the list view
        // remains.
        if (_thread is null) { _error = "That post is gone."; return; }
        // Loads images for the root post, the visible replies and the hidden replies, so that
        // expanding the hidden ones needs no further fetch.
        await LoadImagesAsync([_thread.Post, .. _thread.Replies, .. _thread.Hidden]);
    }

    /// <summary>
    /// Reloads the list on leaving, because likes, replies or deletions made in the thread can
    /// change what the list shows.
    /// </summary>
    Task CloseThread()
    {
        _thread = null;
        return LoadAsync();
    }

    /// <summary>
    /// Nothing is reloaded here; the header reads IsFollowing again on the next render to flip the
    /// button.
    /// </summary>
    async Task FollowAsync(UserId user, bool follow)
    {
        _busy = true;
        _error = await Timelines.FollowAsync(user, follow);
        _busy = false;
    }

    /// <summary>
    /// Each call site passes exactly one of featured and blocked. When featured is null, the block
    /// path runs, with blocked defaulting to false if it is also null.
    /// </summary>
    async Task OwnerAsync(UserId user, bool? featured, bool? blocked)
    {
        _error = featured is { } f ? await Timelines.SetFeaturedAsync(user, f)
            : await Timelines.SetBlockedAsync(user, blocked.GetValueOrDefault());
        // The settings are fetched again so that the Feature and Block labels reflect the node's
        // new lists.
        _settings = await Timelines.SettingsAsync();
        // Only a block reloads the posts; unblocking or featuring leaves the list as it is.
        if (blocked is true) await LoadAsync();
    }

    async Task RemoveInterestAsync(string word)
    {
        // The reload fetches the interests again, so the removed word drops out of the chips.
        await Timelines.RemoveInterestAsync(word);
        await LoadAsync();
    }

    /// <summary>
    /// Sends the opposite of the current LikedByMe value, then refreshes only if the service
    /// accepted it.
    /// </summary>
    async Task LikeAsync(PostView post)
    {
        _error = await Timelines.LikeAsync(post.Entry.Ref, !post.LikedByMe);
        if (_error is null) await RefreshAsync();
    }

    async Task DeleteAsync(TimelineRef post)
    {
        _error = await Timelines.DeleteAsync(post);
        if (_error is null)
        {
            // Deleting the root of the open thread leaves thread mode, so RefreshAsync reloads the
            // list instead of fetching a thread that is gone.
            if (_thread?.Post.Entry.Ref == post) _thread = null;
            await RefreshAsync();
        }
    }

    async Task HideAsync(TimelineRef reply)
    {
        // The view refreshes even when hiding failed; the error stays shown because RefreshAsync
        // does not clear it.
        _error = await Timelines.HideAsync(reply);
        await RefreshAsync();
    }

    /// <summary>
    /// With a thread open, it fetches the same root again. If that returns null, the view falls
    /// back to the list as it was last loaded, without a reload.
    /// </summary>
    async Task RefreshAsync()
    {
        if (_thread is { } t)
        {
            _thread = await Timelines.ThreadAsync(t.Post.Entry.Ref);
            if (_thread is { } n) await LoadImagesAsync([n.Post, .. n.Replies, .. n.Hidden]);
        }
        else await LoadAsync();
    }

    /// <summary>
    /// Reads the picked file, lets the platform's media tools shrink it to the timeline image
    /// limits, and keeps the result as the image to post.
    /// </summary>
    async Task PickImageAsync(InputFileChangeEventArgs e)
    {
        _error = null;
        IBrowserFile file = e.File;
        // Hosts without IMediaTools cannot attach images, so the picker only reports an error.
        if (Media is null) { _error = "This app can't attach images."; return; }
        try
        {
            // 26214400 is 25 × 1024 × 1024 bytes. Larger files are refused before any read.
            if (file.Size > 26214400) { _error = "That image is too large to open (25 MB at most)."; return; }
            byte[] original;
            // The same limit is passed to OpenReadStream, whose default maximum is much smaller
            // and would throw on ordinary photos.
            await using (Stream source = file.OpenReadStream(26214400))
            {
                using MemoryStream buffer = new();
                await source.CopyToAsync(buffer);
                original = buffer.ToArray();
            }
            (byte[] Data, int, int)? seen = await Media.SmallPreviewAsync(original, file.ContentType, TimelineImage.MaxSide, TimelineImage.MaxBytes);
            // Rejects the image when the media tools return nothing, or when the result fails
            // TimelineImage's own acceptance check.
            if (seen is not { } preview || !TimelineImage.IsAcceptable(preview.Data))
            {
                _error = "That image can't be used."; return;
            }
            _image = preview.Data;
            // The data URL is labelled image/jpeg, whatever type the picked file had.
            _imagePreview = "data:image/jpeg;base64," + Convert.ToBase64String(_image);
        }
        catch (IOException)
        {
            _error = "That image couldn't be read.";
        }
    }

    async Task PostAsync(TimelineRef? replyTo)
    {
        _busy = true;
        _error = await Timelines.PostAsync(_draft, _image, replyTo);
        _busy = false;
        // On success it clears the draft and image and shows the new post; on failure the draft
        // stays, so the user can retry.
        if (_error is null) { _draft = ""; _image = null; _imagePreview = null; await RefreshAsync(); }
    }

    #region Rendering helpers

    /// <summary>
    /// Sequence numbers are fixed per call site rather than counted, so the diff can match elements
    /// between renders; items in a loop reuse the same number and rely on SetKey in Post.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "timeline-view");

        builder.OpenElement(2, "header");
        builder.AddAttribute(3, "class", "timeline-head");
        // The header has three modes in order of priority: thread (Back), author (name with follow
        // and owner buttons), then the feed tabs.
        if (_thread is not null)
        {
            builder.OpenElement(4, "button");
            builder.AddAttribute(5, "type", "button");
            builder.AddAttribute(6, "class", "ghost");
            builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseThread));
            builder.AddContent(8, "← Back");
            builder.CloseElement();
            builder.AddMarkupContent(9, "\n");
            builder.AddMarkupContent(10, "<h2>Post</h2>");
        }
        else if (Author is { } author)
        {
            builder.OpenElement(11, "button");
            builder.AddAttribute(12, "type", "button");
            builder.AddAttribute(13, "class", "ghost");
            // Invoking with null asks the parent to return to the feed.
            builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnShowTimeline.InvokeAsync(null)));
            builder.AddContent(15, "← Timeline");
            builder.CloseElement();
            builder.AddMarkupContent(16, "\n");
            builder.OpenElement(17, "h2");
            builder.AddContent(18, NameOf(author));
            builder.CloseElement();
            // Follow is not offered on one's own timeline.
            if (author != Timelines.Me)
            {
                bool following = Timelines.IsFollowing(author);
                builder.OpenElement(19, "button");
                builder.AddAttribute(20, "type", "button");
                builder.AddAttribute(21, "class", following ? "secondary" : null);
                // Disabled while a follow call is pending, so repeated clicks cannot queue
                // opposite requests.
                builder.AddAttribute(22, "disabled", _busy);
                builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => FollowAsync(author, !following)));
                builder.AddContent(24, following ? "Unfollow" : "Follow");
                builder.CloseElement();
            }
            // The owner controls need the node settings to mark the user as owner, and do not
            // appear on one's own timeline.
            if (_settings is { YouAreOwner: true } settings && author != Timelines.Me)
            {
                bool featured = settings.Featured.Contains(author);
                bool blocked = settings.Blocked.Contains(author);
                builder.OpenElement(25, "button");
                builder.AddAttribute(26, "type", "button");
                builder.AddAttribute(27, "class", "ghost");
                builder.AddAttribute(28, "title", "Show this timeline under For you to everyone on this node");
                // Passing null for blocked sends OwnerAsync down the feature path.
                builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OwnerAsync(author, !featured, null)));
                builder.AddContent(30, featured ? "Unfeature" : "Feature");
                builder.CloseElement();
                builder.AddMarkupContent(31, "\n");
                builder.OpenElement(32, "button");
                builder.AddAttribute(33, "type", "button");
                builder.AddAttribute(34, "class", "ghost danger");
                builder.AddAttribute(35, "title", "Don't host, keep or show this timeline on this node");
                builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OwnerAsync(author, null, !blocked)));
                builder.AddContent(37, blocked ? "Unblock" : "Block here");
                builder.CloseElement();
            }
        }
        else
        {
            builder.OpenElement(38, "h2");
            builder.OpenComponent<TimelineIcon>(39);
            builder.CloseComponent();
            builder.AddContent(40, " Timeline");
            builder.CloseElement();
            builder.AddMarkupContent(41, "\n");
            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "timeline-tabs");
            builder.AddAttribute(44, "role", "tablist");
            builder.OpenElement(45, "button");
            builder.AddAttribute(46, "type", "button");
            builder.AddAttribute(47, "role", "tab");
            builder.AddAttribute(48, "aria-selected", !_forYou);
            builder.AddAttribute(49, "class", !_forYou ? "active" : null);
            builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowAsync(false)));
            builder.AddContent(51, "Following");
            builder.CloseElement();
            builder.AddMarkupContent(52, "\n");
            builder.OpenElement(53, "button");
            builder.AddAttribute(54, "type", "button");
            builder.AddAttribute(55, "role", "tab");
            builder.AddAttribute(56, "aria-selected", _forYou);
            builder.AddAttribute(57, "class", _forYou ? "active" : null);
            builder.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowAsync(true)));
            builder.AddContent(59, "For you");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // When timelines are unavailable, the notice replaces both the thread and the list.
        if (!Timelines.Available)
        {
            builder.AddMarkupContent(60, "<p class=\"muted notice\">Your home node doesn't have timelines yet.</p>");
        }
        else if (_thread is { } thread)
        {
            builder.OpenElement(61, "div");
            builder.AddAttribute(62, "class", "timeline-list");
            builder.AddContent(63, Post(thread.Post, true));
            if (thread.Likers.Count > 0)
            {
                builder.OpenElement(64, "p");
                builder.AddAttribute(65, "class", "muted timeline-likers");
                builder.OpenElement(66, "small");
                builder.AddContent(67, "Liked by ");
                // At most ten names are listed. For example, 13 likers show ten names followed by
                // " and 3 more".
                builder.AddContent(68, string.Join(", ", thread.Likers.Take(10).Select(NameOf)));
                builder.AddContent(69, thread.Likers.Count > 10 ? $" and {thread.Likers.Count - 10} more" : "");
                builder.CloseElement();
                builder.CloseElement();
            }
            // The reply composer targets the root post, so replies are made to the thread's root.
            builder.AddContent(70, Composer("Reply to " + NameOf(thread.Post.Entry.Author), thread.Post.Entry.Ref));
            foreach (PostView reply in thread.Replies)
            {
                // Passes the root entry as "under", which lets the root's author hide replies from
                // others.
                builder.AddContent(71, Post(reply, true, thread.Post.Entry));
            }
            if (thread.Hidden.Count > 0)
            {
                builder.OpenElement(72, "button");
                builder.AddAttribute(73, "type", "button");
                builder.AddAttribute(74, "class", "ghost timeline-hidden-toggle");
                // Toggles only local state; the hidden replies are already in the thread, with
                // their images loaded.
                builder.AddAttribute(75, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showHidden = !_showHidden; }));
                builder.AddContent(76, _showHidden ? "Hide hidden replies" : $"Show hidden replies ({thread.Hidden.Count})");
                builder.CloseElement();
                if (_showHidden)
                {
                    foreach (PostView hidden in thread.Hidden)
                    {
                        builder.OpenElement(77, "div");
                        builder.AddAttribute(78, "class", "timeline-hidden");
                        builder.AddContent(79, Post(hidden, true));
                        builder.CloseElement();
                    }
                }
            }
            // "No replies yet" shows only when there are neither visible nor hidden replies.
            if (thread.Replies.Count is 0 && thread.Hidden.Count is 0)
            {
                builder.AddMarkupContent(80, "<p class=\"muted\"><small>No replies yet.</small></p>");
            }
            builder.CloseElement();
        }
        else
        {
            // Posting new top-level posts is offered only on the Following tab of the feed.
            if (Author is null && !_forYou)
            {
                builder.AddContent(81, Composer("What's happening?", null));
            }
            if (Author is null && _forYou && _interests.Count > 0)
            {
                builder.OpenElement(82, "div");
                builder.AddAttribute(83, "class", "timeline-interests");
                builder.AddMarkupContent(84, "<small class=\"muted\">Picked using words common in posts you follow:</small>");
                foreach (string word in _interests)
                {
                    builder.OpenElement(85, "span");
                    builder.AddAttribute(86, "class", "chip");
                    builder.AddContent(87, word);
                    builder.AddContent(88, " ");
                    builder.OpenElement(89, "button");
                    builder.AddAttribute(90, "type", "button");
                    builder.AddAttribute(91, "class", "ghost");
                    builder.AddAttribute(92, "title", "Don't use this word");
                    builder.AddAttribute(93, "aria-label", "Don't use " + word);
                    // The foreach variable is new on each iteration, so every chip's handler
                    // removes its own word.
                    builder.AddAttribute(94, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveInterestAsync(word)));
                    builder.AddContent(95, "✕");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.OpenElement(96, "div");
            builder.AddAttribute(97, "class", "timeline-list");
            if (_posts is null)
            {
                builder.AddMarkupContent(98, "<p class=\"muted\"><small>Loading…</small></p>");
            }
            else if (_posts.Count is 0)
            {
                builder.OpenElement(99, "p");
                builder.AddAttribute(100, "class", "muted notice");
                builder.AddContent(101, EmptyText);
                builder.CloseElement();
            }
            else
            {
                foreach (PostView post in _posts)
                {
                    builder.AddContent(102, Post(post, false));
                }
                // Paging exists only for the author view and the Following tab; ForYouAsync is
                // never paged here.
                if (_more && !_forYou)
                {
                    builder.OpenElement(103, "button");
                    builder.AddAttribute(104, "type", "button");
                    builder.AddAttribute(105, "class", "secondary");
                    builder.AddAttribute(106, "disabled", _busy);
                    builder.AddAttribute(107, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadMoreAsync));
                    builder.AddContent(108, "Load more");
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
        }

        // Shown in every mode, below the content.
        if (_error is not null)
        {
            builder.OpenElement(109, "p");
            builder.AddAttribute(110, "role", "alert");
            builder.AddAttribute(111, "class", "error notice");
            builder.AddContent(112, _error);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Without a handle it renders only a prompt and a button that asks the parent to open the
    /// handle chooser. With a handle it renders the textarea, an optional image preview, the
    /// picker, a counter and the send button.
    /// </summary>
    RenderFragment Composer(string placeholder, TimelineRef? replyTo) => builder =>
    {
        if (MyHandle is null)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "timeline-compose muted");
            builder.OpenElement(2, "small");
            builder.AddContent(3, replyTo is null ? "Posting" : "Replying");
            builder.AddContent(4, " needs a handle, so people know who's talking.");
            builder.CloseElement();
            builder.AddMarkupContent(5, "\n");
            builder.OpenElement(6, "button");
            builder.AddAttribute(7, "type", "button");
            builder.AddAttribute(8, "class", "secondary");
            builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnChooseHandle.InvokeAsync()));
            builder.AddContent(10, "Choose a handle");
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "timeline-compose");
        builder.OpenElement(13, "textarea");
        builder.AddAttribute(14, "maxlength", MaxTextLength);
        builder.AddAttribute(15, "rows", replyTo is null ? 3 : 2);
        builder.AddAttribute(16, "placeholder", placeholder);
        builder.AddAttribute(17, "disabled", _busy);
        // This hand-built binding shows _draft as the value and updates it on every input event;
        // SetUpdatesAttributeName tells the renderer that the event changes "value".
        builder.AddAttribute(18, "value", BindConverter.FormatValue(_draft));
        builder.AddAttribute(19, "oninput", EventCallback.Factory.CreateBinder(this, value => _draft = value ?? "", _draft));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        if (_imagePreview is not null)
        {
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "timeline-compose-image");
            builder.OpenElement(22, "img");
            builder.AddAttribute(23, "src", _imagePreview);
            builder.AddAttribute(24, "alt", "The image to post");
            builder.CloseElement();
            builder.AddMarkupContent(25, "\n");
            builder.OpenElement(26, "button");
            builder.AddAttribute(27, "type", "button");
            builder.AddAttribute(28, "class", "ghost");
            builder.AddAttribute(29, "title", "Remove the image");
            builder.AddAttribute(30, "aria-label", "Remove the image");
            // Removing the preview also drops the bytes, so the next post is sent without an
            // image.
            builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _image = null; _imagePreview = null; }));
            builder.AddContent(32, "✕");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "row");
        builder.OpenElement(35, "label");
        builder.AddAttribute(36, "class", "attach-button");
        builder.AddAttribute(37, "title", "Add an image");
        builder.AddAttribute(38, "aria-label", "Add an image");
        builder.AddMarkupContent(39, "<svg width=\"20\" height=\"20\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" aria-hidden=\"true\"><rect x=\"3\" y=\"3\" width=\"18\" height=\"18\" rx=\"2\"></rect><circle cx=\"8.5\" cy=\"8.5\" r=\"1.5\"></circle><path d=\"M21 15l-5-5L5 21\"></path></svg>\n");
        builder.OpenComponent<InputFile>(40);
        builder.AddComponentParameter(41, "accept", "image/*");
        builder.AddComponentParameter(42, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, PickImageAsync));
        builder.AddComponentParameter(43, "disabled", _busy);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(44, "\n");
        builder.OpenElement(45, "small");
        // For example, a 161-character draft leaves 19 and adds "warn"; otherwise the class is
        // just "muted ".
        builder.AddAttribute(46, "class", "muted " + (_draft.Length > MaxTextLength - 20 ? "warn" : null));
        builder.AddContent(47, MaxTextLength - _draft.Length);
        builder.CloseElement();
        builder.AddMarkupContent(48, "\n");
        builder.OpenElement(49, "button");
        builder.AddAttribute(50, "type", "button");
        // Disabled when TimelineEntry.NormalizeText leaves nothing of the draft, not merely when
        // the raw text is empty.
        builder.AddAttribute(51, "disabled", _busy || TimelineEntry.NormalizeText(_draft).Length is 0);
        builder.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PostAsync(replyTo)));
        builder.AddContent(53, replyTo is null ? "Post" : "Reply");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// inThread suppresses the "replying to" label and makes the replies button open this post's
    /// own thread. "under" is the thread root when this is a visible reply, and null otherwise.
    /// </summary>
    RenderFragment Post(PostView view, bool inThread, TimelineEntry? under = null)
    {
        TimelineEntry entry = view.Entry;
        // Computed once per fragment; it decides whether Delete is shown.
        bool mine = entry.Author == Timelines.Me;
        return builder =>
        {
            builder.OpenElement(0, "article");
            builder.AddAttribute(1, "class", "timeline-post");
            // Keys each post by its Ref, so that re-renders and appended pages reuse the matching
            // elements.
            builder.SetKey(entry.Ref);

            builder.OpenElement(2, "button");
            builder.AddAttribute(3, "type", "button");
            builder.AddAttribute(4, "class", "ghost timeline-avatar");
            builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                (MouseEventArgs ev) => OnPerson.InvokeAsync(new PersonClick(entry.Author, ev.ClientX, ev.ClientY))));
            builder.OpenComponent<Avatar>(6);
            builder.AddComponentParameter(7, "User", entry.Author);
            builder.AddComponentParameter(8, "Name", NameOf(entry.Author));
            builder.AddComponentParameter(9, "Size", 40);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(10, "\n");

            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "timeline-post-body");

            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "timeline-post-meta");
            builder.OpenElement(15, "button");
            builder.AddAttribute(16, "type", "button");
            builder.AddAttribute(17, "class", "ghost timeline-name");
            builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnShowTimeline.InvokeAsync(entry.Author)));
            builder.AddContent(19, NameOf(entry.Author));
            builder.CloseElement();
            builder.AddMarkupContent(20, "\n");
            builder.OpenElement(21, "small");
            builder.AddAttribute(22, "class", "muted");
            // The hover title shows the full local date and time, while the visible text is the
            // short age from Ago.
            builder.AddAttribute(23, "title", DateTimeOffset.FromUnixTimeSeconds(entry.CreatedAt).ToLocalTime().ToString("f"));
            builder.AddContent(24, "· ");
            builder.AddContent(25, Ago(entry.CreatedAt));
            builder.CloseElement();
            // In a list, a reply names whom it answers; ReplyTo is assumed present for every Reply
            // entry.
            if (entry.Kind is TimelineEntryKind.Reply && !inThread)
            {
                builder.OpenElement(26, "small");
                builder.AddAttribute(27, "class", "muted");
                builder.AddContent(28, "· replying to ");
                builder.AddContent(29, NameOf(entry.ReplyTo!.Author));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(30, "\n");

            builder.OpenElement(31, "p");
            builder.AddAttribute(32, "class", "timeline-text");
            builder.AddContent(33, entry.Text);
            builder.CloseElement();
            if (entry.Image is not null)
            {
                // Until LoadImagesAsync has cached a URL, a placeholder takes the image's place.
                if (_imageUrls.TryGetValue(entry.Ref, out string? url))
                {
                    builder.OpenElement(34, "img");
                    builder.AddAttribute(35, "class", "timeline-image");
                    builder.AddAttribute(36, "src", url);
                    builder.AddAttribute(37, "alt");
                    builder.AddAttribute(38, "loading", "lazy");
                    builder.CloseElement();
                }
                else
                {
                    builder.AddMarkupContent(39, "<div class=\"timeline-image placeholder muted\"><small>Image…</small></div>");
                }
            }

            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "timeline-actions");
            builder.OpenElement(42, "button");
            builder.AddAttribute(43, "type", "button");
            builder.AddAttribute(44, "class", "ghost");
            builder.AddAttribute(45, "title", "Replies");
            builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => entry.Kind is TimelineEntryKind.Reply && !inThread ? OpenThreadAsync(entry.ReplyTo!) : OpenThreadAsync(entry.Ref)));
            builder.AddContent(47, "💬 ");
            // The cast to object lets both branches share a type; a count of zero shows no number.
            builder.AddContent(48, view.Replies > 0 ? (object)view.Replies : "");
            builder.CloseElement();
            builder.AddMarkupContent(49, "\n");
            builder.OpenElement(50, "button");
            builder.AddAttribute(51, "type", "button");
            builder.AddAttribute(52, "class", "ghost " + (view.LikedByMe ? "liked" : null));
            builder.AddAttribute(53, "title", view.LikedByMe ? "Unlike" : "Like");
            // Liking needs a handle, like posting does.
            builder.AddAttribute(54, "disabled", MyHandle is null);
            builder.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => LikeAsync(view)));
            builder.AddContent(56, view.LikedByMe ? "♥" : "♡");
            builder.AddContent(57, " ");
            builder.AddContent(58, view.Likes > 0 ? (object)view.Likes : "");
            builder.CloseElement();
            if (mine)
            {
                builder.OpenElement(59, "button");
                builder.AddAttribute(60, "type", "button");
                builder.AddAttribute(61, "class", "ghost danger");
                builder.AddAttribute(62, "title", "Delete");
                builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteAsync(entry.Ref)));
                builder.AddContent(64, "Delete");
                builder.CloseElement();
            }
            // Hide shows only for visible replies, only to the root's author, and never on their
            // own replies; the root post and hidden replies are rendered without "under".
            if (under is not null && under.Author == Timelines.Me && !mine)
            {
                builder.OpenElement(65, "button");
                builder.AddAttribute(66, "type", "button");
                builder.AddAttribute(67, "class", "ghost");
                builder.AddAttribute(68, "title", "Move this reply under Show hidden replies");
                builder.AddAttribute(69, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HideAsync(entry.Ref)));
                builder.AddContent(70, "Hide");
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        };
    }

    /// <summary>
    /// Truncates to the largest whole unit: for example, 59 seconds gives "now", 90 minutes gives
    /// "1h", and 36 hours gives "1d". Timestamps in the future give a negative age and also show
    /// "now".
    /// </summary>
    static string Ago(long createdAt)
    {
        TimeSpan age = DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeSeconds(createdAt);
        return age.TotalMinutes < 1 ? "now" : age.TotalHours < 1 ? $"{(int)age.TotalMinutes}m" :
            age.TotalDays < 1 ? $"{(int)age.TotalHours}h" : $"{(int)age.TotalDays}d";
    }

    #endregion
}
