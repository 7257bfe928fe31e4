/*
 * Exercises the desktop call audio through ToneDevices, which feeds a 440 Hz tone into the
 * engine's capture callback and pulls mixed output through its render callback. The engine test
 * checks encoding, muting, mixing two peers and deafening. The transport test connects to the test
 * Host and decodes what the host hears. Another checks the message given when the devices fail to
 * open. The last runs TorTests.FakeTor as the tor executable, checks the SOCKS proxy it reports,
 * and checks that disposing ends the process.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using Concentus;
using Jaw.Client.Native;
using Jaw.Client.UI.Calls;
using Jaw.Core.Voice;
using Jaw.Tests.Media;
using Jaw.Tests.Tor;

namespace Jaw.Tests.Native;

public sealed class NativeTests
{
    [Fact]
    public async Task EngineEncodesTheMicrophoneAndMixesWhatPeersSendMutedAndDeafenedAsAsked()
    {
        using var engine = new CallAudioEngine();
        var devices = new ToneDevices();
        var frames = new List<byte[]>();
        engine.FrameCaptured = frames.Add;
        Assert.Null(await devices.StartAsync(engine.Capture, engine.Render));

        devices.Speak(50); // half a second at 44.1 kHz: 25 frames of 20 ms, less what the resampler holds back
        Assert.InRange(frames.Count, 24, 25);
        var spoken = frames.Count;
        engine.Muted = true;
        devices.Speak(20);
        // While muted, captured audio produces no new frames.
        Assert.Equal(spoken, frames.Count);

        // Each frame is played as both stream 1 and stream 2, so the mix sums two copies of the
        // same tone at 0.5 amplitude.
        foreach (var frame in frames.TakeLast(12))
        {
            engine.Play(1, frame);
            engine.Play(2, frame);
        }
        var heard = devices.Hear(20);
        Assert.Equal(2, engine.StreamCount);
        Assert.InRange(heard.Max(), 0.7f, 1f); // the two senders summed, louder than one tone alone

        engine.Deafened = true;
        var audible = engine.AudibleFrames;
        // Hear(4) pulls 3840 floats, all of them silent while deafened, yet AudibleFrames keeps
        // rising.
        Assert.All(devices.Hear(4), sample => Assert.Equal(0f, sample));
        Assert.True(engine.AudibleFrames > audible);
    }

    [Fact]
    public async Task TransportOffersConnectsAndCarriesTheMicrophoneToTheHost()
    {
        var key = RandomNumberGenerator.GetBytes(32);
        var devices = new ToneDevices();
        await using var transport = new NativeVoiceTransport(() => devices, new Silent());
        await using var host = new Host(new HostUdp());
        var state = new TaskCompletionSource<string>();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));

        // The same stream number 7 and key are given to the receiver below, so it can decrypt what
        // the transport sends.
        var start = await transport.StartAsync(7, key, s => state.TrySetResult(s));
        await transport.AcceptAsync(host.Answer(start.OfferSdp!));

        Assert.Equal("connected", await state.Task.WaitAsync(timeout.Token));
        await host.Keyed.Task.WaitAsync(timeout.Token);
        devices.Speak(10);
        using var receiver = new SFrameReceiver();
        receiver.AddKey(7, key);
        // Heard holds the first SRTP payload the host decrypted. Removing the SFrame layer leaves
        // one Opus frame, which must decode to exactly FrameSamples samples.
        var opus = receiver.Decrypt(await host.Heard.Task.WaitAsync(timeout.Token));
        using var decoder = OpusCodecFactory.CreateDecoder(CallAudioEngine.Rate, 1);
        Assert.Equal(CallAudioEngine.FrameSamples, decoder.Decode(opus, new float[CallAudioEngine.FrameSamples], CallAudioEngine.FrameSamples));
    }

    [Theory]
    [InlineData("No microphone is plugged in.", "No microphone is plugged in.")]
    [InlineData(null, "The microphone or speakers couldn't be opened.")] // the devices can't even be made
    public async Task TransportSaysWhyTheDevicesDidNotOpen(string? problem, string said)
    {
        // A null problem makes the device factory itself throw, and the transport reports that
        // case in its own words.
        await using var transport = new NativeVoiceTransport(
            () => problem is null ? throw new COMException("No audio service.") : new ToneDevices { Problem = problem }, new Silent());

        // When the devices fail, no offer is made, and the message says why.
        Assert.Equal(new VoiceStart(null, said), await transport.StartAsync(7, new byte[32], _ => { }));
    }

    /// <summary>
    /// Unix file modes cannot be set on Windows, so this test does not run there.
    /// </summary>
    [Fact, UnsupportedOSPlatform("windows")]
    public async Task TorTransportGivesTheSocksProxyOfARunningTorAndEndsIt()
    {
        var root = Directory.CreateTempSubdirectory("jaw-native-tor-").FullName;
        var script = Path.Combine(root, "tor");
        // The script is written with LF line endings and then made executable for its owner.
        File.WriteAllText(script, TorTests.FakeTor.ReplaceLineEndings("\n") + "\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var torDirectory = Path.Combine(root, "data");

        var transport = new ProcessTorTransport(torDirectory, root, torPath: script);

        var proxy = await transport.GetProxyAsync(CancellationToken.None);

        Assert.Equal(("socks5", "127.0.0.1"), (proxy.Scheme, proxy.Host));
        // The process id is read from the pid file in the data directory, so the test can watch
        // that process end.
        using var tor = Process.GetProcessById(int.Parse(File.ReadAllText(Path.Combine(torDirectory, "pid"))));
        transport.Dispose();
        // Disposing the transport must end the process within five seconds.
        Assert.True(tor.WaitForExit(5000));
        Directory.Delete(root, recursive: true);
    }

    // The call's devices, driven by the test: a 440 Hz tone at 44.1 kHz as the microphone, the speakers read out.
    private sealed class ToneDevices : ICallAudioDevices
    {
        private CapturedAudio? _captured;
        private RenderAudio? _render;
        /// <summary>
        /// This sample counter runs across Speak calls, so the tone goes on without a jump in
        /// phase.
        /// </summary>
        private long _sample;

        public string? Problem { get; init; }

        public ValueTask<string?> StartAsync(CapturedAudio captured, RenderAudio render)
        {
            (_captured, _render) = (captured, render);
            return ValueTask.FromResult(Problem);
        }

        public void Speak(int batches)
        {
            // 441 samples is 10 ms at 44.1 kHz, so Speak(50) delivers half a second.
            var samples = new float[441];
            for (var batch = 0; batch < batches; batch++)
            {
                for (var i = 0; i < samples.Length; i++)
                    samples[i] = 0.5f * MathF.Sin(2 * MathF.PI * 440 * _sample++ / 44100);
                _captured!(samples, samples.Length, 44100);
            }
        }

        // Pulls 10 ms of stereo at a time, half a mix cycle, as a device's own pace would.
        public float[] Hear(int batches)
        {
            // Each batch is 960 floats, or 480 stereo frames, written at offset batch * 960.
            var buffer = new float[batches * 960];
            for (var batch = 0; batch < batches; batch++)
                _render!(buffer, batch * 960, 960);
            return buffer;
        }

        public void Dispose() { }
    }

    private sealed class Silent : IRingtone
    {
        /// <summary>
        /// No ringtone is played.
        /// </summary>
        public IDisposable? Start() => null;
    }
}
