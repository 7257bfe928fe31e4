namespace Jaw.Client.Windows;

/// <summary>
/// The one member of the Windows updater (a WinForms class, not linked here) that the linked
/// WindowsDeviceWipe reads; the tests call only its data wipe, which doesn't touch it.
/// </summary>
internal static class WindowsAppUpdater
{
    internal static readonly string UpdatesRoot = Path.Combine(Path.GetTempPath(), "jaw-tests-updates");
}
