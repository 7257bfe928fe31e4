namespace Jaw.Client.UI.Media;

/// <summary>
/// What a voice clip is called once it is a file. Kept beside the recorder
/// rather than inside it so the server's upload classifier and the Files page
/// agree on the same shape without depending on each other.
/// </summary>
public static class VoiceClips
{
    public const string NamePrefix = "Voice clip";

    public static readonly TimeSpan MaxLength = TimeSpan.FromMinutes(2);
    public static readonly TimeSpan MinLength = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Dots in the time, not colons: colons are not a legal file name byte on
    /// Windows and the name has to survive the server unchanged.
    /// </summary>
    public static string FileName(DateTimeOffset at) =>
        $"{NamePrefix} {at:yyyy-MM-dd HH.mm.ss}.ogg".Replace(':', '.');

    /// <summary>
    /// M:SS with no hour - a recording cannot be two minutes and a second long.
    /// </summary>
    public static string Clock(TimeSpan length) =>
        $"{(int)length.TotalMinutes}:{length.Seconds:00}";

    /// <summary>
    /// Playback needs a type the browser will hand to <c>audio/*</c>, and a
    /// client that uploaded before the server learned the Ogg magic number
    /// still happens: trust the extension when the reported type says nothing.
    /// </summary>
    public static string TypeOf(string fileName, string reported)
    {
        // Any real reported type wins. Only an empty type or the generic binary type falls back to
        // the extension check, and an unknown extension falls back to the generic type again.
        if (!string.IsNullOrWhiteSpace(reported) && !reported.Equals("application/octet-stream", StringComparison.OrdinalIgnoreCase))
            return reported;
        return Path.GetExtension(fileName ?? "").ToLowerInvariant() switch
        {
            ".ogg" or ".oga" or ".opus" => OggOpus.MimeType,
            ".mp3" => "audio/mpeg",
            ".m4a" or ".aac" => "audio/mp4",
            ".wav" => "audio/wav",
            ".flac" => "audio/flac",
            ".weba" => "audio/webm",
            _ => "application/octet-stream",
        };
    }
}
