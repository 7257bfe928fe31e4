namespace Jaw.Core.Voice;

/// <summary>
/// Numeric values go on the wire and into signatures; renumbering breaks existing records.
/// </summary>
public enum CallSignalKind
{
    /// <summary>Opens a call: the signed session and the caller’s session-key share.</summary>
    Invite = 1,

    /// <summary>Accepts a call, naming it and carrying the callee’s session-key share.</summary>
    Answer = 2,

    /// <summary>Declines an invite without answering it.</summary>
    Decline = 3,

    /// <summary>The callee is already on a call.</summary>
    Busy = 4,

    /// <summary>Ends the call, from either side.</summary>
    HangUp = 5,

    /// <summary>Key rotation: one participant’s new share.</summary>
    Key = 6,
}
