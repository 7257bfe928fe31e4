using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Protocol;
using Jaw.Core.Records;
using Microsoft.Extensions.Logging;

namespace Jaw.Server.Peers;

/// <summary>Each user's signed device list, spread so senders seal to every device and nodes can tell which devices
/// speak for a user (profiles and listings are kept only when a device on the list signed them).</summary>
public sealed class DeviceListGossip : RecordGossip<UserId, DeviceList>
{
    /// <summary>
    /// Caps how many device lists one records frame carries; a list with its certificates and encryption keys runs to
    /// several kilobytes.
    /// </summary>
    public const int MaxPerFrame = 64;

    public DeviceListGossip(RecordDirectory<UserId, DeviceList> directory, ILogger<DeviceListGossip> logger)
        : base(directory, logger)
    {
    }

    protected override FrameType SummaryFrame => FrameType.DeviceListSummary;
    protected override FrameType RecordsFrame => FrameType.DeviceLists;
    protected override int MaxRecordsPerFrame => MaxPerFrame;
    protected override PublicKey KeyOf(UserId id) => id.Key;
    protected override UserId IdOf(PublicKey key) => new(key);
    protected override byte[] Encode(DeviceList record) => record.Encode();
    protected override DeviceList Decode(ReadOnlyMemory<byte> data) => DeviceList.Decode(data);
}
