/*
 * Lets the node's owner edit the node's public profile: its name, description and picture. On
 * start it asks the node for its settings, and only a non-null answer lets the panel render. The
 * current name and description are then read back from the profiles the node publishes. A picture
 * edit is held locally either as new bytes in _picture or as the _removePicture flag, and the
 * button handlers keep the two from both asking for a change. SaveAsync sends the name, the
 * description and both picture fields through ProfileService in one call, and _busy disables every
 * control while that call runs.
 */
using Jaw.Client.UI.Messaging;
using Jaw.Client.UI.Network;
using Jaw.Core.Profiles;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Jaw.Client.UI.Shell;

/// <summary>
/// The owner's profile of this node: the name, description and picture people see when they pick
/// a node or look at the one they're on. Only the owner sees it (the node answers its settings to
/// nobody else).
/// </summary>
public class NodeProfilePanel : ComponentBase
{
    [Inject] private NodeConnection Connection { get; set; } = null!;
    [Inject] private ProfileService Profiles { get; set; } = null!;

    private bool _owner;
    private string _name = "", _description = "";
    /// <summary>
    /// Bytes of a newly chosen picture, or null when none is waiting to be saved.
    /// </summary>
    private byte[]? _picture;
    private bool _removePicture, _busy;
    private string? _message, _error;

    protected override async Task OnInitializedAsync()
    {
        // A null settings answer means this person is not the owner, and BuildRenderTree then
        // renders nothing at all.
        _owner = await Connection.GetNodeSettingsAsync() is not null;
        // Read from the node itself, so a save starts from what it publishes now.
        if (_owner && Connection.Node?.Id is { } node
            && (await Connection.GetProfilesAsync([], [node]))?.Nodes is [var profile, ..])
            (_name, _description) = (profile.Name, profile.Description);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!_owner) return;
        builder.OpenElement(0, "section");
        builder.AddMarkupContent(1, "<h3>This node's profile</h3>");
        builder.AddMarkupContent(2, "<p class=\"muted\">What people see when they choose a node or look at this one. Anyone can read it.</p>");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "row profile-picture-row");
        // The stored picture shows until a new one is chosen or it is marked for removal.
        var stored = Connection.Node?.Id is { } node && !_removePicture ? Profiles.NodePictureUrl(node) : null;
        // A newly chosen picture hides the stored one, so the img appears only when no new picture
        // is waiting.
        if (_picture is null && stored is not null)
        {
            builder.OpenElement(5, "img");
            builder.AddAttribute(6, "class", "node-picture");
            builder.AddAttribute(7, "src", stored);
            builder.AddAttribute(8, "alt", "This node's picture");
            builder.CloseElement();
        }
        if (_picture is not null) builder.AddMarkupContent(9, "<span class=\"muted\">New picture chosen.</span>");
        // Remove is offered whenever there is a picture, new or stored. Clicking it drops a new
        // choice and marks the stored one for removal, which makes stored null and so hides it.
        if (_picture is not null || stored is not null)
        {
            builder.OpenElement(10, "button");
            builder.AddAttribute(11, "type", "button");
            builder.AddAttribute(12, "class", "ghost");
            builder.AddAttribute(13, "disabled", _busy);
            builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _picture = null; _removePicture = true; }));
            builder.AddContent(15, "Remove picture");
            builder.CloseElement();
        }
        builder.OpenComponent<PictureChooser>(16);
        builder.AddComponentParameter(17, "Disabled", _busy);
        // Picking a picture cancels an earlier removal.
        builder.AddComponentParameter(18, "OnPicked", EventCallback.Factory.Create<byte[]>(this, picture => { _picture = picture; _removePicture = false; }));
        builder.CloseComponent();
        builder.CloseElement();
        // Field uses sequence numbers seq through seq+8, so Name takes 20–28 and Description takes
        // 30–38, clear of the numbers used around them.
        Field(builder, 20, "Name", NodeProfile.MaxNameLength, _name, v => _name = v);
        Field(builder, 30, "Description", NodeProfile.MaxDescriptionLength, _description, v => _description = v);
        builder.OpenElement(40, "button");
        builder.AddAttribute(41, "type", "button");
        builder.AddAttribute(42, "disabled", _busy);
        builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        builder.AddContent(44, "Save");
        builder.CloseElement();
        if (_message is not null)
        {
            builder.OpenElement(45, "p");
            builder.AddAttribute(46, "role", "status");
            builder.AddContent(47, _message);
            builder.CloseElement();
        }
        if (_error is not null)
        {
            builder.OpenElement(48, "p");
            builder.AddAttribute(49, "role", "alert");
            builder.AddAttribute(50, "class", "error");
            builder.AddContent(51, _error);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// The value is stored on onchange rather than oninput, so it is set when the browser commits
    /// the edit, such as on leaving the field. maxlength caps the input at the NodeProfile limit.
    /// </summary>
    private void Field(RenderTreeBuilder builder, int seq, string label, int max, string value, Action<string> set)
    {
        builder.OpenElement(seq, "label");
        builder.AddAttribute(seq + 1, "class", "field");
        builder.OpenElement(seq + 2, "span");
        builder.AddContent(seq + 3, label);
        builder.CloseElement();
        builder.OpenElement(seq + 4, "input");
        builder.AddAttribute(seq + 5, "maxlength", max);
        builder.AddAttribute(seq + 6, "disabled", _busy);
        builder.AddAttribute(seq + 7, "value", value);
        builder.AddAttribute(seq + 8, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => set(e.Value?.ToString() ?? "")));
        builder.CloseElement();
        builder.CloseElement();
    }

    private async Task SaveAsync()
    {
        _busy = true;
        // Clears the last outcome, so only this save's message or error is shown.
        _message = _error = null;
        // A null return means success, and any string is shown to the person as the error.
        _error = await Profiles.SaveNodeAsync(_name, _description, _picture, _removePicture);
        if (_error is null)
        {
            _message = "Saved. Other nodes pick it up as they next ask.";
            // After a successful save the picture state is reset, so the stored picture URL shows
            // again and a later save sends no picture change.
            _picture = null;
            _removePicture = false;
        }
        _busy = false;
    }
}
