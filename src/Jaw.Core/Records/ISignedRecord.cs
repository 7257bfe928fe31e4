namespace Jaw.Core.Records;

// A record signed by its owner, ordered by sequence.
public interface ISignedRecord<out TId>
{
    /// <summary>
    /// Sequence orders versions of the same id; IssuedAt is a separate signed timestamp.
    /// </summary>
    TId Id { get; }
    ulong Sequence { get; }
    long IssuedAt { get; }
    bool VerifySignature();
}
