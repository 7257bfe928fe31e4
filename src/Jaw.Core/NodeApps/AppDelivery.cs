/*
 * Carries one request to one app. Seal encrypts the encoded AppRequest with SealedBox under the
 * app's encryption key. Open reverses it and accepts the request only if it names the same app as
 * the envelope. Encode and Decode move the pair through CBOR as a two-item array holding the app
 * key bytes and the sealed bytes.
 */
using System;
using System.Formats.Cbor;
using Jaw.Core.Crypto;
using Jaw.Core.Records;

namespace Jaw.Core.NodeApps;

/// <summary>The app's delivery key + the sealed app request — sealed to its X25519 key (SealedBox).</summary>
public sealed record AppDelivery(PublicKey App, byte[] SealedRequest)
{
    /// <summary>
    /// Seal and Open pass this string and App.Bytes to SealedBox in the same positions, so the two
    /// sides must stay in step.
    /// </summary>
    public const string RequestInfo = "jaw/nodeapp-request/v1";

    /// <summary>Seal a request addressed to an app.</summary>
    public static AppDelivery Seal(PublicKey app, byte[] appEncryptionKey, AppRequest request)
    {
        ArgumentNullException.ThrowIfNull(app);
        ArgumentNullException.ThrowIfNull(appEncryptionKey);
        ArgumentNullException.ThrowIfNull(request);
        return new AppDelivery(app,
            SealedBox.Seal(appEncryptionKey, request.Encode(), RequestInfo, app.Bytes));
    }

    /// <summary>Open a delivery sealed to this app's own encryption key (self-consistent: the recipient key is the app key).</summary>
    public AppRequest? Open(EncryptionKeyPair appEncryption)
    {
        ArgumentNullException.ThrowIfNull(appEncryption);
        // A failed open, a FormatException from decoding, or an inner App that differs from the
        // envelope's App all return null rather than throwing.
        if (!SealedBox.TryOpen(appEncryption, SealedRequest, RequestInfo, App.Bytes, out var plaintext)) return null;
        try
        {
            var request = AppRequest.Decode(plaintext);
            return request.App == App ? request : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    public byte[] Encode()
    {
        var writer = RecordEncoding.NewWriter();
        writer.WriteStartArray(2);
        writer.WriteByteString(App.Bytes);
        writer.WriteByteString(SealedRequest);
        writer.WriteEndArray();
        return writer.Encode();
    }

    public static AppDelivery Decode(byte[] data)
    {
        try
        {
            var reader = RecordEncoding.NewReader(data);
            // Exactly two items are accepted, and a longer or shorter array is rejected before any
            // field is read; CBOR, overflow and argument errors below are all rethrown as
            // FormatException.
            if (RecordEncoding.ReadArrayLength(reader) != 2)
            {
                throw new FormatException("Bad app delivery.");
            }
            var app = new PublicKey(reader.ReadByteString());
            var sealed_ = reader.ReadByteString();
            reader.ReadEndArray();
            return new AppDelivery(app, sealed_);
        }
        catch (Exception exc) when (exc is CborContentException or InvalidOperationException or OverflowException or ArgumentException)
        {
            throw new FormatException("Bad app delivery.", exc);
        }
    }
}
