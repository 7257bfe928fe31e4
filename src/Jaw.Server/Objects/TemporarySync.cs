using Jaw.Core.Objects;
using Jaw.Core.Protocol;
using Jaw.Server.Peers;
using System;
using System.Collections.Generic;

namespace Jaw.Server.Objects {
    /// <summary>
    /// Carries disappearing messages between hosting nodes: a new peer is offered what its peers
    /// hold, and every batch accepted is forwarded once, stamped with the room it belongs in on both
    /// sides.
    /// </summary>
    public sealed class TemporarySync : IPeerProtocol {
        /// <summary>
        /// The store receives forwarded entries and pickups; the room index decides which rooms are
        /// offered to a peer and which forwarded rooms are kept.
        /// </summary>
        private readonly TemporaryStore Store;
        private readonly ObjectStore Rooms;

        public TemporarySync(TemporaryStore store, ObjectStore rooms) {
            Store = store;
            Rooms = rooms;
        }

        public void OnConnected(PeerSession session, PeerManager peers) {
            ArgumentNullException.ThrowIfNull(session);
            // Only rooms shared with this peer are offered, so a new peer never receives another
            // room's held messages.
            foreach(SealedObjectId room in Rooms.RoomsSharedWith(session.PeerId)) {
                (IReadOnlyList<byte[]> entries, IReadOnlyList<byte[]> pickups) = Store.Export(room);
                foreach(var frame in Frames(room, entries, pickups))
                    session.Send(frame);
            }
        }

        public void OnDisconnected(PeerSession session) { }

        /// <inheritdoc />
        public bool TryHandle(PeerSession session, Frame frame, PeerManager peers) {
            ArgumentNullException.ThrowIfNull(frame);
            if(frame.Type != FrameType.TemporaryEntriesForward)
                return false;

            // A body that fails to decode throws here rather than returning false, so the frame is
            // never passed to another protocol.
            TemporaryMessages.Forward received = TemporaryMessages.DecodeForward(frame.Body);
            if(!Rooms.IsHosted(received.Room)) {
                // Not hosted here: the frame is taken but nothing is stored.
                return true;
            }

            // Pickups go in before entries, matching the order Frames sends them in.
            foreach(byte[] bytes in received.Pickups)
                Store.AddPickup(bytes);
            foreach(byte[] bytes in received.Entries)
                Store.AddEntry(bytes, false);
            return true;
        }

        /// <summary>
        /// The frames offering a room's held entries and pickups, each batch small enough to be
        /// accepted whole.
        /// </summary>
        public static IEnumerable<Frame> Frames(SealedObjectId room, IReadOnlyList<byte[]> entries, IReadOnlyList<byte[]> pickups) {
            // Pickups and entries travel in separate frames, each carrying an empty list for the
            // other kind.
            foreach(var batch in TemporaryMessages.Batches(pickups))
                yield return new Frame(FrameType.TemporaryEntriesForward, body: TemporaryMessages.Encode(new TemporaryMessages.Forward(room, Array.Empty<byte[]>(), batch)));
            foreach(var batch in TemporaryMessages.Batches(entries))
                yield return new Frame(FrameType.TemporaryEntriesForward, body: TemporaryMessages.Encode(new TemporaryMessages.Forward(room, batch, Array.Empty<byte[]>())));
        }
    }
}
