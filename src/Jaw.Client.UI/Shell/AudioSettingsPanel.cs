using Jaw.Client.UI.Media;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Jaw.Client.UI.Shell;

/// <summary>
/// Microphone and speaker choice, tested so that choosing is never blind.
///
/// Nothing here shows a device menu and expects a user to pick by looking.
/// Names are hidden until the microphone has been allowed, and one allowance
/// names both sides together (two prompts would read as permission harvesting).
/// The level meter and a recorded playback are how a person confirms the right
/// device was chosen; together they also exercise half duplex: the meter is
/// refused during a recording, and <see cref="DisposeAsync"/> releases
/// whichever path is open so navigating away cannot leave the microphone live.
/// </summary>
public partial class AudioSettingsPanel : ComponentBase, IAsyncDisposable
{
    [Inject] private IServiceProvider Services { get; set; } = null!;

    private IAudioTools? _audio;
    private bool _available;
    private AudioDevices? _devices;
    private bool _busy, _listening, _recording;
    private int _countdown;
    private string? _problem;

    /// <summary>Drives the meter's width as levels arrive, without a render each frame.</summary>
    private ElementReference _meter;

    protected override async Task OnInitializedAsync()
    {
        // Resolved optionally rather than injected, so a missing registration leaves the panel
        // empty instead of failing the render.
        _audio = Services.GetService(typeof(IAudioTools)) as IAudioTools;
        if (_audio is null)
        {
            return;
        }

        try
        {
            _available = await _audio.CanRecordAsync();
            if (_available)
            {
                // False here so loading the page never prompts; only AllowAsync passes true.
                _devices = await _audio.DevicesAsync(false);
            }
        }
        catch (JSException)
        {
            // A script failure here is treated as no audio, which hides the whole panel.
            _available = false;
        }
    }

    /// <summary>The explicit moment: this is where the permission prompt belongs, not on page load.</summary>
    private Task AllowAsync() => RunAsync(async audio =>
    {
        _devices = await audio.DevicesAsync(true);
        _problem = _devices.Problem;
    });

    private async Task ChooseInputAsync(ChangeEventArgs e)
    {
        var id = e.Value?.ToString() ?? "";
        await RunAsync(async audio =>
        {
            await audio.SetInputAsync(id);
            // Keeping the stored choice in step stops the next render from setting the select back
            // to the old device.
            _devices = _devices is null ? null : _devices with { Input = id };
            // A running meter is still on the old microphone, so it is stopped and started again;
            // if the restart fails the meter shows as off.
            if (_listening)
            {
                await audio.StopMeterAsync(_meter);
                _problem = await audio.StartMeterAsync(_meter);
                _listening = _problem is null;
            }
        });
    }

    private async Task ChooseOutputAsync(ChangeEventArgs e)
    {
        var id = e.Value?.ToString() ?? "";
        await RunAsync(async audio =>
        {
            await audio.SetOutputAsync(id);
            _devices = _devices is null ? null : _devices with { Output = id };
            // Playing a sound straight away lets the person confirm the new speaker at once.
            _problem = await audio.PlayTestSoundAsync();
        });
    }

    private async Task ToggleListenAsync()
    {
        await RunAsync(async audio =>
        {
            if (_listening)
            {
                await audio.StopMeterAsync(_meter);
                _listening = false;
                return;
            }
            _problem = await audio.StartMeterAsync(_meter);
            _listening = _problem is null;
            // Starting the meter may have granted access, so names are fetched again, but only if
            // they aren't already known.
            await RefreshNamesAsync(audio);
        });
    }

    /// <summary>
    /// Record three seconds and play them back over the chosen output: the only
    /// way a person can confirm both devices together.
    /// </summary>
    private async Task RecordTestAsync()
    {
        // Not run through RunAsync, so _recording alone guards against a second start.
        if (_audio is null || _recording)
        {
            return;
        }
        _problem = null;
        // Set before the start is awaited, so the buttons are locked while it is pending.
        _recording = true;
        try
        {
            var started = await _audio.StartRecordingAsync(_meter);
            if (started is not null)
            {
                _problem = started;
                return;
            }
            // Each step renders explicitly, because otherwise the count would not update between
            // the delays.
            for (_countdown = 3; _countdown > 0; _countdown--)
            {
                StateHasChanged();
                await Task.Delay(TimeSpan.FromSeconds(1));
            }
            var clip = await _audio.StopRecordingAsync();
            // Cleared before playback so the controls come back while the clip plays.
            _recording = false;
            StateHasChanged();
            _problem = clip is null
                ? "Nothing usable was recorded."
                : await _audio.PlayClipAsync(clip, "audio/ogg");
            await RefreshNamesAsync(_audio);
        }
        catch (JSException)
        {
            _problem = "The test couldn't run on this device.";
        }
        finally
        {
            // Also clears the flag if stopping or playback throws, so the buttons can't stay
            // locked.
            _recording = false;
        }
    }

    private Task PlayTestSoundAsync() => RunAsync(async audio =>
        _problem = await audio.PlayTestSoundAsync());

    private async Task RefreshNamesAsync(IAudioTools audio)
    {
        if (_devices?.Named != true)
        {
            _devices = await audio.DevicesAsync(false);
        }
    }

    /// <summary>One place for "busy, try, explain, settle", so every control reads the same.</summary>
    private async Task RunAsync(Func<IAudioTools, Task> action)
    {
        if (_audio is null)
        {
            return;
        }
        _busy = true;
        // Each action starts with no old message showing.
        _problem = null;
        try
        {
            await action(_audio);
        }
        catch (JSException)
        {
            _problem = "That didn't work on this device.";
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>Never leave the microphone live after navigating away.</summary>
    public async ValueTask DisposeAsync()
    {
        if (_audio is null || (!_listening && !_recording))
        {
            return;
        }
        try
        {
            // The buttons keep listening and recording exclusive, so at most one of them needs
            // releasing.
            if (_recording)
            {
                await _audio.CancelRecordingAsync();
            }
            else
            {
                await _audio.StopMeterAsync(_meter);
            }
        }
        catch (Exception e) when (e is JSException or JSDisconnectedException)
        {
            // Already gone; nothing to release.
        }
    }
}
