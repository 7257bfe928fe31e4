namespace Jaw.Core.Records;

// The outcome of merging a record into a store.
public enum MergeResult
{
    /// <summary>
    /// Declaration order sets the values; append new outcomes at the end.
    /// </summary>
    Added,
    Updated,
    Stale,
    Invalid,
    Full,
    Expired,
    FromFuture,
    Refused
}
