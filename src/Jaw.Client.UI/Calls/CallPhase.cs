namespace Jaw.Client.UI.Calls;

/// <summary>Where the one call of <see cref="CallService"/> stands.</summary>
public enum CallPhase { None, Calling, Ringing, Connecting, InCall, Ended }
