/*
 * Renders a QR code as an SVG Blazor component and recomputes the module geometry only when the
 * payload changes. OnParametersSet encodes Text at medium error correction, then stores the matrix
 * width in _size and the SVG path data in _path. BuildRenderTree only reads those two cached
 * fields.
 */
using System.Globalization;
using System.Text;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using QRCoder;

namespace Jaw.Client.UI.Shell;

/// <summary>Client-side QR rendering: converts a string to a crisp SVG locally via the <c>QRCoder</c>
/// NuGet package — no network, no external svg/qr services. One <c>&lt;path&gt;</c> of dark modules over a white
/// background <c>&lt;rect&gt;</c>, size-scalable via the <c>Pixels</c> parameter. The <c>Text</c> is the QR payload.</summary>
public class QrCode : ComponentBase {
    [Parameter, EditorRequired] public string Text { get; set; } = "";
    [Parameter] public int Pixels { get; set; } = 220;

    private int _size;
    private string _path = "";
    private string? _for;

    protected override void BuildRenderTree(RenderTreeBuilder __builder) {
        __builder.OpenElement(0, "svg");
        __builder.AddAttribute(1, "class", "qr");
        // The viewBox gives one unit per module, so Pixels only scales the drawing. For example, a
        // 29-wide matrix drawn at 220 pixels gives about 7.6 pixels per module.
        __builder.AddAttribute(2, "viewBox", "0 0 " + _size + " " + _size);
        __builder.AddAttribute(3, "width", Pixels);
        __builder.AddAttribute(4, "height", Pixels);
        __builder.AddAttribute(5, "shape-rendering", "crispEdges");
        __builder.AddAttribute(6, "role", "img");
        __builder.AddAttribute(7, "aria-label", "QR code");
        __builder.OpenElement(8, "rect");
        __builder.AddAttribute(9, "width", _size);
        __builder.AddAttribute(10, "height", _size);
        __builder.AddAttribute(11, "fill", "#ffffff");
        __builder.CloseElement();
        __builder.AddMarkupContent(12, "\r\n    ");
        __builder.OpenElement(13, "path");
        __builder.AddAttribute(14, "d", _path);
        __builder.AddAttribute(15, "fill", "#000000");
        __builder.CloseElement();
        __builder.CloseElement();
    }

    protected override void OnParametersSet() {
        // Re-encoding happens only when Text differs from the last encoded value, so a change to
        // Pixels alone rerenders with the cached path.
        if (_for == Text) return;

        _for = Text;
        using var gen = new QRCodeGenerator();
        using QRCodeData data = gen.CreateQrCode(Text, QRCodeGenerator.ECCLevel.M);
        var matrix = data.ModuleMatrix;
        _size = matrix.Count;

        var sb = new StringBuilder();
        for (int y = 0; y < _size; y++)
            for (int x = 0; x < _size; x++)
                if (matrix[y][x])
                    sb.Append(CultureInfo.InvariantCulture, $"M{x} {y}h1v1h-1z");
        _path = sb.ToString();
    }
}
