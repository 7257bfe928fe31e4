using Jaw.Core.Objects;

namespace Jaw.Server.Objects {
    /// <summary>The result of accepting one entry or one pickup, and the object named in it.</summary>
    public sealed record TemporaryOutcome<T>(TemporaryResult Result, T? Value, string? Problem = null) where T : class;
}
