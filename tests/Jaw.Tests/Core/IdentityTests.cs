/*
 * Checks recovery phrases, signed node records and frame encoding each round-trip and refuse
 * changed or extra input.
 */
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Protocol;
using Jaw.Core.Records;

namespace Jaw.Tests.Core;

public class IdentityTests
{
    [Theory]
    [InlineData(16)]
    [InlineData(32)]
    public void RecoveryPhraseRoundTripsAndRefusesAChangedWord(int length)
    {
        // Fixed entropy bytes i * 37 wrapped to a byte, e.g. 7 * 37 = 259 becomes 3.
        var entropy = Enumerable.Range(1, length).Select(i => (byte)(i * 37)).ToArray();
        var words = RecoveryPhrase.Encode(entropy).ToArray();
        // Three words per 32 bits of entropy: 16 bytes give 12 words, 32 bytes give 24.
        Assert.Equal(length * 8 / 32 * 3, words.Length);
        // The phrase is upper-cased first, so decoding must ignore case.
        Assert.True(RecoveryPhrase.TryDecode(string.Join(' ', words).ToUpperInvariant(), out var back));
        Assert.Equal(entropy, back);

        // Swaps the fourth word for a different valid word, so the decode must refuse it.
        words[3] = words[3] == "abandon" ? "ability" : "abandon";
        Assert.False(RecoveryPhrase.TryDecode(string.Join(' ', words), out _));
        // Eleven good words followed by one that is not a word are refused.
        Assert.False(RecoveryPhrase.TryDecode(string.Join(' ', words[..11]) + " notaword", out _));
    }

    [Fact]
    public void SignedRecordVerifiesAndATamperedOneDoesNot()
    {
        var record = NodeRecord.Create(SigningKeyPair.Generate(), ["wss://127.0.0.1:1"], 3, DateTimeOffset.UtcNow);
        var decoded = NodeRecord.Decode(record.Encode());
        Assert.True(decoded.VerifySignature());
        // Changing the sequence or the node id after signing must break verification.
        Assert.False((decoded with { Sequence = 4 }).VerifySignature());
        Assert.False((decoded with { Id = new NodeId(SigningKeyPair.Generate().PublicKey) }).VerifySignature());
    }

    [Fact]
    public void FrameRoundTripsAndRefusesTrailingBytes()
    {
        var frame = new Frame(FrameType.ClientHello, 7, [1, 2, 3]);
        var back = Frame.Decode(frame.Encode());
        Assert.Equal((frame.Type, frame.RequestId), (back.Type, back.RequestId));
        Assert.Equal(frame.Body, back.Body);
        // A single extra byte after a valid frame must be refused.
        Assert.Throws<FormatException>(() => Frame.Decode(frame.Encode().Append((byte)0).ToArray()));
    }
}
