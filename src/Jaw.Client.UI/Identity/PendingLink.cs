/*
 * Holds a joining device's signing and encryption keys, offer, code and meeting address until a
 * link bundle is attached.
 */
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
namespace Jaw.Client.UI.Identity;

/// <summary>Owner: new-device link-join state between computed secrets and owner approval.</summary>
public sealed class PendingLink(SigningKeyPair deviceKey, EncryptionKeyPair encryption, LinkOffer offer, LinkCode code, Uri meeting) : IDisposable
{
    public SigningKeyPair DeviceKey { get; } = deviceKey;
    public EncryptionKeyPair Encryption { get; } = encryption;
    public LinkOffer Offer { get; } = offer;
    public LinkCode Code { get; } = code;
    internal Uri Meeting { get; } = meeting;
    public LinkBundle? Bundle { get; internal set; }
    public void Dispose()
    {
        // The keys are disposed only while no bundle is set; once Bundle is assigned, disposing
        // this object leaves both keys alive.
        if (Bundle is null)
        {
            DeviceKey.Dispose();
            Encryption.Dispose();
        }
    }
}
