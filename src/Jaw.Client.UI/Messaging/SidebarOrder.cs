using System;
using System.Collections.Generic;
using System.Formats.Cbor;
using System.Linq;
using Jaw.Core.Objects;

namespace Jaw.Client.UI.Messaging;

/// <summary>
/// The user's own ordering of the chat sidebar. A raw cross-signed OBJECT through the same generic store as
/// every other customization: its own signed lineage, newest valid state wins, every device converges.
/// </summary>
/// <remarks>
/// ONE ordering per purpose, not one per chat. Chat order and rail order are independent things you may both
/// want to curate. Each ordering lists entries by NAMESPACED key: <c>"c:{slot}"</c>
/// for a chat, <c>"r:{room}"</c> for a rail room, the same literal in both contexts.
///
/// Peers converge on the LIST (a newer signed list wins for every device), not on which entries this device can
/// currently see, so the list keeps unknown keys verbatim: a room that has not resynced yet keeps its place
/// until it does. That is what makes the list safe while two devices disagree about what exists.
///
/// <b>Lost edits</b> are a property of any "newest wins" single value. Two
/// devices reordering from the same base means the later one wins and the other reorder is gone.
/// </remarks>
public static class SidebarOrder
{
    /// <summary>Ordering of the group rail (namespace key <c>"r:{room}"</c>).</summary>
    public const string Rail = "rail-order";
    /// <summary>Ordering of the chat sidebar (namespace key <c>"c:{slot}"</c>).</summary>
    public const string Chats = "chat-order";
    /// <summary>Hard cap: the list syncs everywhere and must not be used as a bandwidth lever.</summary>
    public const int MaxEntries = 200;
    /// <summary>Per-entry key cap: a key is a namespaced thread identity, never content.</summary>
    public const int MaxKeyLength = 70;

    /// <summary>The namespaced key a group rail ordering carries for one room.</summary>
    public static string RailKey(SealedObjectId room)
    {
        ArgumentNullException.ThrowIfNull(room);
        return "r:" + room;
    }

    /// <summary>
    /// Canonical on-the-wire form: a definite-length CBOR array of distinct, non-empty, capped keys.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="keys"/> is null.</exception>
    public static byte[] Encode(IEnumerable<string> keys)
    {
        ArgumentNullException.ThrowIfNull(keys);
        // Keys are filtered before Distinct and Take, so an empty or over-long key never uses up
        // one of the 200 slots, and a repeated key keeps its first position.
        var kept = keys.Where(k => k.Length > 0 && k.Length <= MaxKeyLength)
            .Distinct(StringComparer.Ordinal)
            .Take(MaxEntries)
            .ToList();
        // Canonical mode with a definite-length array means the same kept list always encodes to
        // the same bytes, whichever device writes it.
        CborWriter w = new(CborConformanceMode.Canonical, convertIndefiniteLengthEncodings: false, allowMultipleRootLevelValues: false);
        // Definite length needs the count up front, which is why the keys are materialized into a
        // list first.
        w.WriteStartArray(kept.Count);
        foreach (var key in kept)
        {
            w.WriteTextString(key);
        }
        w.WriteEndArray();
        return w.Encode();
    }

    /// <summary>
    /// The saved list back from <see cref="Encode"/>'s form, with the same caps applied: none saved,
    /// or bytes that aren't such a list, read as an empty list (everything in its incoming order).
    /// </summary>
    public static IReadOnlyList<string> Decode(byte[]? data)
    {
        if (data is null) return [];
        try
        {
            var r = new CborReader(data, CborConformanceMode.Canonical);
            var count = r.ReadStartArray() ?? throw new FormatException("Indefinite list.");
            // Past the cap nothing more is read; a longer list never came from Encode.
            if (count > MaxEntries) return [];
            var keys = new List<string>(count);
            for (var i = 0; i < count; i++) keys.Add(r.ReadTextString());
            r.ReadEndArray();
            return keys.Where(k => k.Length > 0 && k.Length <= MaxKeyLength).Distinct(StringComparer.Ordinal).ToList();
        }
        catch (Exception ex) when (ex is CborContentException or InvalidOperationException or FormatException)
        {
            return [];
        }
    }

    /// <summary>
    /// Orders <paramref name="items"/> by the saved list WITHOUT forgetting anything the list omits: every
    /// unlisted item first (new chats stay visible and findable), then the ordered ones in saved order. Match each
    /// by its own namespaced key (<c>"c:"</c>/<c>"r:"</c>): the list holds literals, so comparing a bare slot id
    /// against a chat order matches only by coincidence. Keys unknown here are skipped, never hiding an item.
    /// </summary>
    /// <typeparam name="T">The ordered item (a slot id, a room event, ...).</typeparam>
    /// <param name="items">What to order.</param>
    /// <param name="keyOf">The item's NAMESPACED key (e.g. <see cref="RailKey"/> output).</param>
    /// <param name="order">The saved list.</param>
    /// <exception cref="ArgumentNullException">Any argument is null.</exception>
    public static List<T> Apply<T>(IEnumerable<T> items, Func<T, string> keyOf, IReadOnlyList<string> order)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(keyOf);
        ArgumentNullException.ThrowIfNull(order);
        // TryAdd keeps the first index when a key repeats, so a duplicate in a received list never
        // moves an item later than its first listing.
        var place = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var i = 0; i < order.Count; i++)
        {
            place.TryAdd(order[i], i);
        }
        // Materialized once because the two passes below each enumerate it; a lazy source would
        // otherwise be read twice.
        var all = items.ToList();
        List<T> result = [];
        // Unlisted items come first in their incoming order. With an empty order list, every item
        // lands here and the output equals the input.
        result.AddRange(all.Where(i => !place.ContainsKey(keyOf(i))));
        // OrderBy is stable, so two items that share one key keep their relative input order at
        // that place.
        result.AddRange(all.Where(i => place.ContainsKey(keyOf(i))).OrderBy(i => place[keyOf(i)]));
        return result;
    }

    /// <summary>
    /// Moves <paramref name="key"/> directly above <paramref name="before"/> (the end when <see langword="null"/>
    /// or not shown) IN <paramref name="shown"/> ORDER: the drop gesture. Returns <see langword="null"/> when
    /// nothing changes (a no-op is not an edit; a drop onto itself writes nothing).
    /// </summary>
    /// <param name="shown">The currently rendered keys, in order.</param>
    /// <param name="key">The dragged key.</param>
    /// <param name="before">The drop target, or <see langword="null"/> for the end.</param>
    /// <exception cref="ArgumentNullException"><paramref name="shown"/> is null.</exception>
    public static List<string>? MoveBefore(IReadOnlyList<string> shown, string key, string? before)
    {
        ArgumentNullException.ThrowIfNull(shown);
        // A drop onto itself, or a dragged key that is not rendered, returns null before any list
        // is built.
        if (key == before || !shown.Contains(key))
        {
            return null;
        }
        var result = shown.Where(k => k != key).ToList();
        // A target missing from the list without the dragged key gives -1, which falls through to
        // the end the same way a null target does.
        var at = before is null ? -1 : result.IndexOf(before);
        result.Insert(at < 0 ? result.Count : at, key);
        // Dropping a key just above its current successor rebuilds the same sequence, so null
        // reports it as no edit.
        return result.SequenceEqual(shown) ? null : result;
    }

    /// <summary>
    /// Moves <paramref name="key"/> one slot later (<c>by = +1</c>) or earlier (<c>by = -1</c>) IN
    /// <paramref name="shown"/> ORDER: the accessible alternative to dragging. Returns
    /// <see langword="null"/> at either end.
    /// </summary>
    /// <param name="shown">The currently rendered keys, in order.</param>
    /// <param name="key">The key to move.</param>
    /// <param name="by">The signed distance; clamped to the ends.</param>
    /// <exception cref="ArgumentNullException"><paramref name="shown"/> is null.</exception>
    public static List<string>? MoveBy(IReadOnlyList<string> shown, string key, int by)
    {
        ArgumentNullException.ThrowIfNull(shown);
        // Only the first occurrence is found; with shown = [a, b, c], key c and by = +1, at = 2
        // clamps back to 2 and the call returns null.
        var at = shown.ToList().IndexOf(key);
        if (at < 0)
        {
            return null;
        }
        // Clamping lets any distance work: at = 1, by = -5 in a three-entry list gives to = 0. A
        // list holding only the key clamps to 0 and returns null.
        var to = Math.Clamp(at + by, 0, shown.Count - 1);
        if (to == at)
        {
            return null;
        }
        var result = shown.ToList();
        result.RemoveAt(at);
        result.Insert(to, key);
        return result;
    }
}
