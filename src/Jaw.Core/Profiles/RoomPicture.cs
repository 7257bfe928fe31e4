namespace Jaw.Core.Profiles;

/// <summary>
/// The room's own picture: the same PNG requirements as a profile picture, but
/// 96×96 and at most 37 KiB.
/// </summary>
public static class RoomPicture
{
    /// <summary>The required side, in pixels.</summary>
    public const int Side = 96;

    /// <summary>The largest accepted file.</summary>
    public const int MaxBytes = 37_888;

    /// <summary>
    /// The shape of <paramref name="image"/> if it qualifies as a room's picture;
    /// otherwise null.
    /// </summary>
    public static PictureInfo? Inspect(ReadOnlySpan<byte> image) =>
        ProfilePicture.Inspect(image, Side, MaxBytes);

    /// <summary>Whether <paramref name="image"/> would be accepted as a room's picture.</summary>
    public static bool IsAcceptable(ReadOnlySpan<byte> image) => Inspect(image) is not null;
}
