namespace Jaw.Media;

/// <summary>One decrypted Opus frame, riding <see cref="CallConnection.Received"/>.</summary>
/// <param name="Ssrc">The sender's identifier.</param>
/// <param name="Payload">The Opus frame; memory is never overwritten.</param>
public sealed record CallPacket(uint Ssrc, byte[] Payload);
