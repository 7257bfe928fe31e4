/*
 * Renders a "BOT" span, titled with the bot's name and description, only when BotProfiles knows a
 * profile for the user. It subscribes to Changed on initialization and unsubscribes in Dispose.
 * Each change re-renders through InvokeAsync, so an event raised outside the renderer's context
 * still updates safely, and a bot remembered later gets its badge.
 */
using Jaw.Client.UI.Messaging;
using Jaw.Core.Bots;
using Jaw.Core.Identity;
using Jaw.Core.Rooms;
using Microsoft.AspNetCore.Components;

namespace Jaw.Client.UI.Shell;

/// <summary>
/// The "BOT" badge for bot accounts, shown for users the bot directory knows as bots.
/// </summary>
public class BotTag : ComponentBase, IDisposable
{
    [Parameter, EditorRequired] public UserId User { get; set; }

    [Inject] private BotProfiles Bots { get; set; } = null!;

    protected override void OnInitialized()
    {
        Bots.Changed += OnChanged;
    }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        if (User is not null && Bots.Get(User) is { } profile)
        {
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", "bot-tag");
            builder.AddAttribute(2, "title", Title(profile));
            builder.AddContent(3, "BOT");
            builder.CloseElement();
        }
    }

    private static string Title(BotProfile profile) =>
        profile.Description.Length > 0 ? $"{profile.Name}: a bot. {profile.Description}" : $"{profile.Name}: a bot";

    private void OnChanged() => InvokeAsync(StateHasChanged);

    public void Dispose()
    {
        Bots.Changed -= OnChanged;
    }
}
