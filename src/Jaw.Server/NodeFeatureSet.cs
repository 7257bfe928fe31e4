namespace Jaw.Server;

/// <summary>The feature tokens this node offers peers.</summary>
/// <remarks>
/// The tokens are obtained from the supplied source each time <see cref="Offered"/> is read.
/// </remarks>
public sealed class NodeFeatureSet
{
    /// <summary>
    /// Invoked on every read of Offered, so a source that changes its answer changes what peers are
    /// offered.
    /// </summary>
    private readonly Func<IReadOnlyList<string>> offered;

    /// <param name="offered">Supplies the tokens offered to every peer.</param>
    public NodeFeatureSet(Func<IReadOnlyList<string>> offered) =>
        this.offered = offered;

    /// <param name="offered">The tokens offered to every peer.</param>
    public NodeFeatureSet(IReadOnlyList<string> offered)
        : this(() => offered)
    {
    }

    /// <summary>The tokens currently offered.</summary>
    public IReadOnlyList<string> Offered => offered();
}
