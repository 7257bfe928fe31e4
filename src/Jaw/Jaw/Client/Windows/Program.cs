namespace Jaw.Client.Windows;

internal static class Program
{
    /// <summary>Opens the window; the app ends when it closes.</summary>
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm());
    }
}
