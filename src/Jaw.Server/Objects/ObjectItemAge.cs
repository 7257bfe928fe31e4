using Jaw.Core.Objects;
using Jaw.Core.Rooms;
using Jaw.Server.Storage.History;

namespace Jaw.Server.Objects;

/// <summary>
/// What the server knows about an item's age. <c>SentAt</c> is the sender's clock, so it
/// is only taken where it can be checked. Otherwise the item is dated by its arrival.
/// </summary>
public static class ObjectItemAge
{
    /// <summary>The item is refused.</summary>
    public const long Refused = -1;

    /// <summary>Timestamp the item with when the server took it in.</summary>
    public const long ByArrival = 0;

    /// <summary>
    /// Refused when its sender's clock is impossible, or it is older than we keep.
    /// Group bases and rooms are dated by their arrival.
    /// </summary>
    public static long Check(SealedItem item, ItemSource source, DateTimeOffset now, HistoryOptions options)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(options);

        var nowMs = now.ToUnixTimeMilliseconds();
        var skew = (long)options.ClockSkew.TotalMilliseconds;
        // Math.Min keeps oldest at zero or above and stops a very large MaxAge from overflowing.
        // With now at 1,000,000 ms and MaxAge at 2,000,000 ms, oldest is 0.
        var oldest = nowMs - (long)Math.Min(options.MaxAge.TotalMilliseconds, nowMs);

        long Timed(long sentAt, bool state)
        {
            // Any source may be ahead of the server clock only by up to the skew.
            if (sentAt > nowMs + skew) return Refused;                               // from the future
            // App items must sit within the skew on both sides. With now at 10,000 ms and skew
            // at 2,000 ms, only 8,000 to 12,000 passes.
            if (source == ItemSource.App && sentAt < nowMs - skew) return Refused; // backdated
            // State items are exempt from the age limit, so an old profile or roster stays
            // acceptable.
            if (!state && sentAt < oldest) return Refused;                           // too old to keep
            return sentAt;
        }

        switch (item.Type)
        {
            // Accepted only with a valid receipt, so the owner's clock is trusted.
            case SealedItemType.TimedEncrypted:
            case SealedItemType.TimedEncryptedState:
            case SealedItemType.SignedTimedEncrypted:
            case SealedItemType.SignedTimedEncryptedState:
                return item.HasValidReceipt ? Timed(item.SentAt, item.IsState) : Refused;

            // Pinned. Arrival order is the only order nobody can counterfeit.
            case SealedItemType.EncryptedState:
                return ByArrival;

            // Dated by the request's own timestamp and checked against History:MaxAge.
            case SealedItemType.KeyRequest:
                try
                {
                    var request = RoomKeyRequest.FromItem(item);
                    // A SentAt of zero or below is refused, and passing false means the age limit
                    // always applies to requests.
                    return request.SentAt > 0 ? Timed(request.SentAt, false) : Refused;
                }
                catch (FormatException)
                {
                    return Refused;
                }

            // Pinned with the rest of the room's state.
            case SealedItemType.Header:
                return ByArrival;

            // Types not listed are accepted only from App or Migration, and are then dated by
            // arrival.
            default:
                return source is ItemSource.App or ItemSource.Migration
                    ? ByArrival
                    : Refused;
        }
    }
}
