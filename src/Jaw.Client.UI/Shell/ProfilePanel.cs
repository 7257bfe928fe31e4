/*
 * Lets the signed-in account edit its public profile, built as a hand-written Blazor render tree
 * rather than markup. On first render it copies the stored profile into editable fields, and it
 * keeps retrying on each ProfileService.Changed event until a profile for the current user id
 * exists. Inputs write straight into those fields as the user types. Saving turns the fields into
 * ProfileDetails, checks the links and the promoted room, and hands everything to
 * ProfileService.SaveAsync. Dispose must run to unhook the Changed handler.
 */
using System.Globalization;
using Jaw.Client.UI.Identity;
using Jaw.Client.UI.Messaging;
using Jaw.Core.Identity;
using Jaw.Core.Objects;
using Jaw.Core.Profiles;
using Jaw.Core.Rooms;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Jaw.Client.UI.Shell;

/// <summary>The profile that's seen by everyone: shown next to your messages in every room.</summary>
public class ProfilePanel : ComponentBase, IDisposable
{
    [Inject] RoomService Rooms { get; set; } = null!;
    [Inject] ProfileService Profiles { get; set; } = null!;
    [Inject] IdentityService Identity { get; set; } = null!;

    /// <summary>
    /// Status expiry choices in seconds, where 0 means the status never clears. Each option's value
    /// is written with the invariant culture so the select binder parses it back into _clearAfter;
    /// for example, picking "4 hours" stores 14400.
    /// </summary>
    static readonly (int Seconds, string Label)[] ClearChoices =
    [
        (0, "Don't clear"),
        (3600, "1 hour"),
        (14400, "4 hours"),
        (86400, "1 day"),
        (604800, "1 week"),
    ];

    /// <summary>
    /// Seeded from the device's display name before the profile loads, and replaced only by a
    /// non-empty profile name.
    /// </summary>
    string _name = "";
    string _status = "";
    int _clearAfter;
    string _bio = "";
    /// <summary>
    /// Mutable drafts, one per link row. Each object is both the row's render key and the target of
    /// its inputs' setters, so its reference identity matters.
    /// </summary>
    readonly List<LinkDraft> _links = [];
    string _promoted = "";
    /// <summary>
    /// Together with _preview and _remove this holds one of three picture edits: a new picture
    /// (bytes plus preview), a pending removal, or neither (keep the saved one). Picked and
    /// RemovePicture each clear the other edit's state.
    /// </summary>
    byte[]? _picture;
    string? _preview;
    bool _remove;
    bool _busy;
    bool _saved;
    string? _error;
    /// <summary>
    /// Makes Load copy the profile only once, so later Changed events can't overwrite what the user
    /// has typed.
    /// </summary>
    bool _loaded;

    protected override void OnInitialized()
    {
        Profiles.Changed += OnChanged;
        // A missing device leaves the name empty.
        _name = Identity.Device?.DisplayName ?? "";
        Load();
    }

    public void Dispose() => Profiles.Changed -= OnChanged;

    /// <summary>
    /// The event may arrive off the renderer's context, and InvokeAsync marshals it back. Once
    /// loaded, Load returns at once, so this only re-renders.
    /// </summary>
    void OnChanged() => InvokeAsync(() => { Load(); StateHasChanged(); });

    /// <summary>The profile for the stored device key, which is who this account is.</summary>
    UserProfile? Mine => Identity.UserId is { } id ? Profiles.Get(id) : null;

    /// <summary>Public rooms you're in, ordered by name for the picker. Private rooms can't be promoted, and
    /// the service refuses any room that isn't listed in Explore besides.</summary>
    IEnumerable<RoomEntry> PromotableRooms
    {
        get {
            // With no user id the list is empty, so DetailsAsync rejects any non-empty _promoted.
            if (Identity.UserId is not { } me) return [];
            return Rooms.Rooms
                .Where(r => r.State is { Visibility: RoomVisibility.Public } room && room.IsMember(me))
                .OrderBy(r => r.State.Name, StringComparer.CurrentCultureIgnoreCase);
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Nothing at all is rendered while the profile service reports it isn't available.
        if (!Profiles.Available) return;

        builder.OpenElement(0, "section");
        builder.AddMarkupContent(1, "<h3>Profile</h3>");

        // Picture
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "profile-picture-row");
        builder.AddAttribute(4, "style", "margin-bottom: 1rem");
        // A pending new picture shows its preview first. A pending removal shows the Avatar with
        // Picture set to false. Otherwise the plain Avatar is shown.
        if (_preview != null)
        {
            builder.OpenElement(5, "img");
            builder.AddAttribute(6, "class", "avatar picture");
            builder.AddAttribute(7, "src", _preview);
            builder.AddAttribute(8, "alt", "Your new picture");
            builder.AddAttribute(9, "width", "72");
            builder.AddAttribute(10, "height", "72");
            builder.AddAttribute(11, "style", "width: 72px; height: 72px");
            builder.CloseElement();
        }
        else if (_remove)
        {
            builder.OpenComponent<Avatar>(12);
            builder.AddComponentParameter(13, "User", Identity.UserId);
            builder.AddComponentParameter(14, "Name", _name);
            builder.AddComponentParameter(15, "Size", 72);
            builder.AddComponentParameter(16, "Picture", false);
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<Avatar>(17);
            builder.AddComponentParameter(18, "User", Identity.UserId);
            builder.AddComponentParameter(19, "Name", _name);
            builder.AddComponentParameter(20, "Size", 72);
            builder.CloseComponent();
        }
        builder.OpenElement(21, "div");
        builder.OpenComponent<PictureChooser>(22);
        builder.AddComponentParameter(23, "Disabled", _busy);
        builder.AddComponentParameter(24, "OnPicked", EventCallback.Factory.Create<byte[]>(this, Picked));
        builder.CloseComponent();
        // && binds tighter than ||, so the button shows for a pending new picture, or for a saved
        // picture that isn't already marked for removal.
        if (_picture != null || !_remove && Mine?.Picture != null)
        {
            builder.OpenElement(25, "button");
            builder.AddAttribute(26, "type", "button");
            builder.AddAttribute(27, "class", "ghost");
            builder.AddAttribute(28, "disabled", _busy);
            builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RemovePicture));
            builder.AddContent(30, "Remove picture");
            builder.CloseElement();
        }
        builder.AddMarkupContent(31, "<br>");
        builder.AddMarkupContent(32, "<small class=\"muted\">Anyone can see it. Any picture works: you pick the part that shows.</small>");
        builder.CloseElement();
        builder.CloseElement();

        // Display name
        builder.OpenElement(40, "label");
        builder.AddAttribute(41, "class", "field");
        builder.AddMarkupContent(42, "<span>Display name</span>");
        // TextInput uses sequence numbers from 50 up to 57, so the next fixed number here starts
        // at 60.
        TextInput(builder, 50, UserProfile.MaxDisplayNameLength, "What people see", null, null, _name, v => _name = v);
        builder.AddMarkupContent(60, "<small class=\"muted\">Change it whenever you like. It doesn't have to be unique (your @handle is).</small>");
        builder.CloseElement();

        // Presence and status
        builder.AddMarkupContent(70, "<h4 style=\"margin: 0.8rem 0 0.4rem\">Status</h4>");
        builder.OpenComponent<PresencePicker>(71);
        builder.CloseComponent();

        builder.OpenElement(80, "label");
        builder.AddAttribute(81, "class", "field");
        builder.AddAttribute(82, "style", "margin-top: 1rem");
        builder.AddMarkupContent(83, "<span>Status message</span>");
        TextInput(builder, 90, UserProfile.MaxStatusLength, "What are you up to?", null, null, _status, v => _status = v);
        builder.CloseElement();

        builder.OpenElement(100, "label");
        builder.AddAttribute(101, "class", "field");
        builder.AddMarkupContent(102, "<span>Clear it after</span>");
        builder.OpenElement(103, "select");
        builder.AddAttribute(104, "disabled", _busy);
        // The value is formatted for the DOM, and the onchange binder parses the chosen option
        // back into an int.
        builder.AddAttribute(105, "value", BindConverter.FormatValue(_clearAfter));
        builder.AddAttribute(106, "onchange", EventCallback.Factory.CreateBinder(this, v => _clearAfter = v, _clearAfter));
        // Tells the renderer the browser itself changes value, so the bound value isn't treated as
        // stale.
        builder.SetUpdatesAttributeName("value");
        foreach (var (seconds, label) in ClearChoices)
        {
            builder.OpenElement(107, "option");
            builder.AddAttribute(108, "value", seconds.ToString(CultureInfo.InvariantCulture));
            builder.AddContent(109, label);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Bio
        builder.AddMarkupContent(120, "<h4 style=\"margin: 1rem 0 0.4rem\">About you</h4>");
        builder.OpenElement(121, "label");
        builder.AddAttribute(122, "class", "field");
        builder.OpenElement(123, "span");
        builder.AddContent(124, "Bio ");
        builder.OpenElement(125, "small");
        builder.AddAttribute(126, "class", "muted");
        // The counter updates on each keystroke because the bio is bound on oninput rather than
        // onchange.
        builder.AddContent(127, _bio.Length);
        builder.AddContent(128, " / ");
        builder.AddContent(129, UserProfile.MaxBioLength);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(130, "textarea");
        builder.AddAttribute(131, "maxlength", UserProfile.MaxBioLength);
        builder.AddAttribute(132, "rows", "4");
        builder.AddAttribute(133, "placeholder", "A few lines about you");
        builder.AddAttribute(134, "disabled", _busy);
        builder.AddAttribute(135, "value", BindConverter.FormatValue(_bio));
        builder.AddAttribute(136, "oninput", EventCallback.Factory.CreateBinder(this, v => _bio = v, _bio));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        // Links
        builder.OpenElement(140, "div");
        builder.AddAttribute(141, "class", "field");
        builder.AddMarkupContent(142, "<span>Links</span>");
        foreach (var link in _links)
        {
            builder.OpenElement(143, "div");
            builder.AddAttribute(144, "class", "row profile-link-edit");
            // Keying each row by its draft keeps the DOM tied to that object. Removing a middle
            // row then drops that row instead of shifting typed text into its neighbours.
            builder.SetKey(link);
            builder.OpenComponent<ProfileLinkIcon>(145);
            builder.AddComponentParameter(146, "Url", link.Url);
            builder.CloseComponent();
            // Each loop pass reuses sequence numbers 150 and 160, because the loop body is the
            // same code each time.
            TextInput(builder, 150, ProfileLink.MaxLabelLength, "Label (YouTube, My site…)", "Link label", null, link.Label, v => link.Label = v);
            TextInput(builder, 160, ProfileLink.MaxUrlLength, "https://…", "Link address", "url", link.Url, v => link.Url = v);
            builder.OpenElement(170, "button");
            builder.AddAttribute(171, "type", "button");
            builder.AddAttribute(172, "class", "ghost");
            builder.AddAttribute(173, "title", "Remove this link");
            builder.AddAttribute(174, "aria-label", "Remove this link");
            builder.AddAttribute(175, "disabled", _busy);
            // The lambda captures this row's draft, so the button removes that exact object from
            // the list.
            builder.AddAttribute(176, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _links.Remove(link)));
            builder.AddContent(177, "✕");
            builder.CloseElement();
            builder.CloseElement();
        }
        // The editor stops offering new rows once five links exist.
        if (_links.Count < 5)
        {
            builder.OpenElement(180, "div");
            builder.OpenElement(181, "button");
            builder.AddAttribute(182, "type", "button");
            builder.AddAttribute(183, "class", "secondary");
            builder.AddAttribute(184, "disabled", _busy);
            builder.AddAttribute(185, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _links.Add(new LinkDraft())));
            builder.AddContent(186, "Add a link");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.AddMarkupContent(187, "<small class=\"muted\">https:// addresses only. People see where a link goes before it opens.</small>");
        builder.CloseElement();

        // Promoted room
        builder.OpenElement(190, "label");
        builder.AddAttribute(191, "class", "field");
        builder.AddMarkupContent(192, "<span>Promote a room</span>");
        builder.OpenElement(193, "select");
        builder.AddAttribute(194, "disabled", _busy);
        builder.AddAttribute(195, "value", BindConverter.FormatValue(_promoted));
        builder.AddAttribute(196, "onchange", EventCallback.Factory.CreateBinder(this, v => _promoted = v, _promoted));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(197, "option");
        // An empty value maps to an empty _promoted, which DetailsAsync reads as no promoted room.
        builder.AddAttribute(198, "value");
        builder.AddContent(199, "None");
        builder.CloseElement();
        foreach (var room in PromotableRooms)
        {
            builder.OpenElement(200, "option");
            // The room id is stored as text and parsed back with SealedObjectId.Parse when saving.
            builder.AddAttribute(201, "value", room.Id.ToString());
            builder.AddContent(202, room.State.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(203, "<small class=\"muted\">A public room you're in that's listed in Explore. It leaves your profile if you leave the room.</small>");
        builder.CloseElement();

        // Save
        builder.OpenElement(210, "div");
        builder.AddAttribute(211, "class", "row");
        builder.AddAttribute(212, "style", "flex-wrap: wrap; margin-top: 0.6rem");
        builder.OpenElement(213, "button");
        builder.AddAttribute(214, "type", "button");
        // The button is also off whenever the service says the profile can't be edited.
        builder.AddAttribute(215, "disabled", _busy || !Profiles.CanEditProfile);
        builder.AddAttribute(216, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        builder.AddContent(217, _busy ? "Saving…" : "Save profile");
        builder.CloseElement();
        if (_saved)
            builder.AddMarkupContent(218, "<small class=\"muted\" role=\"status\">Saved. People see it within a few minutes.</small>");
        builder.CloseElement();

        if (_error != null)
        {
            builder.OpenElement(220, "p");
            builder.AddAttribute(221, "role", "alert");
            builder.AddAttribute(222, "class", "error");
            builder.AddContent(223, _error);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>A single-line text box bound as you type, disabled while saving.</summary>
    void TextInput(RenderTreeBuilder builder, int sequence, int maxLength, string placeholder,
        string? ariaLabel, string? inputMode, string value, Action<string> set)
    {
        builder.OpenElement(sequence, "input");
        builder.AddAttribute(sequence + 1, "maxlength", maxLength);
        builder.AddAttribute(sequence + 2, "placeholder", placeholder);
        // The optional attributes are simply skipped. Gaps in sequence numbers are allowed as long
        // as they keep increasing.
        if (ariaLabel != null) builder.AddAttribute(sequence + 3, "aria-label", ariaLabel);
        if (inputMode != null) builder.AddAttribute(sequence + 4, "inputmode", inputMode);
        builder.AddAttribute(sequence + 5, "disabled", _busy);
        builder.AddAttribute(sequence + 6, "value", BindConverter.FormatValue(value));
        // The binder writes each keystroke through set, using value as the current value.
        builder.AddAttribute(sequence + 7, "oninput", EventCallback.Factory.CreateBinder(this, set, value));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
    }

    void Load()
    {
        // Mine is null when there is no user id or no profile yet. In that case _loaded stays
        // false, so a later Changed event tries again.
        if (_loaded || Mine is not { } mine) return;
        _loaded = true;

        // Takes the status the profile reports for the current UTC time, not necessarily the raw
        // stored text.
        _status = mine.StatusAt(DateTimeOffset.UtcNow);
        // An empty profile name keeps the device-derived name from OnInitialized.
        if (mine.DisplayName.Length > 0) _name = mine.DisplayName;
        _bio = mine.Bio;
        _links.Clear();
        _links.AddRange(mine.Links.Select(l => new LinkDraft { Label = l.Label, Url = l.Url }));
        _promoted = mine.PromotedRoom?.ToString() ?? "";
    }

    /// <summary>The public bits of the profile as typed. Blank links are ignored, a bad address is
    /// reported. A promoted room must be one you're in, and a newly chosen one must be listed.</summary>
    async Task<(ProfileDetails Details, string? Error)> DetailsAsync()
    {
        // A row is dropped only when both fields are blank after trimming. For example, (" ", "")
        // is dropped, while ("Blog", "") is kept and sent to ProfileLink.Problem.
        var links = _links
            .Where(l => l.Label.Trim().Length > 0 || l.Url.Trim().Length > 0)
            .Select(l => new ProfileLink(l.Label.Trim(), l.Url.Trim()))
            .ToList();

        // The first non-null message from ProfileLink.Problem is returned, with null details. The
        // caller checks the error before it uses the details.
        if (links.Select(l => ProfileLink.Problem(l.Label, l.Url)).FirstOrDefault(p => p != null) is { } problem)
            return (null!, problem);

        SealedObjectId? room = null;
        if (_promoted.Length > 0)
        {
            room = SealedObjectId.Parse(_promoted);
            // Re-checks membership at save time, since the room list may have changed after the
            // option was rendered.
            if (PromotableRooms.All(r => r.Id != room))
                return (null!, "You can only promote a public room you're in.");

            // The room already promoted isn't checked again, so it still saves if it's no longer listed.
            if (room != Mine?.PromotedRoom && await Rooms.ListingAsync(room) is null)
                return (null!, "That room isn't listed in Explore, so it can't be promoted. Its owners can list it in its settings.");
        }

        // The name, status, expiry and picture aren't part of the details. SaveAsync passes them
        // to the service separately.
        return (new ProfileDetails(_bio, links, room), null);
    }

    void Picked(byte[] picture)
    {
        _error = null;
        _saved = false;
        _picture = picture;
        _remove = false;
        // The preview is a base64 data URL of the picked bytes, labelled as PNG.
        _preview = "data:image/png;base64," + Convert.ToBase64String(picture);
    }

    /// <summary>Takes the picture away. Saving passes the remove flag, which is what tells "no new
    /// picture" (leave it alone) and "erase it" apart.</summary>
    void RemovePicture()
    {
        // Dropping a pending new picture here means the save sends no bytes, only the remove flag.
        _picture = null;
        _preview = null;
        _remove = true;
        _saved = false;
    }

    async Task SaveAsync()
    {
        // Setting _busy disables every input and button while the awaits below are in flight.
        _busy = true;
        _error = null;
        _saved = false;

        try
        {
            // Expiry is a Unix time in seconds, or 0 for none. A blank status or "Don't clear"
            // gives 0. With _clearAfter 3600 and now at T seconds, until is T+3600.
            var until = _clearAfter <= 0 || _status.Trim().Length == 0
                ? 0L
                : DateTimeOffset.UtcNow.AddSeconds(_clearAfter).ToUnixTimeSeconds();
            var (details, problem) = await DetailsAsync();
            // A local problem skips the service call. Otherwise the service returns an error
            // message, or null on success.
            _error = problem ?? await Profiles.SaveAsync(_name, _status, until, _picture, _remove, details);
            if (_error is null)
            {
                // On success the pending picture edit is cleared, so the avatar falls back to the
                // saved profile and the next save doesn't resend or re-remove it.
                _saved = true;
                _picture = null;
                _preview = null;
                _remove = false;
            }
        }
        finally { _busy = false; }
    }

    /// <summary>One line under construction: the address decides the icon, so it's shown
    /// as you type.</summary>
    sealed class LinkDraft
    {
        /// <summary>
        /// Both fields start empty, so a new row counts as blank and is dropped on save if left
        /// untouched.
        /// </summary>
        public string Label { get; set; } = "";
        public string Url { get; set; } = "";
    }
}
