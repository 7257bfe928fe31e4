using System;

namespace Jaw.Core.Identity;

/// <summary>
/// A remote <see cref="UserId"/> that this Self trusts as a collaborator.
/// </summary>
public sealed record Contact(UserId Id, string PetName, bool Verified, DateTimeOffset AddedAt);
