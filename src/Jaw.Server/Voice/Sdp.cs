using System.Globalization;
using System.Net;
using System.Text;
using Jaw.Media;

namespace Jaw.Server.Voice;

// SDP offer/answer (RFC 8866) for the voice leg: one bundled audio section per member slot, ICE-lite,
// the certificate pinned in a=fingerprint. The parser is strict: anything not shaped exactly like the
// expected Offer returns null.

internal sealed record SdpSection(string Mid, bool Receives, bool Sends);

/// <summary>
/// The Offer as admitted by <see cref="Sdp.ParseOffer"/>: the peer's ICE credentials and certificate
/// fingerprint, one section per seat with its direction, the shared Opus payload type, and whether media
/// runs over the websocket.
/// </summary>
internal sealed record SdpOffer(
    string IceUfrag,
    string IcePwd,
    byte[] Fingerprint,
    IReadOnlyList<SdpSection> Sections,
    int OpusPayloadType,
    bool OverWebSocket = false)
{
    // The first section's mid.
    public string Mid => Sections[0].Mid;
    public int Slots => Sections.Count(s => s.Receives);
}

internal static class Sdp
{
    public const int MaxOfferLength = 16 * 1024;   // a peer's Offer is a few hundred bytes; this is the hostile-input bound

    public const int MaxSections = 8;              // bundle-only anyway; bounds the section count

    // Strict, or null.
    public static SdpOffer? ParseOffer(string sdp)
    {
        if (sdp.Length > MaxOfferLength) return null;   // before the copy every split allocates
        string? ufrag = null, pwd = null, fingerprint = null;
        bool ws = false;                                // a=jaw-media:websocket: media over the websocket instead of UDP
        var sections = new List<(string? Mid, string? Dir, int? Pt)>();
        foreach (var raw in sdp.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            if (line == "a=jaw-media:websocket") { ws = true; continue; }
            if (line.StartsWith("m=", StringComparison.Ordinal))
            {
                if (!line.StartsWith("m=audio ", StringComparison.Ordinal) || !line.Contains(" UDP/TLS/RTP/SAVPF ", StringComparison.Ordinal)) return null;
                if (sections.Count == MaxSections) return null;   // bundle-only; no more sections than this
                sections.Add((null, "sendrecv", null));
                continue;
            }
            if (Value(line, "a=ice-ufrag:") is { } u) ufrag ??= u;
            else if (Value(line, "a=ice-pwd:") is { } p) pwd ??= p;
            else if (Value(line, "a=fingerprint:sha-256 ") is { } fp) fingerprint ??= fp;
            else if (sections.Count == 0) continue;   // session-level attributes the Answer never reads
            else if (Value(line, "a=mid:") is { } m) sections[^1] = sections[^1] with { Mid = m };
            else if (line is "a=sendrecv" or "a=recvonly" or "a=sendonly" or "a=inactive") sections[^1] = sections[^1] with { Dir = line[2..] };
            else if (Value(line, "a=rtpmap:") is { } rt && sections[^1].Pt is null)   // the first matching rtpmap wins; a later one never replaces it
            {
                var space = rt.IndexOf(' ', StringComparison.Ordinal);
                // Digits only, in the dynamic range 96-127
                if (space > 0 && rt[(space + 1)..].Equals("opus/48000/2", StringComparison.OrdinalIgnoreCase)
                    && int.TryParse(rt.AsSpan(0, space), NumberStyles.None, CultureInfo.InvariantCulture, out var pt) && pt is >= 96 and <= 127)
                    sections[^1] = sections[^1] with { Pt = pt };
            }
        }
        var fingerprintBytes = fingerprint is null ? null : DtlsIdentity.Parse(fingerprint.Trim());
        if (sections.Count == 0
            || !Token(ufrag, 4, 256) || !Token(pwd, 22, 256)   // ICE-CHAR, the widest the RFC allows
            || fingerprintBytes is null
            || sections.Any(s => !Token(s.Mid, 1, 32) || s.Pt is null)   // every section has a mid and an Opus payload type
            || sections.Select(s => s.Pt).Distinct().Count() != 1        // all sections share one payload type
            || sections.Select(s => s.Mid).Distinct(StringComparer.Ordinal).Count() != sections.Count
            || (sections[0].Dir is not ("sendrecv" or "sendonly")))      // the first section always has audio to send
            return null;
        var ufrag_ = ufrag!;
        var pwd_ = pwd!;
        var fpBytes = fingerprintBytes!;
        var list = new List<SdpSection>();
        list.AddRange(sections.Select(s => { var d = s.Dir!; return new SdpSection(s.Mid!, d is "sendrecv" or "recvonly", d is "sendrecv" or "sendonly"); }));
        IReadOnlyList<SdpSection> bundled = list.AsReadOnly();   // read-only: everything downstream shares it rather than copying it
        return new SdpOffer(ufrag_, pwd_, fpBytes, bundled, sections[0].Pt!.Value, ws);
    }

    // One m=audio section per offered section, bundled, ICE lite, passive DTLS. ssrcs holds one source per
    // receiving section, in section order.
    public static string Answer(SdpOffer offer, string ufrag, string pwd, byte[] fingerprint, IReadOnlyList<uint> ssrcs, IReadOnlyList<IPEndPoint> candidates)
    {
        var pt = offer.OpusPayloadType.ToString(CultureInfo.InvariantCulture);
        var sb = new StringBuilder();
        void L(string s) => sb.Append(s).Append("\r\n");   // RFC 8866 §5: every line CRLF
        L("v=0");
        L(FormattableString.Invariant($"o=- {Random.Shared.NextInt64(1, long.MaxValue)} 2 IN IP4 127.0.0.1"));
        L("s=-");
        L("t=0 0");
        L("a=group:BUNDLE " + string.Join(' ', offer.Sections.Select(s => s.Mid)));
        L("a=ice-lite");
        var i = 0;
        for (var n = 0; n < offer.Sections.Count; n++)   // same order as the Offer's own sections
        {
            var s = offer.Sections[n];
            L($"m=audio 9 UDP/TLS/RTP/SAVPF {pt}");
            L("c=IN IP4 0.0.0.0");
            L("a=ice-ufrag:" + ufrag);
            L("a=ice-pwd:" + pwd);
            L("a=fingerprint:sha-256 " + DtlsIdentity.Format(fingerprint));
            L("a=setup:passive");
            L("a=mid:" + s.Mid);
            var first = n == 0 && s.Sends;   // only the first section, when the peer sends on it, is received here
            L(first && s.Receives ? "a=sendrecv" : s.Receives ? "a=sendonly" : first ? "a=recvonly" : "a=inactive");
            L("a=rtcp-mux");
            L($"a=rtpmap:{pt} opus/48000/2");
            L($"a=fmtp:{pt} minptime=10;useinbandfec=1;cbr=1");
            if (s.Receives) L(FormattableString.Invariant($"a=ssrc:{ssrcs[i++]} cname:jaw"));
            if (n == 0)
            {
                // Candidates on the first section only: the bundled sections share its transport. prio descends from local preference 65535.
                var p = 1;
                foreach (var ep in candidates)
                {
                    var prio = ((1 << 24) * 126) + (65535 << 8) + (255 - p);   // type preference 126 (host), one component
                    L(FormattableString.Invariant($"a=candidate:{p} 1 udp {prio} {ep.Address} {ep.Port} typ host"));
                    p++;
                }
                L("a=end-of-candidates");
            }
        }
        return sb.ToString();
    }

    // The full value after the prefix, not the first token.
    private static string? Value(string line, string prefix) => line.StartsWith(prefix, StringComparison.Ordinal) ? line[prefix.Length..] : null;

    // ICE characters only; the length is checked before the characters are scanned.
    private static bool Token(string? s, int min, int max) => s is not null && s.Length >= min && s.Length <= max && s.All(c => char.IsAsciiLetterOrDigit(c) || c is '+' or '/' or '_' or '-' or '.');
}
