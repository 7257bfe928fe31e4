using Jaw.Core.Identity;

namespace Jaw.Client.UI.Shell;

/// <summary>Someone's name or avatar was used: open their card at the pointer.</summary>
public sealed record PersonClick(UserId User, double X, double Y);
