/*
 * Signs and checks a screen returned to a client. Both sides build the same CBOR array of app key,
 * request id and screen bytes, and sign or verify it under Domain with the app's signing key.
 */
using System;
using Jaw.Core.Crypto;
using Jaw.Core.Records;

namespace Jaw.Core.NodeApps;

/// <summary>Application-layer signature over the canonical screen bytes returned to clients.</summary>
public static class AppScreenSignature
{
    public const string Domain = "jaw/nodeapp-screen/v1";

    public static byte[] Sign(SigningKeyPair app, byte[] requestId, byte[] screen)
    {
        ArgumentNullException.ThrowIfNull(app);
        return app.Sign(RecordEncoding.SigningInput(Domain, Payload(app.PublicKey, requestId, screen)));
    }

    /// <summary>
    /// Payload runs first, so a null argument throws ArgumentNullException instead of making Verify
    /// return false.
    /// </summary>
    public static bool Verify(PublicKey app, byte[] requestId, byte[] screen, byte[] signature) =>
        SigningKeyPair.Verify(app, RecordEncoding.SigningInput(Domain, Payload(app, requestId, screen)), signature);

    private static byte[] Payload(PublicKey app, byte[] requestId, byte[] screen)
    {
        ArgumentNullException.ThrowIfNull(app);
        ArgumentNullException.ThrowIfNull(requestId);
        ArgumentNullException.ThrowIfNull(screen);
        var writer = RecordEncoding.NewWriter();
        writer.WriteStartArray(3);
        // Putting the app key in the payload ties the signature to that key as well as to the
        // request id and the screen.
        writer.WriteByteString(app.Bytes);
        writer.WriteByteString(requestId);
        writer.WriteByteString(screen);
        writer.WriteEndArray();
        return writer.Encode();
    }
}
