/*
 * Builds the audio settings panel's markup by hand from the fields that the component's handlers
 * keep up to date: the device list, the busy, listening and recording flags, the countdown and the
 * last problem. Each button and select hands its event to a handler, for example AllowAsync,
 * ToggleListenAsync or RecordTestAsync. When that handler finishes, the component re-renders from
 * the changed fields. The sequence numbers are fixed constants so that Blazor's diff can match
 * each element across renders.
 */
using Jaw.Client.UI.Media;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Jaw.Client.UI.Shell;

public partial class AudioSettingsPanel
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // With no audio service, or when recording was found unavailable or failed during
        // initialization, the component renders nothing at all rather than a disabled panel.
        if (_audio is not null && _available)
        {
            __builder.OpenElement(0, "section");
            __builder.AddAttribute(1, "class", "audio-settings");
            __builder.AddMarkupContent(2, "<h3>Voice and sound</h3>");
            // "is not true" covers both a null device list and one that is not yet named, so the
            // permission button shows in either case.
            if (_devices?.Named is not true)
            {
                __builder.AddMarkupContent(3, "<p class=\"muted\">Allow Jaw to use your microphone to see your devices by name and test them. Jaw only listens while you record or test.</p>\r\n            ");
                __builder.OpenElement(4, "div");
                __builder.OpenElement(5, "button");
                __builder.AddAttribute(6, "type", "button");
                __builder.AddAttribute(7, "class", "secondary");
                // While any action is running, _busy disables the button and swaps its text for an
                // ellipsis, so a second prompt can't be requested mid-call.
                __builder.AddAttribute(8, "disabled", _busy);
                __builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AllowAsync));
                __builder.AddContent(10, _busy ? "…" : "Find microphones");
                __builder.CloseElement();
                __builder.CloseElement();
            }
            // A device list can exist without names, because DevicesAsync(false) runs at start-up;
            // the pickers then show with numbered fallback labels.
            if (_devices is not null)
            {
                __builder.OpenElement(11, "label");
                __builder.AddAttribute(12, "class", "field");
                __builder.AddMarkupContent(13, "<span>Microphone</span>\r\n                ");
                __builder.OpenElement(14, "select");
                // The select's value follows _devices.Input, which ChooseInputAsync updates after
                // SetInputAsync succeeds, so the shown choice tracks the device actually applied.
                __builder.AddAttribute(15, "value", _devices.Input);
                __builder.AddAttribute(16, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ChooseInputAsync));
                __builder.AddAttribute(17, "disabled", _busy);
                __builder.OpenElement(18, "option");
                // A bare value attribute, which HTML reads as an empty value; ChooseInputAsync
                // turns a null value into "" as well, so this option stands for the default
                // device.
                __builder.AddAttribute(19, "value");
                __builder.AddContent(20, "Default microphone");
                __builder.CloseElement();
                // The index is paired in so that an unlabelled device still gets a distinct name.
                foreach (var (device, i) in _devices.Inputs.Select((d, i) => (d, i)))
                {
                    // Each loop pass reuses the same sequence numbers, which is how the render
                    // tree expects repeated content.
                    __builder.OpenElement(21, "option");
                    __builder.AddAttribute(22, "value", device.Id);
                    // The label is empty until permission is granted, so the third unnamed input
                    // reads "Microphone 3" (index 2 plus one).
                    __builder.AddContent(23, device.Label.Length > 0 ? device.Label : $"Microphone {i + 1}");
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(24, "\r\n            ");
                __builder.OpenElement(25, "span");
                __builder.AddAttribute(26, "class", "level-meter");
                // The meter stays in the tree while hidden, so _meter keeps pointing at a live
                // element that the meter and recording calls can draw into.
                __builder.AddAttribute(27, "hidden", !_listening && !_recording);
                __builder.AddAttribute(28, "aria-hidden", "true");
                // The reference is recaptured on each render and passed to StartMeterAsync and
                // StartRecordingAsync.
                __builder.AddElementReferenceCapture(29, __value => _meter = __value);
                __builder.AddMarkupContent(30, "<span></span>");
                __builder.CloseElement();
                __builder.AddMarkupContent(31, "\r\n            ");
                __builder.OpenElement(32, "div");
                __builder.AddAttribute(33, "class", "row");
                __builder.AddAttribute(34, "style", "flex-wrap: wrap");
                __builder.OpenElement(35, "button");
                __builder.AddAttribute(36, "type", "button");
                __builder.AddAttribute(37, "class", "secondary");
                // Half duplex: the live meter is refused while a recording runs, and the record
                // button below is refused while the meter runs.
                __builder.AddAttribute(38, "disabled", _busy || _recording);
                __builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleListenAsync));
                __builder.AddContent(40, _listening ? "Stop" : "Test microphone");
                __builder.CloseElement();
                __builder.AddMarkupContent(41, "\r\n                ");
                __builder.OpenElement(42, "button");
                __builder.AddAttribute(43, "type", "button");
                __builder.AddAttribute(44, "class", "secondary");
                __builder.AddAttribute(45, "disabled", _busy || _listening);
                __builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RecordTestAsync));
                // _countdown steps 3, 2, 1 in RecordTestAsync, with a render before each
                // one-second wait.
                __builder.AddContent(47, _recording ? $"Recording… {_countdown}" : "Record 3 seconds and play back");
                __builder.CloseElement();
                __builder.CloseElement();
                if (_listening)
                {
                    __builder.AddMarkupContent(48, "<small class=\"muted\">Speak: the bar should move. Nothing is recorded or sent.</small>");
                }
                // The speaker picker appears only when the device list reports that output can be
                // chosen; otherwise a note explains where sound will go.
                if (_devices.CanChooseOutput)
                {
                    __builder.OpenElement(49, "label");
                    __builder.AddAttribute(50, "class", "field");
                    __builder.AddMarkupContent(51, "<span>Speaker</span>\r\n                    ");
                    __builder.OpenElement(52, "select");
                    __builder.AddAttribute(53, "value", _devices.Output);
                    __builder.AddAttribute(54, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ChooseOutputAsync));
                    __builder.AddAttribute(55, "disabled", _busy);
                    __builder.OpenElement(56, "option");
                    __builder.AddAttribute(57, "value");
                    __builder.AddContent(58, "Default speaker");
                    __builder.CloseElement();
                    foreach (var (device, i) in _devices.Outputs.Select((d, i) => (d, i)))
                    {
                        __builder.OpenElement(59, "option");
                        __builder.AddAttribute(60, "value", device.Id);
                        __builder.AddContent(61, device.Label.Length > 0 ? device.Label : $"Speaker {i + 1}");
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                else
                {
                    __builder.AddMarkupContent(62, "<small class=\"muted\">Sound plays through this device's current speaker or headset.</small>");
                }
                __builder.OpenElement(63, "div");
                __builder.OpenElement(64, "button");
                __builder.AddAttribute(65, "type", "button");
                __builder.AddAttribute(66, "class", "secondary");
                __builder.AddAttribute(67, "disabled", _busy);
                __builder.AddAttribute(68, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PlayTestSoundAsync));
                __builder.AddContent(69, "Play test sound");
                __builder.CloseElement();
                __builder.CloseElement();
            }
            // role="alert" makes a screen reader announce the message as soon as it appears;
            // RunAsync and RecordTestAsync clear it at the start of each new action.
            if (_problem is not null)
            {
                __builder.OpenElement(70, "p");
                __builder.AddAttribute(71, "role", "alert");
                __builder.AddAttribute(72, "class", "error");
                __builder.AddContent(73, _problem);
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
    }
}
