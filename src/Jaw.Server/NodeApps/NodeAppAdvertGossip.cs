using Jaw.Core.Crypto;
using Jaw.Core.NodeApps;
using Jaw.Core.Protocol;
using Jaw.Core.Records;
using Jaw.Server.Peers;
using Microsoft.Extensions.Logging;
using System;

namespace Jaw.Server.NodeApps {
    /// <summary>
    /// Keeps every peer holding each other's <see cref="NodeAppAdvert"/>s, so a directory shows a
    /// node's apps from any node that knows the node. Keyed by the advertising node's own key
    /// directly: an advert is already a self-signed record, so the index key and the content key
    /// are the same.
    /// </summary>
    public sealed class NodeAppAdvertGossip : RecordGossip<PublicKey, NodeAppAdvert> {
        /// <summary>How many adverts to send at once.</summary>
        public const int MaxPerFrame = 64;

        /// <summary>How many adverts to keep.</summary>
        public const int DefaultMaxAdverts = 10_000;

        /// <summary>Create.</summary>
        public NodeAppAdvertGossip(RecordDirectory<PublicKey, NodeAppAdvert> adverts, ILogger<NodeAppAdvertGossip> logger)
            : base(adverts, logger) { }

        /// <inheritdoc />
        protected override FrameType SummaryFrame => FrameType.NodeAppAdvertSummary;

        /// <inheritdoc />
        protected override FrameType RecordsFrame => FrameType.NodeAppAdverts;

        /// <inheritdoc />
        protected override int MaxRecordsPerFrame => MaxPerFrame;

        /// <inheritdoc />
        protected override PublicKey KeyOf(PublicKey id) => id;

        /// <inheritdoc />
        protected override PublicKey IdOf(PublicKey key) => key;

        /// <inheritdoc />
        protected override byte[] Encode(NodeAppAdvert record) => record.Encode();

        /// <inheritdoc />
        protected override NodeAppAdvert Decode(ReadOnlyMemory<byte> data)
            => NodeAppAdvert.Decode(data);
    }
}
