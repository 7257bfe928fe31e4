namespace Jaw.Core.Protocol;

using System.Formats.Cbor;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Objects;
using Jaw.Core.Records;
using Jaw.Core.Voice;

/// <summary>Voice wire messages and their CBOR bodies.</summary>
public static class VoiceMessages
{
    public const int MaxSdpLength = 16 * 1024;
    /// <summary>
    /// A proposal and its agreement both carry this 8-byte value, so an answer can be matched to
    /// its proposal.
    /// </summary>
    public const int CorrelationLength = 8; // the envelope's message id (Doc 00 §13.4)
    public const int MaxReasonLength = 200;

    /// <summary>1:1 call start: the caller names the callee (§9).</summary>
    public sealed record Start(UserId Callee);

    /// <summary>1:1 call accept: the session minted by the agreement rendezvous.</summary>
    public sealed record Started(VoiceSession Session, VoiceTicket Ticket);

    public static byte[] Encode(Start m)
    {
        ArgumentNullException.ThrowIfNull(m);
        return Write(w =>
        {
            w.WriteStartArray(1);
            w.WriteByteString(m.Callee.Key.Bytes);
            w.WriteEndArray();
        });
    }

    public static Start DecodeStart(byte[] body) => Read(body, r =>
    {
        r.ReadStartArray();
        // Whatever UserId and PublicKey throw on bad key bytes is turned into FormatException by
        // Read, if it is one of the filtered exception types.
        var value = new Start(new UserId(new PublicKey(r.ReadByteString())));
        r.ReadEndArray();
        return value;
    });

    public static byte[] Encode(Started m)
    {
        ArgumentNullException.ThrowIfNull(m);
        return Write(w =>
        {
            w.WriteStartArray(2);
            w.WriteByteString(m.Session.Encode());
            w.WriteByteString(m.Ticket.Encode());
            w.WriteEndArray();
        });
    }

    public static Started DecodeStarted(byte[] body) => Read(body, r =>
    {
        // Session and ticket are decoded in the same order Encode writes them.
        r.ReadStartArray();
        var value = new Started(
            VoiceSession.Decode(r.ReadByteString()),
            VoiceTicket.Decode(r.ReadByteString()));
        r.ReadEndArray();
        return value;
    });

    public static byte[] Encode(Join m)
    {
        ArgumentNullException.ThrowIfNull(m);
        return Write(w =>
        {
            w.WriteStartArray(3);
            w.WriteByteString(m.Session);
            w.WriteByteString(m.Ticket.Encode());
            w.WriteTextString(m.OfferSdp);
            w.WriteEndArray();
        });
    }

    public static Join DecodeJoin(byte[] body) => Read(body, r =>
    {
        r.ReadStartArray();
        var value = new Join(
            r.ReadByteString(), VoiceTicket.Decode(r.ReadByteString()), r.ReadTextString());
        r.ReadEndArray();
        // The session id must be exactly 16 bytes. The offer may be up to MaxSdpLength chars
        // (16,384).
        if (value.OfferSdp.Length > MaxSdpLength || value.Session.Length != VoiceSession.IdLength)
        {
            throw new FormatException("Bad join request.");
        }

        return value;
    });

    public static byte[] Encode(Propose m)
    {
        ArgumentNullException.ThrowIfNull(m);
        return Write(w =>
        {
            w.WriteStartArray(5);
            w.WriteByteString(m.Correlation);
            // A null session goes on the wire as an empty byte string. The decoder maps an empty
            // string back to null, so the array keeps five fields either way.
            w.WriteByteString(m.Session?.Encode() ?? Array.Empty<byte>());
            w.WriteByteString(m.Caller.Key.Bytes);
            w.WriteByteString(m.Callee.Key.Bytes);
            w.WriteBoolean(m.HostWanted);
            w.WriteEndArray();
        });
    }

    public static Propose DecodePropose(byte[] body) => Read(body, r =>
    {
        r.ReadStartArray();
        var correlation = r.ReadByteString();
        var session = r.ReadByteString();
        var value = new Propose(
            correlation,
            session.Length == 0 ? null : VoiceSession.Decode(session),
            new UserId(new PublicKey(r.ReadByteString())),
            new UserId(new PublicKey(r.ReadByteString())),
            r.ReadBoolean());
        r.ReadEndArray();
        // The correlation must be exactly CorrelationLength (8) bytes.
        if (correlation.Length != CorrelationLength || session.Length > 512)
        {
            throw new FormatException("Bad proposal.");
        }

        return value;
    });

    public static byte[] Encode(Agreed m)
    {
        ArgumentNullException.ThrowIfNull(m);
        return Write(w =>
        {
            w.WriteStartArray(4);
            w.WriteByteString(m.Correlation);
            w.WriteBoolean(m.Ok);
            // The reason is cut to MaxReasonLength UTF-16 chars, so an encoded agreement never
            // trips the decoder's reason length check.
            w.WriteTextString(m.Reason.Length <= MaxReasonLength
                ? m.Reason
                : m.Reason.Substring(0, MaxReasonLength));
            w.WriteByteString(m.Session?.Encode() ?? Array.Empty<byte>());
            w.WriteEndArray();
        });
    }

    public static Agreed DecodeAgreed(byte[] body) => Read(body, r =>
    {
        r.ReadStartArray();
        var correlation = r.ReadByteString();
        var ok = r.ReadBoolean();
        var reason = r.ReadTextString();
        var session = r.ReadByteString();
        r.ReadEndArray();
        // All fields are read and the array is closed before the length checks run. A session body
        // of 0 to 512 bytes is accepted, and 0 means no session.
        if (correlation.Length != CorrelationLength || reason.Length > MaxReasonLength || session.Length > 512)
        {
            throw new FormatException("Bad agreement.");
        }

        return new Agreed(
            correlation, ok, reason, session.Length == 0 ? null : VoiceSession.Decode(session));
    });

    /// <summary>Joining a session: the device ticket, and the offer PRE-BUILT before the
    /// server shunts the socket (§9) so the transport is already connected to the media plane.</summary>
    public sealed record Join(byte[] Session, VoiceTicket Ticket, string OfferSdp);

    /// <summary>Call proposal from caller to callee, correlated by the envelope's message id;
    /// the session is optional.</summary>
    public sealed record Propose(
        byte[] Correlation, VoiceSession? Session, UserId Caller, UserId Callee, bool HostWanted);

    /// <summary>Callee answer. A grant carries the MINTED session.</summary>
    public sealed record Agreed(
        byte[] Correlation, bool Ok, string Reason, VoiceSession? Session);

    /// <summary>What a device hosts for its contacts (VOICE-HOSTING §6).</summary>
    public sealed record Settings(bool Enabled, bool HostForOthers, IReadOnlyList<string> Fixed);

    /// <summary>Ownership of "this device is the room's live voice host".</summary>
    public sealed record Claim(SealedObjectId Room, string Channel, VoiceSession Session);

    /// <summary>Giving up a claim at shutdown, so the server clears now instead of at expiry.</summary>
    public sealed record Release(SealedObjectId Room, string Channel, byte[] Session);

    /// <summary>A device joining a room's voice channel. <see cref="ExpiresAt"/> and
    /// <see cref="Proof"/> are optional trailing CBOR fields, encoded only when set, so an
    /// unproven join is the two-field form.</summary>
    public sealed record ChannelJoin(
        SealedObjectId Room, string Channel, long ExpiresAt = 0, byte[]? Proof = null)
    {
        /// <summary>True when the wire form carried the optional token.</summary>
        public bool HasProof => Proof is { Length: > 0 };
    }

    /// <summary>Domain-separated write-possession proof for a voice join.</summary>
    public const string JoinProofDomain = "jaw/voice-join/v1";

    public static readonly TimeSpan MaxJoinProofLifetime = TimeSpan.FromMinutes(5);

    /// <summary>Build possession evidence bound to the room, channel, user, device, and
    /// expiry — never an offline-reusable channel advertisement.</summary>
    public static ChannelJoin ProvenJoin(
        SealedObjectId room, string channel, UserId user, PublicKey device,
        SigningKeyPair writeKey, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(writeKey);
        // The expiry is in Unix milliseconds, which is the unit IsProven compares against. For now
        // = 1,000,000 ms, expiresAt = 1,300,000.
        var expiresAt = (now + MaxJoinProofLifetime).ToUnixTimeMilliseconds();
        return new ChannelJoin(
            room, channel, expiresAt,
            writeKey.Sign(JoinProofInput(room, channel, user, device, expiresAt)));
    }

    /// <summary>Verify a channel join's token against the caller-supplied write key:
    /// unexpired (bounded lifetime) AND signed by that key over the exact tuple. An unproven
    /// join, an expired token, or a bad signature all fail.</summary>
    public static bool IsProven(
        ChannelJoin join, UserId user, PublicKey device, PublicKey writeKey, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(join);
        var millis = now.ToUnixTimeMilliseconds();
        // The expiry must be in the future but no further ahead than the lifetime plus one minute.
        // At now = 1,000,000 ms, ExpiresAt is accepted from 1,000,001 up to 1,360,000 (300,000 +
        // 60,000), so a token minted with a far-off expiry is refused.
        return join.HasProof
            && join.ExpiresAt > millis
            && join.ExpiresAt <= millis + (long)MaxJoinProofLifetime.TotalMilliseconds + 60_000
            && SigningKeyPair.Verify(
                writeKey,
                JoinProofInput(join.Room, join.Channel, user, device, join.ExpiresAt),
                join.Proof);
    }

    private static byte[] JoinProofInput(
        SealedObjectId room, string channel, UserId user, PublicKey device, long expiresAt) =>
        RecordEncoding.SigningInput(JoinProofDomain, Write(w =>
        {
            w.WriteStartArray(5);
            w.WriteByteString(room.Bytes);
            w.WriteTextString(channel);
            w.WriteByteString(user.Key.Bytes);
            w.WriteByteString(device.Bytes);
            w.WriteInt64(expiresAt);
            w.WriteEndArray();
        }));

    public sealed record RosterEntry(UserId User, PublicKey Device);

    /// <summary>The live voice host and its participants for one channel. The roster is
    /// not a key signature; it is advertised by that host for its own live media plane.</summary>
    public sealed record Roster(byte[] Session, IReadOnlyList<RosterEntry> Entries);

    /// <summary>Cap on a channel roster: decoding allocates the client-declared count up
    /// front, so an absurd peer count must not become an absurd allocation. Overflow is an
    /// error: a silent clamp would be a roster a host advertises and viewers cannot match.</summary>
    public const int MaxRoster = 64;

    public static byte[] Encode(ChannelJoin m)
    {
        ArgumentNullException.ThrowIfNull(m);
        return Write(w =>
        {
            // HasProof is false for a null or empty Proof, so such a join always encodes as the
            // two-field form. ExpiresAt is then dropped even if it was set.
            w.WriteStartArray(m.HasProof ? 4 : 2);
            w.WriteByteString(m.Room.Bytes);
            w.WriteTextString(m.Channel);
            if (m.HasProof)
            {
                w.WriteInt64(m.ExpiresAt);
                w.WriteByteString(m.Proof);
            }

            w.WriteEndArray();
        });
    }

    /// <summary>Accepts both shapes: the two-field pre-proof form, and the four-field form
    /// whose trailing token is verified by <see cref="IsProven"/>.</summary>
    public static ChannelJoin DecodeChannelJoin(byte[] body) => Read(body, r =>
    {
        var length = RecordEncoding.ReadArrayLength(r);
        // Only the two-field (unproven) and four-field (proven) shapes exist. Any other count is
        // rejected before any field is read.
        if (length is not 2 and not 4)
        {
            throw new FormatException("Bad voice channel join.");
        }

        var join = new ChannelJoin(
            new SealedObjectId(r.ReadByteString()), r.ReadTextString());
        if (length == 4)
        {
            // These trailing fields are read in the order Encode writes them: expiry, then token.
            join = join with { ExpiresAt = r.ReadInt64(), Proof = r.ReadByteString() };
            // The token must be exactly 64 bytes. Any other length is rejected at decode time
            // instead of later failing verification.
            if (join.Proof!.Length != SigningKeyPair.SignatureLength) // Ed25519
            {
                throw new FormatException("Bad join proof.");
            }
        }

        r.ReadEndArray();
        var channelChars = join.Channel.Length;
        // The channel id must be 1 to 16 UTF-16 chars. An empty or longer id is rejected. The same
        // rule is applied in DecodeClaim and DecodeRelease.
        if (channelChars is <= 0 or > 16)
        {
            throw new FormatException("Bad channel id.");
        }

        return join;
    });

    public static byte[] Encode(Claim m)
    {
        ArgumentNullException.ThrowIfNull(m);
        return Write(w =>
        {
            w.WriteStartArray(3);
            w.WriteByteString(m.Room.Bytes);
            w.WriteTextString(m.Channel);
            w.WriteByteString(m.Session.Encode());
            w.WriteEndArray();
        });
    }

    public static Claim DecodeClaim(byte[] body) => Read(body, r =>
    {
        r.ReadStartArray();
        var room = new SealedObjectId(r.ReadByteString());
        var channel = r.ReadTextString();
        var session = r.ReadByteString();
        r.ReadEndArray();
        var channelChars = channel.Length;
        // The session body is limited to 512 bytes. It is still decoded by VoiceSession.Decode
        // after this check.
        if (channelChars is <= 0 or > 16 || session.Length > 512)
        {
            throw new FormatException("Bad claim.");
        }

        return new Claim(room, channel, VoiceSession.Decode(session));
    });

    public static byte[] Encode(Release m)
    {
        ArgumentNullException.ThrowIfNull(m);
        return Write(w =>
        {
            w.WriteStartArray(3);
            w.WriteByteString(m.Room.Bytes);
            w.WriteTextString(m.Channel);
            w.WriteByteString(m.Session);
            w.WriteEndArray();
        });
    }

    public static Release DecodeRelease(byte[] body) => Read(body, r =>
    {
        r.ReadStartArray();
        var value = new Release(
            new SealedObjectId(r.ReadByteString()), r.ReadTextString(), r.ReadByteString());
        r.ReadEndArray();
        var channelChars = value.Channel.Length;
        // A release carries the raw 16-byte session id, not an encoded VoiceSession as a claim
        // does.
        if (channelChars is <= 0 or > 16 || value.Session.Length != VoiceSession.IdLength)
        {
            throw new FormatException("Bad release.");
        }

        return value;
    });

    public static byte[] Encode(Settings m)
    {
        ArgumentNullException.ThrowIfNull(m);
        return Write(w =>
        {
            w.WriteStartArray(3);
            w.WriteBoolean(m.Enabled);
            w.WriteBoolean(m.HostForOthers);
            w.WriteStartArray(m.Fixed.Count);
            foreach (var name in m.Fixed)
            {
                w.WriteTextString(name);
            }

            // The first close ends the names list and the second ends the outer three-field array.
            w.WriteEndArray();
            w.WriteEndArray();
        });
    }

    public static Settings DecodeSettings(byte[] body) => Read(body, r =>
    {
        r.ReadStartArray();
        var enabled = r.ReadBoolean();
        var hostForOthers = r.ReadBoolean();
        var count = RecordEncoding.ReadArrayLength(r);
        // At most 8 fixed names are accepted. The count is checked before the array is allocated.
        if (count > 8)
        {
            throw new FormatException("Too many names.");
        }

        var names = new string[count];
        for (var i = 0; i < count; i++)
        {
            names[i] = r.ReadTextString();
        }

        r.ReadEndArray();
        r.ReadEndArray();
        return new Settings(enabled, hostForOthers, names);
    });

    public static byte[] Encode(Roster m)
    {
        ArgumentNullException.ThrowIfNull(m);
        return Write(w =>
        {
            w.WriteStartArray(2);
            w.WriteByteString(m.Session);
            w.WriteStartArray(m.Entries.Count);
            foreach (var entry in m.Entries)
            {
                w.WriteStartArray(2);
                w.WriteByteString(entry.User.Key.Bytes);
                w.WriteByteString(entry.Device.Bytes);
                w.WriteEndArray();
            }

            w.WriteEndArray();
            w.WriteEndArray();
        });
    }

    /// <summary>A declared participant count past MaxRoster is rejected before any
    /// allocation.</summary>
    public static Roster DecodeRoster(byte[] body) => Read(body, r =>
    {
        r.ReadStartArray();
        var session = r.ReadByteString();

        var declared = RecordEncoding.ReadArrayLength(r);
        // Both checks run before the entries array is sized from the declared count, so a large
        // count never allocates.
        if (session.Length != VoiceSession.IdLength || declared > VoiceMessages.MaxRoster)
        {
            throw new FormatException("Bad roster.");
        }

        var entries = new RosterEntry[declared];
        // Each entry is a two-item array of user key and device key, in the order Encode writes
        // them.
        for (var i = 0; i < declared; i++)
        {
            r.ReadStartArray();
            entries[i] = new RosterEntry(
                new UserId(new PublicKey(r.ReadByteString())),
                new PublicKey(r.ReadByteString()));
            r.ReadEndArray();
        }

        // The first close ends the entry list and the second ends the outer two-field array.
        r.ReadEndArray();
        r.ReadEndArray();
        return new Roster(session, entries);
    });

    /// <summary>A session id as a wire body (16 bytes; decode enforces it).</summary>
    public static byte[] EncodeSessionId(byte[] session)
    {
        ArgumentNullException.ThrowIfNull(session);
        // Encoding does not check the length. Only DecodeSessionId enforces the 16 bytes.
        return Write(w => w.WriteByteString(session));
    }

    public static byte[] DecodeSessionId(byte[] body) => Read(body, r =>
    {
        // The body is a bare byte string with no surrounding array.
        var session = r.ReadByteString();
        if (session.Length != VoiceSession.IdLength)
        {
            throw new FormatException("Bad session id.");
        }

        return session;
    });

    // Body codecs: every read failure is a bounded "malformed", never an escaped throw.
    private static byte[] Write(Action<CborWriter> write)
    {
        var w = RecordEncoding.NewWriter();
        write(w);
        return w.Encode();
    }

    /// <summary>
    /// CBOR, overflow, state and argument errors from any decoder become one FormatException with
    /// the cause attached. A FormatException thrown by the decoder itself is outside the filter and
    /// passes through unchanged.
    /// </summary>
    private static T Read<T>(byte[] body, Func<CborReader, T> read)
    {
        try
        {
            return read(RecordEncoding.NewReader(body));
        }
        catch (Exception ex) when (ex is CborContentException
            or OverflowException or InvalidOperationException or ArgumentException)
        {
            throw new FormatException("Malformed voice message.", ex);
        }
    }
}
