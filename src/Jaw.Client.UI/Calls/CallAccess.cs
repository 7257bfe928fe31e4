using Jaw.Core.Identity;
using Jaw.Core.Objects;

namespace Jaw.Client.UI.Calls;

// The host of a call, the fingerprint to compare, and whether the connection runs through Tor
public sealed record HostPrompt(NodeId Host, string Fingerprint, bool ThroughTor = false);

// One voice channel of a room: the room's id, the channel's id and its name
public sealed record VoiceChannel(SealedObjectId Room, string Id, string Name);
