/*
 * Declares how the client updates itself. An updater gives a download stream per release file and
 * installs a whole bundle. A folder keeps received setup files, lists saved releases, and reopens,
 * deletes or shows them.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Jaw.Core.Updates;
namespace Jaw.Client.UI.Updates;
/// <summary>自分を新しくする手段。</summary>
public interface IAppUpdater
{
    string Product { get; }
    Stream CreateDownload(ReleaseBundle bundle, ReleaseFile file);
    Task<string> InstallAsync(ReleaseBundle bundle);
}
/// <summary>
/// 受け取ったセットアップファイルを置いておく場所。
/// </summary>
public interface ISetupFileFolder
{
    string Location { get; }
    string ShowLabel { get; }
    IReadOnlyList<SavedRelease> List();
    Stream CreateFile(ReleaseBundle bundle, ReleaseFile file);
    /// <summary>
    /// Takes only the bundle, so Finish and Discard act on a whole bundle while CreateFile acts per
    /// file.
    /// </summary>
    void Finish(ReleaseBundle bundle);
    void Discard(ReleaseBundle bundle);
    Stream OpenFile(SavedRelease release, ReleaseFile file);
    void Delete(SavedRelease release);
    Task<string> ShowAsync(SavedRelease release);
}
