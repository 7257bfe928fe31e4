namespace Jaw.Client.UI.Identity;

/// <summary>What <see cref="IdentityService.UnlockAsync"/> did with the passphrase.</summary>
public enum UnlockResult { Unlocked, WrongPassphrase, Wiped }
