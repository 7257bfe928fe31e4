/*
 * Serves an embedded HTML diagnostic page and a fixed set of embedded client scripts, and exposes
 * test APIs that pass an SDP offer to the VoiceHost, return its stats, and log reports posted by
 * the page. Map registers nothing unless both Enabled and TestPage are set. Both POST handlers
 * read their bodies through ReadTextAsync, which stops at a size cap and returns null so the
 * handler can answer 400. Reports are deserialized with VoiceJson metadata and sent to one of
 * three log messages.
 */
using System.Reflection;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Jaw.Server.Voice;

/// <summary>
/// The voice diagnostic page's wire surface. Active only when <see cref="VoiceOptions.TestPage"/>
/// is — production serving leaves these routes unmapped entirely.
/// </summary>
internal static partial class VoiceEndpoints
{
    /// <summary>
    /// Size cap for report bodies; offers use a separate 16 KiB cap.
    /// </summary>
    private const int MaxReportBytes = 2048;

    /// <summary>
    /// The page is read from the assembly on the first request to /voice-test and reused
    /// afterwards, so a missing resource only surfaces as an exception at that point, not at
    /// startup.
    /// </summary>
    private static readonly Lazy<string> Page = new(() =>
    {
        using Stream stream = typeof(VoiceEndpoints).Assembly.GetManifestResourceStream(
            "Jaw.Server.Voice.VoiceTest.html")
            ?? throw new InvalidOperationException("The voice test page is missing from the build.");
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    });

    // The whitelist keeps the route from serving arbitrary Client/ files.
    private static readonly HashSet<string> ClientScripts = new(StringComparer.Ordinal)
    {
        "jaw-audio.js", "jaw-sframe.js", "jaw-voice-worker.js", "jaw-voice.js",
    };

    /// <summary>Maps the harness when <paramref name="options"/> enables it; nothing otherwise.</summary>
    public static void Map(WebApplication app, VoiceOptions options)
    {
        if (!options.Enabled || !options.TestPage)
            return;

        app.MapGet("/voice-test", () => Results.Content(Page.Value, "text/html; charset=utf-8"));
        app.MapGet("/voice-test/{file}", (string file) =>
        {
            // The name must be in the ordinal whitelist before a resource name is built, so a
            // differently cased or unknown name gets 404.
            Stream? script = ClientScripts.Contains(file)
                ? typeof(VoiceEndpoints).Assembly.GetManifestResourceStream("Jaw.Server.Voice.Client." + file)
                : null;
            return script is not null
                ? Results.Stream(script, "text/javascript; charset=utf-8")
                : Results.NotFound();
        });

        app.MapPost("/api/voice/test/{call}", async (string call, HttpRequest request, VoiceHost host) =>
        {
            string? offer = await ReadTextAsync(request, 16 * 1024);
            if (offer is null)
                return Results.BadRequest("Offer too large.");

            VoiceJoin join = await host.JoinAsync(call, offer, int.MaxValue).ConfigureAwait(false);
            // A non-null Answer means the join produced SDP; otherwise the Problem text is
            // returned with a 409.
            return join.Answer is not null
                ? Results.Text(join.Answer, "application/sdp")
                : Results.Conflict(join.Problem);
        });

        app.MapGet("/api/voice/test/stats", (VoiceHost host) => Results.Json(host.Stats()));

        app.MapPost("/api/voice/test/report", async (HttpRequest request, ILogger<VoiceHost> log) =>
        {
            string? text = await ReadTextAsync(request, MaxReportBytes);
            if (text is null)
                return Results.BadRequest();

            try
            {
                var report = JsonSerializer.Deserialize(text, VoiceJson.Default.VoiceReport);
                if (report is not null)
                {
                    // A SelfTest value takes precedence over the other branches, and an empty one
                    // is logged as "pass". A report whose counters are both zero and which has a
                    // note logs only the note. Anything else logs all counters, with a missing
                    // note as "".
                    if (report.SelfTest is { } selfTest)
                        LogSelfTest(log, selfTest.Length == 0 ? "pass" : selfTest);
                    else if (report.PacketsReceived == 0 && report.PacketsSent == 0 && report.Note is not null)
                        LogNote(log, report.Note);
                    else
                        LogReport(log, report.PacketsReceived, report.PacketsSent, report.AudioEnergy,
                            report.Samples, report.Concealed, report.Note ?? "");
                }
            }
            catch (JsonException)
            {
                // Malformed JSON gets 400, while a literal JSON null deserializes to null, skips
                // logging and still returns 200.
                return Results.BadRequest();
            }
            return Results.Ok();
        });
    }

    /// <summary>
    /// Reads a small text body, refusing anything over <paramref name="max"/> bytes.
    /// Null on an oversize body (the caller answers 400).
    /// </summary>
    private static async Task<string?> ReadTextAsync(HttpRequest request, int max)
    {
        using var buffer = new MemoryStream();
        var chunk = new byte[4096];
        int read;
        while ((read = await request.Body.ReadAsync(chunk, request.HttpContext.RequestAborted).ConfigureAwait(false)) > 0)
        {
            // The check runs before writing, so a body of exactly max bytes is accepted. With max
            // 2048, 2048 buffered bytes plus one more returns null, leaving the rest of the body
            // unread.
            if (buffer.Length + read > max)
                return null;
            buffer.Write(chunk, 0, read);
        }
        // GetBuffer may return an array longer than the data written, so the decode is bounded by
        // Length.
        return Encoding.UTF8.GetString(buffer.GetBuffer(), 0, (int)buffer.Length);
    }

    /// <summary>
    /// The LoggerMessage attribute has logging source-generate the bodies of these partial methods.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Information, Message = "Voice test page report: received {Received} packets, sent {Sent}, audio energy {Energy}, samples {Samples}, concealed {Concealed} [{Note}]")]
    private static partial void LogReport(ILogger log, long received, long sent, double energy, long samples, long concealed, string note);

    [LoggerMessage(Level = LogLevel.Information, Message = "Voice test page: {Note}")]
    private static partial void LogNote(ILogger log, string note);

    [LoggerMessage(Level = LogLevel.Information, Message = "Voice test page SFrame self-test: {Result}")]
    private static partial void LogSelfTest(ILogger log, string result);
}

/// <summary>A diagnostic report posted by the test page.</summary>
internal sealed record VoiceReport(
    long PacketsReceived,
    long PacketsSent,
    double AudioEnergy,
    long Samples = 0,
    long Concealed = 0,
    string? SelfTest = null,
    string? Note = null);
