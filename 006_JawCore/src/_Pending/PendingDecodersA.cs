// PLACEHOLDER (not for commit to main): replaced by the real decoders.
namespace Jaw.Core.Messaging { partial record DirectMessage { public static DirectMessage Decode(ReadOnlyMemory<byte> data) => throw new NotImplementedException(); } }
namespace Jaw.Core.NodeApps { partial record AppRequest { public static AppRequest Decode(ReadOnlyMemory<byte> data) => throw new NotImplementedException(); } }
namespace Jaw.Core.Objects { partial record ObjectHeader { public static ObjectHeader Decode(ReadOnlyMemory<byte> data) => throw new NotImplementedException(); } }
namespace Jaw.Core.Bots { partial record BotProfile { public static BotProfile Decode(ReadOnlyMemory<byte> data) => throw new NotImplementedException(); } }
namespace Jaw.Core.Rooms { partial record SealedCopies { static SealedCopies Decode(ReadOnlyMemory<byte> data) => throw new NotImplementedException(); } }
