namespace Overtime.Logic;

using System;
using System.Collections.Generic;

/// <summary>
/// Picks that keep a minimum of new faces on the roster.
/// </summary>
public static class CustomerPicks
{
	/// <summary>
	/// Pads the roster to the floor by replacing other customers with candidate new faces.
	/// </summary>
	public static IReadOnlyList<CustomerSpec> EnsureNewFaces(IReadOnlyList<CustomerSpec> chosen, IReadOnlyList<CustomerSpec> candidates, int min, Func<int, int> draw)
	{
		// Null or empty input, or a floor of zero, returns chosen untouched, including a null.
		if (chosen == null || candidates == null || min <= 0 || chosen.Count == 0)
		{
			return chosen!;
		}
		var found = 0;
		foreach (var spec in chosen)
		{
			if (spec != null && spec.IsNewFace)
			{
				found++;
			}
		}
		if (found >= min)
		{
			return chosen;
		}
		var result = new List<CustomerSpec>(chosen);
		// Persons already on the roster, so none is picked twice.
		var used = new HashSet<string>(StringComparer.Ordinal);
		foreach (var spec in result)
		{
			// Assumes chosen holds no null specs past this point, though the count loop above
			// tolerates them.
			used.Add(spec.Person);
		}
		// Replaces from the end, so the earliest picks are the most likely to survive.
		for (var i = result.Count - 1; i >= 0 && found < min; i--)
		{
			if (result[i].IsNewFace)
			{
				continue;
			}
			// The pool is rebuilt on every swap because each swap changes the used set.
			var spare = new List<CustomerSpec>();
			foreach (var spec in candidates)
			{
				if (spec != null && spec.IsNewFace && !used.Contains(spec.Person))
				{
					spare.Add(spec);
				}
			}
			IReadOnlyList<CustomerSpec> pick = CustomerScheduler.Choose(spare, 1, draw);
			if (pick.Count == 0)
			{
				// Once no unused new face is left the loop stops, and the result can fall short of
				// min.
				break;
			}
			// Freeing the replaced person lets it come back as a candidate in a later swap.
			used.Remove(result[i].Person);
			result[i] = pick[0];
			used.Add(pick[0].Person);
			found++;
		}
		return result;
	}

	/// <summary>
	/// The candidates whose person the player has already met.
	/// </summary>
	public static IReadOnlyList<CustomerSpec> MetFirst(IReadOnlyList<CustomerSpec> candidates, Func<string, bool> personMet)
	{
		// Returns an empty list, never null, when the inputs are missing.
		var met = new List<CustomerSpec>();
		if (candidates == null || personMet == null)
		{
			return met;
		}
		foreach (var spec in candidates)
		{
			if (spec != null && personMet(spec.Person))
			{
				met.Add(spec);
			}
		}
		return met;
	}
}
