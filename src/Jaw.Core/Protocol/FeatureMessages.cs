using System;
using System.Collections.Generic;
using System.Formats.Cbor;

namespace Jaw.Core.Protocol;

/// <summary>
/// Codec for a node's optional-feature names (see <see cref="NodeFeatures"/>).
///
/// Reply: <c>array(n) [tstr, ...]</c>, retaining the unknown names it reads so
/// a relay can forward what it does not itself implement.
/// </summary>
public static class FeatureMessages
{
    /// <summary>Encode a features reply as a canonical CBOR array of names.</summary>
    public static byte[] Encode(IReadOnlyCollection<string> features)
    {
        // An empty collection still encodes as a zero-length array, which Decode accepts.
        ArgumentNullException.ThrowIfNull(features);
        var writer = new CborWriter(CborConformanceMode.Canonical);
        writer.WriteStartArray(features.Count);
        foreach (var feature in features)
        {
            writer.WriteTextString(feature);
        }
        writer.WriteEndArray();
        return writer.Encode();
    }

    /// <summary>
    /// Decode a features reply as a set of names, unknown ones included.
    ///
    /// <para>
    /// Overlong names are skipped rather than claimed for a feature that
    /// cannot exist, and the caller that needs a known name checks for one
    /// itself.
    /// </para>
    /// </summary>
    public static IReadOnlySet<string> Decode(byte[] body)
    {
        try
        {
            var reader = new CborReader(body, CborConformanceMode.Canonical);
            // Reading fails here unless the body opens with an array, and canonical mode also
            // rejects non-minimal lengths.
            var count = reader.ReadStartArray();
            if (count is null)
            {
                throw new FormatException("Indefinite arrays are not allowed.");
            }
            // Checked against the declared length before any element is read, so an oversized
            // header is refused without building the set.
            if (count.Value > NodeFeatures.MaxFeatures)
            {
                throw new FormatException("Too many features.");
            }
            var features = new HashSet<string>(StringComparer.Ordinal);
            for (var index = 0; index < count.Value; index++)
            {
                var feature = reader.ReadTextString();
                // Length counts UTF-16 code units, so a 32-character name with characters outside
                // the BMP may be dropped.
                if (feature.Length <= NodeFeatures.MaxNameLength)
                {
                    // Duplicate names collapse into one entry under ordinal comparison.
                    features.Add(feature);
                }
            }
            // Bytes left after the array are not checked here.
            reader.ReadEndArray();
            return features;
        }
        catch (Exception error) when (error is CborContentException or OverflowException or InvalidOperationException)
        {
            // Reader errors are rewrapped so callers handle only FormatException, with the cause
            // kept as the inner exception.
            throw new FormatException("Malformed features.", error);
        }
    }
}
