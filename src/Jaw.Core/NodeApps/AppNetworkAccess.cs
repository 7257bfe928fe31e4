namespace Jaw.Core.NodeApps;

// A platform-node app's network setting.
public enum AppNetworkAccess
{
    /// <summary>
    /// None is the default value, and it stays distinct from an explicit Off.
    /// </summary>
    None,
    Off,
    On
}
