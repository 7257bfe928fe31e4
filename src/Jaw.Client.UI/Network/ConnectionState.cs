/*
 * Declares network-side contracts. They cover connection states, a cancellable source for the
 * bootstrap list, per-account raw byte stores for known nodes and for the user's device list, and
 * a scale for node standing.
 */
using System.Threading;
using System.Threading.Tasks;
using Jaw.Core.Identity;
using Jaw.Core.Records;
namespace Jaw.Client.UI.Network;
/// <summary>
/// Only Disconnected has an explicit value; the rest count up from it, so Failed is 4.
/// </summary>
public enum ConnectionState { Disconnected = 0, Connecting, Connected, Registered, Failed }
/// <summary>入り先の一覧の取り寄せ。</summary>
public interface IBootstrapSource
{
    Task<BootstrapList> LoadAsync(CancellationToken cancellationToken);
}
/// <summary>知っている席の置き場。</summary>
public interface IKnownNodeStore
{
    ValueTask<byte[]?> LoadAsync(UserId account);
    ValueTask SaveAsync(UserId account, byte[] data);
}
/// <summary>
/// わたしの端末の名簿の置き場。
/// </summary>
public interface IDeviceListStore
{
    ValueTask<byte[]?> LoadAsync(UserId account);
    ValueTask SaveAsync(UserId account, byte[] data);
}
/// <summary>
/// 席の格。
/// </summary>
public enum NodeStanding
{
    New = 0,
    Established = 1,
    WellEstablished = 2,
}
