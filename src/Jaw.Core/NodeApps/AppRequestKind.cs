namespace Jaw.Core.NodeApps;

// What an app request asks the app to do.
public enum AppRequestKind
{
    /// <summary>
    /// Numbered by declaration order; insert new kinds only at the end.
    /// </summary>
    Open,      // the member opened the app's surface
    Act,       // the member pressed a button or picked a select option
    Continue   // the member decided on a notice offer
}
