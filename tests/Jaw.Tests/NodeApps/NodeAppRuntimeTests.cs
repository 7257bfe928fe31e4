/*
 * Runs scripts in NodeAppRuntime under a manifest that allows 1024 bytes of storage and asks for
 * no network, with a dictionary serving as storage. It checks how state and storage carry across
 * runs. It also checks that each refused behavior leaves the state as it was and gives a plain
 * error, and it tests the syntax check.
 */
using Jaw.Core.NodeApps;
using Jaw.NodeApps;

namespace Jaw.Tests.NodeApps;

public sealed class NodeAppRuntimeTests : IDisposable
{
    private readonly NodeAppRuntime _runtime = new();

    private static readonly AppManifest Manifest = AppManifest.Parse("""{ "name": "Counter", "storageBytes": 1024 }""");

    public void Dispose() => _runtime.Dispose();

    /// <summary>
    /// Every run uses session "s1" in individual mode, with a fresh Storage unless one is passed
    /// in.
    /// </summary>
    private Task<AppRun> RunAsync(string script, string state = "{}", ScreenAction? action = null, IAppStorage? storage = null) =>
        _runtime.RunAsync(Manifest, script, "s1", SessionMode.Individual, state, action, storage ?? new Storage(),
            CancellationToken.None);

    [Fact]
    public async Task RunsOnOpenAndOnActionWithStateAndStorage()
    {
        const string script = """
            function onOpen(session) { session.state.n = 0; return { title: "open " + session.mode, body: [] }; }
            function onAction(session, action) {
                session.state.n += 1;
                storage.set("total", action.button === "reset" ? null : Number(storage.get("total") || 0) + 1);
                return { title: "n=" + session.state.n + " total=" + storage.get("total"), body: [] };
            }
            """;
        var storage = new Storage();

        var open = await RunAsync(script, storage: storage);
        // Each run gets the state the previous run returned, and all three runs share one storage.
        var add = await RunAsync(script, open.State, new ScreenAction("add", []), storage);
        var reset = await RunAsync(script, add.State, new ScreenAction("reset", []), storage);

        Assert.Equal(("open individual", """{"n":0}"""), (open.Screen!.Title, open.State));
        Assert.Equal(("n=1 total=1", """{"n":1}"""), (add.Screen!.Title, add.State));
        // Reset stores null, which Storage.Write turns into a removal, so the title shows null and
        // the store ends up empty.
        Assert.Equal(("n=2 total=null", 0), (reset.Screen!.Title, storage.Count));
    }

    [Theory]
    // Few statements, each slow: the run time runs out long before the statement count.
    [InlineData("function onOpen() { const s = 'x'.repeat(1000000); while (true) s.indexOf('y'); }", "The app took too long.")]
    [InlineData("function f(n) { return f(n + 1); } function onOpen() { return f(0); }", "The app went too deep.")]
    [InlineData("async function onOpen() { await http.get('https://api.example.com/'); }",
        "The app hit an error: This app's manifest asks for no network access (\"network\").")]
    [InlineData("function onOpen() { storage.set('full', 'x'); }", "The app hit an error: The app's storage is full.")]
    public async Task RefusesWhatAnAppMayNotDoWithAPlainMessage(string script, string error)
    {
        // A failed run returns no screen and hands back the state it was given.
        var run = await RunAsync(script, """{"kept":true}""");

        Assert.Equal((null, """{"kept":true}""", error), (run.Screen, run.State, run.Error));
    }

    [Theory]
    [InlineData("function onOpen(session) { return { title: 'ok' }; }", true)]
    [InlineData("function onOpen(session { return 1; }", false)]
    public void ChecksSyntax(string script, bool valid) =>
        Assert.Equal(valid, NodeAppRuntime.CheckSyntax(script) is null);

    private sealed class Storage : Dictionary<string, string>, IAppStorage
    {
        public string? Read(string key) => TryGetValue(key, out var value) ? value : null;

        public bool Write(string key, string? value)
        {
            // Writing the key "full" throws, and the last refusal case expects the runtime to pass
            // this message on.
            if (key == "full")
                throw new InvalidOperationException("The app's storage is full.");
            // A null value removes the key and reports whether it was there.
            if (value is null)
                return Remove(key);
            this[key] = value;
            return true;
        }
    }
}
