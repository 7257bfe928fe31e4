/*
 * Three button styles, numbered from zero, so an unset value is Normal.
 */
namespace Jaw.Core.NodeApps;

public enum ButtonStyle
{
    Normal,
    Primary,
    Danger
}
