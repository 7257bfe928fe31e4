using Jaw.Core.Identity;

namespace Jaw.Client.UI.Identity;

/// <summary>
/// Registering this device would put the account past its limit of four devices. The caller gets
/// the certificates already registered and can ask the user which device to let go of.
/// </summary>
public sealed class DeviceLimitException : Exception
{
    /// <summary>
    /// These constructors leave Devices empty; only the list overload fills it.
    /// </summary>
    public DeviceLimitException()
        : base($"This account already has {4} devices.") { }

    public DeviceLimitException(string message)
        : base(message) { }

    public DeviceLimitException(string message, Exception innerException)
        : base(message, innerException) { }

    /// <param name="devices">The certificates already registered, oldest first.</param>
    public DeviceLimitException(IReadOnlyList<DeviceCertificate> devices)
        : base($"This account already has {4} devices.") => Devices = devices;

    /// <summary>The devices already on the account, ready for the caller to show and replace from.</summary>
    public IReadOnlyList<DeviceCertificate> Devices { get; } = [];
}
