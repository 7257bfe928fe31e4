// PLACEHOLDER (not for commit to main): replaced by the real decoders.
using Jaw.Core.Crypto;
namespace Jaw.Core.Rooms
{
    partial record RoomListing { public static RoomListing Decode(ReadOnlyMemory<byte> data) => throw new NotImplementedException(); }
    partial record RoomKeyGrant { static RoomKeyGrant Decode(ReadOnlyMemory<byte> data) => throw new NotImplementedException(); }
    partial record RoomStateBundle { static RoomStateBundle Decode(ReadOnlyMemory<byte> data) => throw new NotImplementedException(); }
    partial record RoomHistoryRequest { public static bool TryDecodeSigned(byte[] signedObject, PublicKey ownDeviceKey, out RoomHistoryRequest? request) => throw new NotImplementedException(); }
}
