using Jaw.Core.Crypto;

namespace Jaw.Core.Identity;

/// <summary>A node, identified by its public key.</summary>
public sealed record NodeId(PublicKey Key)
{
    /// <summary>
    /// The text form is the key's own, so Parse of this string gives back an equal NodeId.
    /// </summary>
    public override string ToString() => Key.ToString();

    /// <summary>Parses the text form of the key.</summary>
    public static NodeId Parse(string text) => new(PublicKey.Parse(text));
}
