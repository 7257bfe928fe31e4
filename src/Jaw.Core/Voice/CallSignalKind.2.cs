namespace Jaw.Core.Voice;

// What one voice signalling message means.
public enum CallSignalKind : uint
{
    // The caller sends this first to start a call.
    Invite = 0,
    // The callee accepts the call.
    Answer = 1,
    // The callee refuses the call.
    Decline = 2,
    // The callee is already in another call.
    Busy = 3,
    // Either side ends the call.
    HangUp = 4,
    // Sent for a key rotation.
    Key = 5,
}

// What a voice handshake is setting up a secret for.
public enum VoiceSessionKind : uint
{
    // A private call to one user.
    Call = 0,
    // A voice channel shared with the room's members.
    Channel = 1,
}
