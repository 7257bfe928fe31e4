using Jaw.Core.Identity;

namespace Jaw.Core.Forwarding;

/// <summary>
/// Building a forwarded request.
///
/// Each attempt builds every layer for one bucket and keeps the result only if the padded outer
/// layer stays in that bucket; otherwise the next, larger bucket is tried.
/// </summary>
public static class ForwardPath
{
    /// <summary>
    /// How long a forwarded layer stays valid.
    /// </summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(2);

    /// <summary>
    /// The two forwarders a direct request passes through, ending at the second.
    /// </summary>
    public static byte[] TwoHops(ForwarderKeys f1, NodeId f2Node, ForwarderKeys f2,
                                 ForwardOperation operation, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(f1);
        ArgumentNullException.ThrowIfNull(f2);
        ArgumentNullException.ThrowIfNull(operation);

        // The smallest bucket is tried first, so a request grows only when its layers fail to fit,
        // and the last bucket failing throws.
        for (var bucket = 0; bucket < ForwardPadding.Buckets.Length; bucket++)
        {
            // Each hop wraps the inner layer in another one, so the outer size is checked
            // against the bucket below.
            var inner = ForwardLayer.Create(now, Lifetime, null, operation.Encode(), bucket).Seal(f2);
            // The outer layer names f2 as the next hop and wraps the already sealed inner layer.
            var outer = ForwardLayer.Create(now, Lifetime, new ForwardNext(f2Node, f2), inner, bucket)
                .Seal(f1);
            // The outer size is checked after padding, because the sealing overhead can push it
            // into a larger bucket than the one being tried.
            if (ForwardPadding.Pad(outer, bucket).Length == ForwardPadding.Buckets[bucket])
                return outer;
        }
        throw new ArgumentException("Too big to forward.", nameof(operation));
    }

    /// <summary>
    /// A request routed across a path of forwarders and exited by its final hop.
    /// </summary>
    /// <remarks>
    /// <paramref name="hops"/> is ordered as sent: every intermediate hop carries its next peer,
    /// and the final hop is where <paramref name="operation"/> is executed.
    /// </remarks>
    public static byte[] Hops(IReadOnlyList<ForwardNext> hops, ForwardOperation operation,
                              DateTimeOffset now, bool delay = false)
    {
        ArgumentNullException.ThrowIfNull(hops);
        ArgumentNullException.ThrowIfNull(operation);
        if (hops.Count == 0)
            throw new ArgumentException("A path needs at least one forwarder.", nameof(hops));

        for (var bucket = 0; bucket < ForwardPadding.Buckets.Length; bucket++)
        {
            var next = ForwardLayer.Create(now, Lifetime, null, operation.Encode(), bucket, delay)
                                   .Seal(hops[^1].Keys);
            // Layers are built from the exit outward: each layer is sealed to hop i and names hop
            // i+1, and with a single hop the loop does not run.
            for (var i = hops.Count - 2; i >= 0; i--)
                next = ForwardLayer.Create(now, Lifetime, hops[i + 1], next, bucket, delay).Seal(hops[i].Keys);
            if (ForwardPadding.Pad(next, bucket).Length == ForwardPadding.Buckets[bucket])
                return next;
        }
        throw new ArgumentException("Too big to forward.", nameof(operation));
    }

    /// <summary>
    /// Which bucket a sealed forwarded request occupies.
    /// </summary>
    public static int BucketOf(byte[] sealedRequest) =>
        Array.IndexOf(ForwardPadding.Buckets, ForwardPadding.Pad(sealedRequest).Length);
}
