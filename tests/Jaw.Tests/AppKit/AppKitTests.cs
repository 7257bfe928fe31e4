/*
 * Each test makes an app folder from a named template under a temporary root, which Dispose
 * deletes with everything in it, and drives it through a Workbench. The Workbench opens screens as
 * named people and sends button presses built from a screen already shown. The tests then compare
 * the texts of the returned screens. New checks that Create succeeded before it builds the bench,
 * and SaveAsync waits for a FolderWatch reload after each write to a script.
 */
using System.Net;
using System.Text;
using Jaw.AppKit;
using Jaw.Core.NodeApps;
using Jaw.NodeApps;

namespace Jaw.Tests.AppKit;

public sealed class AppKitTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("jaw-app-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Each pair is a template name and the id of a button on that template's first screen; the
    /// theory presses it once.
    /// </summary>
    public static TheoryData<string, string> Presses => new()
    {
        { "counter", "add" }, { "poll", "vote-0" }, { "tictactoe", "cell4" }, { "lightsout", "light12" }, { "weather", "look" },
    };

    [Theory]
    [MemberData(nameof(Presses))]
    public async Task EachListedTemplateMakesAnAppThatOpensAndAnswersAPress(string template, string button)
    {
        using var bench = New(template);
        var mode = bench.App.Manifest.Modes[0];

        var (opened, openError) = await bench.OpenAsync("Alice", mode);
        // Every press carries the same town input; OpenMeteo answers the weather template's
        // requests with one fixed place and reading whatever is asked.
        var (pressed, pressError) = await bench.ActAsync("Alice", mode,
            ScreenAction.Build(opened, button, new Dictionary<string, InputValue> { ["town"] = InputValue.Of("Lisbon") }));

        Assert.Contains(template, Templates.All.Keys);
        // One tuple compare reports the problem count and both errors together when any is wrong.
        Assert.Equal((0, null, null), (bench.App.Problems.Count, openError, pressError));
        // The encoded screens must differ, so the press changed what is shown.
        Assert.NotEqual(opened.Encode(), pressed.Encode());
        // Making the app also writes jaw-app.d.ts into the .jaw-app folder inside it.
        Assert.True(File.Exists(Path.Combine(bench.App.Path, ".jaw-app", "jaw-app.d.ts")));
    }

    [Theory]
    [InlineData("counter", "add", "You: 1 | Everyone together: 1", "You: 0 | Everyone together: 1")]
    [InlineData("poll", "vote-0", "You voted for Pizza.", "You haven't voted yet.")]
    public async Task EachPersonSeesTheirOwnState(string template, string button, string alice, string bob)
    {
        using var bench = New(template);
        var mode = bench.App.Manifest.Modes[0];
        var (opened, _) = await bench.OpenAsync("Alice", mode);
        // The counter's and poll's buttons need no inputs, so the dictionary is empty.
        await bench.ActAsync("Alice", mode, ScreenAction.Build(opened, button, new Dictionary<string, InputValue>()));

        // The second person has pressed nothing, so only the shared figure shows the first
        // person's press: "You: 0 | Everyone together: 1" for the counter.
        var (bobSees, _) = await bench.OpenAsync("Bob", mode);
        var (aliceSees, _) = await bench.OpenAsync("Alice", mode);

        Assert.Contains(bob, Texts(bobSees));
        Assert.Contains(alice, Texts(aliceSees));
    }

    [Fact]
    public async Task ABrokenScriptListsAProblemAndFixingItBringsTheScreenBack()
    {
        using var bench = New("counter");
        // The watch starts before any edit, so SaveAsync sees the reload of each write.
        using var watch = new FolderWatch(bench);
        watch.Start();
        var main = Path.Combine(bench.App.Path, "main.js");
        var script = File.ReadAllText(main);

        // Dropping the closing parenthesis after the parameter makes main.js fail to parse.
        await SaveAsync(watch, main, script.Replace("function onOpen(session) {", "function onOpen(session {"));
        var problems = bench.App.Problems;
        // With the script broken, opening yields no screen and the first listed problem as its
        // error.
        var broken = await bench.OpenAsync("Alice", SessionMode.Individual);
        await SaveAsync(watch, main, script);
        var (screen, error) = await bench.OpenAsync("Alice", SessionMode.Individual);

        Assert.StartsWith("main.js doesn't parse: ", Assert.Single(problems));
        Assert.Equal((null, problems[0]), broken);
        Assert.Equal(("Counter", null), (screen.Title, error));
    }

    [Fact]
    public async Task StartOverForgetsSessionsAndStorage()
    {
        using var bench = New("counter");
        var (opened, _) = await bench.OpenAsync("Alice", SessionMode.Individual);
        await bench.ActAsync("Alice", SessionMode.Individual, ScreenAction.Build(opened, "add", new Dictionary<string, InputValue>()));

        bench.Reset();
        var (screen, _) = await bench.OpenAsync("Alice", SessionMode.Individual);

        // After Reset both figures are back at 0 and the storage folder no longer exists.
        Assert.Equal("You: 0 | Everyone together: 0", Texts(screen));
        Assert.False(Directory.Exists(bench.StorageFolder));
    }

    [Fact]
    public void AnUnknownTemplateIsRefused()
    {
        var folder = Path.Combine(_root, "chess");

        // The refusal lists the known templates, and nothing is created for the unknown name.
        Assert.Equal("There's no template \"chess\". Templates: counter, poll, tictactoe, lightsout, weather.", Templates.Create("chess", folder));
        Assert.False(Directory.Exists(folder));
    }

    [Fact]
    public async Task TheStudioPageAnswers()
    {
        var folder = Path.Combine(_root, "counter");
        Templates.Create("counter", folder);
        // The test reads the studio's one listening address from Urls after it starts instead of
        // fixing one.
        await using var studio = Jaw.AppKit.Program.Build(folder, 0);
        await studio.StartAsync();
        using var http = new HttpClient { BaseAddress = new Uri(studio.Urls.Single()) };

        var page = await http.GetStringAsync("/");
        using var script = await http.GetAsync("_framework/blazor.web.js");
        await studio.StopAsync();

        // The HTML of the first page already holds the counter's text.
        Assert.Contains("You: 0", page);
        Assert.Equal(HttpStatusCode.OK, script.StatusCode);
    }

    private Workbench New(string template)
    {
        var folder = Path.Combine(_root, template);
        // Create returns null on success and an error message otherwise.
        Assert.Null(Templates.Create(template, folder));
        // The app network's HTTP goes through OpenMeteo, so the weather template's lookups never
        // leave the process.
        return new Workbench(folder, makeNetwork: hosts => new AppNetwork(hosts, null, _ => new OpenMeteo()));
    }

    private static async Task SaveAsync(FolderWatch watch, string file, string text)
    {
        var reloaded = new TaskCompletionSource();
        // TrySetResult ignores every Reloaded after the first, so a write that raises several
        // reloads still completes once.
        void Done() => reloaded.TrySetResult();
        watch.Reloaded += Done;
        File.WriteAllText(file, text);
        // No reload within 10 seconds makes the wait throw and the test fail.
        await reloaded.Task.WaitAsync(TimeSpan.FromSeconds(10));
        watch.Reloaded -= Done;
    }

    /// <summary>
    /// Joins headings and text spans in Walk order with " | " and drops every other element, so two
    /// text lines read "You: 0 | Everyone together: 0".
    /// </summary>
    private static string Texts(Screen screen) => string.Join(" | ", screen.Walk().Select(w => w.element switch
    {
        HeadingElement heading => heading.Text,
        TextElement text => string.Concat(text.Spans.Select(s => s.Text)),
        _ => null,
    }).OfType<string>());

    /// <summary>Answers the weather template's two requests as Open-Meteo would.</summary>
    private sealed class OpenMeteo : HttpMessageHandler
    {
        /// <summary>
        /// The reply is chosen by host alone: a host starting with "geocoding" gets one place
        /// result, and any other host gets current weather.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(request.RequestUri!.Host.StartsWith("geocoding", StringComparison.Ordinal)
                    ? """{"results":[{"name":"Lisbon","country":"Portugal","latitude":38.72,"longitude":-9.13}]}"""
                    : """{"current":{"temperature_2m":18.5,"wind_speed_10m":12.0,"weather_code":1},"current_units":{"temperature_2m":"°C","wind_speed_10m":"km/h"}}""",
                    Encoding.UTF8, "application/json"),
            });
    }
}
