using Jaw.Core.Bots;

namespace Jaw.Core.NodeApps;

// The operation modes an app declares it supports. Flags: an app may
// support several.
[Flags]
public enum AppModes : uint
{
    /// <summary>
    /// None means no mode; each named mode has its own bit, so modes combine by OR.
    /// </summary>
    None = 0,
    // Each member gets their own private conversation with the app.
    Individual = 1 << 0,
    // One conversation for the whole channel.
    Room = 1 << 1,
    // The room conversation with pseudonyms instead of membership.
    RoomPseudonyms = 1 << 2
}
