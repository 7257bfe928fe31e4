/*
 * Four text styles, numbered from zero, so an unset value reads as Plain.
 */
namespace Jaw.Core.NodeApps;

public enum TextStyle
{
    Plain,
    Bold,
    Italic,
    Code
}
