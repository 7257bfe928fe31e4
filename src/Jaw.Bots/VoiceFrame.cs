using System.Buffers.Binary;
using Jaw.Core.Identity;

namespace Jaw.Bots;

/// A voice frame: one participant speaking — their Opus packet and their identity.
public sealed record VoiceFrame(UserId Speaker, byte[] Opus);
