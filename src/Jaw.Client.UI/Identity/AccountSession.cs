/*
 * Ends an account's use of this device in one of three strengths: choosing another node, signing
 * out, or removing its local data. Each method shuts down collaborators passed to the constructor,
 * and optional ones left null are skipped. Signing out and removal both stop folder sync and
 * disconnect from the node before touching local state. Locking or forgetting the identity comes
 * last.
 */
using Jaw.Client.UI.Network;
using Jaw.Client.UI.Messaging;
using Jaw.Client.UI.Worktrees.Sync;

namespace Jaw.Client.UI.Identity;

public sealed class AccountSession
{
    private readonly IdentityService identity;
    private readonly NodeConnection connection;
    private readonly Messenger messenger;
    private readonly RoomService rooms;
    private readonly HomeNodeMemory homeNode;
    private readonly ReadMarkers? readMarkers;
    private readonly ClosedChats? closedChats;
    private readonly FolderSyncService? folderSync;
    private readonly DisappearingMessages? disappearing;

    public AccountSession(
        IdentityService identity,
        NodeConnection connection,
        Messenger messenger,
        RoomService rooms,
        HomeNodeMemory homeNode,
        ReadMarkers? readMarkers = null,
        ClosedChats? closedChats = null,
        FolderSyncService? folderSync = null,
        DisappearingMessages? disappearing = null)
    {
        this.identity = identity;
        this.connection = connection;
        this.messenger = messenger;
        this.rooms = rooms;
        this.homeNode = homeNode;
        this.readMarkers = readMarkers;
        this.closedChats = closedChats;
        this.folderSync = folderSync;
        this.disappearing = disappearing;
    }

    /// <summary>
    /// Forgets the remembered home node before disconnecting, and leaves identity, rooms and
    /// history alone.
    /// </summary>
    public async Task ChooseAnotherNodeAsync()
    {
        await homeNode.ForgetAsync();
        await connection.DisconnectAsync();
    }

    /// <summary>
    /// Resets read markers and closed chats but deletes no stored rooms, history or identity,
    /// unlike RemoveFromThisDeviceAsync.
    /// </summary>
    public async Task SignOutAsync()
    {
        if (folderSync is not null) await folderSync.StopAsync();
        await connection.DisconnectAsync();
        disappearing?.Stop();
        rooms.Stop();
        readMarkers?.Reset();
        closedChats?.Reset();
        messenger.Stop();
        identity.Lock();
    }

    /// <summary>
    /// Deletes each local store only after the connection is closed.
    /// </summary>
    public async Task RemoveFromThisDeviceAsync()
    {
        if (folderSync is not null) await folderSync.StopAsync();
        await connection.DisconnectAsync();
        await homeNode.ForgetAsync();
        if (disappearing is not null) await disappearing.DeleteLocalAsync();
        await rooms.DeleteLocalAsync();
        await messenger.DeleteHistoryAsync();
        await identity.ForgetAsync();
    }
}
