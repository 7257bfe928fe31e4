namespace Jaw.Client.UI.Media;

/// <summary>One of this computer's audio devices, offered for picking.</summary>
/// <param name="Id">Its browser <c>deviceId</c>; it can change between visits.</param>
/// <param name="Label">The name the browser gives it.</param>
public sealed record AudioDevice(string Id, string Label);

/// <summary>The audio devices this computer has, and which are in use.
/// Empty when the browser cannot say.</summary>
/// <param name="Inputs">The microphones it could offer.</param>
/// <param name="Outputs">The speakers and headphones; empty on a browser that cannot
/// pick from them.</param>
/// <param name="Input">The <see cref="AudioDevice.Id"/> in use, or empty for the default.</param>
/// <param name="Output">The <see cref="AudioDevice.Id"/> in use, or empty for the default.</param>
/// <param name="CanChooseOutput">Whether the browser lets a page choose its output device.
/// When it cannot, <paramref name="Outputs"/> is empty and sound plays through the
/// default.</param>
/// <param name="Named">Whether the browser told us their names. It hides them until
/// a microphone has been granted, so a page that wants to offer a choice must get the
/// permission first.</param>
/// <param name="Problem">Why a microphone could not be had; null when one can.</param>
public sealed record AudioDevices(
    IReadOnlyList<AudioDevice> Inputs,
    IReadOnlyList<AudioDevice> Outputs,
    string Input,
    string Output,
    bool CanChooseOutput,
    bool Named,
    string? Problem);
