namespace Overtime.Logic;

using System;
using System.Collections.Generic;

/// <summary>
/// Filters the roster down to specs that can actually be installed this session.
/// </summary>
public static class CustomerCandidates
{
	public static List<CustomerSpec> From(IReadOnlyList<CustomerSpec> roster, bool harold, bool reserved, Func<string, bool> hasBody, ContentHealth? health, out int bodyless)
	{
		var chosen = new List<CustomerSpec>();
		bodyless = 0;
		// No content, no roster this session.
		if (health == null || health.WhyNot(Needs) != null)
		{
			return chosen;
		}
		foreach (var spec in roster)
		{
			// Specs listed under HaroldBrant follow the harold flag; every other spec follows
			// reserved.
			if (Array.IndexOf(CustomerRoster.HaroldBrant, spec.DialogueId) >= 0 ? !harold : !reserved)
			{
				continue;
			}
			// A spec whose donor has no body installs nothing.
			if (hasBody != null && !hasBody(spec.DonorDialogueId))
			{
				bodyless++;
				continue;
			}
			chosen.Add(spec);
		}
		return chosen;
	}

	/// <summary>The content every customer's dialogue reads.</summary>
	public static readonly string[] Needs = new[] { "Dialogue", "Misc Text" };
}
