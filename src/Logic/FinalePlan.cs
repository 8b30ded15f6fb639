using System;
using System.Collections.Generic;
using System.Text;

namespace Overtime.Logic;

/// <summary>One night's last word: who, if anyone, is added to it and with which threads; what call to ring and about
/// what; and which epilogue themes the night's reviews are drawn from.</summary>
public sealed class FinalePlan
{
    /// <summary>The night this plan was written for.</summary>
    public int Night { get; init; }
    public RunShape Shape { get; init; }

    public IReadOnlyList<FinaleVisitor> Visitors { get; init; } = Array.Empty<FinaleVisitor>();

    /// <summary>The night's single scripted call, or null.</summary>
    public string CallId { get; init; }
    public string CallThread { get; init; }

    /// <summary>The perfect row that stands for an ended arc, or zero when there is none.</summary>
    public int ArcPerfectRow { get; init; }
    public IReadOnlyList<EpilogueTheme> Epilogue { get; init; } = Array.Empty<EpilogueTheme>();

    public string Why { get; init; }

    private readonly List<string> _threads = new List<string>();
    public IReadOnlyList<string> Threads => _threads;
    /// <summary>
    /// Empty and repeated threads are ignored, so the list keeps first-seen order with no
    /// duplicates.
    /// </summary>
    internal void Thread(string thread)
    {
        if (!string.IsNullOrEmpty(thread) && !_threads.Contains(thread))
        {
            _threads.Add(thread);
        }
    }

    /// <summary>Which of the written rows to ring, given the roll and the themes already used. The order to draw them
    /// in is <see cref="Epilogue"/>'s.</summary>
    public int RowFor(bool perfect, IReadOnlyCollection<EpilogueTheme> used)
    {
        // Themes are tried in this plan's epilogue order; used themes are skipped and the first
        // with a row wins.
        foreach (EpilogueTheme theme in Epilogue)
        {
            if (used != null && Contains(used, theme))
            {
                continue;
            }
            // An ended arc on a perfect roll uses this plan's own row instead of the shared row
            // 183.
            if (theme == EpilogueTheme.ArcEnded && perfect && ArcPerfectRow > 0)
            {
                return ArcPerfectRow;
            }
            EndgameContent.EpilogueRow row = EndgameContent.RowFor(theme);
            int content = row == null ? 0 : (perfect ? row.Perfect : row.Tier);
            if (content > 0)
            {
                return content;
            }
        }
        // -1 means every theme is used or has no row for this roll.
        return -1;
    }

    /// <summary>Which theme a row is, or null for an unwritten row.</summary>
    public EpilogueTheme? ThemeOf(int row, bool perfect)
    {
        // The arc row is checked first, so it maps back to ArcEnded even though the shared table
        // would not list it.
        if (perfect && row == ArcPerfectRow && ArcPerfectRow > 0)
        {
            return EpilogueTheme.ArcEnded;
        }
        foreach (EndgameContent.EpilogueRow content in EndgameContent.Epilogue)
        {
            if ((perfect ? content.Perfect : content.Tier) == row)
            {
                return content.Theme;
            }
        }
        return null;
    }

    private static bool Contains(IReadOnlyCollection<EpilogueTheme> used, EpilogueTheme theme)
    {
        foreach (EpilogueTheme listed in used)
        {
            if (listed == theme)
            {
                return true;
            }
        }
        return false;
    }

    public string Describe()
    {
        StringBuilder sb = new StringBuilder("finale, night ").Append(Night).Append(": ");
        // When a reason is set it replaces the whole description.
        if (Why != null)
        {
            return sb.Append(Why).ToString();
        }
        sb.Append(Shape).Append(" run; ");
        sb.Append(Visitors.Count == 0 ? "nobody extra" : string.Join(", ", Visitors));
        sb.Append("; call ").Append(CallId ?? "none");
        sb.Append("; epilogue ").Append(Epilogue.Count == 0 ? "none" : string.Join(", ", Epilogue));
        return sb.ToString();
    }
}
