/*
 * Runs one app step in a capped Jint engine and turns whatever happens into an AppRun. RunAsync
 * takes a slot from one of two semaphores, chosen by whether the step has network access, and
 * hands off to Run on a worker thread. Run builds the engine, binds the storage and HTTP host
 * functions, executes the app script and then Glue, and calls __jawRun with the session and action
 * as JSON. It awaits the returned promise and splits its JSON into state, which is size-checked,
 * and a screen parsed by ScreenJson. Every failure returns the incoming state with an error
 * message.
 */
using System.Text;
using System.Text.Json;
using Acornima;
using Jaw.Core.NodeApps;
using Jint;
using Jint.Native;
using Jint.Native.Object;
using Jint.Runtime;
using Jint.Runtime.Interop;

namespace Jaw.NodeApps;

/// <summary>
/// Runs one step of an app — its `onOpen`/`onAction` — inside a Jint engine with nothing in it but
/// what an app is promised: the language's built-ins, HTTP to the manifest's hosts, and the app's own
/// storage. Time, memory, work and recursion are capped.
/// </summary>
public sealed class NodeAppRuntime : IDisposable
{
    // Baseline caps every app gets. The per-app time and memory come from its manifest.
    public const int MaxScriptBytes = 512 * 1024;
    /// <summary>
    /// Compared against the character length of the returned state's raw JSON text; 16 * 1024 =
    /// 16384, which the error message reports as 16 KB.
    /// </summary>
    public const int MaxStateBytes = 16 * 1024;
    /// <summary>
    /// Exceeding this count raises StatementsCountOverflowException, which Run reports as "did too
    /// much work".
    /// </summary>
    public const int MaxStatements = 5_000_000;
    public const int MaxRecursion = 128;
	/// <summary>
	/// Sizes _gate, which serves only runs without network access.
	/// </summary>
	public const int MaxConcurrentRuns = 4;
    /// <summary>Runs with network access may wait on remote hosts, so they get their own, larger pool of slots.</summary>
    public const int MaxConcurrentNetworkRuns = 16;

    /// <summary>The JavaScript half of an app step: session in, { screen, state } out.</summary>
    private const string Glue = """
        "use strict";
        const storage = Object.freeze({
            get: (key) => __jawStorageGet(String(key)),
            set: (key, value) => __jawStorageSet(String(key), value === undefined || value === null ? null : String(value)),
        });
        const http = Object.freeze({
            request: async (o) => JSON.parse(await __jawHttp(String(o.method || "GET"), String(o.url),
                o.body === undefined || o.body === null ? null : String(o.body), JSON.stringify(o.headers || {}))),
            get: (url, headers) => http.request({ method: "GET", url: url, headers: headers }),
            post: (url, body, headers) => http.request({ method: "POST", url: url, body: body, headers: headers }),
            getJson: async (url, headers) => {
                const r = await http.get(url, headers);
                if (r.status < 200 || r.status > 299) { throw new Error("HTTP " + r.status + " from " + url); }
                return JSON.parse(r.body);
            },
        });
        async function __jawRun(kind, sessionJson, actionJson) {
            const session = JSON.parse(sessionJson);
            const action = actionJson === null ? null : JSON.parse(actionJson);
            let screen;
            if (kind === "open") {
                screen = await (typeof onOpen === "function" ? onOpen(session) : onAction(session, null));
            } else {
                screen = await onAction(session, action);
            }
            return JSON.stringify({ screen: screen, state: session.state === undefined ? {} : session.state });
        }
        """;

    /// <summary>
    /// The pools are separate, so up to 4 runs without network and 16 with network can be active at
    /// once, and slow network runs never take slots from the others.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(MaxConcurrentRuns);
    private readonly SemaphoreSlim _networkGate = new(MaxConcurrentNetworkRuns);

    /// <summary>Checks that `script` parses as JavaScript. Returns the error, or null when it's valid.</summary>
    public static string? CheckSyntax(string script)
    {
        try
        {
            // Parses the script without executing it.
            Engine.PrepareScript(script);
            return null;
        }
        catch (Exception ex) when (ex is ScriptPreparationException or ParseErrorException or JavaScriptException)
        {
            // The inner exception's message is preferred because it usually carries the parser's
            // own message.
            return ex.InnerException?.Message ?? ex.Message;
        }
    }

    /// <param name="memberId">The room member who acted (a stable pseudonym), or null for individual sessions and global opens.</param>
    public async Task<AppRun> RunAsync(AppManifest manifest, string script, string sessionId, SessionMode mode,
        string state, ScreenAction? action, IAppStorage storage, CancellationToken cancellationToken,
        string? memberId = null, AppNetwork? network = null)
    {
        // sessionId and state are not checked here; a null state later fails JsonDocument.Parse
        // with an ArgumentException and comes back as "The app couldn't run."
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(script);
        ArgumentNullException.ThrowIfNull(storage);

        var gate = network is null ? _gate : _networkGate;
        // If the wait is cancelled it throws before the try, so no slot is released that was never
        // taken.
        await gate.WaitAsync(cancellationToken);
        try
        {
            // Apps with network access may block while waiting on remote hosts, so they run on a
            // dedicated long-running thread. Apps without network keep the cheap Task.Run path.
            return network is null
                ? await Task.Run(() => Run(manifest, script, sessionId, mode, state, action, storage, memberId, null,
                        cancellationToken), cancellationToken)
                : await Task.Factory.StartNew(() => Run(manifest, script, sessionId, mode, state, action, storage,
                        memberId, network, cancellationToken), cancellationToken, TaskCreationOptions.LongRunning,
                    TaskScheduler.Default);
        }
        finally
        {
            // Runs on every exit, including exceptions that Run does not turn into an AppRun.
            gate.Release();
        }
    }

    public void Dispose()
    {
        _gate.Dispose();
        _networkGate.Dispose();
    }

    private static AppRun Run(AppManifest manifest, string script, string sessionId, SessionMode mode,
        string state, ScreenAction? action, IAppStorage storage, string? memberId, AppNetwork? network, CancellationToken cancellationToken)
    {
        // Shared with the __jawHttp closure for this one step and incremented atomically, because
        // async continuations may run on other threads.
        int requests = 0;
        // For example, RunMilliseconds 2000 with a 5 s WaitBudget gives a 7 s timeout; with no
        // network it is just 2000 ms.
        TimeSpan hostBudget = TimeSpan.FromMilliseconds(manifest.RunMilliseconds) + (network?.WaitBudget ?? TimeSpan.Zero);
        using var engine = new Engine(options =>
        {
            options.Strict();
            options.LimitRecursion(MaxRecursion);
            options.TimeoutInterval(hostBudget);
            // The cast to long comes before the multiplication, so for example 4096 MB gives
            // 4,294,967,296 bytes without int overflow.
            options.LimitMemory((long)manifest.MemoryMegabytes * 1024 * 1024);
            options.MaxStatements(MaxStatements);
            // Lets a host function that returns Task<string> appear to JavaScript as a promise
            // that Glue's http.request can await.
            options.ExperimentalFeatures = ExperimentalFeature.TaskInterop;
            // A host call that fails (storage, http) reaches the app as a plain Error with its message,
            // also when it fails a task, which Jint would hand over as the wrapped AggregateException.
            options.CatchClrExceptions();
            // An AggregateException with an inner exception becomes a JavaScript Error carrying
            // the inner message; any other object is wrapped as usual.
            options.Interop.WrapObjectHandler = static (engine, target, type) => target is AggregateException { InnerException: { } inner }
                ? engine.Intrinsics.Error.Construct(inner.Message)
                : ObjectWrapper.Create(engine, target, type);
        });

        string output;
        try
        {
            // Glue's storage object converts keys and values to strings, or null for an absent
            // value, before calling these.
            engine.SetValue("__jawStorageGet", new Func<string, string?>(storage.Read));
            engine.SetValue("__jawStorageSet", new Func<string, string?, bool>(storage.Write));
            engine.SetValue("__jawHttp", new Func<string, string, string?, string, Task<string>>(async (method, url, body, headersJson) =>
            {
                if (network is null)
                {
                    // The message distinguishes a manifest that lists no hosts from network access
                    // that was switched off for this run.
                    throw new AppNetworkException(manifest.NetworkHosts.Count == 0
                        ? "This app's manifest asks for no network access (\"network\")."
                        : "This node's owner turned this app's network access off.");
                }
                // The counter is incremented before the check, so the fifth call in a step sees 5
                // > 4 and throws.
                if (Interlocked.Increment(ref requests) > 4)
                {
                    throw new AppNetworkException("An action can make at most 4 requests.");
                }
                var response = await network.SendAsync(method, url, body, Headers(headersJson), cancellationToken).ConfigureAwait(false);
                // Returned as a JSON string that Glue's http.request parses back into an object.
                return JsonSerializer.Serialize(new HttpView(response.Status, response.Body, response.ContentType), SessionJson.Default.HttpView);
            }));

            // Both scripts share one engine, so when __jawRun is invoked later it sees onOpen and
            // onAction as the app defined them.
            engine.Execute(script);
            engine.Execute(Glue);

            // The stored state is parsed and embedded as JSON; invalid state text throws
            // JsonException, which is reported as "couldn't run".
            var sessionJson = JsonSerializer.Serialize(new SessionView(sessionId, ModeName(mode),
                JsonDocument.Parse(state).RootElement, memberId), SessionJson.Default.SessionView);
            // A null action reaches Glue as JavaScript null, which it passes on without parsing.
            var actionJson = action is null ? JsValue.Null : (JsValue)ActionJson(action);

            // The kind is "open" exactly when there is no action. UnwrapIfPromise waits for the
            // async __jawRun, and a rejection surfaces as PromiseRejectedException.
            output = engine.Invoke("__jawRun", action is null ? "open" : "act", sessionJson, actionJson)
                .UnwrapIfPromise().AsString();
        }
        catch (JavaScriptException ex)
        {
            // Each error path returns the incoming state unchanged, so changes the app made to
            // session.state in a failed step are not kept.
            return new AppRun(null, state, $"The app hit an error: {ex.Error}");
        }
        catch (PromiseRejectedException ex)
        {
            return new AppRun(null, state, "The app hit an error: " + Rejection(ex.RejectedValue));
        }
        catch (System.TimeoutException)
        {
            // Raised when the engine exceeds hostBudget.
            return new AppRun(null, state, "The app took too long.");
        }
        catch (MemoryLimitExceededException)
        {
            return new AppRun(null, state, "The app used too much memory.");
        }
        catch (StatementsCountOverflowException)
        {
            return new AppRun(null, state, "The app did too much work.");
        }
        catch (RecursionDepthOverflowException)
        {
            return new AppRun(null, state, "The app went too deep.");
        }
        catch (Exception ex) when (ex is JintException or ParseErrorException or InvalidOperationException
            or ArgumentException or System.Text.Json.JsonException)
        {
            // Host-side failures while setting up or invoking the engine end up here with one
            // generic message.
            return new AppRun(null, state, "The app couldn't run.");
        }

        try
        {
            // Second phase: the glue's output is checked outside the engine's catch list, so its
            // own errors get their own messages.
            using var result = JsonDocument.Parse(output);
            var stateOut = result.RootElement.GetProperty("state").GetRawText();
            if (stateOut.Length > MaxStateBytes)
            {
                // For example, state text of 20,000 characters exceeds 16,384 and is rejected
                // while the prior state is kept.
                return new AppRun(null, state, $"The app kept more than {MaxStateBytes / 1024} KB for this session.");
            }
            // ScreenJson.Parse can throw FormatException, which is reported with its message.
            var screen = ScreenJson.Parse(result.RootElement.GetProperty("screen").GetRawText());
            return new AppRun(screen, stateOut, null);
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or KeyNotFoundException or InvalidOperationException)
        {
            // If onAction resolves to undefined, JSON.stringify drops the "screen" key and
            // GetProperty throws KeyNotFoundException, which lands here.
            return new AppRun(null, state, "The app didn't return a screen.");
        }
        catch (FormatException ex)
        {
            return new AppRun(null, state, $"The app's screen isn't valid: {ex.Message}");
        }
    }

    /// <summary>
    /// A rejection with an object that has a defined message, such as Glue's Error("HTTP 404 from
    /// ..."), reports that message; anything else, such as a rejected plain string, uses its string
    /// form.
    /// </summary>
    private static string Rejection(JsValue reason) =>
        reason is ObjectInstance err && err.Get("message") is { } message && !message.IsUndefined()
            ? message.ToString()
            : reason.ToString();

    /// <summary>Parses a flat JSON object of header name → string value into what the System.Net handler wants.</summary>
    private static Dictionary<string, string> Headers(string json)
    {
        // Names are case-insensitive, so "Accept" and "accept" collapse to the last one seen.
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        using var document = JsonDocument.Parse(json);
        // A root that is not an object, such as an array, yields an empty dictionary.
        if (document.RootElement.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in document.RootElement.EnumerateObject())
            {
                // Values that are not strings keep their raw JSON text, so 5 becomes "5" and true
                // becomes "true".
                headers[property.Name] = property.Value.ValueKind == JsonValueKind.String
                    ? property.Value.GetString()!
                    : property.Value.GetRawText();
            }
        }
        return headers;
    }

    /// <summary>
    /// Any value other than the two room modes, including values outside the enum, maps to
    /// "individual".
    /// </summary>
    private static string ModeName(SessionMode mode) => mode switch
    {
        SessionMode.Room => "room",
        SessionMode.RoomPseudonyms => "room-pseudonyms",
        _ => "individual",
    };

    /// <summary>Hand-assembled with <see cref="Utf8JsonWriter"/> — no reflection-based serializer in the path.</summary>
    private static string ActionJson(ScreenAction action)
    {
        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            writer.WriteString("button", action.ButtonId);
            writer.WriteStartObject("values");
            foreach (var (name, value) in action.Values)
            {
                // Text is tried first, then Flag; a value with neither and no number is written as
                // 0.
                if (value.Text is { } text) { writer.WriteString(name, text); }
                else if (value.Flag is { } flag) { writer.WriteBoolean(name, flag); }
                else { writer.WriteNumber(name, value.Number.GetValueOrDefault()); }
            }
            writer.WriteEndObject();
            writer.WriteEndObject();
        }
        // The writer is disposed before this line, which flushes its bytes into the buffer.
        return Encoding.UTF8.GetString(buffer.ToArray());
    }
}

// What an app sees of an HTTP response (its session is SessionView); serialized through the SessionJson context.
internal sealed record HttpView(int Status, string Body, string? ContentType);
