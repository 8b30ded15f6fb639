using System.Collections.Generic;

namespace Overtime.Logic;

/// <summary>
/// The paper's own light: on while there is something on it that has not been read.
/// It forgets a paper it is told to forget.
/// </summary>
public sealed class BoardReads
{
    /// <summary>
    /// State for one paper: the words last seen, whether the light was on then, and every set of
    /// words already read or relit.
    /// </summary>
    private sealed class Paper
    {
        public string Words;
        public bool Lit;

        /// <summary>What each piece of writing was when it was read.</summary>
        public readonly HashSet<string> Read = new(System.StringComparer.Ordinal);
        /// <summary>
        /// Words the mod has lit once already, so the same words are never relit twice.
        /// </summary>
        public readonly HashSet<string> Relit = new(System.StringComparer.Ordinal);
    }

    private readonly Dictionary<string, Paper> _papers = new(System.StringComparer.Ordinal);

    public int Count => _papers.Count;

    /// <summary>One paper's writing as the game has it this instant: the answer and what the screen was told.</summary>
    public PaperGlow Observe(string paper, string words, bool lit)
    {
        if (paper == null)
        {
            return PaperGlow.Leave;
        }

        words ??= string.Empty;
        if (!_papers.TryGetValue(paper, out Paper tracked))
        {
            // First sight of a paper only records it; words seen unlit are taken as already read.
            tracked = new() { Words = words, Lit = lit };
            if (!lit)
            {
                tracked.Read.Add(words);
            }

            _papers[paper] = tracked;
            return PaperGlow.Leave;
        }

        // Words changing is what tells a new thing on the paper from the same thing seen again.
        bool written = !string.Equals(tracked.Words, words, System.StringComparison.Ordinal);
        PaperGlow glow = PaperGlow.Leave;

        if (!written && tracked.Lit && !lit)
        {
            // Same words and the light went out: they were read
            tracked.Read.Add(words);
        }
        else if (lit && tracked.Read.Contains(words))
        {
            // The game lit words that were already read, so the light is put out.
            glow = PaperGlow.Unlight;
        }
        else if (!lit && written && !tracked.Read.Contains(words) && tracked.Relit.Add(words))
        {
            // Lit once for each thing on the paper, not once per frame or even once per paper
            glow = PaperGlow.Light;
        }

        tracked.Words = words;
        // Records the light as the screen will show it after this call, not as the game reported
        // it.
        tracked.Lit = glow switch { PaperGlow.Unlight => false, PaperGlow.Light => true, _ => lit };
        return glow;
    }

    /// <summary>True once every paper's current words have been read. An empty board is not read; it is nothing.</summary>
    public bool AllRead()
    {
        if (_papers.Count == 0)
        {
            return false;
        }

        foreach (Paper paper in _papers.Values)
        {
            // Only the current words matter; earlier words read do not count.
            if (!paper.Read.Contains(paper.Words))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>A paper the board has let go of can be put on afresh and read again.</summary>
    public void Forget(string paper)
    {
        if (paper != null)
        {
            // Dropping the entry clears its read and relit history too, so the paper lights
            // afresh.
            _papers.Remove(paper);
        }
    }

    public void Reset() => _papers.Clear();
}
