using System;
using System.Collections.Generic;

namespace Overtime.Logic;

/// <summary>
/// Earlier nights that drew a borrowed body, so they can be pointed back at it.
/// </summary>
public static class BorrowedBodies
{
    /// <summary>
    /// For each donor id, the latest index in <paramref name="spawnedBefore"/> at or after <paramref name="countBefore"/>
    /// that drew it, each index once, newest first.
    /// </summary>
    public static IReadOnlyList<int> Strays(IReadOnlyList<string> spawnedBefore, int countBefore, IEnumerable<string> donorIds)
    {
        List<int> result = new();
        // A start index outside the history gives an empty result, as do null inputs.
        if (spawnedBefore == null || donorIds == null || countBefore < 0 || countBefore >= spawnedBefore.Count)
        {
            return result;
        }

        foreach (string id in donorIds ?? Array.Empty<string>())
        {
            if (string.IsNullOrEmpty(id))
            {
                continue;
            }

            // Scans newest first and stops at the first match, skipping an index another id
            // already took.
            for (int i = spawnedBefore.Count - 1; i >= countBefore; i--)
            {
                if (!result.Contains(i) && string.Equals(spawnedBefore[i], id, StringComparison.Ordinal))
                {
                    result.Add(i);
                    break;
                }
            }
        }

        // Descending, so newest index first whatever order the ids came in.
        result.Sort((a, b) => b.CompareTo(a));
        return result;
    }
}
