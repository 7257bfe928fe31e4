using Jaw.Core.Voice;

namespace Jaw.Server.Voice;

/// <summary>A started call: its voice session, the caller's ticket, and the
/// problem they described.</summary>
public sealed record CallStart(VoiceSession Session, VoiceTicket Ticket, string Problem);
