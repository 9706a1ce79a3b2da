/*
 * Turns pool keys into offer ids and picks up to three of them for a merchant. A key survives only
 * if identify maps it to an id that identify maps back to itself. Weighted keeps duplicates, so
 * repeated keys raise the draw odds; FromPool drops them.
 */
namespace CaravanCommissions;

internal static class OfferIds
{
	internal static string[] FromPool(IEnumerable<string> keys, Func<string, string> identify) =>
		Weighted(keys, identify).Distinct().ToArray();

	internal static string[] Weighted(IEnumerable<string> keys, Func<string, string> identify)
	{
		var ids = new List<string>();
		foreach (var key in keys ?? Enumerable.Empty<string>())
		{
			if (string.IsNullOrEmpty(key)) continue;
			var id = identify(key);
			if (!string.IsNullOrEmpty(id) && identify(id) == id) ids.Add(id);
		}
		return ids.ToArray();
	}

	internal static string[] Draw(string[] available, Func<int, int> random)
	{
		var chosen = new List<string>();
		var target = Math.Min(available.Distinct().Count(), 3);
		// Up to 64 random tries collect distinct ids; an out-of-range index from random ends the
		// tries early.
		for (var attempt = 0; attempt < 64 && chosen.Count < target; ++attempt)
		{
			var index = random(available.Length);
			if (index < 0 || index >= available.Length) break;
			if (!chosen.Contains(available[index])) chosen.Add(available[index]);
		}
		// Any shortfall is filled from the ids not yet chosen, taking the first of them when
		// random returns a bad index.
		while (chosen.Count < target)
		{
			var remaining = available.Where(id => !chosen.Contains(id)).ToArray();
			var index = random(remaining.Length);
			chosen.Add(remaining[index >= 0 && index < remaining.Length ? index : 0]);
		}
		return chosen.ToArray();
	}

	internal static IEnumerable<string[]> Pages(string[] ids)
	{
		if (ids.Length < 3) yield break;
		// Pages wrap around: five ids give [0,1,2] and then [3,4,0].
		for (var offset = 0; offset < ids.Length; offset += 3)
			yield return new[] { ids[offset], ids[(offset + 1) % ids.Length], ids[(offset + 2) % ids.Length] };
	}

	internal static bool Available(string id, Func<string, string> identify) =>
		!string.IsNullOrEmpty(id) && identify(id) == id;
}
