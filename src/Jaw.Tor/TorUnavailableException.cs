namespace Jaw.Tor;

/// <summary>Tor cannot be used.</summary>
public sealed class TorUnavailableException : IOException
{
    /// <summary>
    /// Deriving from IOException lets callers that already handle I/O failures treat an unavailable
    /// tor the same way.
    /// </summary>
    public TorUnavailableException(string message) : base(message)
    {
    }
}
