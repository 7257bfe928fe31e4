namespace Jaw.Client.UI.Shell;

/// <summary>One entry of a context menu; <see cref="Danger"/> marks a destructive one, <see cref="Separator"/> is a divider.</summary>
public sealed record MenuItem(string Label, Func<Task> Run, bool Danger = false)
{
    /// <summary>
    /// One shared instance, so a check for it by reference finds every divider.
    /// </summary>
    public static MenuItem Separator { get; } = new("-", () => Task.CompletedTask);
}
