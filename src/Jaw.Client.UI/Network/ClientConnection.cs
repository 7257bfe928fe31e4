using System;
using System.Collections.Generic;
using Jaw.Core.Bots;
using Jaw.Core.Identity;
using Jaw.Core.Protocol;
using static Jaw.Core.Protocol.ClientMessages;
using static Jaw.Core.Protocol.MailboxMessages;
using static Jaw.Core.Protocol.HandleMessages;
using static Jaw.Core.Protocol.RoomMessages;
using static Jaw.Core.Protocol.FileMessages;
using static Jaw.Core.Protocol.ReleaseMessages;
using static Jaw.Core.Protocol.NodeSettingsMessages;

namespace Jaw.Client.UI.Network;

/// The answer to one request: the client's status, its words, and, where the request
/// asked, its answer.
public sealed record NodeReply(
    ClientStatus Status,
    string Message,
    LookupResult? Lookup = null,
    IReadOnlyList<MailboxMessages.Item>? Mailbox = null,
    Result? Handle = null,
    RoomMessages.Items? RoomItems = null,
    Jaw.Core.Protocol.RoomMessages.Directory? Directory = null,
    IReadOnlySet<string>? Features = null,
    bool StaleDevices = false,
    IReadOnlyList<Result>? Handles = null,
    HistoryInfo? History = null,
    IReadOnlyList<BotProfile>? Bots = null,
    byte[]? BotProfileBytes = null,
    byte[]? Piece = null,
    Limits? FileLimits = null,
    byte[]? Data = null,
    NodeUpdate? NodeUpdate = null,
    Info? NodeSettings = null,
    IReadOnlyList<NodeId>? Hosts = null,
    IReadOnlySet<UserId>? RoomOwners = null)
{
    /// <summary>
    /// Only ClientStatus.Ok counts as success; every other status reads as not Ok. The answer
    /// fields default to null (StaleDevices to false), so a null field may mean either a failed
    /// request or one that never asked for that answer.
    /// </summary>
    public bool Ok => Status == ClientStatus.Ok;
}

/// The node at an endpoint did not present the identity we expected.
public sealed record NodeChange(Uri Endpoint, NodeId Expected, NodeId Answered);
