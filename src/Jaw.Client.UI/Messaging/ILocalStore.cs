/*
 * Declares a byte store addressed by string key for messaging data, and the states a load of older
 * history can report.
 */
using System.Threading.Tasks;
namespace Jaw.Client.UI.Messaging;
public interface ILocalStore
{
    ValueTask<byte[]?> LoadAsync(string key);
    ValueTask SaveAsync(string key, byte[] data);
    ValueTask DeleteAsync(string key);
}
public enum OlderHistoryStatus { Idle = 0, Loading = 1, Beginning = 2, Available = 3, Unreachable = 4 }
