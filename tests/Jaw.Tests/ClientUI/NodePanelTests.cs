/*
 * Renders NodePanel with bUnit and hands it a fake source that describes three invented nodes,
 * each looked up by host. It checks the order in which the panel recommends nodes, including one
 * that is learned only from another node's export. It then types in a real TestNode's address. If
 * none of the other nodes knows that node, the panel asks for confirmation first. Once trusted,
 * the connection registers and the node is saved as home.
 */
using Bunit;
using Jaw.Client.UI.Identity;
using Jaw.Client.UI.Network;
using Jaw.Client.UI.Pages;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Records;
using Microsoft.Extensions.DependencyInjection;

namespace Jaw.Tests.ClientUI;

public class NodePanelTests
{
    /// <summary>
    /// This is the ceiling for each bUnit wait, so a slow render fails the test instead of hanging
    /// it.
    /// </summary>
    static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    /// <summary>Nodes' web pages as a probe reads them: each node by its host, what it says of itself,
    /// the records it exports and the nodes it knows.</summary>
    sealed class Nodes(Dictionary<string, (NodeInfo Info, NodeRecord[] Exports)> pages, HashSet<NodeId> known) : INodeProbe, IBootstrapSource
    {
        /// <summary>
        /// The test fills this list; LoadAsync serves it stamped with the current time.
        /// </summary>
        public List<NodeRecord> Bootstrap { get; } = [];
        public Task<BootstrapList> LoadAsync(CancellationToken cancellationToken) => Task.FromResult(new BootstrapList(DateTimeOffset.UtcNow, Bootstrap));
        public TimeSpan TimeoutFor(Uri baseAddress) => NodeRecommender.ProbeTimeout;
        /// <summary>
        /// Pages are keyed by host only, so probing a host that is not in the dictionary throws
        /// KeyNotFoundException.
        /// </summary>
        public Task<NodeInfo> ProbeAsync(Uri baseAddress, CancellationToken cancellationToken) => Task.FromResult(pages[baseAddress.Host].Info);
        public Task<PublicHandleInfo?> QueryHandleAsync(Uri baseAddress, string handle, CancellationToken cancellationToken) => Task.FromResult<PublicHandleInfo?>(null);
        /// <summary>
        /// The answer's second field is true exactly when the node is in the known set; the last
        /// two fields are always false.
        /// </summary>
        public Task<KnownNodeInfo?> AskAboutNodeAsync(Uri baseAddress, NodeId node, CancellationToken cancellationToken) =>
            Task.FromResult<KnownNodeInfo?>(new(node.ToString(), known.Contains(node), false, false));
        /// <summary>
        /// Exports are how Charlie is found: it appears only in Alpha's list, never in the
        /// bootstrap list.
        /// </summary>
        public Task<BootstrapList?> ExportNodesAsync(Uri baseAddress, CancellationToken cancellationToken) =>
            Task.FromResult<BootstrapList?>(new(DateTimeOffset.UtcNow, pages[baseAddress.Host].Exports));
        public Task<IReadOnlyDictionary<NodeId, Jaw.Core.Profiles.NodeProfile>?> ExportProfilesAsync(Uri baseAddress, CancellationToken cancellationToken) =>
            Task.FromResult<IReadOnlyDictionary<NodeId, Jaw.Core.Profiles.NodeProfile>?>(null);
    }

    /// <summary>
    /// Each record gets a freshly generated key, so every run produces new node ids.
    /// </summary>
    static NodeRecord Record(string host) =>
        NodeRecord.Create(SigningKeyPair.Generate(), [$"wss://{host}/ws/peer"], 1, DateTimeOffset.UtcNow);

    /// <summary>
    /// Uptime is passed in whole seconds, for example eight days gives 691200, and the display name
    /// goes last.
    /// </summary>
    static NodeInfo Info(NodeRecord record, string name, TimeSpan up, int peers) =>
        new(record.Id.ToString(), "", 1, "jaw", peers, 0, 10, 100, (long)up.TotalSeconds, name);

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task ThePanelRecommendsTheNodesItKnowsAndWarnsAboutOneNoOtherKnows(bool vouched)
    {
        await using var node = new TestNode();
        NodeRecord alpha = Record("alpha.example"), bravo = Record("bravo.example"), charlie = Record("charlie.example");
        // Charlie is only known to Alpha; Alpha knows the node typed in when it vouches for it.
        var nodes = new Nodes(new()
        {
            ["alpha.example"] = (Info(alpha, "Alpha", TimeSpan.FromDays(8), 5), [charlie]),
            ["bravo.example"] = (Info(bravo, "Bravo", TimeSpan.FromMinutes(1), 0), []),
            ["charlie.example"] = (Info(charlie, "Charlie", TimeSpan.FromDays(2), 1), []),
        }, vouched ? [node.Record.Id] : []);
        // The bootstrap order is Bravo then Alpha, yet the panel is expected to show Alpha,
        // Charlie, Bravo. That expected order follows uptime and peer counts (8 days and 5 peers,
        // 2 days and 1 peer, 1 minute and 0 peers), not this list.
        nodes.Bootstrap.AddRange([bravo, alpha]);
        await using var client = HomeTests.Client(new Person.MemoryKeyStore());
        // The same fake object is registered as both the probe and the bootstrap source.
        client.Services.AddSingleton<INodeProbe>(nodes);
        client.Services.AddSingleton<IBootstrapSource>(nodes);
        // An identity exists before the panel renders, so it can register once a node is chosen.
        await client.Services.GetRequiredService<IdentityService>().CreateAsync("correct horse battery", "Ana");

        var panel = client.Render<NodePanel>();
        panel.WaitForAssertion(() => Assert.Equal(["Alpha", "Charlie", "Bravo"],
            panel.FindAll(".node-list li .node-meta > strong:first-child").Select(s => s.TextContent)), Wait);

        // The typed address is the TestNode, which appears in no export; only the vouched case
        // puts its id into the known set.
        panel.Find("form input").Change($"127.0.0.1:{node.Port}");
        panel.Find("form").Submit();
        var connection = client.Services.GetRequiredService<NodeConnection>();
        if (!vouched)
        {
            panel.WaitForAssertion(() => Assert.Contains("Are you sure about this node?", panel.Markup), Wait);
            Assert.Contains("None of the 2 other nodes that answered knows it.", panel.Markup);
            // While the warning is shown, the panel has not registered with the node.
            Assert.NotEqual(ConnectionState.Registered, connection.State);
            panel.FindAll("button").Single(b => b.TextContent == "I trust this node").Click();
        }
        // Registered, it becomes the home node.
        var home = client.Services.GetRequiredService<HomeNodeMemory>();
        // Polls the saved home node; the call blocks on LoadAsync inside each poll until it names
        // the TestNode.
        await Person.Until(() => home.LoadAsync().Result?.Node == node.Record.Id);
        Assert.Equal(ConnectionState.Registered, connection.State);
        // After registration the warning is gone, in both the vouched and the confirmed case.
        Assert.DoesNotContain("Are you sure about this node?", panel.Markup);
    }
}
