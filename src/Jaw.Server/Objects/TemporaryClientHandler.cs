/*
 * Answers a registered user's disappearing-message frames, routing each to TemporaryStore and
 * turning store refusals and malformed bodies into BadRequest responses. Posts pass a per-account
 * sliding one-minute limit before the store sees them. A post or pickup is passed on to the room's
 * other hosts only when the store reports it as Added. Fetching needs the room to be hosted here,
 * and changing a budget needs a node owner.
 */
using Jaw.Core.Identity;
using Jaw.Core.Objects;
using Jaw.Core.Protocol;
using Jaw.Server.Rooms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Jaw.Server.Objects {
    /// <summary>
    /// Answers a signed-in client's disappearing-message requests over the control session: post an
    /// entry, fetch what's held, collect a pickup, ask for a room's caps, and let its owner change
    /// them.
    /// </summary>
    public sealed class TemporaryClientHandler {
        private readonly ObjectStore Rooms;
        private readonly RoomForwarder Forwarder;
        private readonly TimeProvider Time;
        private readonly NodeOwners Owners;

        /// <summary>More than this posts in a minute, by one account, refused without being counted.</summary>
        public const int MaxEntriesPerMinute = 3000;

        /// <summary>
        /// Each account's post times in Unix milliseconds, oldest at the front, since they are only
        /// ever enqueued with the current time; read and changed only under _postsLock.
        /// </summary>
        private readonly Dictionary<UserId, Queue<long>> _posts = new();
        private readonly Lock _postsLock = new();

        public TemporaryClientHandler(TemporaryStore store, ObjectStore rooms, RoomForwarder forwarder, TimeProvider time, NodeOwners owners) {
            Store = store;
            Rooms = rooms;
            Forwarder = forwarder;
            Time = time;
            Owners = owners;
        }

        /// <summary>The store.</summary>
        public TemporaryStore Store { get; }

        /// <summary>True when a frame is the disappearing-message ones.</summary>
        public static bool Owns(FrameType type)
            => type is FrameType.PostTemporaryEntry or FrameType.FetchTemporaryEntries or FrameType.CollectTemporaryEntry or FrameType.GetTemporaryBudget or FrameType.SetTemporaryBudget;

        /// <summary>
        /// Counts a post against the account's minute, first.
        /// </summary>
        /// <returns>True when the post is allowed; false when the account has posted too much this minute.</returns>
        private bool TryCountEntry(UserId user) {
            // Read once, so pruning and counting in this call all use the same instant.
            long now = Time.GetUtcNow().ToUnixTimeMilliseconds();
            lock(_postsLock) {
                // Drops every account whose latest post is over a minute old, or that has none, so
                // idle accounts don't stay in the map; ToList snapshots the matches before
                // removing.
                foreach(var (key, queue) in _posts.Where(p => p.Value.Count == 0 || now - p.Value.Last() > 60_000).ToList())
                    _posts.Remove(key);
                if(!_posts.TryGetValue(user, out var counter))
                    _posts[user] = counter = new Queue<long>();
                // A time exactly 60,000 ms old still counts. With 3000 posts stamped at t=0, a
                // post at t=60,000 is refused, but one at t=60,001 clears them all and is allowed.
                while(counter.Count > 0 && now - counter.Peek() > 60_000)
                    counter.Dequeue();
                // A refused post is not enqueued, so retrying while at the limit does not push the
                // window further out.
                if(counter.Count >= MaxEntriesPerMinute)
                    return false;
                counter.Enqueue(now);
                return true;
            }
        }

        /// <summary>Answers one request, or says why not.</summary>
        public Frame Handle(UserId user, bool registered, Frame frame) {
            // A null frame throws even for an unregistered user.
            ArgumentNullException.ThrowIfNull(frame);
            if(!registered)
                return Status(ClientStatus.NotRegistered, "Register with this node first.");
            try {
                switch(frame.Type) {
                    case FrameType.PostTemporaryEntry: {
                        // Counted before the store checks the body, so posts the store refuses
                        // still use up the minute.
                        if(!TryCountEntry(user))
                            return Status(ClientStatus.Refused, "Slow down: too many disappearing messages in the last minute.");
                        // Passes true, where entries received from peers in TemporarySync pass
                        // false.
                        TemporaryOutcome<TemporaryEntry> outcome = Store.AddEntry(frame.Body, true);
                        if(outcome.Result == TemporaryResult.Refused)
                            return Status(ClientStatus.BadRequest, outcome.Problem ?? "Refused.");
                        // Any result other than Refused or Added answers Ok but forwards nothing.
                        if(outcome.Result == TemporaryResult.Added)
                            Forward(outcome.Value!.Room, [frame.Body], []);
                        return Status(ClientStatus.Ok, "Posted.");
                    }
                    case FrameType.FetchTemporaryEntries: {
                        TemporaryMessages.Fetch asked = TemporaryMessages.DecodeFetch(frame.Body);
                        // Only rooms this node hosts can be paged; asked.After is handed to
                        // Store.Page unchanged.
                        if(!Rooms.IsHosted(asked.Room))
                            return Status(ClientStatus.NotFound, "Ask this node to host the room first.");
                        TemporaryMessages.Page page = Store.Page(asked.Room, asked.After);
                        return new Frame(FrameType.TemporaryEntryList, body: TemporaryMessages.Encode(page));
                    }
                    case FrameType.CollectTemporaryEntry: {
                        TemporaryOutcome<TemporaryPickup> outcome = Store.AddPickup(frame.Body);
                        if(outcome.Result == TemporaryResult.Refused)
                            return Status(ClientStatus.BadRequest, outcome.Problem ?? "Refused.");
                        if(outcome.Result == TemporaryResult.Added)
                            Forward(outcome.Value!.Room, [], [frame.Body]);
                        return Status(ClientStatus.Ok, "Collected.");
                    }
                    case FrameType.GetTemporaryBudget: {
                        // The whole body is the room id. No hosting or owner check applies, so any
                        // registered user can read any room's budget.
                        SealedObjectId room = new(frame.Body);
                        return new Frame(FrameType.TemporaryBudget, body: TemporaryMessages.Encode(new TemporaryMessages.Budget(room, Store.BudgetOf(room), Store.BytesOf(room), Store.HasOwnBudget(room))));
                    }
                    case FrameType.SetTemporaryBudget: {
                        // Checked before decoding, so a non-owner gets this answer even when the
                        // body is malformed.
                        if(!Owners.IsOwner(user))
                            return Status(ClientStatus.BadRequest, "Only this node's owners can change a room's space.");
                        TemporaryMessages.SetBudget asked = TemporaryMessages.DecodeSetBudget(frame.Body);
                        Store.SetBudget(asked.Room, asked.Bytes);
                        return Status(ClientStatus.Ok, "Saved.");
                    }
                    default:
                        return Status(ClientStatus.BadRequest, "Unknown request.");
                }
            } catch(Exception error) when (error is FormatException or ArgumentException) {
                return Status(ClientStatus.BadRequest, error.Message);
            }
        }

        /// <summary>Passes what was just accepted on to the room's hosts elsewhere.</summary>
        private void Forward(SealedObjectId room, IReadOnlyList<byte[]> entries, IReadOnlyList<byte[]> pickups) {
            // TemporarySync.Frames yields the pickup batches before the entry batches.
            foreach(var frame in TemporarySync.Frames(room, entries, pickups))
                Forwarder.ForwardFrame(room, frame);
        }

        /// <summary>
        /// Every answer except a fetched page or a budget is a Response frame holding a status and
        /// a message.
        /// </summary>
        private static Frame Status(ClientStatus status, string message)
            => new(FrameType.Response, body: ClientMessages.Encode(new ClientMessages.Response(status, message)));
    }
}
