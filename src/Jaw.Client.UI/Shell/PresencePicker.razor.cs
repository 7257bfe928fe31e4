/*
 * Renders four radio-style buttons from the Choices table and marks the one equal to
 * ProfileService.MyChoice; a click calls SetChoiceAsync with that choice. The component subscribes
 * to ProfileService.Changed on initialisation, unsubscribes on disposal, and re-renders on each
 * change, so the marked button follows the service's value rather than the click.
 */
using Jaw.Client.UI.Messaging;
using Jaw.Core.Protocol;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Jaw.Client.UI.Shell;

/// <summary>
/// Four ways of presenting yourself to the room — available, away, busy,
/// invisible — shown beside your own name. Invisible is shown to others as
/// offline.
/// </summary>
public class PresencePicker : ComponentBase, IDisposable
{
    /// <summary>
    /// Each entry pairs the choice that is stored, its label, and the availability used only for
    /// the dot's class; Invisible uses the Offline dot.
    /// </summary>
    private static readonly (ProfileMessages.PresenceChoice Choice, string Label, ProfileMessages.Availability Avail)[] Choices =
    [
        (ProfileMessages.PresenceChoice.Online, "Online", ProfileMessages.Availability.Online),
        (ProfileMessages.PresenceChoice.Away, "Away", ProfileMessages.Availability.Away),
        (ProfileMessages.PresenceChoice.Busy, "Busy", ProfileMessages.Availability.Busy),
        (ProfileMessages.PresenceChoice.Invisible, "Invisible", ProfileMessages.Availability.Offline),
    ];

    [Inject] private ProfileService Profiles { get; set; } = null!;

    protected override void OnInitialized() => Profiles.Changed += OnChanged;
    public void Dispose() => Profiles.Changed -= OnChanged;
    /// <summary>
    /// InvokeAsync runs StateHasChanged on the renderer's dispatcher, whichever thread raised
    /// Changed.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "presence-picker");
        builder.AddAttribute(2, "role", "radiogroup");
        builder.AddAttribute(3, "aria-label", "Your status");
        foreach (var (choice, label, avail) in Choices)
        {
            var chosen = Profiles.MyChoice == choice;
            builder.OpenElement(4, "button");
            builder.AddAttribute(5, "type", "button");
            builder.AddAttribute(6, "role", "radio");
            builder.AddAttribute(7, "aria-checked", chosen);
            builder.AddAttribute(8, "class", "secondary " + (chosen ? "chosen" : null));
            builder.AddAttribute(9, "title", Hint(choice));
            // The click only asks the service for the change; the button is marked once MyChoice
            // reports it.
            builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Profiles.SetChoiceAsync(choice)));
            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "class", "presence-dot " + Avatar.PresenceClass(avail));
            builder.AddAttribute(13, "style", "--dot: 8px");
            builder.CloseElement();
            builder.AddContent(14, " ");
            builder.AddContent(15, label);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Any choice not named here, Online included, gets the default hint.
    /// </summary>
    private static string Hint(ProfileMessages.PresenceChoice choice) => choice switch
    {
        ProfileMessages.PresenceChoice.Away => "Away from your device",
        ProfileMessages.PresenceChoice.Busy => "Busy: others see you don't want to be disturbed",
        ProfileMessages.PresenceChoice.Invisible => "Look offline to everyone, while still using Jaw",
        _ => "Around and available",
    };
}
