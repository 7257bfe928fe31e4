using System;
using Jaw.Core.Rooms;

namespace Jaw.Client.UI.Messaging;

/// <summary>
/// <para><see cref="ShownDisappearing" /> is a disappearing message laid out in a room canvas, with what is left of its lifetime.</para>
/// </summary>
public sealed record ShownDisappearing(DisappearingMessage Message, byte[] Id, bool Mine, TimeSpan? Remaining);
