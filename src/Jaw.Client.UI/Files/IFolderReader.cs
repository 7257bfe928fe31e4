namespace Jaw.Client.UI.Files;

/// <summary>
/// Lets the user pick a folder and reads it whole, e.g. to make an app package from.
/// </summary>
public interface IFolderReader
{
    /// <summary>Why folders can't be picked here, or null when they can.</summary>
    string? Unavailable { get; }

    /// <summary>The folder picked, or (null, null) when the user cancelled, or (null, error).</summary>
    Task<(PickedFolder? folder, string? error)> PickAsync();
}
