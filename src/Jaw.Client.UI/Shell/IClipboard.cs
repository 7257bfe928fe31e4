/*
 * Declares small shell services for the UI: copying text, checking whether a rendered list is
 * scrolled to its oldest entry, and reading or setting notification permission.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
namespace Jaw.Client.UI.Shell;
public interface IClipboard
{
    System.Threading.Tasks.ValueTask CopyAsync(string text);
}
public interface IScrollWatcher
{
    ValueTask<bool> IsAtOldestAsync(ElementReference list);
}
/// <summary>通知の許可。</summary>
public interface INotificationSettings
{
    ValueTask<bool> IsAvailableAsync();
    ValueTask<bool> IsEnabledAsync();
    ValueTask<string> SetEnabledAsync(bool enabled);
}
