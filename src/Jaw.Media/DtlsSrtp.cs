/*
 * Runs the DTLS half of DTLS-SRTP on BouncyCastle. DtlsIdentity makes a P-256 key and a
 * self-signed certificate, and carries the certificate's SHA-256 fingerprint together with its
 * colon-hex text form. DtlsSrtpServer drives a DTLS 1.2 server handshake that requires use_srtp
 * and a client certificate whose fingerprint equals the expected bytes, and it sets KeyingMaterial
 * only once the handshake completes. DtlsSrtpKeys.Split turns that material into two SrtpContext
 * instances. QueuedDatagramTransport feeds the handshake with records another loop hands in
 * through Deliver, and it sends through a callback.
 */
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tls;
using Org.BouncyCastle.Tls.Crypto;
using Org.BouncyCastle.Tls.Crypto.Impl.BC;
using Org.BouncyCastle.X509;

namespace Jaw.Media;

// One self-signed certificate for the whole of RFC 8122: its SHA-256 fingerprint is what each
// end puts into its signalling, and it is what authenticates the handshake.
internal sealed class DtlsIdentity
{
    private DtlsIdentity(Certificate certificate, AsymmetricKeyParameter privateKey, byte[] fingerprint)
    {
        Certificate = certificate;
        PrivateKey = privateKey;
        Fingerprint = fingerprint;
    }

    public Certificate Certificate { get; }
    public AsymmetricKeyParameter PrivateKey { get; }
    public byte[] Fingerprint { get; }

    /// <summary>
    /// The fingerprint is SHA-256 over the DER encoding, the same computation
    /// NotifyClientCertificate applies to the peer's leaf certificate, so one end's Format output
    /// is what the other end's check compares against.
    /// </summary>
    public static DtlsIdentity Create(BcTlsCrypto crypto)
    {
        var random = new SecureRandom();
        var generator = new ECKeyPairGenerator();
        generator.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, random));
        var keys = generator.GenerateKeyPair();
        var subject = new X509Name("CN=jaw");
        // BigInteger(64, random) lies in [0, 2^64), so adding one keeps the serial positive and
        // never zero.
        var serial = new Org.BouncyCastle.Math.BigInteger(64, random).Add(Org.BouncyCastle.Math.BigInteger.One);
        var certificateGenerator = new X509V3CertificateGenerator();
        certificateGenerator.SetSerialNumber(serial);
        certificateGenerator.SetIssuerDN(subject);
        certificateGenerator.SetSubjectDN(subject);
        // The certificate is valid from one day before creation to thirty days after, so a peer
        // whose clock runs somewhat behind still accepts it.
        certificateGenerator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
        certificateGenerator.SetNotAfter(DateTime.UtcNow.AddDays(30));
        certificateGenerator.SetPublicKey(keys.Public);
        var encoded = certificateGenerator.Generate(new Asn1SignatureFactory("SHA256WITHECDSA", keys.Private, random)).GetEncoded();
        var certificate = new Certificate([new BcTlsCertificate(crypto, encoded)]);
        return new DtlsIdentity(certificate, keys.Private, SHA256.HashData(encoded));
    }

    // One form, used in signalling: upper-case hex pairs separated by colons.
    public static string Format(byte[] fingerprint) =>
        string.Join(':', fingerprint.Select(b => b.ToString("X2", CultureInfo.InvariantCulture)));

    /// <summary>
    /// Accepts exactly 32 colon-separated pairs of two hex digits and returns null for anything
    /// else, such as 31 parts or a part like "A". AllowHexSpecifier also accepts lower case, so
    /// both "AB" and "ab" parse, and Format's own output round-trips.
    /// </summary>
    public static byte[]? Parse(string text)
    {
        var parts = text.Split(':');
        if (parts.Length != 32)
        {
            return null;
        }
        var value = new byte[32];
        for (var i = 0; i < 32; i++)
        {
            if (parts[i].Length != 2 || !byte.TryParse(parts[i], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value[i]))
            {
                return null;
            }
        }
        return value;
    }
}

// Accepts one client, demands its certificate match the fingerprint it signalled, and exports
// SRTP keys with the RFC 5764 label. RFC 5764 mandates SRTP_AES128_CM_HMAC_SHA1_80 for UDP,
// so no other protection profile is offered.
internal sealed class DtlsSrtpServer(BcTlsCrypto crypto, DtlsIdentity identity, byte[] expected, int handshakeTimeoutMilliseconds) : DefaultTlsServer(crypto)
{
    /// <summary>
    /// Stays null until NotifyHandshakeComplete runs, so callers must read it only after the
    /// handshake succeeds.
    /// </summary>
    public byte[]? KeyingMaterial { get; private set; }

    public override int GetHandshakeTimeoutMillis() => handshakeTimeoutMilliseconds;
    public override bool RequiresExtendedMasterSecret() => true;
    protected override ProtocolVersion[] GetSupportedVersions() => ProtocolVersion.DTLSv12.Only();
    /// <summary>
    /// Every suite is ECDHE_ECDSA, which matches the ECDSA-only identity, so the server signs only
    /// through GetECDsaSignerCredentials.
    /// </summary>
    protected override int[] GetSupportedCipherSuites() =>
    [
        CipherSuite.TLS_ECDHE_ECDSA_WITH_AES_128_GCM_SHA256,
        CipherSuite.TLS_ECDHE_ECDSA_WITH_AES_256_GCM_SHA384,
        CipherSuite.TLS_ECDHE_ECDSA_WITH_CHACHA20_POLY1305_SHA256,
    ];
    protected override TlsCredentialedSigner GetECDsaSignerCredentials() =>
        new BcDefaultTlsCredentialedSigner(new TlsCryptoParameters(m_context), crypto, identity.PrivateKey, identity.Certificate, new SignatureAndHashAlgorithm(Org.BouncyCastle.Tls.HashAlgorithm.sha256, SignatureAlgorithm.ecdsa));

    // Client authentication is what makes the certificates mean something on both sides.
    public override CertificateRequest GetCertificateRequest() => new([ClientCertificateType.ecdsa_sign, ClientCertificateType.rsa_sign], TlsUtilities.GetDefaultSupportedSignatureAlgorithms(m_context), null);

    /// <summary>
    /// Only the first certificate, the leaf, is hashed. FixedTimeEquals returns false when the
    /// lengths differ, so an expected value that is not 32 bytes never matches. An absent chain
    /// ends the handshake with handshake_failure and a mismatch ends it with bad_certificate.
    /// </summary>
    public override void NotifyClientCertificate(Certificate clientCertificate)
    {
        if (clientCertificate is null || clientCertificate.IsEmpty)
        {
            throw new TlsFatalAlert(AlertDescription.handshake_failure);
        }
        var fingerprint = SHA256.HashData(clientCertificate.GetCertificateAt(0).GetEncoded());
        if (!CryptographicOperations.FixedTimeEquals(fingerprint, expected))
        {
            throw new TlsFatalAlert(AlertDescription.bad_certificate);
        }
    }

    // Without use_srtp the keys cannot be exported, and a handshake that completes without the
    // DTLS-SRTP label telling that protected media was never promised. RFC 5764 ss4.1.
    public override void ProcessClientExtensions(IDictionary<int, byte[]?> clientExtensions)
    {
        // The base processing runs first. The handshake is then refused unless the client listed
        // the one profile this server offers.
        base.ProcessClientExtensions(clientExtensions);
        var useSrtp = TlsSrtpUtilities.GetUseSrtpExtension(clientExtensions);
        if (useSrtp is null || !useSrtp.ProtectionProfiles.Contains(SrtpProtectionProfile.SRTP_AES128_CM_HMAC_SHA1_80))
        {
            throw new TlsFatalAlert(AlertDescription.handshake_failure);
        }
    }

    public override IDictionary<int, byte[]?> GetServerExtensions()
    {
        // The base may return null, so a dictionary is ensured before use_srtp is added with that
        // single profile and an empty MKI.
        var extensions = TlsExtensionsUtilities.EnsureExtensionsInitialised(base.GetServerExtensions());
        TlsSrtpUtilities.AddUseSrtpExtension(extensions, new UseSrtpData([SrtpProtectionProfile.SRTP_AES128_CM_HMAC_SHA1_80], []));
        return extensions;
    }

    public override void NotifyHandshakeComplete()
    {
        base.NotifyHandshakeComplete();
        // 60 bytes: two 16-byte master keys then two 14-byte master salts, the layout
        // DtlsSrtpKeys.Split expects.
        KeyingMaterial = m_context.ExportKeyingMaterial("EXTRACTOR-dtls_srtp", null, DtlsSrtpKeys.Length);
    }
}

// RFC 5764 ss4.2 lays the exporter output out as four contiguous values.
internal static class DtlsSrtpKeys
{
    /// <summary>
    /// 2 * (16 + 14) = 60 bytes.
    /// </summary>
    public const int Length = 2 * (SrtpContext.MasterKeyLength + SrtpContext.MasterSaltLength);

    /// <summary>
    /// The first context takes bytes 0..16 as its key and 32..46 as its salt. The second takes
    /// 16..32 and 46..60. Material shorter than 60 bytes makes the slicing throw.
    /// </summary>
    public static (SrtpContext Outgoing, SrtpContext Incoming) Split(byte[] material)
    {
        var span = material.AsSpan();
        return (
            new SrtpContext(span[..16], span.Slice(32, 14)),
            new SrtpContext(span.Slice(16, 16), span.Slice(46, 14)));
    }
}

// BouncyCastle owns DTLS handshake timing. The media socket remains owned by the media loop; this
// adapter only exchanges already-received or already-encrypted datagrams with that loop.
internal sealed class QueuedDatagramTransport : DatagramTransport
{
    /// <summary>
    /// Deliver drops records once 64 are pending, which bounds memory while the handshake is not
    /// reading.
    /// </summary>
    private const int MaxQueued = 64;
    private readonly Action<ReadOnlyMemory<byte>> _send;
    private readonly Queue<byte[]> _incoming;
    private readonly object _gate;
    /// <summary>
    /// Volatile because Receive and Send read it without taking the lock.
    /// </summary>
    private volatile bool _closed;

    public QueuedDatagramTransport(Action<ReadOnlyMemory<byte>> send)
    {
        _send = send;
        _incoming = new Queue<byte[]>();
        _gate = new object();
    }

    /// <summary>
    /// Copies the record because the caller's span is valid only during the call. It drops the
    /// record when the transport is closed or the queue is full, and it wakes any TryTake that is
    /// waiting.
    /// </summary>
    public void Deliver(ReadOnlySpan<byte> record)
    {
        lock (_gate)
        {
            if (!_closed && _incoming.Count < MaxQueued)
            {
                _incoming.Enqueue(record.ToArray());
                Monitor.PulseAll(_gate);
            }
        }
    }

    /// <summary>
    /// Waits against an absolute deadline and loops, so a wake-up that leaves the queue empty only
    /// waits out the remaining time. With waitMilliseconds 0 the remaining time is already zero,
    /// and it just tries one dequeue. Records already queued are still returned after Close.
    /// </summary>
    private bool TryTake(out byte[] record, int waitMilliseconds)
    {
        var deadline = Environment.TickCount64 + waitMilliseconds;
        lock (_gate)
        {
            while (_incoming.Count == 0 && !_closed)
            {
                var remaining = deadline - Environment.TickCount64;
                if (remaining <= 0)
                {
                    break;
                }
                Monitor.Wait(_gate, (int)remaining);
            }
            return _incoming.TryDequeue(out record!);
        }
    }

    // A 1200-byte record plus the DTLS record header keeps fragmentation out of the path.
    public int GetReceiveLimit() => 1500;
    /// <summary>
    /// The receive limit of 1500 leaves room for a full 1200-byte record plus its header.
    /// </summary>
    public int GetSendLimit() => 1200;

    public int Receive(byte[] buf, int off, int len, int waitMillis) => Receive(buf.AsSpan(off, len), waitMillis);

    /// <summary>
    /// A closed transport throws so BouncyCastle abandons the handshake, and a negative wait is
    /// treated as zero. It returns -1 on timeout, and a record longer than the buffer is cut to the
    /// buffer's length.
    /// </summary>
    public int Receive(Span<byte> buffer, int waitMillis)
    {
        if (_closed)
        {
            throw new TlsTimeoutException("Closed.");
        }
        if (!TryTake(out var record, Math.Max(0, waitMillis)))
        {
            return -1;
        }
        var copied = Math.Min(record.Length, buffer.Length);
        record.AsSpan(0, copied).CopyTo(buffer);
        return copied;
    }

    public void Send(byte[] buf, int off, int len) => Send(buf.AsSpan(off, len));
    /// <summary>
    /// The span is copied because the callback may keep the data after this call returns. Sends
    /// after Close are silently dropped.
    /// </summary>
    public void Send(ReadOnlySpan<byte> buffer)
    {
        if (!_closed)
        {
            _send(buffer.ToArray());
        }
    }
    /// <summary>
    /// Sets the flag under the lock and wakes every waiter, so a blocked Receive returns -1
    /// promptly unless records remain queued.
    /// </summary>
    public void Close()
    {
        lock (_gate)
        {
            _closed = true;
            Monitor.PulseAll(_gate);
        }
    }
}
