using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jaw.Client.UI.Network;

/// <summary>JSON source-generation context for node information, public handle and known node data.</summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(NodeInfo))]
[JsonSerializable(typeof(PublicHandleInfo))]
[JsonSerializable(typeof(KnownNodeInfo))]
public sealed partial class NodeInfoJsonContext : JsonSerializerContext
{
}
