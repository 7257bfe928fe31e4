namespace Jaw.Client.Windows;

/// <summary>
/// Where the app keeps its data on this machine: one folder per user, which WindowsDeviceWipe deletes
/// whole.
/// </summary>
public sealed class AppPaths(string root)
{
    /// <summary>%LOCALAPPDATA%\Jaw, beside the updates folder and the WebView2 profile.</summary>
    public static AppPaths Default { get; } = new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Jaw"));

    /// <summary>Gets the data folder.</summary>
    public string Root { get; } = root;

    /// <summary>Gets the protected file that holds the identity vault.</summary>
    public string IdentityVault => Path.Combine(Root, "identity.vault");

    /// <summary>Gets the folder of the local store's protected files.</summary>
    public string Store => Path.Combine(Root, "store");

    /// <summary>Gets the tor directory (its data and torrc); the wipe waits for it to go.</summary>
    public string Tor => Path.Combine(Root, "tor");
}
