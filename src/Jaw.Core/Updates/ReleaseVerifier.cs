using Jaw.Core.Crypto;

namespace Jaw.Core.Updates;

/// <summary>
/// The update client's decision point: whether a bundle may be acted on at
/// all.
/// </summary>
/// <remarks>
/// <para>
/// The order of the checks is deliberate: a certificate issued under a root
/// this client does not already trust is rejected <em>before</em> anything
/// inside it is believed, and only then does the manifest get a look. The
/// manifest's authority is expressed <em>through</em> the certificate.
/// </para>
/// </remarks>
public static class ReleaseVerifier
{
    /// <summary>
    /// Decides whether <paramref name="bundle"/> may be applied.
    /// </summary>
    /// <param name="roots">The root keys this client trusts.</param>
    /// <param name="now">The current time.</param>
    /// <param name="product">The only product this client may install, or <see langword="null"/> for any.</param>
    /// <param name="newerThan">
    /// The release this client already has. A bundle is refused unless its
    /// manifest is <em>strictly</em> newer — this is what turns a replayed
    /// bundle into nothing.
    /// </param>
    /// <param name="revoked">Keys revoked <em>by this client</em>, which always win over the certificate.</param>
    /// <remarks>
    /// A certificate is issued <em>before</em> incidents are known, so its own
    /// <c>Revoked</c> field can only reflect what its signer knew about.
    /// Checking the client's local set as well is what lets a revocation
    /// learned by any other route stop builds signed with a stolen key.
    /// </remarks>
    public static ReleaseCheck Check(
        ReleaseBundle bundle,
        IReadOnlyCollection<PublicKey> roots,
        DateTimeOffset now,
        string? product = null,
        ulong newerThan = 0,
        IReadOnlyCollection<PublicKey>? revoked = null)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        ArgumentNullException.ThrowIfNull(roots);

        var certificate = bundle.Certificate;

        // 1. Is this certificate issued under a root this client trusts?
        if (!roots.Contains(certificate.Root))
        {
            // Checked first: nothing in a certificate from an unknown root is read before this,
            // not even its signature.
            return ReleaseCheck.UnknownRoot;
        }

        // 2. Its signature, that its validity window is not backwards, and
        //    that it does not revoke its own release key. Checked BEFORE its
        //    keys are trusted for anything.
        if (!certificate.VerifySignature()
            || certificate.ExpiresAt <= certificate.IssuedAt
            || certificate.Revoked.Contains(certificate.ReleaseKey))
        {
            // A certificate revoking its own release key is refused outright, so one signer cannot
            // both delegate to and disown the same key.
            return ReleaseCheck.BadCertificate;
        }

        // 3. Time. After the signature, so unsigned timestamps are never
        //    consulted; before the manifest, so a stale bundle never reaches
        //    the Files list.
        if (now.ToUnixTimeSeconds() >= certificate.ExpiresAt)
        {
            // The expiry is exclusive: at exactly ExpiresAt the certificate is already expired.
            return ReleaseCheck.CertificateExpired;
        }

        // A local revocation is checked after the certificate is known good, so a bad certificate
        // is always reported as such rather than as revoked.
        if (revoked is not null && revoked.Contains(certificate.ReleaseKey))
        {
            return ReleaseCheck.KeyRevoked;
        }

        var manifest = bundle.Manifest;

        // 4. The manifest must be signed by exactly the key the certificate
        //    delegates signing to.
        if (manifest.SigningKey != certificate.ReleaseKey
            || !manifest.IsWithinLimits
            || !manifest.VerifySignature())
        {
            // The key comparison comes before the signature check, so a manifest from any other
            // key is refused without doing cryptographic work.
            return ReleaseCheck.BadManifest;
        }

        // 5. What this client will accept.
        if (product is not null && manifest.Product != product)
        {
            return ReleaseCheck.WrongProduct;
        }

        // A strict comparison: with the default newerThan of 0, every valid manifest passes,
        // because IsWithinLimits already requires Release > 0.
        if (manifest.Release <= newerThan)
        {
            return ReleaseCheck.NotNewer;
        }

        // 6. Latest assertion, if one came with it. Absence is not an error —
        //    the manifest's own signature stands — but a PRESENT one that
        //    fails any of this means the channel failed to vouch for it: it
        //    must name this very release and must not have expired.
        var latest = bundle.Latest;
        if (latest is not null)
        {
            // A retracting statement with Release 0 never matches a manifest here, since a valid
            // manifest has Release > 0, so it always yields BadLatest.
            if (latest.SigningKey != certificate.ReleaseKey
                || latest.Product != manifest.Product
                || latest.Release != manifest.Release
                || latest.ExpiresAt <= latest.IssuedAt
                || !IsCurrent(latest, now))
            {
                return ReleaseCheck.BadLatest;
            }
        }

        return ReleaseCheck.Ok;
    }

    /// <summary>
    /// Whether a latest assertion has not yet expired at <paramref name="now"/>
    /// and carries a valid signature.
    /// </summary>
    /// <remarks>
    /// <see cref="ReleaseLatest.Release"/> is <c>0</c> when the channel has
    /// no current build — the publisher is retracting.
    /// </remarks>
    public static bool IsCurrent(ReleaseLatest latest, DateTimeOffset now)
    {
        // Expiry is compared first, so an expired statement skips the signature check; as in the
        // certificate check, the expiry moment itself counts as expired.
        return now.ToUnixTimeSeconds() < latest.ExpiresAt && latest.VerifySignature();
    }
}
