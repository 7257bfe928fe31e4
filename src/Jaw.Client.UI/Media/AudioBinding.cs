using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jaw.Client.UI.Media;

// Source-generated so the device lists survive trimming.
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(DeviceList))]
internal sealed partial class AudioJsonContext : JsonSerializerContext;

/// <summary>A named audio endpoint.</summary>
public sealed class JsDevice
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
}

/// <summary>The endpoints a client can use, and the ones it is using.</summary>
public sealed class DeviceList
{
    /// <summary>
    /// Empty arrays rather than null when the browser's JSON leaves a list out.
    /// </summary>
    public JsDevice[] Inputs  { get; set; } = [];
    public JsDevice[] Outputs { get; set; } = [];
    /// <summary>
    /// JSON keys are camel-cased ("input", "output"), so renaming any property here changes the key
    /// the browser must send.
    /// </summary>
    public string? Input  { get; set; }
    public string? Output { get; set; }

    /// <summary>False until the client has permission to name its devices.</summary>
    public bool Named { get; set; }

    public string? Problem { get; set; }
}
