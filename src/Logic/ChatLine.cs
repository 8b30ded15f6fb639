using System.Text;

namespace Overtime.Logic;

/// <summary>
/// What somebody is allowed to say, after it has come off the wire.
/// </summary>
public static class ChatLine
{
    /// <summary>
    /// The most a line may hold.
    /// </summary>
    public const int MaxLength = 120;

    /// <summary>
    /// What a line becomes when it is accepted.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This is where the whole of the safety lives, because every box that can write a line in the game is the host's own name and every debug
    /// console, and one of them is the machine of a crew member who cannot be trusted to be behaving. A line that arrived with a control character
    /// in it, a tab that would reshape a multi-line row, a block of blanks that would blow the row apart, or a wall of text that would fill it,
    /// never reaches anywhere a save could be written from.
    /// </para>
    /// <para>
    /// Spaces that do not begin the line are kept, because a sentence needs them; spaces that begin it and every row of them at the end do not,
    /// because a line of blanks still has your name on it and tells everybody you talked. A line that is nothing but what is stripped comes back
    /// as nothing, which is what tells somebody apart from a lull between shifts.
    /// </para>
    /// </remarks>
    public static string? Clean(string? typed)
    {
        if (string.IsNullOrEmpty(typed))
        {
            return null;
        }

        // Capacity only; the loop itself stops at MaxLength characters.
        var sb = new StringBuilder(System.Math.Min(typed.Length, MaxLength));
        // Starting as a run makes leading blanks drop.
        var blankRun = true;

        foreach (var c in typed)
        {
            // Control characters such as tabs and newlines become spaces, then count toward a
            // blank run.
            var kept = char.IsControl(c) || c == ' ' ? ' ' : c;

            if (kept == ' ')
            {
                if (blankRun)
                {
                    // Runs of blanks collapse to one space, so "a \t\n b" becomes "a b".
                    continue;
                }

                blankRun = true;
            }
            else
            {
                blankRun = false;
            }

            sb.Append(kept);

            // The cut is taken after collapsing, so a long input yields at most 120 kept
            // characters.
            if (sb.Length == MaxLength)
            {
                break;
            }
        }

        // Trailing single space left by the collapse or the cut is removed.
        while (sb.Length > 0 && sb[sb.Length - 1] == ' ')
        {
            sb.Length--;
        }

        // An input of only blanks or control characters returns null, not an empty string.
        return sb.Length == 0 ? null : sb.ToString();
    }
}
