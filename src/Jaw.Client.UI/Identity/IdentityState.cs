/*
 * Lists the identity states, with Unknown as the zero default.
 */
namespace Jaw.Client.UI.Identity;
public enum IdentityState { Unknown = 0, None = 1, Locked = 2, Unlocked = 3 }
