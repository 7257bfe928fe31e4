using Jaw.Client.UI.Identity;
using Jaw.Client.UI.Messaging;
using Jaw.Client.UI.Notifications;
using Jaw.Core;
using Jaw.Core.Identity;
using Jaw.Core.Messages.RelayMessages;
using Jaw.Core.NodeApps;
using Jaw.Core.NodeApps.NodeAppMessages;
using Jaw.Core.Protocol;
using Jaw.Core.Protocol.NodeMessages;
using Jaw.Core.Protocol.NodeSettingsMessages;
using Jaw.Core.Security;
using Microsoft.JSInterop;

namespace Jaw.Client.UI.Network;

/// <summary>
/// A saved cache of this node's endpoint + key, so the page can reconnect without asking.
/// </summary>
public sealed record SavedHomeNode(Uri Endpoint, NodeId Node);
