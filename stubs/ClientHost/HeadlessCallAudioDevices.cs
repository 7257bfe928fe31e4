// Stand-in for a device: the call's microphone and speakers in this host (the Windows client's are WASAPI's,
// 003's WasapiCallDevices). The microphone is a quiet tone (or silence) made here, and what the call plays is
// read at the speakers' pace and thrown away.
using Jaw.Client.Native;

namespace Jaw.ClientHost;

/// <summary>A call's audio devices without hardware: a tone as the microphone, the played sound discarded.</summary>
internal sealed class HeadlessCallAudioDevices(int toneHertz) : ICallAudioDevices
{
    private const int Rate = CallAudioEngine.Rate;
    private const int Frame = CallAudioEngine.FrameSamples;
    private readonly CancellationTokenSource _stop = new();
    private Task? _pump;

    public string? Status => toneHertz > 0 ? $"stand-in devices: a {toneHertz} Hz tone, playback discarded"
        : "stand-in devices: silence, playback discarded";

    public ValueTask<string?> StartAsync(CapturedAudio captured, RenderAudio render)
    {
        _pump = Task.Run(() => PumpAsync(captured, render, _stop.Token));
        return ValueTask.FromResult<string?>(null);
    }

    /// <summary>Every 20 ms: one frame captured, one frame of stereo played, as a device's own thread would.</summary>
    private async Task PumpAsync(CapturedAudio captured, RenderAudio render, CancellationToken cancellationToken)
    {
        var samples = new float[Frame];
        var played = new float[Frame * CallAudioEngine.OutputChannels];
        long sample = 0;
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(20));
        try
        {
            while (await timer.WaitForNextTickAsync(cancellationToken))
            {
                for (var i = 0; i < samples.Length; i++, sample++)
                    samples[i] = toneHertz > 0 ? 0.1f * MathF.Sin(2 * MathF.PI * toneHertz * sample / Rate) : 0f;
                captured(samples, samples.Length, Rate);
                render(played, 0, played.Length);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        _pump?.Wait(TimeSpan.FromSeconds(1));
        _stop.Dispose();
    }
}
