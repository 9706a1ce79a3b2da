/*
 * Holds one saved commission order and the per-day record of which caravan visits have been used.
 * StartVisit hands out a visit number. Exchange, Place, Claim or Finish spend it, after which
 * Available rejects it for the rest of that day. The three promised ids survive day changes until
 * they are collected.
 */
namespace CaravanCommissions;

[Serializable]
internal sealed class OrderBook
{
	public int day = -1;
	// Encounters serialize manually, so attempts/aborts that happen while the picker is open consume a visit.
	public int lastVisit, dawnVisit;
	public List<int> spent = new();
	public string[] items = Array.Empty<string>();
	public string pool;
	[NonSerialized]
	private bool inTransaction;

	internal bool Pending => items is { Length: 3 };
	internal void BeginDay(int current)
	{
		if (day == current) return;
		day = current;
		lastVisit = dawnVisit = 0;
		spent.Clear();
	}

	internal int StartVisit(int current, bool dawn)
	{
		BeginDay(current);
		// Rebuilds the counters when they are zero but spent is not: spent {1,2} gives lastVisit 2
		// and dawnVisit 1, so the next ordinary visit is 3.
		if (lastVisit == 0 && spent.Count > 0)
		{
			lastVisit = spent.Max();
			if (spent.Contains(1)) dawnVisit = 1;
		}
		// All dawn arrivals on a day share a single visit number.
		if (dawn && dawnVisit > 0) return dawnVisit;
		var number = ++lastVisit;
		if (dawn) dawnVisit = number;
		return number;
	}

	internal bool Available(int current, int visit) => current == day && visit > 0 && !spent.Contains(visit);

	private static bool Valid(string[] ids) =>
		ids is { Length: 3 } && !ids.Any(string.IsNullOrEmpty) && ids.Distinct().Count() == 3;

	internal bool Exchange(int current, int visit, string[] expected, string kingdom,
		string[] replacement, Func<string, string> identify)
	{
		// An exchange is allowed only when at least one promised id has become unavailable and the
		// caller's array is still the stored one.
		if (!Pending || inTransaction || items != expected || !Available(current, visit) ||
			items.All(id => OfferIds.Available(id, identify)) ||
			!Valid(replacement) || !replacement.All(id => OfferIds.Available(id, identify))) return false;
		items = (string[])replacement.Clone();
		pool = kingdom;
		spent.Add(visit);
		return true;
	}

	internal bool Claim(int current, int visit, string[] expected, string id, Func<string, string> identify, Func<string, bool> grant)
	{
		if (inTransaction || !Pending || items != expected || !Available(current, visit) ||
			!items.Contains(id) || !OfferIds.Available(id, identify)) return false;
		inTransaction = true;
		try
		{
			if (!grant(id)) return false;
			Settle(visit, true);
			return true;
		}
		finally { inTransaction = false; }
	}

	internal bool Place(int current, int visit, string kingdom, string[] promised, Func<bool> pay)
	{
		if (inTransaction || Pending || !Available(current, visit) || !Valid(promised)) return false;
		// Copied before paying, so later edits to the caller's array do not reach the stored
		// order.
		var ids = (string[])promised.Clone();
		inTransaction = true;
		try
		{
			if (!pay()) return false;
			spent.Add(visit);
			pool = kingdom;
			items = ids;
			return true;
		}
		finally { inTransaction = false; }
	}

	internal bool Finish(int current, int visit, bool collect)
	{
		if (inTransaction || !Available(current, visit)) return false;
		Settle(visit, collect);
		return true;
	}

	private void Settle(int visit, bool collect)
	{
		spent.Add(visit);
		if (collect) { items = Array.Empty<string>(); pool = null; }
	}
}
