namespace Jaw.Client.UI.Shell;

/// <summary>
/// Sends one file where the composer points (a room channel or a person), with its caption and
/// picture preview; answers an error for people, or null when it was sent.
/// </summary>
public delegate Task<string?> FileSender(string caption, string name, string mimeType, byte[] data,
    byte[] thumbnail, int width, int height, Action<int, int>? progress);
