namespace Jaw.Core.Updates;

// The outcome of verifying a release and checking whether it is newer than what we are running.
public enum ReleaseCheck
{
    /// <summary>
    /// No explicit numbers are given. Ok is 0, the default, so reordering the members changes every
    /// value.
    /// </summary>
    Ok,
    UnknownRoot,    // the intermediate is not signed by a root we ship
    BadCertificate,
    CertificateExpired,
    KeyRevoked,
    BadManifest,
    WrongProduct,
    NotNewer,
    BadLatest,
}
