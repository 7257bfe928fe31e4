using Jaw.Client.UI.Identity;
using Jaw.Client.UI.Messaging;
using Jaw.Core;
using Jaw.Core.Identity;
using Jaw.Core.NodeApps;
using static Jaw.Core.NodeApps.NodeAppMessages;
using Jaw.Core.Protocol;
using static Jaw.Core.Protocol.NodeSettingsMessages;
using Microsoft.JSInterop;

namespace Jaw.Client.UI.Network;

/// <summary>
/// A saved cache of this node's endpoint + key, so the page can reconnect without asking.
/// </summary>
public sealed record SavedHomeNode(Uri Endpoint, NodeId Node);
