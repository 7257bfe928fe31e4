// Stand-in for the one member of the Windows updater (003's WindowsAppUpdater, a WinForms class, not linked here)
// that the linked WindowsDeviceWipe reads. This host has no updater and downloads nothing; the folder named is
// inside the host's data folder, which the wipe deletes first anyway.
namespace Jaw.Client.Windows;

internal static class WindowsAppUpdater
{
    /// <summary>Set once at start from the host's data folder.</summary>
    internal static string UpdatesRoot { get; set; } = "";
}
