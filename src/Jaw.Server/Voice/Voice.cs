/*
 * Defines a voice join record and a source-generated JSON context that writes VoiceReport with
 * camelCase names.
 */
using System.Text.Json.Serialization;

namespace Jaw.Server.Voice;

/// <summary>
/// Participant defaults to null when the caller omits it.
/// </summary>
public sealed record VoiceJoin(
    string Answer,
    string Problem,
    string? Participant = null);

[JsonSerializable(typeof(VoiceReport))]
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
internal sealed partial class VoiceJson : JsonSerializerContext;
