using System.Formats.Cbor;
using System.Security.Cryptography;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Records;

namespace Jaw.Core.Bots;

#pragma warning disable CS1591

// The wire encoding of a bot profile. A listed profile is an array
// of the ten v1 fields. An unlisted profile adds one field:
//   [10] listed (always false)
// The unlisted form is also covered by a distinct signing domain.
public sealed partial record BotProfile :
    ISignedRecord<UserId>, IEquatable<BotProfile>
{
    // The ten v1 fields; an unlisted profile carries one more.
    private const int V1Fields = 10;
}
