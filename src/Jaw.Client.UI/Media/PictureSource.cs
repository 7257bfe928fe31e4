namespace Jaw.Client.UI.Media;

/// <summary>A picture opened for cropping: its PNG data and its dimensions.</summary>
public sealed record PictureSource(byte[] Png, int Width, int Height);
