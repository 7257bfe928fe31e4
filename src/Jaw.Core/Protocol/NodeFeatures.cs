using System.Collections.Generic;
using System.Formats.Cbor;

namespace Jaw.Core.Protocol;

/// <summary>
/// Optional capability names a node advertises after the handshake. Feature
/// sets evolve freely as independent names.
/// </summary>
public static class NodeFeatures
{
    /// <summary>Encrypted direct messaging between two nodes.</summary>
    public const string DirectMessages = "dm";

    /// <summary>The node serves `@handle` aliases.</summary>
    public const string Handles = "handles";

    /// <summary>The node serves chat rooms.</summary>
    public const string Rooms = "rooms";

    /// <summary>The node can search its room listings.</summary>
    public const string RoomSearch = "room-search";

    /// <summary>The node can link another device to its owner's account.</summary>
    public const string DeviceLinking = "device-linking";

    /// <summary>The node can match a `@handle` prefix to claimed handles.</summary>
    public const string HandleSearch = "handle-search";

    /// <summary>The node can restore history.</summary>
    public const string HistoryRestore = "history-restore";

    /// <summary>The node can store and serve state items.</summary>
    public const string StateItems = "state-items";

    /// <summary>The node can offer downloadable files.</summary>
    public const string Files = "files";

    /// <summary>The node can publish and serve updates.</summary>
    public const string Updates = "updates";

    /// <summary>The node can publish a release list.</summary>
    public const string ReleaseList = "release-list";

    /// <summary>The node can host bots.</summary>
    public const string Bots = "bots";

    /// <summary>The node can purge rooms.</summary>
    public const string RoomPurge = "room-purge";

    /// <summary>The node's settings can be changed by owner request.</summary>
    public const string NodeSettings = "node-settings";

    /// <summary>The node serves profiles.</summary>
    public const string Profiles = "profiles";

    /// <summary>The node serves the second revision of profiles.</summary>
    public const string ProfilesV2 = "profiles-v2";

    /// <summary>The node can show, set, and clear a featured-bots list.</summary>
    public const string FeaturedBots = "featured-bots";

    /// <summary>The node can show, set, and clear a featured-apps list.</summary>
    public const string FeaturedApps = "featured-apps";

    /// <summary>The node supports timed items.</summary>
    public const string TimedItems = "timed-items";

    /// <summary>The node supports room co-owners.</summary>
    public const string RoomOwners = "room-owners";

    /// <summary>The node supports the second revision of room listings.</summary>
    public const string RoomListingsV2 = "room-listings-v2";

    /// <summary>The node supports unlisted bots.</summary>
    public const string UnlistedBots = "unlisted-bots";

    /// <summary>The node supports voice join proofs.</summary>
    public const string VoiceJoinProof = "voice-join-proof";

    /// <summary>The node supports voice or video channels.</summary>
    public const string Voice = "voice";

    /// <summary>The node can attach voice channels to rooms.</summary>
    public const string VoiceChannels = "voice-channels";

    /// <summary>The node supports voice settings.</summary>
    public const string VoiceSettings = "voice-settings";

    /// <summary>The node can carry voice over Tor.</summary>
    public const string VoiceTor = "voice-tor";

    /// <summary>The node carries voice over Tor only.</summary>
    public const string VoiceTorOnly = "voice-tor-only";

    /// <summary>The node supports live rooms.</summary>
    public const string LiveRooms = "live-rooms";

    /// <summary>The node can answer a last-seen query.</summary>
    public const string LastSeen = "last-seen";

    /// <summary>The node supports node apps.</summary>
    public const string NodeApps = "nodeapps";

    /// <summary>The node supports signed object headers.</summary>
    public const string ObjectHeaders = "object-headers";

    /// <summary>The node supports forwarder keys.</summary>
    public const string ForwarderKeys = "forwarder-keys";

    /// <summary>The node supports node-app adverts.</summary>
    public const string NodeAppAdverts = "nodeapp-adverts";

    /// <summary>The node supports node-app network traffic.</summary>
    public const string NodeAppNetwork = "nodeapp-network";

    /// <summary>The node supports temporary entries.</summary>
    public const string TemporaryEntries = "temporary-entries";

    /// <summary>The node supports account expiry.</summary>
    public const string AccountExpiry = "account-expiry";

    /// <summary>The node supports mailbox settings.</summary>
    public const string MailboxSettings = "mailbox-settings";

    /// <summary>The node supports the second revision of room ids.</summary>
    public const string RoomIdsV2 = "room-ids-v2";

    /// <summary>The node supports node-app updates.</summary>
    public const string NodeAppUpdates = "nodeapp-updates";

    /// <summary>The node serves timelines.</summary>
    public const string Timelines = "timelines";

    /// <summary>The node can delete rooms.</summary>
    public const string RoomDelete = "room-delete";

    /// <summary>The most features a decode will accept.</summary>
    public const int MaxFeatures = 64;

    /// <summary>The longest feature name a decode will accept.</summary>
    public const int MaxNameLength = 32;

    /// <summary>The features this build advertises.</summary>
    public static IReadOnlyList<string> All { get; } = new[]
    {
        DirectMessages,
        Handles,
        Rooms,
        RoomSearch,
        DeviceLinking,
        HandleSearch,
        Bots,
        HistoryRestore,
        StateItems,
        Files,
        Updates,
        RoomPurge,
        NodeSettings,
        ReleaseList,
        Profiles,
        FeaturedBots,
        TimedItems,
        RoomOwners,
        RoomListingsV2,
        UnlistedBots,
        LiveRooms,
        LastSeen,
        NodeApps,
        ObjectHeaders,
        ForwarderKeys,
        NodeAppAdverts,
        NodeAppNetwork,
        TemporaryEntries,
        AccountExpiry,
        MailboxSettings,
        RoomIdsV2,
        FeaturedApps,
        ProfilesV2,
        NodeAppUpdates,
        Timelines,
        RoomDelete,
    };

    /// <summary>The features every node has by definition.</summary>
    public static IReadOnlyList<string> Baseline { get; } = new[]
    {
        DirectMessages,
        Handles,
    };
}
