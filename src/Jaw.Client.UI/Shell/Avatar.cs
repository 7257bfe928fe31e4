using Jaw.Client.UI.Messaging;
using Jaw.Core.Identity;
using Microsoft.AspNetCore.Components;
using Availability = Jaw.Core.Protocol.ProfileMessages.Availability;

namespace Jaw.Client.UI.Shell;

/// <summary>
/// A person's face: their chosen picture if they have one, else initials on a
/// colour worked out from who they are.
///
/// Either way it renders the same size at the same place, so nothing reflows when a picture
/// arrives. And either way it is their choice alone to change (ADR-0014). A
/// message can never put a face next to a name: change the name and nothing here moves.
/// </summary>
public partial class Avatar : ComponentBase, IDisposable
{
    [Inject] private ProfileService Profiles { get; set; } = null!;

    [Parameter, EditorRequired] public UserId User { get; set; }
    [Parameter] public string? Name { get; set; }
    [Parameter] public int Size { get; set; } = 40;
    [Parameter] public string? Class { get; set; }

    /// <summary>A line for a screen reader: the avatar itself says nothing.</summary>
    [Parameter] public string? Title { get; set; }

    /// <summary>Whether to show their presence as a dot, off where a lead says it already.</summary>
    [Parameter] public bool ShowPresence { get; set; }

    /// <summary>Use the picture when there is one. Turned off where an initial is all there is.</summary>
    [Parameter] public bool Picture { get; set; } = true;

    protected override void OnInitialized()
    {
        // Re-render whenever profiles change, so a picture that arrives later replaces the
        // initials.
        Profiles.Changed += OnChanged;
    }

    public void Dispose()
    {
        // Without unsubscribing, the service would keep calling into a disposed component.
        Profiles.Changed -= OnChanged;
    }

    private void OnChanged()
    {
        // InvokeAsync because Changed may be raised off the renderer's context.
        InvokeAsync(StateHasChanged);
    }

    /// <summary>The fallback: initials on a stable colour.</summary>
    private int Hue
    {
        get
        {
            // Two bytes of an already well-spread key, mapped round the wheel, so the
            // same person is the same colour and different people rarely are.
            var bytes = User.Key.Bytes;
            // Integer maths keeps the result within 0–359. For bytes 128 and 200: 128 * 360 / 256
            // = 180, and (180 + 200) % 360 = 20.
            return ((bytes[0] * 360 / 256) + bytes[1]) % 360;
        }
    }

    private string Initials
    {
        get
        {
            // Blank runs are dropped, so "  Ada  Lovelace " gives "AL", "Ada" gives "AD", "X"
            // gives "X", and no name gives the first two fingerprint characters.
            var words = (Name ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            return words.Length switch
            {
                0 => User.Key.Fingerprint()[..2].ToUpperInvariant(),
                1 => words[0][..Math.Min(2, words[0].Length)].ToUpperInvariant(),
                _ => $"{char.ToUpperInvariant(words[0][0])}{char.ToUpperInvariant(words[1][0])}",
            };
        }
    }

    /// <summary>
    /// Any value not listed shows as offline.
    /// </summary>
    public static string PresenceClass(Availability presence) => presence switch
    {
        Availability.Online => "online",
        Availability.Away => "away",
        Availability.Busy => "busy",
        _ => "offline",
    };

    /// <summary>
    /// The word behind the dot, for a screen reader: the dot is a colour alone, and colour
    /// alone is not a thing they are allowed to do (ADR-0016).
    /// </summary>
    public static string PresenceWords(Availability presence) => presence switch
    {
        Availability.Online => "Online",
        Availability.Away => "Away",
        Availability.Busy => "Busy: do not disturb",
        _ => "Offline",
    };
}
