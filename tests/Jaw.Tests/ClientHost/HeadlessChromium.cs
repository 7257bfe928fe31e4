/*
 * Starts chromium headless with its own profile folder, finds the page target through the
 * DevToolsActivePort file and the /json/list endpoint, and keeps one WebSocket to that page.
 * SendAsync gives each command a fresh id and parks a TaskCompletionSource under it in _waiting.
 * The ReadAsync loop, started by the constructor, completes that source when the reply with the
 * same id arrives and drops every other message. RunAsync and the waiting, typing and clicking
 * helpers all evaluate JavaScript through SendAsync. DisposeAsync closes the socket, kills
 * chromium's process tree and gives the reader a short time to end.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Jaw.Tests.ClientHost;

/// <summary>
/// Debian's chromium, headless on 127.0.0.1 with a profile of its own, driven over the DevTools protocol: one page,
/// scripts run in it, its text read and a screenshot taken, as a person would look at and use it.
/// </summary>
internal sealed class HeadlessChromium : IAsyncDisposable
{
    /// <summary>
    /// The chromium process; DisposeAsync kills it together with its child processes.
    /// </summary>
    private readonly Process _process;
    private readonly ClientWebSocket _page = new();
    /// <summary>
    /// Commands still awaiting a reply, by id. The entry is added before the command is sent, so
    /// even an immediate reply finds it.
    /// </summary>
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> _waiting = new();
    private readonly Task _reading;
    /// <summary>
    /// Last id handed out; Interlocked.Increment returns the new value, so the first command gets
    /// id 1.
    /// </summary>
    private int _next;

    /// <summary>
    /// Connects synchronously; OpenAsync is the only caller, once the page's debugger URL is known.
    /// </summary>
    private HeadlessChromium(Process process, Uri page)
    {
        _process = process;
        // TimeSpan.Zero turns off the client's own keep-alive pings.
        _page.Options.KeepAliveInterval = TimeSpan.Zero;
        // The connection must be open before the reader starts, since ReadAsync loops only while
        // the state is Open.
        _page.ConnectAsync(page, CancellationToken.None).GetAwaiter().GetResult();
        _reading = Task.Run(ReadAsync);
    }

    /// <summary>
    /// With port 0, chromium picks its own debugging port. The loop polls every 100 ms and gives up
    /// with a TimeoutException after 30 seconds.
    /// </summary>
    public static async Task<HeadlessChromium> OpenAsync(string profile, Uri address)
    {
        var start = new ProcessStartInfo("chromium") { RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var argument in new[] { "--headless", "--no-sandbox", "--disable-gpu", "--disable-background-networking",
            "--no-first-run", "--remote-debugging-address=127.0.0.1", "--remote-debugging-port=0",
            "--user-data-dir=" + profile, "--window-size=1200,900", address.ToString() })
            start.ArgumentList.Add(argument);
        var process = Process.Start(start)!;
        // The empty handlers, together with BeginErrorReadLine and BeginOutputReadLine, keep
        // reading the redirected output and discard it.
        process.ErrorDataReceived += (_, _) => { };
        process.OutputDataReceived += (_, _) => { };
        process.BeginErrorReadLine();
        process.BeginOutputReadLine();
        // Chromium writes the port it took into the profile once it listens.
        var portFile = Path.Combine(profile, "DevToolsActivePort");
        using var http = new HttpClient();
        for (var deadline = DateTime.UtcNow.AddSeconds(30); ; await Task.Delay(100))
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("chromium didn't start.");
            // The file's first line is the port. The pattern needs at least one line, so a missing
            // or still empty file means another try.
            if (!File.Exists(portFile) || File.ReadAllLines(portFile) is not [var port, ..]) continue;
            // An HTTP failure here is not caught and ends OpenAsync.
            var targets = JsonNode.Parse(await http.GetStringAsync($"http://127.0.0.1:{port}/json/list"))!.AsArray();
            // The first target of type "page" is the tab that chromium opened at the address.
            // Until one is listed, the loop tries again.
            if (targets.FirstOrDefault(t => (string?)t!["type"] == "page") is { } page)
                return new HeadlessChromium(process, new Uri((string)page["webSocketDebuggerUrl"]!));
        }
    }

    /// <summary>
    /// For example, the third call with ("Page.navigate", new { url }) sends
    /// {"id":3,"method":"Page.navigate","params":{"url":…}}. Null parameters are sent as {}.
    /// </summary>
    public async Task<JsonElement> SendAsync(string method, object? parameters = null)
    {
        var id = Interlocked.Increment(ref _next);
        // RunContinuationsAsynchronously keeps the caller's continuation off the reader loop,
        // which would otherwise run it before reading the next message.
        var answer = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        _waiting[id] = answer;
        var message = JsonSerializer.SerializeToUtf8Bytes(new { id, method, @params = parameters ?? new { } });
        await _page.SendAsync(message, WebSocketMessageType.Text, true, CancellationToken.None);
        // After 30 seconds without a reply, WaitAsync throws a TimeoutException.
        var result = await answer.Task.WaitAsync(TimeSpan.FromSeconds(30));
        // A DevTools reply carries either "error" or "result". An error becomes an
        // InvalidOperationException with the error's JSON.
        return result.TryGetProperty("error", out var error) ? throw new InvalidOperationException(error.ToString()) : result.GetProperty("result");
    }

    /// <summary>Runs a script in the page and gives back its value.</summary>
    public async Task<JsonElement> RunAsync(string script)
    {
        // returnByValue returns the value as JSON rather than a remote object reference.
        // awaitPromise makes a returned promise settle first. A thrown script error, such as 'No
        // field …' from TypeAsync, arrives as exceptionDetails. A value of undefined yields a
        // default JsonElement.
        var result = await SendAsync("Runtime.evaluate", new { expression = script, returnByValue = true, awaitPromise = true });
        return result.TryGetProperty("exceptionDetails", out var thrown)
            ? throw new InvalidOperationException(thrown.ToString())
            : result.GetProperty("result").TryGetProperty("value", out var value) ? value : default;
    }

    /// <summary>Waits until the page shows one of the texts, and gives back the one it shows.</summary>
    public async Task<string> WaitForTextAsync(params string[] texts)
    {
        // The texts become a JavaScript array literal. find returns the first one, in the given
        // order, that the body contains. For example, with ["A","B"] and a page showing both, the
        // result is "A".
        var shown = JsonSerializer.Serialize(texts) + ".find(t => document.body && document.body.innerText.includes(t))";
        // The description for a timeout reads, for example, "A" or "B".
        return (await WaitForAsync(shown, $"\"{string.Join("\" or \"", texts)}\"")).GetString()!;
    }

    /// <summary>Waits until the script's value is truthy, and gives it back.</summary>
    public async Task<JsonElement> WaitForAsync(string script, string? what = null)
    {
        // Tries every 100 ms for up to 60 seconds.
        for (var deadline = DateTime.UtcNow.AddSeconds(60); DateTime.UtcNow < deadline; await Task.Delay(100))
        {
            // "|| null" turns every falsy value, including 0 and "", into null. So only a truthy
            // value ends the wait.
            var value = await RunAsync($"({script}) || null");
            if (value.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined or JsonValueKind.False)) return value;
        }
        // The timeout message includes the page's current text.
        throw new TimeoutException($"The page never showed {what ?? script}. It shows:\n{(await RunAsync("document.body.innerText")).GetString()}");
    }

    /// <summary>Types into the field whose label starts with the text (or whose aria-label or placeholder is the
    /// text), as a person's typing then leaving the field would.</summary>
    public Task TypeAsync(string label, string value) => RunAsync($$"""
        (() => {
          const label = {{JsonSerializer.Serialize(label)}};
          const field = [...document.querySelectorAll('label')].filter(l => l.textContent.trim().startsWith(label))
              .map(l => l.querySelector('input, textarea')).find(f => f)
            ?? [...document.querySelectorAll('input, textarea')].find(f => f.ariaLabel === label || f.placeholder === label);
          if (!field) throw new Error('No field ' + label);
          field.focus();
          field.value = {{JsonSerializer.Serialize(value)}};
          field.dispatchEvent(new Event('input', { bubbles: true }));
          field.dispatchEvent(new Event('change', { bubbles: true }));
        })()
        """);

    /// <summary>Clicks the button (or tab, or link) whose text or title is the text.</summary>
    public Task ClickAsync(string text) => RunAsync($$"""
        (() => {
          const text = {{JsonSerializer.Serialize(text)}};
          const button = [...document.querySelectorAll('button, a, summary')].find(b => b.textContent.trim() === text || b.title === text);
          if (!button) throw new Error('No button ' + text);
          button.click();
        })()
        """);

    /// <summary>
    /// Page.captureScreenshot returns the PNG as base64 in "data". It is decoded and written to the
    /// path.
    /// </summary>
    public async Task ScreenshotAsync(string path)
    {
        var shot = await SendAsync("Page.captureScreenshot", new { format = "png" });
        await File.WriteAllBytesAsync(path, Convert.FromBase64String(shot.GetProperty("data").GetString()!));
    }

    public Task NavigateAsync(Uri address) => SendAsync("Page.navigate", new { url = address.ToString() });

    private async Task ReadAsync()
    {
        // The buffer holds 1 MiB per receive. A larger message, such as a screenshot, arrives in
        // several frames, which the MemoryStream joins.
        var buffer = new byte[1 << 20];
        try
        {
            while (_page.State == WebSocketState.Open)
            {
                using var message = new MemoryStream();
                WebSocketReceiveResult received;
                do
                {
                    received = await _page.ReceiveAsync(buffer, CancellationToken.None);
                    message.Write(buffer, 0, received.Count);
                } while (!received.EndOfMessage);
                // A close frame ends the loop.
                if (received.MessageType == WebSocketMessageType.Close) return;
                // Protocol events carry "method" but no "id", so they fall through unanswered, as
                // do replies whose id is not in _waiting.
                var root = JsonDocument.Parse(message.ToArray()).RootElement;
                // TryRemove means each waiting command is completed at most once.
                if (root.TryGetProperty("id", out var id) && _waiting.TryRemove(id.GetInt32(), out var answer))
                    answer.TrySetResult(root);
            }
        }
        catch (WebSocketException)
        {
        }
    }

    /// <summary>
    /// The socket is disposed first, then the process tree is killed and awaited. Only after that
    /// is the reader waited for.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _page.Dispose();
        _process.Kill(entireProcessTree: true);
        await _process.WaitForExitAsync();
        // The reader gets up to 5 seconds. ContinueWith discards its outcome, including a timeout,
        // so disposal doesn't throw from it.
        await _reading.WaitAsync(TimeSpan.FromSeconds(5)).ContinueWith(_ => { });
        _process.Dispose();
    }
}
