using System.Security.Cryptography;

namespace Jaw.Core.Storage;

/// <summary>
/// The chunk-level Merkle tree — the RFC 6962 §2.1 construction: SHA-256 for
/// leaf and node hashes, a 0x00 leaf prefix and 0x01 node prefix for domain
/// separation, and a largest-power-of-two split at interior nodes, leaves
/// ordered by offset.
///
/// <para>The signed manifest entry carries the root over a chunk's 1 KiB
/// leaves; inclusion proofs let a receiver verify a single leaf without
/// the whole chunk.</para>
/// </summary>
public static class MerkleTree
{
    /// <summary>The hash length in bytes (SHA-256).</summary>
    public const int HashLength = 32;

    /// <summary>The chunk-leaf size in bytes (1 KiB).</summary>
    public const int ChunkLeafSize = 1024;

    /// <summary>RFC 6962 Merkle Tree Hash base case: <c>SHA-256(0x00 || leaf)</c>.</summary>
    /// <param name="leaf">The raw leaf bytes.</param>
    /// <returns>The leaf hash.</returns>
    public static byte[] LeafHash(ReadOnlySpan<byte> leaf)
    {
        var prefixed = new byte[1 + leaf.Length];
        prefixed[0] = 0x00;
        leaf.CopyTo(prefixed.AsSpan(1));
        return SHA256.HashData(prefixed);
    }

    /// <summary>
    /// The RFC 6962 §2.1 Merkle Tree Hash of a leaf list: empty → the empty
    /// string's SHA-256; one leaf → its leaf hash; otherwise the node over the
    /// largest-power-of-two split.
    /// </summary>
    /// <param name="leaves">The ordered leaf preimages.</param>
    /// <returns>The 32-byte root.</returns>
    public static byte[] Root(IReadOnlyList<byte[]> leaves)
    {
        ArgumentNullException.ThrowIfNull(leaves);
        // An empty list gives SHA-256 of zero bytes, so a zero-length chunk still has a 32-byte
        // root and Mth never sees count 0.
        return leaves.Count == 0 ? SHA256.HashData([]) : Mth(leaves, 0, leaves.Count);
    }

    /// <summary>
    /// The RFC 6962 §2.1 inclusion-proof path for the leaf at
    /// <paramref name="index"/>. The verifier needs only the leaf, its index,
    /// the tree size, and the root.
    /// </summary>
    /// <param name="leaves">The complete ordered leaf list.</param>
    /// <param name="index">The leaf's 0-based index.</param>
    /// <returns>The proof path, the leaf-level sibling first.</returns>
    public static IReadOnlyList<byte[]> InclusionProof(IReadOnlyList<byte[]> leaves, int index)
    {
        ArgumentNullException.ThrowIfNull(leaves);
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        // Path needs a nonempty list; an index past the end would recurse into a subtree that
        // holds no such leaf.
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, leaves.Count);
        var path = new List<byte[]>();
        Path(leaves, index, 0, leaves.Count, path);
        return path;
    }

    /// <summary>
    /// Verifies an inclusion proof in the shape of RFC 6962's inclusion check.
    /// </summary>
    /// <param name="root">The expected 32-byte root.</param>
    /// <param name="index">The leaf's 0-based index.</param>
    /// <param name="treeSize">The leaf count.</param>
    /// <param name="leaf">The raw leaf bytes.</param>
    /// <param name="proof">The path, the leaf-level sibling first.</param>
    /// <returns>True when the leaf is included in a tree with that root.</returns>
    public static bool VerifyInclusion(ReadOnlySpan<byte> root, long index, long treeSize, ReadOnlySpan<byte> leaf, IReadOnlyList<byte[]> proof)
    {
        ArgumentNullException.ThrowIfNull(proof);
        // A wrong-length root is rejected up front, so FixedTimeEquals at the end always compares
        // two 32-byte values.
        if (index < 0 || index >= treeSize || root.Length != HashLength)
        {
            return false;
        }
        var lastNode = index;
        var lastLeaf = treeSize - 1;
        var hash = LeafHash(leaf);
        foreach (var sibling in proof)
        {
            // A proof longer than the tree is deep runs lastLeaf down to 0 first, so extra
            // siblings are rejected.
            if (lastLeaf == 0 || sibling.Length != HashLength)
            {
                return false;
            }
            // The current node is a right child (odd), or the last node at this level, so the
            // sibling goes on the left.
            if ((lastNode & 1) == 1 || lastNode == lastLeaf)
            {
                hash = NodeHash(sibling, hash);
                // After a left-sibling merge on an even right-edge node, the levels where it has
                // no sibling are skipped, so the proof holds no hash for them.
                if ((lastNode & 1) == 0)
                {
                    // Right edge of the tree with an even node: no sibling at
                    // this level — climb to the level where this node is odd.
                    while ((lastNode & 1) == 0 && lastNode != 0)
                    {
                        lastNode >>= 1;
                        lastLeaf >>= 1;
                    }
                }
            }
            else
            {
                // The node is a left child with a right sibling present at this level.
                hash = NodeHash(hash, sibling);
            }
            lastNode >>= 1;
            lastLeaf >>= 1;
        }
        // lastLeaf must reach 0 so a proof too short for the tree height fails even when the hash
        // happens to match the root.
        return lastLeaf == 0 && CryptographicOperations.FixedTimeEquals(hash, root);
    }

    /// <summary>The ordered 1 KiB leaves of a chunk's ciphertext.</summary>
    /// <param name="data">The chunk ciphertext.</param>
    /// <returns>The leaf preimages, the last possibly short.</returns>
    public static IReadOnlyList<byte[]> ChunkLeaves(ReadOnlySpan<byte> data)
    {
        // Capacity is the ceiling of length over 1 KiB; for example, 2500 bytes gives 3 leaves of
        // 1024, 1024 and 452 bytes.
        var leaves = new List<byte[]>((data.Length + ChunkLeafSize - 1) / ChunkLeafSize);
        for (var i = 0; i < data.Length; i += ChunkLeafSize)
        {
            // Each leaf is copied out of the span so the list holds data independent of the
            // caller's buffer.
            leaves.Add(data.Slice(i, Math.Min(ChunkLeafSize, data.Length - i)).ToArray());
        }
        return leaves;
    }

    private static byte[] NodeHash(ReadOnlySpan<byte> left, ReadOnlySpan<byte> right)
    {
        // The 0x01 prefix keeps node preimages apart from leaf preimages, which use 0x00, so a
        // node cannot be passed off as a leaf.
        var prefixed = new byte[1 + (left.Length + right.Length)];
        prefixed[0] = 0x01;
        left.CopyTo(prefixed.AsSpan(1));
        right.CopyTo(prefixed.AsSpan(1 + left.Length));
        return SHA256.HashData(prefixed);
    }

    private static byte[] Mth(IReadOnlyList<byte[]> leaves, int start, int count)
    {
        if (count == 1)
        {
            return LeafHash(leaves[start]);
        }
        // For 5 leaves k is 4: the left subtree holds 4 leaves and the right holds 1.
        var k = LargestPowerOfTwoBelow(count);
        return NodeHash(Mth(leaves, start, k), Mth(leaves, start + k, count - k));
    }

    private static void Path(IReadOnlyList<byte[]> leaves, int m, int start, int count, List<byte[]> path)
    {
        if (count == 1)
        {
            return;
        }
        var k = LargestPowerOfTwoBelow(count);
        if (m < k)
        {
            Path(leaves, m, start, k, path);
            // Siblings are appended after the recursion returns, so the deepest sibling comes
            // first, as VerifyInclusion expects.
            path.Add(Mth(leaves, start + k, count - k));
        }
        else
        {
            Path(leaves, m - k, start + k, count - k, path);
            path.Add(Mth(leaves, start, k));
        }
    }

    private static int LargestPowerOfTwoBelow(int n)
    {
        // The largest k = 2^j < n (n >= 2), the RFC 6962 split point.
        var k = 1;
        // The loop keeps k strictly below n; for n = 8 it stops at 4, not 8, so both halves are
        // nonempty.
        while (k << 1 < n)
        {
            k <<= 1;
        }
        return k;
    }
}
