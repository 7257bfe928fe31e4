using Jaw.Core.Crypto;

namespace Jaw.Core.Identity;

/// <summary>A user, identified by their public key.</summary>
public sealed record UserId(PublicKey Key)
{
    /// <summary>
    /// The text form is the key's own, so Parse of this string gives back an equal UserId.
    /// </summary>
    public override string ToString() => Key.ToString();

    /// <summary>Parses the text form of the key.</summary>
    public static UserId Parse(string text) => new(PublicKey.Parse(text));
}
