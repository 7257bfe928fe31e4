using System.Buffers.Binary;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using Jaw.Core.Crypto;

namespace Jaw.Core.Naming;

/// <summary>
/// The work that binds a handle to the key that claims it: find a nonce under which Argon2id(claim fields || nonce)
/// starts with <c>difficulty</c> zero bits. Argon2id rather than a cheaper hash because the work is also a memory bill:
/// a party who bound a handle recently must respend to transfer it, and that cost has to punish whoever moves.
/// </summary>
/// <remarks>
/// Work is not decay: the counter buys contention cost, not holding cost.
/// The expected cost is about 2^difficulty hashes; anyone holding the claim checks it in one evaluation.
/// </remarks>
public static class HandleProofOfWork
{
    /// <summary>Signature domain for handle proof-of-work.</summary>
    public const string Domain = "jaw/handle-pow/v1";

    /// <summary>The highest difficulty accepted: a claimant may not pick above it.</summary>
    public const int MaxDifficulty = 32;

    /// <summary>
    /// The salt is fixed and derived from the domain, so every node computes the same hash for the
    /// same input and nonce.
    /// </summary>
    private static readonly byte[] Salt = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Domain)).AsSpan(0, 16).ToArray();

    /// <summary>The Argon2id cost of one try.</summary>
    public static VaultParameters Parameters { get; } = new(256, 1, 1);

    /// <summary>Checks an already-solved nonce: one evaluation, no search. A difficulty outside the accepted range is not a guarantee at all.</summary>
    public static bool Verify(byte[] input, ulong nonce, int difficulty)
    {
        ArgumentNullException.ThrowIfNull(input);
        // An out-of-range difficulty is rejected outright, even when the hash would have met it.
        if (difficulty is < 0 or > MaxDifficulty) return false;
        // Difficulty 0 accepts any nonce with no hash at all.
        return difficulty == 0 || LeadingZeroBits(Hash(input, nonce)) >= difficulty;
    }

    /// <summary>Finds a valid nonce. Callers that must not block run it off their thread; expect this to saturate a core.</summary>
    /// <remarks>
    /// Cancellable and heartbeating: the work runs on whatever thread calls it, and a browser has none, so a cooperative
    /// <paramref name="yieldAsync"/> hands the thread back between tries. <paramref name="progress"/> is handed the tries
    /// run so far.
    /// </remarks>
    public static async Task<ulong> SolveAsync(byte[] input, int difficulty, Func<Task> yieldAsync = null, Action<long> progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentOutOfRangeException.ThrowIfNegative(difficulty);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(difficulty, MaxDifficulty);
        if (difficulty == 0) return 0;

        // A random start keeps solvers from repeating one another's tries; the nonce may wrap past
        // the maximum ulong value, which is harmless.
        var nonce = BinaryPrimitives.ReadUInt64BigEndian(RandomNumberGenerator.GetBytes(8)); // random start: solvers do not line up on 0
        var tries = 1;

        while (true)
        {
            if (LeadingZeroBits(Hash(input, nonce)) >= difficulty) return nonce;

            // Cancellation, progress and yielding happen only every 8 tries, so a cancel can wait
            // up to 8 Argon2id evaluations.
            if (tries % 8 == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Invoke(tries);
                // Without a caller-supplied yield, Task.Yield is used so that a single-threaded
                // host still gets control back.
                await (yieldAsync?.Invoke() ?? YieldAsync()).ConfigureAwait(false);
            }

            tries++;
            nonce++;
        }
    }

    private static async Task YieldAsync() => await Task.Yield();

    /// <returns>Argon2id over the input followed by the big-endian nonce.</returns>
    private static byte[] Hash(byte[] input, ulong nonce)
    {
        var buf = new byte[input.Length + sizeof(ulong)];
        input.CopyTo(buf, 0);
        BinaryPrimitives.WriteUInt64BigEndian(buf.AsSpan(input.Length), nonce);
        // The output is MaxDifficulty (32) bytes, which is 256 bits, so any accepted difficulty
        // fits within it.
        return KeyVault.Argon2id(buf, Salt, Parameters, MaxDifficulty, null, null);
    }

    /// <remarks>
    /// Accumulates across whole zero bytes and counts the first nonzero one with
    /// <see cref="BitOperations.LeadingZeroCount(uint)"/>.
    /// </remarks>
    private static int LeadingZeroBits(byte[] hash)
    {
        var bits = 0;
        foreach (var b in hash)
        {
            // The byte is widened to uint, so LeadingZeroCount counts 24 extra bits. For example,
            // 0x10 gives 27, and 27 minus 24 is 3.
            if (b == 0) bits += 8;
            else return bits + BitOperations.LeadingZeroCount(b) - 24;
        }
        // This is reached only when the hash is all zero.
        return bits;
    }
}
