namespace Jaw.Client.Native;

/// <summary>The ring for an incoming call, played on this machine's speakers.</summary>
public interface IRingtone
{
    /// <summary>Starts ringing; disposing the result stops it. Null when there is nothing to ring with.</summary>
    IDisposable? Start();
}
