using System;
using System.Collections.Generic;

namespace Overtime.Logic;

/// <summary>
/// Whether a seed-built night keeps its faces to themselves: every spoken customer in a night keeps to one face throughout,
/// so a body one man wears cannot wear another from the same story.
/// </summary>
public static class BodyClaims
{
    /// <summary>
    /// The body's own man when the customer wears somebody else's body. Null for a man's own line, which spends the body on
    /// himself and claims no one.
    /// </summary>
    public static string Borrowed(CustomerSpec spec) => spec != null && GeneratedCast.TryRead(spec.DialogueId, out string body, out _)
        && string.Equals(body, spec.DonorDialogueId, StringComparison.Ordinal)
            ? null
            : spec != null && BodyOwners.Of(spec.DonorDialogueId) is string owner && !string.Equals(owner, spec.Person, StringComparison.Ordinal)
                ? owner
                : null;

    /// <summary>
    /// Whether a spoken customer can take this man's body: a body with no owner, his own body, or a body neither its owner nor
    /// any of the night's <paramref name="speakers"/> has yet met. When other speakers already met in the save wear it, only
    /// they may keep it.
    /// </summary>
    public static bool Free(CustomerSpec spec, Func<string, bool> personMet, Func<string, bool> ownerMet, IEnumerable<CustomerSpec> speakers)
    {
        // A null spec has no owner and is never free.
        string owner = spec == null ? null : BodyOwners.Of(spec.DonorDialogueId);
        if (owner == null)
        {
            // A body with no owner can be worn by anyone.
            return spec != null;
        }

        List<string> wearers = new();
        foreach (CustomerSpec met in speakers ?? Array.Empty<CustomerSpec>())
        {
            // Gathers the other speakers the save has met who wear this owner's body, each once;
            // the owner himself is left out.
            if (met != null && !string.Equals(met.Person, owner, StringComparison.Ordinal)
                && string.Equals(BodyOwners.Of(met.DonorDialogueId), owner, StringComparison.Ordinal)
                && !wearers.Contains(met.Person) && personMet != null && personMet(met.Person))
            {
                wearers.Add(met.Person);
            }
        }

        // Once met speakers wear the body only they keep it; otherwise it is free unless its owner
        // was met, and always free to the owner.
        return wearers.Count > 0
            ? wearers.Contains(spec.Person)
            : !((ownerMet != null && ownerMet(owner)) || (personMet != null && personMet(owner)))
              || string.Equals(spec.Person, owner, StringComparison.Ordinal);
    }

    /// <summary>
    /// Whether the speaker's body, or any other body of the same man, is in tonight's night at all.
    /// </summary>
    public static bool FaceTonight(CustomerSpec spec, ICollection<string> tonight)
    {
        if (spec == null || tonight == null)
        {
            return false;
        }

        // An exact dialogue id match is the fast path before checking the owner.
        if (tonight.Contains(spec.DonorDialogueId))
        {
            return true;
        }

        string owner = BodyOwners.Of(spec.DonorDialogueId);
        if (owner == null)
        {
            return false;
        }

        // Any other dialogue id of the same owner counts as his face being tonight.
        foreach (string id in tonight)
        {
            if (string.Equals(BodyOwners.Of(id), owner, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Whether a speaker the save has met wears <paramref name="owner"/>'s body. <paramref name="personMet"/> is the save
    /// asking, and null there says nothing.
    /// </summary>
    public static bool WornByAnother(string owner, Func<string, bool> personMet, IEnumerable<CustomerSpec> speakers)
    {
        // A null personMet means the save cannot answer, so nobody counts as met.
        if (owner == null || personMet == null)
        {
            return false;
        }

        foreach (CustomerSpec spec in speakers ?? Array.Empty<CustomerSpec>())
        {
            // Uses Borrowed, so a man on his own body never counts as wearing it for another.
            if (spec != null && string.Equals(Borrowed(spec), owner, StringComparison.Ordinal) && personMet(spec.Person))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The owners whose bodies the customers who came in borrowed, each once.
    /// </summary>
    public static IReadOnlyList<string> KeepOut(IEnumerable<CustomerSpec> cameIn)
    {
        // Kept in first-seen order, duplicates dropped.
        List<string> body = new();
        foreach (CustomerSpec spec in cameIn ?? Array.Empty<CustomerSpec>())
        {
            string owner = Borrowed(spec);
            if (owner != null && !body.Contains(owner))
            {
                body.Add(owner);
            }
        }

        return body;
    }

}
