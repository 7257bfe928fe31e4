using Jaw.Core.Crypto;

namespace Jaw.Core.Objects;

/// <summary>A control key at its privilege tier: lower is stronger.</summary>
public readonly record struct ControlEntry(uint Tier, PublicKey Key);
