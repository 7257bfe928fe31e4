namespace Jaw.Client.Native;

/// <summary>Receives microphone samples delivered from the capture device's thread.</summary>
public delegate void CapturedAudio(float[] samples, int count, int sampleRate);

/// <summary>
/// Fills a playback buffer on the render device's thread, at the device's own
/// pace. Implementations must return before the device uses the buffer.
/// </summary>
public delegate void RenderAudio(float[] buffer, int offset, int count);

/// <summary>
/// The two audio devices a call runs against, abstracted so the codec and
/// wiring in <see cref="CallAudioEngine"/> can be exercised headless and
/// different device backends share one call path.
/// </summary>
public interface ICallAudioDevices : IDisposable
{
    /// <summary>Opens the capture and playback devices and starts delivery; the problem, or null once both run.</summary>
    ValueTask<string?> StartAsync(CapturedAudio captured, RenderAudio render);

    /// <summary>
    /// A description of the devices' current state, or null when the
    /// implementation reports none.
    /// </summary>
    string? Status => null;
}
