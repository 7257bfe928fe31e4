namespace Jaw.Server.Voice;

/// <summary>The counters of one live call on this node's voice host.</summary>
public sealed record VoiceCallStats(
    string Call, int Participants, int WithMedia, long PacketsIn, long PacketsForwarded, long PacketsDropped);
