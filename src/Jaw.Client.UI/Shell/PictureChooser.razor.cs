/*
 * Lets the user pick an image file and shows it in a square preview with a circle over it. The
 * part under the circle is handed back through OnPicked. Whether _source is set decides what
 * renders. Without a source, a file button is shown; ChooseAsync reads the file and asks the media
 * tools for a PictureSource and an object URL. With a source, the crop view is shown: pointer
 * drags and the zoom slider change _centerX, _centerY and _zoom, and each change ends with Clamp.
 * UseAsync turns the centre and zoom into a whole-pixel square and crops it; CloseAsync then
 * revokes the URL and clears the source, which brings the button back.
 */
using Jaw.Client.UI.Media;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Jaw.Client.UI.Shell;

/// <summary>
/// Choose a picture and crop it to a circle. The part inside the circle is
/// handed back as a finished picture.
/// </summary>
public class PictureChooser : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// View is the preview's side in CSS pixels, WorkingSide is passed to the media tools when a
    /// picture is opened, MaxZoom bounds both the slider and Zoom, and MaxPicture is the largest
    /// number of bytes read from the chosen file.
    /// </summary>
    private const int View = 240;
    private const int WorkingSide = 512;
    private const int MaxZoom = 4;
    private const long MaxPicture = 20 * 1024 * 1024;

    [Inject] private IServiceProvider Services { get; set; } = null!;
    /// <summary>
    /// Stays null when no IMediaTools is registered; ChooseAsync and UseAsync both check it before
    /// use.
    /// </summary>
    private IMediaTools? _media;
    /// <summary>
    /// Null means no picture is open; it picks which branch of BuildRenderTree runs and makes Scale
    /// fall back to 1.
    /// </summary>
    private PictureSource? _source;
    private string? _url;
    private double _zoom = 1;
    /// <summary>
    /// The centre is kept in the source picture's own pixels, not preview pixels, so zooming does
    /// not shift it.
    /// </summary>
    private double _centerX;
    private double _centerY;
    /// <summary>
    /// The last pointer position in client coordinates while a drag is under way, and null
    /// otherwise.
    /// </summary>
    private (double, double)? _drag;
    private bool _busy;
    private string? _error;

    /// <summary>The button's label, until a picture is chosen.</summary>
    [Parameter] public string Label { get; set; } = "Choose a picture…";
    [Parameter] public bool Disabled { get; set; }

    /// <summary>
    /// The side of the finished picture, in pixels; what is handed back is
    /// this size.
    /// </summary>
    [Parameter] public int Side { get; set; } = 128;

    /// <summary>
    /// The cropped picture, as an encoded image.
    /// </summary>
    [Parameter] public EventCallback<byte[]> OnPicked { get; set; }

    /// <summary>
    /// GetService returns null instead of throwing when the service is missing, so the component
    /// still renders and ChooseAsync shows an error.
    /// </summary>
    protected override void OnInitialized() =>
        _media = Services.GetService(typeof(IMediaTools)) as IMediaTools;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (_source == null)
        {
            builder.OpenElement(0, "label");
            builder.AddAttribute(1, "class", "btn secondary file-button");
            builder.AddContent(2, Label);
            builder.AddMarkupContent(3, " ");
            builder.OpenComponent<InputFile>(4);
            builder.AddComponentParameter(5, "accept", "image/*");
            builder.AddComponentParameter(6, "OnChange",
                EventCallback.Factory.Create<InputFileChangeEventArgs>(this, ChooseAsync));
            // The file input is disabled while a file is being read, so a second choice can't
            // start during the first.
            builder.AddComponentParameter(7, "disabled", Disabled || _busy);
            builder.CloseComponent();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "cropper");

            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "crop-view");
            builder.AddAttribute(12, "style", $"width: {View}px; height: {View}px");
            builder.AddAttribute(13, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, Down));
            builder.AddAttribute(14, "onpointermove", EventCallback.Factory.Create<PointerEventArgs>(this, Move));
            builder.AddAttribute(15, "onpointerup", EventCallback.Factory.Create<PointerEventArgs>(this, Up));
            builder.AddAttribute(16, "onpointerleave", EventCallback.Factory.Create<PointerEventArgs>(this, Up));
            builder.AddAttribute(17, "onpointercancel", EventCallback.Factory.Create<PointerEventArgs>(this, Up));
            // Stopping the default on pointerdown, together with draggable=false on the image,
            // keeps the browser from starting its own image drag or text selection.
            builder.AddEventPreventDefaultAttribute(18, "onpointerdown", true);
            builder.OpenElement(19, "img");
            builder.AddAttribute(20, "src", _url);
            builder.AddAttribute(21, "alt");
            builder.AddAttribute(22, "draggable", "false");
            builder.AddAttribute(23, "style", ImageStyle);
            builder.CloseElement();
            builder.AddMarkupContent(24, " <div class=\"crop-circle\"></div>");
            builder.CloseElement();
            builder.AddMarkupContent(25, " ");

            builder.OpenElement(26, "label");
            builder.AddAttribute(27, "class", "field crop-zoom");
            builder.AddMarkupContent(28, "<span>Zoom</span> ");
            builder.OpenElement(29, "input");
            builder.AddAttribute(30, "type", "range");
            builder.AddAttribute(31, "min", "1");
            builder.AddAttribute(32, "max", MaxZoom);
            builder.AddAttribute(33, "step", "0.01");
            // The value is written with the invariant culture, so the decimal point matches what
            // Zoom parses back.
            builder.AddAttribute(34, "value", _zoom.ToString(System.Globalization.CultureInfo.InvariantCulture));
            builder.AddAttribute(35, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, Zoom));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(36, " ");
            builder.AddMarkupContent(37, "<small class=\"muted\">Drag to move it. Everyone sees the part inside the circle.</small> ");

            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "row");
            builder.AddAttribute(40, "style", "margin-top: 0.5rem");
            builder.OpenElement(41, "button");
            builder.AddAttribute(42, "type", "button");
            builder.AddAttribute(43, "disabled", _busy);
            builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, UseAsync));
            builder.AddContent(45, _busy ? "Working…" : "Use this picture");
            builder.CloseElement();
            builder.AddMarkupContent(46, " ");
            builder.OpenElement(47, "button");
            builder.AddAttribute(48, "type", "button");
            builder.AddAttribute(49, "class", "ghost");
            builder.AddAttribute(50, "disabled", _busy);
            builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelAsync));
            builder.AddContent(52, "Cancel");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        if (_error != null)
        {
            builder.OpenElement(53, "p");
            builder.AddAttribute(54, "role", "alert");
            builder.AddAttribute(55, "class", "error");
            builder.AddContent(56, _error);
            builder.CloseElement();
        }
    }

    /// <summary>How one original pixel becomes CSS pixels of the preview.</summary>
    private double Scale => _source == null ? 1 : View * _zoom / Math.Min(_source.Width, _source.Height);

    /// <summary>The original's own pixels that the circle covers, on its side.</summary>
    private double CropSide => View / Scale;

    /// <summary>
    /// The picture's size and where it sits inside the circle, in the
    /// preview's own pixels (`left`/`top` are where its top-left corner
    /// is, so moving the centre point right moves the picture left).
    /// </summary>
    private string ImageStyle
    {
        get
        {
            // Worked example: a 512×384 source at zoom 1 gives Scale 240/384 = 0.625, so the image
            // is 320px by 240px. With the centre at (256, 192), left is 120 − 160 = −40px and top
            // is 120 − 120 = 0px.
            string Px(double v) => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "px";
            if (_source == null) return "";
            var scale = Scale;
            return $"width: {Px(_source.Width * scale)}; height: {Px(_source.Height * scale)}; " +
                   $"left: {Px(View / 2 - _centerX * scale)}; top: {Px(View / 2 - _centerY * scale)}";
        }
    }

    private async Task ChooseAsync(InputFileChangeEventArgs e)
    {
        _error = null;
        // Without media tools, the error is set and no file is read.
        if (_media == null) { _error = "This app can't read pictures."; return; }
        try
        {
            // Because _busy is set before the first await, the render that follows that await
            // already shows the input as disabled; finally clears the flag even after the early
            // return below.
            _busy = true;
            byte[] data;
            // OpenReadStream with maxAllowedSize fails with an IOException when the file is larger
            // than MaxPicture, which the catch turns into the size message.
            await using (var stream = e.File.OpenReadStream(maxAllowedSize: MaxPicture))
            using (var buffer = new MemoryStream())
            {
                await stream.CopyToAsync(buffer);
                data = buffer.ToArray();
            }
            var source = await _media.PictureSourceAsync(data, e.File.ContentType, WorkingSide);
            // A null source means the tools could not decode the bytes; the previous state is kept
            // and only the error shows.
            if (source == null) { _error = "This device can't open that picture. Try a PNG or JPEG."; return; }
            _source = source;
            _url = await _media.ObjectUrlAsync(source.Png, "image/png");
            // Each new picture starts unzoomed and centred, and at zoom 1 this centre already
            // satisfies Clamp.
            _zoom = 1;
            _centerX = source.Width / 2d;
            _centerY = source.Height / 2d;
        }
        catch (IOException) { _error = "That file is too big (20 MB at most)."; }
        finally { _busy = false; }
    }

    private void Down(PointerEventArgs e) => _drag = (e.ClientX, e.ClientY);

    private void Move(PointerEventArgs e)
    {
        // A pointer that moves with no button held ends the drag, which covers a release that
        // happened outside the view.
        if (_drag == null || e.Buttons == 0) { _drag = null; return; }
        var scale = Scale;
        // The pointer's movement is divided by Scale to get source pixels and then subtracted. For
        // example, a move 10px to the right at Scale 1.25 lowers _centerX by 8, so the picture
        // follows the pointer.
        _centerX -= (e.ClientX - _drag.Value.Item1) / scale;
        _centerY -= (e.ClientY - _drag.Value.Item2) / scale;
        // The new position becomes the base for the next move, so each move adds only its own
        // step.
        _drag = (e.ClientX, e.ClientY);
        Clamp();
    }

    private void Up(PointerEventArgs e) => _drag = null;

    private void Zoom(ChangeEventArgs e)
    {
        // Input that does not parse is ignored and leaves the zoom as it was.
        if (!double.TryParse(e.Value?.ToString(),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var zoom)) return;
        _zoom = Math.Clamp(zoom, 1, MaxZoom);
        // Zooming in shrinks CropSide, so the centre is clamped again to keep the circle inside
        // the picture.
        Clamp();
    }

    /// <summary>
    /// Keep the circle inside the picture, always. There is never blank
    /// space in an avatar.
    /// </summary>
    private void Clamp()
    {
        if (_source == null) return;
        // Example: a 512×384 source at zoom 2 has CropSide 192, so half is 96 and _centerX stays
        // within 96..416. Math.Max keeps the upper bound at or above the lower one, because
        // Math.Clamp throws when min exceeds max.
        var half = CropSide / 2;
        _centerX = Math.Clamp(_centerX, half, Math.Max(half, _source.Width - half));
        _centerY = Math.Clamp(_centerY, half, Math.Max(half, _source.Height - half));
    }

    private async Task UseAsync()
    {
        if (_media == null || _source == null) return;
        _busy = true;
        _error = null;
        try
        {
            // The side is floored to whole pixels and capped at the source's shorter side; in the
            // example above it is 192.
            var cropSide = (int)Math.Floor(Math.Min(CropSide, Math.Min(_source.Width, _source.Height)));
            // The corner is rounded from the centre, then clamped to 0..Width−cropSide (0..320 in
            // the example), so the square never leaves the source.
            var left = (int)Math.Clamp(Math.Round(_centerX - cropSide / 2d), 0, _source.Width - cropSide);
            var top = (int)Math.Clamp(Math.Round(_centerY - cropSide / 2d), 0, _source.Height - cropSide);
            // Math.Max(1, …) keeps the side passed to the crop at least one pixel.
            var picture = await _media.CropPictureAsync(_source, left, top, Math.Max(1, cropSide), Side);
            // On failure the crop view stays open with the error, so the user can adjust it or
            // cancel.
            if (picture == null) { _error = "That picture couldn't be made. Try another one."; return; }
            // The preview is closed before OnPicked is raised, so the caller receives the picture
            // after the URL has been revoked and the button is back.
            await CloseAsync();
            await OnPicked.InvokeAsync(picture);
        }
        finally { _busy = false; }
    }

    private Task CancelAsync() => CloseAsync();

    private async Task CloseAsync()
    {
        if (_url != null && _media != null)
        {
            // A JSDisconnectedException during revoke is ignored, so closing also works when the
            // connection is already gone, for example during disposal.
            try { await _media.RevokeAsync(_url); }
            catch (JSDisconnectedException) { }
        }
        _url = null;
        _source = null;
        _drag = null;
    }

    /// <summary>
    /// Disposal goes through CloseAsync, so an open preview's object URL is revoked when the
    /// component goes away.
    /// </summary>
    public async ValueTask DisposeAsync() => await CloseAsync();
}
