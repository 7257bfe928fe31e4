using System.Formats.Cbor;
using Jaw.Core.Crypto;
using Jaw.Core.Records;

namespace Jaw.Core.Protocol;

/// <summary>
/// The node's call for a device proof, sent after its own finish (see
/// <see cref="ClientHandshake.ConnectDomain"/>): array(1)[ the domain the device signs under ].
/// </summary>
public sealed record DeviceAuthHello(string Domain)
{
    public static DeviceAuthHello Current { get; } = new(DeviceAuthFinish.Domain);

    public byte[] Encode()
    {
        var w = RecordEncoding.NewWriter();
        w.WriteStartArray(1);
        w.WriteTextString(Domain);
        w.WriteEndArray();
        return w.Encode();
    }

    /// <summary>FormatException unless the bytes are a hello for the domain this build signs under.</summary>
    public static DeviceAuthHello Decode(byte[] body)
    {
        try
        {
            var r = RecordEncoding.NewReader(body);
            if (RecordEncoding.ReadArrayLength(r) != 1) throw new FormatException("Malformed device-auth hello.");
            var hello = new DeviceAuthHello(r.ReadTextString());
            r.ReadEndArray();
            if (r.BytesRemaining != 0 || hello.Domain != DeviceAuthFinish.Domain)
                throw new FormatException("Malformed device-auth hello.");
            return hello;
        }
        catch (Exception ex) when (ex is CborContentException or OverflowException or InvalidOperationException)
        {
            throw new FormatException("Malformed device-auth hello.", ex);
        }
    }
}

/// <summary>
/// The client's finish: array(2)[ device key, signature ], both empty for an anonymous device.
/// The device signs the node's key and the client nonce of this connection, so the proof can't
/// be shown to another node or on another connection.
/// </summary>
public sealed record DeviceAuthFinish(PublicKey? Device, byte[] Signature)
{
    public const string Domain = "jaw/device-auth/v1";

    public static DeviceAuthFinish Anonymous { get; } = new(null, []);

    public bool IsAnonymous => Device is null;

    public static DeviceAuthFinish Create(SigningKeyPair deviceKey, PublicKey nodeKey, byte[] clientNonce)
    {
        ArgumentNullException.ThrowIfNull(deviceKey);
        return new(deviceKey.PublicKey, deviceKey.Sign(SigningInput(nodeKey, clientNonce)));
    }

    /// <summary>Whether a device finish proves its key for this node and nonce; false when anonymous.</summary>
    public bool Verify(PublicKey nodeKey, byte[] clientNonce) =>
        Device is not null && SigningKeyPair.Verify(Device, SigningInput(nodeKey, clientNonce), Signature);

    public byte[] Encode()
    {
        var w = RecordEncoding.NewWriter();
        w.WriteStartArray(2);
        w.WriteByteString(Device is null ? [] : Device.Bytes);
        w.WriteByteString(Signature);
        w.WriteEndArray();
        return w.Encode();
    }

    public static DeviceAuthFinish Decode(byte[] body)
    {
        try
        {
            var r = RecordEncoding.NewReader(body);
            if (RecordEncoding.ReadArrayLength(r) != 2) throw new FormatException("Malformed device-auth finish.");
            var device = r.ReadByteString();
            var signature = r.ReadByteString();
            r.ReadEndArray();
            if (r.BytesRemaining != 0) throw new FormatException("Malformed device-auth finish.");
            // Both empty is the anonymous finish; otherwise a key and a full signature.
            if (device.Length == 0 && signature.Length == 0) return Anonymous;
            if (signature.Length != SigningKeyPair.SignatureLength) throw new FormatException("Bad device signature.");
            return new(new PublicKey(device), signature);
        }
        catch (Exception ex) when (ex is CborContentException or OverflowException or InvalidOperationException
            or ArgumentException)
        {
            throw new FormatException("Malformed device-auth finish.", ex);
        }
    }

    private static byte[] SigningInput(PublicKey nodeKey, byte[] clientNonce)
    {
        ArgumentNullException.ThrowIfNull(nodeKey);
        ArgumentNullException.ThrowIfNull(clientNonce);
        var w = RecordEncoding.NewWriter();
        w.WriteStartArray(3);
        w.WriteTextString("device");
        w.WriteByteString(nodeKey.Bytes);
        w.WriteByteString(clientNonce);
        w.WriteEndArray();
        return RecordEncoding.SigningInput(Domain, w.Encode());
    }
}
