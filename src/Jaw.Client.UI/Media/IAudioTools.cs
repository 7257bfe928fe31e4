/*
 * Describes the device audio operations a Blazor UI calls. These cover checking whether recording
 * is possible, listing devices, choosing input and output, recording, metering the microphone, and
 * playing a test sound or a clip. Element references let the implementation tie meters and output
 * to rendered elements.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
namespace Jaw.Client.UI.Media;
/// <summary>端末の音の道具の面。</summary>
public interface IAudioTools
{
    ValueTask<bool> CanRecordAsync();
    ValueTask<AudioDevices> DevicesAsync(bool ask);
    // マイクとスピーカーを選ぶ。
    ValueTask SetInputAsync(string deviceId);
    ValueTask SetOutputAsync(string deviceId);
    // 録る。
    ValueTask<string> StartRecordingAsync(ElementReference meter);
    /// <summary>録りやめて、データを集める。</summary>
    ValueTask<byte[]?> StopRecordingAsync();
    /// <summary>
    /// Unlike StopRecordingAsync, it returns no data.
    /// </summary>
    ValueTask CancelRecordingAsync();
    // マイクの音を測りで見る。
    ValueTask<string> StartMeterAsync(ElementReference meter);
    ValueTask StopMeterAsync(ElementReference meter);
    // スピーカーへ音を送る。
    ValueTask<string> PlayTestSoundAsync();
    ValueTask<string> PlayClipAsync(byte[] clip, string mimeType);
    ValueTask ApplyOutputAsync(ElementReference audio);
}
