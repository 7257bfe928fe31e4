namespace Jaw.Server.Updates;

/// <summary>What <see cref="ReleaseStore.Begin"/> made of a submitted release bundle.</summary>
public enum ReleaseAccept
{
    /// <summary>Verified and new here: its files are wanted, starting at <see cref="ReleaseStore.Next"/>.</summary>
    Receiving,

    /// <summary>Every file of this release is stored already.</summary>
    AlreadyHave,

    /// <summary>Not signed under the release key this node trusts, or otherwise not acceptable; nothing is kept.</summary>
    Refused,
}
