using System.Collections.Frozen;
using System.Net.Http;
using System.Text.Json;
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

/// <summary>
/// Serialized through the source-generated context with camel-case names, so properties appear as
/// id, mode, state and member; State keeps arbitrary JSON.
/// </summary>
internal sealed record SessionView(string Id, string Mode, System.Text.Json.JsonElement State, string? Member);

/// <summary>
/// Text store for apps; Read may return null, and Write with a null value deletes the key.
/// </summary>
public interface IAppStorage {
    string? Read(string key);
    bool Write(string key, string? value);
}
