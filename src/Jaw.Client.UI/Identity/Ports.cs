/*
 * Declares the asynchronous ports the identity UI calls for platform work. They cover loading,
 * saving and deleting the vault bytes, asking to keep that storage, saving a backup as text,
 * scanning a QR link, and wiping the device.
 */
using System.Threading.Tasks;
namespace Jaw.Client.UI.Identity;
/// <summary>ボルトの置き場。</summary>
public interface IKeyStore
{
    /// <summary>
    /// The nullable result allows for no stored vault.
    /// </summary>
    ValueTask<byte[]?> LoadAsync();
    ValueTask SaveAsync(byte[] vault);
    ValueTask DeleteAsync();
    /// <summary>保存先を守る権利をもらう。</summary>
    ValueTask<bool> RequestPersistenceAsync();
}
/// <summary>バックアップの書き出し。</summary>
public interface IFileSaver
{
    ValueTask SaveTextAsync(string fileName, string text);
}
/// <summary>QR リンクの読み取り。</summary>
public interface IQrScanner
{
    ValueTask<bool> IsAvailableAsync();
    ValueTask<string?> ScanAsync();
}
/// <summary>パニック用の端末の消去。</summary>
public interface IDeviceWipe
{
    ValueTask WipeAsync();
}
