using Jaw.Core.Identity;
using Jaw.Core.Objects;

namespace Jaw.Core.Rooms;

/// <summary>
/// The ordering of a <see cref="RoomOwnershipRecord"/> log, and the
/// derived questions a room engine asks: who does the room consider a
/// member at a given moment, and who is entitled to sign its next
/// epoch.
/// Pure functions of the log: every peer computes the same answer
/// from the same records, so it can live in this core rather than in
/// any one room kind.
/// They interpret grants, returns, removals once enacted, their
/// cancellations and step-downs.
/// </summary>
public static class RoomOwnershipLog
{
	/// <summary>
	/// How long an enacted removal has to have been seen before it
	/// takes effect.
	/// </summary>
	public static readonly TimeSpan RemovalWait = TimeSpan.FromDays(3);
	private sealed class ByteOrder : IComparer<byte[]>
	{
		public static readonly ByteOrder Instance = new();
		/// <summary>
		/// Lexicographic byte order, a shorter prefix first, giving a total order on ids for
		/// tie-breaks.
		/// </summary>
		public int Compare(byte[]? x, byte[]? y) => x.AsSpan().SequenceCompareTo(y);
	}

	/// <summary>
	/// Reconstructing seniority, oldest first, starting from the
	/// creator of the room at position 0 and following each
	/// keyholder's grants in the order they were made.
	/// A returned grant's target takes seniority from the return,
	/// otherwise what they were given long ago would outrank the
	/// keyholders who have spent the time since; the grants they made
	/// before it are still followed from their old place.
	/// </summary>
	public static IReadOnlyList<UserId> Seniority(
		UserId creator,
		IEnumerable<RoomOwnershipRecord> records)
	{
		ArgumentNullException.ThrowIfNull(creator);
		ArgumentNullException.ThrowIfNull(records);
		var grants = records
			.Where(r => r.Change == OwnershipChange.Grant)
			.ToList();
		// Only the latest return per target counts, ordered by time and then by id bytes, so every
		// peer picks the same one.
		var back = grants
			.Where(IsReturn)
			.GroupBy(g => g.Target)
			.ToDictionary(
				g => g.Key,
				g => g.OrderBy(r => r.At).ThenBy(r => r.Id, ByteOrder.Instance).Last());
		var byAuthor = grants
			.GroupBy(r => r.Author)
			.ToDictionary(
				g => g.Key,
				g => g.OrderBy(r => r.At).ThenBy(r => r.Id, ByteOrder.Instance).ToList());
		var order = new List<UserId>();
		var seen = new HashSet<UserId>();
		var oldPlaces = new HashSet<UserId>();
		void Visit(UserId u, RoomOwnershipRecord? via)
		{
			// The walk stops growing once the order passes half of MaxRecords, which bounds the
			// recursion depth and the list on a crafted log.
			if (order.Count > MaxRecords / 2)
				return;
			var returned = back.GetValueOrDefault(u);
			// A user with a return takes their place in the order only when reached through that
			// return; any other grant reaches their old place, which adds nothing to the order but
			// still follows their earlier grants.
			var newPlace = returned is null || ReferenceEquals(via, returned);
			// Separate sets for new and old places let a returned user be walked once from each,
			// while a repeated grant or a cycle in the grants never visits anyone twice.
			if (newPlace ? !seen.Add(u) : !oldPlaces.Add(u))
				return;
			if (newPlace)
				order.Add(u);
			foreach (var grant in byAuthor.GetValueOrDefault(u)
				?? new List<RoomOwnershipRecord>())
			{
				// From the new place only grants made at or after the return are followed; from
				// the old place only those made before it.
				if (returned is null
					|| (newPlace
						? grant.At >= returned.At
						: grant.At < returned.At))
					Visit(grant.Target, grant);
			}
		}
		Visit(creator, null);
		return order;
	}

	/// <summary>
	/// Whether a grant still makes its target a member: not when its
	/// author was removed without keeping it, nor when its author was
	/// later returned their seniority and it predates the return
	/// without being kept.
	/// </summary>
	public static bool Counts(
		RoomOwnershipRecord grant,
		IReadOnlyDictionary<UserId, HashSet<string>> removed,
		IReadOnlyDictionary<UserId, Comeback> returned)
	{
		ArgumentNullException.ThrowIfNull(grant);
		var key = Convert.ToHexString(grant.Id);
		// A removed author's grants count only if listed in what the removal kept.
		if (removed.TryGetValue(grant.Author, out var overruled)
			&& !overruled.Contains(key))
			return false;
		// After a return, grants older than the return count only if kept.
		return !returned.TryGetValue(grant.Author, out var comeback)
			|| comeback.Keep.Contains(key)
			|| grant.At >= comeback.Since;
	}

	/// <summary>A keyholder being returned their seniority, from a
	/// time and with the grants they had at the time.</summary>
	public sealed record Comeback(HashSet<string> Keep, long Since);
	/// <summary>
	/// Every user a grant reaches through keyholders, those a grant
	/// removed excepted unless restored: who can see the room's
	/// contents, and so the only ones a custodian behind it can serve
	/// it to.
	/// </summary>
	public static HashSet<UserId> Reachable(
		UserId creator,
		IReadOnlyList<RoomOwnershipRecord> grants,
		IReadOnlyDictionary<UserId, HashSet<string>> removed,
		IReadOnlyDictionary<UserId, Comeback> returned)
	{
		ArgumentNullException.ThrowIfNull(grants);
		var seen = new HashSet<UserId> { creator };
		var queue = new Queue<UserId>([creator]);
		while (queue.Count > 0)
		{
			var u = queue.Dequeue();
			foreach (var grant in grants.Where(g => g.Author == u))
				if (Counts(grant, removed, returned)
					&& seen.Add(grant.Target))
					queue.Enqueue(grant.Target);
		}
		// Removed users stay out even when another grant reaches them.
		seen.ExceptWith(removed.Keys);
		return seen;
	}

	/// <summary>
	/// The records per room the answer path looks at.
	/// </summary>
	public const int MaxRecords = 256;

	/// <summary>
	/// Everyone who currently owns the room under this log: those
	/// named by the creator and their descendants, minus those
	/// removed, applied in order of seniority with removals that can
	/// be cancelled by anyone senior to their author and that wait out
	/// <see cref="RemovalWait"/>.
	/// </summary>
	public static IReadOnlySet<UserId> CurrentOwners(
		SealedObjectId room,
		UserId creator,
		IReadOnlyCollection<RoomOwnershipRecord> records,
		Func<RoomOwnershipRecord, DateTimeOffset> firstSeen,
		DateTimeOffset now)
	{
		ArgumentNullException.ThrowIfNull(room);
		ArgumentNullException.ThrowIfNull(records);
		ArgumentNullException.ThrowIfNull(firstSeen);
		// Only verified records for this room and creator are used, capped at MaxRecords in the
		// order given, so callers must supply records in the same order to agree.
		var usable = records.Where(r => r.Room == room
				&& r.Creator == creator
				&& r.Verify())
			.DistinctBy(r => Convert.ToHexString(r.Id))
			.Take(MaxRecords)
			.ToList();
		var byId = usable.ToDictionary(r => Convert.ToHexString(r.Id));
		var grants = usable.Where(r => r.Change == OwnershipChange.Grant
				&& !IsReturn(r))
			.ToList();
		var returning = usable
			.Where(IsReturn)
			.OrderBy(r => r.At)
			.ThenBy(r => r.Id, ByteOrder.Instance)
			.ToList();
		// Rank comes from ordinary grants only; returns join the list as they are applied.
		var rank = Ranks(creator, grants);
		// Users with no rank sort last and can never cancel anyone ranked.
		int RankOf(UserId u) => rank.GetValueOrDefault(u, int.MaxValue);
		var cancels = usable.Where(c => c.Change == OwnershipChange.Cancel)
			.Select(c => (Cancel: c, Removal: byId.GetValueOrDefault(
				Convert.ToHexString(c.Ref))))
			.Where(x => x.Removal?.Change == OwnershipChange.Remove)
			.ToList();
		var enacts = usable
			.Where(r => r.Change == OwnershipChange.Enact)
			.Select(e => (Enact: e, Removal: byId.GetValueOrDefault(
				Convert.ToHexString(e.Ref))))
			.Where(x => x.Removal is not null
				&& x.Removal.Change == OwnershipChange.Remove
				&& now - firstSeen(x.Removal) >= RemovalWait)
			.ToList();
		var stepDowns = usable.Where(r => r.Change == OwnershipChange.StepDown)
			.ToList();
		var removed = new Dictionary<UserId, HashSet<string>>();
		var returns = new Dictionary<UserId, RoomOwnershipRecord>();
		var backs = new Dictionary<UserId, Comeback>();
		var done = new HashSet<string>(StringComparer.Ordinal);
		var keepers = Reachable(creator, grants, removed, backs);
		// Applying a change can change reach and rank, so passes repeat until one changes nothing,
		// at most one per record plus one.
		for (var pass = 0; pass <= usable.Count; pass++)
		{
			var changed = false;
			// Cancellations are recomputed each pass because returns change rank.
			var cancelled = cancels.Where(x => RankOf(x.Cancel.Author)
					< RankOf(x.Removal!.Author))
				.Select(x => Convert.ToHexString(x.Removal!.Id))
				.ToHashSet();
			var candidates = enacts.Where(x => rank.ContainsKey(x.Enact.Author)
					&& !cancelled.Contains(Convert.ToHexString(x.Removal!.Id)))
				.Select(x => x.Removal!)
				.Concat(stepDowns)
				.DistinctBy(r => Convert.ToHexString(r.Id));
			// Removals apply most senior author first, ties by id, so the outcome is independent
			// of input order.
			foreach (var removal in candidates.Where(r => !done.Contains(
					Convert.ToHexString(r.Id)))
				.OrderBy(r => RankOf(r.Author))
					.ThenBy(r => r.Id, ByteOrder.Instance)
				.ToList())
			{
				// A removal is skipped if its author or target is out of reach, the target is
				// already removed, or it predates the target's latest return.
				if (!keepers.Contains(removal.Author)
					|| !keepers.Contains(removal.Target)
					|| removed.ContainsKey(removal.Target)
					|| backs.TryGetValue(removal.Target, out var back)
					&& removal.At < back.Since)
					continue;
				// A step-down never removes the last keeper.
				if (removal.Change == OwnershipChange.StepDown
					&& keepers.Count <= 1)
					continue;
				removed[removal.Target] = removal.Keep
					.Select(Convert.ToHexString).ToHashSet();
				returns[removal.Target] = removal;
				done.Add(Convert.ToHexString(removal.Id));
				keepers = Reachable(creator, grants, removed, backs);
				changed = true;
			}
			foreach (var grant in returning.Where(g => !done.Contains(
				Convert.ToHexString(g.Id))))
			{
				// A return applies only to the exact record that removed its target.
				if (!keepers.Contains(grant.Author)
					|| !returns.TryGetValue(grant.Target, out var removal)
					|| !removed.TryGetValue(grant.Target, out var kept)
					|| !removal.Id.AsSpan().SequenceEqual(grant.Ref))
					continue;
				// A return from someone other than the remover must come from a senior, unless the
				// removal was a step-down.
				if (removal.Change != OwnershipChange.StepDown
					&& grant.Author != removal.Author
					&& RankOf(grant.Author) >= RankOf(removal.Author))
					continue;
				// The return keeps the grants the removal kept, and dates seniority from the
				// return.
				backs[grant.Target] = new Comeback(
					kept, grant.At);
				removed.Remove(grant.Target);
				grants.Add(grant);
				done.Add(Convert.ToHexString(grant.Id));
				rank = Ranks(creator, grants);
				keepers = Reachable(creator, grants, removed, backs);
				changed = true;
			}
			if (changed)
				continue;
			return keepers;
		}
		return keepers;
	}
	private static Dictionary<UserId, int> Ranks(
		UserId creator,
		IEnumerable<RoomOwnershipRecord> grants)
		=> Seniority(creator, grants).Select((u, i) => (u, i))
			.ToDictionary(x => x.u, x => x.i);
	/// <summary>
	/// Whether a grant returns their seniority to the keyholder it
	/// names after a removal: a grant that refers to a 32-byte record.
	/// </summary>
	public static bool IsReturn(RoomOwnershipRecord grant)
		=> grant.Change == OwnershipChange.Grant && grant.Ref.Length == 32;
}
