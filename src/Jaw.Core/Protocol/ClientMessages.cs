/*
 * Converts four client protocol messages to and from CBOR byte arrays, each a fixed-length array
 * whose fields are read back in the order they were written. Encoders build through the shared
 * Write helper. Decoders run through Read, which rethrows CBOR, overflow, invalid-operation and
 * argument errors as FormatException, so callers catch one exception type. User and device records
 * travel as byte strings produced by their own Encode methods.
 */
using System.Formats.Cbor;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Records;

namespace Jaw.Core.Protocol;

public static class ClientMessages
{
    public static byte[] Encode(Register m)
    {
        ArgumentNullException.ThrowIfNull(m);
        return Write(w => { w.WriteStartArray(2); w.WriteByteString(m.User.Encode()); w.WriteByteString(m.Devices.Encode()); w.WriteEndArray(); });
    }

    public static Register DecodeRegister(byte[] body) => Read(body, r =>
    {
        r.ReadStartArray();
        // The field order must match Encode(Register), user record first and then device list.
        // Changing one side alone breaks decoding.
        var m = new Register(UserRecord.Decode(r.ReadByteString()), DeviceList.Decode(r.ReadByteString()));
        r.ReadEndArray();
        return m;
    });

    public static byte[] Encode(Lookup m)
    {
        ArgumentNullException.ThrowIfNull(m);
        // Only the user's public key bytes are sent. DecodeLookup rebuilds the UserId from them.
        return Write(w => { w.WriteStartArray(1); w.WriteByteString(m.User.Key.Bytes); w.WriteEndArray(); });
    }

    public static Lookup DecodeLookup(byte[] body) => Read(body, r =>
    {
        r.ReadStartArray();
        var m = new Lookup(new UserId(new PublicKey(r.ReadByteString())));
        r.ReadEndArray();
        return m;
    });

    public static byte[] Encode(LookupResult m)
    {
        ArgumentNullException.ThrowIfNull(m);
        // Both slots are always written, so a missing user or device list is sent as an empty byte
        // string.
        return Write(w => { w.WriteStartArray(2); w.WriteByteString(m.User?.Encode() ?? []); w.WriteByteString(m.Devices?.Encode() ?? []); w.WriteEndArray(); });
    }

    public static LookupResult DecodeLookupResult(byte[] body) => Read(body, r =>
    {
        r.ReadStartArray();
        var user = r.ReadByteString();
        var devices = r.ReadByteString();
        r.ReadEndArray();
        // An empty byte string becomes null, mirroring the encoder.
        return new LookupResult(
            user.Length == 0 ? null : UserRecord.Decode(user),
            devices.Length == 0 ? null : DeviceList.Decode(devices));
    });

    public static byte[] Encode(Response m)
    {
        ArgumentNullException.ThrowIfNull(m);
        return Write(w => { w.WriteStartArray(2); w.WriteUInt32((uint)m.Status); w.WriteTextString(m.Message); w.WriteEndArray(); });
    }

    public static Response DecodeResponse(byte[] body) => Read(body, r =>
    {
        r.ReadStartArray();
        var status = r.ReadUInt32();
        var message = r.ReadTextString();
        r.ReadEndArray();
        // Any received number is cast to ClientStatus as is. The message is cut to 500 characters,
        // so a 620-character message keeps its first 500.
        return new Response((ClientStatus)status, message.Length <= 500 ? message : message[..500]);
    });

    private static byte[] Write(Action<CborWriter> write) { var w = RecordEncoding.NewWriter(); write(w); return w.Encode(); }

    private static T Read<T>(byte[] body, Func<CborReader, T> read)
    {
        // Errors thrown inside the read callback are wrapped too, which includes those from the
        // record Decode methods.
        try { return read(RecordEncoding.NewReader(body)); }
        catch (Exception ex) when (ex is CborContentException or OverflowException or InvalidOperationException or ArgumentException)
        { throw new FormatException("Malformed client message.", ex); }
    }

    public sealed record Register(UserRecord User, DeviceList Devices);

    public sealed record Lookup(UserId User);

    public sealed record LookupResult(UserRecord? User, DeviceList? Devices);

    public sealed record Response(ClientStatus Status, string Message);
}
