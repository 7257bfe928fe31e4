// Stand-in for a device: the ring of an incoming call in this host (the Windows client plays a sound through
// WASAPI, 003's WasapiRingtone). Nothing rings here; the call screen still shows the call.
using Jaw.Client.Native;

namespace Jaw.ClientHost;

/// <summary>A ringtone with nothing to ring with.</summary>
internal sealed class SilentRingtone : IRingtone
{
    public IDisposable? Start() => null;
}
