using System.Collections.Frozen;
using System.Net.Http;
using System.Text.Json.Serialization;
using Jint;
using Acornima;
using Jint.Native;
using Jint.Native.Object;
using Jint.Native.Function;
using Jint.Native.Json;
using Jint.Native.RegExp;
using Jint.Native.Number;
using Jint.Runtime;
using Jint.Runtime.Interop;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using Acornima.Ast;
using System.IO.Compression;
using System.Net.Sockets;
namespace Jaw.NodeApps;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(SessionView))]
[JsonSerializable(typeof(HttpView))]
internal sealed partial class SessionJson : JsonSerializerContext;
