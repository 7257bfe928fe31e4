using System.Collections.Generic;
using System.Text.Json;

using Jaw.Media;

namespace Jaw.Server;

/// <summary>Node-level status.</summary>
internal sealed record NodeInfo(string NodeId, string Fingerprint, int ProtocolVersion, string Software,
                                int ConnectedPeers, int KnownNodes, int RegisteredUsers, int MaxUsers,
                                long UptimeSeconds, int MinimumProtocolVersion,
                                IReadOnlyList<string> Features, string Name, string Description, string Picture);

/// <summary>A handle reservation problem's public summary — no preimages, witnesses, or claimants.</summary>
internal sealed record HandleInfo(string Handle, string Problem, string State, string UserId,
                                  int Backing, int Quorum, int Witnesses, int Difficulty);

/// <summary>Minimal room fields for the UI — not the federation-gossiped form.</summary>
internal sealed record RoomInfo(string Id, string Name, string Topic, string Kind, int Members, bool Pinned);

/// <summary>
/// Room shape returned by room search; unlike RoomInfo it adds Description and Tags but carries no
/// Pinned flag. Members is a plain count, so a search result shows how large a room is without
/// listing who belongs to it.
/// </summary>
internal sealed record RoomSearchResult(string Id, string Name, string Topic, string Description, IReadOnlyList<string> Tags, string Kind, int Members);
