/*
 * Renders the client's pages with bUnit over the services that AddJawClient registers. The
 * host-side services are registered in memory: a key store, a local store, a wipe that does
 * nothing, fast vault parameters and a bootstrap file from the test output. The tests check that a
 * new account shows 24 recovery words and that a wrong passphrase shows an alert and leaves the
 * identity Locked. They also check that every type injected into the listed pages and panels
 * resolves from the container.
 */
using System.Reflection;
using Bunit;
using Jaw.Client.UI;
using Jaw.Client.UI.Identity;
using Jaw.Client.UI.Messaging;
using Jaw.Client.UI.Network;
using Jaw.Client.UI.Pages;
using Jaw.Client.UI.Shell;
using Jaw.Core.Crypto;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace Jaw.Tests.ClientUI;

public class HomeTests
{
    /// <summary>
    /// The limit for each WaitForAssertion.
    /// </summary>
    static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Vault parameters of 8 KiB, one iteration and one lane, so that keys are quick to derive in
    /// tests.
    /// </summary>
    internal static readonly VaultParameters Fast = new(MemoryKiB: 8, Iterations: 1, Parallelism: 1);

    sealed class NoWipe : IDeviceWipe
    {
        /// <summary>
        /// Completes at once and wipes nothing.
        /// </summary>
        public ValueTask WipeAsync() => default;
    }

    /// <summary>The client's screens over AddJawClient, with what a host adds kept in memory.</summary>
    internal static BunitContext Client(IKeyStore keys)
    {
        var context = new BunitContext();
        // In Loose mode, JavaScript interop calls that were not set up return defaults instead of
        // failing the render.
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        context.Services.AddJawClient();
        // The key store comes from the caller, so a test can create an account in it before
        // rendering.
        context.Services.AddSingleton(keys);
        context.Services.AddSingleton<ILocalStore>(new Person.MemoryStore());
        context.Services.AddSingleton<IDeviceWipe>(new NoWipe());
        context.Services.AddSingleton(Fast);
        // The bootstrap source reads bootstrap.jaw from the test's output folder.
        context.Services.AddSingleton<Jaw.Client.UI.Network.IBootstrapSource>(new Jaw.Bots.FileBootstrapSource(Path.Combine(AppContext.BaseDirectory, "bootstrap.jaw")));
        return context;
    }

    [Fact]
    public async Task TheOnboardingPageRendersAndANewAccountShowsItsTwentyFourWords()
    {
        await using var client = Client(new Person.MemoryKeyStore());
        var home = client.Render<Home>();
        home.WaitForAssertion(() => Assert.Contains("Create account", home.Markup), Wait);

        // The input limited to 64 characters is the display-name field; the two password inputs
        // are the passphrase and its repeat.
        home.Find("input[maxlength='64']").Change("Ana");
        home.FindAll("input[type=password]")[0].Change("correct horse battery");
        home.FindAll("input[type=password]")[1].Change("correct horse battery");
        home.Find("form").Submit();
        // Waits until the recovery phrase list shows 24 items.
        home.WaitForAssertion(() => Assert.Equal(24, home.FindAll("ol.recovery-phrase li").Count), Wait);
    }

    [Fact]
    public async Task AWrongPassphraseDoesNotUnlock()
    {
        var keys = new Person.MemoryKeyStore();
        // The account is created and its service disposed before rendering, so Home finds an
        // existing locked account and shows "Welcome back".
        using (var first = new IdentityService(keys, Fast))
            await first.CreateAsync("correct horse battery");
        await using var client = Client(keys);
        var home = client.Render<Home>();
        home.WaitForAssertion(() => Assert.Contains("Welcome back", home.Markup), Wait);

        home.Find("input[type=password]").Change("not my passphrase");
        home.Find("form").Submit();
        home.WaitForAssertion(() => Assert.Equal("That passphrase didn't unlock this account.", home.Find("[role=alert]").TextContent), Wait);
        // The wrong passphrase leaves the rendered client's IdentityService Locked.
        Assert.Equal(IdentityState.Locked, client.Services.GetRequiredService<IdentityService>().State);
    }

    [Fact]
    public async Task AddJawClientGivesEveryServiceHomeItsPanelsAndAppShellInject()
    {
        await using var client = Client(new Person.MemoryKeyStore());
        // Collects the types of every [Inject] property, public or not, across the listed
        // components, each type once.
        var injected = new[] { typeof(Home), typeof(NodePanel), typeof(HandlePanel), typeof(LinkDeviceForm), typeof(RestoreForm), typeof(RemoveAccount), typeof(AppShell) }
            .SelectMany(page => page.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            .Where(p => p.IsDefined(typeof(InjectAttribute)))
            .Select(p => p.PropertyType).Distinct().ToList();
        Assert.Contains(typeof(AccountSession), injected);
        Assert.Contains(typeof(PeopleLookup), injected);
        // GetRequiredService throws for an unregistered type, so any service that AddJawClient and
        // Client leave out fails the test.
        foreach (var service in injected)
            Assert.NotNull(client.Services.GetRequiredService(service));
    }
}
