namespace Jaw.Bots;

static partial class OwnerOnly
{
    /// <summary>
    /// Puts a finished temporary file in place of <paramref name="path"/> in one step. On Windows a
    /// reader or a scanner can hold the old file open for a moment, so a sharing failure is tried
    /// again a few times before it's reported.
    /// </summary>
    public static async Task MoveAsync(string temporary, string path)
    {
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                File.Move(temporary, path, overwrite: true);
                return;
            }
            catch (Exception exception) when (OperatingSystem.IsWindows() && attempt < 5
                && exception is IOException or UnauthorizedAccessException)
            {
                await Task.Delay(50 << attempt).ConfigureAwait(false);
            }
        }
    }
}
