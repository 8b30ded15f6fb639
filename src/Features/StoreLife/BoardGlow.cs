using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using Overtime.Logic;
using TMPro;
using UnityEngine;

namespace Overtime.Features.StoreLife;

// "Unread papers glow." While StoreLife is on, a paper on the board is lit with the game's own Outline while
// it has words that have not been read, and dark again once they have. The judgment is in BoardReads; this
// only finds the papers, reads their words and sets the light.
internal sealed class BoardGlow
{
    // The board is looked at about once a second while there is anything to light.
    private const double LookSeconds = 1;

    /// <summary>
    /// The one glow alive now; AllReadHere reads through it, and a later constructor replaces it.
    /// </summary>
    private static BoardGlow? _live;

    private readonly ModuleLog _log;
    private readonly List<Paper> _papers = new();
    private readonly BoardReads _reads = new();
    private readonly StringBuilder _words = new();
    private long _nextLook;

    public BoardGlow(ModuleLog log)
    {
        _log = log;
        _live = this;
    }

    // An ID card that started on a board paper: the paper it sits in is watched from now on. This keeps
    // nothing but the live papers and how their words are read.
    public void Started(IDCard? card)
    {
        // A card not inside a board paper, or no card at all, is not watched.
        var day = card == null ? null : card.GetComponentInParent<DayObjectManager>(true);
        if (day == null)
        {
            return;
        }

        // A paper already watched is not added twice, so its reads are kept.
        foreach (var paper in _papers)
        {
            if (paper.Day == day)
            {
                return;
            }
        }

        var outlines = day.GetComponentsInChildren<Outline>(true);
        var texts = day.GetComponentsInChildren<TMP_Text>(true);
        // A paper with nothing to light is not watched at all.
        if (outlines == null || outlines.Length == 0)
        {
            return;
        }

        // The id joins the name and the instance id, so two papers of one name are told apart.
        _papers.Add(new Paper(day, day.gameObject.name + "#" + day.GetInstanceID(), outlines, texts));
        // Looked at at once, so a new paper is sorted before anyone could see it lit.
        _nextLook = 0;
    }

    // Whether every watched paper has been read.
    internal static bool AllReadHere => _live is { } glow && glow._reads.AllRead();

    public void Tick()
    {
        // Stopwatch ticks, not seconds; the wait below turns LookSeconds into ticks by
        // Stopwatch.Frequency.
        var now = Stopwatch.GetTimestamp();
        // With no papers nothing is looked at, and between looks the board is left alone.
        if (_papers.Count == 0 || now < _nextLook)
        {
            return;
        }

        // With a frequency of 10,000,000 ticks a second, the next look is 10,000,000 ticks on.
        _nextLook = now + (long)(LookSeconds * Stopwatch.Frequency);
        // Walked backwards so RemoveAt does not skip the paper after a removed one.
        for (var i = _papers.Count - 1; i >= 0; i--)
        {
            var paper = _papers[i];
            // A paper the game destroyed is dropped, and its reads are forgotten with it.
            if (paper.Day == null || paper.Day.WasCollected)
            {
                _reads.Forget(paper.Id);
                _papers.RemoveAt(i);
                continue;
            }

            // The outline's own state goes in, so a light switched by the game is judged as it
            // stands.
            var change = _reads.Observe(paper.Id, Words(paper), Lit(paper));
            if (change == PaperGlow.Leave)
            {
                continue;
            }

            var lit = change == PaperGlow.Light;
            foreach (var outline in paper.Outlines)
            {
                if (outline != null)
                {
                    outline.enabled = lit;
                }
            }

            _log.Verbose("board: " + paper.Day.gameObject.name + (lit ? " has new words, lit" : " already read, dark again"));
        }
    }

    // Lit is a fact about the paper, so it is read off the paper and never remembered here.
    private static bool Lit(Paper paper)
    {
        foreach (var outline in paper.Outlines)
        {
            if (outline != null && outline.enabled)
            {
                return true;
            }
        }

        return false;
    }

    private string Words(Paper paper)
    {
        _words.Clear();
        if (paper.Texts != null)
        {
            foreach (var text in paper.Texts)
            {
                if (text != null)
                {
                    // A newline after each text, so words split differently across texts do not
                    // read as the same.
                    _words.Append(text.text).Append('\n');
                }
            }
        }

        return _words.ToString();
    }

    private sealed class Paper
    {
        public Paper(DayObjectManager day, string id, IList<Outline> outlines, IList<TMP_Text> texts)
        {
            Day = day;
            Id = id;
            Outlines = outlines;
            Texts = texts;
        }

        public DayObjectManager Day { get; }
        public string Id { get; }
        public IList<Outline> Outlines { get; }
        public IList<TMP_Text>? Texts { get; }
    }
}
