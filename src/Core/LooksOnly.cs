using Overtime.Logic;
using UnityEngine;

namespace Overtime.Core;

/// <summary>
/// Makes a clone of one of the game's own objects look like it without being taken for it.
///
/// A copy keeps the tags of what it was copied from, and whatever looks objects up by tag would take the copy for the
/// original. The rule that decides what the tag becomes is `CopyTags`.
/// </summary>
internal static class LooksOnly
{
    /// <summary>How many objects in the copy had their tag changed.</summary>
    public static int Untag(GameObject? copy)
    {
        if (copy == null) return 0;

        int changed = 0;
        // True takes in inactive children as well, so a hidden part of the copy cannot keep the
        // original's tag.
        foreach (Transform t in copy.GetComponentsInChildren<Transform>(true))
        {
            if (t == null) continue;
            string before = t.gameObject.tag;
            string after = CopyTags.ForCopy(before);
            // Only a changed tag is written and counted, so the result is how many were changed,
            // not how many were looked at.
            if (before != after)
            {
                t.gameObject.tag = after;
                changed++;
            }
        }
        return changed;
    }
}
